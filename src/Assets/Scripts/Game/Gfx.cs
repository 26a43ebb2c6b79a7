/*
 * Shares rendering resources across the game: materials cached by their parameters, meshes built
 * lazily once and reused, and a builder that produces flat-shaded meshes with per-vertex colour.
 * Init must run before Lit, Flat or Water, because it loads the shaders those create materials
 * from, and it also sets the global sun, fog and fog range values. Make is the single place that
 * creates renderable objects, with shadows off, and Block, the particle code and Pool all use it.
 * Pool reuses those objects frame by frame between Begin and End.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Puentes.Game
{
    // Materiales y mallas. Los materiales se guardan en cache por color y
    // las mallas llevan color blanco por vertice
    public static class Gfx
    {
        static Shader lit, flat, water;
        /// <summary>
        /// Keyed by the packed long built in Lit.
        /// </summary>
        static readonly Dictionary<long, Material> litCache = new Dictionary<long, Material>();
        static readonly Dictionary<Color, Material> flatCache = new Dictionary<Color, Material>();

        public static void Init()
        {
            lit = Resources.Load<Shader>("Shaders/PLit");
            flat = Resources.Load<Shader>("Shaders/PFlat");
            water = Resources.Load<Shader>("Shaders/PWater");
            Shader.SetGlobalVector("_PSunDir", new Vector4(-0.35f, 0.75f, -0.55f, 0));
            Shader.SetGlobalColor("_PFog", new Color(0.7f, 0.82f, 0.92f));
            Shader.SetGlobalVector("_PFogRange", new Vector4(12f, 130f, 0, 0));
        }

        public static Material Lit(Color c, float metallic = 0.1f, float glow = 0f)
        {
            Color32 k = c;
            // Packs the 8-bit RGB and the percent values of metallic and glow into one key. Alpha
            // is ignored, and percent values are truncated, so nearby inputs share one material.
            long key = ((long)k.r << 32) | ((long)k.g << 24) | ((long)k.b << 16) | ((long)(metallic * 100) << 8) | (long)(glow * 100);
            // The null check also catches a cached material that Unity has destroyed, and replaces
            // it.
            if (!litCache.TryGetValue(key, out var m) || m == null)
            {
                m = new Material(lit);
                m.SetColor("_Color", c); m.SetFloat("_Metallic", metallic); m.SetFloat("_Glow", glow);
                litCache[key] = m;
            }
            return m;
        }

        public static Material Flat(Color c)
        {
            // Keyed by the exact Color, alpha included.
            if (!flatCache.TryGetValue(c, out var m) || m == null)
            {
                m = new Material(flat);
                m.SetColor("_Color", c);
                flatCache[c] = m;
            }
            return m;
        }

        public static Color C(float r, float g, float b, float a = 1f) => new Color(r, g, b, a);

        public static GameObject Make(string name, Mesh mesh, Material mat, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            return go;
        }

        // Caja 1x1x1 con vertices planos; sale estirada por escala
        public static GameObject Block(Transform parent, Vector3 pos, Vector3 size, Material mat)
        {
            var go = Make("b", Cube, mat, parent);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            return go;
        }

        /// <summary>
        /// Each mesh is built on first access and then shared by every caller.
        /// </summary>
        static Mesh cube, cylinder, sphere, ibeam, cone, disc;
        static Material waterMaterial;
        public static Mesh Cube
        {
            get
            {
                if (cube == null)
                {
                    var b = new Builder();
                    b.Box(new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, .5f, .5f), Color.white);
                    cube = b.Build();
                }
                return cube;
            }
        }

        public static Mesh IBeam
        {
            get
            {
                if (ibeam == null)
                {
                    var b = new Builder();
                    // Alas arriba y abajo + alma central
                    b.Box(new Vector3(-.5f, .32f, -.35f), new Vector3(.5f, .5f, .35f), Color.white);
                    b.Box(new Vector3(-.5f, -.5f, -.35f), new Vector3(.5f, -.32f, .35f), Color.white);
                    b.Box(new Vector3(-.5f, -.32f, -.08f), new Vector3(.5f, .32f, .08f), Color.white);
                    ibeam = b.Build();
                }
                return ibeam;
            }
        }

        // Tubo sobre el eje X, extremos en -0,5 y 0,5, 14 lados
        public static Mesh Cylinder
        {
            get
            {
                if (cylinder == null) cylinder = Revolve(14, true);
                return cylinder;
            }
        }

        /// <summary>
        /// Makes sides + 1 pairs of side vertices, so the seam is duplicated and the ring closes
        /// without wrapping indices. Side normals are radial for smooth shading. Each cap has its
        /// own centre and rim vertices with axial normals; with 14 sides that is 30 + 2 × 16 = 62
        /// vertices.
        /// </summary>
        static Mesh Revolve(int sides, bool smooth)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var c = new List<Color>();
            var tri = new List<int>();
            for (int i = 0; i <= sides; i++)
            {
                float a = i * Mathf.PI * 2 / sides;
                var radial = new Vector3(0, Mathf.Cos(a), Mathf.Sin(a));
                v.Add(radial * 0.5f + Vector3.left * 0.5f); n.Add(radial); c.Add(Color.white);
                v.Add(radial * 0.5f + Vector3.right * 0.5f); n.Add(radial); c.Add(Color.white);
            }
            for (int i = 0; i < sides; i++)
            {
                int k = i * 2;
                tri.Add(k); tri.Add(k + 2); tri.Add(k + 1);
                tri.Add(k + 1); tri.Add(k + 2); tri.Add(k + 3);
            }
            // Tapas
            for (int s = -1; s <= 1; s += 2)
            {
                int center = v.Count;
                v.Add(new Vector3(0.5f * s, 0, 0)); n.Add(Vector3.right * s); c.Add(Color.white);
                for (int i = 0; i <= sides; i++)
                {
                    float a = i * Mathf.PI * 2 / sides;
                    v.Add(new Vector3(0.5f * s, 0.5f * Mathf.Cos(a), 0.5f * Mathf.Sin(a))); n.Add(Vector3.right * s); c.Add(Color.white);
                }
                for (int i = 0; i < sides; i++)
                {
                    tri.Add(center);
                    // Caps are wound in opposite directions so that each faces outward along its
                    // own axis.
                    if (s > 0) { tri.Add(center + 1 + i); tri.Add(center + 2 + i); }
                    else { tri.Add(center + 2 + i); tri.Add(center + 1 + i); }
                }
            }
            var m = new Mesh();
            m.SetVertices(v); m.SetNormals(n); m.SetColors(c);
            m.SetTriangles(tri, 0); m.RecalculateBounds();
            return m;
        }

        public static Mesh Sphere
        {
            get
            {
                if (sphere != null) return sphere;
                var v = new List<Vector3>(); var c = new List<Color>(); var tri = new List<int>();
                // 9 rings of 13 vertices, 117 in all, with duplicated poles and seam.
                int lat = 8, lon = 12;
                for (int i = 0; i <= lat; i++)
                {
                    float la = Mathf.PI * i / lat - Mathf.PI / 2;
                    for (int j = 0; j <= lon; j++)
                    {
                        float lo = Mathf.PI * 2 * j / lon;
                        v.Add(new Vector3(Mathf.Cos(la) * Mathf.Cos(lo), Mathf.Sin(la), Mathf.Cos(la) * Mathf.Sin(lo)) * 0.5f);
                        c.Add(Color.white);
                    }
                }
                for (int i = 0; i < lat; i++)
                    for (int j = 0; j < lon; j++)
                    {
                        int k = i * (lon + 1) + j;
                        tri.Add(k); tri.Add(k + lon + 1); tri.Add(k + 1);
                        tri.Add(k + 1); tri.Add(k + lon + 1); tri.Add(k + lon + 2);
                    }
                sphere = new Mesh();
                sphere.SetVertices(v); sphere.SetColors(c);
                sphere.SetTriangles(tri, 0);
                var normals = new List<Vector3>();
                // The sphere is centred on the origin, so each normal is just its position
                // normalized.
                foreach (var p in v) normals.Add(p.normalized);
                sphere.SetNormals(normals);
                sphere.RecalculateBounds();
                return sphere;
            }
        }

        // Cono hacia +Y con la base en el origen
        public static Mesh Cone
        {
            get
            {
                if (cone != null) return cone;
                var b = new Builder();
                // Nine sides up to an apex at height 1, radius 0.5, with no base.
                for (int i = 0; i < 9; i++)
                {
                    float a = i * Mathf.PI * 2 / 9, a2 = (i + 1) * Mathf.PI * 2 / 9;
                    var p = new Vector3(Mathf.Cos(a) * 0.5f, 0, Mathf.Sin(a) * 0.5f);
                    var q = new Vector3(Mathf.Cos(a2) * 0.5f, 0, Mathf.Sin(a2) * 0.5f);
                    b.Tri(p, Vector3.up, q, Color.white);
                }
                cone = b.Build();
                return cone;
            }
        }

        // Disco plano sobre XY de radio 0,5
        public static Mesh Disc
        {
            get
            {
                if (disc != null) return disc;
                var b = new Builder();
                for (int i = 0; i < 18; i++)
                {
                    float a = i * Mathf.PI * 2 / 18, a2 = (i + 1) * Mathf.PI * 2 / 18;
                    // The winding goes from a2 to a, so the computed normal points along -Z.
                    b.Tri(Vector3.zero, new Vector3(Mathf.Cos(a2), Mathf.Sin(a2)) * 0.5f, new Vector3(Mathf.Cos(a), Mathf.Sin(a)) * 0.5f, Color.white);
                }
                disc = b.Build();
                return disc;
            }
        }

        public static Material Water() => waterMaterial != null ? waterMaterial : waterMaterial = new Material(water);

        // Constructor de mallas con color por vertice
        public class Builder
        {
            readonly List<Vector3> v = new List<Vector3>();
            readonly List<Vector3> n = new List<Vector3>();
            readonly List<Color> c = new List<Color>();
            readonly List<int> t = new List<int>();

            public void Tri(Vector3 a, Vector3 b, Vector3 d, Color col)
            {
                // Each triangle gets its own vertices and one face normal, which gives flat
                // shading.
                var normal = Vector3.Cross(b - a, d - a).normalized;
                int i = v.Count;
                v.Add(a); v.Add(b); v.Add(d);
                n.Add(normal); n.Add(normal); n.Add(normal);
                c.Add(col); c.Add(col); c.Add(col);
                t.Add(i); t.Add(i + 1); t.Add(i + 2);
            }
            /// <summary>
            /// The quad is split along the a–d diagonal, with corners in order around it.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 d, Vector3 e, Color col) { Tri(a, b, d, col); Tri(a, d, e, col); }

            /// <summary>
            /// Shares its four vertices so the corner colours blend across the face; the normal
            /// comes from the first three corners.
            /// </summary>
            public void QuadG(Vector3 a, Vector3 b, Vector3 d, Vector3 e, Color ca, Color cb, Color cd, Color ce)
            {
                int i = v.Count;
                v.Add(a); v.Add(b); v.Add(d); v.Add(e);
                c.Add(ca); c.Add(cb); c.Add(cd); c.Add(ce);
                var normal = Vector3.Cross(b - a, d - a).normalized;
                n.Add(normal); n.Add(normal); n.Add(normal); n.Add(normal);
                t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
            }

            public void Box(Vector3 min, Vector3 max, Color col)
            {
                var p000 = new Vector3(min.x, min.y, min.z); var p100 = new Vector3(max.x, min.y, min.z);
                var p110 = new Vector3(max.x, max.y, min.z); var p010 = new Vector3(min.x, max.y, min.z);
                var p001 = new Vector3(min.x, min.y, max.z); var p101 = new Vector3(max.x, min.y, max.z);
                var p111 = new Vector3(max.x, max.y, max.z); var p011 = new Vector3(min.x, max.y, max.z);
                Quad(p000, p010, p110, p100, col); // -Z
                Quad(p101, p111, p011, p001, col); // +Z
                Quad(p010, p011, p111, p110, col); // +Y
                Quad(p000, p100, p101, p001, col); // -Y
                Quad(p001, p011, p010, p000, col); // -X
                Quad(p100, p110, p111, p101, col); // +X
            }

            // Extruye un poligono en XY entre z0 y z1
            public void Extrude(IList<Vector2> poly, float z0, float z1, Color col)
            {
                var p = new List<Vector2>(poly);
                float area = 0;
                // Twice the signed area; a negative total means clockwise, so the polygon is
                // reversed to counter-clockwise.
                for (int i = 0; i < p.Count; i++) { var a = p[i]; var d = p[(i + 1) % p.Count]; area += a.x * d.y - d.x * a.y; }
                if (area < 0) p.Reverse();

                var idx = new List<int>();
                for (int i = 0; i < p.Count; i++) idx.Add(i);
                // Triangulacion por orejas
                int guard = 0;
                // The guard caps the loop at 500 cuts; if no ear is found, the rest of the polygon
                // is left without caps.
                while (idx.Count >= 3 && guard++ < 500)
                {
                    bool cut = false;
                    for (int i = 0; i < idx.Count; i++)
                    {
                        var a = p[idx[(i + idx.Count - 1) % idx.Count]];
                        var b = p[idx[i]]; var d = p[idx[(i + 1) % idx.Count]];
                        // Skips reflex or collinear corners.
                        if (Cross(b - a, d - a) <= 0) continue;
                        bool empty = true;
                        foreach (int j in idx)
                        {
                            var q = p[j];
                            // Compares by position, so duplicate points never block an ear.
                            if (q == a || q == b || q == d) continue;
                            // Points on the triangle edge also count as inside, so that ear is
                            // rejected.
                            if (Cross(b - a, q - a) >= 0 && Cross(d - b, q - b) >= 0 && Cross(a - d, q - d) >= 0) { empty = false; break; }
                        }
                        if (!empty) continue;
                        // The z0 cap is wound a, d, b and the z1 cap a, b, d, so their normals
                        // face opposite ways.
                        Tri(new Vector3(a.x, a.y, z0), new Vector3(d.x, d.y, z0), new Vector3(b.x, b.y, z0), col);
                        Tri(new Vector3(a.x, a.y, z1), new Vector3(b.x, b.y, z1), new Vector3(d.x, d.y, z1), col);
                        idx.RemoveAt(i); cut = true; break;
                    }
                    if (!cut) break;
                }
                for (int i = 0; i < p.Count; i++)
                {
                    var a = p[i]; var b = p[(i + 1) % p.Count];
                    // One side quad for each polygon edge, including the closing edge.
                    Quad(new Vector3(a.x, a.y, z0), new Vector3(b.x, b.y, z0), new Vector3(b.x, b.y, z1), new Vector3(a.x, a.y, z1), col);
                }
            }

            static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

            public Mesh Build()
            {
                var m = new Mesh();
                // 16-bit indices stop at 65535, so larger meshes switch to 32-bit.
                if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
                m.SetVertices(v); m.SetNormals(n); m.SetColors(c);
                m.SetTriangles(t, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }

    // Piscina de objetos con malla y renderer: se reactivan en lugar de
    // crear y destruir GameObjects
    public class Pool
    {
        readonly List<MeshFilter> items = new List<MeshFilter>();
        readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
        readonly Transform parent;
        int used;

        public Pool(Transform parent) { this.parent = parent; }

        public void Begin() { used = 0; }

        /// <summary>
        /// Hands out objects in order and creates a new one only when all are in use. Only rotation
        /// is reset, so the caller sets position and scale. Calls go Begin, then Get for each
        /// object, then End, every frame.
        /// </summary>
        public Transform Get(Mesh mesh, Material mat)
        {
            if (used >= items.Count)
            {
                var go = Gfx.Make("p", mesh, mat, parent);
                items.Add(go.GetComponent<MeshFilter>()); renderers.Add(go.GetComponent<MeshRenderer>());
            }
            var mf = items[used]; var mr = renderers[used]; used++;
            if (!mf.gameObject.activeSelf) mf.gameObject.SetActive(true);
            // Assigns only on change, which avoids setting the same value each frame.
            if (mf.sharedMesh != mesh) mf.sharedMesh = mesh;
            if (mr.sharedMaterial != mat) mr.sharedMaterial = mat;
            mf.transform.localRotation = Quaternion.identity;
            return mf.transform;
        }

        public void End()
        {
            // Hides the objects not claimed since Begin; they stay in the list for later frames.
            for (int i = used; i < items.Count; i++)
                if (items[i].gameObject.activeSelf) items[i].gameObject.SetActive(false);
        }
    }
}
