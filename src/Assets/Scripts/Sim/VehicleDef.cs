/*
 * Serializable data that describes vehicles: a WheelDef per wheel, BodyDefs for the chassis and
 * trailers, and a VehicleDef that groups them with speed, power, grip and colour.
 * CustomVehicleSpec holds a player's raw design values, which VehicleCatalog.Build clamps and
 * converts into a VehicleDef.
 */
using System;
using System.Collections.Generic;

namespace Puentes.Sim
{
    [Serializable]
    public class WheelDef
    {
        public double x, y, radius = 0.35, mass = 25;
        public bool driven;
        public WheelDef() { }
        public WheelDef(double x, double y, double radius, double mass, bool driven)
        { this.x = x; this.y = y; this.radius = radius; this.mass = mass; this.driven = driven; }
    }

    [Serializable]
    public class BodyDef
    {
        public BodyStyle style;
        /// <summary>
        /// The constructor sets a body's centre x to the previous body's x plus hitchParent minus
        /// hitchSelf; both are unused on the front body.
        /// </summary>
        public double hitchParent;   // x local del enganche en el cuerpo anterior
        public double hitchSelf;     // x local del enganche en este cuerpo
        public double hitchY;        // y del enganche (donde transmite fuerza)
        /// <summary>
        /// Vehicle adds this to the front body's height, not to the previous body's.
        /// </summary>
        public double offsetY;       // desplazamiento vertical del cuerpo respecto al anterior
        public double mass = 1200, length = 4.4, height = 1.3, bottom = -0.35;
        public List<WheelDef> wheels = new List<WheelDef>();
    }

    [Serializable]
    public class VehicleDef
    {
        public string id = "";
        public string name = "Vehículo";
        public double speed = 9.0;       // m/s
        public double powerKW = 90;
        public double grip = 1.0;
        /// <summary>
        /// Set by VehicleCatalog.Build.
        /// </summary>
        public bool custom;              // creado con el constructor
        public float r = 0.8f, g = 0.15f, b = 0.1f;
        public List<BodyDef> bodies = new List<BodyDef>();

        /// <summary>
        /// Sums every body's mass and every wheel's mass, trailers included.
        /// </summary>
        public double TotalMass
        {
            get
            {
                double m = 0;
                foreach (var b in bodies)
                {
                    m += b.mass;
                    foreach (var w in b.wheels) m += w.mass;
                }
                return m;
            }
        }

        /// <summary>
        /// Counts every WheelDef on every body, trailers included, so a body with three wheel
        /// positions adds three.
        /// </summary>
        public int AxleCount
        {
            get
            {
                int n = 0;
                foreach (var b in bodies) n += b.wheels.Count;
                return n;
            }
        }
    }

    // Especificación de un vehículo diseñado por el jugador.
    [Serializable]
    public class CustomVehicleSpec
    {
        public string name = "Mi vehículo";
        /// <summary>
        /// Cast directly to BodyStyle by VehicleCatalog.Build.
        /// </summary>
        public int style = 7;            // BodyStyle
        public double massKg = 8000, length = 7, height = 2.2;
        public int axles = 3;
        public double wheelRadius = 0.5;
        /// <summary>
        /// Clamped to 0..5 when built; each trailer gets trailerMassKg.
        /// </summary>
        public int trailers = 0;              // enganches extra (remolques tractables)
        public double trailerMassKg = 10000;
        public double speedKmh = 30;
        public double powerKW = 250;
        public float r = 0.2f, g = 0.6f, b = 0.9f;
    }

}
