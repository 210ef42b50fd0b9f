// Stand-in for the Unity engine: objects, components, frame loop, time, input, physics and value types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Imitates a small part of the Unity engine in memory: every GameObject joins a global list, and
/// PlayerLoop.RunFrame calls Start, Update and OnGUI by reflection on the enabled MonoBehaviours of
/// active objects.
/// </summary>
public enum HideFlags { HideAndDontSave }
public enum KeyCode { Escape }
public enum QueryTriggerInteraction { Ignore }

public class Object
{
  private static int _nextId;
  private readonly int _id = ++_nextId;
  internal bool destroyed;
  public string name;
  public HideFlags hideFlags;
  public int GetInstanceID() => _id;
  public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
  public static bool operator !=(Object a, Object b) => !(a == b);
  internal virtual void DestroyNow() => destroyed = true;
  /// <summary>
  /// Destruction happens at once here, including the OnDestroy calls, whereas Unity delays it to
  /// the end of the frame.
  /// </summary>
  public static void Destroy(Object obj) => obj?.DestroyNow();
  public static T[] FindObjectsOfType<T>() => GameObject.All.SelectMany(o => o.components.OfType<T>()).ToArray();
  public static void DontDestroyOnLoad(GameObject target) => target.scene = default;

  public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
  {
    var copy = new GameObject(original.name + "(Clone)");
    original.components.Skip(1).ToList().ForEach(c => copy.Attach(c.Clone()));
    copy.transform.SetParent(parent, worldPositionStays);
    original.transform.children.ToList().ForEach(child => Instantiate(child.gameObject, copy.transform, false));
    return copy;
  }
}

public sealed class GameObject : Object
{
  internal static readonly List<GameObject> All = new();
  internal readonly List<Component> components = new();
  public readonly Transform transform;
  public Scene scene = SceneManager.GetActiveScene();
  public bool activeSelf { get; private set; } = true;
  public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

  public GameObject(string name, params Type[] types)
  {
    this.name = name;
    // Every object gets a RectTransform here, whereas Unity gives a plain Transform unless a
    // RectTransform is asked for.
    transform = (Transform)AddComponent(typeof(RectTransform));
    All.Add(this);
    types.Where(t => t != typeof(RectTransform)).ToList().ForEach(t => AddComponent(t));
  }

  public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));
  public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
  public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
  public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().Concat(transform.children
    .Where(c => includeInactive || c.gameObject.activeSelf).SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

  internal Component Attach(Component component)
  {
    component.gameObject = this;
    components.Add(component);
    (component as MonoBehaviour)?.Call("Awake");
    return component;
  }

  public void SetActive(bool value)
  {
    if (!value && activeInHierarchy)
      GetComponentsInChildren<MonoBehaviour>(false).Where(b => b.enabled).ToList().ForEach(b => b.Call("OnDisable"));
    activeSelf = value;
  }

  internal override void DestroyNow()
  {
    SetActive(false);
    transform.children.ToList().ForEach(child => child.gameObject.DestroyNow());
    components.ForEach(c => (c as MonoBehaviour)?.Call("OnDestroy"));
    components.ForEach(c => c.destroyed = true);
    transform.SetParent(null, false);
    All.Remove(this);
    destroyed = true;
  }
}

public class Component : Object
{
  public GameObject gameObject { get; internal set; }
  public Transform transform => gameObject.transform;
  public T GetComponent<T>() => gameObject.GetComponent<T>();
  /// <summary>
  /// This looks only at this object, unlike Unity, which also searches the parents.
  /// </summary>
  public T GetComponentInParent<T>() => GetComponent<T>();
  internal virtual Component Clone() => (Component)MemberwiseClone();
}

public class Behaviour : Component { public bool enabled = true; }

public class MonoBehaviour : Behaviour
{
  internal bool started;
  internal override Component Clone() { var copy = (MonoBehaviour)base.Clone(); copy.started = false; return copy; }

  internal void Call(string method)
  {
    try { GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null); }
    catch (TargetInvocationException exception) { Console.WriteLine(exception.InnerException); }
  }
}

public class Transform : Component
{
  internal readonly List<Transform> children = new();
  public Vector3 position, forward = Vector3.forward;
  public Transform parent { get; private set; }
  public int childCount => children.Count;
  public int GetSiblingIndex() => parent.children.IndexOf(this);
  public void SetSiblingIndex(int index) { parent.children.Remove(this); parent.children.Insert(index, this); }
  /// <summary>
  /// worldPositionStays is ignored and position is never adjusted here, unlike Unity.
  /// </summary>
  public void SetParent(Transform newParent, bool worldPositionStays) { parent?.children.Remove(this); parent = newParent; newParent?.children.Add(this); }
}

public class RectTransform : Transform { public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta; }

/// <summary>The host's frame: Start once, then Update, then OnGUI.</summary>
public static class PlayerLoop
{
  public static void RunFrame()
  {
    Time.frameCount++;
    // Each frame adds a fixed 0.02 seconds, and Time.time below ignores time scale, unlike Unity.
    Time.unscaledTime += 0.02f;
    List<MonoBehaviour> Live() => GameObject.All.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.enabled && !b.destroyed).ToList();
    Live().Where(b => !b.started).ToList().ForEach(b => { b.started = true; b.Call("Start"); });
    Live().ForEach(b => b.Call("Update"));
    GUI.BeginFrame();
    Live().ForEach(b => b.Call("OnGUI"));
    GUI.EndFrame();
    Input.Pressed.Clear();
  }
}

public static class Time
{
  public static int frameCount;
  public static float unscaledTime;
  public static float time => unscaledTime;
}

public static class Input
{
  public static readonly HashSet<string> Pressed = new(StringComparer.OrdinalIgnoreCase);
  public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key.ToString());
}

public static class Screen { public const int width = 1920, height = 1080; }

public static class Application { public static void OpenURL(string url) => Console.WriteLine("Open in a browser: " + url); }

public class Collider : Component { public float radius = 0.5f; }
public struct RaycastHit { public Collider collider; public float distance; }

public static class Physics
{
  public const int DefaultRaycastLayers = 0;

  /// <summary>
  /// layerMask and query are ignored here, and every collider is treated as a sphere of its radius.
  /// </summary>
  public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
    GameObject.All.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<Collider>()).Select(collider =>
    {
      Vector3 toCenter = collider.transform.position - origin;
      float along = Vector3.Dot(toCenter, direction.normalized), inside = collider.radius * collider.radius - toCenter.sqrMagnitude + along * along;
      return new RaycastHit { collider = collider, distance = inside < 0f || along < -collider.radius ? float.MaxValue : Math.Max(0f, along - (float)Math.Sqrt(inside)) };
    }).Where(hit => hit.distance <= maxDistance).ToArray();
}

public enum TextureFormat { RGBA32 }
public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Clamp }
public enum FontStyle { Bold }
public enum TextAnchor { MiddleCenter }
public enum RenderMode { ScreenSpaceOverlay }
public class RectOffset { public RectOffset(int left, int right, int top, int bottom) { } }
public class Sprite : Object { public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite(); }

public struct Vector2
{
  public float x, y;
  public Vector2(float x, float y) { this.x = x; this.y = y; }
  public static Vector2 zero => default;
}

public struct Vector3
{
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
  public static Vector3 zero => default;
  public static Vector3 up => new Vector3(0f, 1f, 0f);
  public static Vector3 forward => new Vector3(0f, 0f, 1f);
  public float sqrMagnitude => Dot(this, this);
  public Vector3 normalized => sqrMagnitude > 0f ? this * (1f / (float)Math.Sqrt(sqrMagnitude)) : zero;
  public void Normalize() => this = normalized;
  public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1f;
  public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
  public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
  public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 normal) => vector - normal * (Dot(vector, normal) / normal.sqrMagnitude);
  public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
}

public struct Rect
{
  public float width, height;
  public Rect(float x, float y, float width, float height) { this.width = width; this.height = height; }
}

public struct Color
{
  /// <summary>
  /// The components are discarded, so every Color equals default, and Color.white is not white as
  /// it is in Unity.
  /// </summary>
  public Color(float r, float g, float b, float a) { }
  public static Color white => default;
}

public struct Color32
{
  public Color32(byte r, byte g, byte b, byte a) { }
  public static implicit operator Color(Color32 c) => default;
}

public static class Mathf
{
  public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
  public static int Min(int a, int b) => Math.Min(a, b);
  public static int Max(int a, int b) => Math.Max(a, b);
  public static float Max(float a, float b) => Math.Max(a, b);
  public static float Abs(float value) => Math.Abs(value);
  public static float Round(float value) => (float)Math.Round(value);
  public static int RoundToInt(float value) => (int)Math.Round(value);
}

public class Texture2D : Object
{
  public readonly int width, height;
  public FilterMode filterMode;
  public TextureWrapMode wrapMode;
  public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
  public void SetPixels32(Color32[] colors) { }
  public void SetPixel(int x, int y, Color color) { }
  public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}
