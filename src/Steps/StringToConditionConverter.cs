/*
 * Splits a line such as "value < 50 && value > 0 --> Bad Emotion" at the first "-->" into its
 * comparison part and its result part, and builds an AndBasedLinkedConditions from them. Null,
 * blank or marker-less input yields null.
 */
namespace teltetro.Steps
{
    public class StringToConditionConverter
    {
        public AndBasedLinkedConditions ConvertToCondition(string input)
        {
            //example: value < 50 && value > 0 --> Bad Emotion


            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            input = input.Trim();

            if (input == string.Empty)
            {
                return null;
            }

            var indexOf = input.IndexOf("-->");

            if (indexOf < 0)
            {
                return null;
            }


            // The result part starts at the marker and still contains "-->"; ConditionResult
            // strips it later.
            var conditionString = input.Substring(indexOf);
            input = input.Substring(0, input.Length - conditionString.Length);
        
            return new AndBasedLinkedConditions(input, conditionString);
        }
    }
}
