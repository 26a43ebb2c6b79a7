// Sustituto del API de Unity (UnityEngine): IMGUI. Los controles responden al ratón y al teclado como los usa
// el juego y, en cada repintado, cada etiqueta, botón, cuadro de texto y barra deslizante queda anotado como
// una línea de la pantalla (tipo, rectángulo en píxeles y texto sin etiquetas de formato).
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Used = 12 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5,
        A = 97, B, C, D, F = 102, G, H, M = 109, P = 112, R = 114, S, T, W = 119, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Home = 278, F1 = 282,
    }

    public class Event
    {
        public static Event current;
        EventType kind;
        /// <summary>El tipo original, que se conserva después de Use().</summary>
        public EventType rawType { get; private set; }
        public EventType type { get => kind; set { kind = value; if (value != EventType.Used) rawType = value; } }
        public Vector2 mousePosition, delta;
        public int button;
        public KeyCode keyCode;
        public char character;
        public bool control, command, shift;
        public void Use() => kind = EventType.Used;
    }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public RectOffset border, padding;
        public bool wordWrap, richText;
        public FontStyle fontStyle;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; alignment = o.alignment; border = o.border; padding = o.padding;
            wordWrap = o.wordWrap; richText = o.richText; fontStyle = o.fontStyle; clipping = o.clipping;
            normal = Copy(o.normal); hover = Copy(o.hover); active = Copy(o.active); focused = Copy(o.focused);
        }

        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle(), label = new GUIStyle(), box = new GUIStyle(), textField = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    /// <summary>Un control dibujado en el último repintado.</summary>
    public struct ScreenItem
    {
        public string kind, text;
        public Rect rect;
        public override string ToString() => $"{kind,-9} {rect.x,5:0},{rect.y,4:0} {rect.width:0}x{rect.height:0}  {text}";
    }

    public static class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();

        static readonly Stack<(Vector2 offset, Rect? clip)> views = new Stack<(Vector2, Rect?)>();
        static Vector2 offset;
        static Rect? clip;
        static int lastId, lastPressable, pressed;   // lastPressable: botones y barras; pressed: donde empezó la pulsación
        static string nextName;
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static readonly Regex Tags = new Regex("</?(b|i|size|color)(=[^>]*)?>");

        internal static void BeginPass()
        {
            enabled = true; color = Color.white; matrix = Matrix4x4.identity;
            views.Clear(); offset = Vector2.zero; clip = null; lastId = lastPressable = 0; nextName = null;
            if (Event.current.type == EventType.MouseDown) pressed = 0;
        }

        static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + offset.x, r.y + offset.y, 0));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + offset.x, r.yMax + offset.y, 0));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        static bool Hit(Rect s)
        {
            Vector2 m = Event.current.mousePosition;
            return s.Contains(m) && (clip == null || clip.Value.Contains(m));
        }

        static void Record(string kind, Rect s, string text)
        {
            if (Event.current.type != EventType.Repaint || Engine.drawing == null || (clip != null && !clip.Value.Overlaps(s))) return;
            text = Regex.Replace(Tags.Replace(text ?? "", ""), @"\s*\n\s*", " | ");
            Engine.drawing.Add(new ScreenItem { kind = kind, rect = s, text = text });
        }

        public static void Label(Rect r, string text, GUIStyle style)
        {
            // The style is ignored here, so font size, alignment and colour do not affect what is
            // recorded, whereas Unity lays out and draws the text with it.
            if (!string.IsNullOrEmpty(text)) Record("Label", ToScreen(r), text);
        }

        /// <summary>
        /// Draws and records nothing in this stub, unlike Unity, where GUI.Box paints a box with
        /// the style's background and the content.
        /// </summary>
        public static void Box(Rect r, GUIContent content, GUIStyle style) { }

        /// <summary>Se pulsa al soltar el botón izquierdo encima, si la pulsación empezó en él.</summary>
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            int id = ++lastPressable;
            Rect s = ToScreen(r);
            if (text.Length > 0) Record(enabled ? "Button" : "Button(-)", s, text);
            Event e = Event.current;
            if (!enabled || !Hit(s)) return false;
            if (e.type == EventType.MouseDown) { pressed = id; e.Use(); }
            else if (e.type == EventType.MouseUp && e.button == 0 && pressed == id) { e.Use(); return true; }
            return false;
        }

        /// <summary>Se mueve al pulsar encima y con el arrastre que empezó en ella.</summary>
        public static float HorizontalSlider(Rect r, float value, float left, float right)
        {
            int id = ++lastPressable;
            Rect s = ToScreen(r);
            Record("Slider", s, value.ToString("0.###", CultureInfo.InvariantCulture));
            Event e = Event.current;
            if (enabled && e.button == 0 && (e.type == EventType.MouseDown && Hit(s) || e.type == EventType.MouseDrag && pressed == id))
            {
                value = left + (right - left) * Mathf.Clamp01((e.mousePosition.x - s.x) / s.width);
                pressed = id;
                e.Use();
            }
            return value;
        }

        public static void SetNextControlName(string name) => nextName = name;

        public static string GetNameOfFocusedControl() => names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";

        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text, int.MaxValue, style);

        /// <summary>Toma el foco al pulsar encima; con el foco recibe los caracteres tecleados y el retroceso.</summary>
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            int id = ++lastId;
            if (nextName != null) { names[id] = nextName; nextName = null; }
            Rect s = ToScreen(r);
            Record("TextField", s, text);
            Event e = Event.current;
            if (!enabled) return text;
            if (e.type == EventType.MouseDown && Hit(s)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Only Backspace and characters from space upward edit the text here; Unity's text
                // field also keeps a cursor moved by the arrow keys, supports selection and
                // deletes forward with Delete.
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ') { if (text.Length < maxLength) text += e.character; e.Use(); }
            }
            return text;
        }

        /// <summary>
        /// All three DrawTexture overloads have empty bodies here, so no texture is drawn or
        /// recorded, whereas Unity draws the texture in the rectangle.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend, float imageAspect, Color tint, float borderWidth, float borderRadius) { }

        /// <summary>Desplaza y recorta lo de dentro; la rueda encima desplaza la vista.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view)
        {
            Rect s = ToScreen(position);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && Hit(s))
            {
                scroll.y = Mathf.Clamp(scroll.y + e.delta.y * 20f, 0f, Mathf.Max(0f, view.height - position.height));
                e.Use();
            }
            // No scrollbars are drawn or recorded in this stub, whereas Unity shows them when the
            // view is larger than the position rectangle.
            views.Push((offset, clip));
            offset = new Vector2(position.x + offset.x - scroll.x, position.y + offset.y - scroll.y);
            if (clip != null)
            {
                Rect c = clip.Value;
                float x0 = Mathf.Max(c.x, s.x), y0 = Mathf.Max(c.y, s.y);
                s = new Rect(x0, y0, Mathf.Max(0, Mathf.Min(c.xMax, s.xMax) - x0), Mathf.Max(0, Mathf.Min(c.yMax, s.yMax) - y0));
            }
            clip = s;
            return scroll;
        }

        public static void EndScrollView() => (offset, clip) = views.Pop();
    }
}
