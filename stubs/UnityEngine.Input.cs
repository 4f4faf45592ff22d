/*
 * Stand-in for Unity's input, time, cursor modes, textures, sprites and camera, and for the
 * engine's frame loop. The host sets Input for each frame; EngineLoop.Frame then lays out the
 * canvases, hands the pointer to the event system, calls Update and then LateUpdate on every live,
 * active and enabled behaviour, and advances Time. Input and Time have setters only for the host.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Input
    {
        private static HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static int _button = -1;

        public static Vector3 mousePosition { get; set; }

        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => _down.Contains(key);

        /// <summary>True in the frame the key went down: the host presses keys for one frame at a time.</summary>
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        public static bool GetMouseButtonDown(int button) => _button == button;

        /// <summary>The host's part: the keys that go down and the mouse button that goes down (-1: none) this frame.</summary>
        public static void SetFrame(IEnumerable<KeyCode> down, int buttonDown)
        {
            _down = new HashSet<KeyCode>(down);
            _button = buttonDown;
        }

        internal static void EndFrame()
        {
            _down = new HashSet<KeyCode>();
            _button = -1;
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }

        public static float unscaledTime { get; internal set; }
    }

    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;

        /// <summary>One frame of the engine, run with the input the host has set.</summary>
        public static void Frame()
        {
            Canvas.ForceUpdateCanvases();
            EventSystems.EventSystem.current?.Process();
            Send("Update");
            Send("LateUpdate");
            Canvas.ForceUpdateCanvases();
            Input.EndFrame();
            Time.frameCount++;
            Time.unscaledTime += FrameSeconds;
        }

        private static void Send(string message)
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go._components.ToArray())
                    if (c is Behaviour b && b.enabled && c._awake && !c._destroyed) c.Send(message);
            }
        }
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }

        public int height { get; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public class Camera : Behaviour
    {
    }
}
