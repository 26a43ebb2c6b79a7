using System;

namespace Puentes.Sim
{
    /// <summary>A material the player can define: elasticity, resistance, section, price and colour of the deck
    /// or the structure.</summary>
    [Serializable]
    public class MaterialDef
    {
        public string id = "";
        public string name = "Material";
        public string category = "Mis materiales";
        /// <summary>Kg/m3.</summary>
        public double density = 7850;
        /// <summary>Elasticity modulus in GPa.</summary>
        public double youngGPa = 200;
        /// <summary>Yield stress in tension in MPa.</summary>
        public double tensileMPa = 355;
        /// <summary>Yield stress in compression in MPa.</summary>
        public double compressMPa = 355;
        /// <summary>Ultimate strain before fracture. Near zero the material is brittle: it does not stretch, it breaks.</summary>
        public double ductility = 0.12;
        /// <summary>Fraction of post-yield stiffness with respect to the elastic one.</summary>
        public double hardening = 0.02;
        /// <summary>Internal damping (fraction of the critical one).</summary>
        public double damping = 0.02;
        /// <summary>Maximum length of a bar of this material.</summary>
        public double maxLength = 4.0;
        /// <summary>Coefficient of friction when the material is drivable (vehicle grip).</summary>
        public double friction = 0.9;
        public SectionShape shape = SectionShape.Tubo;
        /// <summary>Nominal section size (cm).</summary>
        public double sizeCm = 15;
        /// <summary>Deck width as seen from above (cm).</summary>
        public double widthCm = 120;
        /// <summary>Wall thickness/height factor for tube and I-beam.</summary>
        public double wall = 0.1;
        /// <summary>Instead of costing a fixed price per kilo, derive it from the resistance and the stiffness.</summary>
        public bool autoPrice;
        /// <summary>Price of the material in euros per kilo.</summary>
        public double costPerKg = 5;
        /// <summary>Render colours (PBR).</summary>
        public float r = .6f, g = .62f, b = .65f, metallic = .5f;
        /// <summary>If it can carry vehicles as deck.</summary>
        public bool drivable;
        /// <summary>Cable that only works if it is taut: when compressed the stiffness is lost.</summary>
        public bool tensionOnly;
        /// <summary>Initial strain applied when built.</summary>
        public double pretension;

        /// <summary>
        /// A shallow copy is enough, because every field is a value or a string.
        /// </summary>
        public MaterialDef Clone() { return (MaterialDef)MemberwiseClone(); }

        // ----- Derived magnitudes -----
        public double E { get { return youngGPa * 1e9; } }
        public double SigmaT { get { return tensileMPa * 1e6; } }
        public double SigmaC { get { return compressMPa * 1e6; } }
        /// <summary>
        /// Below 0.5% ultimate strain the material counts as brittle.
        /// </summary>
        public bool Brittle { get { return ductility < 0.005; } }

        public SectionProps Section(double thickness)
        {
            // Section size in metres times the bar's thickness factor, never below 2 mm. For
            // example, 15 cm at thickness 1 gives f = 0.15.
            double f = Math.Max(0.002, sizeCm / 100.0) * thickness;
            var s = new SectionProps { depth = f };
            // Capping the wall at 0.5 keeps the tube's inner diameter and the I-beam's web height
            // from going negative. At 0.5 the tube is solid.
            double w = MathD.Clamp(wall, 0.02, 0.5);
            switch (shape)
            {
                case SectionShape.Maciza:
                    s.area = Math.PI * f * f / 4.0;
                    s.inertia = Math.PI * Math.Pow(f, 4) / 64.0;
                    s.plasticModulus = f * f * f / 6.0;
                    break;
                case SectionShape.Tubo:
                    {
                        // For example, with f = 0.15 and w = 0.1, inner = 0.12 and the area is
                        // π(0.0225 - 0.0144)/4 ≈ 0.00636 m².
                        double inner = f * (1 - 2 * w);
                        s.area = Math.PI * (f * f - inner * inner) / 4.0;
                        s.inertia = Math.PI * (Math.Pow(f, 4) - Math.Pow(inner, 4)) / 64.0;
                        s.plasticModulus = (f * f * f - inner * inner * inner) / 6.0;
                        break;
                    }
                case SectionShape.Cuadrada:
                    s.area = f * f;
                    s.inertia = Math.Pow(f, 4) / 12.0;
                    s.plasticModulus = f * f * f / 4.0;
                    break;
                case SectionShape.PerfilI:
                    {
                        // The flange is 0.6f wide and w·f thick. The web is 0.7 times as thick as
                        // the flange and fills the height between the flanges.
                        double flange = 0.6 * f, tf = w * f, tw = w * f * 0.7, hw = f - 2 * tf;
                        s.area = 2 * flange * tf + hw * tw;
                        s.inertia = (flange * f * f * f - (flange - tw) * hw * hw * hw) / 12.0;
                        s.plasticModulus = flange * tf * (f - tf) + tw * hw * hw / 4.0;
                        break;
                    }
                default: // rectangular plate of depth f and width = widthCm/100
                    {
                        // Any other shape is a plate as wide as widthCm, never narrower than 1 cm.
                        double dp = Math.Max(0.01, widthCm / 100.0);
                        s.area = dp * f;
                        s.inertia = dp * f * f * f / 12.0;
                        s.plasticModulus = dp * f * f / 4.0;
                        break;
                    }
            }
            return s;
        }

        /// <summary>Mass per meter of length.</summary>
        public double MassPerMeter(double thickness) { return density * Section(thickness).area; }

        public double EffectiveCostPerKg { get { return autoPrice ? AutoCostPerKg() : costPerKg; } }
        public double CostPerMeter(double thickness) { return MassPerMeter(thickness) * EffectiveCostPerKg; }

        /// <summary>Price per kilo derived from the characteristics (resistance, stiffness, ductility and density).</summary>
        public double AutoCostPerKg()
        {
            // Strength and stiffness are scaled to a density of 7850, so lighter materials pay
            // more per kilo for the same values. Tension-only materials count only tension, at
            // weight 0.7. The density floor of 1 avoids dividing by zero.
            double strength = (Math.Max(0, tensileMPa) + (tensionOnly ? 0 : Math.Max(0, compressMPa))) * (tensionOnly ? 0.7 : 0.5) * 7850 / Math.Max(1, density);
            double stiffness = youngGPa * 7850 / Math.Max(1, density);
            // With the defaults: strength 355 and stiffness 200 give 0.6 + 4.26 + 0.8 + 0.05 ≈
            // 5.71. The ductility premium then raises it to about 6.12 per kilo.
            double price = 0.6 + 0.012 * strength + 0.004 * stiffness + 0.0000004 * strength * strength;
            // Ductility is capped at 1, so the premium is at most 60%.
            price *= 1.0 + 0.6 * MathD.Clamp(ductility, 0, 1);
            return Math.Max(0.3, price);
        }

        public void Sanitize()
        {
            density = Fix(density, 20, 30000, 7850);
            youngGPa = Fix(youngGPa, 0.001, 5000, 200);
            tensileMPa = Fix(tensileMPa, 0.05, 200000, 355);
            compressMPa = Fix(compressMPa, 0.05, 200000, 355);
            ductility = Fix(ductility, 0, 5, 0.1);
            hardening = Fix(hardening, 0, 0.5, 0.02);
            damping = Fix(damping, 0, 0.3, 0.02);
            maxLength = Fix(maxLength, 0.5, 60, 4);
            // Pretension is a strain, limited to 2%.
            pretension = Fix(pretension, 0, 0.02, 0);
            friction = Fix(friction, 0.02, 2, 0.9);
            sizeCm = Fix(sizeCm, 0.5, 200, 15);
            widthCm = Fix(widthCm, 5, 600, 120);
            wall = Fix(wall, 0.02, 0.5, 0.1);
            costPerKg = Fix(costPerKg, 0, 100000, 5);
            if (string.IsNullOrEmpty(name)) name = "Material";
            // An empty id is replaced with 10 hex digits taken from a new GUID.
            if (string.IsNullOrEmpty(id)) id = "m" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        static double Fix(double v, double lo, double hi, double def)
        {
            // NaN and infinities go back to the default. Other values are clamped into range.
            if (double.IsNaN(v) || double.IsInfinity(v)) return def;
            return MathD.Clamp(v, lo, hi);
        }
    }
}
