/*
 * Drives single image steps through the real start-up path and checks the pixels, published
 * images, statistics and validity grid they leave. Most tests end the chain in a Probe, hand
 * Start.Run an in-memory source and a NextImageProvider, and read back what reached the probe.
 * Pixel checks index Data as [row, column, channel].
 */
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using teltetro.Steps;
using Xunit;

namespace teltetro.Tests
{
    public class FrameStepTests
    {
        /// <summary>
        /// Makes the probe the step's successor, replacing any earlier NextStep, then runs exactly
        /// as many frames as were passed, so Items holds one entry per frame in order.
        /// </summary>
        private static List<Image<Bgr, byte>> Through(ProcessStepWithMeasurement<Image<Bgr, byte>> step, params Image<Bgr, byte>[] frames)
        {
            var probe = new Probe<Image<Bgr, byte>>();
            step.NextStep = probe;
            Start.Run(frames.Length, Start.Sources(Start.Memory(frames)), Start.Provider(step));
            return probe.Items;
        }

        private static Image<Bgr, byte> Dot()
        {
            // Black 9 by 9 image; only the first channel at row 4, column 4 is set, so spreading
            // or removing one pixel shows at and beside the centre.
            var image = new Image<Bgr, byte>(9, 9);
            image.Data[4, 4, 0] = 255;
            return image;
        }

        /// <summary>
        /// Grey levels: the left half of the columns at left, the rest at right.
        /// </summary>
        private static Image<Bgr, byte> Halves(byte left, byte right)
        {
            // Fills the whole image with the right level first and then paints columns 0 to 4 over
            // it, so a 10 wide image splits at column 5.
            var image = Start.Filled(10, 10, new Bgr(right, right, right));
            image.Draw(new Rectangle(0, 0, 5, 10), new Bgr(left, left, left), 0);
            return image;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NextImageProviderGivesTheFrameItsSizeThePublishedImageAndTheGrid(bool synchronised)
        {
            var probe = new Probe<Image<Bgr, byte>>();
            // The synchronised case keeps the provider's own DoSynchronize value; Start.Run
            // switches it off afterwards for every NextImageProvider in the chains.
            var provider = synchronised ? new NextImageProvider { ForwardImageToImageProvider = true, NextStep = probe } : Start.Provider(probe);

            var locator = Start.Run(2, Start.Sources(Start.Memory(Start.Filled(40, 30, new Bgr(255, 255, 255)))), provider);

            Assert.Equal(new Size(40, 30), probe.Items[1].Size);
            Assert.Equal(new Size(40, 30), locator.Get<ICurrentImageInformationLocatorService>().GetImageSize());
            Assert.Equal(255, locator.Image("NextImageProvider.ImageData").Data[0, 0, 0]);
            // The grid's first dimension is the image height of 30 rows, not the width.
            Assert.Equal(30, locator.Get<IImageValidRegionProvider>().InvalidRegionByRowAndColumn.GetLength(0));
        }

        [Fact]
        public void TheDeadRegionsOfTheCurrentSourceAreMasked()
        {
            var crop = new ManuallyCropDeadRegions { NextStep = new Probe<Image<Lab, byte>>() };
            // The source name must equal the 'memory' name Start.Memory gives, so this square with
            // corners 0 to 9, 100 pixels, is the entry chosen for the frame.
            crop.DeadRegionsByCaptureSource.Add(new RegionFilterDataByCaptureSource { CaptureSourceName = "memory", PointsLists = "0,0;9,0;9,9;0,9" });

            var locator = Start.Run(1, Start.Sources(Start.Memory(Start.Filled(40, 30, new Bgr(255, 255, 255)))),
                                    Start.Provider(new BgrToLabConverter { NextStep = crop }));

            var frame = ((Probe<Image<Lab, byte>>)crop.NextStep).Items[0];
            Assert.Equal("0,0;9,0;9,9;0,9", crop.PolygonLists);
            // Inside the square the first channel takes the filtered colour's 20; outside it keeps
            // white's lightness of 255, and the statistic counts 1200 minus 100 unmasked pixels.
            Assert.Equal(20, frame.Data[5, 5, 0]);
            Assert.Equal(255, frame.Data[20, 20, 0]);
            Assert.Equal(40 * 30 - 100, locator.Statistic("ImageSizeRealRegions"));
        }

        [Fact]
        public void SmoothGaussianSpreadsADotWithAnOddKernel()
        {
            // An even kernel size of 4 is expected to be raised to the odd 5 on the step itself.
            var step = new SmoothGaussian { IsEnable = true, KernelSize = 4 };

            var frame = Through(step, Dot())[0];

            Assert.Equal(5, step.KernelSize);
            Assert.InRange(frame.Data[4, 4, 0], 1, 254);
            Assert.InRange(frame.Data[4, 5, 0], 1, 254);
        }

        [Fact]
        public void SmoothMedianRemovesADot()
        {
            // In a 3 by 3 window around the dot eight of nine values are 0, so the median there is
            // 0.
            Assert.Equal(0, Through(new SmoothMedian { IsEnable = true, WindowSize = 3 }, Dot())[0].Data[4, 4, 0]);
        }

        [Fact]
        public void LaplacianFilterShowsEdgesInGrey()
        {
            var frame = Through(new LaplacianFilter { IsEnable = true }, Halves(0, 255))[0];

            // Columns 1 and 8 lie in flat areas and give 0; column 4 borders the jump to 255 and
            // gives 85 in both the first and third channel, so the result is grey.
            Assert.Equal(0, frame.Data[5, 1, 0]);
            Assert.Equal(0, frame.Data[5, 8, 0]);
            Assert.Equal(85, frame.Data[5, 4, 0]);
            Assert.Equal(85, frame.Data[5, 4, 2]);
        }

        [Fact]
        public void HistogramEqualizersSpreadTheLevels()
        {
            var frame = Through(new HistogramEqualizer { IsEnable = true }, Halves(100, 110))[0];
            var frame2 = Through(new HistogramEqualizer2 { IsEnable = true }, Halves(100, 110))[0];

            // For the 100/110 image the first equalizer maps the darker half to 127 and the second
            // to 0, while both put the lighter half at 255.
            Assert.Equal(new byte[] { 127, 255 }, new[] { frame.Data[0, 0, 1], frame.Data[0, 9, 1] });
            Assert.Equal(new byte[] { 0, 255 }, new[] { frame2.Data[0, 0, 1], frame2.Data[0, 9, 1] });
        }

        [Fact]
        public void ConvertToGrayImageLeavesEqualChannels()
        {
            var frame = Through(new ConvertToGrayImage { IsEnable = true }, Start.Filled(2, 2, new Bgr(255, 0, 0)))[0];

            // Pure blue becomes 29 in every channel, which is 0.114 × 255 rounded.
            Assert.Equal(new byte[] { 29, 29, 29 }, new[] { frame.Data[0, 0, 0], frame.Data[0, 0, 1], frame.Data[0, 0, 2] });
        }

        [Fact]
        public void AvoidExtremRGBValuesCropsAndMarksTheGrid()
        {
            var image = new Image<Bgr, byte>(3, 1);
            for (int c = 0; c < 3; c++)
            {
                image.Data[0, 1, c] = 100;
                image.Data[0, 2, c] = 250;
            }
            var step = new AvoidExtremRGBValues { IsEnable = true, CropRGBValues = true, MaxXValue = 200, MaxYValue = 200, MaxZValue = 200 };
            var probe = new Probe<Image<Bgr, byte>>();
            step.NextStep = probe;

            var locator = Start.Run(1, Start.Sources(Start.Memory(image)), Start.Provider(step));

            // Read in the third channel, black is raised to 1, 100 passes, and 250 is cropped to
            // the maximum 200; the two changed pixels are the ones marked in the grid.
            Assert.Equal(new byte[] { 1, 100, 200 }, new[] { probe.Items[0].Data[0, 0, 2], probe.Items[0].Data[0, 1, 2], probe.Items[0].Data[0, 2, 2] });
            var grid = locator.Get<IImageValidRegionProvider>().InvalidRegionByRowAndColumn;
            Assert.Equal(new[] { true, false, true }, new[] { grid[0, 0], grid[0, 1], grid[0, 2] });
        }

        [Fact]
        public void ThrowEqualImagesAwayDropsARepeatedFrame()
        {
            var step = new ThrowEqualImagesAway();
            var image = new Image<Bgr, byte>(2, 2);

            // The second call sees the same instance again and is dropped; the clone after it,
            // with equal pixels, is expected to pass.
            Assert.Same(image, step.Process(image));
            Assert.Null(step.Process(image));
            Assert.NotNull(step.Process(image.Clone()));
        }

        [Fact]
        public void BgrToLabConverterPassesLabOnAndPublishesACopy()
        {
            var probe = new Probe<Image<Lab, byte>>();
            var copy = new ImageCopy { NextStep = probe };

            var locator = Start.Run(1, Start.Sources(Start.Memory(Start.Filled(2, 2, new Bgr(255, 255, 255)))),
                                    Start.Provider(new BgrToLabConverter { NextStep = copy }));

            var frame = probe.Items[0];
            // White in 8-bit Lab is lightness 255 with both colour channels at the neutral 128;
            // each published image must be a separate instance holding the same data.
            Assert.Equal(new byte[] { 255, 128, 128 }, new[] { frame.Data[0, 0, 0], frame.Data[0, 0, 1], frame.Data[0, 0, 2] });
            foreach (var id in new[] { "BgrToLabConverter.ImageData", "ImageCopy.ImageData" })
            {
                Assert.NotSame(frame, locator.Image(id));
                Assert.Equal(frame.Data, locator.Image(id).Data);
            }
        }

        [Fact]
        public void CalculateDifferencesFromImagesGivesTheDifferenceToTheLastFrame()
        {
            var probe = new Probe<Image<Lab, byte>>();

            Start.Run(2, Start.Sources(Start.Memory(new Image<Bgr, byte>(2, 2), Start.Filled(2, 2, new Bgr(255, 255, 255)))),
                      Start.Provider(new BgrToLabConverter { NextStep = new CalculateDifferencesFromImages { NextStep = probe } }));

            // The first frame has no predecessor, so null reaches the probe; the second gives
            // white minus black per channel: 255 - 0, 128 - 128, 128 - 128.
            Assert.Null(probe.Items[0]);
            Assert.Equal(new byte[] { 255, 0, 0 }, new[] { probe.Items[1].Data[0, 0, 0], probe.Items[1].Data[0, 0, 1], probe.Items[1].Data[0, 0, 2] });
        }
    }
}
