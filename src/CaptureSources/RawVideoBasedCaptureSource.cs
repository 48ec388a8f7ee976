/*
 * Reads frames from the video file at VideoPath through an Emgu CV capture and shrinks each one by
 * pyramid downsampling. QueryImage reopens the file whenever no frame comes back, so it opens the
 * capture on first use and starts the video again after its last frame. DoInit releases the
 * previous capture through DoCleanUp before opening a new one.
 */
using System.IO;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using teltetro.Steps;
using Sebarf.Services.Interfaces;

namespace teltetro.CaptureSources
{
    public class RawVideoBasedCaptureSource : IDisposableCaptureSource, ICaptureSource
    {
        private ICapture m_captureDevice;
        
        [ConfigurabelStringValue(Name = "Path of the video")]
        public string VideoPath { get; set; }

        /// <summary>
        /// Each step halves width and height: the default 2 turns a 640x480 frame into 160x120, and
        /// 0 leaves the frame unchanged.
        /// </summary>
        [ConfigurableNumericValue(Name = "Scale Factor", RangeFrom = 0, RangeTo = 3)]
        public int ScaleFactor { get; set; }

        public RawVideoBasedCaptureSource()
        {
            ScaleFactor = 2;
        }

        [ConfigurabelStringValue(Name = "Name of the datasource")]
        public string Name { get; set; }

        public Image<Bgr, byte> QueryImage()
        {
            var frame = QueryFrame();

            // Null here means there is no capture yet or the video has ended; if the reopened
            // capture still yields nothing, null is returned.
            if (frame == null)
            {
                DoInit();

                frame = QueryFrame();
            }

            return frame;
        }


        public void DoInit()
        {
            DoCleanUp();
            m_captureDevice = new Capture(VideoPath);
        }

        public void DoCleanUp()
        {
            // The capture holds the video file and its decoder until it is disposed.
            var disposable = m_captureDevice as System.IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            m_captureDevice = null;
        }

        /// <summary>
        /// Only checks that the file exists, not that it can be decoded.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return File.Exists(VideoPath);
            }
        }

        public Image<Bgr, byte> QueryFrame()
        {
            if (m_captureDevice == null) return null;

            var frame = m_captureDevice.QueryFrame();

            if (frame == null) return null;

            for (int i = 0; i < ScaleFactor; i++)
            { 
                frame = frame.PyrDown();
            }

            return frame;
        }
    }
}
