/*
 * Supplies a root path string through GetPath.
 */
namespace teltetro.Services
{
    public interface IRootPathProviderService
    {
        string GetPath();
    }
}
