using System.Collections.Generic;

namespace Puentes.Sim {
  [System.Serializable]
  public class Box {
    public double x0, y0, x1, y1;
    public Box() { }
    public Box(double x0, double y0, double x1, double y1) { this.x0 = x0; this.y0 = y0; this.x1 = x1; this.y1 = y1; }

    /// <summary>
    /// Strict comparisons, so a point lying exactly on an edge is not inside and is left alone.
    /// </summary>
    public bool Contains(Vec2d p) { return p.x > x0 && p.x < x1 && p.y > y0 && p.y < y1; }
  }

  /// <summary>
  /// Superficies estáticas: cajas contra las que chocan los nodos con rozamiento, nivel del agua y sismo
  /// que desplaza los nodos de anclaje.
  /// </summary>
  public class Terrain {
    public readonly List<Box> Boxes = new List<Box>();
    public double WaterLevel = -1000;       // nivel del agua; muy bajo = sin agua
    public double QuakeAmplitude;           // m; 0 sin sismo
    public double QuakeFrequency = 2.0;     // Hz
    public double QuakeStart = 4.0;         // s (la amplitud crece durante 2 s)

    public Vec2d QuakeOffset(double t) {
      if (QuakeAmplitude <= 0 || t < QuakeStart) return Vec2d.Zero;
      double age = t - QuakeStart;
      // The envelope ramps linearly to full over 2 s, then wobbles between 0.5 and 1.0; at age 1 s
      // it is 0.5 * (0.75 + 0.25 * sin 0.9) ≈ 0.47.
      double env = System.Math.Min(1.0, age / 2.0) * (0.75 + 0.25 * System.Math.Sin(age * 0.9));
      // Vertical shaking uses 0.35 of the amplitude at 1.37 times the frequency.
      return new Vec2d(QuakeAmplitude * env * System.Math.Sin(2 * System.Math.PI * QuakeFrequency * age),
                       QuakeAmplitude * 0.35 * env * System.Math.Sin(2 * System.Math.PI * QuakeFrequency * 1.37 * age));
    }

    public void CollidePoint(ref Vec2d p, ref Vec2d v, double friction) {
      for (int i = 0; i < Boxes.Count; i++) {
        var b = Boxes[i];
        if (!b.Contains(p)) continue;
        double dl = p.x - b.x0, dr = b.x1 - p.x, db = p.y - b.y0, dt = b.y1 - p.y;
        double m = System.Math.Min(System.Math.Min(dl, dr), System.Math.Min(db, dt));
        Vec2d nrm;
        // Pushes the point out through the nearest face; on ties the top face wins, then left,
        // right, bottom.
        if (m == dt) { p.y = b.y1; nrm = new Vec2d(0, 1); }
        else if (m == dl) { p.x = b.x0; nrm = new Vec2d(-1, 0); }
        else if (m == dr) { p.x = b.x1; nrm = new Vec2d(1, 0); }
        else { p.y = b.y0; nrm = new Vec2d(0, -1); }
        double vn = Vec2d.Dot(v, nrm);
        // Moving away from the face keeps the velocity unchanged.
        if (vn >= 0) continue;
        Vec2d t = v - nrm * vn;
        // The normal component is dropped, and the tangential speed loses friction times the
        // impact speed plus 0.002; below that it sticks.
        double tn = t.Length, lim = friction * -vn + 0.002;
        v = tn <= lim ? Vec2d.Zero : t * ((tn - lim) / tn);
      }
    }

    /// <summary>Indica si el punto está dentro de alguna caja, con margen.</summary>
    public bool Inside(Vec2d p, double margin = 0.01) {
      foreach (var b in Boxes)
        if (p.x > b.x0 + margin && p.x < b.x1 - margin && p.y > b.y0 + margin && p.y < b.y1 - margin) return true;
      return false;
    }
  }
}
