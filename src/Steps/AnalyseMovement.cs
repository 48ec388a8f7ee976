/*
 * Rates the movement of tracked clusters for each frame and publishes the results as named
 * statistics. Once after construction or a reset, a call registers the rating objects and loads a
 * manual rating file. Each call then rates the direction of movement, the share of the image the
 * clusters cover and their activity, in that order. The activity step drops clusters whose travel
 * is large compared with their hull, and only the kept clusters are returned. Three limited queues
 * smooth the direction, coverage and activity ratings over a configurable number of frames.
 */
using teltetro.Services;
using teltetro.Steps.SupportStuff;
using Sebarf.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV.Structure;

namespace teltetro.Steps
{
  public class AnalyseMovement : ProcessStepWithMeasurement<IList<Cluster>>
  {
    private int m_HistoryDeep;
    private int m_HistoryDeepWeightedRating;
    private readonly LimitedQueue m_ActivityHistoryQueue;
    private readonly AnalyzeMovementActivityRating m_activityRater;
    private readonly AnalyzeMovementCardinalRating m_cardinalMovementRater;
    private readonly ClusterFilter m_clusterFilter;
    private readonly LimitedQueue m_CoverageRatioHistoryQueue;
    private readonly LimitedQueue m_CrdinalHistoryQueue;
    private readonly ManualRatingReaderCSV manualRating;
    private double m_activityHistoryValue;
    private bool m_attachedToService;
    private double m_historicalMaxActivity;
    private double m_historicalMaxCoverage;
    /// <summary>
    /// Starts at int.MaxValue so the first coverage ratio, which is at most 1, becomes the minimum.
    /// </summary>
    private double m_historicalMinCoverage = int.MaxValue;
    private bool m_useWeightedAverage;
    [ServiceRequest]public IStatisticValuesLocatorService StatisticValuesLocatorService{ get; set;}

    /// <summary>
    /// Setting this pushes the same depth to the cardinal rater, the activity rater and the cluster
    /// filter, so all three look at the same number of past steps.
    /// </summary>
    [ConfigurableNumericValue(Name = "HistoryDeepness", RangeFrom = 0, RangeTo = 15)]public int HistoryDeep
    {
      get
      {
        return m_HistoryDeep;
      }
      set
      {
        m_HistoryDeep = value;
        m_cardinalMovementRater.HistoryDeepness = value;
        m_activityRater.HistoryDeepness = value;
        m_clusterFilter.HistoryDeepness = value;
      }
    }

    [ConfigurableNumericDoubleValue(Name = "ScaleFactor", RangeFrom = 0, RangeTo = 5, StepSize = 0.1)]public double ScaleFactor{ get; set;}
    [ConfigurableNumericValue(Name = "HistoryDeepForRatingAveraging", RangeFrom = 1, RangeTo = 100)]public int HistoryDeepForRatingAveraging{ get; set;}
    /// <summary>
    /// Resizing replaces each queue with an empty one, so changing this value discards the smoothed
    /// history of all three ratings.
    /// </summary>
    [ConfigurableNumericValue(Name = "HistoryDeepWeightedRating", RangeFrom = 1, RangeTo = 60)]public int HistoryDeepWeightedRating
    {
      get
      {
        return m_HistoryDeepWeightedRating;
      }
      set
      {
        m_HistoryDeepWeightedRating = value;
        m_ActivityHistoryQueue.ChangeSize(value);
        m_CoverageRatioHistoryQueue.ChangeSize(value);
        m_CrdinalHistoryQueue.ChangeSize(value);
      }
    }

    [ConfigurabelBooleanValue(Name = "UseWeightedAverage")]public bool UseWeightedAverage
    {
      get
      {
        return m_useWeightedAverage;
      }
      set
      {
        m_useWeightedAverage = value;
        m_ActivityHistoryQueue.UseWeigthedAverage = value;
        m_CoverageRatioHistoryQueue.UseWeigthedAverage = value;
        m_CrdinalHistoryQueue.UseWeigthedAverage = value;
      }
    }

    [ServiceRequest]public ICurrentImageInformationLocatorService CurrentImageInformationLocatorService{ get; set;}

    /// <summary>
    /// Only subscribes OnReset. Each assignment adds another subscription, and there is no getter.
    /// </summary>
    [ServiceRequest]public IResetHandlerService ResetHandlerService
    {
      set
      {
        value.Reset += OnReset;
      }
    }

    [ServiceRequest]public IImageLocatorService ImageLocatorService{ get; set;}
    [ServiceRequest(IsOptional = true)]public IImageProviderService ImageProviderService{ get; set;}
    [ConfigurabelStringValue(Name = "ImageProviderId")]public string ImageProviderId{ get; set;}
    [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]public bool ForwardImageToImageProvider{ get; set;}
    [ServiceRequest]public ICurrentCaptureSourceInformationLocatorService CurrentCaputerSourceService{ get; set;}

    /// <summary>
    /// Starts high so the first activity value becomes the minimum, also after a reset.
    /// </summary>
    private double m_historicalMinActivity = int.MaxValue;
    /// <summary>
    /// The raters, filter and queues are created before the property setters run, because those
    /// setters write into them and would throw on null otherwise.
    /// </summary>
    public AnalyseMovement()
    {
      manualRating = new ManualRatingReaderCSV();
      m_cardinalMovementRater = new AnalyzeMovementCardinalRating();
      m_activityRater = new AnalyzeMovementActivityRating();
      m_clusterFilter = new ClusterFilter();
      m_ActivityHistoryQueue = new LimitedQueue();
      m_CrdinalHistoryQueue = new LimitedQueue();
      m_CoverageRatioHistoryQueue = new LimitedQueue();
      UseWeightedAverage = false;
      HistoryDeep = 5;
      ScaleFactor = 1.4;
      HistoryDeepForRatingAveraging = 1;
      HistoryDeepWeightedRating = 25;
      ImageProviderId = "AnalyzeMovementEmbedded";
    }

    /// <summary>
    /// Clears the activity and coverage history and the min/max trackers. Clearing the attached
    /// flag makes the next OnProcess publish the rating objects and reload the manual rating file
    /// again.
    /// </summary>
    private void OnReset(object sender, EventArgs e)
    {
      m_activityHistoryValue = 0;
      m_ActivityHistoryQueue.Clear();
      m_CoverageRatioHistoryQueue.Clear();
      m_historicalMaxActivity = 0;
      m_historicalMinActivity = int.MaxValue;
      m_historicalMinCoverage = int.MaxValue;
      m_historicalMaxCoverage = 0;
      manualRating.Reset();
      m_attachedToService = false;
    }

    protected override IList<Cluster> OnProcess(IList<Cluster> toProcess)
    {
      // Runs once after construction or reset. It publishes the manual rating, the activity queue
      // and the cardinal rater as objects rather than as numbers.
      if (!m_attachedToService)
      {
        m_attachedToService = true;
        StatisticValuesProviderService.SetStatisticValue("ManualRating", manualRating);
        StatisticValuesProviderService.SetStatisticValue("ActivityRating", m_ActivityHistoryQueue);
        StatisticValuesProviderService.SetStatisticValue("CardinalRating", m_cardinalMovementRater);
        // The manual rating is only loaded when the current capture source exposes a rating file.
        var currentCaptureSource = CurrentCaputerSourceService.GetCurrentCaptureSource() as ICaptureSourceWithRatingFile;
        if (currentCaptureSource != null)
        {
          manualRating.Init(currentCaptureSource.RatingFileName);
          manualRating.ReadCSV();
        }
        m_activityRater.Init(CurrentImageInformationLocatorService);
      }
      // Null input is passed straight through, but only after the one-time setup above.
      if (toProcess == null)
        return toProcess;
      // Order matters: coverage must be enqueued before CalculateActivity publishes its average.
      // The cardinal and coverage ratings see every cluster, while activity sees only the filtered
      // ones.
      CalcCardinalPointsMovement(toProcess);
      CalculateCoverageRation(toProcess);
      return CalculateActivity(true, toProcess);
    }

    /// <summary>
    /// Rates activity on the given clusters and adds the rating to a running sum. It tracks the
    /// lowest and highest rating seen since the last reset and republishes both every frame.
    /// </summary>
    private void CalculateAcivity(ICollection<Cluster> toProcess)
    {
      m_activityRater.CalculateAcivityRating(toProcess);
      double newVal = m_activityRater.LastResult.Rating;
      m_activityHistoryValue += newVal;
      StatisticValuesProviderService.SetStatisticValue("MovementActivity@AverageClusterActivity", m_activityRater.LastResult.Rating);
      StatisticValuesProviderService.SetStatisticValue("MovementActivity@TotalMovementOfAllClusters", m_activityRater.LastResult.TotalMovementOfAllClusters);
      StatisticValuesProviderService.SetStatisticValue("MovementActivity@AverageMovementOfAllClusters", m_activityRater.LastResult.AverageMovementOfAllClusters);
      StatisticValuesProviderService.SetStatisticValue("MovementActivity@AverageMovementInClusterSize", m_activityRater.LastResult.AverageMovementOfAllClustersInClustersSize);
      if (m_historicalMinActivity > newVal)
        m_historicalMinActivity = newVal;
      if (m_historicalMaxActivity < newVal)
        m_historicalMaxActivity = newVal;
      StatisticValuesProviderService.SetStatisticValue("Movement@HistoricalClusterAcivityMin", m_historicalMinActivity);
      StatisticValuesProviderService.SetStatisticValue("Movement@HistoricalClusterAcivityMax", m_historicalMaxActivity);
    }

    /// <summary>
    /// Divides the summed cluster area by the pixel count, which comes from the
    /// ImageSizeRealRegions statistic when present and otherwise from width times height. The ratio
    /// is scaled by 9 and capped at 1. For example, 10000 covered pixels in a 640x480 image give
    /// 10000/307200 ≈ 0.033, and times 9 ≈ 0.29.
    /// </summary>
    private void CalculateCoverageRation(IEnumerable<Cluster> toProcess)
    {
      double clusterArea = 0;
      foreach (Cluster newCluster in toProcess)
      {
        clusterArea += newCluster.AreaCovered;
      }
      // The statistic value is unboxed as an int, so it must have been stored as one.
      int? realImageSize = StatisticValuesLocatorService["ImageSizeRealRegions"] != null ? (int?)StatisticValuesLocatorService["ImageSizeRealRegions"].Value : null;
      if (!realImageSize.HasValue)
      {
        Size imageSize = CurrentImageInformationLocatorService.GetImageSize();
        realImageSize = imageSize.Width*imageSize.Height;
      }
      double result = clusterArea/realImageSize.Value;
      result = Math.Min(1.0d, result*9);
      m_CoverageRatioHistoryQueue.enqueue(result);
      if (m_historicalMinCoverage > result)
        m_historicalMinCoverage = result;
      if (m_historicalMaxCoverage < result)
        m_historicalMaxCoverage = result;
      StatisticValuesProviderService.SetStatisticValue("Movement@HistoricalCoverageMin", m_historicalMinCoverage);
      StatisticValuesProviderService.SetStatisticValue("Movement@HistoricalCoverageMax", m_historicalMaxCoverage);
    }

    /// <summary>
    /// Publishes the total and kept cluster counts, then rates activity on the kept clusters when
    /// doFilteringFirst is true. It then publishes the smoothed activity and coverage averages. The
    /// filtered list is returned whatever the flag.
    /// </summary>
    private List<Cluster> CalculateActivity(bool doFilteringFirst, ICollection<Cluster> toProcess)
    {
      List<Cluster> filteredClusters = m_clusterFilter.FilterClusters(toProcess);
      StatisticValuesProviderService.SetStatisticValue("Movement@ClusterCountTotal", toProcess.Count);
      StatisticValuesProviderService.SetStatisticValue("Movement@ClusterCountGood", filteredClusters.Count);
      ICollection<Cluster> clustersToProcess = doFilteringFirst ? filteredClusters : toProcess;
      CalculateAcivity(clustersToProcess);
      m_ActivityHistoryQueue.enqueue(m_activityRater.LastResult.Rating);
      StatisticValuesProviderService.SetStatisticValue("Movement@ActivityRating", m_ActivityHistoryQueue.getAvgVal());
      StatisticValuesProviderService.SetStatisticValue("Movement@ClusterAreaCoverageRatio", m_CoverageRatioHistoryQueue.getAvgVal());
      return filteredClusters;
    }

    /// <summary>
    /// Classifies each cluster's direction and enqueues the share of clusters staying in place. It
    /// publishes the per-direction counts together with the smoothed rating.
    /// </summary>
    private void CalcCardinalPointsMovement(IEnumerable<Cluster> toProcess)
    {
      m_cardinalMovementRater.CalcCardinalPointsMovement(toProcess);
      m_CrdinalHistoryQueue.enqueue(m_cardinalMovementRater.LastResult.Rating);
      StatisticValuesProviderService.SetStatisticValue("MovementCardinal@1East", m_cardinalMovementRater.LastResult.countMovingEast);
      StatisticValuesProviderService.SetStatisticValue("MovementCardinal@1West", m_cardinalMovementRater.LastResult.countMovingWest);
      StatisticValuesProviderService.SetStatisticValue("MovementCardinal@1South", m_cardinalMovementRater.LastResult.CountMovingSouth);
      StatisticValuesProviderService.SetStatisticValue("MovementCardinal@1North", m_cardinalMovementRater.LastResult.countMovingNorth);
      StatisticValuesProviderService.SetStatisticValue("MovementCardinal@2AtPlace", m_cardinalMovementRater.LastResult.CountMovingAtPlace);
      StatisticValuesProviderService.SetStatisticValue("MovementCardinal@2Straight", m_cardinalMovementRater.LastResult.countMovingStraight);
      StatisticValuesProviderService.SetStatisticValue("MovementCardinal@Rating", m_CrdinalHistoryQueue.getAvgVal());
    }

    /// <summary>
    /// Keeps a cluster when its travel over the recent history stays below hull perimeter times
    /// depth times 1.4. This uses its own constant, not the configurable ScaleFactor property. For
    /// example, a perimeter of 40 and a depth of 5 give a limit of 280.
    /// </summary>
    private class ClusterFilter : AnalyzeMovementRatingBase
    {
      private const double ScaleFactor = 1.4;
      public List<Cluster> FilterClusters(IEnumerable<Cluster> toProcess)
      {
        var goodClusters = new List<Cluster>();
        foreach (Cluster newCluster in toProcess)
        {
          double avgMovmement = newCluster.GetPosChangeDistance(HistoryDeepness);
          int deepness = newCluster.GetDeepness(HistoryDeepness);
          if (avgMovmement < 1*newCluster.HulPerimeterSize*deepness*ScaleFactor)
            goodClusters.Add(newCluster);
        }
        return goodClusters;
      }
    }

    /// <summary>
    /// Holds at most a set number of recent values and returns their plain or weighted mean. NaN
    /// inputs are stored as 0.
    /// </summary>
    public class LimitedQueue
    {
      private Queue<double> m_data;
      private int m_size;
      public LimitedQueue()
      {
        ChangeSize(0);
      }

      public bool UseWeigthedAverage{ get; set;}

      /// <summary>
      /// Replaces the queue with an empty one, so old values are dropped. With size 0 each enqueued
      /// value is removed at once, and the average stays 0.
      /// </summary>
      public void ChangeSize(int newSize)
      {
        m_size = newSize;
        m_data = new Queue<double>(newSize);
      }

      public void Clear()
      {
        m_data.Clear();
      }

      public void enqueue(double val)
      {
        if (double.IsNaN(val))
          val = 0;
        m_data.Enqueue(val);
        // The queue grows by one per call, so removing a single item keeps the count at the size
        // limit.
        if (m_data.Count > m_size)
          m_data.Dequeue();
      }

      public double getAvgVal()
      {
        if (m_data.Count == 0)
          return 0;
        if (!UseWeigthedAverage)
          return m_data.Sum(x => x)/m_data.Count;
        // Weights fall linearly from the newest value. With four values the weights are 1, 0.75,
        // 0.5 and 0.25, summing to 2.5, so the oldest counts a quarter as much as the newest.
        double avg = 0;
        double[] arr = m_data.ToArray();
        double weightSum = 0;
        int limit = Math.Min(m_data.Count, m_size);
        for (int i = 0; i < limit; i++)
        {
          double weight = 1.0 - i*(1.0/limit);
          weightSum += weight;
          // The array runs from oldest to newest, so index Count - i - 1 picks the i-th newest
          // value.
          avg += weight*arr[m_data.Count - i - 1];
        }
        return avg/weightSum;
      }
    }
  }
}
