// Stand-in for Unity's IMGUI (a transcript of each frame's labels and numbered controls), uGUI, TMP and Input System.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
  public class GUIStyleState { public Texture2D background; public Color textColor; }
  public class GUISkin { public GUIStyle window, box; }
  public sealed class GUILayoutOption { }
  public static class GUIUtility { public static string systemCopyBuffer; }

  public class GUIStyle
  {
    public GUIStyleState normal = new(), onNormal = new();
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public RectOffset border, padding, margin;
    /// <summary>
    /// Copies nothing from other, unlike Unity, whose copy constructor takes over the other style's
    /// settings.
    /// </summary>
    public GUIStyle(GUIStyle other) { }
  }

  public static class GUI
  {
    public static readonly Dictionary<int, string> Pending = new();
    private static readonly List<string> Lines = new();
    private static int _controls;
    public delegate void WindowFunction(int id);
    public static GUISkin skin = new();
    public static bool enabled = true;
    public static int depth;
    public static Color color, contentColor, backgroundColor;

    public static string Transcript { get; private set; }

    internal static void BeginFrame() { Lines.Clear(); _controls = 0; }
    internal static void EndFrame() { Transcript = string.Join(Environment.NewLine, Lines); Pending.Clear(); }
    internal static void Text(string text) => Lines.Add("  " + text);

    /// <summary>
    /// A control reports a click or a new value only when Pending holds an entry for its number,
    /// not from mouse or keyboard as in Unity; a disabled control never does.
    /// </summary>
    internal static bool Control(string text, out string value)
    {
      Lines.Add($"  [{++_controls}] {text}{(enabled ? string.Empty : " (disabled)")}");
      value = null;
      return enabled && Pending.TryGetValue(_controls, out value);
    }

    public static Rect Window(int id, Rect rect, WindowFunction draw, string title, GUIStyle style) { Lines.Add("== " + title + " =="); draw(id); return rect; }
    public static bool Button(Rect rect, string text) => Control("<" + text + ">", out _);
    public static void Label(Rect rect, string text) => Text(text);
    public static void DragWindow(Rect rect) { }
  }

  public static class GUILayout
  {
    /// <summary>
    /// Returns null, where Unity returns a width option.
    /// </summary>
    public static GUILayoutOption Width(float width) => null;
    public static void Label(string text, params object[] options) => GUI.Text(text);
    public static bool Button(string text, params object[] options) => GUI.Control("<" + text + ">", out _);
    public static bool Toggle(bool value, string text) => GUI.Control($"[{(value ? "x" : " ")}] {text}", out _) != value;
    public static string TextField(string text, int maxLength, params object[] options) => GUI.Control($"text \"{text}\"", out string value) ? value : text;
    public static float HorizontalSlider(float value, float left, float right) =>
      GUI.Control($"slider {value:0.##} ({left:0}-{right:0})", out string set) ? Mathf.Clamp(float.Parse(set, CultureInfo.InvariantCulture), left, right) : value;
    public static void Space(float pixels) { }
    public static void BeginHorizontal() { }
    public static void EndHorizontal() { }
    public static void BeginVertical(GUIStyle style) { }
    public static void EndVertical() { }
    /// <summary>
    /// The position comes back unchanged, so nothing ever scrolls here.
    /// </summary>
    public static Vector2 BeginScrollView(Vector2 position) => position;
    public static void EndScrollView() { }
  }
}

namespace UnityEngine.UI
{
  public class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
  public class GraphicRaycaster : Behaviour { }
  public class CanvasRenderer : Component { }
  public class Image : Behaviour { public Sprite sprite; public bool preserveAspect, raycastTarget; }
  public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor; public float fadeDuration; }

  public class CanvasScaler : Behaviour
  {
    public enum ScaleMode { ScaleWithScreenSize }
    public enum ScreenMatchMode { MatchWidthOrHeight }
    public ScaleMode uiScaleMode;
    public Vector2 referenceResolution;
    public ScreenMatchMode screenMatchMode;
    public float matchWidthOrHeight;
  }

  public struct Navigation
  {
    public enum Mode { None, Explicit }
    public Mode mode;
    public Selectable selectOnUp, selectOnDown;
  }

  public class Selectable : Behaviour
  {
    public Navigation navigation;
    public bool interactable = true;
    public ColorBlock colors;
    public Image targetGraphic;
  }

  public class Button : Selectable
  {
    public class ButtonClickedEvent
    {
      private readonly List<Action> _listeners = new();
      public void AddListener(Action listener) => _listeners.Add(listener);
      public void RemoveListener(Action listener) => _listeners.Remove(listener);
      public void RemoveAllListeners() => _listeners.Clear();
      public void Invoke() => Array.ForEach(_listeners.ToArray(), listener => listener());
    }

    public ButtonClickedEvent onClick { get; private set; } = new();
    internal override Component Clone() { var copy = (Button)base.Clone(); copy.onClick = new ButtonClickedEvent(); return copy; }
  }
}

namespace TMPro
{
  public class TMP_Text : UnityEngine.Behaviour { public string text; }
}

namespace UnityEngine.InputSystem
{
  public enum Key { G, F8, Escape }

  public sealed class Keyboard
  {
    public static Keyboard current = new();
    public KeyControl this[Key key] => new KeyControl { wasPressedThisFrame = Input.Pressed.Contains(key.ToString()) };
  }

  public sealed class KeyControl { public bool wasPressedThisFrame; }
}
