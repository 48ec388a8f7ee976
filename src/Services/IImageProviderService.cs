/*
 * Stores a Lab color image under a string id.
 */
using Emgu.CV;
using Emgu.CV.Structure;

namespace teltetro.Services
{
    public interface IImageProviderService
    {
        void SetImage(string id, Image<Lab, byte> image);
    }
}
