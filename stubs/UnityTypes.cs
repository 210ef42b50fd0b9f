// Stand-in for Unity's value types, textures and sprites: plain data, no rendering.
using System;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum FontStyle { Normal, Bold }
public enum TextAnchor { MiddleCenter = 4 }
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
  public float magnitude => (float)Math.Sqrt(sqrMagnitude);
  public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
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
  public float x, y, width, height;
  public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct Color
{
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
