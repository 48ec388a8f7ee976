using System;
using System.Text;
using Emgu.CV;
using Emgu.CV.Structure;
using Sebarf.Services.Interfaces;
using Emgu.CV.CvEnum;
using teltetro.Services;

namespace teltetro.Steps
{
    /// <summary>
    /// Equalises each BGR channel separately, in place on the incoming image.
    /// </summary>
    public class HistogramEqualizer2 : ProcessStepWithMeasurement<Image<Bgr, Byte>>
    {

        [ConfigurabelBooleanValue(Name = "Histogram angleichen, open cv method")]
        public bool IsEnable { get; set; }        

        [ServiceRequest(IsOptional = true)]
        public IImageProviderService ImageProviderService { get; set; }

        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public string ImageProviderId { get; set; }

        [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
        public bool ForwardImageToImageProvider { get; set; }


        public HistogramEqualizer2()
        {
            ImageProviderId = "HistogramEqualizerByOpenCV.HistogramEqualizer";
            ForwardImageToImageProvider = false;
        }

        protected override Image<Bgr, byte> OnProcess(Image<Bgr, byte> toProcess)
        {
            if (IsEnable)
            {
                // the initial image is 3D, but we cannot equalize the histogram for a 3D image
                // Thus, we first split the color channels, and write each equalised one back.
                for (int i = 0; i < 3; i++)
                {
                    var channel = toProcess[i];
                    channel._EqualizeHist();
                    toProcess[i] = channel;
                }
            }
            // Only with the optional ImageProviderService. A Lab copy is published and toProcess
            // itself stays BGR.
            if (ForwardImageToImageProvider && ImageProviderService != null)
            {
                ImageProviderService.SetImage(ImageProviderId, toProcess.Convert<Lab, byte>());
            }
            return toProcess;
        }        
    }
}
