// Sustituto del reproductor de Unity: hace la parte de Unity que los scripts no tienen. Arranca el juego
// (los métodos con RuntimeInitializeOnLoadMethod), hace correr los fotogramas a paso virtual fijo con
// Update, corrutinas, LateUpdate y OnGUI, entrega la entrada y guarda lo que dibujó el último repintado.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Player
{
    public class PlayerLoop
    {
        public const float Step = 1f / 60f;
        readonly List<Event> events = new List<Event>();
        readonly Dictionary<Coroutine, (object what, float until)> waiting = new Dictionary<Coroutine, (object, float)>();
        Vector2 mouse;

        public bool Quit { get; private set; }
        public int ExitCode => Engine.QuitCode ?? 0;

        /// <summary>Un motor recién arrancado; los datos del juego van a <paramref name="dataPath"/> si se da.</summary>
        public PlayerLoop(string dataPath = null)
        {
            Engine.Reset();
            if (dataPath != null) Application.persistentDataPath = dataPath;
            // The screen is fixed at 1600 by 900 pixels, whereas in Unity Screen.width and height
            // follow the real window.
            UnityEngine.Screen.width = 1600;
            UnityEngine.Screen.height = 900;
        }

        /// <summary>Como Unity tras cargar la escena: llama a cada método estático marcado del ensamblado.</summary>
        public void Boot(Assembly game)
        {
            foreach (Type t in game.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                    {
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Engine.Report(e.InnerException); }
                    }
        }

        public void Frame()
        {
            if (Quit) return;
            // Time moves by exactly one Step per frame however long the frame really took, whereas
            // Unity measures the real elapsed time.
            Time.unscaledDeltaTime = Time.smoothDeltaTime = Step;
            Time.unscaledTime += Step;
            foreach (MonoBehaviour b in Engine.Behaviours()) Engine.Call(b, "Update");
            RunCoroutines(false);
            foreach (MonoBehaviour b in Engine.Behaviours()) Engine.Call(b, "LateUpdate");
            // Each queued input event and then one Repaint go through OnGUI once each; Unity also
            // sends a Layout event before each of them, which never happens here.
            var pending = new List<Event>(events) { new Event { type = EventType.Repaint, mousePosition = mouse } };
            events.Clear();
            foreach (Event e in pending)
            {
                Engine.BeginGUI(e);
                foreach (MonoBehaviour b in Engine.Behaviours()) Engine.Call(b, "OnGUI");
                Engine.EndGUI();
            }
            RunCoroutines(true);
            if (Engine.QuitCode != null)
            {
                foreach (MonoBehaviour b in Engine.Behaviours()) Engine.Call(b, "OnApplicationQuit");
                Quit = true;
            }
        }

        public void Run(float seconds)
        {
            float end = Time.unscaledTime + seconds - Step / 2;
            while (!Quit && Time.unscaledTime < end) Frame();
        }

        void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in Engine.Coroutines.ToList())
            {
                // A coroutine ends only when its GameObject has left Engine.Objects; Unity also
                // stops coroutines when the GameObject is deactivated.
                if (!Engine.Objects.Contains(c.owner.gameObject)) { End(c); continue; }
                waiting.TryGetValue(c, out var w);
                bool ready = endOfFrame ? w.what is WaitForEndOfFrame
                    : !(w.what is WaitForEndOfFrame) && (!(w.what is WaitForSecondsRealtime) || Time.unscaledTime >= w.until);
                if (ready) Advance(c);
            }
        }

        /// <summary>Avanza hasta el siguiente yield; un IEnumerator devuelto corre entero antes que quien lo llamó.</summary>
        void Advance(Coroutine c)
        {
            while (true)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.Report(e); End(c); return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { End(c); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator sub) { c.stack.Push(sub); continue; }
                // Any yielded object other than an IEnumerator, WaitForEndOfFrame or
                // WaitForSecondsRealtime counts as a one-frame wait, unlike Unity, where
                // instructions such as WaitForSeconds keep the coroutine waiting.
                waiting[c] = (y, y is WaitForSecondsRealtime r ? Time.unscaledTime + r.seconds : 0);
                return;
            }
        }

        void End(Coroutine c) { Engine.Coroutines.Remove(c); waiting.Remove(c); }

        // ------------------------------------------------------------------ entrada (píxeles, y hacia abajo)

        public void Send(EventType type, Vector2 at, int button = 0, KeyCode key = KeyCode.None, char character = '\0',
                         bool ctrl = false, bool shift = false, float scroll = 0)
        {
            mouse = at;
            events.Add(new Event { type = type, mousePosition = at, button = button, keyCode = key, character = character,
                                   control = ctrl, shift = shift, delta = new Vector2(0, scroll) });
        }

        public void Click(float x, float y, int button = 0)
        {
            Send(EventType.MouseDown, new Vector2(x, y), button);
            Send(EventType.MouseUp, new Vector2(x, y), button);
        }

        /// <summary>Pulsa el primer botón de la pantalla cuyo texto contiene <paramref name="text"/> (si no hay, lo primero que lo contenga).</summary>
        public bool Click(string text)
        {
            var found = Engine.Screen.Where(s => s.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(s => s.kind == "Button" ? 0 : 1).ToList();
            if (found.Count == 0) return false;
            Vector2 c = found[0].rect.center;
            Click(c.x, c.y);
            return true;
        }

        public void Drag(float x1, float y1, float x2, float y2, int button = 0)
        {
            Send(EventType.MouseDown, new Vector2(x1, y1), button);
            Send(EventType.MouseDrag, new Vector2(x2, y2), button);
            Send(EventType.MouseUp, new Vector2(x2, y2), button);
        }

        public void Move(float x, float y) => mouse = new Vector2(x, y);

        public void Scroll(float x, float y, float dy) => Send(EventType.ScrollWheel, new Vector2(x, y), scroll: dy);

        public void Key(KeyCode key, bool ctrl = false, bool shift = false)
        {
            Send(EventType.KeyDown, mouse, key: key, ctrl: ctrl, shift: shift);
            Send(EventType.KeyUp, mouse, key: key, ctrl: ctrl, shift: shift);
        }

        public void Type(string text)
        {
            foreach (char ch in text) Send(EventType.KeyDown, mouse, character: ch);
        }

        public string ScreenText() => string.Join("\n", Engine.Screen.Select(s => s.ToString()));

        /// <summary>Una orden de entrada: click, rclick, drag, rdrag, move, scroll, key, keydown, keyup, type, screen
        /// o quit. Devuelve los segundos que espera la orden siguiente (wait); una orden mal escrita se avisa y no se hace.</summary>
        public float Command(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return 0;
            string rest = line.Trim().Substring(w[0].Length).Trim();
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            KeyCode K() => Enum.Parse<KeyCode>(w[1], true);
            bool numbers = w.Skip(1).All(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
            try
            {
                switch (w[0])
                {
                    case "click":
                        if (numbers && w.Length == 3) Click(F(1), F(2));
                        else if (!Click(rest)) Console.Error.WriteLine("No hay nada en pantalla con el texto: " + rest);
                        break;
                    case "rclick": Click(F(1), F(2), 1); break;
                    case "drag": Drag(F(1), F(2), F(3), F(4)); break;
                    case "rdrag": Drag(F(1), F(2), F(3), F(4), 1); break;
                    case "move": Move(F(1), F(2)); break;
                    case "scroll": Scroll(F(1), F(2), F(3)); break;
                    case "key": Key(K(), w.Contains("ctrl"), w.Contains("shift")); break;
                    case "keydown": Send(EventType.KeyDown, mouse, key: K()); break;
                    case "keyup": Send(EventType.KeyUp, mouse, key: K()); break;
                    case "type": Type(rest); break;
                    case "wait": return F(1);
                    case "screen": Console.WriteLine($"--- pantalla (t = {Time.unscaledTime:0.0} s) ---\n{ScreenText()}\n---"); break;
                    case "quit": Application.Quit(0); break;
                    default: Console.Error.WriteLine("Orden desconocida: " + line); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("Orden no entendida: " + line);
            }
            return 0;
        }
    }
}
