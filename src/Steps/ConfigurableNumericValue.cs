/*
 * Property attribute adding a RangeFrom and RangeTo bound to a configurable value.
 */
using System;
namespace teltetro.Steps
{
	[AttributeUsage(AttributeTargets.Property)]
	public class ConfigurableNumericValue : ConfigurableValue
	{
	    public int RangeFrom { get; set; }

	    public int RangeTo { get; set; }
	}
}
