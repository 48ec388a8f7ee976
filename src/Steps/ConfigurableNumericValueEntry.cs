/*
 * Integer-valued entry carrying the range bounds taken from its attribute.
 */
namespace teltetro.Steps
{
    public class ConfigurableNumericValueEntry : ConfigurableValueEntry<int>
    {
        public int RangeFrom { get; set; }
        public int RangeTo { get; set; }
    }
}
