/*
 * Finds matches from a structured input object and returns them as an array.
 */
namespace teltetro.Services
{
    public interface IDoMatchingService2
    {
        Match[] FindMatch(MatchingServiceInputData data);
    }
}
