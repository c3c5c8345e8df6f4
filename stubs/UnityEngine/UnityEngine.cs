// A plain stand-in for the Unity engine, which is the host of FastDecals and is not served here.
// It holds only the UnityEngine members that FastDecals, its example and its tests call; nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
  public struct Vector2
  {
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
      this.x = x;
      this.y = y;
    }

    public static Vector2 zero { get { return new Vector2(0, 0); } }

    public static implicit operator Vector3(Vector2 vector)
    {
      return new Vector3(vector.x, vector.y, 0);
    }
  }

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

    public static Vector3 operator +(Vector3 a, Vector3 b)
    {
      return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }
  }

  public struct Quaternion
  {
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
      this.x = x;
      this.y = y;
      this.z = z;
      this.w = w;
    }

    public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

    // Rotates the point: v + w * t + (x, y, z) cross t, with t = 2 * ((x, y, z) cross v)
    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
      float tx = 2 * (rotation.y * point.z - rotation.z * point.y);
      float ty = 2 * (rotation.z * point.x - rotation.x * point.z);
      float tz = 2 * (rotation.x * point.y - rotation.y * point.x);
      return new Vector3(point.x + rotation.w * tx + rotation.y * tz - rotation.z * ty, point.y + rotation.w * ty + rotation.z * tx - rotation.x * tz, point.z + rotation.w * tz + rotation.x * ty - rotation.y * tx);
    }
  }

  public struct Color32
  {
    public byte r;
    public byte g;
    public byte b;
    public byte a;

    public Color32(byte r, byte g, byte b, byte a)
    {
      this.r = r;
      this.g = g;
      this.b = b;
      this.a = a;
    }
  }

  public struct Bounds
  {
    public Vector3 center;
    public Vector3 size;

    public Bounds(Vector3 center, Vector3 size)
    {
      this.center = center;
      this.size = size;
    }
  }

  public struct Rect
  {
    public float xMin;
    public float yMin;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height)
    {
      xMin = x;
      yMin = y;
      this.width = width;
      this.height = height;
    }
  }

  // Only a translation matrix: the stand-in's transforms have no rotation or scale
  public struct Matrix4x4
  {
    private Vector3 mTranslation;

    public static Matrix4x4 identity { get { return Translate(new Vector3(0, 0, 0)); } }

    public static Matrix4x4 Translate(Vector3 vector)
    {
      return new Matrix4x4 { mTranslation = vector };
    }

    public Vector3 GetPosition()
    {
      return mTranslation;
    }
  }

  public class Transform
  {
    public Vector3 position;

    public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.Translate(position); } }
  }

  public class MonoBehaviour
  {
  }

  public class GameObject
  {
    public Transform transform = new Transform();

    public T AddComponent<T>() where T : MonoBehaviour, new()
    {
      // Returns a component that is not attached to the GameObject, unlike Unity, which attaches
      // it and does not allow a MonoBehaviour to be made with new.
      return new T();
    }
  }

  public class AddComponentMenu : Attribute
  {
    public AddComponentMenu(string menuName)
    {
    }
  }

  public class SerializeField : Attribute
  {
  }

  public class HideInInspector : Attribute
  {
  }

  public class Material
  {
  }

  // As in the engine, the arrays are copied on set and on get
  public class Mesh
  {
    private Vector3[] mVertices = new Vector3[0];
    private Vector3[] mNormals = new Vector3[0];
    private Vector2[] mUv = new Vector2[0];
    private Color32[] mColors32 = new Color32[0];
    private int[] mTriangles = new int[0];

    public string name;
    public Bounds bounds;

    public Vector3[] vertices { get { return Copy(mVertices); } set { mVertices = Copy(value); } }
    public Vector3[] normals { get { return Copy(mNormals); } set { mNormals = Copy(value); } }
    public Vector2[] uv { get { return Copy(mUv); } set { mUv = Copy(value); } }
    public Color32[] colors32 { get { return Copy(mColors32); } set { mColors32 = Copy(value); } }
    public int[] triangles { get { return Copy(mTriangles); } set { mTriangles = Copy(value); } }

    public void Clear()
    {
      mVertices = new Vector3[0];
      mNormals = new Vector3[0];
      mUv = new Vector2[0];
      mColors32 = new Color32[0];
      mTriangles = new int[0];
    }

    private static T[] Copy<T>(T[] array)
    {
      return (T[])array.Clone();
    }
  }

  public static class Graphics
  {
    // Each DrawMesh call, in order; nothing is drawn
    public static readonly List<(Mesh mesh, Matrix4x4 matrix)> drawMeshCalls = new List<(Mesh mesh, Matrix4x4 matrix)>();

    public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
    {
      drawMeshCalls.Add((mesh, matrix));
    }
  }

  public static class Debug
  {
    /// <summary>
    /// This is always true in this stub, unlike Unity, where it is false in a release player build.
    /// </summary>
    public static bool isDebugBuild { get { return true; } }

    public static void Log(object message)
    {
      // Writes to standard output, which the tests capture, unlike Unity, which sends the message
      // to its console and log.
      Console.WriteLine(message);
    }
  }

  // Keeps the size of the texture only, no pixels
  public class Texture2D
  {
    public int width { get; private set; }
    public int height { get; private set; }

    public Texture2D(int width, int height)
    {
      Resize(width, height);
    }

    public bool Resize(int width, int height)
    {
      this.width = width;
      this.height = height;
      return true;
    }

    // Lays the textures out in rows, left to right, padding pixels apart; null when they don't all fit
    public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize)
    {
      // The atlas keeps its own size here, unlike Unity, which resizes the atlas to fit the
      // textures up to maximumAtlasSize and scales textures down rather than failing.
      int maxWidth = Math.Min(width, maximumAtlasSize);
      int maxHeight = Math.Min(height, maximumAtlasSize);
      Rect[] rects = new Rect[textures.Length];
      int x = 0;
      int y = 0;
      int rowHeight = 0;
      for (int index = 0; index < textures.Length; index++)
      {
        Texture2D texture = textures[index];
        if (x > 0 && x + texture.width > maxWidth)
        {
          x = 0;
          y += rowHeight + padding;
          rowHeight = 0;
        }

        if (x + texture.width > maxWidth || y + texture.height > maxHeight)
        {
          return null;
        }

        rects[index] = new Rect((float)x / width, (float)y / height, (float)texture.width / width, (float)texture.height / height);
        x += texture.width + padding;
        rowHeight = Math.Max(rowHeight, texture.height);
      }

      return rects;
    }
  }
}
