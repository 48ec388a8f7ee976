using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using System;
using System.Text;
using Sebarf.Diagnostics.Interfaces;

namespace teltetro.Steps
{
    /// <summary>
    /// Smooth images with median filter.
    /// </summary>
    public class SmoothMedian : ProcessStepWithMeasurement<Emgu.CV.Image<Bgr, byte>>
    {
        /// <summary>
        /// Enable or disable Smooting
        /// </summary>
        [ConfigurabelBooleanValue(Name = "SmoothMedian")]
        public Boolean IsEnable { get; set; }


        /// <summary>
        /// Size of Spatialsearchwindow used for smoothing.
        /// </summary>
        [ConfigurableNumericValue(Name = "Size", RangeFrom = 1, RangeTo = 91)]
        public int WindowSize { get; set; }


        /// <summary>
        /// Service used for fowarding image.
        /// </summary>
        [ServiceRequest(IsOptional=true)]
        public IImageProviderService ImageProviderService { get; set; }

        /// <summary>
        /// Image will be forworded with ImageProviderService
        /// </summary>
        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public String ImageProviderId { get; set; }

        /// <summary>
        /// Enable or disable the forwarding of the unprocessed image. 
        /// </summary>
        [ConfigurabelBooleanValue(Name="ForwardImageToImageProvider")]
        public Boolean ForwardImageToImageProvider { get; set; }



        public SmoothMedian()
        {

            WindowSize = 5;
            ImageProviderId = "SmoothMedian.ImageData";
            ForwardImageToImageProvider = false;
        }

        protected override Emgu.CV.Image<Bgr, byte> OnProcess(Emgu.CV.Image<Bgr, byte> toProcess)
        {
            // Starts as the input, so when smoothing is disabled the same image object is returned
            // and forwarded unchanged.
            Emgu.CV.Image<Bgr, byte> smoothedImage = toProcess;

            if (IsEnable) //do smoothing? 
            {
                // The median filter needs an odd aperture. The property itself is bumped, so a
                // configured 4 stays 5 on later frames and later reads.
                if (WindowSize % 2 == 0) //force WindowSize to be odd
                {
                    WindowSize += 1;
                }

                smoothedImage = toProcess.SmoothMedian(WindowSize);
            }


            if (ForwardImageToImageProvider)
            {
                // Only a Lab copy of the result is forwarded; the returned Bgr image is not
                // converted. ImageProviderService is optional, so enabling forwarding without that
                // service throws.
                ImageProviderService.SetImage(ImageProviderId, smoothedImage.Convert<Lab, byte>());
            }

            return smoothedImage;
            
        }
    }
}
