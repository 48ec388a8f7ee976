/*
 * Describes a named image source that reports whether it is available and returns BGR frames when
 * queried.
 */
using Emgu.CV;
using Emgu.CV.Structure;

namespace teltetro.Services
{
    public interface ICaptureSource
    {
        string Name { get; }
        bool IsAvailable { get; }
        Image<Bgr, byte> QueryImage();
    }
}
