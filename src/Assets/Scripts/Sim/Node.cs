namespace Puentes.Sim
{
    /// <summary>Unión de la estructura.</summary>
    public class Node
    {
        public Vec2d p;
        public Vec2d v;
        public Vec2d f;
        public Vec2d basePos;
        public double theta, omega;
        public double torque;

        /// <summary>Anclado al suelo.</summary>
        public bool anchored;

        /// <summary>Unión rígida.</summary>
        public bool rigid;

        public double mass, inertia, volume;
        public double mEff, jEff, sumK, sumKr;

        /// <summary>Reacción en el nodo.</summary>
        public Vec2d reaction;

        /// <summary>Fuerza externa aplicada al nodo.</summary>
        public Vec2d externalForce;
    }
}
