/*
 * Parses one comparison such as "value < 10" or "5 <= value" into an operator type and two
 * operands, where "value" marks the side that is filled in at evaluation time. IsTrue writes the
 * tested integer into that side and applies the operator.
 */
using System;

namespace teltetro.Steps
{
    public class SingleMathematicalCondition : Conditon
    {
        public enum ConditionType
        {
            IsSmaller,
            IsSmallerEqual,
            IsGreater,
            IsGreaterEqual,
            IsEqual,
            IsNotEqual
        }

        public ConditionType Type { get; private set; }

        /// <summary>
        /// True when the left operand is the "value" placeholder and not a number; IsValueRight
        /// means the same for the right operand.
        /// </summary>
        public bool IsValueLeft { get; private set; }

        public bool IsValueRight { get; private set; }

        public double LeftValue { get; private set; }

        public double RightValue { get; private set; }

        public SingleMathematicalCondition(string input)
        {
            //examples value < 10 or value >= 5


            //check ConditionType:
            if (input.Contains("<>"))
            {
                // "<>" is tested first because a not-equal string also contains both "<" and ">",
                // which later branches would misread.
                Type = ConditionType.IsNotEqual;
            }
            else if (input.Contains("<="))
            {
                Type = ConditionType.IsSmallerEqual;
            }
            else if (input.Contains(">=") || input.Contains("=>"))
            {
                // Both ">=" and "=>" mean greater-or-equal; these are checked before "=" and ">"
                // so the two-character form takes precedence.
                Type = ConditionType.IsGreaterEqual;
            }
            else if (input.Contains("=="))
            {
                Type = ConditionType.IsEqual;
            }
            else if (input.Contains("=<") || input.Contains("<="))
            {
                Type = ConditionType.IsSmallerEqual;
            }
            else if (input.Contains("="))
            {
                // A lone "=" also counts as equality.
                Type = ConditionType.IsEqual;
            }
            else if (input.Contains("<"))
            {
                Type = ConditionType.IsSmaller;
            }
            else if (input.Contains(">"))
            {
                Type = ConditionType.IsGreater;
            }
            else
            {
                // Input with no operator character cannot be parsed.
                throw new FormatException();
            }

            //parse left and right value

            //make all ops to the same op format (;)
            input = input.Replace("<", ";");
            // After every operator character becomes ";", splitting with RemoveEmptyEntries drops
            // the empty piece inside two-character operators: "value >= 5" becomes "value ;; 5",
            // which splits into "value " and " 5".
            input = input.Replace(">", ";");
            input = input.Replace("=", ";");
            
            var parts = input.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

            // Exactly two operands are required; "1 < value < 9" gives three pieces and is
            // rejected.
            if (parts.Length != 2)
            {
                throw new FormatException();
            }

            // The placeholder must be exactly "value" after trimming; any other text is parsed as
            // an integer below and throws FormatException if it is not one, for example "Value" or
            // "5.5".
            IsValueLeft = parts[0].Trim() == "value";
            IsValueRight = parts[1].Trim() == "value";

            if (!IsValueLeft)
            {
                // int.Parse accepts the surrounding spaces left by the split; the number is stored
                // as a double.
                LeftValue = int.Parse(parts[0]);
            }

            if (!IsValueRight)
            {
                RightValue = int.Parse(parts[1]);
            }
        }

        /// <summary>
        /// Example: for "value &lt; 50" called with 30, LeftValue becomes 30 while RightValue stays
        /// 50, and IsSmaller returns true; the constant side is never overwritten.
        /// </summary>
        public override bool IsTrue(int value)
        {
            if (IsValueLeft)
            {
                LeftValue = value;
            }
            if (IsValueRight)
            {
                RightValue = value;
            }

            switch (Type)
            {
                case ConditionType.IsEqual:
                    return LeftValue == RightValue;

                case ConditionType.IsGreater:
                    return LeftValue > RightValue;

                case ConditionType.IsGreaterEqual:
                    return LeftValue >= RightValue;

                case ConditionType.IsNotEqual:
                    return LeftValue != RightValue;
                    
                case ConditionType.IsSmaller:
                    return LeftValue < RightValue;

                case ConditionType.IsSmallerEqual:
                    return LeftValue <= RightValue;
            }

            return false;
        }
    }
}
