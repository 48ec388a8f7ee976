/*
 * Compares each Lab frame with the previous one and yields a column-by-row grid holding a point
 * for every pixel whose colour difference lies strictly between two thresholds, with null
 * elsewhere. Convert keeps the previous frame in LastImage and returns null until it has two
 * frames of equal size; a reset raised by the reset handler service clears that stored frame.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using System;
using System.Drawing;


namespace teltetro.Steps
{
    public class FindDifferencesBetweenImages : ProcessStepConverterWithMeasurement<Image<Lab, byte>, ColoredPoint[,]>
    {
        public Image<Lab, byte> LastImage { get; private set; }
        [ConfigurableNumericValue(Name = "MinThresholdValue", RangeFrom = 1, RangeTo = 500)]
        public int MinThresholdValue { get; set; }
        [ConfigurableNumericValue(Name = "MaxThresholdValue", RangeFrom = 1, RangeTo = 500)]
        public int MaxThresholdValue { get; set; }
        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            set { value.Reset += new EventHandler(OnReset); }
        }
        [ConfigurabelBooleanValue(Name = "use the manhatten distance for computing the distance")]
        public bool UseManhattenDistanceMethod { get; set; }

        [ServiceRequest]
        public IImageValidRegionProvider ImageValidRegionProvider { get; set; }

        public FindDifferencesBetweenImages()
        {
            MinThresholdValue = 50;
            MaxThresholdValue = 500;
            UseManhattenDistanceMethod = true;
        }

        private ColoredPoint[,] FindCanditates(Image<Lab, byte> first, Image<Lab, byte> second)
        {
            ColoredPoint[,] candidates = new ColoredPoint[first.Width, first.Height];
            // This mask is indexed by row then column, the reverse of the candidate grid; masked
            // pixels are skipped and stay null.
            bool[,] invalidRegion = ImageValidRegionProvider.InvalidRegionByRowAndColumn;
            // The absolute difference per channel, so a channel that grows counts as well as one
            // that falls; each channel difference is in 0..255.
            Image<Lab, byte> rgbSub = first.AbsDiff(second);
            int min = MinThresholdValue;
            int max = MaxThresholdValue;

            byte[, ,] rgbData = rgbSub.Data;
            for (int col = 0, colMax = rgbSub.Cols; col < colMax; col++)
            {
                int row = 0, rowMax = rgbSub.Rows;
                while (row < rowMax)
                {
                    if (invalidRegion[row, col]) { }
                    else
                    {

                        double distance = 0;
                        // The Manhattan sum ranges 0 to 765 and the Euclidean length 0 to about
                        // 441.7. Example: differences (10,20,30) give 60 and about 37.4, so with
                        // the default minimum 50 only the Manhattan method keeps the pixel.
                        if (UseManhattenDistanceMethod)
                        {
                            distance = System.Math.Abs(rgbData[row, col, 0])
                                          + System.Math.Abs(rgbData[row, col, 1])
                                          + System.Math.Abs(rgbData[row, col, 2]);
                        }
                        else
                        {
                            distance = System.Math.Pow(System.Math.Pow(rgbData[row, col, 0], 2) +
                                           System.Math.Pow(rgbData[row, col, 1], 2) +
                                           System.Math.Pow(rgbData[row, col, 2], 2), 0.5);
                        }

                        // Both bounds are exclusive; the default maximum 500 drops Manhattan sums
                        // from 500 up and never limits the Euclidean length.
                        if (min < distance && distance < max)
                        {
                            // The stored Color is the per-channel difference, not the pixel's own
                            // colour.
                            candidates[col, row] = new ColoredPoint
                            {
                                P = new Point(col, row),
                                Color = new Lab(rgbData[row, col, 0], rgbData[row, col, 1], rgbData[row, col, 2])
                            };
                        }

                    }
                    row++;
                }
            }
            return candidates;
        }

        private void OnReset(object sender, EventArgs args)
        {
            LastImage = null;
        }

        #region implementation of ProcessStepConverterWithMeasurement

        protected override ColoredPoint[,] Convert(Image<Lab, byte> toProcess)
        {
            if (LastImage == null) { LastImage = toProcess; return null; }
            // A size change discards the stored frame without keeping the new one, so the
            // following frame becomes the new base.
            if (LastImage.Width != toProcess.Width || LastImage.Height != toProcess.Height) { LastImage = null; return null; }
            var result = FindCanditates(LastImage, toProcess);
            // The stored base is a copy, so later changes to the caller's image do not affect the
            // next comparison.
            LastImage = toProcess.Copy();
            return result;
        }

        #endregion
    }
}
