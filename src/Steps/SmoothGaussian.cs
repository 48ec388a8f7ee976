/*
 * Optionally blurs each image with a Gaussian filter of configurable kernel size, and can publish
 * the result, converted to Lab, under ImageProviderId. When disabled, the input passes through
 * unchanged.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class SmoothGaussian : ProcessStepWithMeasurement<Image<Bgr, byte>>
    {
        [ConfigurabelBooleanValue(Name = "SmoothGaussian")]
        public bool IsEnable { get; set; }
        [ConfigurableNumericValue(Name = "Kernel Size", RangeFrom = 1, RangeTo = 37)]
        public int KernelSize { get; set; }
        [ServiceRequest(IsOptional = true)]
        public IImageProviderService ImageProviderService { get; set; }
        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public string ImageProviderId { get; set; }
        [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
        public bool ForwardImageToImageProvider { get; set; }

        public SmoothGaussian()
        {
            KernelSize = 5;
            ImageProviderId = "SmoothGaussian.ImageData";
            ForwardImageToImageProvider = false;
        }

        protected override Image<Bgr, byte> OnProcess(Image<Bgr, byte> toProcess)
        {
            var result = toProcess;
            if (IsEnable)
            {
                // Gaussian kernels need an odd size, so an even size is raised by one and the
                // property keeps the new value; for example 4 becomes 5 for this and every later
                // frame.
                if (KernelSize % 2 == 0)
                {
                    KernelSize += 1;
                }
                result = toProcess.SmoothGaussian(KernelSize);
            }
            // The published image is the smoothed one when enabled and the input otherwise.
            if (ForwardImageToImageProvider)
            {
                ImageProviderService.SetImage(ImageProviderId, result.Convert<Lab, byte>());
            }

            return result;
        }


    }
}
