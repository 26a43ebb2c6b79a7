/*
 * Builds Unity meshes for a simulated Vehicle and moves their transforms to follow it. For each
 * body, the constructor fills a fresh builder through Shape and builds one body mesh under its own
 * child transform. It then builds one wheel mesh per wheel, placed directly under Root. Shape and
 * its helpers (Poly, Rect, Bar, Lights, Cab, Rider) all write into the shared builder field b and
 * read the shared L, H, B and W fields, so they only make sense while the constructor is working
 * on one body. Sync later relies on the bodies list and the flat wheels list having been filled in
 * the same body-then-wheel order. Destroy releases Root and every mesh built here.
 */
using System.Collections.Generic;
using UnityEngine;
using Puentes.Sim;

namespace Puentes.Game
{
    /// <summary>Vista de un Vehicle de la simulación: una mesh por carrocería y, por rueda, una mesh
    /// (cuerpo de rueda + radios). Cada carrocería es una sección a lo largo de X extruida en Z: se
    /// definen formas (barras, "rects" y polígonos) y se extruyen.</summary>
    public class VehicleView
    {
        /// <summary>
        /// Root is created under the given parent with its local pose kept; body and wheel
        /// transforms are positioned relative to it.
        /// </summary>
        public readonly GameObject Root;
        readonly Vehicle vehicle;
        /// <summary>
        /// b, L, H, B and W are per-body working state. The constructor resets them before calling
        /// Shape for each body.
        /// </summary>
        Gfx.Builder b;
        float L;
        float H;
        /// <summary>
        /// B is the body's bottom height: Poly places v = 0 at this height.
        /// </summary>
        float B;
        /// <summary>
        /// W is half the section width, so Poly's z range of -W·factor to W·factor with factor 1
        /// spans the full width from Width.
        /// </summary>
        float W;
        /// <summary>
        /// bodies is indexed like vehicle.bodies; wheels holds all wheels of all bodies, in body
        /// order.
        /// </summary>
        readonly List<Transform> bodies = new List<Transform>();
        readonly List<Transform> wheels = new List<Transform>();
        /// <summary>
        /// Every mesh built here is kept so that Destroy can free it explicitly, in addition to
        /// destroying Root.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>();

        /// <summary>
        /// A fixed palette shared by every style; the paint and accent colours come from the
        /// vehicle definition instead.
        /// </summary>
        static readonly Color Glass = new Color(0.25f, 0.45f, 0.6f);
        static readonly Color Dark = new Color(0.09f, 0.09f, 0.1f);
        static readonly Color Chrome = new Color(0.75f, 0.77f, 0.8f);
        static readonly Color White = new Color(0.95f, 0.95f, 0.95f);
        static readonly Color Red = new Color(0.85f, 0.07f, 0.05f);
        static readonly Color Lamp = new Color(1f, 0.93f, 0.6f);

        public VehicleView(Vehicle v, Transform parent)
        {
            vehicle = v;
            Root = new GameObject(v.def.name);
            Root.transform.SetParent(parent, false);
            // The paint colour comes from the vehicle definition and is shared by all of its
            // bodies.
            var paint = new Color(v.def.r, v.def.g, v.def.b);
            for (int bi = 0; bi < v.bodies.Count; bi++)
            {
                var body = v.bodies[bi];
                var bt = new GameObject("cuerpo").transform;
                bt.SetParent(Root.transform, false);
                // A new builder is created per body, so each body ends up with its own mesh.
                b = new Gfx.Builder();
                L = (float)body.def.length;
                H = (float)body.def.height;
                B = (float)body.def.bottom;
                // Example: a Sedan gives Width 1.85, so W = 0.925 and full-width shapes run from z
                // = -0.925 to 0.925.
                W = Width(body.def.style, L) * 0.5f;
                Shape(body.def.style, paint);
                var mesh = b.Build();
                meshes.Add(mesh);
                // The material is given white; the colours that tell the parts apart are the ones
                // Shape passes to the builder.
                Gfx.Make("malla", mesh, Gfx.Lit(Color.white, 0.35f, 0f), bt);
                bodies.Add(bt);
                foreach (var w in body.wheels)
                {
                    float rr = (float)w.def.radius;
                    var wb = new Gfx.Builder();
                    // Wheels sit 5 cm inside the body's side faces, clamped to at least zero. For
                    // a Sedan, half = 0.925 - 0.05 = 0.875.
                    float half = Mathf.Max(0f, Width(body.def.style, L) * 0.5f - 0.05f);
                    // Tyre width is 0.65 times the radius, kept within 0.12–0.9. A 0.35 radius
                    // gives 0.2275; a 0.1 radius gives 0.065, which is raised to 0.12.
                    float wire = Mathf.Clamp(rr * 0.65f, 0.12f, 0.9f);
                    // Moto and Bici get one narrow wheel centred at z = 0. Every other style gets
                    // a left and a right wheel merged into a single mesh, so one transform turns
                    // both.
                    if (body.def.style == BodyStyle.Moto || body.def.style == BodyStyle.Bici) WheelMesh(wb, rr, 0f, 0.14f);
                    else { WheelMesh(wb, rr, -half, wire); WheelMesh(wb, rr, half, wire); }
                    var wm = wb.Build();
                    meshes.Add(wm);
                    // The wheel is parented to Root, not to the body transform, so Sync sets it
                    // from the wheel's own position in the same space as the bodies.
                    var go = Gfx.Make("rueda", wm, Gfx.Lit(Color.white, 0.2f, 0f), Root.transform);
                    wheels.Add(go.transform);
                }
            }
            // Called once here so the first frame already shows the simulated pose rather than
            // everything at the origin.
            Sync();
        }

        // Anchura de la sección (a lo largo de Z) por estilo; el resto crece algo con la longitud.
        static float Width(BodyStyle s, float length) => s switch
        {
            BodyStyle.Sedan => 1.85f,
            BodyStyle.Compacto => 1.85f,
            BodyStyle.Deportivo => 1.85f,
            BodyStyle.Formula => 1.85f,
            BodyStyle.Bici => 0.30f,
            BodyStyle.Moto => 0.50f,
            BodyStyle.Minero => 3.9f,
            BodyStyle.Tanque => 3.2f,
            BodyStyle.Monstruo => 3.0f,
            _ => Mathf.Clamp(1.6f + length * 0.09f, 1.7f, 2.7f),
        };

        // Rueda: neumático negro, llanta cromada y radios (tres láminas cruzadas). Si la rueda gira, el giro
        // se ve.
        static void WheelMesh(Gfx.Builder m, float r, float z, float width)
        {
            // Layers from the outside in: tyre (radius r, 18 sides), chrome rim (0.58r), grey hub
            // (0.44r). Each inner layer sticks out a little further in z, so the end faces of
            // overlapping layers never lie in the same plane.
            m.Extrude(Circle(r, 18), z - width / 2, z + width / 2, Dark);
            m.Extrude(Circle(r * 0.58f, 14), z - width / 2 - 0.02f, z + width / 2 + 0.02f, Chrome);
            m.Extrude(Circle(r * 0.44f, 10), z - width / 2 - 0.025f, z + width / 2 + 0.025f, new Color(0.35f, 0.36f, 0.4f));
            // Three bars at 0°, 60° and 120° cross at the centre, so they show six spoke arms.
            // Each bar spans 1.1r end to end and is 0.14r thick.
            for (int sp = 0; sp < 3; sp++)
            {
                float ang = sp * Mathf.PI / 3f;
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r * 0.55f;
                var nside = new Vector2(-dir.y, dir.x).normalized * r * 0.07f;
                // Each spoke also sticks out 0.001 further than the one before, so the crossing
                // spokes' end faces stay at different depths.
                m.Extrude(new[] { -dir - nside, dir - nside, dir + nside, -dir + nside },
                    z - width / 2 - 0.035f - sp * 0.001f, z + width / 2 + 0.035f + sp * 0.001f, Chrome);
            }
        }

        /// <summary>
        /// Returns n points evenly spaced counter-clockwise, starting at (r, 0).
        /// </summary>
        static Vector2[] Circle(float r, int n)
        {
            var p = new Vector2[n];
            for (int i = 0; i < n; i++) p[i] = new Vector2(Mathf.Cos(i * Mathf.PI * 2f / n), Mathf.Sin(i * Mathf.PI * 2f / n)) * r;
            return p;
        }

        /// <summary>
        /// uv holds (u, v) pairs. u is a fraction of the length measured from the body centre, so
        /// -0.5..0.5 covers the whole body. v is a fraction of the height above B. Example: L = 4,
        /// H = 1.5, B = 0.3, (0.5, 0.42) becomes (2, 0.93). Any odd trailing value is ignored. A
        /// widthFactor just above 1 makes windows and stripes stand out past the body's side faces.
        /// </summary>
        void Poly(Color c, float widthFactor, params float[] uv)
        {
            var p = new Vector2[uv.Length / 2];
            for (int i = 0; i < p.Length; i++) p[i] = new Vector2(uv[i * 2] * L, B + uv[i * 2 + 1] * H);
            b.Extrude(p, -W * widthFactor, W * widthFactor, c);
        }

        /// <summary>
        /// Takes two opposite corners in the same normalized units and passes them to Poly as four
        /// corners in order.
        /// </summary>
        void Rect(Color c, float widthFactor, float u0, float v0, float u1, float v1) => Poly(c, widthFactor, u0, v0, u1, v0, u1, v1, u0, v1);

        // Barra de sección constante entre dos puntos del marco: dibuja la arista gruesa en cualquier
        // ángulo, a diferencia de Rect que es solo axis-aligned.
        void Bar(Color c, Vector2 a, Vector2 d, float thick, float halfZ)
        {
            // Unlike Poly, a and d are taken as raw coordinates, so callers scale them with L, H
            // and B themselves. thick is the full cross width; halfZ is half the depth.
            var perp = new Vector2(-(d - a).y, (d - a).x).normalized * thick * 0.5f;
            b.Extrude(new[] { a - perp, d - perp, d + perp, a + perp }, -halfZ, halfZ, c);
        }

        void Lights(float v)
        {
            // The lamps reach 0.008 of the length past each end (u = ±0.508), so they show on the
            // nose and tail. +u is the front, which gets the lamp colour; -u gets red.
            Rect(Lamp, 0.98f, 0.488f, v, 0.508f, v + 0.09f);   // morro
            Rect(Red, 0.98f, -0.508f, v, -0.488f, v + 0.09f);  // popa
        }

        // Cabina (camión/bomberos): cuadrada, con ventana y luces.
        void Cab(Color paint, float u0, float u1, float top)
        {
            // The cab's front is vertical up to 55% of top, then slopes back over the last 12% of
            // the cab's span. For Camion (u0 = .23, u1 = .5, top = .92), the slope runs from (.5,
            // .506) to (.4676, .92).
            Poly(paint, 1f, u0, 0.05f, u1, 0.05f, u1, top * 0.55f, u1 - (u1 - u0) * 0.12f, top, u0, top);
            // The window runs from 32% to 95% of the cab span at the bottom, and from 56% to 90%
            // of top in height.
            Poly(Glass, 1.012f, u0 + (u1 - u0) * 0.32f, top * 0.56f, u1 - (u1 - u0) * 0.05f, top * 0.56f, u1 - (u1 - u0) * 0.15f, top * 0.9f, u0 + (u1 - u0) * 0.32f, top * 0.9f);
            Lights(0.14f);
        }

        void Shape(BodyStyle style, Color paint)
        {
            // Multiplying a Color also scales its alpha, so alpha is set back to 1 after
            // darkening.
            var accent = paint * 0.7f; accent.a = 1f;
            // Every BodyStyle value has a case. Shapes are drawn in order, and the ones meant to
            // show over the body use a width factor above 1.
            switch (style)
            {
                case BodyStyle.Sedan: // berlina clásica, tres volúmenes: morro bajo, pilar A inclinado, cola escalonada
                    Poly(paint, 1f, -.5f, .05f, .5f, .05f, .5f, .42f, .27f, .55f, .1f, .98f, -.2f, .98f, -.34f, .6f, -.5f, .55f);
                    Poly(Glass, 1.012f, -.29f, .61f, -.19f, .9f, -.06f, .9f, -.06f, .6f);
                    Poly(Glass, 1.012f, -.03f, .6f, -.03f, .9f, .09f, .9f, .22f, .57f);
                    Lights(.28f);
                    break;
                case BodyStyle.Compacto: // hatchback: techo largo que cae atrás
                    Poly(paint, 1f, -.5f, .05f, .5f, .05f, .5f, .45f, .26f, .56f, .08f, 1f, -.38f, 1f, -.5f, .6f);
                    Poly(Glass, 1.012f, -.42f, .62f, -.35f, .91f, -.12f, .91f, -.12f, .62f);
                    Poly(Glass, 1.012f, -.07f, .6f, -.07f, .91f, .07f, .91f, .21f, .58f);
                    Lights(.3f);
                    break;
                case BodyStyle.Deportivo: // GT pegado al suelo
                    Poly(paint, 1f, -.5f, .08f, .5f, .08f, .5f, .30f, .18f, .56f, -.02f, .95f, -.24f, .92f, -.38f, .62f, -.5f, .62f);
                    Poly(Glass, 1.012f, -.26f, .62f, -.19f, .84f, -.01f, .86f, .13f, .56f);
                    Rect(accent, 1.02f, -.5f, .74f, -.4f, .82f);          // alerón
                    Rect(Dark, .8f, -.47f, .6f, -.45f, .75f);
                    Rect(White, 1.006f, -.5f, .30f, .35f, .35f);          // raya lateral
                    Lights(.22f);
                    break;
                case BodyStyle.Suv: // cuadrado y alto
                    Poly(paint, 1f, -.5f, .05f, .5f, .05f, .5f, .50f, .28f, .58f, .16f, 1f, -.48f, 1f, -.5f, .55f);
                    Rect(Glass, 1.012f, -.44f, .62f, -.23f, .9f);
                    Rect(Glass, 1.012f, -.19f, .62f, -.02f, .9f);
                    Poly(Glass, 1.012f, .02f, .62f, .02f, .9f, .15f, .9f, .24f, .62f);
                    Rect(Dark, .9f, -.4f, 1.00f, .05f, 1.04f);            // barras de techo
                    Rect(Dark, 1.02f, -.5f, .05f, .5f, .17f);             // paso de rueda
                    Lights(.32f);
                    break;
                case BodyStyle.Pickup: // cabina + caja abierta detrás
                    Poly(paint, 1f, -.5f, .05f, .5f, .05f, .5f, .50f, .30f, .58f, .18f, 1f, -.07f, 1f, -.09f, .55f, -.5f, .55f);
                    Rect(Dark, .92f, -.47f, .50f, -.12f, .56f);           // zócalo de la caja a la vista
                    Poly(Glass, 1.012f, -.04f, .62f, -.04f, .9f, .17f, .9f, .26f, .62f);
                    Rect(Dark, 1.02f, -.5f, .05f, .5f, .16f);
                    Lights(.32f);
                    break;
                case BodyStyle.Monstruo: // camión subido en ruedazas: cabina, estribos y faros
                    Poly(paint, 1f, -.5f, .15f, .5f, .15f, .5f, .55f, .28f, .64f, .15f, 1f, -.14f, 1f, -.16f, .62f, -.5f, .62f);
                    Poly(Glass, 1.012f, -.11f, .66f, -.11f, .91f, .13f, .91f, .23f, .66f);
                    Poly(Lamp, 1.008f, -.35f, .25f, -.1f, .25f, .02f, .4f, -.12f, .4f, .1f, .55f, -.18f, .38f, -.06f, .38f);
                    Rect(Chrome, .7f, -.45f, 0f, .45f, .15f);             // estribos
                    Rect(Chrome, .9f, -.17f, 1f, -.13f, 1.18f);           // soporte de faros
                    Rect(Lamp, .5f, -.19f, 1.14f, -.12f, 1.24f);          // faros
                    Lights(.38f);
                    break;
                case BodyStyle.Furgoneta:
                case BodyStyle.Ambulancia: // prisma alto, morro chato
                    // The ambulance body is always white, whatever paint colour is set; only
                    // Furgoneta uses paint here.
                    Poly(style == BodyStyle.Ambulancia ? White : paint, 1f, -.5f, .03f, .5f, .03f, .5f, .38f, .40f, .55f, .28f, .98f, -.5f, .98f);
                    Poly(Glass, 1.012f, .17f, .52f, .17f, .86f, .28f, .86f, .385f, .52f);
                    if (style == BodyStyle.Ambulancia)
                    {
                        Rect(Red, 1.006f, -.5f, .30f, .46f, .38f);        // franja
                        Rect(Red, 1.012f, -.24f, .52f, -.20f, .82f);      // cruz
                        Rect(Red, 1.014f, -.285f, .63f, -.155f, .71f);
                        Rect(Red, .45f, .12f, .98f, .17f, 1.07f);         // luces
                        Rect(new Color(0.1f, 0.35f, 1f), .45f, .06f, .98f, .11f, 1.07f);
                    }
                    else Rect(accent, 1.006f, -.46f, .40f, .10f, .55f);
                    Lights(.18f);
                    break;
                case BodyStyle.Autobus: // alargado con fila de ventanas y franja
                    Poly(paint, 1f, -.5f, .02f, .5f, .02f, .5f, .90f, .47f, 1f, -.5f, 1f);
                    // wx takes the values -.46, -.35, …, .20, which gives seven side windows
                    // before reaching .3.
                    for (float wx = -.46f; wx < .3f; wx += .11f) Rect(Glass, 1.012f, wx, .5f, wx + .09f, .84f);
                    Rect(Glass, 1.012f, .36f, .40f, .49f, .86f);
                    Rect(Dark, 1.014f, .31f, .06f, .345f, .84f);          // puerta
                    Rect(White, 1.006f, -.5f, .34f, .30f, .40f);          // franja baja
                    Rect(Dark, 1.008f, -.5f, .02f, .5f, .10f);
                    Lights(.14f);
                    break;
                case BodyStyle.Camion: // cabina y caja separadas
                    Rect(Dark, .65f, -.5f, .04f, .5f, .17f);
                    Cab(paint, .23f, .5f, .92f);
                    Rect(White, 1.02f, -.5f, .18f, .19f, 1.00f);
                    Rect(paint, 1.028f, -.47f, .45f, .16f, .60f);         // logo
                    break;
                case BodyStyle.Bomberos: // cabina roja cuadrada y caja corta con franja
                    Rect(Dark, .65f, -.5f, .04f, .5f, .17f);
                    Cab(Red, .20f, .5f, .9f);
                    Rect(Red, 1.00f, -.5f, .15f, .18f, .70f);
                    Rect(White, 1.012f, -.5f, .32f, .18f, .37f);          // franja reflectante
                    // ex takes the values -.45, -.32, -.19, -.06, .07, which gives five chrome
                    // lockers.
                    for (float ex = -.45f; ex < .1f; ex += .13f) Rect(Chrome, 1.014f, ex, .42f, ex + .09f, .64f);
                    Rect(Chrome, .55f, -.48f, .82f, .30f, .85f);          // escalera
                    Rect(Chrome, .55f, -.48f, .95f, .30f, .98f);
                    // rx steps by .055 from -.46 while below .30, which gives fourteen thin ladder
                    // rungs.
                    for (float rx = -.46f; rx < .30f; rx += .055f) Rect(Chrome, .5f, rx, .84f, rx + .012f, .96f);
                    Rect(new Color(0.1f, 0.35f, 1f), .5f, .32f, .90f, .37f, .98f);
                    break;
                case BodyStyle.Volquete: // cabina + caja basculante
                    Rect(Dark, .7f, -.5f, .04f, .5f, .20f);
                    Cab(paint, .24f, .5f, .9f);
                    Poly(accent, 1.03f, -.5f, .38f, -.42f, .22f, .16f, .22f, .2f, .78f, -.5f, .78f);
                    Poly(new Color(0.45f, 0.33f, 0.2f), .9f, -.47f, .77f, .17f, .77f, .02f, .95f, -.12f, .88f, -.24f, 1f); // carga
                    break;
                case BodyStyle.Cisterna: // depósito cilíndrico (vista de lado, abombado) con aros
                    Rect(Dark, .65f, -.5f, .04f, .5f, .20f);
                    Cab(Red, .27f, .5f, .9f);
                    Poly(paint, .92f, -.5f, .35f, -.47f, .24f, .2f, .24f, .23f, .35f, .23f, .75f, .2f, .86f, -.47f, .86f, -.5f, .75f);
                    // rx takes the values -.38, -.21, -.04, .13, which gives four rings around the
                    // tank.
                    for (float rx = -.38f; rx < .2f; rx += .17f) Rect(Chrome, .94f, rx, .23f, rx + .018f, .87f);
                    Rect(Red, .935f, -.49f, .52f, .22f, .58f);            // franja
                    break;
                case BodyStyle.Cabeza: // cabeza tractora: cabina y apoyo del semirremolque
                    Rect(Dark, .65f, -.5f, .03f, .5f, .17f);
                    Poly(paint, 1f, -.03f, .1f, .5f, .1f, .5f, .52f, .34f, .58f, .30f, 1f, -.03f, 1f);
                    Poly(Glass, 1.012f, .08f, .62f, .08f, .9f, .27f, .90f, .31f, .62f);
                    Rect(Chrome, .95f, -.08f, .35f, -.055f, 1.08f);
                    Rect(Dark, .8f, -.42f, .17f, -.20f, .22f);            // quinta rueda
                    Lights(.18f);
                    break;
                case BodyStyle.Remolque: // la caja sola, sin cabina delante
                    Rect(Dark, .65f, -.5f, .0f, .5f, .10f);
                    Rect(White, 1.02f, -.5f, .09f, .5f, 1.00f);
                    Rect(paint, 1.028f, -.46f, .40f, .46f, .56f);
                    Rect(Red, 1.03f, -.508f, .12f, -.49f, .20f);
                    break;
                case BodyStyle.Contenedor: // caja alta con ondulado
                    Rect(Dark, .65f, -.5f, .0f, .5f, .13f);
                    Rect(paint, 1.00f, -.49f, .12f, .49f, .98f);
                    // ox steps by .07 from -.46 while below .46, which gives fourteen ribs of
                    // corrugation.
                    for (float ox = -.46f; ox < .46f; ox += .07f) Rect(accent, 1.012f, ox, .16f, ox + .022f, .94f);
                    Rect(Red, 1.03f, -.508f, .12f, -.49f, .20f);
                    break;
                case BodyStyle.Tanque: // carroza baja tipo carro de combate, con torreta
                    // The hull outline dips to v = -.12, so this mesh reaches below the bottom
                    // line B.
                    Poly(Dark, 1f, -.5f, .10f, -.42f, -.12f, .42f, -.12f, .5f, .14f, .44f, .32f, -.46f, .32f);
                    Poly(paint, .86f, -.5f, .30f, .5f, .30f, .40f, .55f, -.46f, .55f);
                    Poly(accent, .6f, -.24f, .54f, .18f, .54f, .10f, .86f, -.18f, .86f);
                    Rect(accent, .09f, .12f, .66f, .74f, .75f);
                    Rect(Dark, .13f, .7f, .64f, .75f, .77f);
                    Rect(accent, .2f, -.15f, .86f, -.05f, .95f);
                    Rect(Dark, .02f, -.22f, .86f, -.215f, 1.35f);
                    break;
                case BodyStyle.Tractor: // agrícola: capó, cabina alta acristalada
                    Poly(paint, .55f, -.1f, .15f, .5f, .15f, .5f, .52f, -.1f, .58f);
                    Rect(Dark, .56f, .47f, .20f, .505f, .48f);
                    Rect(paint, .9f, -.46f, .22f, -.06f, .50f);
                    Rect(Glass, .7f, -.42f, .50f, -.10f, .92f);
                    Rect(Dark, .74f, -.43f, .49f, -.405f, .92f);
                    Rect(Dark, .74f, -.115f, .49f, -.09f, .92f);
                    Rect(White, .8f, -.46f, .92f, -.05f, 1f);
                    Rect(Dark, .07f, .2f, .52f, .23f, 1.05f);             // chimenea
                    break;
                case BodyStyle.Formula: // monoplaza abierto con alerones
                    Poly(paint, .45f, -.38f, .1f, .30f, .1f, .5f, .18f, .5f, .26f, .12f, .5f, -.06f, .52f, -.18f, .85f, -.34f, .6f);
                    Rect(paint, .85f, -.28f, .1f, .08f, .36f);             // pontones (sin ocultar las ruedas)
                    Rect(Dark, 1.05f, .38f, .06f, .50f, .13f);
                    Rect(Dark, 1f, -.5f, .72f, -.38f, .84f);               // alerón trasero
                    Rect(accent, .12f, -.46f, .25f, -.42f, .72f);
                    // The helmet's radius scales with H, while its z depth is fixed at ±0.2
                    // regardless of body width.
                    b.Extrude(Offset(Circle(H * .17f, 10), new Vector2(-.03f * L, B + .68f * H)), -.2f, .2f, White); // casco
                    break;
                case BodyStyle.Grua: // camión-grúa: carrocería y pluma
                    Rect(Dark, .75f, -.5f, .05f, .5f, .2f);
                    Rect(paint, 1f, -.5f, .18f, .5f, .42f);
                    Cab(paint, .28f, .5f, .85f);
                    Rect(accent, .9f, -.38f, .42f, -.08f, .68f);
                    Rect(Glass, .92f, -.16f, .48f, -.09f, .64f);
                    Poly(paint, .25f, -.42f, .66f, -.34f, .6f, .46f, 1.05f, .44f, 1.15f); // pluma
                    // A vertical bar at 0.45 of the length, hanging from 1.08H down to 0.80H.
                    Bar(Dark, new Vector2(.45f * L, B + 1.08f * H), new Vector2(.45f * L, B + .80f * H), .06f, .05f); // cable
                    Rect(Chrome, .3f, 0.43f, .72f, 0.47f, 0.82f);
                    break;
                case BodyStyle.Minero: // dumper gigante de minas a cielo abierto
                    Rect(Dark, .55f, -.46f, .05f, .48f, .30f);
                    Poly(paint, 1.02f, -.50f, .62f, -.36f, .30f, .14f, .30f, .24f, .72f, .46f, .90f, .44f, .96f, .2f, .84f, .18f, .8f, -.50f, .86f); // caja basculante
                    Poly(new Color(0.34f, 0.3f, 0.27f), .85f, -.46f, .83f, .15f, .80f, -.02f, .99f, -.18f, .90f, -.30f, 1.02f); // carga (mineral)
                    Rect(accent, .6f, .22f, .28f, .50f, .50f);             // chasis bajo
                    Rect(paint, .35f, .27f, .50f, .42f, .78f);             // cabina
                    Rect(Glass, .37f, .34f, .58f, .415f, .73f);
                    Lights(.34f);
                    break;
                case BodyStyle.Moto: // depósito, horquilla delantera y basculante
                    Poly(paint, .55f, -.28f, .28f, .12f, .20f, .30f, .45f, .16f, .56f, -.02f, .45f, -.34f, .48f); // depósito+carenado
                    Rect(Dark, .5f, -.2f, .18f, .12f, .26f);               // bastidor
                    // The lower ends use y = -.38 as a raw coordinate, not scaled by H or offset
                    // by B, while the upper ends follow the body's proportions.
                    Bar(Chrome, new Vector2(.38f * L, -.38f), new Vector2(.20f * L, B + .68f * H), .08f, .10f);  // horquilla
                    Bar(Chrome, new Vector2(-.38f * L, -.38f), new Vector2(-.10f * L, B + .25f * H), .08f, .12f); // basculante
                    Rider(Dark, -.12f, .45f); // piloto agachado, brazos al manillar
                    break;
                case BodyStyle.Bici: // cuadro de bici: triángulo de tubos
                    {
                        // Only the wheel spacing scales with L; every other point of the frame is
                        // a fixed coordinate.
                        float fx = L * .34f; // distancia del centro a cada rueda
                        var rearW = new Vector2(-fx, -.55f);
                        var frontW = new Vector2(fx, -.55f);
                        var crank = new Vector2(-.05f, -.5f);
                        var seat = new Vector2(-.22f, .02f);
                        var head = new Vector2(.35f, .02f);
                        // Each tube's halfZ grows by 0.001, so the overlapping tube ends at the
                        // joints sit at different depths.
                        Bar(paint, rearW, crank, .05f, .030f);
                        Bar(paint, crank, seat, .05f, .031f);
                        Bar(paint, seat, rearW, .05f, .032f);
                        Bar(paint, crank, head, .05f, .033f);
                        Bar(paint, seat, head, .05f, .034f);
                        Bar(paint, head, frontW, .05f, .035f);
                        Bar(Dark, head, head + new Vector2(-.04f, .18f), .05f, .2f); // potencia
                        Rider(Dark, -.14f, .38f);
                        break;
                    }
            }
        }

        /// <summary>
        /// Changes the given array in place and returns that same array.
        /// </summary>
        static Vector2[] Offset(Vector2[] p, Vector2 o) { for (int i = 0; i < p.Length; i++) p[i] += o; return p; }

        // Figura sentada: torso y brazos agarrados al manillar + piernas y cabeza con casco. Tronco, brazos
        // y piernas como barras gruesas, casco como disco.
        void Rider(Color suit, float u, float v)
        {
            // Only the hip follows the body's proportions; limb and helmet offsets are fixed
            // sizes, so the rider stays the same size on any frame.
            var hip = new Vector2(u * L, B + v * H);
            var shoulder = hip + new Vector2(.28f, .45f);
            Bar(suit, hip, shoulder, .24f, .17f);                                  // torso
            Bar(suit, shoulder, shoulder + new Vector2(.34f, -.22f), .10f, .20f);  // brazos agarrados al manillar
            Bar(new Color(.15f, .25f, .5f), hip, hip + new Vector2(.32f, -.18f), .14f, .15f);  // muslo
            Bar(new Color(.15f, .25f, .5f), hip + new Vector2(.32f, -.18f), hip + new Vector2(.22f, -.55f), .11f, .14f); // pantorrilla
            b.Extrude(Offset(Circle(.17f, 12), shoulder + new Vector2(.1f, .24f)), -.14f, .14f, new Color(.95f, .8f, .1f)); // casco
        }

        /// <summary>Actualiza las transformadas a partir del estado del Vehicle (llamado cada frame).</summary>
        public void Sync()
        {
            // wi walks the flat wheels list in the order the constructor filled it. This requires
            // vehicle.bodies and each body's wheels to keep the same count and order as at
            // construction.
            int wi = 0;
            for (int bi = 0; bi < vehicle.bodies.Count; bi++)
            {
                var body = vehicle.bodies[bi];
                bodies[bi].localPosition = new Vector3((float)body.p.x, (float)body.p.y, 0f);
                // body.angle is in radians and becomes a rotation about Z; body.p lies in the same
                // space as Root's children.
                bodies[bi].localRotation = Quaternion.Euler(0, 0, (float)(body.angle * Mathf.Rad2Deg));
                foreach (var w in body.wheels)
                {
                    var t = wheels[wi++];
                    t.localPosition = new Vector3((float)w.p.x, (float)w.p.y, 0f);
                    // The wheel angle is negated and reduced by % 360 in double precision before
                    // the cast to float. This keeps a large accumulated angle small enough that
                    // the float keeps its precision.
                    t.localRotation = Quaternion.Euler(0, 0, (float)(-w.angle * Mathf.Rad2Deg % 360.0));
                }
            }
        }

        public void Destroy()
        {
            // Destroying Root takes the body and wheel objects with it; the meshes are then
            // destroyed one by one.
            Object.Destroy(Root);
            foreach (var m in meshes) Object.Destroy(m);
        }
    }
}
