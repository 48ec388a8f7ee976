// Stand-in for Emgu CV's video capture and writer (a .NET wrapper of OpenCV), which no registry
// here serves. Video goes through ffmpeg (Debian's package) as a pipe of raw bgr24 frames; the
// camera, a device, is stood in for by ffmpeg's moving test pattern.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public interface ICapture
    {
        Image<Bgr, byte> QueryFrame();
        Image<Bgr, byte> QuerySmallFrame();
    }

    internal static class FFmpeg
    {
        /// <summary>
        /// Starts an ffmpeg tool; a path with Windows backslashes is taken with '/'.
        /// </summary>
        public static Process Start(string tool, string arguments, bool input)
        {
            var info = new ProcessStartInfo(tool, arguments.Replace('\\', '/'))
            {
                UseShellExecute = false,
                RedirectStandardOutput = !input,
                RedirectStandardInput = input
            };
            return Process.Start(info);
        }

        public static string Read(string tool, string arguments)
        {
            using (var process = Start(tool, arguments, false))
            {
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }
    }

    public class Capture : ICapture, IDisposable
    {
        private readonly Process m_ffmpeg;
        private readonly int m_width;
        private readonly int m_height;

        /// <summary>
        /// The camera: frames of ffmpeg's moving test pattern, 640×480.
        /// </summary>
        public Capture()
            : this("-f lavfi -i testsrc=size=640x480:rate=25", 640, 480)
        {
        }

        public Capture(string fileName)
            : this(Size(fileName), fileName)
        {
        }

        private Capture(int[] size, string fileName)
            : this("-i \"" + fileName + "\"", size[0], size[1])
        {
        }

        private Capture(string input, int width, int height)
        {
            m_width = width;
            m_height = height;
            m_ffmpeg = FFmpeg.Start("ffmpeg", "-v error -nostdin " + input + " -f rawvideo -pix_fmt bgr24 -", false);
        }

        private static int[] Size(string fileName)
        {
            string size = FFmpeg.Read("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0:s=x \"" + fileName + "\"");
            var parts = size.Split('x');
            if (parts.Length != 2)
            {
                throw new IOException("no video in " + fileName);
            }
            return new[] { int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// The next frame, or null at the end of the file.
        /// </summary>
        public Image<Bgr, byte> QueryFrame()
        {
            var buffer = new byte[m_width * m_height * 3];
            var stream = m_ffmpeg.StandardOutput.BaseStream;
            int read = 0, n;
            while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += n;
            }
            if (read < buffer.Length)
            {
                return null;
            }
            var image = new Image<Bgr, byte>(m_width, m_height);
            Buffer.BlockCopy(buffer, 0, image.Data, 0, buffer.Length);
            return image;
        }

        public Image<Bgr, byte> QuerySmallFrame()
        {
            var frame = QueryFrame();
            return frame == null ? null : frame.PyrDown();
        }

        /// <summary>
        /// Ends ffmpeg, which holds the file, and closes its pipe.
        /// </summary>
        public void Dispose()
        {
            if (!m_ffmpeg.HasExited)
            {
                m_ffmpeg.Kill();
            }
            m_ffmpeg.Dispose();
        }
    }

    /// <summary>
    /// Hands the frames to ffmpeg, which writes the file in the format of its extension.
    /// </summary>
    public class VideoWriter : IDisposable
    {
        private readonly Process m_ffmpeg;

        public VideoWriter(string fileName, int fps, int width, int height, bool isColor)
        {
            m_ffmpeg = FFmpeg.Start("ffmpeg", string.Format(CultureInfo.InvariantCulture,
                "-v error -y -f rawvideo -pix_fmt bgr24 -s {0}x{1} -r {2} -i - {3}\"{4}\"",
                width, height, fps, isColor ? "" : "-vf format=gray ", fileName), true);
        }

        public void WriteFrame(Image<Bgr, byte> frame)
        {
            var buffer = new byte[frame.Data.Length];
            Buffer.BlockCopy(frame.Data, 0, buffer, 0, buffer.Length);
            m_ffmpeg.StandardInput.BaseStream.Write(buffer, 0, buffer.Length);
        }

        public void Dispose()
        {
            m_ffmpeg.StandardInput.Close();
            m_ffmpeg.WaitForExit();
        }
    }
}
