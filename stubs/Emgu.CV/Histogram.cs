// Stand-in for Emgu CV's histogram and convolution kernel (a .NET wrapper of OpenCV), which no
// registry here serves: the members that teltetro calls.
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>
    /// A one-dimensional histogram of the first channel of the images, over [min, max).
    /// </summary>
    public class Histogram
    {
        private readonly double[] m_bins;
        private readonly RangeF m_range;

        public Histogram(int bins, RangeF range)
        {
            m_bins = new double[bins];
            m_range = range;
        }

        public void Accumulate(IImage[] images)
        {
            foreach (IPixelSource image in images)
            {
                for (int row = 0; row < image.Height; row++)
                    for (int col = 0; col < image.Width; col++)
                    {
                        double value = image.GetValue(row, col, 0);
                        int bin = (int)((value - m_range.Min) * m_bins.Length / (m_range.Max - m_range.Min));
                        if (value >= m_range.Min && bin < m_bins.Length)
                        {
                            m_bins[bin]++;
                        }
                    }
            }
        }

        /// <summary>
        /// Scales the bins so that they add up to the factor.
        /// </summary>
        public void Normalize(double factor)
        {
            double sum = 0;
            foreach (var count in m_bins)
            {
                sum += count;
            }
            for (int i = 0; sum > 0 && i < m_bins.Length; i++)
            {
                m_bins[i] = m_bins[i] * factor / sum;
            }
        }

        public double this[int bin]
        {
            get { return m_bins[bin]; }
        }
    }

    public class ConvolutionKernelF
    {
        public ConvolutionKernelF(float[,] kernel)
        {
            Values = kernel;
        }

        internal float[,] Values { get; private set; }
    }
}
