// Stand-in for the Utils library, which no registry serves: the step interface of the chains and
// the timer that the steps measure themselves with.
using System.Diagnostics;

namespace Utils
{
    /// <summary>
    /// One step of a chain: it tells whether it takes an item, processes it, and names the step
    /// after it.
    /// </summary>
    public interface IProcessStep
    {
        bool CanProcessItem(object o);
        void ProcessItem(object o);
        IProcessStep GetNextStep();
    }

    public class PerformanceTimer
    {
        private readonly Stopwatch m_stopwatch = new Stopwatch();

        public struct Elapsed
        {
            public double Miliseconds { get; set; }
        }

        public void Start()
        {
            m_stopwatch.Reset();
            m_stopwatch.Start();
        }

        public void Stop()
        {
            m_stopwatch.Stop();
        }

        public Elapsed ElapsedTimeMilliseconds
        {
            get { return new Elapsed { Miliseconds = m_stopwatch.Elapsed.TotalMilliseconds }; }
        }
    }
}
