/*
 * Turns a chain of process steps linked by GetNextStep into a flat list. Each entry pairs a step
 * with its runtime type name and its configurable values, so the steps can be shown or edited one
 * by one.
 */
using System.Collections.Generic;
using Utils;

namespace teltetro.Steps
{
    public class ProcessStepFlattener
    {
        public IList<ProcessStepEntry> Steps { get; private set; }
        public ProcessStepFlattener(IProcessStep rootStep)
        {
            // One manager, built from the root, supplies the values for every step in the chain.
            ConfigurableValuesManager cvm = new ConfigurableValuesManager(rootStep);
            Steps = new List<ProcessStepEntry>();
            // The walk ends when GetNextStep returns null.
            for (var step = rootStep; step != null; step = step.GetNextStep())
            {
                // The name is the runtime type name, so two steps of the same type get the same
                // name.
                var entry = new ProcessStepEntry() { Step = step, Name = step.GetType().Name };
                foreach (var value in cvm.GetConfigurationValues(step))
                {
                    entry.ConfigurableValues.Add(value);
                }
                Steps.Add(entry);
            }
        }
    }

    public class ProcessStepEntry
    {
        public ProcessStepEntry()
        {
            ConfigurableValues = new List<ConfigurableValueEntry>();
        }

        public string Name { get; set; }
        public IProcessStep Step { get; set; }
        public IList<ConfigurableValueEntry> ConfigurableValues { get; set; }
    }
}
