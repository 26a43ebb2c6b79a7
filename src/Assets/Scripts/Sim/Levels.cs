/*
 * Describes each challenge as plain data and derives from it both the anchors a new design starts
 * with and the terrain boxes for the simulation. Campaign builds twelve levels: L supplies the
 * defaults, a few geometry or weather fields are overridden, and Ref attaches the reference design
 * and budget factor. Anchors and BuildTerrain both read pierX and pierY in step, and both use
 * rightY as the height of the right shore. Sandbox returns a single wider level for free play.
 */
using System.Collections.Generic;

namespace Puentes.Sim
{
    /// <summary>One challenge: a gap, support points, weather, vehicles and budget, plus a suggested reference
    /// design.</summary>
    [System.Serializable]
    public class Level
    {
        public string id = "level";
        public string name = "Nivel";
        public string hint = "";
        public double gap = 12;          // horizontal distance between the shores (m)
        public double depth = 9;         // depth of the riverbed below the deck (m)
        public double waterY = -7;       // water surface (same coordinate as the deck)
        /// <summary>
        /// pierY must be at least as long as pierX, because Anchors and BuildTerrain read pierY[i]
        /// for each pier.
        /// </summary>
        public double[] pierX = new double[0];   // intermediate support points (one pier on the bed each)
        public double[] pierY = new double[0];
        public string[] vehicles = new string[] { "compact" };
        public double rightY = 0;        // elevation difference between shores
        public double wind = 0;          // wind load
        public bool lowAnchors = false;  // extra anchors low on the banks
        public double mast = 0;          // anchors raised on masts (m)
        public double quake = 0;         // seismic amplitude
        public double budgetFactor = 1.35;
        /// <summary>Suggestion shown in the garage: shape, deck material, chord material, reference thickness
        /// and reference deck depth (0 = automatic).</summary>
        public string refType = "Pratt";
        public string refDeck = "road_wood";
        public string refBar = "wood_pine";
        public double refThick = 1;
        public double refDepth = 0;

        /// <summary>Elevation of the deck at position x.</summary>
        public double DeckY(double x) { return gap <= 0 ? 0 : MathD.Clamp(x / gap, 0, 1) * rightY; }

        /// <summary>Anchors of the level as a list of joints.</summary>
        public List<NodeData> Anchors()
        {
            // The order is fixed: the two deck-level shore anchors, then the low anchors 4 m below
            // each shore, then one per pier, then the mast tops. None of them is rigid. For level
            // n03 this gives (0,0), (20,0) and (10,0).
            var list = new List<NodeData>();
            System.Action<double, double, bool> add = (x, y, rigid) => list.Add(new NodeData { x = x, y = y, anchor = true, rigid = rigid });
            add(0, 0, false); add(gap, rightY, false);
            if (lowAnchors) { add(0, -4, false); add(gap, rightY - 4, false); }
            for (int i = 0; i < pierX.Length; i++) add(pierX[i], pierY[i], false);
            if (mast > 0) { add(0, mast, false); add(gap, rightY + mast, false); }
            return list;
        }

        /// <summary>A new blank design with the level's anchors in place.</summary>
        public BridgeDesign NewDesign()
        {
            // The anchors take the first indices of the design, and BridgeDesign.Prune keeps
            // anchors, so they stay in place while bars come and go.
            var d = new BridgeDesign();
            d.nodes.AddRange(Anchors());
            return d;
        }

        public void BuildTerrain(Terrain t)
        {
            // Clearing first lets the terrain be rebuilt for another level without stacking boxes.
            // The bank and bed boxes all reach 12 m below the bed top, which is -21 with the
            // default depth of 9.
            t.Boxes.Clear();
            double bedTop = -depth;
            t.Boxes.Add(new Box(-120, bedTop - 12, 0, 0));
            t.Boxes.Add(new Box(gap, bedTop - 12, gap + 120, rightY));
            t.Boxes.Add(new Box(0, bedTop - 12, gap, bedTop));
            // Each pier spans pierX ± 0.6 horizontally and runs from the bed top up to pierY.
            for (int i = 0; i < pierX.Length; i++)
                t.Boxes.Add(new Box(pierX[i] - 0.6, bedTop, pierX[i] + 0.6, pierY[i]));
            t.WaterLevel = waterY;
            t.QuakeAmplitude = quake;
            // Frequency and start time are the same for every level; only the amplitude varies.
            t.QuakeFrequency = 1.6;
            t.QuakeStart = 3.5;
        }

        /// <summary>
        /// Shallow copy: the pierX, pierY and vehicles arrays are shared with the original, so
        /// assign new arrays instead of editing their elements.
        /// </summary>
        public Level Clone() { return (Level)MemberwiseClone(); }
    }

    /// <summary>The challenge catalogue.</summary>
    public static class Levels
    {
        /// <summary>
        /// Every other field keeps its default: depth 9, waterY -7, no piers and budget factor
        /// 1.35.
        /// </summary>
        static Level L(string id, string name, string hint, double gap, params string[] vehicles)
        {
            return new Level { id = id, name = name, hint = hint, gap = gap, vehicles = vehicles };
        }

        public static List<Level> Campaign()
        {
            var list = new List<Level>();
            Level l;

            l = L("n01", "1. El arroyo", "Pon calzada de orilla a orilla y sujétala con triángulos por debajo.", 8, "compact");
            // Ref overrides the budget factor: 1.5 here, 1.45 for level 2, and 1.35 from level 3
            // on.
            list.Add(Ref(l, "Pratt", "road_wood", "wood_pine", 1, 0, 1.5));

            l = L("n02", "2. Reparto matutino", "Más peso: las celosías reparten las cargas hacia los apoyos.", 12, "sedan", "van");
            list.Add(Ref(l, "Warren", "road_wood", "wood_pine", 1, 0, 1.45));

            l = L("n03", "3. La pila central", "Un apoyo intermedio divide el problema en dos.", 20, "pickup", "suv", "moto");
            // A new double[1] is all zeros, so the pier top sits at deck height 0 and Anchors
            // places a support there.
            l.pierX = new double[] { 10 }; l.pierY = new double[1];
            list.Add(Ref(l, "Pratt", "road_wood", "wood_pine", 1, 0, 1.35));

            l = L("n04", "4. Arco del cañón", "Los apoyos bajos permiten un arco: trabaja casi todo a compresión.", 18, "schoolbus", "compact");
            // The deeper bed leaves room for the arch below the low anchors at (0,-4) and (18,-4).
            l.lowAnchors = true; l.depth = 14; l.waterY = -12;
            list.Add(Ref(l, "Arco", "road_asphalt", "steel", 1, 0, 1.35));

            l = L("n05", "5. Cuesta arriba", "La orilla derecha está más alta. Vigila las uniones.", 16, "truck", "tractor");
            // The right anchor moves to (16, 2), and DeckY rises linearly towards it.
            l.rightY = 2;
            list.Add(Ref(l, "Pratt", "road_steel", "steel", 1, 0, 1.35));

            l = L("n06", "6. Colgando de los mástiles", "Los cables solo trabajan a tracción: úsalos desde los mástiles.", 22, "ambulance", "sport", "pickup");
            // Mast anchors go to (0, 9) and (22, 9). refDepth 1.5 is the only fixed reference deck
            // depth; the other levels use 0, meaning automatic.
            l.mast = 9; l.depth = 8; l.waterY = -3;
            list.Add(Ref(l, "Atirantado", "road_asphalt", "steel", 1, 1.5, 1.35));

            l = L("n07", "7. Monstruos sueltos", "Ruedas gigantes y mucho par motor: cuidado con las vibraciones.", 24, "monster", "monster", "f1");
            l.lowAnchors = true; l.depth = 12; l.waterY = -10;
            list.Add(Ref(l, "Arco", "road_steel", "steel", 1, 0, 1.35));

            l = L("n08", "8. Vendaval", "El viento empuja la estructura. Rigidez y peso ayudan.", 28, "bus", "fire");
            l.wind = 35; l.pierX = new double[] { 14 }; l.pierY = new double[1];
            list.Add(Ref(l, "Pratt", "road_steel", "steel", 1, 0, 1.35));

            l = L("n09", "9. Carga pesada", "Volquetes y cisternas: acero de verdad o nada.", 24, "dump", "tanker", "crane");
            l.lowAnchors = true; l.depth = 12; l.waterY = -10;
            list.Add(Ref(l, "Arco", "road_steel", "steel_hs", 1.4, 0, 1.35));

            l = L("n10", "10. Terremoto", "El suelo tiembla. La ductilidad salva puentes.", 26, "truck", "semi");
            l.quake = 0.09; l.pierX = new double[] { 13 }; l.pierY = new double[1];
            list.Add(Ref(l, "Pratt", "road_steel", "steel", 1.3, 0, 1.35));

            l = L("n11", "11. Gran viaducto", "Tres vanos y un convoy interminable.", 48, "roadtrain", "semi", "bus", "tank");
            // Two piers split the 48 m gap into three 16 m spans.
            l.pierX = new double[] { 16, 32 }; l.pierY = new double[2]; l.depth = 12; l.waterY = -9;
            list.Add(Ref(l, "Pratt", "road_steel", "steel_hs", 1.4, 0, 1.35));

            l = L("n12", "12. El coloso", "Camiones mineros de más de cien toneladas. Buena suerte.", 32, "mining", "tank", "mining");
            l.pierX = new double[] { 16 }; l.pierY = new double[1];
            l.lowAnchors = true; l.depth = 14; l.waterY = -12;
            list.Add(Ref(l, "Pratt", "road_steel", "steel_hs", 2, 0, 1.35));

            return list;
        }

        /// <summary>
        /// Declared as an extension method but called with the level as the first argument. It
        /// changes the level in place and returns it, so Campaign can add it in one step.
        /// </summary>
        static Level Ref(this Level l, string type, string deck, string bar, double thick, double depth = 0, double factor = 1.35)
        {
            l.refType = type; l.refDeck = deck; l.refBar = bar; l.refThick = thick; l.refDepth = depth; l.budgetFactor = factor;
            return l;
        }

        /// <summary>Level for the free mode: wide, wet and without budget.</summary>
        public static Level Sandbox()
        {
            // Sets no piers, low anchors, mast, wind or quake, and leaves budgetFactor at its
            // default.
            return new Level
            {
                id = "sandbox",
                name = "Modo libre",
                gap = 24,
                depth = 12,
                waterY = -9,
                vehicles = new[] { "sedan", "truck" },
                hint = "Sin presupuesto: cambia el terreno, el clima y los vehículos a tu gusto.",
                refType = "Pratt",
                refDeck = "road_steel",
                refBar = "steel",
                refThick = 1
            };
        }
    }
}
