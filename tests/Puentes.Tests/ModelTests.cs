/*
 * Unit tests for the game model, run without a live scene. One group builds every template bridge
 * type on every campaign level and checks the budget rule. Others cover the material section and
 * price formulas, and how materials are sanitized, randomized and mixed. Others cover the vehicle
 * catalogue and custom vehicles, design editing, level anchors and terrain, and save and load
 * round trips in a temporary folder. The last checks that the views place and colour engine
 * objects to match a running World. The tests share one static preset list, and `Mat` looks
 * materials up in it by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Puentes.Game;
using Puentes.Sim;
using UnityEngine;
using Xunit;

namespace Puentes.Tests
{
    /// <summary>Tipologías, materiales, vehículos, diseño, niveles, persistencia y vistas.</summary>
    public class ModelTests
    {
        /// <summary>
        /// Built once for the whole class. `Mat` relies on `List.Find`, so an unknown id yields
        /// null rather than throwing.
        /// </summary>
        static readonly List<MaterialDef> Presets = MaterialLibrary.Presets();
        static MaterialDef Mat(string id) => Presets.Find(m => m.id == id);

        /// <summary>¿Une la calzada (barras transitables) los dos apoyos del nivel a nivel de tabla?</summary>
        static bool DeckJoinsShores(BridgeDesign d, Level l)
        {
            // Locates the left support at the origin and the right support at (gap, rightY), each
            // within 5 cm. The search below then walks outward from the left one.
            int from = d.FindNode(new Vec2d(0, 0), 0.05), to = d.FindNode(new Vec2d(l.gap, l.rightY), 0.05);
            // Depth-first search that only follows drivable members. `seen.Add` returns false for
            // a node already reached, so each node is pushed at most once and cycles end.
            var seen = new HashSet<int> { from };
            var todo = new Stack<int>(seen);
            while (todo.Count > 0)
            {
                int n = todo.Pop();
                foreach (MemberData m in d.members)
                    if (d.Material(m.mat).drivable && (m.a == n || m.b == n) && seen.Add(m.a == n ? m.b : m.a)) todo.Push(m.a == n ? m.b : m.a);
            }
            // The deck joins the shores only if the right support was reached through road bars
            // alone.
            return seen.Contains(to);
        }

        [Fact]
        public void S3_EveryTypeJoinsTheShoresAndBudgetRoundsUp()
        {
            // Every campaign level is crossed with every template type, using road_steel for the
            // deck, steel for the frame and cable_steel for cables. Each result must give an
            // unbroken drivable path, and the failure message names the level and the type.
            foreach (Level l in Levels.Campaign())
                foreach (string type in Templates.Types)
                    Assert.True(DeckJoinsShores(Templates.Build(l, type, Mat("road_steel"), Mat("steel"), Mat("cable_steel")), l), l.id + " " + type);
            Level first = Levels.Campaign()[0];
            double reference = Templates.Reference(first, Presets).Cost();
            // The budget is 1.5 times the reference design's cost, rounded up to a multiple of
            // 500. For example, a cost of 700 gives 1050, and ceil(2.1) × 500 = 1500. The next
            // line pins the first level at 1500, which holds for any reference cost above about
            // 667 and up to 1000.
            Assert.Equal(Math.Ceiling(reference * 1.5 / 500) * 500, Templates.Budget(first, Presets));
            Assert.Equal(1500, Templates.Budget(first, Presets));
        }

        [Fact]
        public void S3_ArchNeedsLowAnchorsAndStaysNeedMasts()
        {
            List<Level> c = Levels.Campaign();
            // Detects a bar that has an endpoint on an anchor at y = −4, the height of the low
            // supports checked on level 3 in `S7_LevelsAnchorsAndTerrain`.
            bool SpringsFromLowAnchors(BridgeDesign d) => d.members.Any(m => d.nodes[m.a].anchor && d.nodes[m.a].y == -4 || d.nodes[m.b].anchor && d.nodes[m.b].y == -4);
            Assert.True(SpringsFromLowAnchors(Templates.Build(c[3], "Arco", Mat("road_steel"), Mat("steel"), null)));
            // Works on a clone, so turning `lowAnchors` off does not change `c[3]`, which the
            // following assertions still build from.
            Level noLowAnchors = c[3].Clone();
            noLowAnchors.lowAnchors = false;
            Vec2d crown = new Vec2d(9, -1);                                                          // clave del arco parabólico
            Assert.True(Templates.Build(c[3], "Arco", Mat("road_steel"), Mat("steel"), null).FindNode(crown, 0.05) >= 0);
            // With low anchors off, the arch template produces no node at the crown point.
            // `FindNode` reports "not found" as a negative index.
            Assert.True(Templates.Build(noLowAnchors, "Arco", Mat("road_steel"), Mat("steel"), null).FindNode(crown, 0.05) < 0);
            // The stayed type only emits cable members on a level with masts, such as level 5 with
            // its mast anchor at (22, 9). On level 0 it uses none, even though a cable material is
            // supplied.
            Assert.Contains(Templates.Build(c[5], "Atirantado", Mat("road_steel"), Mat("steel"), Mat("cable_steel")).members, m => m.mat == "cable_steel");
            Assert.DoesNotContain(Templates.Build(c[0], "Atirantado", Mat("road_steel"), Mat("steel"), Mat("cable_steel")).members, m => m.mat == "cable_steel");
            BridgeDesign warren = Templates.Build(c[3], "Warren", Mat("road_steel"), Mat("steel"), null);
            Assert.True(SpringsFromLowAnchors(warren));                                              // atada a los apoyos bajos
        }

        [Fact]
        public void S4_PresetsSectionsPricesAndSanitize()
        {
            // Checking the distinct id count as well guarantees that a lookup by id can never pick
            // the wrong preset.
            Assert.Equal(41, Presets.Count);
            Assert.Equal(41, Presets.Select(m => m.id).Distinct().Count());
            var m = new MaterialDef { shape = SectionShape.Maciza, sizeCm = 10 };
            // A solid round bar 10 cm across has area π·0.1²/4 ≈ 0.00785 m². Passing 2 to
            // `Section` multiplies the area by 4, so the argument scales the cross-section
            // linearly.
            Assert.Equal(Math.PI * 0.01 / 4, m.Section(1).area, 9);
            Assert.Equal(4 * m.Section(1).area, m.Section(2).area, 9);
            m.shape = SectionShape.Cuadrada;
            Assert.Equal(0.01, m.Section(1).area, 9);
            // A 10 cm square gives 0.1² = 0.01 m² of area and b⁴/12 = 1e-4/12 m⁴ of second moment.
            Assert.Equal(1e-4 / 12, m.Section(1).inertia, 12);
            m.shape = SectionShape.Plancha; m.widthCm = 120;
            // For a plate, `sizeCm` acts as the thickness: 1.2 m × 0.1 m = 0.12 m².
            Assert.Equal(0.12, m.Section(1).area, 9);
            foreach (SectionShape s in new[] { SectionShape.Tubo, SectionShape.PerfilI })
            {
                m.shape = s;
                SectionProps p = m.Section(1);
                Assert.True(p.area > 0 && p.area < 0.01 && p.inertia > 0 && p.plasticModulus > 0);
            }
            // Mass per metre is density × area. Cost per metre is that mass × `costPerKg`, unless
            // `autoPrice` swaps in `AutoCostPerKg`.
            Assert.Equal(m.density * m.Section(1).area, m.MassPerMeter(1), 9);
            Assert.Equal(m.MassPerMeter(1) * m.costPerKg, m.CostPerMeter(1), 9);
            m.autoPrice = true;
            Assert.Equal(m.MassPerMeter(1) * m.AutoCostPerKg(), m.CostPerMeter(1), 9);
            Assert.True(Mat("steel_hs").AutoCostPerKg() > Mat("steel").AutoCostPerKg());

            // Every field here is out of range: a blank id and name, a NaN density, a negative
            // stiffness, an oversized length and an infinite ductility.
            var bad = new MaterialDef { id = "", name = "", density = double.NaN, youngGPa = -5, maxLength = 1000, ductility = double.PositiveInfinity };
            bad.Sanitize();
            // `Sanitize` brings each value back into range. A NaN density becomes 7850, a negative
            // Young modulus becomes 0.001 GPa, 1000 m of length is capped at 60, an infinite
            // ductility becomes 0.1, and the blank name and id get defaults.
            Assert.Equal(7850, bad.density);
            Assert.Equal(0.001, bad.youngGPa);
            Assert.Equal(60, bad.maxLength);
            Assert.Equal(0.1, bad.ductility);
            Assert.Equal("Material", bad.name);
            Assert.StartsWith("m", bad.id);
        }

        [Fact]
        public void S4_RandomIsSaneAndMixInterpolates()
        {
            // A fixed seed keeps the 50 random materials the same on every run.
            var rng = new System.Random(1);
            for (int i = 0; i < 50; i++)
            {
                MaterialDef r = MaterialLibrary.Random(rng);
                // Comparing the JSON before and after `Sanitize` shows it changes nothing on
                // generated materials, field by field.
                string before = JsonUtility.ToJson(r);
                r.Sanitize();
                Assert.Equal(before, JsonUtility.ToJson(r));            // ya sale saneado
                Assert.True(r.autoPrice && r.category == "Inventados");
                // Every random material that only works in tension comes out with a solid section.
                if (r.tensionOnly) Assert.Equal(SectionShape.Maciza, r.shape);
            }
            MaterialDef a = Mat("wood_pine"), b = Mat("steel");
            // At 0 the mix equals the first material and at 1 the second, shown here through
            // density.
            Assert.Equal(a.density, MaterialLibrary.Mix(a, b, 0).density);
            Assert.Equal(b.density, MaterialLibrary.Mix(a, b, 1).density);
            MaterialDef half = MaterialLibrary.Mix(a, b, 0.5);
            // At the halfway point, tensile strength is the geometric mean of both materials times
            // 1.08, rounded to two decimals.
            Assert.Equal(Math.Round(Math.Sqrt(a.tensileMPa * b.tensileMPa) * 1.08, 2), half.tensileMPa, 6);
            Assert.Equal("Mezcla pino-S355", half.name);
            Assert.Equal(b.shape, half.shape);
            // The mix gets a fresh non-empty id that clashes with neither parent.
            Assert.True(half.autoPrice && half.id.Length > 0 && half.id != a.id && half.id != b.id);
        }

        [Fact]
        public void S5_CatalogueAndDesignedVehicles()
        {
            List<VehicleDef> all = VehicleCatalog.All();
            Assert.Equal(23, all.Count);
            // Every vehicle id named by a campaign level or the sandbox must exist in the 23-entry
            // catalogue.
            foreach (Level l in Levels.Campaign().Append(Levels.Sandbox()))
                foreach (string id in l.vehicles) Assert.Contains(all, v => v.id == id);

            // Every spec value is extreme, so the build must clamp them.
            VehicleDef big = VehicleCatalog.Build(new CustomVehicleSpec { axles = 20, wheelRadius = 9, trailers = 2, speedKmh = 500 }, "custom0");
            Assert.True(big.custom);
            // The asserted count is 10 axles plus 2 for each of the 2 trailers, so the oversized
            // request does not go through as 20 axles.
            Assert.Equal(10 + 2 * 2, big.AxleCount);
            Assert.Equal(3, big.bodies.Count);
            // The 500 km/h request ends up at 140 km/h, stored in m/s (≈ 38.9).
            Assert.Equal(140 / 3.6, big.speed, 6);
            Assert.True(big.bodies[0].wheels.All(w => w.radius <= 1.6));
            var v = new Vehicle(big, 0, 0);
            // A vehicle placed at x = 0 lays each trailer further back along −x than the body it
            // follows.
            Assert.True(v.bodies[1].p.x < v.bodies[0].p.x && v.bodies[2].p.x < v.bodies[1].p.x);   // enganchados detrás
            // A one-axle request is raised to two.
            Assert.Equal(2, VehicleCatalog.Build(new CustomVehicleSpec { axles = 1 }, "c").AxleCount);
        }

        [Fact]
        public void S6_EditingADesign()
        {
            // A new design holds only the level's supports, as nodes 0 and 1.
            BridgeDesign d = Levels.Campaign()[0].NewDesign();               // dos apoyos
            int n = d.AddNode(4, -2);
            // A bar from a node to itself is rejected and nothing is added.
            Assert.False(d.AddMember(n, n, Mat("steel")));
            d.AddMember(0, n, Mat("steel"));
            // The same pair in reverse order counts as the same bar: it is updated in place to
            // pine at thickness 2, not duplicated.
            d.AddMember(n, 0, Mat("wood_pine"), 2);                         // la misma barra: se reasigna
            Assert.Single(d.members);
            Assert.Equal("wood_pine", d.members[0].mat);
            d.AddMember(n, 1, Mat("wood_pine"));
            // `materials` still lists steel after its only bar switched to pine, and holds pine
            // once despite two pine bars.
            Assert.Equal(2, d.materials.Count);
            // Both bars run from (4, −2) to a support, each √(4² + 2²) = √20 ≈ 4.47 m long.
            double len = Math.Sqrt(20);
            Assert.Equal(Mat("wood_pine").CostPerMeter(2) * len + Mat("wood_pine").CostPerMeter(1) * len, d.Cost(), 6);
            Assert.Equal(Mat("wood_pine").MassPerMeter(2) * len + Mat("wood_pine").MassPerMeter(1) * len, d.Mass(), 6);

            // Removing a support is refused, so node 0 survives and the count stays at 3.
            d.RemoveNode(0);                                                // los apoyos se quedan
            Assert.Equal(3, d.nodes.Count);
            int extra = d.AddNode(6, -3);
            d.AddMember(n, extra, Mat("steel"));
            // Removing the only bar attached to `extra` also drops that node, so the count returns
            // to 3.
            d.RemoveMember(d.FindMember(n, extra));                          // el nudo suelto desaparece
            Assert.Equal(3, d.nodes.Count);
            // Deleting a node takes every bar attached to it.
            d.RemoveNode(n);
            Assert.Empty(d.members);
            Assert.Equal(2, d.nodes.Count);

            // These entries are invalid in turn: one points at a missing node 7, one names an
            // unknown material, and one has an excessive thickness.
            d.members.Add(new MemberData { a = 0, b = 7, mat = "steel" });
            d.members.Add(new MemberData { a = 0, b = 1, mat = "nada" });
            d.members.Add(new MemberData { a = 0, b = 1, mat = "wood_pine", thick = 40 });
            // `Sanitize` drops the first two and keeps the pine bar, with its thickness clamped
            // from 40 to 5.
            d.Sanitize();
            Assert.Single(d.members);
            Assert.Equal(5, d.members[0].thick);
            var s = new Structure();
            // `Instantiate` turns the design's two nodes and one bar into the solver's nodes and
            // elements.
            d.Instantiate(s);
            Assert.Equal(2, s.Nodes.Count);
            Assert.Single(s.Elements);
        }

        [Fact]
        public void S7_LevelsAnchorsAndTerrain()
        {
            List<Level> c = Levels.Campaign();
            Assert.Equal(12, c.Count);
            Assert.Equal(12, c.Select(l => l.id).Distinct().Count());
            // Level 3 has four anchors: the two shores plus two low supports at y = −4, one of
            // them at x = 18.
            Assert.Contains(c[3].Anchors(), a => a.x == 18 && a.y == -4);      // apoyos bajos
            Assert.Contains(c[2].Anchors(), a => a.x == 10 && a.y == 0);       // pila
            Assert.Contains(c[5].Anchors(), a => a.x == 22 && a.y == 9);       // mástiles
            Assert.Equal(4, c[3].Anchors().Count);
            // On level 4 the deck height varies with x: 1 at x = 8 and 2 at x = 40.
            Assert.Equal(1, c[4].DeckY(8));                                   // cuesta arriba
            Assert.Equal(2, c[4].DeckY(40));
            var t = new Terrain();
            // Level 10's terrain has water at −9. A point inside a shore counts as solid, while
            // (8, −5) lies in open water between the piers.
            c[10].BuildTerrain(t);
            Assert.Equal(5, t.Boxes.Count);                                   // dos orillas, lecho y dos pilas
            Assert.Equal(-9, t.WaterLevel);
            Assert.True(t.Inside(new Vec2d(-3, -3)) && t.Inside(new Vec2d(16, -5)) && !t.Inside(new Vec2d(8, -5)));
            // The same `Terrain` is reused for level 9, whose quake amplitude is then read back.
            c[9].BuildTerrain(t);
            Assert.Equal(0.09, t.QuakeAmplitude);
            Assert.Equal("sandbox", Levels.Sandbox().id);
        }

        [Fact]
        public void S8_StorageRoundTripsAndCorruptFiles()
        {
            // A unique temporary folder keeps runs from sharing files. It is deleted at the end of
            // the test.
            string dir = Path.Combine(Path.GetTempPath(), "puentes-datos-" + Guid.NewGuid().ToString("N"));
            Storage.Init(dir);
            Level l = Levels.Campaign()[0];
            BridgeDesign d = Templates.Reference(l, Presets);
            // Designs are stored per level id and slot. A second save to a slot replaces the
            // first, and loading an empty slot returns null.
            Assert.False(Storage.HasDesign("n01", 1));
            Assert.True(Storage.SaveDesign("n01", 1, d));
            Assert.True(Storage.SaveDesign("n01", 1, d));                    // reemplaza el anterior
            Assert.Equal(d.Cost(), Storage.LoadDesign("n01", 1).Cost(), 6);
            Assert.Null(Storage.LoadDesign("n01", 2));
            Storage.SaveMaterials(new List<MaterialDef> { MaterialLibrary.Random(new System.Random(2)) });
            Assert.Single(Storage.LoadMaterials());
            Storage.SaveVehicles(new List<CustomVehicleSpec> { new CustomVehicleSpec { axles = 5 } });
            Assert.Equal(5, Storage.LoadVehicles()[0].axles);
            Storage.SaveProgress(new ProgressFile { scores = { new LevelScore { id = "n01", stars = 2, cost = 900 } } });
            Assert.Equal(2, Storage.LoadProgress().scores[0].stars);
            // After all the saves, no `*.tmp` file remains anywhere under the folder.
            Assert.Empty(Directory.GetFiles(dir, "*.tmp", SearchOption.AllDirectories));

            // A corrupt materials file loads as an empty list, and a `.dañado` copy is left next
            // to it.
            File.WriteAllText(Path.Combine(dir, "materiales.json"), "{ esto no es json");
            Assert.Empty(Storage.LoadMaterials());
            Assert.True(File.Exists(Path.Combine(dir, "materiales.json.dañado")));
            // A progress file holding just "[" loads as progress with no scores.
            File.WriteAllText(Path.Combine(dir, "progreso.json"), "[");
            Assert.Empty(Storage.LoadProgress().scores);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void S9_ViewsFollowTheSimulation()
        {
            // `ColorNear` allows 0.03 per channel. Stress colour runs from green at 0 through
            // yellow at 0.5 to red at 1, and ratios above 1 stay red.
            Assert.Equal(new Color(0.15f, 0.85f, 0.3f), StructureView.StressColor(0), new ColorNear());
            Assert.Equal(new Color(1f, 0.85f, 0.05f), StructureView.StressColor(0.5), new ColorNear());
            Assert.Equal(StructureView.StressColor(1), StructureView.StressColor(3));
            Assert.True(StructureView.StressColor(1).r > 0.95f && StructureView.StressColor(1).g < 0.1f);

            // The player loop and graphics are set up before any view or game object is created.
            new Player.PlayerLoop();
            Gfx.Init();
            Level l = Levels.Campaign()[0];
            World w = World.Create(l, Templates.Reference(l, Presets), new[] { VehicleCatalog.All()[2] });
            var root = new GameObject("raiz").transform;
            var view = new StructureView(root);
            // Counts only the active objects whose parent is `root`, the objects that
            // `StructureView` draws.
            int Shown() => Engine.Objects.Count(o => o.activeSelf && o.transform.parent == root);
            void Draw() { view.Begin(); view.DrawWorld(w.S, true, null, l); view.End(); }
            Draw();
            int first = Shown();
            // The expected count is 2 objects per non-drivable bar, 3 per road bar, 2 per node,
            // plus 1 for each node at or below y = 0.05. For example, one road bar between two
            // nodes at y = 0 gives 3 + 4 + 2 = 9.
            Assert.Equal(2 * w.S.Elements.Count(e => !e.mat.drivable) + 3 * w.S.Elements.Count(e => e.mat.drivable) + 2 * w.S.Nodes.Count
                         + w.S.Nodes.Count(n => n.p.y <= 0.05), first);
            Draw();
            Assert.Equal(first, Shown());                                     // la piscina reutiliza los objetos

            new SceneryView(root).Build(l);
            Assert.Contains(Engine.Objects, o => o.name == "agua");
            while (w.Vehicles.Count == 0) w.Advance(0.1);
            var car = new VehicleView(w.Vehicles[0], root);
            w.Advance(1);
            car.Sync();
            Body b = w.Vehicles[0].bodies[0];
            // After `Sync`, the view's first child sits exactly at the first body's position, with
            // z = 0.
            Assert.Equal(new Vector3((float)b.p.x, (float)b.p.y, 0), Engine.Objects.Find(o => o.transform.parent == car.Root.transform).transform.localPosition);
            Draw();                                                           // tras avanzar: cada barra entre sus nodos, del color de su esfuerzo
            // Only bars drawn straight are checked: not debris, not buckled, and bowed by at most
            // 1 cm. Each must have an active object at its midpoint, coloured by its stress ratio.
            foreach (Element e in w.S.Elements.Where(e => !e.mat.drivable && !e.debris && !e.buckled && e.bowMax <= 0.01))
            {
                Vec2d m = (w.S.Nodes[e.a].p + w.S.Nodes[e.b].p) / 2;
                Assert.Contains(Engine.Objects, o => o.activeSelf && o.transform.parent == root
                    && Math.Abs(o.transform.localPosition.x - m.x) < 1e-3 && Math.Abs(o.transform.localPosition.y - m.y) < 1e-3
                    && o.GetComponent<MeshRenderer>().sharedMaterial.values["_Color"].Equals(StructureView.StressColor(e.ratio)));
            }

            var fx = new Effects(root);
            // Creating the effects yields two audio sources whose clips contain non-zero samples.
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<AudioSource>().Count(s => s.clip != null && s.clip.data.Any(x => x != 0)));
            fx.Break(new BreakEvent { pos = new Vec2d(4, 0), mat = Mat("steel") });
            Transform efectos = Engine.Objects.Find(o => o.name == "efectos").transform;
            List<GameObject> parts = Engine.Objects.FindAll(o => o.transform.parent == efectos);
            Assert.Equal(24, parts.Count);                                    // 12 esquirlas a cada lado del tablero
            fx.Update(0.1f);
            // After 0.1 s every shard has moved off the break point (4, 0).
            Assert.All(parts, p => Assert.True(Math.Abs(p.transform.localPosition.x - 4) > 1e-4 || Math.Abs(p.transform.localPosition.y) > 1e-4));
            fx.Update(5f);
            // After 5 more seconds every shard has been deactivated.
            Assert.DoesNotContain(parts, p => p.activeSelf);
        }

        /// <summary>
        /// Compares r, g and b within 0.03 and ignores alpha. `GetHashCode` returns 0 for every
        /// colour, so colours that compare equal always share a hash.
        /// </summary>
        class ColorNear : IEqualityComparer<Color>
        {
            public bool Equals(Color a, Color b) => Math.Abs(a.r - b.r) < 0.03 && Math.Abs(a.g - b.g) < 0.03 && Math.Abs(a.b - b.b) < 0.03;
            public int GetHashCode(Color c) => 0;
        }
    }
}
