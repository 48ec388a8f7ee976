/*
 * One matched pair of indices with its distance, settable only inside the assembly.
 */
namespace teltetro.Services
{
    public class Match
    {
        public int FromIndex { get; internal set; }
        public int ToIndex { get; internal set; }
        public double Distance { get; internal set; }
    }
}
