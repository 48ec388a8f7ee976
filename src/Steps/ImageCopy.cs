/*
 * A pipeline step that passes each Lab image through unchanged. When forwarding is on and an image
 * provider is available, it also stores a copy under ImageProviderId so the image can be shown.
 * Null input gives null and stores nothing.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class ImageCopy : ProcessStepConverterWithMeasurement<Image<Lab, byte>, Image<Lab, byte>>
    {
        [ServiceRequest(IsOptional = true)]
        public IImageProviderService ImageProviderService { get; set; }

        [ConfigurabelStringValue( Name = "ImageProviderId")]
        public string ImageProviderId { get; set; }

        [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
        public bool ForwardImageToImageProvider { get; set; }

        public ImageCopy()
            : base()
        {
            ImageProviderId = "ImageCopy.ImageData";
            ForwardImageToImageProvider = true;
        }

        protected override Image<Lab, byte> Convert(Image<Lab, byte> toProcess)
        {
            if (toProcess == null)
            {
                return null;
            }
            if (ForwardImageToImageProvider && ImageProviderService != null)
            {
                // A copy is stored, so later steps that change toProcess in place do not alter the
                // stored image.
                ImageProviderService.SetImage(ImageProviderId, toProcess.Copy());
            }
            return toProcess;
        }
    }
}
