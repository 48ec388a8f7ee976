using System;
using System.Collections.Generic;
using System.Drawing;
using teltetro.Services;

namespace teltetro.Steps
{
    class AnalyzeMovementRatingBase
    {
        /**
         * count how many frames have to be checkt
         */ 
        public int HistoryDeepness { get; set; }
    }

    /// <summary>
    /// Rates how much the clusters of one frame move, relative to the image diagonal over the
    /// history depth.
    /// </summary>
    class AnalyzeMovementActivityRating : AnalyzeMovementRatingBase
    {
        /**
         * analyze the activity of the given movement clusters.
         * using Information of the given ImageProvider
         */ 
        private ICurrentImageInformationLocatorService ImageProvider = null;

        /**
         * store the last rating
         */ 
        public ActivityRatingResult LastResult { get; set; }

        /// <summary>
        /// Must be called before rating; without it the image size query throws.
        /// </summary>
        public void Init(ICurrentImageInformationLocatorService pImageProvider)
        {
            ImageProvider = pImageProvider;
        }

        /**
         * given the movement clusters ofa certain frame this function will calculate the rating
         */   
        public void CalculateAcivityRating(ICollection<Cluster> toProcess)
        {
            ActivityRatingResult theResult = new ActivityRatingResult();

            // get the image size
            Size imageSize = ImageProvider.GetImageSize();

            // calculate the diagonal size
            double imageDiagonalSize = Math.Pow(imageSize.Width * imageSize.Width +
                imageSize.Height * imageSize.Height, 0.5);

            // variables that keep track of the overall sum of the
            // single frames ratings an the count of how many objects
            // gaves ratings
            double currentRating = 0.0;
            double overallRating = 0.0;
            int ratingCount = 0;

            // iterate all clusters
            foreach(Cluster cluster in toProcess)
            {
                // calculate the mouvement percent
            
                // get mouvement distance
                double movementDistance = cluster.GetCumulatedMovementDistance( HistoryDeepness );
                // Net displacement over the same history depth as the cumulated path length above.
                double overallPositionDistance = cluster.GetPosChangeDistance( HistoryDeepness );
                // Largest possible path, e.g. 10 frames in a 320x240 image gives 10 * 400 = 4000
                // pixels.
                double maximalDistance = HistoryDeepness * imageDiagonalSize;

                // factor that decreases mouvements that go back and forward
                // at the same time the anti factor for corner movements
                // A cluster that did not move has both distances 0 and gets the factor 0.
                double badMovementProofFactor = movementDistance + overallPositionDistance == 0 ? 0 :
                    ( movementDistance - overallPositionDistance ) / 
                    ( movementDistance + overallPositionDistance );

                double percentMovementDistance = movementDistance * badMovementProofFactor;

                double percentAbsPositionDistance =
                    percentMovementDistance / maximalDistance;

                // add to the overall rating
                overallRating += percentAbsPositionDistance;

                // when value was not 0, count
                if (percentAbsPositionDistance != 0)
                {
                    ratingCount++;
                }
            }

            // calcualte mean value in case the count of ratings is equal
            // zero we have a division by 0
            if (ratingCount != 0)
            {
                // The mean counts only clusters with a nonzero value, so still clusters do not
                // pull it down.
                currentRating = overallRating / ratingCount;
            }

            // assign the rating
            double minRating = 0.001;
            double maxRating = 0.005;
            double rating = 0.0;
            if (currentRating <= minRating)
            {
                rating = 0.0;
            }
            else if (currentRating >= maxRating)
            {
                rating = 1.0;
            }
            else
            {
                // Linear between the thresholds, e.g. 0.003 maps to (0.003 - 0.001) / 0.004 = 0.5.
                rating = (currentRating - minRating) / (maxRating - minRating);
            }
            theResult.Rating = rating;

            // set the movement of all clusters in pixel
            double allSingleMovement = 0.0;
            foreach (Cluster cluster in toProcess)
            {
                allSingleMovement += cluster.DistanceToPreviousCluster;
            }
            theResult.TotalMovementOfAllClusters = allSingleMovement;

            // calculate the averagemovement of all clusters
            double averageSingleMovement = 0.0;
            foreach (Cluster cluster in toProcess)
            {
                averageSingleMovement += cluster.DistanceToPreviousCluster;
            }
            if (toProcess.Count != 0)
            {
                averageSingleMovement /= toProcess.Count;
            }
            theResult.AverageMovementOfAllClusters = averageSingleMovement;

            // calculate the average movement in relation to the clusters size
            double averageMovementInClusterSizeProportion = 0.0;
            foreach (Cluster cluster in toProcess)
            {
                // A cluster with a zero hull perimeter adds infinity or NaN to this average.
                averageMovementInClusterSizeProportion += cluster.DistanceToPreviousCluster / cluster.HulPerimeterSize;
            }
            if (toProcess.Count != 0)
            {
                averageMovementInClusterSizeProportion /= toProcess.Count;
            }
            theResult.AverageMovementOfAllClustersInClustersSize = averageMovementInClusterSizeProportion;

            // save the last result
            LastResult = theResult;
        }
    }
}
