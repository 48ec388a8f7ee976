/*
 * Attribute that can mark only properties and adds nothing to ConfigurableValue.
 */
using System;

namespace teltetro.Steps
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableLabValue : ConfigurableValue
    {
    }
}
