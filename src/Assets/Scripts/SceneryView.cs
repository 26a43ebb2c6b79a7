/*
 * Builds the level's background under a single root object: banks and cliffs, piers and pebbles on
 * the bed, red masts, trees, water, sky, mountains, clouds and a checkered flag. Build destroys
 * the previous root and the meshes it made, then lays everything out again with a System.Random
 * seeded from the level, drawing numbers in a fixed order, so moving a step changes every later
 * position. Update depends on Build having run: it drifts the cloud transforms collected in clouds
 * and sways flag, both using the wind value Build cached.
 */
using System.Collections.Generic;
using Puentes.Sim;
using UnityEngine;

namespace Puentes.Game
{
    // Todo lo que no es la estructura ni el menú: montañas, terreno, orillas, acantilados,
    // agua, nubes, árboles, mástiles y bandera.
    public class SceneryView
    {
        /// <summary>
        /// Transform that each new root is attached to; it stays fixed for the life of the view.
        /// </summary>
        readonly Transform parent;
        /// <summary>
        /// Current scenery root. It is null until the first Build, and each later Build destroys it
        /// and creates a new one.
        /// </summary>
        GameObject root;
        /// <summary>
        /// Meshes made through Add. Unity does not free a Mesh created at runtime when its
        /// GameObject is destroyed, so Build destroys them itself.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Parent transform of every cloud, moved by Update. The list is emptied on each rebuild.
        /// </summary>
        readonly List<Transform> clouds = new List<Transform>();
        Transform flag;
        /// <summary>
        /// Level wind cached by Build so that Update can scale cloud speed and flag sway.
        /// </summary>
        float wind;

        public SceneryView(Transform parent) { this.parent = parent; }

        /// <summary>
        /// Bakes the geometry accumulated in the builder into one mesh, records it in meshes and
        /// makes a named object under root. Root must already exist, so this is only usable during
        /// Build.
        /// </summary>
        GameObject Add(Gfx.Builder b, Material m, string name)
        {
            var mesh = b.Build();
            meshes.Add(mesh);
            return Gfx.Make(name, mesh, m, root.transform);
        }

        public void Build(Level level)
        {
            // Object.Destroy is deferred to the end of the frame, so the old root and the new one
            // exist together briefly.
            if (root != null) UnityEngine.Object.Destroy(root);
            foreach (var m in meshes) UnityEngine.Object.Destroy(m);
            meshes.Clear(); clouds.Clear();
            root = new GameObject("escenario");
            root.transform.SetParent(parent, false);
            // The seed mixes the id's hash with ten times the gap, truncated; for example gap 12.5
            // contributes 125.
            var rng = new System.Random(level.id.GetHashCode() ^ (int)(level.gap * 10));
            wind = (float)level.wind;
            // Sets the wind as the global shader property _PWind, visible to every shader that
            // reads it.
            Shader.SetGlobalFloat("_PWind", wind);

            float g = (float)level.gap, depth = (float)level.depth, rY = (float)level.rightY, wY = (float)level.waterY;
            // The bed lies depth below y = 0, the height of the left bank. With depth 8, bedTop is
            // -8 and the banks and the back box reach down to -33.
            float bedTop = -depth;
            var b = new Gfx.Builder();
            // The left bank covers x -130..0 with its top at 0, and the right bank covers g..g+130
            // with its top at rightY.
            Bank(b, rng, -130, 0, 0, bedTop - 25, left: true);
            Bank(b, rng, g, g + 130, rY, bedTop - 25, left: false);
            // fondo del lecho detrás del agua: cae al vacío, no flota en el cielo
            b.Box(new Vector3(0, bedTop - 25, -9), new Vector3(g, bedTop, 40), new Color(0.33f, 0.29f, 0.22f));
            // pilas y guijarros en el lecho: el entorno no es plano
            for (int i = 0; i < level.pierX.Length; i++)
            {
                // pierY is read with the same index as pierX, so it needs at least as many
                // entries.
                float x = (float)level.pierX[i], py = (float)level.pierY[i];
                var stone = new Color(0.55f, 0.52f, 0.47f);
                // The shaft rises from the bed to 0.28 below the pier top, where a wider cap
                // begins. Dark bands repeat every 1.5 while they stay more than 1 below the top;
                // with bedTop -8 and py 0 they sit at -6.5, -5, -3.5 and -2.
                b.Box(new Vector3(x - 0.6f, bedTop, -2.8f), new Vector3(x + 0.6f, py - 0.28f, 2.8f), stone);
                b.Box(new Vector3(x - 0.75f, py - 0.28f, -3.0f), new Vector3(x + 0.75f, py - 0.02f, 3.0f), stone * 1.12f);
                for (float s = bedTop + 1.5f; s < py - 1f; s += 1.5f)
                    b.Box(new Vector3(x - 0.64f, s, -2.84f), new Vector3(x + 0.64f, s + 0.08f, 2.84f), stone * 0.75f);
            }
            // 30 pebbles across the gap: x in [0, g), z in [-6, 20), size 0.3–1.7, height 0.7 of
            // the size and a shade factor of 0.8–1.2.
            for (int i = 0; i < 30; i++)
            {
                float x = (float)rng.NextDouble() * g, z = -6f + (float)rng.NextDouble() * 26f;
                float r = 0.3f + (float)rng.NextDouble() * 1.4f;
                float sh = 0.8f + (float)rng.NextDouble() * 0.4f;
                b.Box(new Vector3(x - r / 2, bedTop, z), new Vector3(x + r / 2, bedTop + r * 0.7f, z + r),
                    new Color(0.4f, 0.37f, 0.32f) * sh);
            }
            Add(b, Gfx.Lit(Color.white, 0f, 0f), "terreno");

            // mástiles rojos a ambos lados de cada estribo
            if (level.mast > 0)
            {
                // Two abutments, the left at (-0.45, 0) and the right at (g+0.45, rightY), each
                // with a mast at z = ±2.75. That makes four boxes, 0.6 wide, 0.5 deep and mast+0.5
                // tall.
                var mb = new Gfx.Builder();
                var red = new Color(0.62f, 0.18f, 0.14f);
                foreach (var b0 in new[] { new Vector2(-0.45f, 0f), new Vector2(g + 0.45f, rY) })
                    foreach (var side in new[] { -1, 1 })
                    {
                        // The -0.3 offset centres the 0.6-wide box on the abutment x.
                        float x = b0.x - 0.3f, y = b0.y;
                        mb.Box(new Vector3(x, y, side * 2.75f - 0.25f), new Vector3(x + 0.6f,
                            y + (float)level.mast + 0.5f, side * 2.75f + 0.25f), red);
                    }
                Add(mb, Gfx.Lit(Color.white, 0.4f, 0f), "mastiles");
            }

            // árboles en ambas orillas: tronco y tres copas apiladas
            for (int i = 0; i < 70; i++)
            {
                // Even indices go left and odd go right, giving 35 trees per bank. x lies 2–57
                // units out from the bank edge, z lies in 5.5–33.5, and the size s lies in
                // 0.8–2.1.
                bool left = i % 2 == 0;
                float x = left ? -2f - (float)rng.NextDouble() * 55f : g + 2f + (float)rng.NextDouble() * 55f;
                float z = 5.5f + (float)rng.NextDouble() * 28f;
                float bY = left ? 0f : rY, s = 0.8f + (float)rng.NextDouble() * 1.3f;
                // The trunk is centred at half its height s, so its base rests on the bank top bY.
                var tr = Gfx.Block(root.transform, new Vector3(x, bY + s * 0.5f, z),
                    new Vector3(0.25f * s, s, 0.25f * s), Gfx.Lit(Gfx.C(0.36f, 0.24f, 0.13f, 1f), 0.1f, 0f));
                tr.name = "tronco";
                // Each colour has a 1/3 chance: one in three takes the first, and the rest split
                // evenly. The second Next is drawn only when the first test fails, which shifts
                // the random sequence for everything after it.
                Color leaf = rng.Next(3) == 0 ? Gfx.C(0.28f, 0.5f, 0.18f, 1f)
                    : rng.Next(2) == 0 ? Gfx.C(0.16f, 0.4f, 0.2f, 1f) : Gfx.C(0.34f, 0.55f, 0.16f, 1f);
                for (int j = 0; j < 3; j++)
                {
                    // Three cones sit at heights 0.7s, 1.35s and 2.0s and narrow from 1.7s through
                    // 1.32s to 0.94s. Each cone is its own object rather than part of a merged
                    // mesh.
                    var c = Gfx.Make("copa", Gfx.Cone, Gfx.Lit(leaf, 0.1f, 0f), root.transform);
                    c.transform.localPosition = new Vector3(x, bY + s * (0.7f + j * 0.65f), z);
                    c.transform.localScale = new Vector3(s * (1.7f - j * 0.38f), s * 1.25f, s * (1.7f - j * 0.38f));
                }
            }

            // agua: malla con ondas (shader) y pared frontal que se desvanece hacia el lecho
            if (wY > bedTop)
            {
                var wb = new Gfx.Builder();
                // The 80 × 36 grid gives 2880 quads, extending 0.05 past both bank edges in x and
                // spanning z -9..40 like the banks, so the wave shader has vertices to move.
                float x0 = -0.05f, x1 = g + 0.05f; int sx = 80, sz = 36;
                for (int ix = 0; ix < sx; ix++)
                    for (int iz = 0; iz < sz; iz++)
                    {
                        float xa = Mathf.Lerp(x0, x1, ix / (float)sx), xa2 = Mathf.Lerp(x0, x1, (ix + 1) / (float)sx);
                        float za = Mathf.Lerp(-9f, 40f, iz / (float)sz), za2 = Mathf.Lerp(-9f, 40f, (iz + 1) / (float)sz);
                        wb.Quad(new Vector3(xa, wY, za), new Vector3(xa, wY, za2), new Vector3(xa2, wY, za2), new Vector3(xa2, wY, za),
                            Color.white);
                    }
                
                // Paredes verticales del agua (transparentes) 
                Color wc = new Color(1, 1, 1, 0); // Transparente
                // The wall sits at z -9.02, just in front of the bank face at -9. Its bottom
                // corners get alpha 0 and its top corners white, which makes the fade toward the
                // bed.
                for (int ix = 0; ix < sx; ix++)
                {
                    float xa = Mathf.Lerp(x0, x1, ix / (float)sx), xa2 = Mathf.Lerp(x0, x1, (ix + 1) / (float)sx);
                    // pared frontal
                    wb.QuadG(new Vector3(xa, bedTop, -9.02f), new Vector3(xa, wY, -9.02f), new Vector3(xa2, wY, -9.02f), new Vector3(xa2, bedTop, -9.02f), wc, Color.white, Color.white, wc);
                }
                Add(wb, Gfx.Water(), "agua");
            }

            // Sky draws from the same rng after the trees, so it must stay in this order for the
            // clouds and mountains to keep their layout.
            Sky(rng, g, bedTop);

            // bandera a cuadros blancos y negros ondeando sobre un mástil en la orilla derecha
            float mx = g + 4f;
            // The pole is centred at rightY+2 with height 4, so it stands from the bank top up to
            // rightY+4, 4 units past the gap.
            Gfx.Block(root.transform, new Vector3(mx, rY + 2f, 3.4f), new Vector3(0.14f, 4f, 0.14f),
                Gfx.Lit(Gfx.C(0.9f, 0.9f, 0.92f, 1f), 0.7f, 0f));
            // The flag pivot sits on the pole. The 4 × 3 squares extend from x 0.07 to 1.27 and
            // from y -0.42 to 0.42 around it, so the rotation in Update swings the flag from the
            // pole side.
            flag = new GameObject("bandera").transform;
            flag.SetParent(root.transform, false);
            flag.localPosition = new Vector3(mx, rY + 3.55f, 3.4f);
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 3; j++)
                    Gfx.Block(flag, new Vector3(0.22f + i * 0.3f, j * 0.28f - 0.28f, 0f), new Vector3(0.3f, 0.28f, 0.05f),
                        Gfx.Lit((i + j) % 2 == 0 ? Color.black : Color.white, 0f, 0.4f));
        }

        // --- Orillas: acantilado de tierra, césped, franja oscura junto al tablero y línea amarilla ---
        void Bank(Gfx.Builder b, System.Random rng, float x0, float x1, float top, float bottom, bool left)
        {
            // The cliff rises to 0.35 below the top. The grass strips reach 0.02 below the top,
            // one on each side of z ±2.5, and the dark band between them reaches the top itself.
            var earth = new Color(0.47f, 0.37f, 0.27f);
            var grass = new Color(0.33f, 0.55f, 0.2f);
            var fenceColor = new Color(0.2f, 0.2f, 0.22f);
            b.Box(new Vector3(x0, bottom, -9), new Vector3(x1, top - 0.35f, 40), earth);   // acantilado (cae al vacío)
            b.Box(new Vector3(x0, top - 0.35f, -9), new Vector3(x1, top - 0.02f, -2.5f), grass);
            b.Box(new Vector3(x0, top - 0.35f, 2.5f), new Vector3(x1, top - 0.02f, 40), grass);
            b.Box(new Vector3(x0, top - 0.35f, -2.5f), new Vector3(x1, top, 2.5f), fenceColor); // verja junto al tablero
            // The dashes are 1.4 long, every 3 units from the first multiple of 3 at or above x0;
            // for x0 = -130 that is -129. A dash starts only before x1-1.5, so it ends at least
            // 0.1 short of the edge.
            for (float x = Mathf.Ceil(x0 / 3f) * 3; x < x1 - 1.5f; x += 3f)
                b.Box(new Vector3(x, top, -0.07f), new Vector3(x + 1.4f, top + 0.006f, 0.07f), new Color(0.95f, 0.85f, 0.35f));
            // edge is the side that faces the gap, and dir points away from it. The loop variable
            // z is in fact a height: strata start 1.2 below the top, step down 1.1–2.1 each time,
            // and stop 20 above the bottom.
            float edge = left ? x1 : x0, dir = left ? -1 : 1;
            for (float z = top - 1.2f; z > bottom + 20; z -= 1.1f + (float)rng.NextDouble())
            {
                float h = 0.15f + (float)rng.NextDouble() * 0.35f;
                // Scaling the colour also scales its alpha, so alpha is set back to 1.
                var c = earth * (0.75f + (float)rng.NextDouble() * 0.45f); c.a = 1f;
                // Each stratum runs 3–15 units out from the gap edge, on a face at z -9.03, just
                // in front of the cliff.
                float a = edge, af = edge + dir * (3f + (float)rng.NextDouble() * 12f);
                b.Box(new Vector3(Mathf.Min(a, af), z, -9.03f), new Vector3(Mathf.Max(a, af), z + h, -9), c);
            }
        }

        // --- Cielo, montañas lejanas y nubes ---
        void Sky(System.Random rng, float gap, float bed)
        {
            // Degradado de 3 franjas al fondo, azul arriba, crema en el horizonte
            var sb = new Gfx.Builder();
            var blue = new Color(0.24f, 0.48f, 0.82f);
            var cream = new Color(0.76f, 0.87f, 0.95f);
            float mid = gap / 2f;
            // The three quads at z 220 span mid ± 900. They are solid cream from y -260 to -8,
            // blend from cream to blue up to 160, then solid blue up to 500.
            sb.QuadG(new Vector3(mid - 900, -260f, 220f), new Vector3(mid - 900, -8f, 220f), new Vector3(mid + 900, -8f, 220f), new Vector3(mid + 900, -260f, 220f), cream, cream, cream, cream);
            sb.QuadG(new Vector3(mid - 900, -8f, 220f), new Vector3(mid - 900, 160f, 220f), new Vector3(mid + 900, 160f, 220f), new Vector3(mid + 900, -8f, 220f), cream, blue, blue, cream);
            sb.QuadG(new Vector3(mid - 900, 160f, 220f), new Vector3(mid - 900, 500f, 220f), new Vector3(mid + 900, 500f, 220f), new Vector3(mid + 900, 160f, 220f), blue, blue, blue, blue);
            Add(sb, Gfx.Flat(Color.white), "cielo");
            
            // 3 capas de montañas de color plano; la más remota se funde con el cielo
            for (int cap = 0; cap < 3; cap++)
            {
                var mb = new Gfx.Builder();
                // The layers sit at z 150, 115 and 80. Their colour factor is cap/2.5 (0, 0.4,
                // 0.8), so the nearest layer never reaches the full dark green.
                float z = 150 - cap * 35;
                var c = Color.Lerp(new Color(0.55f, 0.68f, 0.82f), new Color(0.25f, 0.42f, 0.38f), cap / 2.5f);
                // Each quad starts at the previous quad's right-hand height (toY), so the ridge is
                // continuous. Widths are 12–40, and the loop runs until the ridge passes mid+400.
                float x = mid - 400, y = bed - 15, toY = 8 - cap * 6;
                while (x < mid + 400)
                {
                    float w = 12 + (float)rng.NextDouble() * 28;
                    float top = 4 - cap * 6 + (float)rng.NextDouble() * (30 - cap * 8);
                    // The bottom vertices are 1.15 times brighter than the top ones.
                    mb.QuadG(new Vector3(x, y, z), new Vector3(x, toY, z), new Vector3(x + w, top, z), new Vector3(x + w, y, z), c * 1.15f, c, c, c * 1.15f);
                    x += w; toY = top;
                }
                Add(mb, Gfx.Flat(Color.white), "montanas");
            }
            
            // Nubes: manchas blancas translúcidas apelmazadas, flotando con el viento
            var cloudMat = Gfx.Flat(new Color(1, 1, 1, 0.55f));
            // 14 clouds placed at x mid±180, y 26–71, z 95–135. Each has five puffs 3.2 apart,
            // from -6.4 to 6.4, flattened 1.4 : 0.55 : 1.
            for (int i = 0; i < 14; i++)
            {
                var t = new GameObject("nube").transform;
                t.SetParent(root.transform, false);
                t.localPosition = new Vector3(mid - 180 + (float)rng.NextDouble() * 360, 26 + (float)rng.NextDouble() * 45,
                    95 + (float)rng.NextDouble() * 40);
                for (int k = 0; k < 5; k++)
                {
                    var puff = Gfx.Make("p", Gfx.Sphere, cloudMat, t);
                    puff.transform.localPosition = new Vector3(k * 3.2f - 6.4f, (float)rng.NextDouble() * 1.6f, (float)rng.NextDouble());
                    float s = 4f + (float)rng.NextDouble() * 4f;
                    puff.transform.localScale = new Vector3(s * 1.4f, s * 0.55f, s);
                }
                clouds.Add(t);
            }
        }

        /// <summary>
        /// Clouds move at 0.5 + 0.15·wind units per second; with wind 10 that is 2. Past x 230 they
        /// jump back 420 to -190, measured in absolute coordinates rather than from mid.
        /// </summary>
        public void Update(float dt, float time)
        {
            foreach (var t in clouds)
            {
                // Unity's overloaded == reports a destroyed transform as null, which covers clouds
                // whose root has been torn down.
                if (t == null) continue;
                var p = t.localPosition;
                p.x += (0.5f + wind * 0.15f) * dt;
                if (p.x > 230) p.x -= 420;
                t.localPosition = p;
            }
            // The yaw swings ±14° at 3 + 0.2·wind rad/s and the roll ±3° at 2.1 rad/s.
            if (flag != null)
                flag.localRotation = Quaternion.Euler(0, Mathf.Sin(time * (3f + wind * 0.2f)) * 14f, Mathf.Sin(time * 2.1f) * 3f);
        }
    }
}
