// Stand-in for the engine (Unity): time, screen, input, immediate-mode GUI, canvases and the frame loop.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float time { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    /// <summary>What the host pressed or typed; it holds for the next frame only.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static string _pendingText = string.Empty;

        public static string inputString { get; private set; } = string.Empty;

        public static bool anyKeyDown => Down.Count > 0;

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static void Press(KeyCode key) => Pending.Add(key);

        public static void Type(string text) => _pendingText += text;

        internal static void Clear()
        {
            Pending.Clear();
            _pendingText = string.Empty;
            BeginFrame();
        }

        internal static void BeginFrame()
        {
            Down.Clear();
            Down.UnionWith(Pending);
            Pending.Clear();
            inputString = _pendingText;
            _pendingText = string.Empty;
        }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public TextAnchor alignment { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public bool wordWrap { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13, normal = { textColor = Color.white } };
    }

    /// <summary>One GUI call of the frame: a texture or a text drawn in a rect with the GUI colour of the moment.</summary>
    public sealed class GUICall
    {
        public Rect Rect;
        public Texture Texture;
        public string Text;
        public Color Color;

        public override string ToString() => Texture != null
            ? $"DrawTexture {Rect} {Texture.name} {Color}"
            : $"Label {Rect} \"{Text}\" {Color}";
    }

    public static class GUI
    {
        /// <summary>The calls of the current frame's OnGUI pass: the screen as the player would see it.</summary>
        public static readonly List<GUICall> Calls = new List<GUICall>();

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// The call is only recorded, with the current GUI colour. Nothing is drawn, and scaleMode,
        /// alphaBlend and, for Label, the style are ignored, unlike Unity's GUI.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
            => Calls.Add(new GUICall { Rect = position, Texture = image, Color = color });

        public static void Label(Rect position, string text, GUIStyle style)
            => Calls.Add(new GUICall { Rect = position, Text = text, Color = color });
    }

    public class Canvas : Behaviour
    {
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        public float scaleFactor { get; set; } = 1f;
    }

    /// <summary>The engine's part that the host drives: one call runs whole frames.</summary>
    public static class FrameLoop
    {
        /// <summary>
        /// Sets Time, runs Update on every enabled MonoBehaviour of active GameObjects, then LateUpdate,
        /// then for each enabled camera onPreCull and onPostRender, then OnGUI.
        /// </summary>
        public static void Run(int frames = 1, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < frames; i++)
            {
                Time.deltaTime = deltaTime;
                Time.time += deltaTime;
                Input.BeginFrame();
                // Only Update and LateUpdate are sent; FixedUpdate, Start and OnEnable, which
                // Unity also sends, are never called here.
                Send("Update");
                Send("LateUpdate");
                foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (!camera.enabled)
                    {
                        continue;
                    }

                    Camera.onPreCull?.Invoke(camera);
                    Camera.onPostRender?.Invoke(camera);
                }

                GUI.Calls.Clear();
                GUI.color = Color.white;
                Send("OnGUI");
            }
        }

        private static void Send(string message)
        {
            foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (!Object.IsNull(behaviour) && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.SendMessageByName(message);
                }
            }
        }

        /// <summary>Destroys every GameObject, as a scene unload does, and forgets the frame's input and GUI calls.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.All.Where(go => go.transform.parent == null).ToList())
            {
                Object.Destroy(go);
            }

            Input.Clear();
            GUI.Calls.Clear();
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Only holds its settings: unlike Unity's CanvasScaler, it never changes the canvas's
    /// scaleFactor, which stays as set.
    /// </summary>
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }
}
