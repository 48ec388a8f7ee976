using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    /// <summary>
    /// Turns the Bgr frame into Lab and publishes a copy under ImageProviderId, which later steps
    /// draw on.
    /// </summary>
    public class BgrToLabConverter : ProcessStepConverterWithMeasurement<Image<Bgr, byte>, Image<Lab, byte>>
    {
        [ServiceRequest(IsOptional = true)]
        public IImageProviderService ImageProviderService { get; set; }

        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public string ImageProviderId { get; set; }

        [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
        public bool ForwardImageToImageProvider { get; set; }

        public BgrToLabConverter()
            : base()
        {
            ImageProviderId = "BgrToLabConverter.ImageData";
            ForwardImageToImageProvider = true;
        }

        protected override Image<Lab, byte> Convert(Image<Bgr, byte> toProcess)
        {
            if (toProcess == null)
            {
                return null;
            }
            var converted = toProcess.Convert<Lab, byte>();
            if (ForwardImageToImageProvider && ImageProviderService != null)
            {
                // A copy is stored, so that drawing on it leaves the frame of the chain as it is.
                ImageProviderService.SetImage(ImageProviderId, converted.Copy());
            }
            return converted;
        }
    }
}
