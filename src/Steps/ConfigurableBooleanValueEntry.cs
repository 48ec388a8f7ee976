/*
 * Entry for a bool property; all behaviour comes from the generic entry.
 */
namespace teltetro.Steps
{
    public class ConfigurableBooleanValueEntry : ConfigurableValueEntry<bool>
    {
    }
}
