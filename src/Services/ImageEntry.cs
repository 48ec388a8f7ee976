/*
 * Holds a Lab image under an identifier for binding; setting ImageData raises no change notice, so
 * Refresh must be called to tell observers the image changed.
 */
using Emgu.CV.Structure;
using System.ComponentModel;

namespace teltetro.Services
{
    public class ImageEntry : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public Emgu.CV.Image<Lab, byte> ImageData { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        public void Refresh()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ImageData"));
            }
        }
    }
}
