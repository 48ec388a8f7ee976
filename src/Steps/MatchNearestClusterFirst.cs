/*
 * Links clusters of coloured points across successive time steps into movements. Each call to
 * Convert wraps every incoming point list in a Cluster stamped with the current time and adds it
 * to a pool kept from earlier calls. FindMovement then pairs each pooled cluster with its
 * best-scoring later cluster and sets PreviousCluster on the later one. MatchFunction computes the
 * scores from distance, time gap, colour difference and hull perimeter difference, each scaled by
 * running extremes shared across calls. A reset, run by the constructor or by the reset service's
 * event, clears the pool and those extremes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class MatchNearestClusterFirst :
        ProcessStepConverterWithMeasurement<IList<IList<ColoredPoint>>, IList<Cluster>>
    {
        [ConfigurableNumericValue(Name = "MaxDistanceBetweenTwoCluster", RangeFrom = 10, RangeTo = 500)]
        public int MaxDistanceBetweenTwoCluster { get; set; }

        [ConfigurableNumericValue(Name = "MaxFramesBetweenTwoCluster", RangeFrom = 1, RangeTo = 50)]
        public int MaxFramesBetweenTwoCluster { get; set; }

        [ConfigurableNumericValue(Name = "WeightOfDistance", RangeFrom = 1, RangeTo = 1000)]
        public int WeightOfDistance { get; set; }

        [ConfigurableNumericValue(Name = "WeightOfTime", RangeFrom = 1, RangeTo = 1000)]
        public int WeightOfTime { get; set; }

        [ConfigurableNumericValue(Name = "WeightOfColour", RangeFrom = 1, RangeTo = 1000)]
        public int WeightOfColour { get; set; }

        [ConfigurableNumericValue(Name = "WeightConvexHullSize", RangeFrom = 1, RangeTo = 1000)]
        public int WeightConvexHullSize { get; set; }

        /// <summary>
        /// A pair whose total score falls below the negative of this value is rejected; the default
        /// is 100000.
        /// </summary>
        [ConfigurableNumericValue(Name = "MaxMatchingPoints", RangeFrom = 1, RangeTo = 100000)]
        public int MinMatchingPoints { get; set; }

        [ServiceRequest]
        public ITimeService TimeService { get; set; }

        /// <summary>
        /// Setter only: assigning the service subscribes OnReset to its Reset event, so the pool
        /// and the scaling extremes are cleared whenever the event fires.
        /// </summary>
        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            set { value.Reset += OnReset; }
        }

        public MatchNearestClusterFirst()
        {
            MaxDistanceBetweenTwoCluster = 30;
            MaxFramesBetweenTwoCluster = 4;
            WeightOfDistance = 500;
            WeightOfTime = 500;
            WeightOfColour = 50;
            WeightConvexHullSize = 500;
            MinMatchingPoints = 100000;

            // Puts the extremes at sentinel values, so the first scored pair sets both the minimum
            // and the maximum.
            DoReset();
        }

        protected override IList<Cluster> Convert(IList<IList<ColoredPoint>> toProcess)
        {
            if (toProcess != null)
            {
                foreach (var points in toProcess)
                {
                    // All clusters from one call share a timestamp, so they never pair with each
                    // other, because MatchFunction requires a strictly later time.
                    m_availableClusters.Add(new Cluster(points, TimeService.GetTime()));
                }
            }

            return FindMovement();

        }

        /// <summary>
        /// Clusters not yet used as the earlier end of a link; they persist across calls until
        /// pruned by age, consumed, or reset.
        /// </summary>
        private readonly List<Cluster> m_availableClusters = new List<Cluster>();

        /// <summary>
        /// Running extremes of each score term since the last reset; each max minus min is the
        /// divisor that scales that term.
        /// </summary>
        private double m_minDistance;
        private double m_minColor;
        private double m_minSize;
        private double m_minTime;

        private double m_maxColor;
        private double m_maxDistance;
        private double m_maxSize;
        private double m_maxTime;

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
        /// Higher is better and double.MinValue means no match; each term subtracts a penalty, so a
        /// valid score is at most zero.
        /// </summary>
        private double MatchFunction(Cluster first, Cluster last)
        {
            if (first == last)
            {
                return double.MinValue;
            }
            if (last.PreviousCluster != null)
            {
                return double.MinValue;
            }

            var ret = 0.0;

            //Distance
            var distance = Math.Pow(Math.Pow(first.AverageXValue - last.AverageXValue, 2.0)
                                    + Math.Pow(first.AverageYValue - last.AverageYValue, 2.0),
                                    0.5);
            if (MaxDistanceBetweenTwoCluster < distance)
            {
                return double.MinValue;
            }
            // The distance extremes widen here even when the time check below then rejects the
            // pair.
            m_minDistance = Math.Min(m_minDistance, distance);
            m_maxDistance = Math.Max(m_maxDistance, distance);
            // Example: distance 10 with a running range from 5 to 25 gives 10 / 20 * 500 = 250 off
            // at the default weight.
            ret -= (distance / ReturnOneIfNull(m_maxDistance - m_minDistance)) * WeightOfDistance;

            //Time
            var time = Math.Abs(first.Time - last.Time);
            // last must be strictly later than first and at most MaxFramesBetweenTwoCluster time
            // units after it.
            if (first.Time >= last.Time
                || time > MaxFramesBetweenTwoCluster)
            {
                return double.MinValue;
            }
            m_minTime = Math.Min(m_minTime, time);
            m_maxTime = Math.Max(m_maxTime, time);
            // Subtracting one makes a one-unit gap cost nothing.
            ret -= (((time - 1.0) / ReturnOneIfNull(m_maxTime - m_minTime)) * WeightOfTime);

            //Colour
            var colourDifferenceValue = Math.Pow(Math.Pow(first.ColorY - last.ColorY, 2.0)
                                               + Math.Pow(first.ColorX - last.ColorX, 2.0)
                                               + Math.Pow(first.ColorZ - last.ColorZ, 2.0),
                                                 0.5);

            m_minColor = Math.Min(m_minColor, colourDifferenceValue);
            m_maxColor = Math.Max(m_maxColor, colourDifferenceValue);
            ret = ret - ((colourDifferenceValue / ReturnOneIfNull(m_maxColor - m_minColor)) * WeightOfColour);

            //Size of Convex Hull
            var sizeOfConvexHull = Math.Abs(first.HulPerimeterSize - last.HulPerimeterSize);
            m_minSize = Math.Min(m_minSize, sizeOfConvexHull);
            m_maxSize = Math.Max(m_maxSize, sizeOfConvexHull);
            ret = ret - ((sizeOfConvexHull / ReturnOneIfNull(m_maxSize - m_minSize)) * WeightConvexHullSize);

            if (ret < (-1 * MinMatchingPoints))
            {
                ret = double.MinValue;
            }
            return ret;
        }

        /// <summary>
        /// Avoids division by zero when a term's range is zero, as after the first scored pair,
        /// where min equals max.
        /// </summary>
        private static double ReturnOneIfNull(double d)
        {
            if (d == 0.0)
            {
                return 1.0;
            }
            return d;
        }

        private IList<Cluster> FindMovement()
        {
            
            if (m_availableClusters.Count < 1)
            {
                return null;
            }

            var time = TimeService.GetTime();
            // Drops clusters too old to be the earlier end of a pair with a cluster stamped now.
            m_availableClusters.RemoveAll(c => (time - c.Time) > MaxFramesBetweenTwoCluster);


            IList<Cluster> newMovement = new List<Cluster>();
            IList<Cluster> clustersToRemove = new List<Cluster>();
            // Candidates for the later end; linked clusters leave it, so each is matched at most
            // once per call.
            var sortedClusters = new List<Cluster>(m_availableClusters);
            var usedClusters = new List<Cluster>();
            foreach (var firstCluster in m_availableClusters)
            {
                if (firstCluster == null
                    || usedClusters.Contains(firstCluster))
                {
                    continue;
                }
                // OrderBy is stable, so LastOrDefault picks the highest score, and among equal
                // scores the candidate that comes last in list order.
                var match =
                    sortedClusters.Select(c => new {Match = MatchFunction(firstCluster, c), Cluster = c})
                                 .OrderBy(c => c.Match)
                                 .LastOrDefault();
                if (match.Match == double.MinValue)
                {
                    continue;
                }
                var secondCluster = match.Cluster;

                usedClusters.Add(secondCluster);
                usedClusters.Add(firstCluster);

                // A set PreviousCluster makes MatchFunction reject this cluster as a later end in
                // following calls.
                secondCluster.PreviousCluster = firstCluster;
                newMovement.Add(secondCluster);

                sortedClusters.Remove(secondCluster);
                sortedClusters.Remove(firstCluster);

                // Only the earlier end leaves the pool; the later end stays so it can extend the
                // movement in a following call.
                clustersToRemove.Add(firstCluster);
            }
            foreach (var cluster in clustersToRemove)
            {
                m_availableClusters.Remove(cluster);
            }

            StatisticValuesProviderService.SetStatisticValue("Movements.Found", newMovement.Count);
            return newMovement;
        }
    }
}
