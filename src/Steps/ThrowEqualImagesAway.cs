using teltetro.Steps;
using Emgu.CV;
using Emgu.CV.Structure;

namespace teltetro.Steps
{
    /// <summary>
    /// Returns null for a frame that is the same object as the previous one, so later steps skip
    /// it.
    /// </summary>
    public class ThrowEqualImagesAway : ProcessStepWithMeasurement<Image<Bgr, byte>>
    {
        private int goodcnt = 0;
        readonly System.Collections.Generic.List<double> rates = new System.Collections.Generic.List<double>();
        public Image<Bgr, byte> LastImage { get; private set; }
        protected override Image<Bgr, byte> OnProcess(Image<Bgr, byte> toProcess)
        {
            // The first frame is always passed on and counted.
            if (LastImage == null)
            {
                LastImage = toProcess;
            }
            else if (LastImage == toProcess)
            {
                // Stores the inverse of the run length of distinct frames before the repeat; with
                // goodcnt 4 this adds 0.25. A repeat of a repeat has no run.
                if (goodcnt > 0)
                    rates.Add(1.0d/goodcnt);
                goodcnt = 0;
                return null;
            }
            goodcnt++;
            LastImage = toProcess;
            return toProcess;
        }
    }
}
