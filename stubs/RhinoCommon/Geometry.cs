// Stand-in for Rhino's SDK (RhinoCommon): curve length, brep area and volume, and Extrusion.ToBrep(),
// which Rhino has and Rhino3dm lacks. Lengths, areas and volumes are integrated numerically with a
// Gauss-Legendre rule span by span, on the curve or on each face's whole surface. Trims are not
// applied: a trimmed face counts with the area (and volume share) of its untrimmed surface.
using System;

namespace Rhino.Geometry
{
  public static class GeometryExtensions
  {
    /// <summary>The integral of the first derivative's length over each span of the curve.</summary>
    public static double GetLength(this Curve curve)
    {
      double length = 0.0;
      for (int span = 0; span < curve.SpanCount; span++)
      {
        var domain = curve.SpanDomain(span);
        length += Quadrature.Integrate(domain.T0, domain.T1, t => curve.DerivativeAt(t, 1)[1].Length);
      }
      return length;
    }

    /// <summary>Rhino3dm's brep form of the extrusion, with kinky faces left whole.</summary>
    public static Brep ToBrep(this Extrusion extrusion)
    {
      return extrusion.ToBrep(false);
    }
  }

  public sealed class AreaMassProperties
  {
    public double Area { get; private set; }

    /// <summary>The sum over the faces of |Su x Sv| integrated over each surface.</summary>
    public static AreaMassProperties Compute(Brep brep)
    {
      return new AreaMassProperties { Area = Quadrature.OverFaces(brep, (point, normal) => normal.Length) };
    }
  }

  public sealed class VolumeMassProperties
  {
    public double Volume { get; private set; }

    /// <summary>
    /// Divergence theorem: the volume is a third of the flux of the position vector through the
    /// faces, each face's normal turned by its orientation, so an outward-facing solid is positive.
    /// </summary>
    public static VolumeMassProperties Compute(Brep brep)
    {
      return new VolumeMassProperties { Volume = Quadrature.OverFaces(brep, (point, normal) => new Vector3d(point) * normal / 3.0) };
    }
  }

  internal static class Quadrature
  {
    // Five-point Gauss-Legendre rule on [-1, 1], exact for polynomials up to degree 9.
    private static readonly double[] Nodes = { -0.9061798459386640, -0.5384693101056831, 0.0, 0.5384693101056831, 0.9061798459386640 };
    private static readonly double[] Weights = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };

    internal static double Integrate(double from, double to, Func<double, double> f)
    {
      double half = (to - from) / 2.0, middle = (from + to) / 2.0, sum = 0.0;
      for (int i = 0; i < Nodes.Length; i++)
        sum += Weights[i] * f(middle + half * Nodes[i]);
      return sum * half;
    }

    /// <summary>
    /// Integrates integrand(point, Su x Sv) over every face's surface, span by span in u and v; the
    /// normal is reversed where the face's orientation is.
    /// </summary>
    internal static double OverFaces(Brep brep, Func<Point3d, Vector3d, double> integrand)
    {
      double total = 0.0;
      foreach (var face in brep.Faces)
      {
        double sign = face.OrientationIsReversed ? -1.0 : 1.0;
        double[] us = face.GetSpanVector(0), vs = face.GetSpanVector(1);
        for (int i = 0; i + 1 < us.Length; i++)
          for (int j = 0; j + 1 < vs.Length; j++)
            total += Integrate(us[i], us[i + 1], u => Integrate(vs[j], vs[j + 1], v =>
            {
              face.Evaluate(u, v, 1, out Point3d point, out Vector3d[] derivatives);
              return integrand(point, sign * Vector3d.CrossProduct(derivatives[0], derivatives[1]));
            }));
      }
      return total;
    }
  }
}
