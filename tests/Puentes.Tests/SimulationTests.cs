/*
 * Drives the `World` simulation through the calls the game makes: create a world from a level and
 * a design, set external forces on nodes, and call `Advance`. Helpers build a one-bar structure in
 * a level whose water lies far below, and ramp a force up over one second. The tests check
 * crossing outcomes and their messages, axial forces and moments, yielding, breaking, buckling,
 * slack cables, buoyancy, wind and earthquake motion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Puentes.Sim;
using Xunit;

namespace Puentes.Tests
{
    /// <summary>Vehículos que cruzan y estructura que carga y falla, con las llamadas que hace GameManager.</summary>
    public class SimulationTests
    {
        static readonly List<MaterialDef> Presets = MaterialLibrary.Presets();
        static MaterialDef Mat(string id) => Presets.Find(m => m.id == id);
        static VehicleDef Car(string id) => VehicleCatalog.All().Find(v => v.id == id);

        /// <summary>
        /// Steps 0.5 s at a time until the result leaves `Running` or simulated time reaches the
        /// limit, 40 s by default. It returns the same world so assertions can chain on it.
        /// </summary>
        static World RunToResult(World w, double limit = 40)
        {
            while (w.Result == WorldResult.Running && w.Time < limit) w.Advance(0.5);
            return w;
        }

        /// <summary>Una barra entre un apoyo y un nudo libre, en un nivel de prueba sin agua.</summary>
        static World Bar(string mat, Vec2d anchor, Vec2d free, bool rigidFree = false)
        {
            var d = new BridgeDesign();
            d.AddNode(anchor.x, anchor.y, anchor: true);
            d.AddNode(free.x, free.y, rigid: rigidFree);
            d.AddMember(0, 1, Mat(mat));
            // Setting `waterY` to −1000 keeps water out of reach, and null means no vehicles.
            return World.Create(new Level { waterY = -1000 }, d, null);
        }

        /// <summary>Carga el nudo con una fuerza que crece en 1 s y luego se mantiene.</summary>
        static void Load(World w, int node, Vec2d force, double seconds)
        {
            // At 0.05 s per step, 3 s take 60 steps. The force grows linearly to full at t = 1 and
            // is then held, so at t = 0.5 half the load is applied.
            for (double t = 0; t < seconds; t += 0.05)
            {
                w.S.Nodes[node].externalForce = force * Math.Min(1, t);
                w.Advance(0.05);
            }
        }

        [Fact]
        public void S1_ReferenceBridgeIsCrossed()
        {
            Level l = Levels.Campaign()[0];
            World w = RunToResult(World.Create(l, Templates.Reference(l, Presets), new[] { Car("compact") }));
            Assert.Equal(WorldResult.Success, w.Result);
            Assert.Equal(1, w.ArrivedCount);
            Assert.Equal("¡Todos los vehículos han cruzado!", w.Message);
        }

        [Fact]
        public void S1_FailuresFallStuckAndFlipped()
        {
            Level l = Levels.Campaign()[0];
            // A fresh design holds only the two supports, so the car has no deck and falls.
            World fall = RunToResult(World.Create(l, l.NewDesign(), new[] { Car("compact") }));
            Assert.Equal(WorldResult.Failure, fall.Result);
            Assert.Equal("Coche compacto cayó del puente", fall.Message);

            VehicleDef parked = Car("compact");
            // At speed 0 the car never reaches the far shore and is reported stuck.
            parked.speed = 0;
            World stuck = RunToResult(World.Create(l, Templates.Reference(l, Presets), new[] { parked }));
            Assert.Equal(WorldResult.Failure, stuck.Result);
            Assert.Equal("Coche compacto se quedó atascado", stuck.Message);

            World flip = World.Create(l, Templates.Reference(l, Presets), new[] { parked });
            while (flip.Vehicles.Count == 0) flip.Advance(0.1);
            Body b = flip.Vehicles[0].bodies[0];
            b.angle = Math.PI;                                   // boca abajo, con las ruedas encima
            // Each wheel is rotated half a turn about the body centre, so the wheels end up on top
            // of the flipped body.
            foreach (Wheel wh in b.wheels) wh.p = b.p + (wh.p - b.p).Rotate(Math.PI);
            RunToResult(flip);
            Assert.Equal("Coche compacto volcó", flip.Message);
        }

        [Fact]
        public void S2_BarsCarryAxialForceAndWeldedJointsMoments()
        {
            // The free node hangs 2 m below the anchor. A 100 kN downward load should show up as
            // about 100 kN of positive axial force, meaning tension, with no plastic strain.
            World hang = Bar("steel", new Vec2d(4, 0), new Vec2d(4, -2));
            Load(hang, 1, new Vec2d(0, -100_000), 3);
            Assert.InRange(hang.S.Elements[0].N, 95_000, 105_000);   // tracción que sostiene la carga
            Assert.Equal(0, hang.S.Elements[0].plastic);

            foreach (bool welded in new[] { true, false })
            {
                var d = new BridgeDesign();
                // Two 2 m steel bars span between anchors at x = 0 and x = 4, meeting at node 2.
                // Only the `welded` flag changes between the two runs.
                d.AddNode(0, 0, anchor: true); d.AddNode(4, 0, anchor: true); d.AddNode(2, 0, rigid: welded);
                d.AddMember(0, 2, Mat("steel")); d.AddMember(2, 1, Mat("steel"));
                World w = World.Create(new Level { waterY = -1000 }, d, null);
                Load(w, 2, new Vec2d(0, -5000), 3);
                double m = Math.Abs(w.S.Elements[0].M2);
                // The expected moment is P·L/4 = 5000 × 4 / 4 = 5000 N·m, with a tolerance band of
                // 4500 to 6500.
                if (welded) Assert.InRange(m, 4500, 6500);      // viga biapoyada: P·L/4 en la unión soldada
                else Assert.Equal(0, m);                         // articulada: no transmite flexión
            }
        }

        [Fact]
        public void S2_DuctileYieldsThenBreaksBrittleSnaps()
        {
            // Acero: tubo de 9 cm, fluye a unos 813 kN.
            World yielded = Bar("steel", new Vec2d(4, 0), new Vec2d(4, -2));
            // 900 kN exceeds the yield force but not the breaking force, so the bar must stretch
            // plastically and stay whole.
            Load(yielded, 1, new Vec2d(0, -900_000), 3);
            Element e = yielded.S.Elements[0];
            Assert.True(e.yielded && e.plastic > 0);
            Assert.Equal(0, yielded.S.BrokenCount);

            World broken = Bar("steel", new Vec2d(4, 0), new Vec2d(4, -2));
            // At 2.5 MN the bar breaks in tension. The event lies within the bar's 2 m span plus
            // some margin, and the bar is replaced by two debris elements.
            Load(broken, 1, new Vec2d(0, -2_500_000), 3);
            BreakEvent ev = broken.S.Events[0];
            Assert.Equal(BreakCause.Traccion, ev.cause);
            Assert.Equal("steel", ev.mat.id);
            Assert.InRange(ev.pos.y, -2.5, 0);                    // en la barra
            Assert.True(broken.S.Elements.All(x => x.debris));   // partida en dos escombros
            Assert.Equal(2, broken.S.Elements.Count);

            // Piedra: frágil, sin deformación plástica; parte a 6 MPa (540 kN).
            World stone = Bar("stone", new Vec2d(4, 0), new Vec2d(4, -2));
            Load(stone, 1, new Vec2d(0, -1_000_000), 3);
            Assert.Equal(BreakCause.Traccion, stone.S.Events[0].cause);
            Assert.Equal(0, stone.S.Elements[0].plastic);

            World unbreakable = Bar("stone", new Vec2d(4, 0), new Vec2d(4, -2));
            // With `Unbreakable` set, the same load that snapped the stone produces no breakage
            // and no event.
            unbreakable.S.Unbreakable = true;
            Load(unbreakable, 1, new Vec2d(0, -1_000_000), 3);
            Assert.Equal(0, unbreakable.S.BrokenCount);
            Assert.Empty(unbreakable.S.Events);
        }

        [Fact]
        public void S2_SlenderBarBucklesAndCablesGoSlack()
        {
            // Tubo de acero de 6 m empujado: Pcr ≈ 104 kN, muy por debajo de su aplastamiento.
            var d = new BridgeDesign();
            // Node 2 at (6, 0) is held by a 6 m horizontal steel tube from the origin and a
            // vertical 3 m high-strength bar from (6, −3). A leftward push on node 2 compresses
            // the tube.
            d.AddNode(0, 0, anchor: true); d.AddNode(6, -3, anchor: true); d.AddNode(6, 0);
            d.AddMember(0, 2, Mat("steel")); d.AddMember(1, 2, Mat("steel_hs"));
            World w = World.Create(new Level { waterY = -1000 }, d, null);
            bool buckled = false;
            // The push grows by 2 kN every 0.01 s, reaching 200 kN at t = 1. The loop stops at the
            // first break, after which exactly one break is expected.
            for (double t = 0; t < 1 && w.S.BrokenCount == 0; t += 0.01)
            {
                w.S.Nodes[2].externalForce = new Vec2d(-200_000 * t, 0);
                w.Advance(0.01);
                Element e = w.S.Elements[0];
                buckled |= e.buckled;
                // Compression is negative `N`, so this checks the force never goes more than 0.1%
                // past −Pcr.
                Assert.True(e.N >= -e.pcr * 1.001);              // la barra pandeada no sostiene más que Pcr
            }
            Assert.True(buckled);
            Assert.Equal(1, w.S.BrokenCount);

            World cable = Bar("cable_steel", new Vec2d(4, 0), new Vec2d(6, 0));
            // The cable runs 2 m from (4, 0) to (6, 0), and the free end is pushed back toward the
            // anchor with 20 kN.
            for (int i = 0; i < 20; i++)
            {
                cable.S.Nodes[1].externalForce = new Vec2d(-20_000, 0);
                cable.Advance(0.05);
                Assert.True(cable.S.Elements[0].N >= 0);         // un cable nunca empuja
            }
            // With no compression resisting it, the free end travels more than 1 m back, past x =
            // 5.
            Assert.True(cable.S.Nodes[1].p.x < 5);
        }

        [Fact]
        public void S2_WaterWindAndQuake()
        {
            var d = new BridgeDesign();
            // The pine bar has no anchors, so it falls freely into water at −3. After 8 s it must
            // settle within −3.6 to −2.9.
            d.AddNode(2, 0); d.AddNode(4, 0);
            d.AddMember(0, 1, Mat("wood_pine"));
            World afloat = World.Create(new Level { waterY = -3 }, d, null);
            afloat.Advance(8);
            Assert.InRange(afloat.S.Nodes[0].p.y, -3.6, -2.9);     // la madera flota en el agua

            World calm = Bar("steel", new Vec2d(4, 0), new Vec2d(4, -3));
            World windy = Bar("steel", new Vec2d(4, 0), new Vec2d(4, -3));
            windy.S.Wind = 40;
            // Both steel bars hang 3 m under an anchor. Without wind the end stays within 1 cm of
            // x = 4, and a wind of 40 pushes it past 4.3.
            calm.Advance(4); windy.Advance(4);
            Assert.InRange(calm.S.Nodes[1].p.x, 3.99, 4.01);
            Assert.True(windy.S.Nodes[1].p.x > 4.3);

            Level quake = Levels.Campaign()[9];
            World shaken = World.Create(quake, quake.NewDesign(), null);
            shaken.Advance(5);
            // On level 9, whose quake amplitude is 0.09, node 0 must move more than 5 mm from
            // `basePos` within 5 s, even with only the supports in the design.
            Assert.True(Vec2d.Distance(shaken.S.Nodes[0].p, shaken.S.Nodes[0].basePos) > 0.005);
        }
    }
}
