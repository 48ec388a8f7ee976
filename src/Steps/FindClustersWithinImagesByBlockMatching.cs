/*
 * Cuts a Lab image into square tiles RasterSize pixels wide. Each whole tile becomes one list of
 * ColoredPoint entries, each holding a pixel's colour and position. The list of tiles is returned,
 * and its count is published as the "Clusters.Found" statistic. If an image locator is present and
 * returns an image under VisualizeClustersInImage, each tile's outline is also drawn onto that
 * image.
 */
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace teltetro.Steps
{
    public class FindClustersWithinImagesByBlockMatching : ProcessStepConverterWithMeasurement<Emgu.CV.Image<Lab, Byte>, IList<IList<ColoredPoint>>>
    {
        /// <summary>
        /// Raster size of clustering
        /// </summary>
        [ConfigurableNumericValue(Name="Raster size",RangeFrom=5,RangeTo=100)]
        public int RasterSize { get; set; }

        /// <summary>
        /// Visualize grid on image
        /// </summary>
        [ConfigurabelBooleanValue(Name="VisualizeGrid")]
        public Boolean VisualizeGrid { get; set; }


        /// <summary>
        /// Meta information of the provider service 
        /// </summary>
        [ConfigurabelStringValue(Name="VisualizeClustersInImage")]
        public String VisualizeClustersInImage { get; set; }


        /// <summary>
        /// Color space converter based on opencv
        /// </summary>
        [ServiceRequest(IsOptional=true)]
        public IImageLocatorService ImageLocatorService { get; set; }


        public FindClustersWithinImagesByBlockMatching()
        {
            RasterSize = 20;
            VisualizeClustersInImage = "BgrToLabConverter.ImageData";
            VisualizeGrid = true;
        }

        /// <summary>
        /// A null input returns null right away, and no cluster count is published for that call.
        /// </summary>
        protected override IList<IList<ColoredPoint>> Convert(Emgu.CV.Image<Lab, byte> toProcess)
        {
            if (toProcess == null)
            {
                return null;
            }

            Emgu.CV.Image<Lab, byte> toProcessImg = toProcess.Copy();
            // The grid is drawn only when it is switched on, the locator service is injected, and
            // the locator returns an image for the configured key.
            bool visualizeGrid = VisualizeGrid && ImageLocatorService != null;


            Emgu.CV.Image<Lab, byte> imgToFillWith = null;

            if (visualizeGrid)
            {
                imgToFillWith = ImageLocatorService.GetImage(VisualizeClustersInImage);
                visualizeGrid = (imgToFillWith != null);

            }



            IList<IList<ColoredPoint>> nonAnalyzedClusters = new List<IList<ColoredPoint>>();

            
          
            // Partial blocks at the edges are dropped: width 50 with raster 20 gives two columns.
            for (int i = 0; (i + 1) * RasterSize <= toProcessImg.Width; i++)
            {
                // Tiles are added one column strip at a time, from top to bottom, before moving
                // right. So the index in the result is i * rowsOfTiles + j.
                for (int j = 0; (j + 1) * RasterSize <= toProcessImg.Height; j++)
                {
                    IList<ColoredPoint> cluster = new List<ColoredPoint>();
                    // Each tile holds RasterSize squared points, for example 400 at the default of
                    // 20. They are ordered column by column inside the tile.
                    for (int x = 0; x < RasterSize; x++)
                    {
                        for (int y = 0; y < RasterSize; y++)
                        {
                            // Example with RasterSize 20, i = 1, j = 2, x = 3 and y = 4: row = 40
                            // + 4 = 44 and col = 20 + 3 = 23. The Point takes X as the column and
                            // Y as the row.
                            int row = (j * RasterSize) + y;
                            int col = (i * RasterSize) + x;
                            cluster.Add(new ColoredPoint() { Color = toProcessImg[row, col], P = new System.Drawing.Point(col, row) });
                        }
                    }

                    nonAnalyzedClusters.Add(cluster);

                    if (visualizeGrid)
                    {
                        imgToFillWith.Draw(new System.Drawing.Rectangle(i * RasterSize, j * RasterSize, RasterSize, RasterSize), 
                            new Lab(1000d, 1000d, 1000d), 1);
                    }
                }
            }

            // Example: a 50 by 45 image with raster 20 gives 2 columns by 2 rows of tiles, so 4
            // clusters are published.
            StatisticValuesProviderService.SetStatisticValue("Clusters.Found", nonAnalyzedClusters.Count);

            return nonAnalyzedClusters;
        }
    }
}
