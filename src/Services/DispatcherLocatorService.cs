/*
 * Holds the WPF Dispatcher passed at construction and hands it out through
 * IDispatcherLocatorService.
 */
using Sebarf.Services;
using Sebarf.Services.Interfaces;
using System.Windows.Threading;

namespace teltetro.Services
{
    public class DispatcherLocatorService : Service, IDispatcherLocatorService
    {
        private readonly Dispatcher m_dispatcher;

        public DispatcherLocatorService(Dispatcher dispatcher)
        {
            m_dispatcher = dispatcher;
        }

        #region IDispatcherLocatorService Members

        /// <summary>
        /// Returns the same instance on every call; it is never replaced after construction.
        /// </summary>
        public Dispatcher GetDispatcher()
        {
            return m_dispatcher;
        }

        #endregion
    }
}
