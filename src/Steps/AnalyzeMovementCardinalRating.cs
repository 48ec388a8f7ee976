/*
 * Sorts clusters by the direction of their recent movement and rates how many stay in place. Each
 * cluster is tested against four quarter-turn angle sectors centred on east, north, west and
 * south, by walking the clusters it enumerates up to a depth limit. The first matching sector
 * counts it, and a cluster matching none counts as staying in place.
 */
using System.Collections.Generic;

namespace teltetro.Steps
{
  internal class AnalyzeMovementCardinalRating : AnalyzeMovementRatingBase
  {
    public CardinalMovementResult LastResult{ get; set;}
    public void CalcCardinalPointsMovement(IEnumerable<Cluster> toProcess)
    {
      // A fresh result is made per call, so counts never carry over between frames.
      CardinalMovementResult result = new CardinalMovementResult();
      foreach (Cluster newCluster in toProcess)
      {
        if (IsMovingRight(newCluster))
          result.countMovingEast++;
        else if (IsMovingLeft(newCluster))
          result.countMovingWest++;
        else if (IsMovingTop(newCluster))
          result.countMovingNorth++;
        else if (IsMovingBottom(newCluster))
          result.CountMovingSouth++;
        else
          result.CountMovingAtPlace++;
        // A cluster counts as straight when any sector test passes, which is exactly when it was
        // not counted at place. This count therefore ends equal to the sum of the four direction
        // counts.
        bool isMovingStraight = false;
        isMovingStraight |= IsMovingRight(newCluster);
        isMovingStraight |= IsMovingTop(newCluster);
        isMovingStraight |= IsMovingLeft(newCluster);
        isMovingStraight |= IsMovingBottom(newCluster);
        if (isMovingStraight)
          result.countMovingStraight++;
        // Recomputed after every cluster, so the last value is the in-place share of all clusters;
        // one of three clusters at place gives 1/3. The denominator includes the count just
        // incremented, so it is never zero here.
        result.Rating = (double) result.CountMovingAtPlace/
                        (result.countMovingNorth + result.countMovingEast + result.CountMovingSouth +
                         result.countMovingWest + result.CountMovingAtPlace);
      }

      LastResult = result;
    }

    /// <summary>
    /// A step moves right when its angle is below π/4 or above 7π/4, and any other step ends the
    /// test with false. Steps without a previous cluster are skipped, at most HistoryDeepness + 1
    /// steps are checked, and at least one must be checked for a true result.
    /// </summary>
    private bool IsMovingRight(IEnumerable<Cluster> history)
    {
      int deepness = 0;
      foreach (Cluster newCluster in history)
      {
        if (newCluster.PreviousCluster == null)
          continue;
        if (newCluster.AngleToPreviousCluster >= 1*System.Math.PI/4 && newCluster.AngleToPreviousCluster <= 7*System.Math.PI/4)
          return false;
        deepness++;
        if (deepness > HistoryDeepness)
          break;
      }
      return deepness > 0;
    }

    private bool IsMovingTop(IEnumerable<Cluster> history)
    {
      int deepness = 0;
      foreach (Cluster newCluster in history)
      {
        if (newCluster.PreviousCluster == null)
          continue;
        // Bounds are exclusive here. An angle of exactly 3π/4 therefore passes neither this test
        // nor the left test, and the cluster counts as at place.
        if (!(newCluster.AngleToPreviousCluster > 1*System.Math.PI/4) || !(newCluster.AngleToPreviousCluster < 3*System.Math.PI/4))
          return false;
        deepness++;
        if (deepness > HistoryDeepness)
          break;
      }
      return deepness > 0;
    }

    private bool IsMovingLeft(IEnumerable<Cluster> history)
    {
      int deepness = 0;
      foreach (Cluster newCluster in history)
      {
        if (newCluster.PreviousCluster == null)
          continue;
        if (!(newCluster.AngleToPreviousCluster > 3*System.Math.PI/4) || !(newCluster.AngleToPreviousCluster < 5*System.Math.PI/4))
          return false;
        deepness++;
        if (deepness > HistoryDeepness)
          break;
      }
      return deepness > 0;
    }

    private bool IsMovingBottom(IEnumerable<Cluster> history)
    {
      int deepness = 0;
      foreach (Cluster newCluster in history)
      {
        if (newCluster.PreviousCluster == null)
          continue;
        if (!(newCluster.AngleToPreviousCluster > 5*System.Math.PI/4) || !(newCluster.AngleToPreviousCluster < 7*System.Math.PI/4))
          return false;
        deepness++;
        if (deepness > HistoryDeepness)
          break;
      }
      return deepness > 0;
    }
  }
}
