using System;
using System.Collections.Generic;
using System.Linq;
using DexterLib;
using Sebarf.Diagnostics.Interfaces;
using Sebarf.Services.Interfaces;
using teltetro.Services;
using teltetro.Steps.SupportStuff;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using Emgu.CV;

namespace teltetro.Steps
{
    #region Movement


    /// <summary>
    /// Collects clusters over a window of frames and links each new cluster to an older one through
    /// a cost matrix solved by IDoMatchingService.
    /// </summary>
    public class FindMovementBetweenClustersByUsingService :
        ProcessStepConverterWithMeasurement<IList<IList<ColoredPoint>>, IList<Cluster>>
    {
        private readonly List<Cluster> m_availableClusters = new List<Cluster>();

        /// <summary>
        /// Running extremes of every distance seen since the last reset. Costs are scaled against
        /// them, so the same pair can score differently as history grows.
        /// </summary>
        private double m_maxColor = double.MinValue;
        private double m_maxDistance = double.MinValue;
        private double m_maxSize = double.MinValue;
        private double m_maxTime = double.MinValue;
        private double m_minColor = double.MaxValue;
        private double m_minDistance = double.MaxValue;
        private double m_minSize = double.MaxValue;
        private double m_minTime = double.MaxValue;

        public FindMovementBetweenClustersByUsingService()
        {
            MaxDistanceBetweenTwoCluster = 60;
            MaxFramesBetweenTwoCluster = 4;
            WeightOfDistance = 8;
            WeightOfTime = 1;
            WeightOfColour = 1;
            WeightConvexHullSize = 1;
            NumberOfFramesUsedForRobustnessCalculation = 5;
            DetectRobustMovementOverTime = true;
            DoReset();
        }
        [ConfigurableNumericValue(Name = "MaxDistanceBetweenTwoCluster", RangeFrom = 10, RangeTo = 500)]
        public int MaxDistanceBetweenTwoCluster { get; set; }

        [ConfigurableNumericValue(Name = "MaxFramesBetweenTwoCluster", RangeFrom = 0, RangeTo = 50)]
        public int MaxFramesBetweenTwoCluster { get; set; }

        [ConfigurableNumericValue(Name = "WeightOfDistance", RangeFrom = 1, RangeTo = 10)]
        public int WeightOfDistance { get; set; }

        [ConfigurableNumericValue(Name = "WeightOfTime", RangeFrom = 1, RangeTo = 10)]
        public int WeightOfTime { get; set; }

        [ConfigurableNumericValue(Name = "WeightOfColour", RangeFrom = 1, RangeTo = 10)]
        public int WeightOfColour { get; set; }

        [ConfigurableNumericValue(Name = "WeightConvexHullSize", RangeFrom = 1, RangeTo = 10)]
        public int WeightConvexHullSize { get; set; }

        [ConfigurabelBooleanValue(Name = "use a robust method based on time")]
        public bool DetectRobustMovementOverTime { get; set; }

        [ConfigurableNumericValue(Name = "how many previous clusters are analyzed for a robust movement detection",
            RangeFrom = 1, RangeTo = 10)]
        public int NumberOfFramesUsedForRobustnessCalculation { get; set; }

        [ServiceRequest]
        public ITimeService TimeService { get; set; }

        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            set { value.Reset += OnReset; }
        }

        [ServiceRequest]
        public IDoMatchingService DoMatchingService { get; set; }

        protected override IList<Cluster> Convert(IList<IList<ColoredPoint>> toProcess)
        {
            if (toProcess != null)
            {
                foreach (IList<ColoredPoint> list in toProcess)
                {
                    m_availableClusters.Add(new Cluster(list, TimeService.GetTime()));
                }
            }

            return FindMovement();
        }

        private void OnReset(object sender, EventArgs args)
        {
            DoReset();
        }

        private void DoReset()
        {
            m_availableClusters.Clear();
            m_minDistance = double.MaxValue;
            m_minColor = double.MaxValue;
            m_minSize = double.MaxValue;
            m_minTime = double.MaxValue;
            m_maxColor = double.MinValue;
            m_maxDistance = double.MinValue;
            m_maxSize = double.MinValue;
            m_maxTime = double.MinValue;
        }

        /// <summary>
        /// Determines whether a cluster is connected to another or not
        /// </summary>
        /// <param name="first">The "New" Cluster</param>
        /// <param name="last">The "Old" Cluster</param>
        /// <returns>double.MinValue when it does not belong to another cluster, otherwise a value not greater than zero</returns>
        private double MatchFunction(Cluster first, Cluster last)
        {
            return MatchFunction(first, last, false);
        }

        /// <summary>
        /// Determines whether a cluster is connected to another or not
        /// </summary>
        /// <param name="newerCluster">The "New" Cluster</param>
        /// <param name="olderCluster">The "Old" Cluster</param>
        /// <returns>double.MinValue when it does not belong to another cluster, otherwise a value not greater than zero</returns>
        private double MatchFunction(Cluster newerCluster, Cluster olderCluster, bool ignoreTimeAndDistance)
        {
            // A cluster cannot follow itself, and a cluster that already has a predecessor is
            // never linked again.
            if (newerCluster == olderCluster)
            {
                return double.MinValue;
            }
            if (newerCluster.PreviousCluster != null)
            {
                return double.MinValue;
            }
            double retval = 0;

            if (!ignoreTimeAndDistance)
            {
                // Positional distance is rejected above MaxDistanceBetweenTwoCluster before it can
                // widen the min/max range.
                double dist = Math.Pow(Math.Pow(newerCluster.AverageXValue - olderCluster.AverageXValue, 2) + Math.Pow(newerCluster.AverageYValue
                                                                                                - olderCluster.AverageYValue, 2), 0.5);

                if (MaxDistanceBetweenTwoCluster < dist)
                {
                    return double.MinValue;
                }
                m_minDistance = Math.Min(m_minDistance, dist);
                m_maxDistance = Math.Max(m_maxDistance, dist);
                retval = retval - Normalize(dist, m_minDistance, m_maxDistance, WeightOfDistance);

                // Time is compared as frame counts. The newer cluster must be strictly later and
                // at most MaxFramesBetweenTwoCluster+1 frames away.
                int timeDistance = Math.Abs(newerCluster.Time - olderCluster.Time);

                if (timeDistance == 0)
                {
                    return double.MinValue;
                }
                if (newerCluster.Time < olderCluster.Time)
                {
                    return double.MinValue;
                }
                if (timeDistance > MaxFramesBetweenTwoCluster + 1)
                {
                    return double.MinValue;
                }

                // The time range only records gaps over one frame, and it is never used in the
                // score.
                if(timeDistance != 1 /* ignore all adjancet frames */)
                {
                    m_minTime = Math.Min(m_minTime, timeDistance);
                    m_maxTime = Math.Max(m_maxTime, timeDistance);
                }

            }

            double colorDist = Math.Pow(Math.Pow(newerCluster.ColorY - olderCluster.ColorY, 2)
                                       + Math.Pow(newerCluster.ColorX - olderCluster.ColorX, 2)
                                       + Math.Pow(newerCluster.ColorZ - olderCluster.ColorZ, 2), 0.5);
            m_minColor = Math.Min(m_minColor, colorDist);
            m_maxColor = Math.Max(m_maxColor, colorDist);
            retval = retval - Normalize(colorDist, m_minColor, m_maxColor, WeightOfColour);

            double sizeDist = Math.Abs(newerCluster.HulPerimeterSize - olderCluster.HulPerimeterSize);
            m_minSize = Math.Min(m_minSize, sizeDist);
            m_maxSize = Math.Max(m_maxSize, sizeDist);
            retval = retval - Normalize(sizeDist, m_minSize, m_maxSize, WeightConvexHullSize);

            return retval;
        }

        private static double ReturnOneIfNull(double d)
        {
            return d;
        }

        private static double Normalize(double value, double minValue, double maxValue, double weight)
        {
            // A single observed value, where min equals max, scores zero instead of dividing by
            // zero.
            if (value == minValue && minValue == maxValue)
            {
                return 0;
            }

            // Maps value into 0..100 across the observed range, then the cost is
            // e^(severity/10*weight). For example, severity 50 with weight 8 gives e^40. Severity
            // 0 gives 0, not 1.
            double severity =
                100 / (Math.Abs(ReturnOneIfNull(maxValue - minValue)))
                * (value - ReturnOneIfNull(minValue));

            if (severity == 0)
            {
                return 0;
            }
            return Math.Pow(Math.E, severity / 10 * weight);
        }

        private IList<Cluster> FindMovement()
        {
            if (m_availableClusters.Count < 1)
            {
                return null;
            }

            // Remove Cluster that are too old
            int time = TimeService.GetTime();
            // Clusters more than MaxFramesBetweenTwoCluster+1 frames old, which no match allows,
            // are dropped before the matrix is built.
            m_availableClusters.RemoveAll(c => (time - c.Time) > MaxFramesBetweenTwoCluster + 1);

            IList<Cluster> foundations = new List<Cluster>();
            IList<Cluster> endpoints = new List<Cluster>();

            // Row i is the newer candidate and column j the older one. Unmatched pairs hold
            // int.MinValue.
            int[,] costMap = new int[m_availableClusters.Count, m_availableClusters.Count];

            Cluster[] clusters = m_availableClusters.ToArray();
           
            // very senseless way to calculate it :)

            double[] robustnessNormalizationValues = new double[NumberOfFramesUsedForRobustnessCalculation];
            if (DetectRobustMovementOverTime)
            {
                // Cumulative sums 1, 1+1/4, 1+1/4+1/9, and so on, used to undo the 1/k² weighting
                // on chains of different length.
                robustnessNormalizationValues[0] = 1.0;
                for (int i = 1; i < NumberOfFramesUsedForRobustnessCalculation; ++i)
                {
                    robustnessNormalizationValues[i] = robustnessNormalizationValues[i - 1] + (1.0 / ((double)(i + 1) * (i + 1)));
                }
            }

            for (int i = 0; i < clusters.Length; i++)
            {
                // create a cost map that only depend on matching functions between clusters.
                for (int j = 0; j < clusters.Length; j++)
                {
                    double cost = 0.0;

                    if (DetectRobustMovementOverTime)
                    {
                        // wir nehmen uns ggf. alle vorangegangenen Cluster her.

                        int previous = 1; // previous[0] == clusters[j], previous[1] ist der davor im Movement, ..


                        // Walks clusters[j] and its predecessors. Only the first link checks time and
                        // distance, deeper links compare only colour and size, and each link is
                        // weighted 1/k² for k = 1, 2, ....
                        foreach (Cluster previousCluster in clusters[j])
                        {
                            cost += MatchFunction(clusters[i], previousCluster, previous > 1) *
                                    1000 /* because of tiny numbers */ *
                                    (1.0 / ((double)previous * previous));
                            previous += 1;

                            // One failed link makes the whole cost MinValue or negative infinity,
                            // and the chain is abandoned.
                            if (double.IsNegativeInfinity(cost) || cost == double.MinValue)
                            { // not a match, just junk it.
                                break;
                            }

                            if (previous > NumberOfFramesUsedForRobustnessCalculation)
                            {
                                break;
                            }
                        }

                        // previous-2 counts the links beyond the first that were added, so a
                        // one-link cost is left unscaled.
                        if (previous > 2)
                        {
                            cost /=
                                robustnessNormalizationValues[
                                    previous - 2];
                        }
                    }
                    else
                    {
                        cost = MatchFunction(clusters[i], clusters[j]) * 1000;
                    }

                    // Costs are multiplied by 1000 before truncation so that fractional scores
                    // survive the int conversion. A valid cost below the int range is held just
                    // above int.MinValue, which means no link.
                    costMap[i, j] = double.IsNegativeInfinity(cost) ? int.MinValue : (int) Math.Max(cost, int.MinValue + 1);
                }
            }

            var matches = this.DoMatchingService.FindMatch(costMap);

            foreach (var match in matches)
            {
                var foundation = clusters[match.FromIndex];
                var endpoint = clusters[match.ToIndex];

                // FromIndex is the newer cluster and ToIndex the older one it continues. The older
                // one is removed below so it cannot be matched twice in later frames.
                foundation.PreviousCluster = endpoint;
                foundations.Add(foundation);
                endpoints.Add(endpoint);
                
            }

            // Remove endpoints
            foreach (Cluster endpoint in endpoints)
            {
                m_availableClusters.Remove(endpoint);
            }

            //Now we can return all movements found:
            StatisticValuesProviderService.SetStatisticValue("Movements.Found", foundations.Count);

            StatisticValuesProviderService.SetStatisticValue("AvailableClusters.Left", m_availableClusters.Count);

            return foundations;
        }
    }

    #endregion
}
