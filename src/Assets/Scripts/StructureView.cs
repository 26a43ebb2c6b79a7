/*
 * Draws a Structure as pooled, scaled meshes under a root: members as cylinders, cubes or I-beams,
 * joints, markers and guide lines. Drawing for a frame goes between Begin and End, and each placed
 * piece takes one transform from pool.Get. Joints and every member except the deck are drawn
 * twice, at z = ±HalfWidth, so the 2D truss reads as a two-sided bridge. DrawWorld walks every
 * element and node, tinting by stress ratio when asked and highlighting the hovered element.
 */
using Puentes.Sim;
using UnityEngine;

namespace Puentes.Game
{
    // Dibuja la estructura + el tablero como barras, columnas y cables estilizados a dos caras.
    public class StructureView
    {
        /// <summary>
        /// Z offset of each side plane. The 4.5-wide deck slab is exactly twice this value.
        /// </summary>
        public const float HalfWidth = 2.25f;
        readonly Pool pool;

        public StructureView(Transform root) { pool = new Pool(root); }
        public void Begin() => pool.Begin();
        public void End() => pool.End();

        // Verde → amarillo → rojo según la razón de tensión, con el color cuantizado.
        public static Color StressColor(double r)
        {
            float t = Mathf.Clamp01((float)r);
            Color green = new Color(0.15f, 0.85f, 0.3f);
            Color yellow = new Color(1f, 0.85f, 0.05f);
            Color red = new Color(1f, 0.08f, 0.05f);
            Color c = t < 0.5f ? Color.Lerp(green, yellow, t * 2f) : Color.Lerp(yellow, red, (t - 0.5f) * 2f);
            // Each channel is rounded to steps of 1/24. For r = 0.25 the blend gives (0.575, 0.85,
            // 0.175), which becomes (14/24, 20/24, 4/24).
            c.r = Mathf.Round(c.r * 24f) / 24f; c.g = Mathf.Round(c.g * 24f) / 24f; c.b = Mathf.Round(c.b * 24f) / 24f;
            return c;
        }

        /// <summary>
        /// Centres the mesh at the midpoint, turns its local +x toward b and scales x by the
        /// length, so a mesh one unit long along x spans from a to b. Segments shorter than 1e-4
        /// are skipped.
        /// </summary>
        void Segment(Mesh mesh, Material m, Vector3 a, Vector3 b, float h, float w)
        {
            var d = b - a;
            float len = d.magnitude;
            if (len < 1e-4f) return;
            var t = pool.Get(mesh, m);
            t.localPosition = (a + b) * 0.5f;
            t.localRotation = Quaternion.FromToRotation(Vector3.right, d / len);
            t.localScale = new Vector3(len, h, w);
        }

        /// <summary>
        /// A tint replaces the material's colour and forces metallic to 0.1. The third Lit argument
        /// is 0.75 when highlighted, 0.35 when tinted, and 0 otherwise. The height comes from the
        /// section depth, clamped to 0.05–1.4.
        /// </summary>
        public void Member(Vec2d pa, Vec2d pb, MaterialDef mat, double thick, double bow, Color? tint, bool highlight)
        {
            var sec = mat.Section(thick);
            var c = tint ?? new Color(mat.r, mat.g, mat.b);
            var mat3d = Gfx.Lit(c, tint.HasValue ? 0.1f : mat.metallic, highlight ? 0.75f : tint.HasValue ? 0.35f : 0f);
            float h = Mathf.Clamp((float)sec.depth, 0.05f, 1.4f);
            var a = new Vector3((float)pa.x, (float)pa.y, 0f);
            var b = new Vector3((float)pb.x, (float)pb.y, 0f);
            var d = (b - a).normalized;

            if (mat.drivable)
            {
                var n = new Vector3(-d.y, d.x, 0f);
                // The normal n is flipped as needed so that the offset points downward.
                var up = (n.y >= 0f ? -n : n) * (h * 0.5f); // centro del hormigón: bajo la cara de rodadura
                Segment(Gfx.Cube, mat3d, a + up, b + up + d * -0.025f, h, 4.5f); // hormigón (holgura antibanding)
                // The rails are 0.6 of the deck colour, sit at ±HalfWidth and are 1.15 times the
                // slab height, so they stand slightly proud of it.
                var rail = Gfx.Lit(c * 0.6f, mat.metallic, highlight ? 0.75f : 0f);
                foreach (int side in new[] { -1, 1 })
                    Segment(Gfx.Cube, rail, a + up + Vector3.forward * (side * HalfWidth),
                        b + up + Vector3.forward * (side * HalfWidth), h * 1.15f, 0.14f);
                return;
            }
            // Cylinder is the default mesh. A Plancha is a flat cube whose width is widthCm/300,
            // capped at 0.5; 90 cm gives 0.3. Other shapes get a square cross-section of side h.
            Mesh mesh = Gfx.Cylinder;
            if (mat.shape == SectionShape.Cuadrada || mat.shape == SectionShape.Plancha) mesh = Gfx.Cube;
            else if (mat.shape == SectionShape.PerfilI) mesh = Gfx.IBeam;
            float w = mat.shape == SectionShape.Plancha ? Mathf.Min(0.5f, (float)mat.widthCm / 300f) : h;
            foreach (int side in new[] { -1, 1 })
            {
                var off = Vector3.forward * (side * HalfWidth);
                // A bowed member is drawn as two straight pieces through a point displaced from
                // the midpoint along -n, at most 40% of the length. A 5-long member with bow 3 is
                // displaced by 2, and for a left-to-right member -n points down.
                if (bow > 0.01)
                {
                    var n = new Vector3(-d.y, d.x, 0f);
                    var ctrl = (a + b) * 0.5f - n * Mathf.Min((float)bow, (b - a).magnitude * 0.4f);
                    Segment(mesh, mat3d, a + off, ctrl + off, h, w);
                    Segment(mesh, mat3d, ctrl + off, b + off, h, w);
                }
                else Segment(mesh, mat3d, a + off, b + off, h, w);
            }
        }

        /// <summary>
        /// Anchors are red and larger (0.38), rigid joints are yellow cubes, and the others are
        /// grey cylinders. All sit at z ±2.27, just outside the member planes at ±2.25, rotated 90°
        /// about y.
        /// </summary>
        public void Joint(Vec2d p, bool anchor, bool rigid, double deckY)
        {
            var pos = new Vector3((float)p.x, (float)p.y, 0f);
            var mat = anchor ? Gfx.Lit(Gfx.C(0.75f, 0.12f, 0.1f, 1f), 0.4f, 0f)
                : rigid ? Gfx.Lit(Gfx.C(0.95f, 0.7f, 0.1f, 1f), 0.6f, 0f)
                : Gfx.Lit(Gfx.C(0.32f, 0.34f, 0.38f, 1f), 0.7f, 0f);
            float sz = anchor ? 0.38f : 0.24f;
            foreach (int side in new[] { -1, 1 })
            {
                var t = pool.Get(rigid ? Gfx.Cube : Gfx.Cylinder, mat);
                t.localPosition = pos + Vector3.forward * (side * 2.27f);
                t.localRotation = Quaternion.Euler(0f, 90f, 0f);
                t.localScale = new Vector3(0.22f, sz, sz);
            }
            // Nodes at or below the deck height plus 0.05 also get a 4.5-long crossbar 0.22 below
            // them.
            if (p.y <= deckY + 0.05)
            {
                var t = pool.Get(Gfx.Cube, Gfx.Lit(Gfx.C(0.3f, 0.31f, 0.34f, 1f), 0.5f, 0f));
                t.localPosition = pos + Vector3.down * 0.22f;
                t.localScale = new Vector3(0.1f, 0.1f, 4.5f);
            }
        }

        public void Marker(Vec2d p, Color color, float size, bool square)
        {
            // halo oscuro detrás del marcador para que se lea sobre cualquier fondo
            var halo = pool.Get(square ? Gfx.Cube : Gfx.Disc, Gfx.Lit(Gfx.C(0.06f, 0.07f, 0.09f, 1f), 0f, 1f));
            // The halo is 1.4 times the marker size, at z -6, with the marker at -6.05 and the
            // lines at -5.5, so the three have a fixed depth order.
            halo.localPosition = new Vector3((float)p.x, (float)p.y, -6f);
            halo.localScale = new Vector3(size * 1.4f, size * 1.4f, 0.01f);
            var t = pool.Get(square ? Gfx.Cube : Gfx.Disc, Gfx.Lit(color, 0f, 1f));
            t.localPosition = new Vector3((float)p.x, (float)p.y, -6.05f);
            t.localScale = new Vector3(size, size, 0.01f);
        }

        /// <summary>
        /// A flat cube of the given width and 0.01 depth. Lines shorter than 1e-4 draw nothing.
        /// </summary>
        public void Line(Vec2d a, Vec2d b, Color color, float width, float z = -5.5f)
            => Segment(Gfx.Cube, Gfx.Lit(color, 0f, 1f), new Vector3((float)a.x, (float)a.y, z),
                new Vector3((float)b.x, (float)b.y, z), width, 0.01f);

        public void DrawWorld(Structure s, bool stress, Element hover, Level level)
        {
            for (int i = 0; i < s.Elements.Count; i++)
            {
                var e = s.Elements[i];
                Color? tint = null;
                if (stress && !e.debris) tint = StressColor(e.ratio);
                // Bow is passed on only for buckled elements or ones with bowMax above 0.01.
                // Debris keeps its material colour even in stress mode, and hover is matched by
                // reference.
                double bw = e.buckled || e.bowMax > 0.01 ? e.bow : 0;
                Member(s.Nodes[e.a].p, s.Nodes[e.b].p, e.mat, e.thickness, bw, tint, e == hover);
            }
            for (int i = 0; i < s.Nodes.Count; i++)
            {
                var n = s.Nodes[i];
                Joint(n.p, n.anchored, n.rigid, level.DeckY(n.p.x));
            }
        }
    }
}
