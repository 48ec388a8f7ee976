/*
 * Computes a convex hull. The points are sorted by X then Y, then split by the line from the first
 * to the last sorted point into two rings, one per side. eliminate prunes bad turns from each
 * ring, and the rings are joined into one array.
 */
using System;
using System.Drawing;
namespace teltetro.Algorithm
{
  public class Convexhull
  {
    public static Point[] convexhull (Point[] pts)
    {
      int pts_size = pts.Length;
      if (pts_size <= 1)
        return pts;
      Polysort.Quicksort (pts);

      Point ptMin = pts [0];
      Point ptMax = pts [pts_size -1];

      CDLL upHull = new CDLL (ptMin), loHull = new CDLL (ptMin);

      for (int i = 0; i < pts_size; i++) {

                    double A = (Area2(ptMin, ptMax, pts [i]));
        // Points on the line itself, ptMin and ptMax included, join neither ring.
        if (A > 0)
          loHull = loHull.Append (new CDLL (pts [i]));
        else if (A < 0)
          upHull = upHull.Prepend (new CDLL (pts [i]));

      }
      upHull = upHull.Prepend (new CDLL (ptMax));
      // Append returns the new ptMax node, so .Next moves loHull on to ptMin. That ring then
      // starts at ptMin, while upHull starts at ptMax.
      loHull = loHull.Append (new CDLL (ptMax)).Next;
      eliminate (upHull);
      eliminate (loHull);
      // An endpoint still present in both rings is removed from one of them, so it is output once.
      if( upHull.Prev.val.Equals(loHull.val))
        upHull.Prev.Delete();
      if( loHull.Prev.val.Equals(upHull.val))
        loHull.Prev.Delete();
      Point[] ret = new Point[upHull.Size () + loHull.Size ()];
      upHull.CopyInto (ret, 0);
      loHull.CopyInto (ret, upHull.Size ());
      return ret;
    }
    private static void eliminate (CDLL start)
    {
      CDLL p = start, upHullEnd = start.Prev;
      bool isFirst = false;
      while (p.Next != start || !isFirst) {
        if (p.Next == upHullEnd)
          isFirst = true;
        double area = (Area2(p.val, p.Next.val, p.Next.Next.val));
        // Only strictly negative turns are kept. On a zero or positive turn the middle node is
        // removed and p steps back to recheck the previous triple.
        if (area < 0) 
          p = p.Next;
        else {
          p.Next.Delete ();
          p = p.Prev;
        }
      }
    }
    public static double Area2(Point p0, Point p1, Point p2)
    {
      // Twice the signed triangle area. For example, (0,0), (4,0), (0,3) gives 4*3 = 12, and
      // collinear points give 0.
      return p0.X * (p1.Y - p2.Y) + p1.X * (p2.Y - p0.Y) + p2.X * (p0.Y - p1.Y);
    }




  }
}
