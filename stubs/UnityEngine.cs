// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement) that the mod runs in:
// only the members the mod calls, plus what the example host needs to drive them. It renders nothing:
// GUI keeps a list of what one OnGUI call drew, and the host can press a button by its caption.
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Sqrt(float value) { return (float)System.Math.Sqrt(value); }
        public static float Abs(float value) { return System.Math.Abs(value); }
        public static int FloorToInt(float value) { return (int)System.Math.Floor(value); }
        public static int RoundToInt(float value) { return (int)System.Math.Round(value); }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0,
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        /// <summary>
        /// Unity's clocks are read-only and advance by themselves. These stay at zero until the
        /// host sets them.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
        public static float fixedTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Input
    {
        // Host side: the keys that went down in the current frame.
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return KeysDown.Contains(key); }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and report the real window. Here they
        /// start at 1920 by 1080 and can be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(System.Type type)
        {
            // Unity also returns assets and objects loaded outside any scene. This stub returns
            // every Object constructed so far, and since nothing removes entries from Live,
            // objects the host has abandoned are still returned.
            return new Il2CppReferenceArray<Object>(Object.Live.FindAll(type.IsInstanceOfType).ToArray());
        }
    }

    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;

        public Object() { Live.Add(this); }

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() { return _instanceId; }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        /// <summary>
        /// Every GameObject reports a valid scene here, whereas Unity gives the scene the object
        /// actually belongs to.
        /// </summary>
        public Scene scene => new Scene(true);
        public bool activeInHierarchy { get; set; } = true;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components) if (component is T found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public sealed class Font : Object
    {
    }

    public enum FontStyle { Normal, Bold }

    public enum TextClipping { Overflow, Clip }

    public enum TextAnchor { UpperLeft, UpperRight, MiddleCenter }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; set; }
        public GUIStyleState focused { get; set; }
        public GUIStyleState hover { get; set; }
        public GUIStyleState active { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextClipping clipping { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin
    {
        public Font font { get; set; }
    }

    public static class GUI
    {
        // Host side: one line for each box, label and button drawn since the host last cleared it,
        // and the caption of the button that is clicked the next time it is drawn.
        public static readonly List<string> Drawn = new List<string>();
        public static string PendingClick;

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Box(Rect position, string text) { Draw("box", text, null); }

        public static void Label(Rect position, string text, GUIStyle style) { Draw("label", text, style); }

        public static bool Button(Rect position, string text)
        {
            Draw("button", text, null);
            if (PendingClick != text) return false;
            PendingClick = null;
            return true;
        }

        private static void Draw(string kind, string text, GUIStyle style)
        {
            Font font = style?.font ?? skin?.font;
            Drawn.Add(kind + " \"" + text.Replace("\n", "\\n") + "\" " + color + (font != null ? " font=" + font.name : string.Empty));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly bool _loaded;

        public Scene(bool loaded) { _loaded = loaded; }

        public bool IsValid() { return _loaded; }
    }
}
