using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using Sebarf.Core.Interfaces;
using teltetro.CaptureSources;
using teltetro.Services;
using teltetro.Steps;
using Utils;
using Xunit;

// Some steps work in the current directory, which the tests change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace teltetro.Tests
{
    /// <summary>
    /// Wires steps and services as the start does, and makes the frames and folders of the tests.
    /// </summary>
    internal static class Start
    {
        public static IServiceLocatorService Wire(params object[] loaded)
        {
            return Program.CreateServices(loaded, new List<IProcessStep>());
        }

        /// <summary>
        /// Runs the frames of the first available source through the chains, as the start does.
        /// </summary>
        public static IServiceLocatorService Run(int frames, params object[] loaded)
        {
            var chains = new List<IProcessStep>();
            var locator = Program.CreateServices(loaded, chains);
            try
            {
                Assert.True(Program.Run(locator, chains, frames));
            }
            finally
            {
                foreach (var provider in chains.OfType<NextImageProvider>())
                {
                    provider.DoSynchronize = false;
                }
            }
            return locator;
        }

        public static CaptureSourcesLocatorService Sources(params ICaptureSource[] sources)
        {
            var locator = new CaptureSourcesLocatorService();
            foreach (var source in sources)
            {
                locator.CaptureSources.Add(source);
            }
            return locator;
        }

        public static ICaptureSource Memory(params Image<Bgr, byte>[] frames)
        {
            return new ImagesFromMemoryAsCaptureSource(frames) { Name = "memory" };
        }

        /// <summary>
        /// A direct NextImageProvider in front of the step.
        /// </summary>
        public static NextImageProvider Provider(ProcessStepWithMeasurement<Image<Bgr, byte>> next)
        {
            return new NextImageProvider { DoSynchronize = false, ForwardImageToImageProvider = true, NextStep = next };
        }

        public static T Get<T>(this IServiceLocatorService locator)
        {
            return (T)locator.GetService(typeof(T));
        }

        public static object Statistic(this IServiceLocatorService locator, string name)
        {
            var entry = locator.Get<IStatisticValuesLocatorService>()[name];
            return entry == null ? null : entry.Value;
        }

        public static Image<Lab, byte> Image(this IServiceLocatorService locator, string id)
        {
            return locator.Get<IImageLocatorService>().GetImage(id);
        }

        public static Image<Bgr, byte> Filled(int width, int height, Bgr color)
        {
            var image = new Image<Bgr, byte>(width, height);
            image.Draw(new System.Drawing.Rectangle(0, 0, width, height), color, 0);
            return image;
        }

        public static string Folder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "teltetro-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A square of points of one colour, as a cluster step gets it.
        /// </summary>
        public static IList<ColoredPoint> Square(int x, int y, int side)
        {
            var points = new List<ColoredPoint>();
            for (int i = 0; i < side; i++)
                for (int j = 0; j < side; j++)
                    points.Add(new ColoredPoint { P = new System.Drawing.Point(x + i, y + j), Color = new Lab(100, 100, 100) });
            return points;
        }
    }

    /// <summary>
    /// The last step of a test's chain: keeps what reaches it.
    /// </summary>
    internal class Probe<T> : ProcessStepWithMeasurement<T>
    {
        public readonly List<T> Items = new List<T>();

        protected override T OnProcess(T toProcess)
        {
            Items.Add(toProcess);
            return toProcess;
        }
    }
}
