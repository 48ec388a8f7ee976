/*
 * When enabled, walks every pixel of a Bgr image and can do two things to each one. It can clamp
 * each of the three channels into its own configured min/max bounds. It can also record, in the
 * shared invalid-region grid from IImageValidRegionProvider, whether any channel falls outside
 * those bounds. The same image object is passed on. If forwarding is on, a Lab conversion of the
 * image is published under ImageProviderId after the loop. A reset from IResetHandlerService
 * clears LastImage.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using System;
using System.Linq;
using System.Text;
using Sebarf.Diagnostics.Interfaces;

namespace teltetro.Steps
{
    public class AvoidExtremRGBValues : ProcessStepWithMeasurement<Emgu.CV.Image<Bgr, byte>>
    {
        /// <summary>
        /// Last image.
        /// </summary>
        public Emgu.CV.Image<Lab, Byte> LastImage { get; private set; }


        /// <summary>
        /// Each assignment adds another OnReset subscription, so injecting the service twice makes
        /// OnReset run twice per reset.
        /// </summary>
        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            set { value.Reset += (OnReset); }
        }


        /// <summary>
        /// Max blue (Hue) value
        /// </summary>
        [ConfigurableNumericValue(Name = "Max blue value of the lab value", RangeFrom = 1, RangeTo = 255)]
        public int MaxXValue { get; set; }


        /// <summary>
        /// Max red (Saturation) value
        /// </summary>
        [ConfigurableNumericValue(Name = "Max green value of the lab value", RangeFrom = 1, RangeTo = 255)]
        public int MaxYValue { get; set; }


        /// <summary>
        /// Max green (Intensity) value
        /// </summary>
        [ConfigurableNumericValue(Name = "Max red value of the lab value", RangeFrom = 1, RangeTo = 255)]
        public int MaxZValue { get; set; }


        /// <summary>
        /// Min blue (Hue) value
        /// </summary>
        [ConfigurableNumericValue(Name = "Min blue value of the lab value", RangeFrom = 1, RangeTo = 255)]
        public int MinXValue { get; set; }


        /// <summary>
        /// Min red (Saturation) value
        /// </summary>
        [ConfigurableNumericValue(Name = "Min green value of the lab value", RangeFrom = 1, RangeTo = 255)]
        public int MinYValue { get; set; }


        /// <summary>
        /// Min green (Intensity) value
        /// </summary>
        [ConfigurableNumericValue(Name = "Min red value of the lab value", RangeFrom = 1, RangeTo = 255)]
        public int MinZValue { get; set; }


        /// <summary>
        /// Enable or disable RemoveColoursIntensity step
        /// </summary>
        [ConfigurabelBooleanValue(Name = "Is Enable Remove Colours Intensity")]
        public Boolean IsEnable { get; set; }


        /// <summary>
        /// Image provider id
        /// </summary>
        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public String ImageProviderId { get; set; }


        /// <summary>
        /// Enable or disable image forwarding
        /// </summary>
        [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
        public Boolean ForwardImageToImageProvider { get; set; }

        [ServiceRequest(IsOptional=true)]
        public IImageProviderService ImageProviderService { get; set; }

        [ConfigurabelBooleanValue(Name="crop the rgb values to the given limit")]
        public Boolean CropRGBValues { get; set; }

        [ConfigurabelBooleanValue(Name= "ignore the rgb values which are over the given limit")]
        public Boolean IgnoreExtremeRGBValues { get; set; }


        /// <summary>
        /// The grid is indexed as [row, column] and must be at least as large as every image
        /// processed, because the loop writes one entry for each pixel.
        /// </summary>
        [ServiceRequest]
        public IImageValidRegionProvider ImageValidRegionProvider { get; set; }

       

        /// <summary>
        /// Defaults put the bounds at 1 to 255 and switch processing off. CropRGBValues stays
        /// false, so an enabled step only marks invalid pixels until cropping is switched on.
        /// </summary>
        public AvoidExtremRGBValues()
        {
            MaxXValue = 255;
            MaxYValue = 255;
            MaxZValue = 255;
            MinXValue = 1;
            MinZValue = 1;
            MinYValue = 1;
            ImageProviderId = "RemoveColoursIntensityRGB.ImageData";
            ForwardImageToImageProvider = false;
            IsEnable = false;
            IgnoreExtremeRGBValues = true;
        }

        protected override Emgu.CV.Image<Bgr, byte> OnProcess(Emgu.CV.Image<Bgr, byte> toProcess)
        {
            if (toProcess != null)
            {
                if (IsEnable) // Process image?
                {

                    // The grid is taken before the loop and filled in place, so later steps that
                    // read the provider see this frame's marks.
                    bool[,] invalidRegion = ImageValidRegionProvider.InvalidRegionByRowAndColumn;


                    byte[,,] data = toProcess.Data;

                    unsafe
                    {
                        int rows = toProcess.Rows;
                        int cols = toProcess.Cols;



                        // The outer loop runs over columns and the inner one over rows. Each pixel
                        // is visited exactly once whatever the order.
                        for (int j = 0; j < cols; j++)
                        {



                            for (int i = 0; i < rows; i++)
                            {

                                
                                // The channels are read before any cropping, so the range test
                                // below uses the original values, and a cropped pixel can still be
                                // marked invalid.
                                byte colorX = data[i, j, 0];
                                byte colorY = data[i, j, 1];
                                byte colorZ = data[i, j, 2];


                                //Intern RGB
                                if (CropRGBValues)
                                {
                                    // Example: channel 0 is 0 with MinXValue 1 and MaxXValue 255,
                                    // so Math.Min(0, 255) = 0 and Math.Max(1, 0) = 1. If a min is
                                    // set above its max, the result is always the min. With the
                                    // configured 1 to 255 ranges, the byte cast cannot overflow.
                                    data[i,j,0] = (byte)Math.Max(MinXValue, Math.Min(colorX, MaxXValue));

                                    data[i, j, 1] = (byte)Math.Max(MinYValue, Math.Min(colorY, MaxYValue));

                                    data[i, j, 2] = (byte)Math.Max(MinZValue, Math.Min(colorZ, MaxZValue));
                                }

                                if (IgnoreExtremeRGBValues)
                                {
                                    // The limits are exclusive, so with defaults 1 and 255 a
                                    // channel equal to 1 or 255 counts as out of range.
                                    bool colorOutOfRange = !(colorX < MaxXValue && colorX > MinXValue &&
                                                        colorY < MaxYValue && colorY > MinYValue &&
                                                        (colorZ < MaxZValue && colorZ > MinZValue));

                                    // In-range pixels are written as false, so this replaces any
                                    // mark an earlier step left for that pixel.
                                    invalidRegion[i, j] = colorOutOfRange;

                                }

                            }
                        }

                        // Forwarding runs after the loop, so the published Lab image already shows
                        // any cropping.
                        if (ForwardImageToImageProvider)
                        {
                            ImageProviderService.SetImage(ImageProviderId, toProcess.Convert<Lab, byte>());
                        }
                    }

                }
            }

            return toProcess;
        }

  



        /// <summary>
        /// Only LastImage is cleared; the bounds and flags keep their configured values across a
        /// reset.
        /// </summary>
        private void OnReset(Object sender, EventArgs args)
        {
            LastImage = null;
        }
    }
}
