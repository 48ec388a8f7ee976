using teltetro.Steps;
using Xunit;

namespace teltetro.Tests
{
    public class ConditionTests
    {
        [Fact]
        public void TheDefaultBadEmotionLineHoldsInsideItsRange()
        {
            var line = new StringToConditionConverter().ConvertToCondition("value < 50 && value > 0 --> Bad Emotion");

            Assert.True(line.IsTrue(10));
            Assert.False(line.IsTrue(50));
            Assert.Equal("Bad Emotion", line.TrueConditionResult.Value);
        }
    }
}
