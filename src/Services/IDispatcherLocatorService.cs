/*
 * Supplies a WPF Dispatcher that callers can use to run work.
 */
using System.Windows.Threading;

namespace teltetro.Services
{
    public interface IDispatcherLocatorService
    {
        Dispatcher GetDispatcher();
    }
}
