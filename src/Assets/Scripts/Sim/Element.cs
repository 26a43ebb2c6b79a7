namespace Puentes.Sim
{
    /// <summary>Barra de la estructura: nodo a → nodo b, con su material y su sección.</summary>
    public class Element
    {
        public int a, b;
        public MaterialDef mat;
        public SectionProps sec;

        /// <summary>
        /// Starts at 1.0, while every other numeric field here starts at zero.
        /// </summary>
        public double thickness = 1.0;

        public double L0, beta0;

        public double offA, offB;

        /// <summary>Deformación plástica acumulada</summary>
        public double plastic;

        public double kappa;

        public double plasticRotA, plasticRotB;

        public double rotAccum;

        public double damage;

        public double mass;

        /// <summary>Axil</summary>
        public double N;

        /// <summary>Momentos de extremo</summary>
        public double M1, M2;

        public double Nf, Mf;

        public double contactMoment;

        public double localMoment;

        public double ratio;

        public double peakRatio;

        /// <summary>Abarquillamiento (pandeo) actual</summary>
        public double bow;

        /// <summary>Abarquillamiento máximo alcanzado</summary>
        public double bowMax;
        public double pcr;
        public bool buckled, yielded;
        public bool debris;
        public bool pendingBreak;
        public BreakCause cause;
    }
}
