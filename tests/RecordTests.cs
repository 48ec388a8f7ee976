/*
 * Checks the steps that count frames, evaluate rules, write images and statistics to disk, notify
 * image views and list settings, and how a reset affects them. Steps are wired to the real
 * services with Start.Wire or run with Start.Run, then driven through Process and read back
 * through the statistic, image and reset services.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using teltetro.Steps;
using Xunit;

namespace teltetro.Tests
{
    public class RecordTests
    {
        [Fact]
        public void TheFramesAreCountedAndGivenAsTime()
        {
            var converter = new FrameNumberToTimeConverter();
            var locator = Start.Run(25, Start.Sources(Start.Memory(new Image<Bgr, byte>(2, 2))),
                                    new IncreaseApplicationTime { NextStep = new FrameNumberVisualizer { NextStep = converter } });

            // 25 frames give an elapsed time of 2.5 s, so each frame counts as 100 ms; setting
            // 36001 frames and processing again gives 3600.1 s, one hour and 100 ms.
            Assert.Equal(25, locator.Get<ITimeService>().GetTime());
            Assert.Equal(25, locator.Statistic("FrameNumber"));
            Assert.Equal("00:00:02:500", locator.Statistic("ElapsedTime"));
            locator.Get<IStatisticValuesProviderService>().SetStatisticValue("FrameNumber", 36001);
            converter.Process(null);
            Assert.Equal("01:00:00:100", locator.Statistic("ElapsedTime"));
        }

        [Fact]
        public void ConditionEvaluaterPublishesTheLabelOfTheFirstLineThatHolds()
        {
            // Only the third line is set; the first two keep their own values, and since 'Any'
            // never appears even where value >= 0 holds, an earlier line wins.
            var step = new ConditionEvaluater { StatisticValueField = "X", Condition3 = "value >= 0 --> Any" };
            var locator = Start.Wire(step);
            var statistics = locator.Get<IStatisticValuesProviderService>();

            statistics.SetStatisticValue("X", 10);
            step.Process(null);
            Assert.Equal("Bad Emotion", locator.Statistic("Out"));
            statistics.SetStatisticValue("X", 50);
            step.Process(null);
            Assert.Equal("Normal Emotion", locator.Statistic("Out"));
            // -5 fails the third line, yet the expected label is the same as for 50.
            statistics.SetStatisticValue("X", -5);
            step.Process(null);
            Assert.Equal("Normal Emotion", locator.Statistic("Out"));
        }

        [Fact]
        public void StoreImageToDiskNumbersThePicturesAgainAfterAReset()
        {
            var folder = Start.Folder();
            var step = new StoreImageToDisk { IsEnable = true, OutputPath = folder };
            var locator = Start.Wire(step);
            var images = locator.Get<IImageProviderService>();

            // The step reads the image published under the provider's id; the two calls before the
            // reset write two numbered files.
            images.SetImage("NextImageProvider.ImageData", new Image<Lab, byte>(4, 3));
            step.Process(null);
            step.Process(null);
            locator.Get<IResetHandlerService>().DoReset();
            images.SetImage("NextImageProvider.ImageData", new Image<Lab, byte>(6, 5));
            step.Process(null);

            // After the reset numbering starts again at 00000, so the 6 by 5 picture replaces the
            // first file and no third file appears.
            Assert.Equal(new[] { "00000.jpg", "00001.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(6, new Image<Bgr, byte>(Path.Combine(folder, "00000.jpg")).Width);
        }

        [Fact]
        public void StoreStatisticDataToDiskWritesAHeaderALineAFrameAndANewFileAfterAReset()
        {
            var folder = Start.Folder();
            // The statistics file is written relative to the current directory, so the test moves
            // it into its own folder.
            Directory.SetCurrentDirectory(folder);
            var step = new StoreStatisticDataToDisk { IsEnable = true, IsEnableTimeMeasurement = false };
            var locator = Start.Wire(step);
            var statistics = locator.Get<IStatisticValuesProviderService>();
            var file = Path.Combine(folder, "StatisticData.csv");

            statistics.SetStatisticValue("A", 1);
            step.Process(null);
            statistics.SetStatisticValue("A", 2);
            step.Process(null);
            // One header line of names, then one line per processed frame, each value followed by
            // ';'.
            Assert.Equal(new[] { "A;", "1;", "2;" }, File.ReadAllLines(file));
            locator.Get<IResetHandlerService>().DoReset();
            step.Process(null);

            // After the reset the file starts over with the header and the still current value 2,
            // and a second csv file now exists beside it.
            Assert.Equal(new[] { "A;", "2;" }, File.ReadAllLines(file));
            Assert.Equal(2, Directory.GetFiles(folder, "*.csv").Length);
            // A file that can't be opened again is written to after the next reset that opens it.
            var gone = Path.Combine(folder, "gone");
            Directory.CreateDirectory(gone);
            step.FileName = Path.Combine(gone, "S.csv");
            Directory.Delete(gone, true);
            locator.Get<IResetHandlerService>().DoReset();
            step.Process(null);
            Directory.CreateDirectory(gone);
            locator.Get<IResetHandlerService>().DoReset();
            step.Process(null);
            Assert.Equal(new[] { "A;", "2;" }, File.ReadAllLines(step.FileName));
        }

        [Fact]
        public void ThoseWhoShowAnImageAreToldThatItChanged()
        {
            var step = new NotifyImageDataDisplayer();
            var locator = Start.Wire(step);
            locator.Get<IImageProviderService>().SetImage("I", new Image<Lab, byte>(1, 1));
            int told = 0;
            ((INotifyPropertyChanged)locator.Get<IImageLocatorService>().Images.Single()).PropertyChanged += (sender, e) => told++;

            step.Process(null);
            ((ImageProviderLocatorService)locator.Get<IImageLocatorService>()).UpdateImage("I");
            locator.Get<IImageProviderService>().SetImage("I", new Image<Lab, byte>(2, 2));

            // Processing the step, updating 'I' and setting a new image under 'I' are expected to
            // raise three notifications together.
            Assert.Equal(3, told);
        }

        [Fact]
        public void TheSettingsOfAChainAreListedAndWrittenThroughTheirEntries()
        {
            var differences = new FindDifferencesBetweenImages();
            var crop = new ManuallyCropDeadRegions { NextStep = differences };
            var steps = new ProcessStepFlattener(new BgrToLabConverter { NextStep = crop }).Steps;
            // Steps are indexed in chain order, 0 for the converter, 1 for the crop and 2 for the
            // difference finder, and entries are found by their display names.
            ConfigurableValueEntry Entry(int step, string name) => steps[step].ConfigurableValues.Single(v => v.Name == name);

            Entry(2, "MinThresholdValue").Value = 70;
            Entry(1, "is step enable").Value = false;
            Entry(1, "list of polygons that has to crop").Value = "0,0;1,1;1,0";
            ((ConfigurableLabValueEntry)Entry(1, "sets the colour of the filtered region")).Y = 99;

            Assert.Equal(new[] { "BgrToLabConverter", "ManuallyCropDeadRegions", "FindDifferencesBetweenImages" }, steps.Select(s => s.Name));
            Assert.Equal(70, differences.MinThresholdValue);
            Assert.False(crop.IsEnable);
            Assert.Equal("0,0;1,1;1,0", crop.PolygonLists);
            // Setting Y on the Lab entry changes only the middle component; the others keep 20.
            Assert.Equal(new[] { 20.0, 99, 20 }, new[] { crop.FilteredRegionColour.X, crop.FilteredRegionColour.Y, crop.FilteredRegionColour.Z });
        }

        [Fact]
        public void AResetRestartsTheFrameCountAndClearsTheHistory()
        {
            var frames = new FrameNumberVisualizer();
            var differences = new FindDifferencesBetweenImages();
            var locator = Start.Wire(frames, differences);

            frames.Process(null);
            frames.Process(null);
            differences.Process(new Image<Lab, byte>(2, 2));
            locator.Get<IResetHandlerService>().DoReset();
            frames.Process(null);

            // Two frames before the reset and one after leave a count of 1, and the difference
            // step forgets the frame it held.
            Assert.Equal(1, locator.Statistic("FrameNumber"));
            Assert.Null(differences.LastImage);
        }
    }
}
