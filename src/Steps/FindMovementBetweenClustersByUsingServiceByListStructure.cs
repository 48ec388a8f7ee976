/*
 * Links clusters across frames into movements. Each call stamps the incoming point groups as
 * clusters of the current time, pools them, drops clusters that are too old and scores every pair
 * linking an older cluster to a current one. Scored pairs become a flow graph with capacity-one
 * arcs from a start node and into a target node, handed to the matching service; each returned
 * pair sets the later cluster's PreviousCluster to the earlier one. The pool and score ranges
 * persist across calls until a reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using teltetro.CaptureSources;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using Utils;
using System.Windows.Threading;
using Emgu.CV;
using Emgu.CV.Structure;
using Color = System.Drawing.Color;

namespace teltetro.Steps
{
    public class FindMovementBetweenClustersByUsingServiceByListStructure : ProcessStepConverterWithMeasurement<IList<IList<ColoredPoint>>, IList<Cluster>>
    {
        #region Configurable

        [ConfigurableNumericValue(Name = "MaxDistanceBetweenTwoCluster", RangeFrom = 10, RangeTo = 500)]
        public int MaxDistanceBetweenTwoCluster { get; set; }

        [ConfigurableNumericValue(Name = "MaxFramesBetweenTwoCluster", RangeFrom = 0, RangeTo = 50)]
        public int MaxFramesBetweenTwoCluster { get; set; }


        [ConfigurableNumericValue(Name = "WeightOfDistance", RangeFrom = 1, RangeTo = 10)]
        public int WeightOfDistance { get; set; }

        [ConfigurableNumericValue(Name = "WeightOfColour", RangeFrom = 1, RangeTo = 10)]
        public int WeightOfColour { get; set; }

        [ConfigurableNumericValue(Name = "WeightConvexHullSize", RangeFrom = 1, RangeTo = 10)]
        public int WeightConvexHullSize { get; set; }

        [ConfigurableNumericValue(Name = "MaxLinkedClusters", RangeFrom = 1, RangeTo = 50)]
        public int MaxLinkedClusters { get; set; }

        #endregion

        /// <summary>
        /// Clusters that may still be linked, kept across calls; a cluster leaves by ageing out, by
        /// being linked as an ancestor, or on reset.
        /// </summary>
        private readonly List<Cluster> m_availableClusters = new List<Cluster>();

        #region Services

        [ServiceRequest]
        public ITimeService TimeService { get; set; }

        [ServiceRequest]
        public IResetHandlerService ResetHandlerService { set { value.Reset += OnReset; } }

        [ServiceRequest]
        public IDoMatchingService2 DoMatchingService { get; set; }

        #endregion

        public FindMovementBetweenClustersByUsingServiceByListStructure()
        {
            MaxDistanceBetweenTwoCluster = 30;
            MaxFramesBetweenTwoCluster = 8;
            WeightOfDistance = 2;
            WeightOfColour = 1;
            WeightConvexHullSize = 1;
            MaxLinkedClusters = 5;

            // Called here to set the range fields to their starting extremes, not only on reset.
            DoReset();
        }

        protected override IList<Cluster> Convert(IList<IList<ColoredPoint>> toProcess)
        {
            if (toProcess != null)
                foreach (var c in toProcess)
                {
                    m_availableClusters.Add(new Cluster(c, TimeService.GetTime()));
                }
            
            return FindMovement();
        }

        private void OnReset(object sender, EventArgs args)
        {
            DoReset();
        }

        #region NormalizeValues

        private void DoReset()
        {
            m_availableClusters.Clear();
            m_minDistance = Double.MaxValue;
            m_minColor = Double.MaxValue;
            m_minSize = Double.MaxValue;

            m_maxColor = Double.MinValue;
            m_maxDistance = Double.MinValue;
            m_maxSize = Double.MinValue;
        }

        /// <summary>
        /// Running extremes of each score component, shared by every MatchFunction call until a
        /// reset, so the cost of a given pair depends on all pairs scored before it.
        /// </summary>
        private double m_minColor;
        private double m_maxColor;

        private double m_minDistance;
        private double m_maxDistance;

        private double m_minSize;
        private double m_maxSize;
        /// <summary>
        /// Returns Double.MinValue for a pair that may not be linked, otherwise the negated sum of
        /// three normalized penalties, so a higher result means a closer match.
        /// </summary>
        private double MatchFunction(Cluster first, Cluster last)
        {
            if (first == last)
                return Double.MinValue;

            if (last.PreviousCluster != null)
                return Double.MinValue;

            double matchProbability = 0;


            var distance = Math.Pow(Math.Pow(first.AverageXValue - last.AverageXValue, 2) + Math.Pow(first.AverageYValue - last.AverageYValue , 2), 0.5 );
            if (MaxDistanceBetweenTwoCluster < distance) return Double.MinValue;

            // The distance range is widened before the time checks below, so pairs rejected by
            // them still shift later distance penalties.
            m_minDistance = Math.Min(m_minDistance, distance);
            m_maxDistance = Math.Max(m_maxDistance, distance);

            matchProbability -= Normalize(distance, m_minDistance, m_maxDistance, WeightOfDistance);

            var time = Math.Abs(first.Time - last.Time);

            if (time == 0)
                return Double.MinValue;

            // Only pairs whose last cluster belongs to the current frame are scored, so each arc
            // runs from an older cluster to a current one.
            if (last.Time != TimeService.GetTime())
                return Double.MinValue;

            var colourdifference = Math.Pow(Math.Pow(first.ColorY - last.ColorY, 2) + Math.Pow(first.ColorX - last.ColorX, 2) + Math.Pow(first.ColorZ - last.ColorZ, 2), 0.5);

            m_minColor = Math.Min(m_minColor, colourdifference);
            m_maxColor = Math.Max(m_maxColor, colourdifference);

            matchProbability -= Normalize(colourdifference, m_minColor, m_maxColor, WeightOfColour);


            var sizeDifference = Math.Abs(first.HulPerimeterSize - last.HulPerimeterSize);

            m_minSize = Math.Min(m_minSize, sizeDifference);
            m_maxSize = Math.Max(m_maxSize, sizeDifference);

            matchProbability -= Normalize(sizeDifference, m_minSize, m_maxSize, WeightConvexHullSize);


            return matchProbability;
        }

        private static double ReturnOneIfNull(double d)
        {
            return d;
        }

        /// <summary>
        /// Maps value to 0..100 within the seen range, then returns e to the power of that share
        /// over ten times weight. With range 0 to 20, value 10 and weight 2: 50, then 10, giving
        /// about 22026. A value at the range minimum, or a one-point range, costs 0 rather than 1.
        /// </summary>
        private static double Normalize(double value, double minValue, double maxValue, double weight)
        {
            // Callers widen the range to include value first, so an empty range means value equals
            // both bounds, and this avoids dividing by zero.
            if ((value == minValue) && (minValue == maxValue))
                return 0;

            double dblRangeNormalizedValue = ((100/Math.Abs(ReturnOneIfNull(maxValue - minValue))) * (value - ReturnOneIfNull(minValue)));

            if (dblRangeNormalizedValue == 0)
                return 0;

            double linearValue = dblRangeNormalizedValue / 10 * weight;

            return Math.Pow(Math.E, linearValue);
        }

        #endregion

        IList<Cluster> FindMovement()
        {


            var resultingMovements = new List<Cluster>();


            // An empty pool gives null, not an empty list; the check runs before pruning, so a
            // pool holding only stale clusters still reaches the matching with no arcs.
            if (m_availableClusters.Count < 1)
                return null;


            var time = TimeService.GetTime();

            // At time 20 with MaxFramesBetweenTwoCluster 8, a cluster from time 12 stays and one
            // from time 11 is dropped.
            m_availableClusters.RemoveAll(c => (time - c.Time) > MaxFramesBetweenTwoCluster );

            var removedPreviousClusters = new List<Cluster>();



            var clusters = m_availableClusters.ToArray();

            var data = new MatchingServiceInputData();


            // Clusters use indices 0 to n-1, so start and target at n+1 and n+2 cannot collide;
            // with 3 clusters they are 4 and 5, and index 3 is unused.
            int startTimeIndex = clusters.Length +1;
            int targetTimeIndex = clusters.Length + 2;

            data.StartIndex = startTimeIndex;
            data.TargetIndex = targetTimeIndex;


            var arcs = new List<MatchingServiceInputData.Arc>();

            for (int j = 0; j < clusters.Length; j++)
                for (int i = 0; i < clusters.Length; i++)
                {
                    var matchProb = MatchFunction(clusters[j], clusters[i]);

                    if (matchProb == Double.MinValue) continue;

                    // Penalties are never negative, so the cost is at least zero; Math.Min caps
                    // large exponentials such as e^100 before the cast, and the cast drops
                    // fractions, so a total of 0.7 costs 0.
                    arcs.Add(new MatchingServiceInputData.Arc
                                   {
                                       Capacity = 1, 
                                       Cost = (int) Math.Min(matchProb * -1, int.MaxValue), 
                                       FromIndex = j, 
                                       ToIndex = i
                                   });

                   // Start and target arcs are added once a cluster, so that a cluster gets at
                   // most one successor and one predecessor.
                   if (!arcs.Any(a => a.FromIndex == startTimeIndex && a.ToIndex == j))
                       arcs.Add(new MatchingServiceInputData.Arc
                                      {
                                          Capacity = 1,
                                          Cost = 0,
                                          FromIndex = startTimeIndex,
                                          ToIndex = j
                                      });

                    if (!arcs.Any(a => a.FromIndex == i && a.ToIndex == targetTimeIndex))
                        arcs.Add(new MatchingServiceInputData.Arc
                                       {
                                           Capacity = 1,
                                           Cost = 0,
                                           FromIndex = i,
                                           ToIndex = targetTimeIndex
                                       });

                }

            data.Arcs = arcs.ToArray();

            // Each result is read as an arc between two clusters, with FromIndex as the ancestor
            // and ToIndex as the descendant.
            var results = DoMatchingService.FindMatch(data);

            foreach(var match in results)
            {
                var descendantCluster = clusters[match.ToIndex];
                var ancestorCluster = clusters[match.FromIndex];

                descendantCluster.PreviousCluster = ancestorCluster;

                resultingMovements.Add(descendantCluster);
                removedPreviousClusters.Add(ancestorCluster);

            }

            // Linked ancestors leave the pool so they cannot be linked again; descendants stay and
            // may become ancestors in a later frame, but MatchFunction no longer accepts them as
            // descendants.
            foreach(var ancestorCluster in removedPreviousClusters)
                m_availableClusters.Remove(ancestorCluster);

            // Publishes the number of links made in this call.
            StatisticValuesProviderService.SetStatisticValue("Movements.Found", resultingMovements.Count);
            return resultingMovements;
        }
    }
}
