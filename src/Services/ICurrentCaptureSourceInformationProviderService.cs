/*
 * Sets which capture source is treated as the current one.
 */
namespace teltetro.Services
{
    public interface ICurrentCaptureSourceInformationProviderService
    {
        void SetCurrentCaptureSource(ICaptureSource currentCaptureSource);
    }
}
