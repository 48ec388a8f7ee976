// Stand-in for Emgu CV (a .NET wrapper of OpenCV), which no registry here serves: the colour
// types and drawing structures that teltetro calls.
using System.Drawing;

namespace Emgu.CV
{
    /// <summary>
    /// A colour type: its channel values in the order that Image.Data keeps them.
    /// </summary>
    public interface IColor
    {
        int Dimension { get; }
        double[] ToArray();
        IColor FromArray(double[] values);
    }
}

namespace Emgu.CV.CvEnum
{
    public enum FONT
    {
        CV_FONT_HERSHEY_PLAIN
    }
}

namespace Emgu.CV.Structure
{
    /// <summary>
    /// Blue, green, red.
    /// </summary>
    public struct Bgr : IColor
    {
        private readonly double m_blue, m_green, m_red;

        public Bgr(double blue, double green, double red)
        {
            m_blue = blue;
            m_green = green;
            m_red = red;
        }

        public int Dimension { get { return 3; } }
        public double[] ToArray() { return new[] { m_blue, m_green, m_red }; }
        public IColor FromArray(double[] v) { return new Bgr(v[0], v[1], v[2]); }
    }

    /// <summary>
    /// L, a, b; 8-bit images keep them as OpenCV does: L*255/100, a+128, b+128.
    /// </summary>
    public struct Lab : IColor
    {
        private readonly double m_x, m_y, m_z;

        public Lab(double x, double y, double z)
        {
            m_x = x;
            m_y = y;
            m_z = z;
        }

        public double X { get { return m_x; } }
        public double Y { get { return m_y; } }
        public double Z { get { return m_z; } }

        public int Dimension { get { return 3; } }
        public double[] ToArray() { return new[] { m_x, m_y, m_z }; }
        public IColor FromArray(double[] v) { return new Lab(v[0], v[1], v[2]); }
        public override string ToString() { return string.Format("[{0},{1},{2}]", m_x, m_y, m_z); }
    }

    public struct Gray : IColor
    {
        private readonly double m_intensity;

        private Gray(double intensity)
        {
            m_intensity = intensity;
        }

        public int Dimension { get { return 1; } }
        public double[] ToArray() { return new[] { m_intensity }; }
        public IColor FromArray(double[] v) { return new Gray(v[0]); }
    }

    /// <summary>
    /// Hue, saturation, value; 8-bit images keep the hue halved (0 to 180).
    /// </summary>
    public struct Hsv : IColor
    {
        private readonly double m_hue, m_satuation, m_value;

        private Hsv(double hue, double satuation, double value)
        {
            m_hue = hue;
            m_satuation = satuation;
            m_value = value;
        }

        public int Dimension { get { return 3; } }
        public double[] ToArray() { return new[] { m_hue, m_satuation, m_value }; }
        public IColor FromArray(double[] v) { return new Hsv(v[0], v[1], v[2]); }
    }

    public struct MCvFont
    {
        public MCvFont(CvEnum.FONT font, double hscale, double vscale)
            : this()
        {
            HorizontalScale = hscale;
            VerticalScale = vscale;
        }

        internal double HorizontalScale { get; private set; }
        internal double VerticalScale { get; private set; }
    }

    /// <summary>
    /// An ellipse by its centre, its full width and height, and its angle in degrees.
    /// </summary>
    public struct Ellipse
    {
        public Ellipse(PointF center, SizeF size, float angle)
            : this()
        {
            Center = center;
            Size = size;
            Angle = angle;
        }

        internal PointF Center { get; private set; }
        internal SizeF Size { get; private set; }
        internal float Angle { get; private set; }
    }

    public struct CircleF
    {
        public CircleF(PointF center, float radius)
            : this()
        {
            Center = center;
            Radius = radius;
        }

        internal PointF Center { get; private set; }
        internal float Radius { get; private set; }
    }

    public struct RangeF
    {
        public RangeF(float min, float max)
            : this()
        {
            Min = min;
            Max = max;
        }

        internal float Min { get; private set; }
        internal float Max { get; private set; }
    }
}
