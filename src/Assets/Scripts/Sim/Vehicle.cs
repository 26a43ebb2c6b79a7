/*
 * Builds the running model of a vehicle from a VehicleDef: one rigid Body per chassis section,
 * each carrying point-mass Wheels on spring-damper suspension, with trailers joined to the body
 * ahead by spring hitches. The constructor places the bodies and wheels so that the lowest front
 * wheel rests on the ground, then SetupSuspension spreads the static weight over the wheels and
 * hitches and tunes springs and tyres to that load. Each step is expected to run BeginForces,
 * which resets the force accumulators to gravity, then InternalForces, which adds suspension,
 * drive, brake and hitch forces, then Integrate, which moves everything. Vehicle also holds the
 * throttle, the engine load reading and bookkeeping fields such as state and failReason.
 */
using System;
using System.Collections.Generic;

namespace Puentes.Sim
{
    /// <summary>
    /// Point-mass wheel: p, v and f are its world position, velocity and accumulated force, and
    /// spin and torque drive its rotation separately from its translation.
    /// </summary>
    public class Wheel
    {
        public WheelDef def;
        public Vec2d p, v, f;
        public double angle, spin, torque;
        // Suspensión
        public double k, c, preload, travel;
        // Contacto con el suelo (muelle/amortiguador vertical)
        public double kTire, cTire;
        public double normalForce;
    }

    /// <summary>
    /// Rigid chassis section whose p, angle and velocities are integrated from the f and torque it
    /// accumulates; wheels hang from it through suspension forces.
    /// </summary>
    public class Body
    {
        public BodyDef def;
        public Vec2d p, v, f;
        public double angle, omega, torque;
        public double mass, inertia;
        public readonly List<Wheel> wheels = new List<Wheel>();
        public Vec2d[] hull;          // contorno en coordenadas locales

        /// <summary>
        /// Rotates a body-local offset by the body's angle and adds it to the centre, so (0,0) maps
        /// to p itself.
        /// </summary>
        public Vec2d ToWorld(double x, double y)
        {
            return p + new Vec2d(x, y).Rotate(angle);
        }

        /// <summary>
        /// Rigid-body point velocity: the centre's linear velocity plus the angular velocity acting
        /// on the offset from the centre.
        /// </summary>
        public Vec2d VelocityAt(Vec2d world)
        {
            Vec2d localOffset = world - p;
            return v + localOffset.Perp * omega;
        }

        /// <summary>
        /// Adds the force at its world point, so besides the linear force the body gains torque
        /// from the 2D cross product of lever arm and force.
        /// </summary>
        public void Apply(Vec2d force, Vec2d world)
        {
            f += force;
            torque += Vec2d.Cross(world - p, force);
        }
    }

    public class Vehicle
    {
        public VehicleDef def;
        public VehicleState state;
        public double stuckTime, flippedTime, bestX, startTime;
        public string failReason = "";

        /// <summary>
        /// Distance from the front body's centre to its nose, taken from the definition rather than
        /// the live pose.
        /// </summary>
        public double FrontExtent => def.bodies[0].length * 0.5;
        /// <summary>
        /// Distance behind the front body's centre to the farthest rear end along the hitch chain,
        /// from the definition only. For the articulated truck the front body is 6 long, so maxEnd
        /// starts at -3; its trailer adds -1.35 - 5.0 = -6.35 and its rear end is -6.35 - 6.5 =
        /// -12.85, so the property returns 12.85.
        /// </summary>
        public double RearExtent
        {
            get
            {
                double total = 0;
                double maxEnd = -def.bodies[0].length * 0.5;
                for (int i = 1; i < def.bodies.Count; i++)
                {
                    var b = def.bodies[i];
                    total += b.hitchParent - b.hitchSelf;
                    maxEnd = Math.Min(maxEnd, total - b.length * 0.5);
                }
                return -maxEnd;
            }
        }

        public readonly List<Body> bodies = new List<Body>();

        // Acelerador (0..1).
        public double throttle = 1.0;
        // Carga del motor en la última pasada: media, por rueda tractora, del par aplicado
        // respecto a su límite de tracción.
        public double engineLoad;

        public double FrontX => bodies[0].p.x + FrontExtent;
        /// <summary>
        /// Live rear x: whichever is further back, the front body's rear end or the last body's
        /// rear end, both measured from centres without taking rotation into account.
        /// </summary>
        public double RearX
        {
            get
            {
                var last = bodies[bodies.Count - 1];
                return Math.Min(bodies[0].p.x - FrontExtent, last.p.x - last.def.length * 0.5);
            }
        }

        /// <summary>
        /// Places every body and wheel at rest for a start at x on ground height groundY; bestX
        /// starts at x.
        /// </summary>
        public Vehicle(VehicleDef def, double x, double groundY)
        {
            this.def = def;
            var front = def.bodies[0];

            double wheelBottom = 0;
            // radius - y is how far a wheel's bottom lies below its body's centre; for the bicycle
            // that is 0.34 + 0.55 = 0.89, so the centre starts 0.89 above groundY and the front
            // wheels touch the ground.
            foreach (var w in front.wheels) wheelBottom = Math.Max(wheelBottom, w.radius - w.y);
            double bodyY = groundY + wheelBottom;

            double bodyX = x;
            double bodyYLocal = bodyY;
            for (int i = 0; i < def.bodies.Count; i++)
            {
                var b = def.bodies[i];
                if (i > 0)
                {
                    bodyX += b.hitchParent - b.hitchSelf;
                    // offsetY is added to the front body's height, not to the previous body's.
                    bodyYLocal = bodyY + b.offsetY;
                }
                var body = new Body { def = b, p = new Vec2d(bodyX, bodyYLocal), mass = b.mass };
                // Moment of inertia of a solid rectangle of the body's length and height about its
                // centre.
                body.inertia = b.mass * (b.length * b.length + b.height * b.height) / 12.0;
                foreach (var wd in b.wheels)
                {
                    var w = new Wheel { def = wd };
                    w.p = new Vec2d(bodyX + wd.x, bodyYLocal + wd.y);
                    body.wheels.Add(w);
                }
                body.hull = Hull(b);
                bodies.Add(body);
            }
            // Must run after all bodies and wheels exist, because it reads wheel positions and
            // lowers wheels and bodies by their static tyre deflection.
            SetupSuspension();
            bestX = x;
        }

        /// <summary>
        /// Builds local outline points in bottom/top pairs along the body: the bottom row spans the
        /// full length, raised 0.05 above the body's bottom, and the top row is narrowed to 90 % of
        /// that width.
        /// </summary>
        static Vec2d[] Hull(BodyDef b)
        {
            var pts = new List<Vec2d>();
            double half = b.length * 0.5;
            double top = b.bottom + b.height;
            double bottom = b.bottom + 0.05;

            // About one column every 1.2 units, never fewer than 3; a 4.4-long body gets
            // ceil(3.67) + 1 = 5 columns, so 10 points.
            int n = Math.Max(3, (int)Math.Ceiling(b.length / 1.2) + 1);
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / (n - 1);
                double xu = -half + b.length * t;
                pts.Add(new Vec2d(xu, bottom));
                pts.Add(new Vec2d(xu * 0.9, top));
            }
            return pts.ToArray();
        }

        // Reparto de carga estático entre ruedas y puntos de enganche (de la cola al frente:
        // cada cuerpo soporta su peso más el transferido por el enganche del siguiente). Se ejecuta
        // una vez al crear el vehículo: ajusta muelles y neumáticos a la carga de cada rueda.
        void SetupSuspension()
        {
            var loads = new double[bodies.Count][];
            var hooksLoad = new double[bodies.Count];
            for (int i = bodies.Count - 1; i >= 0; i--)
            {
                var body = bodies[i];
                var pts = new List<double>();
                foreach (var w in body.wheels) pts.Add(w.def.x);
                bool hasHook = i > 0;
                if (hasHook) pts.Add(body.def.hitchSelf);
                double total = body.mass * Structure.G;
                double moment = 0;
                if (i + 1 < bodies.Count)
                {
                    total += hooksLoad[i + 1];
                    moment += hooksLoad[i + 1] * bodies[i + 1].def.hitchParent;
                }
                int n = pts.Count;
                double sx = 0, sx2 = 0;
                foreach (var x in pts) { sx += x; sx2 += x * x; }
                // a and bSlope solve the least-squares normal equations for a linear load a +
                // bSlope·x over the support points, which makes the loads sum to total and their
                // moments about the centre sum to moment. With one support point, or all at the
                // same x, det is about zero and the load is split evenly.
                double det = n * sx2 - sx * sx;
                double a = det > 1e-6 ? (total * sx2 - moment * sx) / det : total / n;
                double bSlope = det > 1e-6 ? (n * moment - sx * total) / det : 0;
                loads[i] = new double[body.wheels.Count];
                for (int j = 0; j < body.wheels.Count; j++)
                    loads[i][j] = Math.Max(total * 0.05 / n, a + bSlope * pts[j]);
                // The load carried at this body's hitch becomes the extra weight the body ahead
                // picks up on the next pass; it is clamped at zero so a trailer never lifts the
                // body ahead.
                if (hasHook) hooksLoad[i] = Math.Max(0, a + bSlope * body.def.hitchSelf);
            }
            for (int i = 0; i < bodies.Count; i++)
            {
                for (int j = 0; j < bodies[i].wheels.Count; j++)
                {
                    var w = bodies[i].wheels[j];
                    double load = loads[i][j];
                    w.preload = load;
                    // Bump stops engage at 35 % of the wheel radius, but never closer than 0.05.
                    w.travel = Math.Max(0.05, w.def.radius * 0.35);
                    double settle = Math.Max(0.03, w.def.radius * 0.22);
                    // The spring rate makes the static load compress the spring by settle; c =
                    // 0.9·sqrt(k·m) is 45 % of critical damping for the sprung mass.
                    w.k = load / settle;
                    double sprungMass = load / Structure.G;
                    w.c = 0.9 * Math.Sqrt(w.k * sprungMass);
                    // Neumático: deforma ~5 % de su radio bajo su carga total, con un poco de amortiguamiento.
                    double totalLoad = load + w.def.mass * Structure.G;
                    // Tyre stiffness chosen so the full load deflects the tyre by 5 % of its
                    // radius, at least 0.012; the wheel starts lowered by exactly that deflection.
                    w.kTire = totalLoad / Math.Max(0.012, w.def.radius * 0.05);
                    w.cTire = 0.5 * Math.Sqrt(w.kTire * w.def.mass);
                    w.p.y -= totalLoad / w.kTire;
                }
                // El cuerpo parte ya hundido lo que se deforman, de media, sus neumáticos.
                double sag = 0; int cnt = 0;
                foreach (var w in bodies[i].wheels)
                { sag += (w.preload + w.def.mass * Structure.G) / w.kTire; cnt++; }
                // Bodies without wheels are not lowered, which also avoids dividing by zero.
                if (cnt > 0) bodies[i].p.y -= sag / cnt;
            }
        }

        public double TotalMass => def.TotalMass;

        /// <summary>
        /// Starts a step by setting each body's and wheel's force to its weight and clearing
        /// torques and normalForce, so forces left over from the last step are dropped.
        /// </summary>
        public void BeginForces()
        {
            foreach (var b in bodies)
            {
                b.f = new Vec2d(0, -b.mass * Structure.G);
                b.torque = 0;
                foreach (var w in b.wheels)
                {
                    w.f = new Vec2d(0, -w.def.mass * Structure.G);
                    w.torque = 0;
                    w.normalForce = 0;
                }
            }
        }

        /// <summary>
        /// Adds every force that acts inside the vehicle to the accumulators: suspension between
        /// each wheel and its body, drive or brake torque on each wheel, and a spring-damper at
        /// each hitch. It also updates engineLoad.
        /// </summary>
        public void InternalForces(double targetSpeed, double dt)
        {
            int drivenCount = 0;
            foreach (var b in bodies)
                foreach (var w in b.wheels)
                    if (w.def.driven) drivenCount++;
            // Keeps the per-wheel shares below finite when no wheel is driven.
            if (drivenCount == 0) drivenCount = 1;

            double total = TotalMass;
            // Solo hay tracción si no ha fallado y no está volcado.
            bool alive = state != VehicleState.Failed && Math.Abs(MathD.WrapAngle(bodies[0].angle)) < 1.7;

            double loadSum = 0;
            foreach (var b in bodies)
            {
                var fwd = new Vec2d(Math.Cos(b.angle), Math.Sin(b.angle));
                var up = fwd.Perp;

                foreach (var w in b.wheels)
                {
                    // Suspensión: muelle-amortiguador a lo largo del eje vertical del cuerpo, con topes al límite.
                    var attach = b.ToWorld(w.def.x, w.def.y);
                    var toWheel = w.p - attach;
                    var relV = w.v - b.VelocityAt(w.p);
                    // The wheel's offset from its mounting point is split along the body's axes:
                    // along is fore-aft drift and compression is how far the wheel has moved up
                    // towards the body.
                    double along = Vec2d.Dot(toWheel, fwd);
                    double compression = Vec2d.Dot(toWheel, up);
                    double velAlong = Vec2d.Dot(relV, fwd);
                    double velUp = Vec2d.Dot(relV, up);
                    // Fore-aft the wheel is held by a stiff spring, at least 25 times the
                    // suspension rate or 20000 per kg of wheel, with half-critical damping.
                    double tireK = Math.Max(w.k * 25.0, w.def.mass * 20000.0);
                    double tireC = 1.0 * Math.Sqrt(tireK * w.def.mass);
                    // Vertical force on the wheel: preload plus spring and damper, pushing the
                    // wheel down and, through Apply below, the body up; at rest with zero
                    // compression it carries exactly the static load.
                    double Ftn = -(w.preload + w.k * compression + w.c * velUp);
                    // Beyond the travel limit the stiffness rises by a further 8·k on either side,
                    // acting as a bump stop in compression and in extension.
                    if (compression > w.travel) Ftn -= w.k * 8.0 * (compression - w.travel);
                    if (compression < -w.travel) Ftn -= w.k * 8.0 * (compression + w.travel);
                    var force = fwd * -(tireK * along + tireC * velAlong) + up * Ftn;
                    w.f += force;
                    b.Apply(-force, w.p);

                    double rad = w.def.radius;
                    double wheelInertia = 0.5 * w.def.mass * rad * rad;
                    if (w.def.driven && alive)
                    {
                        // Tracción: par proporcional a la diferencia de giro respecto al objetivo,
                        // limitado por el agarre y la potencia del motor.
                        double wheelSpeedTarget = targetSpeed / rad;
                        // Torque limit per driven wheel: 45 % of the vehicle's weight times grip,
                        // shared among the driven wheels and multiplied by the radius.
                        double tractionMax = total * Structure.G * 0.45 * def.grip / drivenCount * rad;
                        // Engine torque is power divided by wheel speed, with the speed floored at
                        // 2 rad/s; for the bicycle, 600 W on one wheel at rest gives 300.
                        double engineMax = def.powerKW * 1000 / drivenCount / Math.Max(2.0, Math.Abs(w.spin));
                        // The engine limit is floored at 12 % of the weight share times the
                        // radius, so low-power vehicles can still climb; the result never exceeds
                        // the grip limit.
                        tractionMax = Math.Min(tractionMax, Math.Max(engineMax, total * Structure.G * 0.12 / drivenCount * rad));
                        // Proportional controller on the spin error, scaled by wheel inertia, so
                        // every wheel size reacts at a similar rate before the clamp.
                        double driveTorque = MathD.Clamp((wheelSpeedTarget - w.spin) * wheelInertia * 120.0,
                                                         -tractionMax, tractionMax);
                        w.torque += driveTorque;
                        b.torque += driveTorque;
                        // Each driven wheel adds how close it is to its torque limit; the divisor
                        // is floored at 1 so a tiny limit does not inflate the reading.
                        loadSum += Math.Abs(driveTorque) / Math.Max(1.0, tractionMax);
                    }
                    else
                    {
                        // Rueda libre: casi sin rozamiento mientras se avanza; si no, freno fuerte
                        // que también actúa sobre el cuerpo.
                        double brake = alive && targetSpeed > 0.3
                            ? wheelInertia * 0.20
                            : wheelInertia * 60.0;
                        // Brake torque opposes spin and is clamped to ±5·total mass·radius.
                        double brakeTorque = MathD.Clamp(-w.spin * brake, -total * rad * 5.0, total * rad * 5.0);
                        w.torque += brakeTorque;
                        // Only a hard stop (dead vehicle or target speed at or below 0.3) also
                        // passes the brake torque to the body; the light rolling drag acts on the
                        // wheel alone.
                        if (!alive || targetSpeed <= 0.3)
                            b.torque += brakeTorque;
                    }
                }
            }
            // engineLoad is the mean ratio over driven wheels, about 0 when coasting and 1 when
            // every driven wheel is at its limit.
            engineLoad = loadSum / Math.Max(drivenCount, 1);

            for (int i = 1; i < bodies.Count; i++)
            {
                Body a = bodies[i - 1], bb = bodies[i];
                // Both hitch points are at height hitchY minus each body's offsetY in that body's
                // own frame.
                var pa = a.ToWorld(bb.def.hitchParent, bb.def.hitchY - a.def.offsetY);
                var pb = bb.ToWorld(bb.def.hitchSelf, bb.def.hitchY - bb.def.offsetY);
                var diff = pb - pa;
                double effMass = a.mass * bb.mass / (a.mass + bb.mass);
                // Stiffness scales with the effective mass of the pair (natural frequency 30
                // rad/s) and c is 60 % of critical damping, so light and heavy couplings behave
                // alike.
                double k = effMass * 900.0;
                double c = 1.2 * Math.Sqrt(k * effMass);
                // The force pulls a towards the trailer's hitch point and, equal and opposite, the
                // trailer towards a, in proportion to their separation and relative velocity.
                var force = diff * k + (bb.VelocityAt(pb) - a.VelocityAt(pa)) * c;
                a.Apply(force, pa);
                bb.Apply(-force, pb);
            }
        }

        /// <summary>
        /// Semi-implicit Euler step: velocities are updated from the accumulated forces first, and
        /// positions then move with the new velocities; mass and inertia must be nonzero.
        /// </summary>
        public void Integrate(double dt, Terrain terrain)
        {
            foreach (var b in bodies)
            {
                // Water effects start 0.5 above the water level and grow to full strength 1.5
                // lower; for a body centre 0.25 below the level, submerged = 0.75/1.5 = 0.5.
                if (terrain.WaterLevel + 0.5 > b.p.y)
                {
                    double submerged = MathD.Clamp((terrain.WaterLevel + 0.5 - b.p.y) / 1.5, 0, 1);
                    b.f.y += b.mass * Structure.G * 0.55 * submerged; // flotación
                    b.f -= b.v * (b.mass * 2.5 * submerged);   // arrastre en agua
                    b.torque -= b.omega * b.inertia * 2.0 * submerged;
                }
                // Body forces include the buoyancy and drag just added, so this must follow the
                // water block.
                b.v += b.f * (dt / b.mass);
                b.omega += b.torque * (dt / b.inertia);
                b.p += b.v * dt;
                b.angle += b.omega * dt;

                foreach (var w in b.wheels)
                {
                    if (w.p.y < terrain.WaterLevel)
                    {
                        w.f -= w.v * (w.def.mass * 3.0);
                        w.f.y += w.def.mass * Structure.G * 0.5;
                    }
                    w.v += w.f * (dt / w.def.mass);
                    double sp2 = w.v.LengthSq;
                    // Wheel speed is capped at 80, since 6400 is 80 squared, keeping the stiff
                    // suspension springs from throwing a wheel away in one step.
                    if (sp2 > 6400) w.v = w.v * (80 / Math.Sqrt(sp2));
                    w.p += w.v * dt;

                    double rad = w.def.radius;
                    double wheelInertia = 0.5 * w.def.mass * rad * rad;
                    // Spin is clamped to ±400 rad/s after applying the torque.
                    w.spin = MathD.Clamp(w.spin + w.torque * (dt / wheelInertia), -400, 400);
                    w.angle += w.spin * dt;
                }
            }
        }
    }
}
