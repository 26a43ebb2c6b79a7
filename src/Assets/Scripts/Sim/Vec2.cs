/*
 * Provides a double-precision 2D vector value type with arithmetic operators, dot and cross
 * products, distance, interpolation and rotation, plus scalar helpers for clamping and wrapping
 * angles. Vec2d is a struct, so assignment copies x and y.
 */
using System;

namespace Puentes.Sim {
  /// <summary>Vector 2D en doble precisión.</summary>
  [Serializable]
  public struct Vec2d {
    public double x, y;
    public Vec2d(double x, double y) { this.x = x; this.y = y; }
    public static Vec2d Zero => new Vec2d(0, 0);
    public static Vec2d operator +(Vec2d a, Vec2d b) { return new Vec2d(a.x + b.x, a.y + b.y); }
    public static Vec2d operator -(Vec2d a, Vec2d b) { return new Vec2d(a.x - b.x, a.y - b.y); }
    public static Vec2d operator -(Vec2d a) { return new Vec2d(-a.x, -a.y); }
    public static Vec2d operator *(Vec2d a, double s) { return new Vec2d(a.x * s, a.y * s); }
    public static Vec2d operator *(double s, Vec2d a) { return new Vec2d(a.x * s, a.y * s); }
    public static Vec2d operator /(Vec2d a, double s) { return new Vec2d(a.x / s, a.y / s); }
    public double Length { get { return System.Math.Sqrt(x * x + y * y); } }
    public double LengthSq { get { return x * x + y * y; } }
    /// <summary>
    /// Lengths at or below 1e-12 return (1, 0) rather than dividing by almost zero, so the result
    /// is a unit vector in every case.
    /// </summary>
    public Vec2d Normalized { get { double l = Length; return l > 1e-12 ? new Vec2d(x / l, y / l) : new Vec2d(1, 0); } }
    /// <summary>
    /// Rotates 90° counterclockwise: (1, 0) becomes (0, 1).
    /// </summary>
    public Vec2d Perp { get { return new Vec2d(-y, x); } }
    public static double Dot(Vec2d a, Vec2d b) { return a.x * b.x + a.y * b.y; }
    /// <summary>
    /// Z component of the 3D cross product; it is positive when b lies counterclockwise from a.
    /// </summary>
    public static double Cross(Vec2d a, Vec2d b) { return a.x * b.y - a.y * b.x; }
    public static double Distance(Vec2d a, Vec2d b) { return (a - b).Length; }
    public static Vec2d Lerp(Vec2d a, Vec2d b, double t) { return new Vec2d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
    /// <summary>
    /// Counterclockwise rotation by ang radians.
    /// </summary>
    public Vec2d Rotate(double ang) {
      double c = System.Math.Cos(ang), s = System.Math.Sin(ang);
      return new Vec2d(c * x - s * y, s * x + c * y);
    }
    public override string ToString() { return "(" + x.ToString("0.###") + ", " + y.ToString("0.###") + ")"; }
  }

  public static class MathD {
    public static double Clamp(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }
    /// <summary>
    /// Adds or subtracts 2π until the angle lies in [-π, π]; for example, 4 becomes about -2.283,
    /// while exactly π and -π stay unchanged.
    /// </summary>
    public static double WrapAngle(double a) {
      while (a > System.Math.PI) a -= 2 * System.Math.PI;
      while (a < -System.Math.PI) a += 2 * System.Math.PI;
      return a;
    }
  }
}
