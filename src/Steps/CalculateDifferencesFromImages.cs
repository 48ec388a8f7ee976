/*
 * Turns a stream of Lab images into frame-to-frame differences, keeping the previous frame in
 * LastImage. A first frame, or one whose size differs from the last, only primes LastImage and
 * yields null. A reset clears LastImage, and the flag can also publish each difference to the
 * image provider under ImageProviderId.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Sebarf.Services.Interfaces;
using teltetro.Services;
using Utils;

namespace teltetro.Steps
{
    public class CalculateDifferencesFromImages : ProcessStepWithMeasurement<Image<Lab, byte>>
    {

        public Image<Lab, byte> LastImage { get; private set;}
        
        [ServiceRequest]
        public IResetHandlerService ResetHandlerService { set { value.Reset += OnReset; } }

        [ServiceRequest(IsOptional = true)]
        public IImageProviderService ImageProviderService { get; set; }
        

        [ConfigurabelStringValue(Name="ImageProviderId")]
        public string ImageProviderId { get; set; }

        [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
        public bool ForwardImageToImageProvider { get; set; }

        public CalculateDifferencesFromImages()
        {
            ImageProviderId = "CalculateDifferencesFromImages";
            ForwardImageToImageProvider = false;
        }

        protected override Image<Lab, byte> OnProcess(Image<Lab, byte> toProcess)
        {
            // Images of different sizes cannot be subtracted, so a size change starts over as if
            // this were the first frame.
            if (LastImage != null && LastImage.Size != toProcess.Size)
            {
                LastImage = null;
            }

            if (LastImage == null)
            {
                LastImage = toProcess;
                // Callers must handle this null, which a primed or restarted step returns once.
                return null;
            }

            var toreturn = toProcess - LastImage;
            LastImage = toProcess;

            if (ForwardImageToImageProvider)
            {
                ImageProviderService.SetImage(ImageProviderId, toreturn);
            }

            return toreturn;
        }

        private void OnReset(object sender, System.EventArgs args)
        {
            LastImage = null;
        }
    }
}
