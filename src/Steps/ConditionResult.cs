/*
 * Keeps a condition's output text with "-->" and surrounding spaces removed, so "--> Bad Emotion"
 * becomes "Bad Emotion".
 */
namespace teltetro.Steps
{
    public class ConditionResult
    {
        public ConditionResult(string value)
        {
            Value = value.Replace("-->", "").Trim();
        }
        public string Value { get; set; }
    }
}
