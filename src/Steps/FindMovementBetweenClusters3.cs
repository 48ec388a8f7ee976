/*
 * Links each frame's point clusters to clusters of the same or earlier frames. Convert runs once
 * per frame. It summarises each point list as a Cluster holding mean position, bounding-box area,
 * mean colour and frame number, and adds clusters left unmatched earlier. It scores them all
 * against a fixed root cluster and six fixed reference clusters, then pairs clusters whose root
 * scores are close. m_oldCluster, m_time and the min/max fields carry state between calls, and
 * MatchFunction updates those min/max fields while scoring.
 */
using Sebarf.Services.Interfaces;

using System;
using System.Collections.Generic;
using System.Linq;
using teltetro.Services;

namespace teltetro.Steps
{

  public class FindMovementBetweenClusters3 : ProcessStepConverterWithMeasurement<IList<IList<ColoredPoint>>, IList<Steps.Cluster>>
  {

    private readonly Steps.Cluster m_rootCluster;
    private readonly List<Steps.Cluster> m_referenceClusters = new List<Steps.Cluster>();
    /// <summary>
    /// Running ranges used by MatchFunction to scale each term. They start at 0 and every term is
    /// non-negative, so the minimums stay 0 and each term is in effect divided by the largest value
    /// seen so far. Nothing resets them.
    /// </summary>
    private double m_maxColor;
    private double m_maxDistance;
    private double m_maxSize;
    private double m_maxTime;
    private double m_minColor;
    private double m_minDistance;
    private double m_minSize;
    private double m_minTime;
    private System.Collections.Generic.SortedList<double, Cluster> m_distanceToRootCluster = new System.Collections.Generic.SortedList<double, Cluster>();
    /// <summary>
    /// Clusters that found no partner in the last call. Convert re-adds them on the next call.
    /// </summary>
    private readonly List<Steps.Cluster> m_oldCluster = new List<Steps.Cluster>();
    /// <summary>
    /// Frame counter, advanced once per Convert call and stamped on each new Cluster. OnReset
    /// leaves it unchanged.
    /// </summary>
    private int m_time;

    public FindMovementBetweenClusters3()
    {

      PossibleMatchingPointsDifferentsPercent = 10;
      WeightOfDistance = 50;
      WeightOfTime = 500;
      WeightOfColour = 50;
      WeightConvexHullSize = 500;
      MaxFramesBetweenTwoCluster = 5;
      // The root and reference clusters never change. Clusters are not compared with each other
      // directly, only through their scores against these.
      m_rootCluster = new Steps.Cluster()
      {
        ColorX = 500,
        ColorY = 500,
        ColorZ = 500,
        HulPerimeterSize = 200,
        Time = 0,
        AverageYValue = 250,
        AverageXValue = 250
      };
      //Init RefClusers

      m_referenceClusters.Add(new Steps.Cluster()
      {
        ColorX = 500,
        ColorY = 500,
        ColorZ = 500,
        HulPerimeterSize = 400,
        Time = 0,
        AverageYValue = 50,
        AverageXValue = 50
      });
      m_referenceClusters.Add(new Steps.Cluster()
      {
        ColorX = 500,
        ColorY = 500,
        ColorZ = 500,
        HulPerimeterSize = 400,
        Time = 0,
        AverageYValue = 250,
        AverageXValue = 50
      });
      m_referenceClusters.Add(new Steps.Cluster()
      {
        ColorX = 500,
        ColorY = 500,
        ColorZ = 500,
        HulPerimeterSize = 400,
        Time = 0,
        AverageYValue = 50,
        AverageXValue = 250
      });
      m_referenceClusters.Add(new Steps.Cluster()
      {
        ColorX = 1000,
        ColorY = 1000,
        ColorZ = 1000,
        HulPerimeterSize = 400,
        Time = 0,
        AverageYValue = 50,
        AverageXValue = 50
      });
      m_referenceClusters.Add(new Steps.Cluster()
      {
        ColorX = 1000,
        ColorY = 1000,
        ColorZ = 1000,
        HulPerimeterSize = 400,
        Time = 0,
        AverageYValue = 250,
        AverageXValue = 50
      });
      m_referenceClusters.Add(new Steps.Cluster()
      {
        ColorX = 1000,
        ColorY = 1000,
        ColorZ = 1000,
        HulPerimeterSize = 400,
        Time = 0,
        AverageYValue = 50,
        AverageXValue = 250
      });



    }

    #region Configurable Fields
    [ConfigurableNumericValue(Name = "WeightOfDistance", RangeFrom = 1, RangeTo = 1000)]
    public int WeightOfDistance { get; set; }

    [ConfigurableNumericValue(Name = "WeightOfTime", RangeFrom = 1, RangeTo = 1000)]
    public int WeightOfTime { get; set; }

    [ConfigurableNumericValue(Name = "WeightOfColour", RangeFrom = 1, RangeTo = 1000)]
    public int WeightOfColour { get; set; }

    [ConfigurableNumericValue(Name = "WeightConvexHullSize", RangeFrom = 1, RangeTo = 1000)]
    public int WeightConvexHullSize { get; set; }

    [ConfigurableNumericValue(Name = "PossibleMatchingPointsDifferentsPercent", RangeFrom = 1, RangeTo = 100)]
    public int PossibleMatchingPointsDifferentsPercent { get; set; }

    [ConfigurableNumericValue(Name = "MaxFramesBetweenTwoCluster", RangeFrom = 1, RangeTo = 10)]
    public int MaxFramesBetweenTwoCluster { get; set; }

    #endregion
    #region Required Services
    [ServiceRequest]
    public IResetHandlerService ResetHandlerService
    {
      // Each assignment subscribes OnReset once more.
      set
      {
        value.Reset += OnReset;
      }
    }
    #endregion
    protected override IList<Steps.Cluster> Convert(IList<IList<ColoredPoint>> toProcess)
    {
      var cluster = new List<Steps.Cluster>();

      m_time++;
      // Clusters left unmatched by the last call go in first and keep their old Time, so their
      // time penalty grows, until they are more than MaxFramesBetweenTwoCluster ticks old.
      cluster.AddRange(m_oldCluster.Where(old => Math.Abs(old.Time - m_time) <= MaxFramesBetweenTwoCluster));
      m_oldCluster.Clear();
      if (toProcess != null)
        foreach (var c in toProcess)
        {
          var xSum = 0d;
          var ySum = 0d;

          #region Find min/max x and min/max y

          double maxX = 0;
          double minX = double.MaxValue;

          double maxY = 0;
          double minY = double.MaxValue;

          double sumColorX = 0;
          double sumColorY = 0;
          double sumColorZ = 0;

          // An empty point list makes clusterCount 0, so the averages below come out NaN from 0/0.
          var clusterCount = c.Count;
          foreach (var p in c)
          {
            var x = p.P.X;
            var y = p.P.Y;

            sumColorX += p.Color.X;
            sumColorY += p.Color.Y;
            sumColorZ += p.Color.Z;

            xSum += x;
            ySum += y;

            if (maxX < x)
              maxX = x;
            if (minX > x)
              minX = x;
            if (maxY < y)
              maxY = y;
            if (minY > y)
              minY = y;
          }

          // Stores the bounding-box area. For example, points spanning x 10..30 and y 5..15 give
          // 20*10 = 200.
          var clusterSize = Math.Abs(maxX - minX) * Math.Abs(maxY - minY);
          #endregion

          var cl = new Steps.Cluster()
          {

            Points = c,
            AverageXValue = xSum / clusterCount,
            AverageYValue = ySum / clusterCount,
            Time = m_time,
            HulPerimeterSize = clusterSize,
            ColorX = sumColorX / clusterCount,
            ColorY = sumColorY / clusterCount,
            ColorZ = sumColorZ / clusterCount,

          };
          if (Math.Abs(cl.Time - m_time) > MaxFramesBetweenTwoCluster)
            continue;
          cluster.Add(cl);

        }

      IList<Steps.Cluster> ret = new List<Steps.Cluster>();

      // With no current or carried clusters the result is empty, and m_oldCluster has already been
      // cleared.
      if (cluster.Count == 0)
        return ret;



      // Scores are computed as the list is built, and each MatchFunction call can widen the
      // ranges, so clusters scored earlier are scaled by smaller maxima. The ascending sort puts
      // the lowest root score first.
      var list = (cluster.Select(p =>
          new
          {
            DistanceToRootCluster = MatchFunction(p, m_rootCluster),
            Cluster = p,
            OtherClusters = m_referenceClusters.Select(c =>
                    new
                    {
                      Cluster = c,
                      Distance = MatchFunction(c, p)
                    }).ToArray()
          }).OrderBy(x => x.DistanceToRootCluster)).ToList();
      while (list.Count > 0)
      {


        // The head is not added to ret itself. It becomes the PreviousCluster of the entry chosen
        // for it, and both then leave list.
        var first = list.First();
        list.RemoveAt(0);
        // Takes the following entries while their score lies within percent of first's. With 10
        // percent and a score of -20, that is up to -18.
        var restList = list.TakeWhile(c => c.DistanceToRootCluster - first.DistanceToRootCluster <= Math.Abs(first.DistanceToRootCluster) * PossibleMatchingPointsDifferentsPercent / 100.0).ToArray();
        if (restList.Length == 1)
        {
          restList[0].Cluster.PreviousCluster = first.Cluster;
          ret.Add(restList[0].Cluster);
          list.RemoveAt(list.IndexOf(restList[0]));
          continue;
        }
        // No entry is close enough, so the head waits in m_oldCluster for the next call.
        if (restList.Length == 0)
        {
          m_oldCluster.Add(first.Cluster);
          continue;
        }
        // With several close entries, their six reference scores are compared as ratios to the
        // head's, and the smallest ratio sum wins.
        var nearest = restList.Select(p => new
        {
          Original = p,
          Cluster = p.Cluster,
          Index = -1,
          ViolationPoints = CalcDifferent(p.OtherClusters.Select(y => y.Distance).ToArray(), first.OtherClusters.Select(y => y.Distance).ToArray())
        }).OrderBy(c => c.ViolationPoints).FirstOrDefault();

        if (nearest != null)
        {
          nearest.Cluster.PreviousCluster = first.Cluster;
          ret.Add(nearest.Cluster);
          list.RemoveAt(list.IndexOf(nearest.Original));
          continue;
        }
        m_oldCluster.Add(first.Cluster);

      }
      return ret;
    }

    /// <summary>
    /// Sums first[i]/last[i] over first's length. For example, candidate scores -10 and -30 against
    /// the head's -20 and -20 give 0.5 + 1.5 = 2.
    /// </summary>
    private double CalcDifferent(double[] first, double[] last)
    {
      var ret = 0.0;
      for (var i = 0; i < first.Length; i++)
        ret += (first[i] / last[i]);
      return ret;
    }


    /// <summary>
    /// Drops only the carried-over clusters.
    /// </summary>
    private void OnReset(object sender, EventArgs args)
    {
      m_oldCluster.Clear();
    }






    /// <summary>
    /// Scores how alike two clusters are by subtracting four weighted penalties: position, frame
    /// gap, colour and bounding-box area. Each penalty is scaled by its running range, so higher
    /// scores mean more alike.
    /// </summary>
    private double MatchFunction(Steps.Cluster first, Steps.Cluster last)
    {
      var retWeight = 0.0;

      #region Calc Distance
      // The root is taken and then squared again, so this is the squared distance. Offsets 3 and 4
      // give 25, not 5.
      var distance = Math.Pow(Math.Pow(Math.Pow((first.AverageXValue - last.AverageXValue), 2) +
        Math.Pow((first.AverageYValue - last.AverageYValue), 2), 0.5), 2);
      m_minDistance = Math.Min(m_minDistance, distance);
      m_maxDistance = Math.Max(m_maxDistance, distance);
      retWeight -= (distance / ReturnOneIfNull(m_maxDistance - m_minDistance)) * WeightOfDistance;
      #endregion


      #region Calc Time

      var time = Math.Abs(first.Time - last.Time);
      m_minTime = Math.Min(m_minTime, time);
      m_maxTime = Math.Max(m_maxTime, time);
      // A one-frame gap costs nothing and a zero gap adds a bonus. For example, a gap of 3 with
      // range 3 and weight 500 subtracts 2/3*500 ≈ 333.
      retWeight -= ((time - 1) / ReturnOneIfNull(m_maxTime - m_minTime)) * WeightOfTime;

      #endregion

      #region Calc Colour
      var colorDif = Math.Pow(Math.Pow(first.ColorY - last.ColorY, 2) +
                Math.Pow(first.ColorX - last.ColorX, 2) +
                Math.Pow(first.ColorZ - last.ColorZ, 2), 0.5);
      m_minColor = Math.Min(m_minColor, colorDif);
      m_maxColor = Math.Max(m_maxColor, colorDif);
      retWeight -= (colorDif / ReturnOneIfNull(m_maxColor - m_minColor)) * WeightOfColour;

      #endregion

      var clusterSizeDif = Math.Abs(first.HulPerimeterSize - last.HulPerimeterSize);
      m_minSize = Math.Min(m_minSize, clusterSizeDif);
      m_maxSize = Math.Max(m_maxSize, clusterSizeDif);
      retWeight -= (clusterSizeDif / ReturnOneIfNull(m_maxSize - m_minSize)) * WeightConvexHullSize;


      return retWeight;
    }

    /// <summary>
    /// Keeps MatchFunction's divisions defined. A range of 0, as when only equal values have been
    /// seen, becomes 1.
    /// </summary>
    private double ReturnOneIfNull(double d)
    {
      if (d == 0)
        return 1;
      return d;
    }
  }
}
