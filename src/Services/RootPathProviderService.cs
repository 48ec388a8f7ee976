/*
 * Hands out one root path fixed at construction; GetPath returns it unchanged, null included.
 */
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    public class RootPathProviderService : Service, IRootPathProviderService
    {
        private readonly string m_path;

        public RootPathProviderService(string path)
        {
            m_path = path;
        }

        public string GetPath()
        {
            return m_path;
        }
    }
}
