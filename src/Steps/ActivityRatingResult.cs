/*
 * Holds the figures of an activity rating: total and average cluster movement, an average related
 * to cluster size, and the resulting rating.
 */
using Sebarf.Diagnostics.Interfaces;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
    internal struct ActivityRatingResult
    {
        public double AverageMovementOfAllClusters;
        public double AverageMovementOfAllClustersInClustersSize;
        public double Rating;
        public double TotalMovementOfAllClusters;
    }
}
