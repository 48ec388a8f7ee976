/*
 * Collects, for each step of a process chain, editable entries for the properties marked with
 * configurable attributes. The constructor walks the chain once from the root step through
 * GetNextStep, so steps added or replaced later are not seen. FindConfigurableProperties builds
 * the entries by reflection, and each entry reads and writes its step's property directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Emgu.CV.Structure;
using Utils;

namespace teltetro.Steps
{
    public class ConfigurableValuesManager
    {
        /// <summary>
        /// Keyed by step instance; Dictionary.Add throws ArgumentException when the same step is
        /// reached twice, so a chain that loops back ends with that exception rather than endless
        /// recursion.
        /// </summary>
        private readonly Dictionary<IProcessStep, List<ConfigurableValueEntry>> m_items = new Dictionary<IProcessStep, List<ConfigurableValueEntry>>();

        public ConfigurableValuesManager(IProcessStep rootStep)
        {
            EvaluateStep(rootStep);
        }

        public IList<ConfigurableValueEntry> GetConfigurationValues(IProcessStep step)
        {
            // Returns a new list holding the same entry objects, so callers may reshape the list
            // while edits through an entry still reach the step; unknown steps get an empty list.
            if (m_items.ContainsKey(step))
                return m_items[step].ToList();
            
            return new List<ConfigurableValueEntry>();
            
        }

        private void EvaluateStep(IProcessStep step)
        {
            if (step == null)
                return;

            // The return also stops the walk, so no step after a value-type step is evaluated.
            if (step is System.ValueType)
                return;

            var values = FindConfigurableProperties(step);
            m_items.Add(step, new List<ConfigurableValueEntry>());
            m_items[step].AddRange(values);

            var nextStep = step.GetNextStep();
            if (nextStep != null)
            {
                // Recursion goes one level deeper per step, so a long chain deepens the call stack
                // accordingly.
                EvaluateStep(nextStep);
            }
        }


        public static IList<ConfigurableValueEntry> FindConfigurableProperties(object inputObject)
        {
            IList<ConfigurableValueEntry> entries = new List<ConfigurableValueEntry>();

            // Works on any object, not only steps; null yields an empty list.
            if (inputObject == null)
                return entries;

            // Only public properties are searched.
            var properties = inputObject.GetType().GetProperties();

            foreach (var property in properties)
            {
                // Attributes are read with inheritance, and a property carrying several recognised
                // attributes gets one entry for each.
                foreach (var attribute in property.GetCustomAttributes(true))
                {
                    if (attribute is ConfigurableNumericValue)
                    {
                        var configurable = attribute as ConfigurableNumericValue;
                        // Range bounds are copied from the attribute; the entry does not enforce
                        // them on writes.
                        entries.Add(new ConfigurableNumericValueEntry
                                        {
                                            Name = configurable.Name,
                                            RangeFrom = configurable.RangeFrom,
                                            RangeTo = configurable.RangeTo,
                                            TargetObject = inputObject,
                                            Property = property
                                        });
                    }
                    else if (attribute is ConfigurableNumericDoubleValue)
                    {
                        var configurable = attribute as ConfigurableNumericDoubleValue;

                        entries.Add(new ConfigurableNumericDoubleValueEntry
                                        {
                                            Name = configurable.Name,
                                            RangeFrom = configurable.RangeFrom,
                                            RangeTo = configurable.RangeTo,
                                            StepSize = configurable.StepSize,
                                            TargetObject = inputObject,
                                            Property = property
                                        });
                    }
                    else if (attribute is ConfigurabelStringValue)
                    {
                        var configurable = attribute as ConfigurabelStringValue;

                        entries.Add(new ConfigurableStringValueEntry
                                        {
                                            Name = configurable.Name,
                                            TargetObject = inputObject,
                                            Property = property
                                        });
                    }
                    else if (attribute is ConfigurabelBooleanValue)
                    {
                        var configurable = attribute as ConfigurabelBooleanValue;

                        entries.Add(new ConfigurableBooleanValueEntry
                                        {
                                            Name = configurable.Name,
                                            TargetObject = inputObject,
                                            Property = property
                                        });
                    }
                    else if (attribute is ConfigurableLabValue)
                    {
                        var configurableLab = attribute as ConfigurableLabValue;
                        // The editor starts from the property's current components, with a default
                        // Lab when the getter returns null.
                        var lab = (Lab)(property.GetValue(inputObject, null) ?? new Lab());

                        // The initializer sets X, Y and Z after TargetObject and Property, and
                        // each setter writes a Lab back, so the property briefly holds (X, 0, 0),
                        // then (X, Y, 0), and ends with its original components.
                        entries.Add(new ConfigurableLabValueEntry
                                        {
                                            Name = configurableLab.Name,
                                            TargetObject = inputObject,
                                            Property = property,
                                            X = lab.X,
                                            Y = lab.Y,
                                            Z = lab.Z
                                        });

                    }
                }
            }

            return entries;
        }
    }
}
