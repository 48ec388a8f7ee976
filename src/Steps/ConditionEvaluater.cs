/*
 * Reads one integer statistic, tests it against up to three configurable range conditions, and
 * writes the result text of the first matching condition to an output statistic. Whenever any
 * condition string is set, all three are re-parsed into AndBasedLinkedConditions by
 * StringToConditionConverter, and OnProcess walks that parsed list in order. The processed item
 * passes through unchanged; this step works only through the statistics services. With the
 * defaults, a "Movement@Other" value of 30 sets "Out" to "Bad Emotion".
 */
using System;
using System.Collections.Generic;
using teltetro.Services;
using Sebarf.Diagnostics.Interfaces;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class ConditionEvaluater : ProcessStepWithMeasurement<object>
    {
        /// <summary>
        /// Raw condition texts; the parsed form lives in m_conditions and is rebuilt from all three
        /// whenever any one is set.
        /// </summary>
        private string m_condition1;
        private string m_condition2;
        private string m_condition3;


        [ServiceRequest]
        public IStatisticValuesLocatorService StatisticValuesLocatorService { get; set; }

        [ConfigurabelBooleanValue(Name = "is enable")]
        public bool IsEnable { get; set; }

        [ConfigurabelStringValue(Name = "Condition 1 in the format: value < > [number] -> output")]
        public string Condition1
        {
            get { return m_condition1; }
            set
            {
                // The field is stored before parsing because ParseConditions reads all three
                // properties, including this one.
                m_condition1 = value;
                ParseConditions();
            }
        }

        [ConfigurabelStringValue(Name = "Condition 2 in the format: value < > [number] -> output")]
        public string Condition2
        {
            get { return m_condition2; }
            set
            {
                m_condition2 = value;
                ParseConditions();
            }
        }

        [ConfigurabelStringValue(Name = "Condition 3 in the format: value < > [number] -> output")]
        public string Condition3
        {
            get { return m_condition3; }
            set
            {
                m_condition3 = value;
                ParseConditions();
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this list and the converter
        /// already exist when the constructor's setters trigger ParseConditions.
        /// </summary>
        private readonly List<AndBasedLinkedConditions> m_conditions = new List<AndBasedLinkedConditions>();
        private readonly StringToConditionConverter m_converter = new StringToConditionConverter();

        [ConfigurabelStringValue(Name = "StatisticValue to observer")]
        public string StatisticValueField { get; set; }

        [ConfigurabelStringValue(Name = "StatisticValue for the result")]
        public string StatisticValueOutputField { get; set; }

        public ConditionEvaluater()
        {
            // While Condition1 is being set, Condition2 and Condition3 are still null; the
            // converter returns null for them, so they are skipped until their own setters run.
            StatisticValueField = "Movement@Other";
            Condition1 = "value < 50 && value > 0 --> Bad Emotion";
            Condition2 = "value < 80 && value >= 50 --> Normal Emotion";
            Condition3 = "value < 150 && value >= 80 --> Good Emotion";
            StatisticValueOutputField = "Out";
            IsEnable = true;
        }

        protected override object OnProcess(object toProcess)
        {
            // When disabled, the output statistic is left as it was.
            if (!IsEnable)
            {
                return toProcess;
            }


            var statisticValue = StatisticValuesLocatorService[StatisticValueField];
            if (statisticValue != null)
            {
                var value = statisticValue.Value;
                // Only boxed int values are evaluated; a missing entry or a value of any other
                // type leaves the output statistic unchanged.
                if (value is int)
                {
                    var i_value = (int)value;

                    // Conditions are tried in the order Condition1 to Condition3, and the first
                    // match wins. Example with the defaults: for 60, "value < 50" fails the first
                    // condition, and the second holds because 60 < 80 and 60 >= 50, so "Out"
                    // becomes "Normal Emotion". For 200 nothing matches and "Out" keeps its
                    // previous value.
                    foreach (var condition in m_conditions)
                    {
                        if (condition.IsTrue(i_value))
                        {
                            StatisticValuesProviderService.SetStatisticValue(StatisticValueOutputField,condition.TrueConditionResult.Value);
                            return toProcess;
                        }
                    }
                }
            }
            return toProcess;
        }

        /// <summary>
        /// The list is cleared first, so a condition that was changed or emptied does not linger
        /// from an earlier parse.
        /// </summary>
        private void ParseConditions()
        {
            m_conditions.Clear();
            AddConditionToCollection(m_conditions, Condition1);
            AddConditionToCollection(m_conditions, Condition2);
            AddConditionToCollection(m_conditions, Condition3);
        }

        /// <summary>
        /// Text that is null, blank or lacks "--&gt;" yields null from the converter and is
        /// silently left out; a FormatException from a malformed comparison is logged and that
        /// condition is also left out.
        /// </summary>
        private void AddConditionToCollection(IList<AndBasedLinkedConditions> collection, string condition)
        {
            try
            {
                var andConditions = m_converter.ConvertToCondition(condition);
                if (andConditions != null)
                {
                    collection.Add(andConditions);
                }

            }
            catch (FormatException)
            {
                Logger.WriteDebug("FormatException:" + condition);
            }
        }
    }
}
