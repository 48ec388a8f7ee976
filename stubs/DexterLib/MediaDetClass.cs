// Stand-in for DexterLib, a Windows COM wrapper of DirectShow's media detector that no registry
// serves: the length of a video and single frames written as pictures, handed on to ffprobe and
// ffmpeg (Debian's package). A path given with Windows backslashes is taken with '/'.
using System.Globalization;
using Emgu.CV;

namespace DexterLib
{
    public class MediaDetClass
    {
        public string Filename { get; set; }

        public int CurrentStream { get; set; }

        /// <summary>
        /// The length in seconds.
        /// </summary>
        public double StreamLength
        {
            get
            {
                string length = FFmpeg.Read("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + Filename + "\"");
                return double.Parse(length, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Writes the frame at the time as a picture of the size, in the format of the path's
        /// extension.
        /// </summary>
        public void WriteBitmapBits(double seconds, int width, int height, string path)
        {
            FFmpeg.Read("ffmpeg", string.Format(CultureInfo.InvariantCulture,
                "-v error -nostdin -y -ss {0} -i \"{1}\" -frames:v 1 -s {2}x{3} \"{4}\"",
                seconds, Filename, width, height, path));
        }
    }
}
