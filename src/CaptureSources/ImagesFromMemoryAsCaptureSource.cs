/*
 * Serves a fixed array of in-memory images as an endless frame source; QueryFrame, QuerySmallFrame
 * and QueryImage share one counter, so each call advances to the next image and wraps back to the
 * first after the last.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;

namespace teltetro.CaptureSources
{
    public class ImagesFromMemoryAsCaptureSource : ICapture, ICaptureSource
    {
        private readonly Image<Bgr, byte>[] m_images;
        private int m_index;
        public ImagesFromMemoryAsCaptureSource(Image<Bgr, byte>[] images)
        {
            m_images = images;
        }
        public Image<Bgr, byte> QueryFrame()
        {
            return m_images[(m_index++) % m_images.Length].Clone();
        }
        public Image<Bgr, byte> QuerySmallFrame()
        {
            // Returns a Gaussian-downsampled copy at half the width and height.
            return m_images[(m_index++) % m_images.Length].PyrDown();
        }
        [Steps.ConfigurabelStringValue(Name = "Name of the datasource")]
        public string Name { get; set; }
        public Image<Bgr, byte> QueryImage()
        {
            return QueryFrame();
        }

        public bool IsAvailable
        {
            get { return m_images.Length > 0; }
        }
    }
}
