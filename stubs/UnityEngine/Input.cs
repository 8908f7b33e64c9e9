// Stand-in for the Unity engine that renders nothing: input state, set by the host (setters are stand-in only).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Space = 32, LeftShift = 304 }
    public enum CursorLockMode { Locked = 1 }

    /// <summary>
    /// Plain state. Axes keep the last value set. A key, button or mouse button set down reads
    /// as "down this frame" (GetKeyDown...) during the next frame only, and as held until set up.
    /// </summary>
    public static class Input
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly HashSet<object> held = new HashSet<object>(), pressed = new HashSet<object>();

        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>As Unity's default input settings: the Jump button is the space key.</summary>
        public static bool GetButtonDown(string buttonName) => buttonName == "Jump" && pressed.Contains(KeyCode.Space);
        public static bool GetMouseButtonDown(int button) => pressed.Contains(button);

        public static void SetAxis(string axisName, float value) => axes[axisName] = value;
        public static void SetKey(KeyCode key, bool down) => Set(key, down);
        public static void SetMouseButton(int button, bool down) => Set(button, down);
        static void Set(object input, bool down)
        {
            if (!down) held.Remove(input);
            else if (held.Add(input)) pressed.Add(input);
        }
        internal static void EndFrame() => pressed.Clear();
        internal static void Reset() { axes.Clear(); held.Clear(); pressed.Clear(); }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
