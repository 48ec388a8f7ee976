/*
 * Entry for a string property; all behaviour comes from the generic entry.
 */
namespace teltetro.Steps
{
    public class ConfigurableStringValueEntry : ConfigurableValueEntry<string>
    {
    }
}
