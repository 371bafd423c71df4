using System.Collections.Generic;
using System.Linq;
using VisualComponents.Create3D;

namespace ZALDETOR
{
  public class QuickHull
  {
    /// <summary>
    /// Convex hull of the points in the XY plane, as an ordered ring (counter-clockwise) without the closing point.
    /// </summary>
    public static Vector3[] ComputeHull(Vector3[] points)
    {
      // Points sharing X and Y collapse to the first one seen. Fewer than 3 remaining points are
      // returned as they are, without hull ordering.
      var distinct = points.GroupBy(p => new { p.X, p.Y }).Select(g => g.First()).ToList();
      if (distinct.Count < 3)
        return distinct.ToArray();

      // extreme points in X split the set into the part below and the part above their line
      var left = distinct.OrderBy(p => p.X).ThenBy(p => p.Y).First();
      var right = distinct.OrderBy(p => p.X).ThenBy(p => p.Y).Last();

      var hull = new List<Vector3>();
      hull.Add(left);
      AddHullPoints(hull, distinct.Where(p => Cross(left, right, p) < 0).ToList(), left, right);
      hull.Add(right);
      AddHullPoints(hull, distinct.Where(p => Cross(right, left, p) < 0).ToList(), right, left);
      return hull.ToArray();
    }

    // adds the hull points right of the line a->b, in order from a to b
    private static void AddHullPoints(List<Vector3> hull, List<Vector3> points, Vector3 a, Vector3 b)
    {
      if (points.Count == 0)
        return;

      // The most negative cross product is the point farthest right of a->b, and it is always a
      // hull vertex.
      var farthest = points.OrderBy(p => Cross(a, b, p)).First();
      AddHullPoints(hull, points.Where(p => Cross(a, farthest, p) < 0).ToList(), a, farthest);
      hull.Add(farthest);
      AddHullPoints(hull, points.Where(p => Cross(farthest, b, p) < 0).ToList(), farthest, b);
    }

    /// <summary>
    /// Twice the signed area of the triangle a, b, p: positive when p is left of a-&gt;b, zero when
    /// collinear, so collinear points never enter the hull. Example: a(0,0), b(1,0), p(0,1) gives
    /// 1.
    /// </summary>
    private static double Cross(Vector3 a, Vector3 b, Vector3 p)
    {
      return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
    }
  }
}
