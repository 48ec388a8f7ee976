using Emgu.CV;
using Emgu.CV.Structure;
using Utils;

namespace teltetro.Steps
{
    /// <summary>
    /// Optional step that removes colour while keeping the Bgr image type, so later steps keep
    /// working unchanged.
    /// </summary>
    public class ConvertToGrayImage : ProcessStepWithMeasurement<Image<Bgr, byte>>
    {
        #region Configurable

        [ConfigurabelBooleanValue(Name = "is enable, converts a colored image into a grayed image")]
        public bool IsEnable { get; set; }

        #endregion

        public ConvertToGrayImage()
        {
            IsEnable = false;
        }


        protected override Image<Bgr, byte> OnProcess(Image<Bgr, byte> toProcess)
        {
            if (IsEnable && toProcess != null)
            {
                // Going through grey and back to Bgr leaves three equal channels.
                return toProcess.Convert<Gray, byte>().Convert<Bgr, byte>();
            }
            return toProcess;
        }
    }
}
