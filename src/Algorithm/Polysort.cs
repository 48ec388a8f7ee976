/*
 * Sorts a Point array in place by X, then by Y for equal X. It uses a quicksort that partitions
 * around the middle element; Quicksort starts it over the whole array and qsort recurses on both
 * sides.
 */
using System.Drawing;
namespace teltetro.Algorithm
{
  class Polysort
  {
    private static void swap(Point[] arr, int s, int t)
    {
      Point tmp= arr[s];
      arr[s] = arr[t];
      arr[t] = tmp;
    }

    private static void qsort(Point[] arr, int a, int b) 
    {
      if (a < b) {
        int left = a, right = b;
        Point pivot = arr[(left + right) / 2];
        do {
          while (IsLess(arr[left], pivot)) left += 1;
          while (IsLess(pivot, arr[right])) right -= 1;
          // Equal-to-pivot elements are swapped too, so left and right keep moving and each pass
          // ends.
          if (left <= right) {
            swap(arr, left, right);
            left += 1;
            right -= 1;
          }
        } while (left <= right);
        qsort(arr, a, right);
        qsort(arr, left, b);
      }
    }
    public static bool IsLess (Point p1, Point p2)
    {
      return p1.X < p2.X || (p1.X == p2.X && p1.Y < p2.Y);
    }
    public static void Quicksort(Point[] arr) { qsort(arr, 0, arr.Length-1); }
  }
}
