// Stand-in for the Visual Components API (VisualComponents.Create3D), which cannot be had here:
// vectors, matrices and bound boxes that really compute.
// Matrices are stored in row-vector convention (a point transforms as p * M, translation in the
// last row); A * B composes like the project's code reads it: B is applied first, then A.
using System;

namespace VisualComponents.Create3D
{
  public struct Vector3
  {
    public double X;
    public double Y;
    public double Z;
    public double W;

    public Vector3(double x, double y, double z) : this(x, y, z, 0.0) { }

    public Vector3(double x, double y, double z, double w)
    {
      X = x; Y = y; Z = z; W = w;
    }

    public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

    public void Normalize()
    {
      double length = Length;
      if (length > 0.0)
      {
        X /= length; Y /= length; Z /= length;
      }
    }

    public static Vector3 Multiply(Vector3 point, Matrix matrix)
    {
      double[] m = matrix.m;
      return new Vector3(
        point.X * m[0] + point.Y * m[4] + point.Z * m[8] + m[12],
        point.X * m[1] + point.Y * m[5] + point.Z * m[9] + m[13],
        point.X * m[2] + point.Y * m[6] + point.Z * m[10] + m[14],
        point.W);
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W); }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W); }
    public static Vector3 operator *(Vector3 v, double s) { return new Vector3(v.X * s, v.Y * s, v.Z * s, v.W); }
    public static Vector3 operator *(double s, Vector3 v) { return v * s; }
    public static Vector3 operator /(Vector3 v, double s) { return new Vector3(v.X / s, v.Y / s, v.Z / s, v.W); }

    public override string ToString()
    {
      return X.ToString() + " " + Y.ToString() + " " + Z.ToString();
    }
  }

  public class Matrix
  {
    internal readonly double[] m;

    public Matrix()
    {
      m = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    }

    public Matrix(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13,
                  double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33)
    {
      m = new double[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
    }

    public static Matrix Identity { get { return new Matrix(); } }

    public static Matrix Multiply(Matrix a, Matrix b)
    {
      // b first, then a: in row-vector form the product b * a
      Matrix r = new Matrix();
      for (int i = 0; i < 4; i++)
        for (int j = 0; j < 4; j++)
        {
          double sum = 0.0;
          for (int k = 0; k < 4; k++)
            sum += b.m[i * 4 + k] * a.m[k * 4 + j];
          r.m[i * 4 + j] = sum;
        }
      return r;
    }

    public static Matrix operator *(Matrix a, Matrix b) { return Multiply(a, b); }

    /// <summary>Inverse of a rigid transformation.</summary>
    public Matrix Inverse()
    {
      Matrix r = new Matrix();
      for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++)
          r.m[i * 4 + j] = m[j * 4 + i];
      for (int j = 0; j < 3; j++)
        r.m[12 + j] = -(m[12] * r.m[j] + m[13] * r.m[4 + j] + m[14] * r.m[8 + j]);
      return r;
    }

    public Vector3 GetP() { return new Vector3(m[12], m[13], m[14]); }

    public void SetP(Vector3 p) { m[12] = p.X; m[13] = p.Y; m[14] = p.Z; }

    /// <summary>Angles in degrees about X (W), Y (P) and Z (R), the rotation being Rz * Ry * Rx.</summary>
    public Vector3 GetWPR()
    {
      double p = Math.Asin(Math.Max(-1.0, Math.Min(1.0, -m[2])));
      double w = Math.Atan2(m[6], m[10]);
      double r = Math.Atan2(m[1], m[0]);
      return new Vector3(w, p, r) * (180.0 / Math.PI);
    }

    /// <summary>Sets the rotation about the axis (X, Y, Z) by the angle W in degrees; the translation stays.</summary>
    public void SetAxisAngle(Vector3 axisAngle)
    {
      Vector3 k = axisAngle;
      k.Normalize();
      double a = axisAngle.W * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a), t = 1.0 - c;
      double[,] r = {
        { c + t * k.X * k.X, t * k.X * k.Y - s * k.Z, t * k.X * k.Z + s * k.Y },
        { t * k.Y * k.X + s * k.Z, c + t * k.Y * k.Y, t * k.Y * k.Z - s * k.X },
        { t * k.Z * k.X - s * k.Y, t * k.Z * k.Y + s * k.X, c + t * k.Z * k.Z } };
      for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++)
          m[j * 4 + i] = r[i, j];
    }
  }

  public interface IBoundBox
  {
    Vector3 Center { get; }
    Vector3 HalfDiagonal { get; }
    Vector3[] GetCornerPoints();
    IBoundBox Transform(Matrix matrix);
  }

  public class BoundBox : IBoundBox
  {
    public Vector3 Min;
    public Vector3 Max;

    public BoundBox(Vector3 min, Vector3 max)
    {
      Min = min;
      Max = max;
    }

    public Vector3 Center { get { return (Min + Max) / 2.0; } }

    public Vector3 HalfDiagonal { get { return (Max - Min) / 2.0; } }

    public Vector3[] GetCornerPoints()
    {
      Vector3[] points = new Vector3[8];
      for (int i = 0; i < 8; i++)
        points[i] = new Vector3((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
      return points;
    }

    /// <summary>The axis-aligned box around the transformed corners.</summary>
    public IBoundBox Transform(Matrix matrix)
    {
      Vector3[] points = GetCornerPoints();
      Vector3 min = Vector3.Multiply(points[0], matrix), max = min;
      foreach (Vector3 point in points)
      {
        Vector3 p = Vector3.Multiply(point, matrix);
        min = new Vector3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
        max = new Vector3(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
      }
      return new BoundBox(min, max);
    }
  }
}
