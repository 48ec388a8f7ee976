/*
 * Wraps the default Emgu CV camera as a capture source. The constructor tries to open the camera,
 * and QueryImage grabs a frame and shrinks it by pyramid downsampling ScaleFactor times.
 * IsAvailable tells whether opening the camera worked.
 */
using teltetro.Steps;
using Emgu.CV;

namespace teltetro.CaptureSources
{
    public class WebCamBasedCaptureSource : teltetro.Services.ICaptureSource
    {
        private readonly ICapture m_capture;

        public WebCamBasedCaptureSource()
        {
            // Name and ScaleFactor are set before the camera is opened, so they keep their values
            // when opening throws and m_capture stays null.
            try
            {
                this.Name = "Webcam";
                this.ScaleFactor = 1;

                m_capture = new Emgu.CV.Capture();
            }
            catch
            {
                Sebarf.Diagnostics.Interfaces.Logger.WriteInformation("No webcam has been found");
            }
        }

        [ConfigurableNumericValue(Name = "Scale Factor", RangeFrom = 0, RangeTo = 3)]
        public int ScaleFactor { get; set; }

        [ConfigurabelStringValue(Name = "Name of the datasource")]
        public string Name { get; set; }

        public Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> QueryImage()
        {
            Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> resulting = m_capture.QueryFrame();

            // Each PyrDown halves width and height, so ScaleFactor 2 turns a 640x480 frame into
            // 160x120, and ScaleFactor 0 returns the frame unchanged.
            for (int i = 0; i < ScaleFactor; ++i)
            {
                if (resulting == null)
                {
                    return null;
                }


                /*
                 Gauß - Pyramide Downsampling
                (und Filtern): <=>
                1/16 * [1 4 6 4 1] 1/16 * [1 4 6 4 1] 1/16 * [1 4 6 4 1] 1/16 * [1 4 6 4 1] 1/16 * [1 4 6 4 1]

                  */
                resulting = resulting.PyrDown();

            }         

            return resulting;
        }

        public bool IsAvailable
        {
            get
            {
                return m_capture != null;
            }
        }
    }
}
