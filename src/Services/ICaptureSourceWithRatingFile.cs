/*
 * Exposes the name of a rating file as a read-only string.
 */
namespace teltetro.Services
{
    public interface ICaptureSourceWithRatingFile
    {
        string RatingFileName { get; }
    }
}
