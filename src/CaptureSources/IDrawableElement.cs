/*
 * Defines an element that draws itself into a BGR frame and computes its next-frame state from the
 * image bounds and a velocity range.
 */
using Emgu.CV;
using Emgu.CV.Structure;

namespace teltetro.CaptureSources
{
    public interface IDrawableElement
    {
        void DrawImageForCurrentFrame(Image<Bgr, byte> image);
        void CalculateForNextFrame(int imageWidth, int imageHeight, int minVelocity, int maxVelocity);
    }
}
