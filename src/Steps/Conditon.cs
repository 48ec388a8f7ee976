/*
 * Base for conditions that test a single integer and return true or false.
 */
namespace teltetro.Steps
{
    public abstract class Conditon
    {
        public abstract bool IsTrue(int value);
    }
}
