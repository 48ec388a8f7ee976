/*
 * Pairs a pixel position with a colour value in Lab space.
 */
using Emgu.CV.Structure;
using System.Drawing;
namespace teltetro
{
    public class ColoredPoint
    {
        public Point P { get; set; }
        public Lab Color { get; set; }
    }
}
