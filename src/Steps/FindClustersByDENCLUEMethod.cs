/*
 * Groups candidate points from a column-by-row grid into clusters by region growing, keeps those
 * whose size lies strictly between two limits, and can outline them on an image fetched by name.
 * Convert scans the grid row by row and hands each remaining candidate to findNeighbours, which
 * nulls every cell it claims in that same grid. As a result no point joins two clusters, the scan
 * skips points already taken, and the caller's grid ends up emptied of clustered points.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


namespace teltetro.Steps
{
    public class FindClustersByDENCLUEMethod : ProcessStepConverterWithMeasurement<ColoredPoint[,], IList<IList<ColoredPoint>>>
    {
        /// <summary>
        /// Clusters are kept only when their point count is strictly greater than this and strictly
        /// less than Max_Xi_ClusterSize; with the defaults 4 and 2000, sizes 5 through 1999 pass.
        /// </summary>
        [ConfigurableNumericValue(Name = "minimal clustersize :=> min xi of the denclue algo", RangeFrom = 1, RangeTo = 5000)]
        public int Min_Xi_ClusterSize { get; set; }
        [ConfigurableNumericValue(Name = "max clustersize :=> max xi of the denclue algo", RangeFrom = 1, RangeTo = 5000)]
        public int Max_Xi_ClusterSize { get; set; }
        /// <summary>
        /// Half-width of the square search window: each examined cell looks Sigma cells each way,
        /// so the default 2 gives a 5 by 5 window, clipped at the grid edges.
        /// </summary>
        [ConfigurableNumericValue(Name = "cluster searching sensivity :=> sigma of the denclue algo", RangeFrom = 1, RangeTo = 50)]
        public int Sigma { get; set; }

        [ConfigurabelBooleanValue(Name = "VisualizeClusters")]
        public bool VisualizeClusters { get; set; }

        [ConfigurabelStringValue(Name = "VisualizeClustersInImage")]
        public string VisualizeClustersInImage { get; set; }
        [ConfigurabelBooleanValue(Name = "Draw only valid clusters")]
        public bool DrawOnlyValidClusters { get; set; }
        [ConfigurabelBooleanValue(Name = "Draw the number of the cluster")]
        public bool DrawClusterNumber { get; set; }

        [ServiceRequest(IsOptional = true)]
        public IImageLocatorService ImageLocatorService { get; set; }

        public FindClustersByDENCLUEMethod()
        {
            Min_Xi_ClusterSize = 4;
            Max_Xi_ClusterSize = 2000;
            Sigma = 2;
            VisualizeClusters = true;
            DrawOnlyValidClusters = true;
            VisualizeClustersInImage = "BgrToLabConverter.ImageData";
            DrawClusterNumber = true;
        }

        /// <summary>
        /// Grows one cluster from the seed by scanning the clipped window around each pending
        /// position, moving every non-null candidate found into the cluster and nulling its cell.
        /// When a window yields anything, its four corners become new pending positions, so the
        /// search spreads outward a window span at a time; the loop ends once no window finds more.
        /// </summary>
        private void findNeighbours(ColoredPoint p, int row, int col, ref ColoredPoint[,] candidates, ICollection<ColoredPoint> cluster)
        {
            int sigma = Sigma;

            List<KeyValuePair<Point, ColoredPoint>> toCheck = new List<KeyValuePair<Point, ColoredPoint>>()
            {
                new KeyValuePair<Point,ColoredPoint>(new Point(col,row),p)
            };

            // The seed point is cleared and added to the cluster, so a lone candidate produces a
            // cluster of one point.
            candidates[col, row] = null;
            cluster.Add(p);

            do
            {
                var start = toCheck.First();
                // Example with Sigma 2 and start (5,5): the window spans columns and rows 3 to 7;
                // if it held a candidate, (7,7), (3,3), (3,7) and (7,3) are queued next.
                int rowMin = System.Math.Max(0, start.Key.Y - sigma);
                int rowMax = System.Math.Min(candidates.GetLength(1) - 1, start.Key.Y + sigma);
                int colMin = System.Math.Max(0, start.Key.X - sigma);
                int colMax = System.Math.Min(candidates.GetLength(0) - 1, start.Key.X + sigma);
                var neighbourFound = false;
                for (int xd = colMin; xd <= colMax; xd++)
                {
                    for (int yd = rowMin; yd <= rowMax; yd++)
                    {
                        // The centre is the seed or lay inside an earlier window, so its cell has
                        // already been cleared.
                        if (xd == start.Key.X && yd == start.Key.Y) continue;
                        var currentCandidate = candidates[xd, yd];
                        if (currentCandidate != null)
                        {
                            neighbourFound = true;
                            candidates[xd, yd] = null;
                            cluster.Add(currentCandidate);
                        }
                    }
                }

                toCheck.Remove(start);

                if (neighbourFound)
                {
                    toCheck.Add(new KeyValuePair<Point, ColoredPoint>(new Point(colMax, rowMax), candidates[colMax, rowMax]));
                    toCheck.Add(new KeyValuePair<Point, ColoredPoint>(new Point(colMin, rowMin), candidates[colMax, rowMax]));
                    toCheck.Add(new KeyValuePair<Point, ColoredPoint>(new Point(colMin, rowMax), candidates[colMax, rowMax]));
                    toCheck.Add(new KeyValuePair<Point, ColoredPoint>(new Point(colMax, rowMin), candidates[colMax, rowMax]));
                }
            } while (toCheck.Count > 0);
        }

        #region implementation of ProcessStepConverterWithMeasurement

        protected override IList<IList<ColoredPoint>> Convert(ColoredPoint[,] toProcess)
        {
            // A null grid yields null, not an empty list.
            if (toProcess == null) return null;
            IList<IList<ColoredPoint>> result = new List<IList<ColoredPoint>>();
            // Drawing needs both the switch and the optional locator service; if the fetched image
            // is null, only drawing is skipped and clustering still runs.
            bool drawClusters = VisualizeClusters && ImageLocatorService != null;
            Image<Lab, byte> imageToVisualizeOn = null;

            if (drawClusters)
            {
                imageToVisualizeOn = ImageLocatorService.GetImage(VisualizeClustersInImage);
            }

            // Counts every cluster formed, kept or not, so the numbers drawn on kept clusters can
            // skip values.
            int clusterNumber = 1;

            int rowMax = toProcess.GetLength(1);
            int colMax = toProcess.GetLength(0);
            MCvFont font = new MCvFont(Emgu.CV.CvEnum.FONT.CV_FONT_HERSHEY_PLAIN, 1.0, 1.0);
            for (int row = 0; row < rowMax; row++)
            {
                int col = 0;
                while (col < colMax)
                {
                    var candidate = toProcess[col, row];
                    if (candidate != null)
                    {
                        List<ColoredPoint> cluster = new List<ColoredPoint>();
                        // findNeighbours nulls claimed cells of this same grid, so later steps of
                        // this scan see them as empty.
                        findNeighbours(candidate, row, col, ref toProcess, cluster);
                        if (cluster.Count > 0)
                        {
                            if (!DrawOnlyValidClusters)
                            {
                                if (imageToVisualizeOn != null)
                                {
                                    // The closed polyline joins the points in the order they were
                                    // collected; this branch draws every cluster, whatever its
                                    // size.
                                    imageToVisualizeOn.DrawPolyline(cluster.Select(g => g.P).ToArray(), true, new Lab(1000, 1000, 1000), 1);
                                }
                            }

                            if (Min_Xi_ClusterSize < cluster.Count && cluster.Count < Max_Xi_ClusterSize)
                            {
                                result.Add(cluster);
                                if (DrawOnlyValidClusters)
                                {
                                    if (imageToVisualizeOn != null)
                                    {
                                        imageToVisualizeOn.DrawPolyline(cluster.Select(g => g.P).ToArray(), true, new Lab(1000, 1000, 1000), 1);
                                        if (DrawClusterNumber)
                                        {
                                            // The label is placed at the seed point, the first
                                            // point of the cluster met by the scan.
                                            imageToVisualizeOn.Draw(clusterNumber.ToString(), ref font, candidate.P, new Lab(16, 16, 16));
                                        }
                                    }
                                }
                            }
                            clusterNumber++;
                        }
                    }
                    col++;
                }
            }
            // Only clusters that passed the size limits are counted here.
            StatisticValuesProviderService.SetStatisticValue("Clusters.Found", result.Count);
            return result;
        }



        #endregion
    }
}
