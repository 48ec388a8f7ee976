/*
 * Draws rating bars on a copy of a configured image for each processed frame. The copy is
 * published to an image provider and can be appended to a video file, while the cluster list
 * passes through unchanged. The first processing subscribes to the statistic values locator so
 * that it sees the FrameNumber entry, and it reads the manual, activity and cardinal rating
 * objects from it. OnReset, raised by the reset handler, unsubscribes, disposes the writer and
 * clears the attached flag and the writer, so the next frame redoes this setup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using teltetro.Steps.SupportStuff;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class DemoVideoLayouter : ProcessStepWithMeasurement<IList<Cluster>>
    {
        /// <summary>
        /// Frame number copied from the FrameNumber statistic whenever its value changes; it stays
        /// 0 until that entry has been added and has changed.
        /// </summary>
        private int currentframe;
        private AnalyseMovement.LimitedQueue m_activityRating;
        /// <summary>
        /// Set once OnProcess has subscribed to the entry-added event. OnReset unsubscribes only
        /// when this is set, then clears it so that the next OnProcess subscribes again and reloads
        /// the ratings.
        /// </summary>
        private bool m_attachedToService;
        private AnalyzeMovementCardinalRating m_cardinalRating;
        private StatisticValueEntry m_frameStat;
        private ManualRatingReaderCSV m_manualRating;
        private VideoWriter m_videoWriter;
        private IStatisticValuesLocatorService statisticValuesLocatorService;

        public DemoVideoLayouter()
        {
            InputImageProvider = "NextImageProvider.ImageData";
            ImageProviderId = "DemoVideo";
            ShowActivityRating = true;
            ShowCardinalMovementRating = true;
            IsEnable = true;
            WriteVideo = false;
            // The default output is DemoVideo.mpg in the current working directory, joined with a
            // backslash.
            FileName = Directory.GetCurrentDirectory() + "\\DemoVideo.mpg";
        }

        [ServiceRequest]
        public IStatisticValuesLocatorService StatisticValuesLocatorService
        {
            get { return statisticValuesLocatorService; }
            set { statisticValuesLocatorService = value; }
        }

        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            // Write-only. Each assignment adds one more OnReset handler to the given service.
            set { value.Reset += OnReset; }
        }

        [ServiceRequest(IsOptional = true)]
        public IImageLocatorService ImageLocatorService { get; set; }

        [ServiceRequest(IsOptional = true)]
        public IImageProviderService ImageProviderService { get; set; }

        [ConfigurabelStringValue(Name = "InputImageProvider")]
        public string InputImageProvider { get; set; }

        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public string ImageProviderId { get; set; }

        [ServiceRequest]
        public ICurrentCaptureSourceInformationLocatorService CurrentCaputerSourceService { get; set; }

        [ServiceRequest]
        public ICurrentImageInformationLocatorService CurrentImageInformationLocatorService { get; set; }

        [ConfigurabelBooleanValue(Name = "IsEnable")]
        public bool IsEnable { get; set; }

        [ConfigurabelBooleanValue(Name = "ShowActivityRating")]
        public bool ShowActivityRating { get; set; }

        [ConfigurabelBooleanValue(Name = "ShowCardinalMovementRating")]
        public bool ShowCardinalMovementRating { get; set; }

        [ConfigurabelBooleanValue(Name = "WriteVideo")]
        public bool WriteVideo { get; set; }

        [ConfigurabelStringValue(Name = "Filename")]
        public string FileName { get; set; }

        private void StatisticValuesLocatorService_StatisticValueEntryAdded(object sender,
                                                                            StatisticValuesLocatorServiceEventArgs e)
        {
            // Only the entry named FrameNumber is tracked; its later value changes update
            // currentframe.
            if (e.Entry.Name == "FrameNumber")
            {
                m_frameStat = e.Entry;
                m_frameStat.PropertyChanged += OnFrameNumberChanged;
            }
        }

        private void OnFrameNumberChanged(object sender, PropertyChangedEventArgs e)
        {
            currentframe = (int) m_frameStat.Value;
        }

        protected override IList<Cluster> OnProcess(IList<Cluster> toProcess)
        {
            if (!m_attachedToService)
            {
                if (StatisticValuesLocatorService != null)
                {
                    m_attachedToService = true;
                    StatisticValuesLocatorService.StatisticValueEntryAdded +=
                        StatisticValuesLocatorService_StatisticValueEntryAdded;
                }
                // These lookups run on every call until the subscription succeeds. Each entry's
                // Value must hold the named type, or the cast throws.
                m_manualRating =
                    (ManualRatingReaderCSV) StatisticValuesLocatorService["ManualRating"].Value;
                m_activityRating = (AnalyseMovement.LimitedQueue) StatisticValuesLocatorService["ActivityRating"].Value;
                m_cardinalRating = (AnalyzeMovementCardinalRating) StatisticValuesLocatorService["CardinalRating"].Value;
            }

            // The writer is created once at 25 fps, on the first frame with WriteVideo on, sized
            // from the image size at that moment. Frames of another size written later would not
            // match it.
            if (WriteVideo && m_videoWriter == null)
            {
                Size size = CurrentImageInformationLocatorService.GetImageSize();
                m_videoWriter = new VideoWriter(FileName, 25, size.Width, size.Height, true);
            }

            // Without the optional image locator there is no image to draw on.
            if (IsEnable && ImageLocatorService != null)
            {
                Image<Lab, byte> image = ImageLocatorService.GetImage(InputImageProvider);
                if (image != null)
                {
                    // Drawing works on a copy, so the image stored under InputImageProvider keeps
                    // its content.
                    image = image.Copy();
                    // A 20-pixel-wide, full-height strip at the right edge is the background for
                    // all bars drawn below.
                    int x = image.Width - 20;
                    image.Draw(new Rectangle(x, 0, 20, image.Height), new Lab(0, 128, 128), 0);

                    // For example, frame 130 with a start frame of 100 gives index 30, which is
                    // drawn only if the list has more than 30 entries; index 0 and frames before
                    // the start are skipped.
                    int? manualIndex = currentframe - m_manualRating.RatingManualStartFrame;
                    if (manualIndex > 0 && m_manualRating.lRatingManual.Count > manualIndex)
                    {
                        int y = 0;
                        // The manual marker sits in the top 10 rows, or in the bottom 10 rows when
                        // the rating equals MinVal.
                        if (m_manualRating.lRatingManual[manualIndex.Value] == m_manualRating.MinVal)
                        {
                            y = image.Height - 10;
                        }

                        image.Draw(new Rectangle(x, y, 20, 10), new Lab(214, 255, 255), 0);
                    }

                    int width = 20;

                    // One bar fills the 20-pixel strip, and two bars share it at 10 pixels each.
                    if (ShowActivityRating && ShowCardinalMovementRating)
                    {
                        width = 10;
                    }

                    // A rating r maps to y = 5 + height - height*r. With an image height of 240,
                    // height is 220, so r = 1 gives y 5, r = 0.5 gives y 115 and r = 0 gives y
                    // 225, and each 10-pixel bar stays inside the image.
                    int height = image.Height - 10 - 10;

                    if (ShowActivityRating)
                    {
                        int y = (int) (5 + height - height*m_activityRating.getAvgVal());
                        image.Draw(new Rectangle(x, y, width, 10), new Lab(214, 0, 0), 0);
                    }

                    if (ShowCardinalMovementRating)
                    {
                        if (ShowActivityRating)
                        {
                            // The cardinal bar moves into the right half of the strip, beside the
                            // activity bar.
                            x += 10;
                        }

                        int y = (int) (5 + height - height*m_cardinalRating.LastResult.Rating);
                        image.Draw(new Rectangle(x, y, width, 10), new Lab(214, 0, 0), 0);
                    }

                    if (ImageProviderService != null)
                    {
                        ImageProviderService.SetImage(ImageProviderId, image);
                    }

                    if (WriteVideo)
                    {
                        // The writer exists here, because the block above creates it in the same
                        // call whenever WriteVideo is on.
                        m_videoWriter.WriteFrame(image.Convert<Bgr, byte>());
                    }
                }
            }
            return toProcess;
        }

        private void OnReset(object sender, EventArgs e)
        {
            if (m_attachedToService)
            {
                if (m_videoWriter != null)
                {
                    m_videoWriter.Dispose();
                }
                StatisticValuesLocatorService.StatisticValueEntryAdded -=
                    StatisticValuesLocatorService_StatisticValueEntryAdded;
            }
            m_attachedToService = false;
            // The writer is cleared even when not attached, so the next frame with WriteVideo on
            // opens a new writer.
            m_videoWriter = null;
        }
    }

    /// <summary>
    /// Marks a boolean property as a configurable setting, as used on IsEnable, WriteVideo and the
    /// other flags; it may be applied only to properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurabelBooleanValue : ConfigurableValue
    {
        public bool Value { get; set; }
    }
}
