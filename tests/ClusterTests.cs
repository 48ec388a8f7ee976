/*
 * Checks the steps that find changed pixels in Lab images, group them into clusters, link clusters
 * across frames, and rate, count and draw the movements. Each test wires its step with Start.Wire,
 * which returns the locator the step's services come from. It then calls Process and reads the
 * result, a statistic stored under a key, or the pixels of an image set on IImageProviderService.
 * Most clusters are squares from Start.Square, and a later frame is made by calling
 * ITimeService.IncreaseTime between two Process calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using Sebarf.Core.Interfaces;
using teltetro.CaptureSources;
using teltetro.Services;
using teltetro.Steps;
using teltetro.Steps.SupportStuff;
using Xunit;

namespace teltetro.Tests
{
    public class ClusterTests
    {
        /// <summary>
        /// Only row 0 is filled, in every channel; the callers pass height 1, so no other row is
        /// read.
        /// </summary>
        private static Image<Lab, byte> Lab(int width, int height, byte value)
        {
            var image = new Image<Lab, byte>(width, height);
            for (int col = 0; col < width; col++)
                for (int c = 0; c < 3; c++)
                    image.Data[0, col, c] = value;
            return image;
        }

        /// <summary>
        /// A square cluster, and the same three pixels to the right one frame later.
        /// </summary>
        private static IList<Cluster> TwoFrames(ProcessStepWithMeasurement<IList<IList<ColoredPoint>>> step, IServiceLocatorService locator)
        {
            // With side 4, a square at column 10 covers columns 10 to 13 and averages 11.5, and
            // one at 13 averages 14.5; these are the values the tests assert.
            return TwoFrames(step, locator, new[] { 10 }, new[] { 13 });
        }

        /// <summary>
        /// Square clusters of side 4 at these columns and row 10, in one frame and the next.
        /// </summary>
        private static IList<Cluster> TwoFrames(ProcessStepWithMeasurement<IList<IList<ColoredPoint>>> step, IServiceLocatorService locator, int[] first, int[] second)
        {
            // The first call only gives the step the earlier frame. After the time step, only the
            // second call's result (the new clusters with their links) is returned.
            step.Process(first.Select(x => Start.Square(x, 10, 4)).ToList());
            locator.Get<ITimeService>().IncreaseTime();
            return (IList<Cluster>)step.Process(second.Select(x => Start.Square(x, 10, 4)).ToList());
        }

        private static Cluster Moved()
        {
            // This is the same three-column shift to the right as in TwoFrames, built directly
            // with its previous cluster already set.
            return new Cluster(Start.Square(13, 10, 4), 1) { PreviousCluster = new Cluster(Start.Square(10, 10, 4), 0) };
        }

        [Fact]
        public void DifferencesLieBetweenTheThresholdsOutsideTheInvalidPixels()
        {
            var step = new FindDifferencesBetweenImages();
            var locator = Start.Wire(step);
            var before = Lab(5, 1, 100);
            // after starts equal to before. The line below flattens the 5x3 table and writes value
            // i to column i/3, channel i%3; ToArray forces the Select to run.
            var after = Lab(5, 1, 100);
            // The last pixel got brighter.
            new byte[,] { { 90, 80, 70 }, { 70, 70, 70 }, { 98, 98, 98 }, { 0, 0, 0 }, { 130, 130, 130 } }.Cast<byte>().Select((v, i) => after.Data[0, i / 3, i % 3] = v).ToArray();
            // Each comparison resets first and only then marks pixel 3 invalid, so the reset can't
            // wipe the mark. The first image must give null, and the second a grid with one entry
            // per pixel, null where no difference is kept.
            Func<ColoredPoint[,]> compare = () =>
            {
                locator.Get<IResetHandlerService>().DoReset();
                locator.Get<IImageValidRegionProvider>().InvalidRegionByRowAndColumn = new bool[1, 5];
                locator.Get<IImageValidRegionProvider>().InvalidRegionByRowAndColumn[0, 3] = true;
                Assert.Null(step.Process(before));
                return (ColoredPoint[,])step.Process(after);
            };

            // Summed over the channels, the changes are 60, 90, 6, 300 and 90. The 6 falls below
            // the lower threshold, and pixel 3 is dropped as invalid even though it changes most.
            Assert.Equal(new[] { true, true, false, false, true }, compare().Cast<ColoredPoint>().Select(p => p != null));
            step.MaxThresholdValue = 80;
            // With the upper threshold at 80, the two changes of 90 drop out and only the 60
            // stays.
            Assert.Equal(new[] { true, false, false, false, false }, compare().Cast<ColoredPoint>().Select(p => p != null));
            step.UseManhattenDistanceMethod = false;
            step.MaxThresholdValue = 500;
            // The other distance method keeps pixels 1 and 4, whose change is even across the
            // channels, and drops pixel 0, whose changes of 10, 20 and 30 are uneven.
            Assert.Equal(new[] { false, true, false, false, true }, compare().Cast<ColoredPoint>().Select(p => p != null));
        }

        [Fact]
        public void DENCLUEGroupsNeighboursIntoClustersOfAtLeastTheMinimalSize()
        {
            var candidates = new ColoredPoint[30, 20];
            foreach (var p in Start.Square(2, 2, 4).Concat(Start.Square(20, 10, 4)).Concat(Start.Square(10, 15, 2)))
            {
                candidates[p.P.X, p.P.Y] = p;
            }
            var step = new FindClustersByDENCLUEMethod();
            var locator = Start.Wire(step);

            var clusters = (IList<IList<ColoredPoint>>)step.Process(candidates);

            // The two 16-point squares become clusters in order of x, while the 2x2 square of four
            // points is too small to count.
            Assert.Equal(2, clusters.Count);
            Assert.All(clusters[0], p => Assert.InRange(p.P.X, 2, 5));
            Assert.All(clusters[1], p => Assert.InRange(p.P.X, 20, 23));
            Assert.Equal(2, locator.Statistic("Clusters.Found"));
        }

        [Fact]
        public void BlockMatchingMakesAClusterOfEachWholeBlock()
        {
            // At 50x30 in blocks of 10 there are 5 by 3 blocks, so 15 blocks of 100 pixels are
            // expected even though only one pixel is non-zero.
            var image = new Image<Lab, byte>(50, 30);
            image.Data[12, 3, 0] = 7;
            var step = new FindClustersWithinImagesByBlockMatching { RasterSize = 10 };
            var locator = Start.Wire(step);

            var clusters = (IList<IList<ColoredPoint>>)step.Process(image);

            Assert.Equal(15, clusters.Count);
            Assert.All(clusters, c => Assert.Equal(100, c.Count));
            // Row 12, column 3 lies in the block of columns 0 to 9 and rows 10 to 19, which is
            // index 1, so blocks run down each column of blocks first. Index 32 is 3 * 10 + 2 for
            // local column 3 and row 2, so points inside a block also go column by column.
            Assert.Equal(new Point(3, 12), clusters[1][32].P);
            Assert.Equal(7, clusters[1][32].Color.X);
            Assert.Equal(15, locator.Statistic("Clusters.Found"));
        }

        [Fact]
        public void TheHeuristicMatcherLinksTheNewClusterToTheOldOne()
        {
            var step = new FindMovementBetweenClustersByUsingService();

            var moved = TwoFrames(step, Start.Wire(step));

            // The result holds only the new cluster, and its PreviousCluster is the old one.
            Assert.Equal(14.5, moved.Single().AverageXValue);
            Assert.Equal(11.5, moved.Single().PreviousCluster.AverageXValue);
            // With no frame between two clusters, the next frame's cluster still follows.
            var next = new FindMovementBetweenClustersByUsingService { MaxFramesBetweenTwoCluster = 0 };
            Assert.Single(TwoFrames(next, Start.Wire(next)));
            // The farthest pair seen costs the most, and still is a link.
            var far = new FindMovementBetweenClustersByUsingService();
            var locator = Start.Wire(far);
            // Columns 10 and 100 move to 13 and 140, a 3-pixel and a 40-pixel move.
            TwoFrames(far, locator, new[] { 10, 100 }, new[] { 13, 140 });
            Assert.Equal(2, locator.Statistic("Movements.Found"));
        }

        [Fact]
        public void LPLMatchingRunsTheSolverInTheWorkingDirectory()
        {
            var folder = Start.Folder();
            // The solver is started in the working directory, where it reads data.txt and writes
            // Movement.nom. That is why the folder becomes the current directory and gets its own
            // lplc.exe.
            Directory.SetCurrentDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lplc.exe"), "lplc.exe");
            var step = new FindMovementBetweenClustersByUsingService();
            var locator = Start.Wire(new DoMatchingWithLPLService(), step);

            var moved = TwoFrames(step, locator);

            Assert.Equal(11.5, moved.Single().PreviousCluster.AverageXValue);
            Assert.Equal(1, locator.Statistic("Movements.Found"));
            Assert.True(File.Exists(Path.Combine(folder, "data.txt")) && File.Exists(Path.Combine(folder, "Movement.nom")));
            // A solver that fails (the start, which wants other arguments) leaves no result.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teltetro.exe"), "lplc.exe", true);
            // A 1x1 score matrix is enough to start the solver, and FindMatch must throw
            // InvalidOperationException when the solver gives no result.
            Assert.Throws<InvalidOperationException>(() => new DoMatchingWithLPLService().FindMatch(new int[1, 1]));
            // The first run left a Movement.nom here, so this assert needs it gone after the
            // failed solve.
            Assert.False(File.Exists(Path.Combine(folder, "Movement.nom")));
        }

        [Fact]
        public void TheFlowMatcherLinksClustersOfTheListStructure()
        {
            var step = new FindMovementBetweenClustersByUsingServiceByListStructure();
            var locator = Start.Wire(step);

            var moved = TwoFrames(step, locator);

            Assert.Equal(14.5, moved.Single().AverageXValue);
            Assert.Equal(11.5, moved.Single().PreviousCluster.AverageXValue);
            Assert.Equal(1, locator.Statistic("Movements.Found"));
            // A cluster between two older ones follows only one of them.
            var between = new FindMovementBetweenClustersByUsingServiceByListStructure();
            locator = Start.Wire(between);
            // The old averages of 11.5 and 21.5 lie 5 on either side of the new 16.5, yet only one
            // link is made.
            Assert.Single(TwoFrames(between, locator, new[] { 10, 20 }, new[] { 15 }));
            Assert.Equal(1, locator.Statistic("Movements.Found"));
            // With a heavy distance, the far one costs more than the int range: the near one wins.
            var heavy = new FindMovementBetweenClustersByUsingServiceByListStructure { WeightOfDistance = 3 };
            // The new cluster averages 13.5, which is 2 from the old 11.5 and 24 from the old
            // 37.5; 11.5 is the expected predecessor.
            Assert.Equal(11.5, TwoFrames(heavy, Start.Wire(heavy), new[] { 10, 36 }, new[] { 12 }).Single().PreviousCluster.AverageXValue);
        }

        [Fact]
        public void MatchNearestClusterFirstLinksTheNewClusterToTheOldOne()
        {
            var step = new MatchNearestClusterFirst();
            var locator = Start.Wire(step);

            var moved = TwoFrames(step, locator);

            Assert.Equal(11.5, moved.Single().PreviousCluster.AverageXValue);
            Assert.Equal(1, locator.Statistic("Movements.Found"));
        }

        [Fact]
        public void FindMovementBetweenClusters3LinksTheClustersWithinThePercentWindow()
        {
            // The later cluster scores -566 and the earlier -316, not within 10 percent.
            var strict = new FindMovementBetweenClusters3();
            Assert.Empty(TwoFrames(strict, Start.Wire(strict)));
            var step = new FindMovementBetweenClusters3 { PossibleMatchingPointsDifferentsPercent = 50 };

            var moved = TwoFrames(step, Start.Wire(step)).Single();

            // Sorting the two averages keeps the test independent of which of the pair is taken as
            // the new cluster.
            Assert.Equal(new[] { 11.5, 14.5 }, new[] { moved.AverageXValue, moved.PreviousCluster.AverageXValue }.OrderBy(x => x));
            Assert.Equal(3 * 3, moved.HulPerimeterSize);
        }

        [Fact]
        public void AnalyseMovementRatesTheClustersAndReadsTheRatingFileOfTheSource()
        {
            var ratings = Path.Combine(Start.Folder(), "ratings.csv");
            // A header line comes first, then frame;rating rows, giving ratings 1 and 3 from frame
            // 5.
            File.WriteAllLines(ratings, new[] { "FrameNr;Rating", "5;1", "6;3" });
            var step = new AnalyseMovement();
            var locator = Start.Wire(step);
            // The step learns the rating file name only through the capture source set on this
            // service.
            locator.Get<ICurrentCaptureSourceInformationProviderService>().SetCurrentCaptureSource(
                new OnTheFlyGeneratedImagesAsCaptureSource { RatingFileName = ratings });
            locator.Get<ICurrentImageInformationProviderService>().SetImageSize(new Size(100, 100));

            var kept = (IList<Cluster>)step.Process(new List<Cluster> { Moved() });

            Assert.Single(kept);
            Assert.Equal(1, locator.Statistic("MovementCardinal@2Straight"));
            // The ratio is over the 100x100 image size set above, which is 10000 pixels.
            Assert.Equal(16 * 9 / 10000.0, (double)locator.Statistic("Movement@ClusterAreaCoverageRatio"), 6);
            var manual = (ManualRatingReaderCSV)locator.Statistic("ManualRating");
            // manual is kept across the reset below, so the asserts after it show this same reader
            // reloading the file.
            Assert.Equal(new[] { 1, 3 }, manual.lRatingManual);
            Assert.Equal(5, manual.RatingManualStartFrame);
            // After a reset the file is read anew; a cluster that stayed in place has no activity.
            File.WriteAllLines(ratings, new[] { "FrameNr;Rating", "9;2" });
            locator.Get<IResetHandlerService>().DoReset();
            locator.Get<ICurrentImageInformationProviderService>().SetImageSize(new Size(100, 100));
            step.Process(new List<Cluster> { new Cluster(Start.Square(10, 10, 4), 1) { PreviousCluster = new Cluster(Start.Square(10, 10, 4), 0) } });
            Assert.Equal(9, manual.RatingManualStartFrame);
            Assert.Equal(0.0, locator.Statistic("MovementActivity@AverageClusterActivity"));
        }

        [Fact]
        public void ClusterStatisticsGivesTheDepthsOfTheHistoriesAndPassesNullOn()
        {
            var step = new ClusterStatistics();
            var locator = Start.Wire(step);

            Assert.Null(step.Process(null));
            step.Process(new List<Cluster> { new Cluster(), new Cluster { PreviousCluster = new Cluster { PreviousCluster = new Cluster() } } });

            // Depth counts each cluster in a chain: a lone cluster is 1 and the chain of three is
            // 3, giving a minimum of 1, an average of 2 and a maximum of 3.
            Assert.Equal(new object[] { 1, 2, 3 }, new[] { "1Min", "2Avg", "3Max" }.Select(s => locator.Statistic("MovementClusterHistory@" + s + "ClusterDeep")));
        }

        [Fact]
        public void RegionsOfActivityAreDrawnAroundTheMovements()
        {
            var step = new GroupClusterIntoRegionsOfActivity { IsEnable = true };
            var locator = Start.Wire(step);
            var image = new Image<Lab, byte>(30, 30);
            // The regions are drawn into the image registered under this key, which the asserts
            // then read.
            locator.Get<IImageProviderService>().SetImage("BgrToLabConverter.ImageData", image);

            step.Process(new List<Cluster> { Moved() });

            // Row 6, column 9 lies outside both squares, which together span columns 10 to 16 and
            // rows 10 to 13, yet it gets 200. Row 12, column 12, inside them, stays 0.
            Assert.Equal(200, image.Data[6, 9, 0]);
            Assert.Equal(0, image.Data[12, 12, 0]);
            // Without the optional image locator the regions are kept and not drawn.
            step.ImageLocatorService = null;
            step.Process(new List<Cluster> { Moved() });
        }

        [Fact]
        public void MovementsAreDrawnStraightOrAsSplines()
        {
            Func<bool, Image<Lab, byte>> draw = splines =>
            {
                var step = new VisualizeMovementAtImage { UseCubigSplines = splines };
                var locator = Start.Wire(step);
                var image = new Image<Lab, byte>(50, 50);
                locator.Get<IImageProviderService>().SetImage("BgrToLabConverter.ImageData", image);
                // The chain is built newest first; read oldest first, the path runs (11,11),
                // (21,31), (31,11), one pixel per point.
                var path = new Cluster(Start.Square(31, 11, 1), 2)
                {
                    PreviousCluster = new Cluster(Start.Square(21, 31, 1), 1) { PreviousCluster = new Cluster(Start.Square(11, 11, 1), 0) }
                };
                step.Process(new List<Cluster> { path });
                return image;
            };

            var straight = draw(false);
            // The straight segment from (21,31) to (31,11) crosses row 21 at its midpoint, column
            // 26. Row 25, column 26 lies on neither segment, and only the spline must reach it.
            Assert.Equal(new byte[] { 200, 0 }, new[] { straight.Data[21, 26, 0], straight.Data[25, 26, 0] });
            Assert.Equal(200, draw(true).Data[25, 26, 0]);
        }

        [Fact]
        public void TheDemoVideoShowsTheRatingsAndIsWritten()
        {
            var video = Path.Combine(Start.Folder(), "demo.mpg");
            var demo = new DemoVideoLayouter { FileName = video };
            var step = new AnalyseMovement { NextStep = demo };
            var locator = Start.Wire(step);
            locator.Get<ICurrentImageInformationProviderService>().SetImageSize(new Size(40, 30));
            var image = new Image<Lab, byte>(40, 30);
            locator.Get<IImageProviderService>().SetImage("NextImageProvider.ImageData", image);

            // The first call runs with WriteVideo still off. The second call writes the video, and
            // its shown image is kept before the services are taken away.
            step.Process(new List<Cluster> { Moved() });
            demo.WriteVideo = true;
            step.Process(new List<Cluster> { Moved() });
            var shown = locator.Image("DemoVideo");
            // Without the optional image services nothing is shown.
            demo.ImageProviderService = null;
            step.Process(new List<Cluster> { Moved() });
            demo.ImageLocatorService = null;
            step.Process(new List<Cluster> { Moved() });
            locator.Get<IResetHandlerService>().DoReset();

            Assert.Equal(128, shown.Data[0, 25, 1]);
            Assert.Equal(0, shown.Data[0, 19, 1]);
            Assert.Contains((byte)214, Enumerable.Range(0, 30).Select(row => shown.Data[row, 25, 0]));
            Assert.True(new FileInfo(video).Length > 0);
        }
    }
}
