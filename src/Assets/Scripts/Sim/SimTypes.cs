namespace Puentes.Sim
{
    /// <summary>Causa de un fallo.</summary>
    public enum BreakCause { Traccion, Compresion, Flexion, Pandeo, Aplastamiento }

    /// <summary>Información de un fallo concreto que la escena consume para el sonido procedural.</summary>
    public struct BreakEvent
    {
        /// <summary>
        /// time is Structure.Time when Break runs, after the step has already advanced it.
        /// </summary>
        public Vec2d pos;          // posición aproximada de la rotura (en coordenadas de la estructura, no de pantalla)
        public MaterialDef mat;    // material que ha fallado
        public BreakCause cause;
        public double time;        // instante de la rotura
    }

    /// <summary>
    /// area sets mass and axial stiffness, inertia sets bending and Euler buckling, and
    /// plasticModulus sets the plastic moment. depth gives both the elastic modulus I/(depth/2) and
    /// the wind area.
    /// </summary>
    public struct SectionProps
    {
        public double area;
        public double inertia;
        public double plasticModulus;
        public double depth;
    }

    /// <summary>Forma de la sección transversal.</summary>
    public enum SectionShape { Maciza, Tubo, Cuadrada, PerfilI, Plancha }

    public enum VehicleState { Waiting, Driving, Arrived, Failed }
    /// <summary>Resultado global de la prueba vista desde el mundo: seguimos simulando mientras haya
    /// vehículos sin llegar y nadie haya perdido todavía. Luego decide el controlador.</summary>
    public enum WorldResult { Running, Success, Failure }

    /// <summary>Estilo de silueta de la carrocería — define su geometría base en la vista.</summary>
    public enum BodyStyle { Sedan, Compacto, Deportivo, Suv, Pickup, Furgoneta, Autobus, Camion, Volquete, Cisterna, Cabeza, Remolque, Contenedor, Bomberos, Ambulancia, Monstruo, Tanque, Tractor, Moto, Formula, Grua, Minero, Bici }
}
