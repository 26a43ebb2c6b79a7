// Sustituto del API de Unity: lo que el reproductor (stubs/Player) necesita del motor y que Unity guarda
// por dentro: los objetos vivos, las corrutinas anotadas, la salida pedida y la última pantalla dibujada.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static readonly List<GameObject> Objects = new List<GameObject>();
        public static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        public static int? QuitCode;
        public static List<ScreenItem> Screen = new List<ScreenItem>();
        internal static List<ScreenItem> drawing;

        /// <summary>Deja el motor como recién arrancado.</summary>
        public static void Reset()
        {
            Objects.Clear(); Coroutines.Clear(); Shader.Globals.Clear();
            QuitCode = null; Screen = new List<ScreenItem>(); drawing = null;
            GUIUtility.keyboardControl = 0; Event.current = null;
            Time.unscaledTime = 0; Time.unscaledDeltaTime = 0;
            Application.ClearLogHandlers();
        }

        internal static void Remove(GameObject go)
        {
            Objects.Remove(go);
            foreach (Transform c in go.transform.Children.ToList()) Remove(c.gameObject);
        }

        /// <summary>Los MonoBehaviour activos, en el orden en que se crearon.</summary>
        public static List<MonoBehaviour> Behaviours()
            => Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.enabled).ToList();

        /// <summary>Llama a un mensaje de Unity (Awake, Update, OnGUI…) si el componente lo tiene.</summary>
        public static void Call(MonoBehaviour b, string message)
        {
            // Only methods without parameters are found, so a message that Unity calls with an
            // argument, such as OnCollisionEnter(Collision), never runs here.
            MethodInfo m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        /// <summary>Como Unity: la excepción se imprime y llega a logMessageReceived como LogType.Exception.</summary>
        public static void Report(Exception e)
        {
            Console.Error.WriteLine(e);
            Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
        }

        public static void BeginGUI(Event e)
        {
            Event.current = e;
            GUI.BeginPass();
            if (e.type == EventType.Repaint) drawing = new List<ScreenItem>();
        }

        public static void EndGUI()
        {
            if (drawing != null) Screen = drawing;
            drawing = null;
        }
    }
}
