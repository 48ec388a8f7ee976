using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
    /// <summary>
    /// Always returns no matches.
    /// </summary>
    public class DoMatchingServiceCalraren : Service, IDoMatchingService2
    {
        public Match[] FindMatch(MatchingServiceInputData data)
        {
            return new Match[] { };
        }
    }
}
