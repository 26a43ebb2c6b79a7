// Sustituto del API de Unity (UnityEngine): objetos de escena, componentes y recursos. No hay renderizador
// ni audio: mallas, materiales, texturas y sonidos solo guardan lo que se les da.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Object has no overloaded == here, so a destroyed object still compares unequal to null,
    /// unlike Unity, where it reads as null.
    /// </summary>
    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>Destruye un GameObject con todos sus hijos; el resto de objetos solo se marca.</summary>
        public static void Destroy(Object o)
        {
            // Only a GameObject is handled, and it is detached from its parent at once; Unity
            // defers destruction until after the current Update loop and also destroys components
            // and assets passed to it.
            if (o is GameObject go)
            {
                go.transform.SetParent(null, false);
                Engine.Remove(go);
            }
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();

        public static T[] FindObjectsByType<T>() where T : Object
            => Engine.Objects.SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        public Transform transform { get; }
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        /// <summary>Como en Unity, el Awake de un MonoBehaviour se ejecuta dentro de AddComponent.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            c.gameObject = this;
            components.Add(c);
            // Only Awake runs; Unity would then call OnEnable, and it skips Awake while the
            // GameObject is inactive.
            if (c is MonoBehaviour b) Engine.Call(b, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public void SetActive(bool value) => active = value;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>La corrutina queda anotada; el reproductor la hace avanzar en cada fotograma.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // None of the routine runs yet: Unity runs it up to its first yield inside
            // StartCoroutine, while here the first step waits for the player's next coroutine
            // pass.
            var c = new Coroutine(this, routine);
            Engine.Coroutines.Add(c);
            return c;
        }
    }

    public sealed class Coroutine
    {
        public readonly MonoBehaviour owner;
        public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        public Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal IEnumerable<Transform> Children => children;

        /// <summary>Conserva los valores locales (el juego siempre pide worldPositionStays = false).</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            return parent == null ? q : parent.TransformPoint(q);
        }

        Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * ((parent == null ? p : parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    /// <summary>Cámara que proyecta de verdad (origen de pantalla abajo a la izquierda); no dibuja nada.</summary>
    public class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public bool allowMSAA;

        float Aspect => (float)Screen.width / Screen.height;
        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Ray ScreenPointToRay(Vector3 p)
        {
            float u = p.x / Screen.width * 2f - 1f, v = p.y / Screen.height * 2f - 1f;
            Quaternion rot = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + rot * new Vector3(u * orthographicSize * Aspect, v * orthographicSize, 0), rot * Vector3.forward);
            // The ray starts at the camera position, whereas Unity's starts on the near clip
            // plane.
            return new Ray(transform.position, rot * new Vector3(u * TanHalf * Aspect, v * TanHalf, 1f));
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float sx = orthographic ? orthographicSize * Aspect : l.z * TanHalf * Aspect;
            float sy = orthographic ? orthographicSize : l.z * TanHalf;
            return new Vector3((l.x / sx + 1f) / 2f * Screen.width, (l.y / sy + 1f) / 2f * Screen.height, l.z);
        }
    }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f, pitch = 1f;
        public void Play() { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class Mesh : Object
    {
        public IndexFormat indexFormat;
        public List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
        public List<Color> colors = new List<Color>();
        public List<int> triangles = new List<int>();
        public void SetVertices(List<Vector3> v) => vertices = new List<Vector3>(v);
        public void SetNormals(List<Vector3> n) => normals = new List<Vector3>(n);
        public void SetColors(List<Color> c) => colors = new List<Color>(c);
        public void SetTriangles(List<int> t, int submesh) => triangles = new List<int>(t);
        public void RecalculateBounds() { }
    }

    public class Shader : Object
    {
        public static readonly Dictionary<string, object> Globals = new Dictionary<string, object>();
        public static void SetGlobalVector(string name, Vector4 v) => Globals[name] = v;
        public static void SetGlobalColor(string name, Color c) => Globals[name] = c;
        public static void SetGlobalFloat(string name, float f) => Globals[name] = f;
    }

    public class Material : Object
    {
        public readonly Shader shader;
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Como en Unity, sin sombreador no hay material.</summary>
        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }
        public void SetColor(string name, Color c) => values[name] = c;
        public void SetFloat(string name, float f) => values[name] = f;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Texture2D() : this(4, 4) { }
        /// <summary>
        /// Its pixels are never filled, so they hold the default Color with every component 0
        /// rather than Unity's white.
        /// </summary>
        public static Texture2D whiteTexture => white ?? (white = new Texture2D());
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply() { }
    }

    public static class Resources
    {
        /// <summary>Busca "path.*" en la carpeta Resources junto a los ensamblados; null si no existe.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            if (file == null) return null;
            // The file's contents are never read: a match yields a new empty instance carrying
            // only the name, where Unity would load the asset's data.
            var o = Activator.CreateInstance<T>();
            o.name = Path.GetFileName(path);
            return o;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}
