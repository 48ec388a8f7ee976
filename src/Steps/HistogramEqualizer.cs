/*
 * Optionally equalizes the histogram of each of the three colour channels separately and passes
 * the result on, and can also publish it, converted to Lab, through an optional image provider
 * service. When disabled, the input image is passed on unchanged.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class HistogramEqualizer : ProcessStepWithMeasurement<Image<Bgr, byte>>
    {
        [ConfigurabelBooleanValue(Name = "Histogram angleichen")]
        public bool IsEnable { get; set; }
        [ServiceRequest(IsOptional = true)]
        public IImageProviderService ImageProviderService { get; set; }
        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public string ImageProviderId { get; set; }
        [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
        public bool ForwardImageToImageProvider { get; set; }

        public HistogramEqualizer()
        {
            ImageProviderId = "NextImageProvider.HistogramEqualizer";
            ForwardImageToImageProvider = false;
        }

        protected override Image<Bgr, byte> OnProcess(Image<Bgr, byte> toProcess)
        {
            Image<Bgr, byte> result = toProcess;
            if (IsEnable)
            {
                Image<Bgr, byte> histogramEqualizedImage = new Image<Bgr, byte>(new System.Drawing.Size(toProcess.Width, toProcess.Height));
                histogramEqualizedImage[0] = HistEqualize(toProcess[0]);
                histogramEqualizedImage[1] = HistEqualize(toProcess[1]);
                histogramEqualizedImage[2] = HistEqualize(toProcess[2]);
                result = histogramEqualizedImage;
            }
            // Forwarding happens whether or not equalization is enabled, and is skipped when the
            // optional service is absent.
            if (ForwardImageToImageProvider && ImageProviderService != null)
            {
                ImageProviderService.SetImage(ImageProviderId, result.Convert<Lab, byte>());
            }
            return result;
        }


        /// <summary>
        /// Builds a 256-bin histogram normalized to sum 1, takes its running sum scaled by 255 as a
        /// lookup table truncated to integers, and maps each pixel through it. Example: if half the
        /// pixels are 0, map[0] is 127, since 255 times 0.5 is 127.5.
        /// </summary>
        private Image<Gray, byte> HistEqualize(Image<Gray, byte> img)
        {
            Histogram grayHistogram = new Histogram(256, new RangeF(0, 256));
            grayHistogram.Accumulate(new IImage[] { img });
            grayHistogram.Normalize(1);
            Image<Gray, byte> equalized = new Image<Gray, byte>(img.Size);
            double[] pmap = new double[256];
            int[] map = new int[256];
            pmap[0] = 255.0 * grayHistogram[0];
            map[0] = (int)pmap[0];
            for (int i = 1; i < 256; i++)
            {
                double data = pmap[i - 1] + 255.0 * grayHistogram[i];
                pmap[i] = data;
                map[i] = (int)data;
            }
            byte[, ,] graydata = img.Data;
            byte[, ,] equalizedData = equalized.Data;
            // The data array is indexed by row, column, then channel, so l runs over rows and k
            // over columns.
            for (int k = 0; k < img.Width; k++)
            {
                for (int l = 0; l < img.Height; l++)
                {
                    equalizedData[l, k, 0] = (byte)map[graydata[l, k, 0]];
                }
            }
            return equalized;
        }
    }
}
