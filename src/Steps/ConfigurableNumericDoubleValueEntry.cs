/*
 * Double-valued entry carrying the range and step size taken from its attribute.
 */
namespace teltetro.Steps
{
    public class ConfigurableNumericDoubleValueEntry : ConfigurableValueEntry<double>
    {
        public double RangeFrom { get; set; }
        public double RangeTo { get; set; }
        public double StepSize { get; set; }
    }
}
