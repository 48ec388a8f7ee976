/*
 * Circular doubly linked list of Points for the hull code. Each node starts as a one-element ring.
 * Prepend and Append splice a node in before or after another and return it. Size, PrintFwd and
 * CopyInto walk forward once around the ring, back to the starting node.
 */
using System.Drawing;
using System;
namespace teltetro.Algorithm
{
  class CDLL
  {
    CDLL next, prev;
    public Point val;

    public CDLL(Point val) {
      this.val = val;
      next = prev = this;
    }

    public CDLL Prev { get { return prev; }  }
    public CDLL Next { get { return next; } }

    public void Delete()
    {
      next.prev = prev;
      prev.next = next;
      next = prev = null; // discourage buggy use
    }

    public CDLL Prepend(CDLL elt)
    {
      elt.next = this;
      elt.prev = prev;
      prev.next = elt;
      prev = elt;
      return elt;
    }

    public CDLL Append(CDLL elt)
    {
      elt.prev = this;
      elt.next = next;
      next.prev = elt;
      next = elt;
      return elt;
    }

    public int Size()
    {
      int size = 0;
      CDLL p = this;
      do {
        size++;
        p = p.next;
      } while (p != this);
      return size;
    }

    public void PrintFwd()
    {
      CDLL p = this;
      do {
        Console.WriteLine(p.val);
        p = p.next;
      } while (p != this);
      Console.WriteLine();
    }

    /// <summary>
    /// Writes the ring into vals from index i in forward order, so vals needs room for Size()
    /// entries from i.
    /// </summary>
    public void CopyInto(Point[] vals, int i)
    {
      CDLL p = this;
      do {
        vals[i++] = p.val;
        p = p.next;
      } while (p != this);
    }
  }
}
