/*
 * Returns an array of the capture sources that are reported as available.
 */
namespace teltetro.Services
{
    public interface ICaptureSourceLocatorService
    {
        ICaptureSource[] GetAvailableSources();
    }
}
