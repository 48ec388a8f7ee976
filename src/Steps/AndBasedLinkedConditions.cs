/*
 * Splits a condition string on "&&" into single comparisons and is true only when every one of
 * them holds for the given integer.
 */
using System.Collections.Generic;

namespace teltetro.Steps
{
    public class AndBasedLinkedConditions : Conditon
    {
        private readonly List<Conditon> m_conditions = new List<Conditon>();

        public ConditionResult TrueConditionResult { get; set; }

        /// <summary>
        /// The result text, such as "--&gt; Bad Emotion", becomes the value reported when all parts
        /// hold; each non-blank piece between delimiters is parsed by SingleMathematicalCondition,
        /// which throws FormatException on a malformed comparison.
        /// </summary>
        public AndBasedLinkedConditions(string condition, string result)
        {
                TrueConditionResult = new ConditionResult(result);
            
            const string delimiter = "&&";

            // Example: for "value < 50 && value > 0 ", the first pass adds "value < 50 " and keeps
            // "value > 0 "; that remainder has no delimiter, so it is added and the loop ends;
            // blank pieces, as in "a && && b", are skipped.
            do
            {
                var indexOf = condition.IndexOf(delimiter);
                if (indexOf < 0)
                {
                    if (!string.IsNullOrEmpty(condition.Trim()))
                    {
                        m_conditions.Add(new SingleMathematicalCondition(condition));
                    }
                    condition = string.Empty;
                    continue;
                }

                var cString = condition.Substring(0, indexOf);

                condition = condition.Substring(indexOf + delimiter.Length);
                
                if (string.IsNullOrEmpty(cString.Trim()))
                {
                    continue;
                }
                
                m_conditions.Add(new SingleMathematicalCondition(cString));

            } while (condition.Trim().Length > 0);
        }

        /// <summary>
        /// With no parsed parts the loop never runs and the result is true; otherwise evaluation
        /// stops at the first part that is false.
        /// </summary>
        public override bool IsTrue(int value)
        {
            foreach (var condition in m_conditions)
            {
                if (!condition.IsTrue(value))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
