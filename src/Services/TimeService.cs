using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    /// <summary>
    /// Frame clock: IncreaseApplicationTime advances it once a frame.
    /// </summary>
    public class TimeService : Service, ITimeService
    {
        private int m_time;

        public void IncreaseTime()
        {
            m_time++;
        }

        public int GetTime()
        {
            return m_time;
        }
    }
}
