/*
 * Groups moving clusters into clouds, which are convex outlines that grow where motion repeats and
 * shrink away when it stops, and draws them on an image. For each frame, OnProcess tries to place
 * each cluster's movement, from its current to its previous centre, into an existing cloud, and
 * otherwise starts a new one. Then every cloud loses life, clouds with fewer than three outline
 * points are dropped, and the rest are drawn as polylines. The cloud list persists between frames
 * until a reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Steps;
using teltetro.Algorithm;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    public class GroupClusterIntoRegionsOfActivity : ProcessStepWithMeasurement<IList<Cluster>>
    {
        private int _cloudRadius;
        private int _deGrowingRate;
        private int _growingRate;
        private IImageLocatorService _imageLocatorService;
        private string _labImageProviderId;
        private bool _isEnable;
        private Lab _hullColor;
        private readonly List<MovementCloud> m_clouds = new List<MovementCloud>();

        #region ConfigurablePropertys

        [ConfigurableNumericValue(Name = "CloudRadius", RangeFrom = 5, RangeTo = 100)]
        public int CloudRadius
        {
            get { return _cloudRadius; }
            set { _cloudRadius = value; }
        }

        [ConfigurableNumericValue(Name = "DeGrowingRate", RangeFrom = 1, RangeTo = 5)]
        public int DeGrowingRate
        {
            get { return _deGrowingRate; }
            set { _deGrowingRate = value; }
        }

        [ConfigurableNumericValue(Name = "GrowingRate", RangeFrom = 1, RangeTo = 7)]
        public int GrowingRate
        {
            get { return _growingRate; }
            set { _growingRate = value; }
        }

        [ServiceRequest(IsOptional = true)]
        public IImageLocatorService ImageLocatorService
        {
            get { return _imageLocatorService; }
            set { _imageLocatorService = value; }
        }

        [ConfigurabelStringValue(Name = "ImageProviderId")]
        public string ImageProviderId
        {
            get { return _labImageProviderId; }
            set { _labImageProviderId = value; }
        }

        [ConfigurabelBooleanValue(Name = "IsEnable")]
        public bool IsEnable
        {
            get { return _isEnable; }
            set { _isEnable = value; }
        }

        [ServiceRequest]
        public IResetHandlerService ResetHandlerService
        {
            set { value.Reset += new EventHandler(OnReset); }
        }

        [ConfigurableLabValue(Name = "color of the hull")]
        public Lab HullColor
        {
            get { return _hullColor; }
            set { _hullColor = value; }
        }

        #endregion

        public GroupClusterIntoRegionsOfActivity()
        {
            CloudRadius = 5;
            GrowingRate = 2;
            DeGrowingRate = 1;
            ImageProviderId = "BgrToLabConverter.ImageData";
            HullColor = new Lab(200, 60, 255);
        }

        private void OnReset(object sender, EventArgs args)
        {
            m_clouds.Clear();
        }

        protected override IList<Cluster> OnProcess(IList<Cluster> toProcess)
        {
            if (toProcess != null && IsEnable)
            {
                foreach (Cluster cluster in toProcess)
                {
                    bool hasBeenAdded = false;

                    // A cluster goes into the first cloud that accepts it, so it is never added to
                    // two clouds.
                    foreach (var cloud in m_clouds)
                    {
                        if (hasBeenAdded)
                        {
                            break;
                        }
                        if (cloud.TryToAddMovement(cluster, cluster.PreviousCluster))
                        {
                            hasBeenAdded = true;
                        }
                    }
                    if (!hasBeenAdded)
                    {
                        // A new cloud spans squares of CloudRadius around both the current and the
                        // previous centre.
                        m_clouds.Add(
                            new MovementCloud(new Point((int) cluster.AverageXValue, (int) cluster.AverageYValue),
                                              new Point((int) cluster.PreviousCluster.AverageXValue,
                                                        (int) cluster.PreviousCluster.AverageYValue),
                                              CloudRadius));
                    }
                }
                foreach (var cloud in m_clouds)
                {
                    // Rates are copied here on each frame, so configuration changes reach existing
                    // clouds; a cloud created earlier in the same call still has GrowingRate 0 if
                    // another cluster is added to it before this loop.
                    cloud.CloudRadius = CloudRadius;
                    cloud.DeGrowingRate = DeGrowingRate;
                    cloud.GrowingRate = GrowingRate;
                    cloud.DeGrowIfNobodyAdded();
                }

                // Drops clouds whose outline has shrunk to two points or fewer.
                m_clouds.RemoveAll(cloud => !cloud.IsLiving);

                // The locator service is optional; without it nothing is drawn.
                Image<Lab, byte> image = ImageLocatorService == null ? null : ImageLocatorService.GetImage(ImageProviderId);
                if (image != null)
                {
                    foreach (var cloud in m_clouds)
                    {
                        // Draws a closed outline, 2 pixels thick, in HullColor.
                        image.DrawPolyline(cloud.Points.ToArray(), true, HullColor, 2);
                    }
                }
            }

            return toProcess;
        }

        private class MovementCloud
        {
            /// <summary>
            /// The outline starts as the hull of eight corners, four around each of the two points,
            /// e.g. from (10,10) with radius 5 gives (5,5), (5,15), (15,5) and (15,15).
            /// </summary>
            public MovementCloud(Point from, Point to, int cloudRadius)
            {
                CloudRadius = cloudRadius;
                double width = cloudRadius;
                double height = cloudRadius;

                List<Point> points = new List<Point>();
                AddPoints(@from, width, height, points);
                AddPoints(to, width, height, points);

                CouldAddPoints = true;
                // Life budget: with the default rates, DeGrowIfNobodyAdded takes 2 per frame, so a
                // cloud that gets no movement starts losing points on the tenth frame (20, 18,
                // ..., 2, 0).
                LivingPoints = 20;

                Points = new List<Point>(Convexhull.convexhull(points.ToArray()));
            }

            public List<Point> Points { get; set; }

            public int CloudRadius { get; set; }

            public int DeGrowingRate { get; set; }

            public int GrowingRate { get; set; }

            public int LivingPoints { get; set; }

            public bool IsLiving
            {
                get
                {
                    // Fewer than three points enclose no area.
                    return Points.Count > 2;
                }
            }

            public bool CouldAddPoints { get; set; }

            public void DeGrowIfNobodyAdded()
            {
                // Runs on every frame, whether or not a movement was added; an addition adds
                // GrowingRate, so with the defaults of 2 and 1, one addition per frame keeps the
                // budget level.
                LivingPoints -= DeGrowingRate+1;
                if (LivingPoints < 1)
                {
                    // Once the budget is below 1 it stays there until an addition, so each further
                    // call removes a randomly chosen point and recomputes the outline until the
                    // cloud dies.
                    Random rnd = new Random();
                    Points.RemoveAt(rnd.Next(0, Points.Count-1));
                    Points = new List<Point>(Convexhull.convexhull(Points.ToArray()));
                }
            }

            public bool TryToAddMovement(Cluster fromCluster, Cluster toCluster)
            {
                Point p_from = new Point((int)fromCluster.AverageXValue, (int)fromCluster.AverageYValue);
                Point p_To = new Point((int)toCluster.AverageXValue, (int)toCluster.AverageYValue);

                Point[] result = Convexhull.convexhull(
                    new List<Point>(Points) { p_from, p_To }.ToArray());

                // The movement is accepted only when adding both centres leaves the hull with the
                // same points as before, meaning neither centre reaches outside the current
                // outline.
                if(result.Length!=Points.Count)
                {
                    return false;    
                }

                foreach (Point pointInResult in result)
                {
                    if (!Points.Contains(pointInResult))
                    {
                        return false;
                    }
                }

                // Accepting grows the cloud by squares of CloudRadius around both centres.
                AddPoints(p_from, CloudRadius, CloudRadius, Points);
                AddPoints(p_To, CloudRadius, CloudRadius, Points);
                Points = new List<Point>(Convexhull.convexhull(Points.ToArray()));

                CouldAddPoints = true;
                LivingPoints = LivingPoints + GrowingRate;
                return true;
            }

            private void AddPoints(Point sourcePoint, double b, double a, List<Point> points)
            {
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        Point p = new Point(sourcePoint.X, sourcePoint.Y);
                        // Offsets are (-b,-a), (-b,+a), (+b,-a) and (+b,+a), with b applied to X
                        // and a to Y; fractional radii are truncated.
                        p.Offset(i%2==0 ? -(int) b : (int) b, j%2==0 ? -(int) a : (int) a);
                        points.Add(p);
                    }
                }
            }
        }
    }
}
