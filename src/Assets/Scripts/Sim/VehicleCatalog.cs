/*
 * Supplies vehicle definitions in two ways: All builds a fresh list of preset vehicles on each
 * call, and Build turns a player's CustomVehicleSpec into a VehicleDef after clamping every input.
 * Small helpers keep the presets short: Body creates a chassis, W adds wheels to it, Hitch sets
 * its coupling to the body ahead and V wraps bodies into a VehicleDef. W and Hitch return the same
 * BodyDef, so calls chain, and bodies keep the order they are passed in, front body first.
 */
using System.Collections.Generic;

namespace Puentes.Sim
{
    // Catálogo de vehículos y construcción de vehículos diseñados por el jugador.
    public static class VehicleCatalog
    {
        /// <summary>
        /// Positional order is style, mass, length, height and the bottom edge's local height.
        /// </summary>
        static BodyDef Body(BodyStyle s, double mass, double length, double height, double bottom)
            => new BodyDef { style=s, mass=mass, length=length, height=height, bottom=bottom };

        /// <summary>
        /// Adds one wheel for each x in xs, all sharing the same radius, mass, hub height and
        /// driven flag, so W(0.52, 180, -0.85, true, -2.9, -1.55) adds two driven wheels.
        /// </summary>
        static BodyDef W(this BodyDef b, double radius, double wheelMass, double y, bool driven, params double[] xs)
        { foreach (var x in xs) b.wheels.Add(new WheelDef(x, y, radius, wheelMass, driven)); return b; }

        /// <summary>
        /// Speed is given in km/h and stored in m/s by dividing by 3.6, so 36 becomes 10; r, g and
        /// b are the colour, narrowed to float.
        /// </summary>
        static VehicleDef V(string id, string name, double kmh, double kw, double r, double g, double b, params BodyDef[] bodies)
        {
            var d = new VehicleDef { id=id, name=name, speed=kmh/3.6, powerKW=kw, r=(float)r, g=(float)g, b=(float)b };
            d.bodies.AddRange(bodies);
            return d;
        }
        /// <summary>
        /// parentX is the hitch's local x on the body ahead and selfX is its local x on this body;
        /// the constructor places this body's centre at parentX - selfX from the one ahead.
        /// </summary>
        static BodyDef Hitch(this BodyDef b, double parentX, double selfX, double offsetY, double hitchY)
        { b.hitchParent=parentX; b.hitchSelf=selfX; b.offsetY=offsetY; b.hitchY=hitchY; return b; }

        /// <summary>
        /// Each call returns new VehicleDef objects, so a caller may change one without touching
        /// later lists.
        /// </summary>
        public static List<VehicleDef> All()
        {
            var L = new List<VehicleDef>();
            // Masas aproximadamente reales; cada vehículo con su velocidad propia.
            L.Add(V("bike","Bicicleta",18,0.6,0.1,0.6,0.3,
                Body(BodyStyle.Bici,75,1.6,1.5,-0.35).W(0.34,4,-0.55,true,-0.55).W(0.34,4,-0.55,false,0.55)));
            L.Add(V("moto","Motocicleta",50,40,0.9,0.2,0.05,
                Body(BodyStyle.Moto,220,1.9,1.2,-0.25).W(0.34,18,-0.38,true,-0.72).W(0.34,16,-0.38,false,0.72)));
            L.Add(V("compact","Coche compacto",40,70,0.95,0.75,0.1,
                Body(BodyStyle.Compacto,1000,3.7,1.35,-0.3).W(0.32,40,-0.38,false,-1.2).W(0.32,40,-0.38,true,1.25)));
            L.Add(V("sedan","Sedán",45,100,0.12,0.35,0.8,
                Body(BodyStyle.Sedan,1350,4.6,1.3,-0.3).W(0.34,45,-0.38,false,-1.4).W(0.34,45,-0.38,true,1.45)));
            L.Add(V("sport","Deportivo",80,330,0.85,0.05,0.08,
                Body(BodyStyle.Deportivo,1250,4.4,1.05,-0.25).W(0.34,45,-0.30,true,-1.35).W(0.34,45,-0.30,true,1.35)));
            L.Add(V("f1","Fórmula",100,600,0.05,0.75,0.75,
                Body(BodyStyle.Formula,660,5.0,0.8,-0.2).W(0.36,25,-0.16,true,-1.75).W(0.34,22,-0.18,false,1.75)));
            L.Add(V("suv","Todoterreno SUV",40,180,0.2,0.22,0.25,
                Body(BodyStyle.Suv,2100,4.8,1.65,-0.35).W(0.40,60,-0.48,true,-1.45).W(0.40,60,-0.48,true,1.45)));
            L.Add(V("pickup","Camioneta pickup",40,220,0.75,0.1,0.1,
                Body(BodyStyle.Pickup,2300,5.4,1.65,-0.35).W(0.42,65,-0.50,true,-1.7).W(0.42,65,-0.50,true,1.75)));
            L.Add(V("van","Furgoneta de reparto",35,120,0.92,0.92,0.94,
                Body(BodyStyle.Furgoneta,3000,5.8,2.3,-0.55).W(0.38,60,-0.72,true,-1.8).W(0.38,60,-0.72,false,2.0)));
            L.Add(V("ambulance","Ambulancia",50,150,0.95,0.95,0.95,
                Body(BodyStyle.Ambulancia,3600,5.8,2.4,-0.55).W(0.38,60,-0.72,true,-1.75).W(0.38,60,-0.72,false,1.95)));
            L.Add(V("monster","Camión monstruo",40,900,0.45,0.1,0.75,
                Body(BodyStyle.Monstruo,4000,5.0,1.5,-0.35).W(0.85,320,-0.8,true,-1.7).W(0.85,320,-0.8,true,1.7)));
            L.Add(V("tractor","Tractor",18,110,0.1,0.55,0.12,
                Body(BodyStyle.Tractor,5000,4.2,2.4,-0.5).W(0.85,280,-0.50,true,-1.1).W(0.50,110,-0.85,false,1.4)));
            L.Add(V("bus","Autobús urbano",30,220,0.10,0.55,0.85,
                Body(BodyStyle.Autobus,10500,11.8,2.8,-0.7).W(0.52,200,-0.85,true,-3.2).W(0.52,150,-0.85,false,3.9)));
            L.Add(V("schoolbus","Autobús escolar",30,190,1.00,0.72,0.02,
                Body(BodyStyle.Autobus,9000,10.2,2.5,-0.65).W(0.50,190,-0.82,true,-2.6).W(0.50,140,-0.82,false,3.4)));
            L.Add(V("truck","Camión de carga",28,260,0.15,0.4,0.75,
                Body(BodyStyle.Camion,11000,8.6,2.8,-0.65).W(0.52,180,-0.85,true,-2.9,-1.55).W(0.52,150,-0.85,false,2.9)));
            L.Add(V("fire","Camión de bomberos",35,330,0.85,0.05,0.03,
                Body(BodyStyle.Bomberos,17000,9.6,2.7,-0.65).W(0.55,220,-0.85,true,-3.0,-1.65).W(0.55,180,-0.85,false,3.1)));
            L.Add(V("dump","Volquete cargado",24,340,1.00,0.55,0.05,
                Body(BodyStyle.Volquete,23000,8.4,2.7,-0.6).W(0.6,260,-0.85,true,-2.8,-1.35).W(0.6,220,-0.85,true,1.5).W(0.6,220,-0.85,false,2.9)));
            L.Add(V("tanker","Camión cisterna",26,320,0.80,0.82,0.85,
                Body(BodyStyle.Cisterna,22000,10.0,2.7,-0.65).W(0.55,220,-0.85,true,-3.3,-1.95).W(0.55,180,-0.85,false,3.4)));
            // The trailer's hitch sits 1.35 behind the tractor's centre and 5.0 ahead of its own,
            // putting its centre 6.35 behind the tractor's.
            L.Add(V("semi","Tráiler articulado",28,420,0.70,0.08,0.12,
                Body(BodyStyle.Cabeza,7500,6.0,2.9,-0.65).W(0.55,220,-0.85,true,-1.9,-0.6).W(0.55,180,-0.85,false,2.0),
                Body(BodyStyle.Remolque,24000,13.0,2.7,-0.45).W(0.55,180,-1.05,false,-5.2,-3.9,-2.6).Hitch(-1.35,5.0,0.2,-0.45)));
            // The second trailer hitches to the first trailer, the body just before it in the
            // list, not to the tractor.
            L.Add(V("roadtrain","Tren de carretera",22,520,0.10,0.45,0.35,
                Body(BodyStyle.Cabeza,8000,6.0,2.9,-0.65).W(0.55,220,-0.85,true,-1.9,-0.6).W(0.55,180,-0.85,false,2.0),
                Body(BodyStyle.Contenedor,20000,11.0,2.7,-0.45).W(0.55,180,-1.05,false,-4.2,-2.9).Hitch(-1.35,4.2,0.2,-0.45),
                Body(BodyStyle.Contenedor,18000,10.0,2.7,-0.45).W(0.55,180,-1.05,false,-3.7,-2.4,3.4).Hitch(-5.9,5.4,0.0,-0.55)));
            L.Add(V("crane","Grúa móvil",20,400,1.00,0.8,0.05,
                Body(BodyStyle.Grua,42000,11.5,2.6,-0.55).W(0.65,300,-0.82,true,-4.0,-2.5).W(0.65,300,-0.82,true,1.6,3.1)));
            L.Add(V("tank","Tanque",20,1100,0.28,0.36,0.18,
                Body(BodyStyle.Tanque,48000,7.6,1.9,-0.45).W(0.42,450,-0.65,true,-3.0,-2.0,-1.0,0,1,2,3)));
            L.Add(V("mining","Camión minero",18,1800,0.98,0.68,0.0,
                Body(BodyStyle.Minero,100000,11.0,4.2,-0.9).W(1.35,2500,-1.35,true,-3.2,-0.4).W(1.35,2200,-1.35,false,3.4)));
            return L;
        }

        // Construye un VehicleDef a partir del "constructor de vehículos" del jugador.
        public static VehicleDef Build(CustomVehicleSpec s, string id)
        {
            // Every input is clamped into a fixed range, so any stored spec yields a buildable
            // vehicle.
            int axles = (int)MathD.Clamp(s.axles, 2, 10);
            double L = MathD.Clamp(s.length, 1.5, 25), H = MathD.Clamp(s.height, 0.6, 5);
            double wr = MathD.Clamp(s.wheelRadius, 0.2, 1.6);
            double mass = MathD.Clamp(s.massKg, 50, 300000);
            // Wheel mass grows with radius squared and with body mass, the mass factor held
            // between 0.25 and 4 and the result between 4 and 2500 kg; the default spec gives 140
            // · 0.25 · 1 = 35 kg.
            double wheelMass = System.Math.Max(4, System.Math.Min(2500, 140 * wr * wr * System.Math.Max(0.25, System.Math.Min(4, mass / 8000.0))));
            double bottom = -H * 0.25;
            double hubY = bottom - wr * 0.35;
            var body = Body((BodyStyle)s.style, mass, L, H, bottom);
            // Axles spread over the length minus 1.1 wheel radii at each end, but never less than
            // two radii.
            double span = L - 2 * wr * 1.1; span = System.Math.Max(span, wr * 2);
            for (int i = 0; i < axles; i++)
            {
                // Axles are evenly spaced from -span/2 to +span/2; the default spec gives span 7 -
                // 1.1 = 5.9 and axles at -2.95, 0 and 2.95.
                double x = -span / 2 + span * i / (axles - 1.0);
                // Every axle of a custom vehicle is driven; the radius is capped at 0.55 of the
                // axle spacing plus 0.05, and the default spacing of 2.95 leaves 0.5 unchanged.
                body.wheels.Add(new WheelDef(x, hubY, System.Math.Min(wr, span / (axles - 1) * 0.55 + 0.05), wheelMass, true));
            }
            var def = V(id, s.name, MathD.Clamp(s.speedKmh, 3, 140), MathD.Clamp(s.powerKW, 0.3, 5000),
                s.r, s.g, s.b, body);
            def.custom = true;
            // Remolques tractables (cada uno se engancha al inmediatamente anterior).
            double prevL = L;
            int nt = (int)MathD.Clamp(s.trailers, 0, 5);
            for (int t = 0; t < nt; t++)
            {
                double tMass = MathD.Clamp(s.trailerMassKg, 50, 200000);
                double tL = System.Math.Max(3, L);
                var tb = Body(BodyStyle.Contenedor, tMass, tL, H, bottom);
                double tWr = System.Math.Min(wr, tL * 0.09);
                // Hub height chosen so the trailer wheel's bottom, tHub - tWr, is level with the
                // tractor wheel's bottom, hubY - wr.
                double tHub = hubY - wr + tWr;
                // Two undriven wheels sit near the trailer's rear, 1.2 and 3.5 radii in from its
                // end.
                tb.wheels.Add(new WheelDef(-tL / 2 + tWr * 1.2, tHub, tWr, wheelMass, false));
                tb.wheels.Add(new WheelDef(-tL / 2 + tWr * 3.5, tHub, tWr, wheelMass, false));
                // The hitch is 0.25 behind the body ahead and 0.25 in front of this trailer,
                // leaving a gap of 0.5 between them.
                tb.Hitch(-prevL / 2 - 0.25, tL / 2 + 0.25, 0, bottom);
                def.bodies.Add(tb);
                prevL = tL;
            }
            return def;
        }
    }
}
