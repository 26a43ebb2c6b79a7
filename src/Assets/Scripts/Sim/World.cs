/*
 * Runs a headless bridge test by stepping a structure and a queue of vehicles together at a fixed
 * time step until every vehicle has crossed or one fails. Each substep ramps gravity in while the
 * bridge settles, then spawns vehicles from the queue one at a time. It applies wheel and hull
 * contact forces against terrain boxes and drivable bridge elements, and pushes the reactions back
 * onto the bridge nodes. Once the structure has checked member strength, both the structure and
 * the vehicles are integrated, each vehicle is judged, and the overall result is settled after a
 * short delay.
 */
using System;
using System.Collections.Generic;

namespace Puentes.Sim
{
    /// <summary>Sin gráficos: terreno + puente + vehículo + ciclo completo.</summary>
    public class World
    {
        public readonly Structure S = new Structure();
        public readonly List<Vehicle> Vehicles = new List<Vehicle>();
        public WorldResult Result;
        public string Message = "";

        /// <summary>
        /// At 1/9000 s, one simulated second costs 9000 substeps. The contact code also uses this
        /// value directly when it sizes the tangential tire stiffness.
        /// </summary>
        public double Dt = 1.0 / 9000.0;
        public double SettleTime = 2.0;       // el puente se asienta antes de pasar nada
        /// <summary>
        /// Vehicles spawn with this x reference, and the spacing check in TrySpawn measures against
        /// it.
        /// </summary>
        public double SpawnFrontX = -3.0;
        public double GoalX = 30.0;
        public double FailY = -20.0;          // fondo de todos los niveles
        public double SpeedMultiplier = 1.0;
        public bool SequentialSpawn = true;   // espera a que el vehículo anterior deje sitio

        // carretera en caché: solo se recalcula cuando cambia el número de elementos
        readonly List<Element> road = new List<Element>();
        readonly List<Element> near = new List<Element>();   // candidatos por intervalo X
        int roadElementCount = -1;
        /// <summary>
        /// The queue and queueGround lists are parallel, and Enqueue keeps them index-aligned. The
        /// index nextSpawn points at the next definition to place.
        /// </summary>
        readonly List<VehicleDef> queue = new List<VehicleDef>();
        readonly List<double> queueGround = new List<double>();
        int nextSpawn;
        double resultDelay;
        double accumulator;
        public int QueueCount { get { return queue.Count; } }
        public int ArrivedCount { get; private set; }

        public void Enqueue(VehicleDef def, double groundY = 0)
        {
            queue.Add(def);
            queueGround.Add(groundY);
        }

        public double Time { get { return S.Time; } }

        /// <summary>
        /// Terrain is built before the design is instantiated into the structure. The goal lies 4
        /// units past the gap, and the fail height sits 2.5 below the lower of 0 and the right
        /// bank. For example, rightY = -3 gives FailY = -5.5.
        /// </summary>
        public static World Create(Level level, BridgeDesign design, IList<VehicleDef> vehicles)
        {
            World w = new World();
            level.BuildTerrain(w.S.Terrain);
            w.S.Wind = level.wind;
            w.GoalX = level.gap + 4;
            w.FailY = Math.Min(0, level.rightY) - 2.5;
            design.Instantiate(w.S);
            if (vehicles != null)
                foreach (VehicleDef v in vehicles)
                    w.Enqueue(v);
            return w;
        }

        public void Advance(double seconds)
        {
            // Rounds to a whole number of substeps, so Advance(1.0) runs 9000 of them. A duration
            // shorter than half a step runs none.
            int n = (int)Math.Round(seconds / Dt);
            for (int i = 0; i < n; i++)
                SubStep();
        }

        /// <summary>Tiempo real con acumulador de paso fijo.</summary>
        public void AdvanceRealtime(double seconds, int maxSteps)
        {
            accumulator += seconds;
            int done = 0;
            while (accumulator >= Dt && done < maxSteps)
            {
                SubStep();
                accumulator -= Dt;
                done++;
            }
            // When the step budget runs out, the leftover time is dropped instead of carried over,
            // so a slow frame cannot build up an ever-growing backlog.
            if (done >= maxSteps) accumulator = 0;
        }

        // ---------------------------------------------------------- substep

        public void SubStep()
        {
            double dt = Dt;
            double t = S.Time;

            // El simulador parte en reposo y globalmente amortiguado; la gravedad entra en rampa.
            double ramp = MathD.Clamp(t / (SettleTime * 0.7), 0, 1);
            S.GravityScale = ramp * ramp * (3 - 2 * ramp);
            S.ExtraDamping = t < SettleTime ? 6.0 : 0.0;

            // Structure forces are computed first so that vehicle contacts can add their loads to
            // the same node forces before strength is checked and the structure integrated.
            S.ComputeForces(dt);

            if (t >= SettleTime)
                TrySpawn();

            RefreshRoad();

            for (int i = 0; i < Vehicles.Count; i++)
            {
                Vehicle v = Vehicles[i];
                if (v.state == VehicleState.Waiting) continue;
                v.BeginForces();
                v.InternalForces(TargetSpeed(i), dt);
                Contacts(v);
            }
            // Runs after every contact has added its loads and contactMoment to the elements, so
            // the strength check includes traffic.
            S.CheckStrength(dt);

            S.Integrate(dt);

            for (int i = 0; i < Vehicles.Count; i++)
            {
                Vehicle v = Vehicles[i];
                if (v.state == VehicleState.Waiting) continue;
                v.Integrate(dt, S.Terrain);
                Judge(v, dt);
            }

            // Removing arrived vehicles keeps the spawn order of the rest, which TargetSpeed
            // relies on to find the vehicle ahead at index i - 1.
            Vehicles.RemoveAll(x => x.state == VehicleState.Arrived && x.RearX > GoalX + 22);
            Evaluate(dt);
        }

        double TargetSpeed(int i)
        {
            Vehicle v = Vehicles[i];
            // The throttle value is owned by the vehicle.
            double s = v.def.speed * SpeedMultiplier * v.throttle;
            // Seguimiento del vehículo de delante.
            if (i > 0)
            {
                Vehicle ahead = Vehicles[i - 1];
                if (ahead.state != VehicleState.Failed)
                {
                    double gap = ahead.RearX - v.FrontX;
                    if (gap < 7)
                        s = Math.Min(s, Math.Max(0, (gap - 2.5) / 4.5) * s);
                }
            }
            return s;
        }

        void TrySpawn()
        {
            if (nextSpawn >= queue.Count) return;
            if (Vehicles.Count > 0 && SequentialSpawn)
            {
                Vehicle last = Vehicles[Vehicles.Count - 1];
                // The previous vehicle must have cleared SpawnFrontX + 5 with its rear and must
                // have existed for at least 1.5 s.
                if (last.RearX < SpawnFrontX + 5 || S.Time - last.startTime < 1.5) return;
            }
            VehicleDef def = queue[nextSpawn];
            // The first body's half-length is subtracted from the spawn reference before the
            // vehicle is built.
            double fx = SpawnFrontX - def.bodies[0].length / 2;
            Vehicle v = new Vehicle(def, fx, queueGround[nextSpawn]);
            v.state = VehicleState.Driving;
            v.startTime = S.Time;
            Vehicles.Add(v);
            nextSpawn++;
        }

        // ---------------------------------------------------------- road

        /// <summary>Los elementos transitables se cachean y solo se recalculan cuando cambia
        /// el número de elementos de la estructura.</summary>
        void RefreshRoad()
        {
            // The check looks only at the element count, so the road list is rebuilt only when
            // elements are added or removed.
            if (roadElementCount == S.Elements.Count) return;
            roadElementCount = S.Elements.Count;
            road.Clear();
            for (int i = 0; i < S.Elements.Count; i++)
                if (S.Elements[i].mat.drivable)
                    road.Add(S.Elements[i]);
        }

        // ---------------------------------------------------------- contacts

        struct Contact
        {
            public Vec2d point, normal;
            public double pen, friction;
            /// <summary>
            /// Null for terrain contacts. For deck contacts, t is the clamped parameter along the
            /// element, from node a to node b.
            /// </summary>
            public Element e;
            public double t;
        }

        const int MaxManifoldPerWheel = 4;
        readonly List<Contact> contacts = new List<Contact>(16);
        readonly List<Contact> accepted = new List<Contact>(8);

        void Contacts(Vehicle v)
        {
            // Solo cuentan los elementos cuyo intervalo X se solapa con el del vehículo.
            double minX = double.MaxValue, maxX = double.MinValue;
            // Each body's x extent is padded by half its length plus 1.5. Only drivable elements
            // whose node x-range overlaps the padded span go into near, which both WheelContact
            // and HullContact then read.
            foreach (Body b in v.bodies)
            {
                double r = b.def.length / 2 + 1.5;
                minX = Math.Min(minX, b.p.x - r);
                maxX = Math.Max(maxX, b.p.x + r);
            }
            near.Clear();
            for (int i = 0; i < road.Count; i++)
            {
                Element e = road[i];
                double x0 = S.Nodes[e.a].p.x, x1 = S.Nodes[e.b].p.x;
                if (Math.Max(x0, x1) < minX || Math.Min(x0, x1) > maxX) continue;
                near.Add(e);
            }

            foreach (Body b in v.bodies)
            {
                foreach (Wheel w in b.wheels)
                    WheelContact(w);
                HullContact(v, b);
            }
        }

        /// <summary>Una rueda contra terreno y tablero: se construye el manifold completo (terreno + varios
        /// segmentos de tablero, hasta MaxManifoldPerWheel) y se resuelve a la vez.</summary>
        void WheelContact(Wheel w)
        {
            double r = w.def.radius;
            contacts.Clear();

            List<Box> tb = S.Terrain.Boxes;
            for (int i = 0; i < tb.Count; i++)
            {
                Box b = tb[i];
                // Quick rejection against the box grown by the wheel radius, before the exact
                // distance to the closest clamped point is computed.
                if (w.p.x < b.x0 - r || w.p.x > b.x1 + r || w.p.y < b.y0 - r || w.p.y > b.y1 + r) continue;
                double cx = MathD.Clamp(w.p.x, b.x0, b.x1), cy = MathD.Clamp(w.p.y, b.y0, b.y1);
                Vec2d closest = new Vec2d(cx, cy);
                Vec2d d = w.p - closest;
                double dist = d.Length;
                if (dist >= r) continue;
                Contact c = new Contact {friction = 0.95};
                // If the center is inside the box, the distance is zero and there is no direction
                // to use. The wheel is then pushed straight up, with penetration measured from the
                // box top and capped at r.
                if (dist < 1e-6)
                {
                    c.normal = new Vec2d(0, 1);
                    c.point = new Vec2d(w.p.x, b.y1);
                    c.pen = Math.Min(r, r + b.y1 - w.p.y);
                }
                else
                {
                    c.normal = d / dist;
                    c.point = closest;
                    c.pen = r - dist;
                }
                contacts.Add(c);
            }

            for (int i = 0; i < near.Count; i++)
            {
                Element e = near[i];
                Node a = S.Nodes[e.a];
                Vec2d seg = S.Nodes[e.b].p - a.p;
                double len2 = seg.LengthSq;
                if (len2 < 1e-9) continue;
                double t = MathD.Clamp(Vec2d.Dot(w.p - a.p, seg) / len2, 0, 1);
                Vec2d closest = a.p + seg * t;
                Vec2d d = w.p - closest;
                double dist2 = d.LengthSq;
                // A center lying exactly on the segment is skipped because it gives no normal.
                if (dist2 >= r * r || dist2 < 1e-12) continue;
                double dist = Math.Sqrt(dist2);
                contacts.Add(new Contact
                {
                    point = closest, normal = d / dist, pen = r - dist,
                    friction = e.mat.friction, e = e, t = t
                });
            }
            if (contacts.Count == 0) return;

            // Manifold acotado: los k más penetrados con normales que no coincidan.
            accepted.Clear();
            // The deepest contact is picked greedily each time. A candidate is discarded when its
            // normal is within about 26° of an accepted one (dot > 0.9). At most 4 contacts are
            // kept, and the rest are dropped.
            while (contacts.Count > 0 && accepted.Count < MaxManifoldPerWheel)
            {
                int best = 0;
                for (int i = 1; i < contacts.Count; i++)
                    if (contacts[i].pen > contacts[best].pen) best = i;
                Contact c = contacts[best];
                contacts.RemoveAt(best);
                bool dup = false;
                foreach (Contact a in accepted)
                    if (Vec2d.Dot(a.normal, c.normal) > 0.9) { dup = true; break; }
                if (!dup) accepted.Add(c);
            }

            double inertia = 0.5 * w.def.mass * r * r;
            foreach (Contact c in accepted)
            {
                Vec2d sv = Vec2d.Zero;
                if (c.e != null)
                {
                    Node a = S.Nodes[c.e.a], b = S.Nodes[c.e.b];
                    sv = Vec2d.Lerp(a.v, b.v, c.t);
                }
                Vec2d rel = w.v - sv;
                double vn = Vec2d.Dot(rel, c.normal);
                // A spring-damper normal force whose penetration is capped at 0.8 r. A
                // non-positive result would pull the wheel in, so it is skipped.
                double Fn = w.kTire * Math.Min(c.pen, r * 0.8) - w.cTire * vn;
                if (Fn <= 0) continue;
                Vec2d tg = new Vec2d(c.normal.y, -c.normal.x);
                // The slip speed is the relative tangential velocity minus the rim speed from the
                // wheel's spin.
                double vt = Vec2d.Dot(rel, tg) - w.spin * r;
                double mu = c.friction;
                // With inertia = 0.5 m r², the denominator becomes 3 Dt / m, so kTang = 0.35 m /
                // (3 Dt).
                double kTang = 0.35 / (Dt * (1 / w.def.mass + r * r / inertia)); // rigidez efectiva mínima
                // The friction gain is the smaller of mu Fn / 0.25 and kTang. The result is then
                // clamped to the Coulomb limit ±mu Fn.
                double Ft = MathD.Clamp(-Math.Min(mu * Fn / 0.25, kTang) * vt, -mu * Fn, mu * Fn);
                Vec2d F = c.normal * Fn + tg * Ft;
                w.f += F;
                // The friction torque is followed by a small rolling-resistance term proportional
                // to spin and normal load.
                w.torque += -Ft * r - w.spin * Fn * 0.008 * r * 0.2;
                w.normalForce += Fn;
                if (c.e != null) PushElement(c.e, c.t, -F);
            }
        }

        void PushElement(Element e, double t, Vec2d F)
        {
            Node a = S.Nodes[e.a], b = S.Nodes[e.b];
            // The force is split linearly by t. At t = 0.25, 75% goes to node a and 25% to node b.
            a.f += F * (1 - t);
            b.f += F * t;
            // Tension-only materials pick up nodal load but collect no bending moment.
            if (e.mat.tensionOnly) return;
            Vec2d seg = b.p - a.p;
            double len = seg.Length;
            if (len > 1e-6)
            {
                double moment = Math.Abs(Vec2d.Cross(seg / len, F));
                // Nudos rígidos en ambos extremos resisten parte del momento aplastante.
                double factor = a.rigid && b.rigid ? 0.6 : 1.0;
                // The perpendicular load times len·t·(1-t) is the simple-beam moment under a point
                // load. At midspan it is F·len/4, which is reduced to 60% when both end nodes are
                // rigid.
                e.contactMoment += moment * len * t * (1 - t) * factor;
            }
        }

        /// <summary>Casco contra suelo y tablero, con leve rozamiento.</summary>
        void HullContact(Vehicle v, Body body)
        {
            // The hull stiffness scales with body mass. The damping is sqrt(k·m/3), with a
            // coefficient of 1.0.
            double k = body.mass * 220.0 / 3.0;
            double c = 1.0 * Math.Sqrt(k * body.mass / 3.0);
            for (int i = 0; i < body.hull.Length; i++)
            {
                Vec2d local = body.hull[i];
                Vec2d p = body.ToWorld(local.x, local.y);

                List<Box> tb = S.Terrain.Boxes;
                for (int j = 0; j < tb.Count; j++)
                {
                    Box b = tb[j];
                    if (!b.Contains(p)) continue;
                    double dLeft = p.x - b.x0, dRight = b.x1 - p.x, dBottom = p.y - b.y0, dTop = b.y1 - p.y;
                    double min = Math.Min(Math.Min(dLeft, dRight), Math.Min(dBottom, dTop));
                    // The normal points out through the nearest box face. Ties are resolved in the
                    // order top, left, right, bottom, and penetration is capped at 0.4.
                    Vec2d n = min == dTop ? new Vec2d(0, 1)
                        : min == dLeft ? new Vec2d(-1, 0)
                        : min == dRight ? new Vec2d(1, 0)
                        : new Vec2d(0, -1);
                    HullForce(body, p, n, Math.Min(min, 0.4), Vec2d.Zero, k, c, null, 0);
                }

                for (int se = 0; se < near.Count; se++)
                {
                    Element e = near[se];
                    Node a = S.Nodes[e.a];
                    Vec2d seg = S.Nodes[e.b].p - a.p;
                    double len2 = seg.LengthSq;
                    if (len2 < 1e-9) continue;
                    double t = Vec2d.Dot(p - a.p, seg) / len2;
                    // Only hull points projecting strictly within the segment count. They must
                    // also lie within 0.12 of it, and their stiffness and damping are halved.
                    if (t < 0 || t > 1) continue;
                    Vec2d cp = a.p + seg * t;
                    Vec2d d = p - cp;
                    double dist = d.Length;
                    if (dist > 0.12 || dist < 1e-6) continue;
                    Vec2d sv = Vec2d.Lerp(a.v, S.Nodes[e.b].v, t);
                    HullForce(body, p, d / dist, 0.12 - dist, sv, k * 0.5, c * 0.5, e, t);
                }
            }
        }

        void HullForce(Body body, Vec2d p, Vec2d n, double pen, Vec2d surfaceV, double k, double c, Element e, double t)
        {
            Vec2d rel = body.VelocityAt(p) - surfaceV;
            double vn = Vec2d.Dot(rel, n);
            double F = k * pen - c * vn;
            if (F <= 0) return;
            Vec2d tg = n.Perp;
            // Tangential damping is clamped to 0.45 times the normal force.
            double Ft = MathD.Clamp(-Vec2d.Dot(rel, tg) * c, -0.45 * F, 0.45 * F); // leve rozamiento
            Vec2d force = n * F + tg * Ft;
            body.Apply(force, p);
            // The reaction goes to the bridge element, so a hull scraping the deck loads the
            // structure.
            if (e != null) PushElement(e, t, -force);
        }

        // ---------------------------------------------------------- judging

        void Judge(Vehicle v, double dt)
        {
            if (v.state != VehicleState.Driving) return;
            Body body = v.bodies[0];

            // Only the first body is tested for NaN. Falling, however, is checked for every body
            // against FailY.
            if (double.IsNaN(body.p.x) || double.IsNaN(body.p.y))
                { Fail(v, "Error numérico"); return; }

            for (int i = 0; i < v.bodies.Count; i++)
                if (v.bodies[i].p.y < FailY)
                    { Fail(v, v.def.name + " cayó del puente"); return; }

            // Arrival takes priority over the flip and stuck checks, and ArrivedCount is
            // incremented once per vehicle because the state leaves Driving.
            if (v.RearX > GoalX)
            {
                v.state = VehicleState.Arrived;
                ArrivedCount++;
                return;
            }

            double ang = Math.Abs(MathD.WrapAngle(body.angle));
            // The flip timer accumulates while the wrapped angle exceeds 1.5 rad and resets as
            // soon as the vehicle rights itself.
            v.flippedTime = ang > 1.5 ? v.flippedTime + dt : 0;
            if (v.flippedTime > 2.5) { Fail(v, v.def.name + " volcó"); return; }

            // Progress only counts once the first body passes its best x by more than 0.25. Ten
            // seconds without that fails the vehicle.
            if (body.p.x > v.bestX + 0.25) { v.bestX = body.p.x; v.stuckTime = 0; }
            else v.stuckTime += dt;
            if (v.stuckTime > 10.0) { Fail(v, v.def.name + " se quedó atascado"); return; }
        }

        void Fail(Vehicle v, string why)
        {
            v.state = VehicleState.Failed;
            v.failReason = why;
            // Only the first failure message is kept while the run is still undecided.
            if (Result == WorldResult.Running && Message.Length == 0) Message = why;
        }

        void Evaluate(double dt)
        {
            // With an empty queue, no result is ever decided.
            if (Result != WorldResult.Running || queue.Count == 0) return;

            bool allResolved = true, failed = false;
            foreach (var v in Vehicles)
            {
                if (v.state == VehicleState.Failed) failed = true;
            }
            bool allSpawned = nextSpawn >= queue.Count;
            foreach (var v in Vehicles)
                if (v.state != VehicleState.Arrived) allResolved = false;

            // Failed vehicles stay in the list, so a single failure settles the run. Arrived
            // vehicles may already have been removed, and an empty list counts as all resolved
            // once everything has spawned.
            if (failed || (allSpawned && allResolved))
            {
                // The delay accumulates across substeps, and the result becomes final after 1.2 s.
                // From then on Result is no longer Running, and Evaluate returns early.
                resultDelay += dt;
                if (resultDelay > 1.2)
                {
                    Result = failed ? WorldResult.Failure : WorldResult.Success;
                    if (!failed) Message = "¡Todos los vehículos han cruzado!";
                }
            }
        }

        public double MaxStressRatio()
        {
            double m = 0;
            // Debris elements are skipped. With no elements, the result is 0.
            foreach (var e in S.Elements) if (!e.debris) m = Math.Max(m, e.peakRatio);
            return m;
        }
    }
}
