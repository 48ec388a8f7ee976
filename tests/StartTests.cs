/*
 * Runs the program end to end in tests. The first test loads three example XAML files, builds
 * services and a step chain from them, and runs eight iterations. It then checks the movement
 * statistic, the CSV rows, a written picture and the "Out" statistic. The second test expects Run
 * to fail when the only source is a disk path named "missing", and expects Main to return 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xaml;
using teltetro.CaptureSources;
using teltetro.Services;
using Utils;
using Xunit;

namespace teltetro.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheExamplesFindMovementsAndWriteTheStatisticsAndThePictures()
        {
            // Climbs four folders up from the build output to the repository's examples folder.
            var examples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples");
            var folder = Start.Folder();
            Directory.SetCurrentDirectory(folder);
            var loaded = new[] { "sources.xaml", "movement.xaml", "record.xaml" }.Select(f => XamlServices.Load(Path.Combine(examples, f)));
            var chains = new List<IProcessStep>();
            var locator = Program.CreateServices(loaded, chains);
            int mostMovements = 0;
            // The handler is attached before Run so that it sees entries added during the run. It
            // keeps the largest "Movements.Found" value seen, not just the last one.
            locator.Get<IStatisticValuesLocatorService>().StatisticValueEntryAdded += (sender, e) =>
            {
                if (e.Entry.Name == "Movements.Found")
                {
                    e.Entry.PropertyChanged += (o, a) => mostMovements = Math.Max(mostMovements, (int)e.Entry.Value);
                }
            };

            Assert.True(Program.Run(locator, chains, 8));
            // The poller still draws the circles after the run.
            Assert.NotEmpty(((OnTheFlyGeneratedImagesAsCaptureSource)locator.Get<ICaptureSourceLocatorService>().GetAvailableSources()[0]).MovingElements);
            ((teltetro.Steps.NextImageProvider)chains[0]).DoSynchronize = false;

            Assert.True(mostMovements > 0);
            // Expects one CSV line containing "00:00:" for each of the eight iterations.
            Assert.Equal(8, File.ReadAllLines(Path.Combine(folder, "StatisticData.csv")).Count(line => line.Contains("00:00:")));
            Assert.True(File.Exists(Path.Combine(folder, "00007.jpg")));
            Assert.NotNull(locator.Statistic("Out"));
        }

        [Fact]
        public void WithoutAnAvailableSourceNothingRuns()
        {
            var sources = Start.Sources(new ImagesFromDiskAsCaptureSource { DictionaryImagesPath = "missing" });
            var chains = new List<IProcessStep> { new teltetro.Steps.IncreaseApplicationTime() };

            // CreateServices gets an empty step list here, while Run gets the one-step chain.
            Assert.False(Program.Run(Program.CreateServices(new object[] { sources }, new List<IProcessStep>()), chains, 1));
            Assert.Equal(2, Program.Main(new[] { "x", "chain.xaml" }));
        }
    }
}
