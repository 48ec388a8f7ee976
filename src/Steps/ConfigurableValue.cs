/*
 * Attributes that mark a property as a user-configurable setting with a display name, the string
 * variant adding a Value.
 */
using System;

namespace teltetro.Steps
{

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableValue : Attribute
    {
        public string Name { get; set; }
        string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurabelStringValue : ConfigurableValue
    {
        public string Value { get; set; }
    }
}
