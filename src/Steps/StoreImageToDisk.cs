/*
 * Passes its input through unchanged while, when enabled, saving the image found under
 * ImageProviderId as a numbered JPEG in OutputPath; a reset from the reset handler service
 * restarts the numbering.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using System;
using System.IO;

namespace teltetro.Steps
{
    public class StoreImageToDisk : ProcessStepWithMeasurement<object>
    {
        private int m_index = 0;
        [ConfigurabelStringValue(Name = "OutputPath")]
        public string OutputPath { get; set; }
        [ServiceRequest]
        public IImageLocatorService ImageLocatorService { get; set; }
        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public string ImageProviderId { get; set; }

        [ConfigurabelBooleanValue(Name = "IsEnable")]
        public bool IsEnable { get; set; }

        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            set
            {
                value.Reset += new EventHandler(OnReset);
            }
        }

        public StoreImageToDisk()
        {
            OutputPath = Directory.GetCurrentDirectory();
            ImageProviderId = "NextImageProvider.ImageData";
        }

        protected override object OnProcess(object toProcess)
        {
            if (IsEnable)
            {
                // When no image is found, nothing is saved and no number is used up.
                var image = ImageLocatorService.GetImage(ImageProviderId);
                if (image != null)
                {
                    // The custom format pads the counter to five digits and appends a literal
                    // .jpg, so index 7 becomes 00007.jpg; after a reset, the same names are
                    // written again.
                    image.Save(OutputPath + "\\" + (m_index++).ToString("00000\\.jpg"));
                }
            }
            return toProcess;
        }

        private void OnReset(object sender, System.EventArgs e)
        {
            m_index = 0;
        }

    }
}
