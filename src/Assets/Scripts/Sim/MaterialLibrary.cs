/*
 * Builds MaterialDef instances in three ways: from a fixed preset table, at random, or by blending
 * two existing materials. M fills a new MaterialDef from positional arguments. Cable and Road then
 * change that same instance and return it, so they can wrap an M call inside the list initializer.
 * Random samples wide-ranging quantities log-uniformly, and Mix interpolates stiffness and
 * strength geometrically. Every path calls Sanitize on each result before returning it, and Random
 * and Mix also set autoPrice.
 */
using System.Collections.Generic;

namespace Puentes.Sim
{
    /// <summary>Biblioteca de materiales: los preseteados más la fábrica de materiales aleatorios y el "mezclador".</summary>
    public static class MaterialLibrary
    {
        /// <summary>
        /// Word lists that Random joins into invented names, with 16 prefixes and 14 suffixes.
        /// </summary>
        private static readonly string[] Prefix = { "Ferro", "Cripto", "Neo", "Titan", "Vulca", "Lumi", "Quarz", "Xeno",
            "Astro", "Nano", "Magma", "Crio", "Bio", "Hiper", "Mitri", "Zafi" };
        private static readonly string[] Suffix = { "lita", "nio", "plex", "rita", "fibra", "ceno", "tanio", "grafo", "mita",
            "lón", "cril", "dur", "flex", "vidrio" };

        /// <summary>
        /// The argument order is density, e (youngGPa), st (tensileMPa), sc (compressMPa), duct,
        /// maxLen, shape, size (sizeCm), costKg, then the r, g, b colour, with metallic, wall and
        /// damping defaulting to 0.1, 0.10 and 0.02. The preset table relies on this order, so
        /// reordering parameters silently changes every preset. Colour and metallic are narrowed to
        /// float.
        /// </summary>
        private static MaterialDef M(string id, string name, string cat, double density, double e, double st, double sc, double duct,
            double maxLen, SectionShape shape, double size, double costKg, double r, double g, double b,
            double metallic = 0.1, double wall = 0.10, double damping = 0.02)
        {
            return new MaterialDef
            {
                id = id, name = name, category = cat, density = density, youngGPa = e, tensileMPa = st, compressMPa = sc,
                ductility = duct, maxLength = maxLen, shape = shape, sizeCm = size, costPerKg = costKg,
                r = (float)r, g = (float)g, b = (float)b, metallic = (float)metallic, wall = wall, damping = damping
            };
        }

        /// <summary>
        /// Changes the given instance and returns it. Preset cables also pass a compression
        /// strength of 1.0 to M.
        /// </summary>
        private static MaterialDef Cable(MaterialDef m) { m.tensionOnly = true; return m; }

        /// <summary>
        /// Forces the Plancha shape whatever shape M was given, and adds the deck width in
        /// centimetres and the friction. The instance is returned for inline use.
        /// </summary>
        private static MaterialDef Road(MaterialDef m, double width, double friction)
        {
            m.drivable = true;
            m.shape = SectionShape.Plancha;
            m.widthCm = width;
            m.friction = friction;
            return m;
        }

        /// <summary>
        /// Every call creates fresh MaterialDef objects through M, so callers can edit the returned
        /// presets without affecting later calls.
        /// </summary>
        public static List<MaterialDef> Presets()
        {
            var list = new List<MaterialDef>
            {
                // ---- Superficies transitables ----
                Road(M("road_wood", "Calzada de madera", "Calzada", 650, 11, 40, 35, 0.015, 2.5, SectionShape.Plancha, 7, 1.1, 0.62, 0.43, 0.24, 0.05, 0.10, 0.05), 120, 0.85),
                Road(M("road_asphalt", "Asfalto sobre acero", "Calzada", 3200, 70, 160, 160, 0.08, 4, SectionShape.Plancha, 5, 2.2, 0.18, 0.19, 0.21, 0.10, 0.10, 0.05), 140, 1.0),
                Road(M("road_steel", "Calzada de acero", "Calzada", 7850, 200, 355, 355, 0.15, 5, SectionShape.Plancha, 3.2, 3.0, 0.42, 0.45, 0.50, 0.70, 0.10, 0.02), 130, 0.75),
                Road(M("road_concrete", "Losa de hormigón", "Calzada", 2500, 35, 22, 55, 0.012, 4, SectionShape.Plancha, 18, 0.9, 0.66, 0.66, 0.63, 0.0, 0.10, 0.05), 140, 0.95),
                Road(M("road_alu", "Calzada de aluminio", "Calzada", 2700, 70, 270, 270, 0.10, 4, SectionShape.Plancha, 4.5, 6.5, 0.76, 0.79, 0.82, 0.80, 0.10, 0.02), 130, 0.70),
                Road(M("road_carbon", "Calzada de carbono", "Calzada", 1600, 110, 600, 500, 0.0, 6, SectionShape.Plancha, 3.5, 32, 0.08, 0.09, 0.10, 0.40, 0.10, 0.02), 130, 0.90),
                Road(M("road_glass", "Pasarela de vidrio", "Calzada", 2500, 70, 45, 300, 0.0, 2.5, SectionShape.Plancha, 8, 4.0, 0.55, 0.85, 0.92, 0.90, 0.10, 0.02), 130, 0.55),
                Road(M("road_ice", "Calzada de hielo", "Calzada", 917, 9, 3, 12, 0.0, 2.0, SectionShape.Plancha, 28, 0.30, 0.80, 0.93, 1.0, 0.80, 0.10, 0.02), 160, 0.12),
                // ---- Naturales ----
                M("wood_pine", "Madera de pino", "Naturales", 500, 11, 40, 35, 0.012, 5, SectionShape.Cuadrada, 12, 2.0, 0.76, 0.57, 0.33, 0.0, 0.10, 0.04),
                M("wood_oak", "Madera de roble", "Naturales", 720, 13, 70, 50, 0.015, 5, SectionShape.Cuadrada, 12, 2.6, 0.52, 0.34, 0.18, 0.0, 0.10, 0.04),
                M("bamboo", "Bambú", "Naturales", 700, 18, 120, 60, 0.020, 5, SectionShape.Tubo, 12, 2.4, 0.72, 0.74, 0.33, 0.0, 0.18, 0.04),
                M("stone", "Piedra sillar", "Naturales", 2600, 50, 6, 90, 0.0, 3, SectionShape.Cuadrada, 30, 0.5, 0.58, 0.55, 0.50, 0.10, 0.10, 0.02),
                M("brick", "Ladrillo", "Naturales", 1900, 15, 2.5, 30, 0.0, 2.5, SectionShape.Cuadrada, 30, 0.45, 0.68, 0.30, 0.22, 0.10, 0.10, 0.02),
                M("ice", "Hielo", "Naturales", 917, 9, 1.5, 8, 0.0, 3, SectionShape.Cuadrada, 30, 0.20, 0.75, 0.90, 1.0, 0.70, 0.10, 0.02),
                // ---- Metales ----
                M("steel", "Acero estructural S355", "Metales", 7850, 200, 355, 355, 0.15, 6, SectionShape.Tubo, 9, 4.0, 0.55, 0.60, 0.68, 0.70, 0.10, 0.02),
                M("steel_hs", "Acero de alta resistencia", "Metales", 7850, 205, 900, 900, 0.09, 8, SectionShape.Tubo, 8, 8.0, 0.75, 0.22, 0.18, 0.60, 0.10, 0.02),
                M("steel_ibeam", "Viga de acero en I", "Metales", 7850, 200, 355, 355, 0.15, 8, SectionShape.PerfilI, 16, 4.2, 0.85, 0.45, 0.10, 0.50, 0.07, 0.02),
                M("stainless", "Acero inoxidable", "Metales", 8000, 193, 520, 520, 0.35, 6, SectionShape.Tubo, 9, 9.0, 0.82, 0.84, 0.86, 0.95, 0.10, 0.02),
                M("cast_iron", "Hierro fundido", "Metales", 7200, 100, 150, 600, 0.0, 4, SectionShape.Tubo, 12, 2.0, 0.24, 0.23, 0.22, 0.50, 0.15, 0.02),
                M("aluminium", "Aluminio 6061", "Metales", 2700, 69, 270, 270, 0.10, 6, SectionShape.Tubo, 11, 9.0, 0.80, 0.82, 0.85, 0.85, 0.08, 0.02),
                M("titanium", "Titanio Ti-6Al-4V", "Metales", 4430, 114, 880, 970, 0.10, 7, SectionShape.Tubo, 8, 38, 0.62, 0.58, 0.68, 0.80, 0.10, 0.02),
                M("copper", "Cobre", "Metales", 8960, 117, 70, 70, 0.40, 4, SectionShape.Tubo, 10, 9.5, 0.87, 0.48, 0.30, 0.90, 0.10, 0.02),
                M("gold", "Oro", "Metales", 19300, 78, 100, 100, 0.45, 3, SectionShape.Maciza, 7, 900, 1.00, 0.80, 0.20, 1.0, 0.10, 0.02),
                // ---- Hormigón ----
                M("concrete", "Hormigón en masa", "Hormigón", 2400, 30, 3.5, 40, 0.0, 4, SectionShape.Cuadrada, 30, 0.35, 0.72, 0.71, 0.68, 0.10, 0.10, 0.02),
                M("concrete_r", "Hormigón armado", "Hormigón", 2500, 35, 25, 50, 0.015, 6, SectionShape.Cuadrada, 24, 0.8, 0.60, 0.60, 0.57, 0.0, 0.10, 0.05),
                M("concrete_uhp", "Hormigón ultra resistente", "Hormigón", 2550, 50, 40, 180, 0.010, 7, SectionShape.Cuadrada, 18, 2.5, 0.42, 0.44, 0.46, 0.10, 0.10, 0.04),
                // ---- Compuestos ----
                M("carbon", "Fibra de carbono", "Compuestos", 1600, 150, 1500, 900, 0.0, 8, SectionShape.Tubo, 7, 40, 0.12, 0.12, 0.14, 0.40, 0.08, 0.015),
                M("gfrp", "Fibra de vidrio", "Compuestos", 1900, 40, 500, 350, 0.0, 6, SectionShape.Tubo, 10, 8.0, 0.55, 0.82, 0.55, 0.20, 0.10, 0.03),
                M("glass", "Vidrio templado", "Compuestos", 2500, 70, 120, 700, 0.0, 4, SectionShape.Tubo, 12, 5.0, 0.6, 0.9, 0.95, 0.95, 0.10, 0.02),
                M("pvc", "Plástico PVC", "Compuestos", 1400, 3, 50, 60, 0.3, 3, SectionShape.Tubo, 14, 2.2, 0.9, 0.9, 0.95, 0.2, 0.10, 0.05),
                M("rubber", "Caucho", "Compuestos", 1100, 0.05, 15, 20, 2.0, 4, SectionShape.Maciza, 14, 3.0, 0.1, 0.1, 0.1, 0.0, 0.10, 0.12),
                M("spring", "Barra elástica (muelle)", "Compuestos", 7800, 2, 80, 80, 0.4, 4, SectionShape.Maciza, 8, 6.0, 0.95, 0.75, 0.1, 0.7, 0.10, 0.06),
                // ---- Cables ----
                Cable(M("cable_steel", "Cable de acero", "Cables", 7850, 160, 1500, 1.0, 0.03, 25, SectionShape.Maciza, 2.4, 7.0, 0.30, 0.32, 0.36, 0.7, 0.10, 0.02)),
                Cable(M("cable_kevlar", "Cable de kevlar", "Cables", 1440, 110, 2800, 1.0, 0.0, 30, SectionShape.Maciza, 1.8, 45, 0.95, 0.8, 0.2, 0.1, 0.10, 0.02)),
                Cable(M("rope_hemp", "Cuerda de cáñamo", "Cables", 900, 5, 60, 1.0, 0.05, 10, SectionShape.Maciza, 5, 2.0, 0.78, 0.66, 0.42, 0.0, 0.10, 0.06)),
                Cable(M("rope_nylon", "Cuerda de nylon", "Cables", 1150, 3, 80, 1.0, 0.2, 15, SectionShape.Maciza, 4.5, 5.0, 0.20, 0.55, 0.95, 0.1, 0.10, 0.08)),
                Cable(M("chain", "Cadena de hierro", "Cables", 7800, 60, 400, 1.0, 0.1, 12, SectionShape.Maciza, 3.5, 3.5, 0.2, 0.2, 0.2, 0.6, 0.10, 0.05)),
                // ---- Fantasía ----
                M("graphene", "Grafeno", "Fantasía", 2200, 1000, 12000, 8000, 0, 15, SectionShape.Tubo, 3, 600, 0.2, 0.25, 0.3, 0.9, 0.10, 0.02),
                M("adamant", "Adamantio", "Fantasía", 9000, 800, 8000, 8000, 0.2, 15, SectionShape.Tubo, 7, 250, 0.55, 0.3, 0.85, 1.0, 0.10, 0.02),
                M("jelly", "Gelatina", "Fantasía", 1050, 0.008, 1.5, 3, 1.5, 3, SectionShape.Cuadrada, 30, 0.8, 0.95, 0.2, 0.4, 0.6, 0.1, 0.15),
                M("cardboard", "Cartón", "Fantasía", 250, 2, 12, 6, 0.01, 3, SectionShape.Cuadrada, 18, 0.5, 0.8, 0.66, 0.45, 0.0, 0.1, 0.08),
            };
            // Sanitize runs on every preset after construction, so whatever it adjusts also
            // applies to the hand-written values above.
            foreach (var m in list) m.Sanitize();
            return list;
        }

        /// <summary>Genera un material aleatorio con nombre inventado.</summary>
        public static MaterialDef Random(System.Random rng)
        {
            var m = new MaterialDef();
            // Next's upper bound is exclusive, so the suffix number ranges from 2 to 998. For
            // example, indices 2 and 2 with 417 give "Neoplex 417".
            m.name = Prefix[rng.Next(Prefix.Length)] + Suffix[rng.Next(Suffix.Length)] + " " + rng.Next(2, 999);
            m.category = "Inventados";
            // The type roll is drawn first, and later it selects among three kinds: below 0.18 a
            // cable (18%), below 0.36 a drivable surface (18%), otherwise a generic bar (64%). The
            // sequence of rng calls fixes the output for a given seed, so reordering these lines
            // changes what a seed produces.
            double roll = rng.NextDouble();
            // Log-uniform sampling makes each order of magnitude between 300 and 10000 equally
            // likely, instead of favouring the top of the range.
            m.density = System.Math.Round(LogRand(rng, 300, 10000));
            m.youngGPa = System.Math.Round(LogRand(rng, 2, 400), 1);
            // A single strength draw feeds both limits, so compression is tensile times a factor
            // from 0.5 to 2. For example, str 200 with a factor of 1.5 gives compressMPa 300.
            double str = LogRand(rng, 15, 2500);
            m.tensileMPa = System.Math.Round(str);
            m.compressMPa = System.Math.Round(str * LogRand(rng, 0.5, 2));
            // There is a 30% chance of zero ductility; otherwise the value is log-uniform between
            // 0.01 and 0.4, rounded to three decimals.
            m.ductility = rng.NextDouble() < 0.3 ? 0.0 : System.Math.Round(LogRand(rng, 0.01, 0.4), 3);
            m.damping = System.Math.Round(0.01 + 0.08 * rng.NextDouble(), 3);
            // A default of 3 to 10 that the cable branch below replaces.
            m.maxLength = System.Math.Round(3.0 + rng.NextDouble() * 7.0);
            m.autoPrice = true;
            if (roll < 0.18)
            {
                // Cable
                m.tensionOnly = true;
                m.shape = SectionShape.Maciza;
                m.sizeCm = System.Math.Round(2.0 + rng.NextDouble() * 6.0, 1);
                // Cables get a longer range of 10 to 30, which overwrites the earlier maxLength.
                m.maxLength = System.Math.Round(10 + rng.NextDouble() * 20);
            }
            else if (roll < 0.36)
            {
                // Superficie transitable
                m.drivable = true;
                m.shape = SectionShape.Plancha;
                // Deck thickness runs from 7 to 27 and width from 100 to 160, both whole numbers.
                m.sizeCm = System.Math.Round(7 + rng.NextDouble() * 20);
                m.widthCm = System.Math.Round(100 + rng.NextDouble() * 60);
                // Friction runs from 0.3 to 1.3, rounded to two decimals.
                m.friction = System.Math.Round(0.3 + rng.NextDouble(), 2);
            }
            else
            {
                // Next(4) yields 0 to 3, cast straight to the SectionShape enum, so the shapes
                // reachable here follow the enum's declaration order.
                m.shape = (SectionShape)rng.Next(4);
                m.sizeCm = System.Math.Round(8 + rng.NextDouble() * 28);
                // The wall fraction runs from 0.06 to 0.20. Only generic bars set it; cables and
                // decks keep the MaterialDef default.
                m.wall = System.Math.Round(0.06 + rng.NextDouble() * 0.14, 2);
            }
            // Each colour channel stays within 0.15 to 0.95.
            m.r = (float)(0.15 + 0.8 * rng.NextDouble());
            m.g = (float)(0.15 + 0.8 * rng.NextDouble());
            m.b = (float)(0.15 + 0.8 * rng.NextDouble());
            m.metallic = (float)rng.NextDouble();
            m.Sanitize();
            return m;
        }

        /// <summary>El "mezclador": interpola propiedades entre dos materiales. t = 0 → a, t = 1 → b.
        /// Añade un poco de resistencia extra en las mezclas a medias y deja el precio automático.</summary>
        public static MaterialDef Mix(MaterialDef a, MaterialDef b, double t)
        {
            // Clamping keeps the interpolation and the boost below inside the two endpoints.
            t = MathD.Clamp(t, 0, 1);
            // At exactly t = 0.5 the base is b. Cloning leaves both source materials unmodified.
            var m = (t < 0.5 ? a : b).Clone();   // lo no interpolable (tipo, forma…) se elige del más cercano
            // The id is cleared so the blend is not confused with the preset it was cloned from.
            m.id = "";
            var partsA = a.name.Split(' ');
            var partsB = b.name.Split(' ');
            // The name uses the last word of each source name. For example, "Madera de pino" and
            // "Acero estructural S355" give "Mezcla pino-S355".
            m.name = "Mezcla " + partsA[partsA.Length - 1] + "-" + partsB[partsB.Length - 1];
            m.category = "Inventados";
            m.density = System.Math.Round(Lerp(a.density, b.density, t));
            // A geometric blend weights the smaller value more. For Young's moduli of 11 and 200
            // at t = 0.5 it gives sqrt(2200) ≈ 46.9, where a linear blend would give 105.5.
            m.youngGPa = System.Math.Round(Geo(a.youngGPa, b.youngGPa, t), 3);
            // The boost is 1 at both endpoints and peaks at 1 + 0.32·0.25 = 1.08 when t = 0.5.
            double boost = 1 + 0.32 * t * (1 - t);   // sinergia en las mezclas a medias
            m.tensileMPa = System.Math.Round(Geo(a.tensileMPa, b.tensileMPa, t) * boost, 2);
            // For example, the steel cable's compression of 1.0 blended with S355 steel's 355 at t
            // = 0.5 gives sqrt(355)·1.08 ≈ 20.35.
            m.compressMPa = System.Math.Round(Geo(a.compressMPa, b.compressMPa, t) * boost, 2);
            m.ductility = System.Math.Round(Lerp(a.ductility, b.ductility, t), 4);
            // Unlike the fields above, hardening, damping and friction are not rounded.
            m.hardening = Lerp(a.hardening, b.hardening, t);
            m.damping = Lerp(a.damping, b.damping, t);
            m.maxLength = System.Math.Round(Lerp(a.maxLength, b.maxLength, t), 1);
            m.friction = Lerp(a.friction, b.friction, t);
            m.r = (float)Lerp(a.r, b.r, t);
            m.g = (float)Lerp(a.g, b.g, t);
            m.b = (float)Lerp(a.b, b.b, t);
            m.metallic = (float)Lerp(a.metallic, b.metallic, t);
            m.autoPrice = true;
            m.Sanitize();
            return m;
        }

        /// <summary>
        /// The value is not clamped here; Mix clamps t before calling.
        /// </summary>
        private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }

        /// <summary>Media geométrica (para magnitudes con muchos órdenes de magnitud, como el módulo de Young).</summary>
        private static double Geo(double a, double b, double t)
        {
            // This is equivalent to a^(1−t)·b^t, because it interpolates the logarithms and
            // exponentiates the result.
            return System.Math.Exp(Lerp(System.Math.Log(a), System.Math.Log(b), t));
        }

        /// <summary>Valor aleatorio con distribución logarítmica entre a y b.</summary>
        private static double LogRand(System.Random r, double a, double b)
        {
            // The result is uniform in log space. For example, a = 2, b = 400 and a draw of 0.5
            // give sqrt(800) ≈ 28.3, the geometric midpoint rather than the linear 201.
            return System.Math.Exp(System.Math.Log(a) + r.NextDouble() * (System.Math.Log(b) - System.Math.Log(a)));
        }
    }
}
