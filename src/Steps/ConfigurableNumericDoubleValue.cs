using teltetro.Services;
using System;
using System.Linq;

namespace teltetro.Steps
{
    /// <summary>
    /// A numeric double value range to configure.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableNumericDoubleValue : ConfigurableValue
    {
        /// <summary>
        /// Range from.
        /// </summary>
        public double RangeFrom { get; set; }


        /// <summary>
        /// Range to.
        /// </summary>
        public double RangeTo { get; set; }


        /// <summary>
        /// Step size
        /// </summary>
        public double StepSize { get; set; }
    }
}
