using System;
using System.Collections.Generic;
using Puentes.Sim;
using UnityEngine;

namespace Puentes.Game
{
    // Biblioteca de materiales editable (materiales.json, persistente).
    [Serializable] public class MaterialFile { public List<MaterialDef> materials = new List<MaterialDef>(); }

    // Vehículos propios del usuario (vehiculos.json, persistente).
    [Serializable] public class VehicleFile { public List<CustomVehicleSpec> vehicles = new List<CustomVehicleSpec>(); }

    // Progreso por nivel: mejor resultado (estrellas) y coste.
    [Serializable]
    public class LevelScore
    {
        /// <summary>
        /// One entry per level id.
        /// </summary>
        public string id;
        public int stars;
        public double cost;
    }

    [Serializable] public class ProgressFile { public List<LevelScore> scores = new List<LevelScore>(); }

    // Persistencia robusta: escritura atómica (escritura en .tmp + reemplazo)
    // y copia .dañado si un archivo no se puede leer.
    public static class Storage
    {
        /// <summary>
        /// Stays null until Init runs, and every path is built from it.
        /// </summary>
        public static string Root { get; private set; }

        /// <summary>Fija la carpeta de datos y crea la carpeta de diseños.</summary>
        public static void Init(string overrideRoot = null)
        {
            Root = overrideRoot ?? Application.persistentDataPath;
            try
            {
                // Save does not create folders, so designs under puentes/ depend on this. If it
                // fails, it is only logged, and later design saves return false.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Root, "puentes"));
            }
            catch (Exception e) { Debug.LogWarning(e.Message); }
        }

        static string PathOf(string rel) => System.IO.Path.Combine(Root, rel);

        /// <summary>Carga el archivo texto como un tipo y hace una copia .dañado si no se puede leer.</summary>
        static T Load<T>(string rel) where T : class
        {
            try
            {
                string path = PathOf(rel);
                // A missing file and an unreadable one both return null. Callers fall back to
                // empty data.
                if (!System.IO.File.Exists(path)) return null;
                return JsonUtility.FromJson<T>(System.IO.File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"No se pudo leer {rel}: {e.Message}");
                // Overwrites the previous .dañado copy. The bad file stays in place until the next
                // save replaces it.
                try { System.IO.File.Copy(PathOf(rel), PathOf(rel) + ".dañado", true); }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>Guarda sin destruir el archivo previo si la escritura falla.</summary>
        static bool Save(string rel, object data)
        {
            try
            {
                string final = PathOf(rel);
                string tmp = final + ".tmp";
                // The old file is touched only after the new text is fully written.
                System.IO.File.WriteAllText(tmp, JsonUtility.ToJson(data, true));
                // File.Replace needs an existing destination, so a first save uses a move instead.
                if (System.IO.File.Exists(final))
                    System.IO.File.Replace(tmp, final, null);
                else System.IO.File.Move(tmp, final);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"No se pudo guardar {rel}: {e.Message}");
                // The previous file is left as it was. A leftover .tmp is overwritten on the next
                // save.
                return false;
            }
        }

        // --- Materiales editables del juego ---
        public static List<MaterialDef> LoadMaterials()
        {
            var f = Load<MaterialFile>("materiales.json");
            // Every material is sanitized on load.
            var list = (f != null && f.materials != null) ? f.materials : new List<MaterialDef>();
            foreach (var m in list)
                m.Sanitize();
            return list;
        }

        public static bool SaveMaterials(List<MaterialDef> l) => Save("materiales.json", new MaterialFile { materials = l });

        // --- Vehículos propios del usuario ---
        public static List<CustomVehicleSpec> LoadVehicles()
        {
            var f = Load<VehicleFile>("vehiculos.json");
            return f != null && f.vehicles != null ? f.vehicles : new List<CustomVehicleSpec>();
        }

        public static bool SaveVehicles(List<CustomVehicleSpec> l) => Save("vehiculos.json", new VehicleFile { vehicles = l });

        // --- Progreso del jugador por reto ---
        public static ProgressFile LoadProgress() => Load<ProgressFile>("progreso.json") ?? new ProgressFile();
        public static bool SaveProgress(ProgressFile p) => Save("progreso.json", p);

        // --- Diseños por reto (puentes/<reto>_<ranura>.json) ---
        static string DesignPath(string level, int slot) => $"puentes/{level}_{slot}.json";

        /// <summary>
        /// Checks existence only. LoadDesign can still return null for an unreadable file.
        /// </summary>
        public static bool HasDesign(string level, int slot) => System.IO.File.Exists(PathOf(DesignPath(level, slot)));

        public static BridgeDesign LoadDesign(string level, int slot)
        {
            var d = Load<BridgeDesign>(DesignPath(level, slot));
            // Null when missing or unreadable; otherwise sanitized.
            d?.Sanitize();
            return d;
        }

        public static bool SaveDesign(string level, int slot, BridgeDesign d) => Save(DesignPath(level, slot), d);
    }
}
