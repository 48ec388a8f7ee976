/*
 * Checks that each capture source feeds frames through a run. RunSource hands the source to
 * Start.Run with a Probe that collects the Bgr images reaching it, and each test asserts on the
 * sizes, pixels and order of those frames. Test videos are encoded by launching ffmpeg, which must
 * be on the path.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.CaptureSources;
using teltetro.Steps;
using Xunit;

namespace teltetro.Tests
{
    public class CaptureSourceTests
    {
        /// <summary>
        /// The source is cast to ICaptureSource, so an object that doesn't implement it throws
        /// InvalidCastException before any frame runs.
        /// </summary>
        private static Probe<Image<Bgr, byte>> RunSource(int frames, object source)
        {
            var probe = new Probe<Image<Bgr, byte>>();
            Start.Run(frames, Start.Sources((teltetro.Services.ICaptureSource)source), Start.Provider(probe));
            return probe;
        }

        /// <summary>
        /// -y lets ffmpeg overwrite an existing output file, and the wait keeps the video from
        /// being opened before it is complete.
        /// </summary>
        private static void FFmpeg(string arguments)
        {
            using (var process = Process.Start("ffmpeg", "-v error -y " + arguments))
            {
                process.WaitForExit();
            }
        }

        [Fact]
        public void AFolderOfFramesLoopsInTheNamesOrderAndIsScaledDown()
        {
            var folder = Start.Folder();
            // b.jpg (blue) is written before a.jpg (red), so a red first frame shows the files are
            // taken by name and not by write order.
            Start.Filled(64, 48, new Bgr(255, 0, 0)).Save(Path.Combine(folder, "b.jpg"));
            Start.Filled(64, 48, new Bgr(0, 0, 255)).Save(Path.Combine(folder, "a.jpg"));

            var frames = RunSource(3, new ImagesFromDiskAsCaptureSource { DictionaryImagesPath = folder, ScaleFactor = 1 }).Items;

            Assert.All(frames, f => Assert.Equal(new Size(32, 24), f.Size));
            // Channel 2 is red in Bgr order, so true, false, true is a.jpg, b.jpg, then a.jpg
            // again. The frames are also halved from 64x48 even with ScaleFactor 1.
            Assert.Equal(new[] { true, false, true }, frames.Select(f => f.Data[10, 10, 2] > 200));
        }

        [Fact]
        public void FramesFromMemoryLoop()
        {
            var red = Start.Filled(8, 8, new Bgr(0, 0, 255));
            var blue = Start.Filled(8, 8, new Bgr(255, 0, 0));

            var frames = RunSource(3, Start.Memory(red, blue)).Items;

            // Channel 0 is blue, so 0, 255, 0 is red, blue, red: the third frame wraps round to
            // the first image.
            Assert.Equal(new byte[] { 0, 255, 0 }, frames.Select(f => f.Data[0, 0, 0]));
        }

        [Fact]
        public void GeneratedCirclesMoveAsConfigured()
        {
            var straight = new DeterministicCircle { Point = new Point(20, 20), Radius = 10, XOffset = 3, YOffset = 2, Behavior = DeterministicCircle.BounderyBehavior.InverseOffset };
            var linear = new NervousToLinearCircle { Point = new Point(50, 50), Radius = 10, Speed = 2 };
            var nervous = new DeterministicNervousCircleHorizontal { Point = new Point(80, 80), Radius = 10, Speed = 3, Distance = 4 };
            var source = new OnTheFlyGeneratedImagesAsCaptureSource { UseGenerator = false, Name = "circles" };
            source.MovingElements.Add(straight);
            source.MovingElements.Add(linear);
            source.MovingElements.Add(nervous);

            var last = RunSource(4, source).Items.Last();

            // These values match one move per frame over four frames: (20,20) plus four steps of
            // (3,2) is (32,28), and 50 plus four steps of 2 is 58.
            Assert.Equal(new Point(32, 28), straight.Point);
            Assert.Equal(new Point(58, 50), linear.Point);
            Assert.Equal(new Point(83, 80), nervous.Point);
            // The straight circle's final centre row is 28. Channel 0 must be set five columns
            // right of centre column 32 and clear at the centre column itself.
            Assert.Equal(255, last.Data[28, 37, 0]);
            Assert.Equal(0, last.Data[28, 32, 0]);
        }

        [Fact]
        public void AVideoFileLoopsAtItsEnd()
        {
            var video = Path.Combine(Start.Folder(), "v.avi");
            FFmpeg("-f lavfi -i testsrc=size=64x48:rate=25 -frames:v 3 -c:v mjpeg \"" + video + "\"");

            // The video has three frames, so five reads wrap round: frame 3 must equal frame 0,
            // while frames 0 and 1 differ.
            var frames = RunSource(5, new RawVideoBasedCaptureSource { VideoPath = video, ScaleFactor = 1 }).Items;

            Assert.Equal(new Size(32, 24), frames[0].Size);
            Assert.NotEqual(frames[0].Data.Cast<byte>(), frames[1].Data.Cast<byte>());
            Assert.Equal(frames[0].Data.Cast<byte>(), frames[3].Data.Cast<byte>());
        }

        [Fact]
        public void AVideoFileByFrameGrabs()
        {
            var folder = Start.Folder();
            // The paths are relative, so ffmpeg and the source both use v.avi in this folder,
            // where any leftover .jpg files would show.
            Directory.SetCurrentDirectory(folder);
            // Shorter than a second.
            FFmpeg("-f lavfi -i testsrc=size=320x240:rate=25 -t 0.5 -c:v mjpeg v.avi");

            var frames = RunSource(2, new WMVVideoBasedCaptureSource { VideoPath = "v.avi" }).Items;

            // The 320x240 video is read at a quarter of its size, 80x60.
            Assert.Equal(new Size(80, 60), frames[1].Size);
            Assert.NotEqual(0, frames[1].Data.Cast<byte>().Max());
            Assert.Empty(Directory.GetFiles(folder, "*.jpg"));
        }

        [Fact]
        public void TheCameraGivesFrames()
        {
            var frames = RunSource(2, new WebCamBasedCaptureSource()).Items;

            Assert.Equal(new Size(320, 240), frames[1].Size);
            Assert.NotEqual(0, frames[1].Data.Cast<byte>().Max());
        }
    }
}
