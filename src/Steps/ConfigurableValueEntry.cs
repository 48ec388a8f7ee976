/*
 * Untyped entry view, so entries of any value type share one list.
 */
namespace teltetro.Steps
{
    public interface ConfigurableValueEntry
    {
        object Value { get; set; }
        string Name { get; }
    }
}
