/*
 * Lets callers advance a time value and read it as an int.
 */
namespace teltetro.Services
{

    public interface ITimeService
    {
        void IncreaseTime();
        int GetTime();
    }
}
