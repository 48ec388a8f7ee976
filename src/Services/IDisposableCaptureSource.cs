/*
 * Extends a capture source with separate setup and teardown calls, DoInit and DoCleanUp.
 */
namespace teltetro.Services
{
    public interface IDisposableCaptureSource : ICaptureSource
    {
        void DoInit();
        void DoCleanUp();
    }
}
