/*
 * Describes a group of coloured points found at one time step and links it into a track of earlier
 * groups. The points constructor derives the centre, the mean colour, the bounding box, the
 * perimeter and the area. Setting PreviousCluster links two clusters, passes the track Id forward,
 * grows Size and works out the distance and angle to the earlier centre. The track can then be
 * enumerated from newest to oldest, and its history measured by depth, summed movement and change
 * of position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace teltetro.Steps
{
    public class Cluster : IEnumerable<Cluster>
    {
        /// <summary>
        /// Walks the track from the root cluster back through PreviousCluster. The first MoveNext
        /// gives the root itself, then each earlier cluster follows until one has none.
        /// </summary>
        private class MyEnumerator : IEnumerator<Cluster>
        {
            private readonly Cluster m_root;
            private Cluster m_current;
            private bool m_isFirst;

            public MyEnumerator(Cluster root)
            {
                m_root = root;
                Reset();
            }

            public object Current
            {
                get { return m_current; }
            }

            public bool MoveNext()
            {
                if (m_isFirst)
                {
                    m_current = m_root;
                    m_isFirst = false;
                    return m_current != null;
                }
                // A null m_current covers a second MoveNext after a null root.
                if (m_current == null || m_current.PreviousCluster == null)
                {
                    m_current = null;
                    return false;
                }
                m_current = m_current.PreviousCluster;
                return true;
            }

            /// <summary>
            /// Only rearms the start, so the next MoveNext begins again at the root.
            /// </summary>
            public void Reset()
            {
                m_isFirst = true;
            }

            Cluster IEnumerator<Cluster>.Current
            {
                get { return m_current; }
            }

            public void Dispose()
            {
            }
        }

        private Cluster m_previousCluster;

        public virtual Cluster PreviousCluster
        {
            get { return m_previousCluster; }
            set
            {
                // Clearing the link leaves Id, Size, distance and angle as they were.
                if (value == null)
                {
                    m_previousCluster = null;
                    return;
                }
                else
                {
                    m_previousCluster = value;
                    // Sets the back link on the earlier cluster too, so the track can be followed
                    // in both directions.
                    m_previousCluster.FollowingCluster = this;
                    Id = value.Id;
                    // Size counts links back. A alone has 0, B linked to A gets 0 + 0 + 1 = 1, and
                    // C linked to B gets 0 + 1 + 1 = 2. The sum starts from this cluster's current
                    // Size.
                    Size = Size + value.Size + 1;
                    // Uses both clusters' averages, so those should be in place before the link is
                    // made.
                    CalculateAngle();
                }
            }
        }

        public virtual Cluster FollowingCluster { get; private set; }

        public Int32 Size { get; private set; }

        public Guid Id { get; private set; }

        public IList<ColoredPoint> Points { get; set; }

        public Double AverageXValue { get; set; }

        public Double AverageYValue { get; set; }

        public Int32 Time { get; set; }

        public Double ColorX { get; set; }

        public Double ColorY { get; set; }

        public Double ColorZ { get; set; }

        public Double HulPerimeterSize { get; set; }

        public Double AreaCovered { get; set; }

        public Point Min { get; set; }

        public Point Max { get; set; }

        public Double DistanceToPreviousCluster { get; private set; }

        public Double AngleToPreviousCluster { get; private set; }


        /// <summary>
        /// Each cluster starts as its own track with a new Id; linking replaces it with the earlier
        /// cluster's Id.
        /// </summary>
        public Cluster()
        {
            Id = Guid.NewGuid();
            Size = 0;
        }

        public Cluster(IList<ColoredPoint> points, Int32 currentTime)
            : this()
        {
            // Trace for points (2,3), (4,3) and (4,5): centre (3.33, 3.67), Min (2,3), Max (4,5),
            // HulPerimeterSize 2*(2+2) = 8 and AreaCovered 3*3 = 9.
            Double sumX = 0, sumY = 0;
            Double maxX = 0, minX = Double.MaxValue, maxY = 0, minY = Double.MaxValue;
            Double colX = 0, colY = 0, colZ = 0;
            Int32 count = points.Count;
            foreach (ColoredPoint pointAndColor in points)
            {
                Int32 x = pointAndColor.P.X;
                Int32 y = pointAndColor.P.Y;
                colX += pointAndColor.Color.X;
                colY += pointAndColor.Color.Y;
                colZ += pointAndColor.Color.Z;

                sumX = sumX + x;
                sumY = sumY + y;
                if (maxX < x)
                {
                    maxX = x;
                }
                if (minX > x)
                {
                    minX = x;
                }
                if (maxY < y)
                {
                    maxY = y;
                }
                if (minY > y)
                {
                    minY = y;
                }
            }
            Points = points;
            AverageXValue = sumX / count;
            AverageYValue = sumY / count;
            Time = currentTime;
            // A side shorter than 1 counts as 1, so a single point gives a perimeter of 4, while
            // its area below is 1.
            HulPerimeterSize = 2*(Math.Abs(maxX - minX < 1 ? 1 : maxX - minX) + Math.Abs(maxY - minY < 1 ? 1 : maxY - minY));
            // An empty list leaves minX at Double.MaxValue and maxX at 0, so this throws; the
            // averages before it would already be NaN from dividing by zero.
            if (maxX - minX < 0 || maxY - minY < 0)
            {
                throw new Exception("cluster content sorting failed.");
            }
            // The area counts pixels inclusively, hence the +1 on each side.
            AreaCovered = (maxX - minX + 1)*(maxY - minY + 1);
            Min = new Point((int) minX, (int) minY);
            Max = new Point((int) maxX, (int) maxY);
            ColorX = colX / count;
            ColorY = colY / count;
            ColorZ = colZ / count;
        }

        public IEnumerator<Cluster> GetEnumerator()
        {
            return new MyEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new MyEnumerator(this);
        }

        private void CalculateAngle()
        {
            Double dX = m_previousCluster.AverageXValue - AverageXValue;
            Double dY = m_previousCluster.AverageYValue - AverageYValue;
            // Example: with the earlier centre at (3,4) and this one at (0,0), dX is 3, dY is 4,
            // the distance is 5 and the angle is atan2(4,3), about 0.93.
            DistanceToPreviousCluster = Math.Pow((dX*dX + dY*dY), 0.5);
            // The angle of (dX, dY), from 0 up to 2π; 0 when the two centres are the same.
            Double at = Math.Atan2(dY, dX);
            // For example, (dX, dY) = (0, -1) gives -π/2 from Atan2, which is stored as 3π/2.
            AngleToPreviousCluster = (at < 0) ? at + 2 * Math.PI : at;
        }

        /// <summary>
        /// Collects this cluster and earlier ones, up to HistoryDeepness, while each still has a
        /// previous cluster. It then returns the distance from this centre to the oldest one
        /// collected, or to the next-to-oldest if more than two were collected and that one is
        /// nearer. Trace for D→C→B→A with depth 5: the list is D, C, B and the result is
        /// min(dist(D,B), dist(D,C)). The cluster with no previous one is never collected. With no
        /// previous cluster at all, the list is empty and the index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Double GetPosChangeDistance(Int32 HistoryDeepness)
        {
            var relatedClusters = new List<Cluster>();
            Cluster clusterTmp = this;
            for (int i = 0; i < HistoryDeepness; i++)
            {
                if (clusterTmp.PreviousCluster == null)
                {
                    break;
                }
                relatedClusters.Add(clusterTmp);
                clusterTmp = clusterTmp.PreviousCluster;
            }
            var distanceToLast = getDistance(this, relatedClusters[relatedClusters.Count - 1]);
            if (relatedClusters.Count > 2)
            {
                var distanceToSecondLast = getDistance(this, relatedClusters[relatedClusters.Count - 2]);
                if (distanceToSecondLast < distanceToLast)
                {
                    return distanceToSecondLast;
                }
            }
            return distanceToLast;
        }

        private static double getDistance(Cluster c1, Cluster c2)
        {
            return
                Math.Pow(
                    Math.Pow(c1.AverageXValue - c2.AverageXValue, 2) +
                    Math.Pow(c1.AverageYValue - c2.AverageYValue, 2), 0.5);
        }

        /// <summary>
        /// Sums the stored link distances over at most HistoryDeepness links, stopping early at a
        /// cluster with no previous one. The result is 0 when there is no previous cluster or the
        /// depth is 0.
        /// </summary>
        public Double GetCumulatedMovementDistance(Int32 HistoryDeepness)
        {
            Double dist = 0;
            Cluster clusterTmp = this;
            for (int i = 0; i < HistoryDeepness; i++)
            {
                if (clusterTmp.PreviousCluster == null)
                {
                    break;
                }
                dist += clusterTmp.DistanceToPreviousCluster;
                clusterTmp = clusterTmp.PreviousCluster;
            }

            return dist;
        }

        /// <summary>
        /// Counts links back, capped at MaxDeepness: a chain of three earlier clusters with
        /// MaxDeepness 2 gives 2.
        /// </summary>
        public Int32 GetDeepness(Int32 MaxDeepness)
        {
            Int32 deepness = 0;
            Cluster clusterTmp = this;
            for (int i = 0; i < MaxDeepness; i++)
            {
                if (clusterTmp.PreviousCluster == null)
                {
                    break;
                }
                ++deepness;
                clusterTmp = clusterTmp.PreviousCluster;
            }

            return deepness;
        }
    }
}
