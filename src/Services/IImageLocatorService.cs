/*
 * Exposes an observable collection of image entries and looks up a Lab color image by its string
 * id.
 */
using System.Collections.ObjectModel;
using Emgu.CV;
using Emgu.CV.Structure;

namespace teltetro.Services
{
    public interface IImageLocatorService
    {
        ObservableCollection<ImageEntry> Images { get; }
        Image<Lab, byte> GetImage(string id);
    }
}
