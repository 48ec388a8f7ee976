/*
 * Finds matches in a two-dimensional integer grid and returns them as an array.
 */
namespace teltetro.Services
{
    public interface IDoMatchingService
    {
        Match[] FindMatch(int[,] data);
    }
}
