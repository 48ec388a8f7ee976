/*
 * Measures how long movement chains are: for each cluster it counts the clusters reachable through
 * PreviousCluster, itself included, and publishes the minimum, integer average and maximum as
 * statistic values. Null input is passed on without publishing.
 */
using System;
using System.Collections.Generic;
using Utils;

namespace teltetro.Steps
{
    public class ClusterStatistics : ProcessStepWithMeasurement<IList<Cluster>>
    {
        protected override IList<Cluster> OnProcess(IList<Cluster> toProcess)
        {
            if (toProcess == null)
                return toProcess;
            var min = Int32.MaxValue;
            var max = 0;
            var avg = 0;

            foreach (var cluster in toProcess)
            {
                var counter = 0;

                var currentCluster = cluster;

                // A cluster with no predecessor counts 1; for C whose predecessor is B whose
                // predecessor is A, the count is 3.
                do
                {
                    currentCluster = currentCluster.PreviousCluster;
                    counter++;
                } while (currentCluster != null);


                if (min > counter)
                    min = counter;
                if (max < counter)
                    max = counter;
                avg += counter;
            }


            // Integer division truncates, so counts 1, 2 and 2 give 1; an empty list publishes
            // Int32.MaxValue, 0 and 0.
            if (toProcess.Count != 0)
                avg /= toProcess.Count;

            StatisticValuesProviderService.SetStatisticValue("MovementClusterHistory@1MinClusterDeep", min);
            StatisticValuesProviderService.SetStatisticValue("MovementClusterHistory@2AvgClusterDeep", avg);
            StatisticValuesProviderService.SetStatisticValue("MovementClusterHistory@3MaxClusterDeep", max);

            return toProcess;
        }

    }
}
