/*
 * Renders many small textured quads (decals) through a single preallocated mesh drawn with
 * Graphics.DrawMesh, so that each decal costs an array write rather than a draw call. Initialize
 * must run first: it sizes the vertex, UV, color, normal and triangle arrays to four vertices and
 * six indices per decal and sets every quad to a hidden state. DrawDecal writes the next free
 * quad. LateUpdate then uploads the arrays and draws. Most modes refill from quad zero each frame
 * and hide leftovers. Aging and FIFO keep decals across frames in a ring that overwrites the
 * oldest slot.
 */
using System.Reflection;
using UnityEngine;

namespace renrilix.FastDecals
{
  public class FastDecals
  {
    /// <summary>
    /// Single mesh reused for all decals; it is created once in Initialize and handed to the
    /// caller's delegate.
    /// </summary>
    private Mesh mesh;

    private Transform mParent;

    private Vector3[] mVertices;
    private Vector2[] mTextureCoordinates;
    private int[] mTriangles;
    private Color32[] mColors32;
    private Vector3[] mNormals;

    /// <summary>
    /// Chooses how unused quads are hidden and whether decals persist across frames; see HideQuad
    /// and LateUpdate.
    /// </summary>
    private RenderingMode mType;

    private SpaceMode mSpaceMode;

    /// <summary>
    /// Slot the next DrawDecal writes; per-frame modes reset it to 0 in LateUpdate, Aging and FIFO
    /// wrap it to 0 when it reaches mMaxDecalCount.
    /// </summary>
    private int mNextDecalIndex;
    /// <summary>
    /// Slot written by the latest DrawDecal; Aging treats it as the newest decal when computing
    /// fades.
    /// </summary>
    private int mPreviousDecalIndex;
    /// <summary>
    /// Number of quads shown last frame, so LateUpdate can hide the ones not redrawn this frame.
    /// </summary>
    private int mPreviousLastDecalIndex;

    /// <summary>
    /// Set when persistent-mode data changed, so LateUpdate uploads arrays only when needed.
    /// </summary>
    private bool mPersistentUpdate;

    private bool mGenerateNormals;

    private int mMaxDecalCount;

    private bool mSuppressDebugMessages;

    private bool mInitialized;

    private bool mShouldDraw;

    /// <summary>
    /// True once the Aging/FIFO ring has wrapped, meaning every slot holds a decal and all must be
    /// faded.
    /// </summary>
    private bool mFirstPersistentIterationDone;

    public delegate void MeshInstanceCreatedDelegate(Mesh mesh);

    public enum RenderingMode
    {
      Alpha,
      Degenerate,
      BlockCopy,
      ArrayCopy,
      Aging,
      FIFO,
    }

    public enum SpaceMode
    {
      WorldSpace,
      LocalSpace,
    }

    private static Vector3[] visibleQuadVertices = { new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(-0.5f, -0.5f, 0) };
    /// <summary>
    /// Vertices 0 and 2 coincide here, so both triangles of the quad have zero area and nothing is
    /// rasterized.
    /// </summary>
    private static Vector3[] degeneratedQuadVertices = { new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(-0.5f, -0.5f, 0) };
    private static Vector3 mQuadNormal = new Vector3(0, 0, 1);
    private static Color32 whiteColor32 = new Color32(255, 255, 255, 255);
    /// <summary>
    /// Zero alpha hides a quad when the material blends by vertex alpha.
    /// </summary>
    private static Color32 hiddenWhiteColor32 = new Color32(255, 255, 255, 0);

    /// <summary>
    /// Returns false without changes on a second call. rendererSize becomes the mesh bounds, which
    /// also decide culling, because vertices move every frame.
    /// </summary>
    public bool Initialize(RenderingMode type, Transform parent, MeshInstanceCreatedDelegate meshInstanceCreatedDelegate, int horizontalTiles, int verticalTiles, int maxDecalCount, bool generateNormals, bool suppressDebugMessages, Bounds rendererSize)
    {
      if (mInitialized)
      {
        return false;
      }
      else
      {
        mType = type;
        mParent = parent;

        mSpaceMode = SpaceMode.WorldSpace;

        mGenerateNormals = generateNormals;

        mMaxDecalCount = maxDecalCount;

        mSuppressDebugMessages = suppressDebugMessages;

        // Set up mesh
       
        mesh = new Mesh();
        mesh.name = "FastDecalsMesh";

        if (meshInstanceCreatedDelegate != null)
        {
          // Called before the arrays are filled, so the receiver gets the mesh with no geometry
          // yet.
          meshInstanceCreatedDelegate(mesh);
        }

        mVertices = new Vector3[4 * mMaxDecalCount];
        mColors32 = new Color32[mVertices.Length];
        mTextureCoordinates = new Vector2[mVertices.Length];

        mTriangles = new int[6 * mMaxDecalCount];

        if (mGenerateNormals)
        {
          mNormals = new Vector3[mVertices.Length];
        }

        int vertexIndex = 0;
        int triangleIndex = 0;
        // Each quad owns vertices 4*i..4*i+3 and indices 6*i..6*i+5; ShowQuad and HideQuad rely on
        // this fixed layout.
        for (int index = 0; index < mMaxDecalCount; index++)
        {
          //Create quad 

          int vertex1Index;
          int vertex2Index;
          int vertex3Index;
          int vertex4Index;

          vertex1Index = vertexIndex;
          mVertices[vertexIndex] = mType != RenderingMode.Degenerate ? visibleQuadVertices[0] : degeneratedQuadVertices[0];
          mTextureCoordinates[vertexIndex] = Vector2.zero;
          mColors32[vertexIndex] = hiddenWhiteColor32;
          vertexIndex++;

          vertex2Index = vertexIndex;
          mVertices[vertexIndex] = mType != RenderingMode.Degenerate ? visibleQuadVertices[1] : degeneratedQuadVertices[1];
          mColors32[vertexIndex] = hiddenWhiteColor32;
          mTextureCoordinates[vertexIndex] = Vector2.zero;
          vertexIndex++;

          vertex3Index = vertexIndex;
          mVertices[vertexIndex] = mType != RenderingMode.Degenerate ? visibleQuadVertices[2] : degeneratedQuadVertices[2];
          mColors32[vertexIndex] = hiddenWhiteColor32;
          mTextureCoordinates[vertexIndex] = Vector2.zero;
          vertexIndex++;

          vertex4Index = vertexIndex;
          mVertices[vertexIndex] = mType != RenderingMode.Degenerate ? visibleQuadVertices[3] : degeneratedQuadVertices[3];
          mColors32[vertexIndex] = hiddenWhiteColor32;
          mTextureCoordinates[vertexIndex] = Vector2.zero;
          vertexIndex++;

          if (mGenerateNormals)
          {
            mNormals[vertex1Index] = mQuadNormal;
            mNormals[vertex2Index] = mQuadNormal;
            mNormals[vertex3Index] = mQuadNormal;
            mNormals[vertex4Index] = mQuadNormal;
          }

          // Two triangles (0,1,2) and (2,3,0) share the diagonal from vertex 0 to vertex 2.
          mTriangles[triangleIndex++] = vertex1Index;
          mTriangles[triangleIndex++] = vertex2Index;
          mTriangles[triangleIndex++] = vertex3Index;

          mTriangles[triangleIndex++] = vertex3Index;
          mTriangles[triangleIndex++] = vertex4Index;
          mTriangles[triangleIndex++] = vertex1Index;
        }

        mesh.vertices = mVertices;
        mesh.colors32 = mColors32;
        mesh.uv = mTextureCoordinates;
        mesh.triangles = mTriangles;

        if (mGenerateNormals)
        {
          mesh.normals = mNormals;
        }

        mesh.bounds = rendererSize;

        mFirstPersistentIterationDone = false;

        mNextDecalIndex = 0;
        mPreviousDecalIndex = 0;
        mPreviousLastDecalIndex = 0;

        mInitialized = true;

        return mInitialized;
      }
    }

    /// <summary>
    /// Overwrites slot quadIndex with a rectangle of the given size centred on position. The unit
    /// quad corners are scaled, rotated (the Vector2 becomes a Vector3 with z 0) and offset, and
    /// UVs span offset to offset+tiling. Example: size (2,1), identity rotation, position (0,0,0)
    /// places vertex 0 at (1,-0.5,0).
    /// </summary>
    private void ShowQuad(Vector3 position, Vector2 size, Vector2 textureOffset, Vector2 textureTiling, Quaternion rotation, Color32 color, int quadIndex)
    {
      int vertexIndex = quadIndex * 4;

      if (mGenerateNormals)
      {
        Vector3 normal = rotation * mQuadNormal;
        mNormals[vertexIndex] = normal;
        mNormals[vertexIndex + 1] = normal;
        mNormals[vertexIndex + 2] = normal;
        mNormals[vertexIndex + 3] = normal;
      }

      mVertices[vertexIndex] = position + rotation * new Vector2(visibleQuadVertices[0].x * size.x, visibleQuadVertices[0].y * size.y);
      mTextureCoordinates[vertexIndex] = textureOffset;
      mColors32[vertexIndex++] = color;

      mVertices[vertexIndex] = position + rotation * new Vector2(visibleQuadVertices[1].x * size.x, visibleQuadVertices[1].y * size.y);
      mTextureCoordinates[vertexIndex] = new Vector2(textureOffset.x, textureOffset.y + textureTiling.y);
      mColors32[vertexIndex++] = color;

      mVertices[vertexIndex] = position + rotation * new Vector2(visibleQuadVertices[2].x * size.x, visibleQuadVertices[2].y * size.y);
      mTextureCoordinates[vertexIndex] = new Vector2(textureOffset.x + textureTiling.x, textureOffset.y + textureTiling.y);
      mColors32[vertexIndex++] = color;

      mVertices[vertexIndex] = position + rotation * new Vector2(visibleQuadVertices[3].x * size.x, visibleQuadVertices[3].y * size.y);
      mTextureCoordinates[vertexIndex] = new Vector2(textureOffset.x + textureTiling.x, textureOffset.y);
      mColors32[vertexIndex] = color;

      // Tells LateUpdate that this frame has something to draw.
      mShouldDraw = true;
    }

    /// <summary>
    /// Out-of-range indices are ignored. For other modes it writes nothing.
    /// </summary>
    private void HideQuad(int quadIndex)
    {
      int vertexIndex = quadIndex * 4;

      if (quadIndex >= 0 && quadIndex < mMaxDecalCount)
      {
        if (mType == RenderingMode.Alpha)
        {
          mColors32[vertexIndex++].a = 0;
          mColors32[vertexIndex++].a = 0;
          mColors32[vertexIndex++].a = 0;
          mColors32[vertexIndex++].a = 0;
        }
        else if (mType == RenderingMode.Degenerate)
        {
          // Moving vertex 0 onto vertex 2 collapses both triangles, since each contains those two
          // vertices.
          mVertices[vertexIndex] = mVertices[vertexIndex + 2];
        }
      }
    }

    public void DrawDecal(Vector3 pos, Vector2 size, Vector2 textureOffset, Vector2 textureTiling, Quaternion rotation)
    {
      DrawDecal(pos, size, textureOffset, textureTiling, rotation, whiteColor32);
    }

    public void DrawDecal(Vector3 pos, Vector2 size, Vector2 textureOffset, Vector2 textureTiling, Quaternion rotation, Color32 color)
    {
      if (mInitialized)
      {
        // In per-frame modes this caps the decals drawn per frame; in Aging and FIFO the index
        // wraps below, so this is always true there.
        if (mNextDecalIndex < mMaxDecalCount)
        {
          mPreviousDecalIndex = mNextDecalIndex;
          ShowQuad(pos, size, textureOffset, textureTiling, rotation, color, mNextDecalIndex++);

          if (mType == RenderingMode.Aging || mType == RenderingMode.FIFO)
          {
            mPersistentUpdate = true;

            if (mNextDecalIndex >= mMaxDecalCount)
            {
              // Wrapping makes the next decal overwrite the oldest slot.
              mNextDecalIndex = 0;
              mFirstPersistentIterationDone = true;
            }
          }
        }
        else if (Debug.isDebugBuild && !mSuppressDebugMessages)
        {
          Debug.Log(GetProductName() + " notice: DrawDecal call count exceeds maxDecalCount");
        }
      }
      else if (Debug.isDebugBuild && !mSuppressDebugMessages)
      {
        Debug.Log(GetProductName() + " error: not initialized");
      }
    }

    public void SetSpaceMode(SpaceMode spaceMode)
    {
      mSpaceMode = spaceMode;
    }

    /// <summary>
    /// Must run after all DrawDecal calls of the frame. Per-frame modes then start refilling from
    /// slot 0.
    /// </summary>
    public void LateUpdate(Material material, Bounds rendererSize)
    {
      if (mInitialized)
      {
        if (mType == RenderingMode.Aging || mType == RenderingMode.FIFO)
        {
          if (mPersistentUpdate)
          {
            if (mType == RenderingMode.Aging)
            {
              // Before the first wrap only slots below mNextDecalIndex hold decals.
              int qCount = mFirstPersistentIterationDone ? mMaxDecalCount : mNextDecalIndex;
              for (int q = 0; q < qCount; q++)
              {
                float alpha;
                // Alpha falls with age, counted backwards from the newest slot around the ring.
                // Example with 10 slots and newest 3: q=1 gets 1-2/10=0.8 (byte 204), q=5 gets
                // 1-(10-5+3)/10=0.2, so the slot after the newest, the oldest, is faintest.
                if (q > mPreviousDecalIndex)
                {
                  alpha = 1 - (float)(mMaxDecalCount - q + mPreviousDecalIndex) / mMaxDecalCount;
                }
                else if (q < mPreviousDecalIndex)
                {
                  alpha = 1 - (float)(mPreviousDecalIndex - q) / mMaxDecalCount;
                }
                else
                {
                  alpha = 1;
                }

                byte byteAlpha = (byte)(alpha * 255);
                int vertexIndex = q * 4;
                mColors32[vertexIndex++].a = byteAlpha;
                mColors32[vertexIndex++].a = byteAlpha;
                mColors32[vertexIndex++].a = byteAlpha;
                mColors32[vertexIndex].a = byteAlpha;
              }
            }

            mesh.vertices = mVertices;
            mesh.colors32 = mColors32;
            if (mGenerateNormals)
            {
              mesh.normals = mNormals;
            }
            mesh.uv = mTextureCoordinates;
            mPersistentUpdate = false;
          }
        }
        else
        {
          // Quads used last frame but not this frame are still visible in the arrays and must be
          // hidden.
          if (mNextDecalIndex < mPreviousLastDecalIndex)
          {
            //PERFORMANCE: Not good for game performance, but it is necessary because quads in view are not a continous set of array values
            for (int hideIndex = mNextDecalIndex; hideIndex < mPreviousLastDecalIndex; hideIndex++)
            {
              HideQuad(hideIndex);
            }
          }

          if (mType == RenderingMode.ArrayCopy || mType == RenderingMode.BlockCopy)
          {
            // Only the first mNextDecalIndex quads are submitted, so unused quads need no hiding
            // here.
            int triangleIndexCount = mNextDecalIndex * 6;

            int[] copy = new int[triangleIndexCount];
            if (mType == RenderingMode.BlockCopy)
            {
              // Buffer.BlockCopy counts bytes, hence four bytes per int index.
              System.Buffer.BlockCopy(mTriangles, 0, copy, 0, 4 * triangleIndexCount);
            }
            else if (mType == RenderingMode.ArrayCopy)
            {
              System.Array.Copy(mTriangles, copy, triangleIndexCount);
            }

            // Clearing first lets the shorter index array be assigned.
            mesh.Clear();
            mesh.vertices = mVertices;
            mesh.colors32 = mColors32;
            mesh.uv = mTextureCoordinates;
            if (mGenerateNormals)
            {
              mesh.normals = mNormals;
            }
            mesh.triangles = copy;
          }
          else
          {
            mesh.vertices = mVertices;
            mesh.colors32 = mColors32;
            mesh.uv = mTextureCoordinates;
            if (mGenerateNormals)
            {
              mesh.normals = mNormals;
            }
          }

          mPreviousLastDecalIndex = mNextDecalIndex;
          mNextDecalIndex = 0;
        }

        mesh.bounds = rendererSize;

        // Aging and FIFO draw every frame because their decals persist even without new DrawDecal
        // calls.
        if (mShouldDraw || mType == RenderingMode.Aging || mType == RenderingMode.FIFO)
        {
          // In LocalSpace with a parent, positions are relative to the parent; otherwise they are
          // world coordinates.
          Graphics.DrawMesh(mesh, mSpaceMode == SpaceMode.LocalSpace && mParent != null ? mParent.localToWorldMatrix : Matrix4x4.identity, material, 0);
          mShouldDraw = false;
        }
      }
    }

    /// <summary>
    /// Hides every quad by alpha and restarts slot filling at 0; mPersistentUpdate makes Aging and
    /// FIFO upload the cleared colors on the next LateUpdate.
    /// </summary>
    public void ClearDecals()
    {
      if (mInitialized)
      {
        mFirstPersistentIterationDone = false;

        mNextDecalIndex = 0;
        mPreviousLastDecalIndex = 0;

        mPersistentUpdate = true;

        int vertexCount = mMaxDecalCount * 4;
        for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
        {
          mColors32[vertexIndex] = hiddenWhiteColor32;
        }
      }
    }

    public System.Version GetVersion()
    {
      return Assembly.GetExecutingAssembly().GetName().Version;
    }
    /// <summary>
    /// Used as the prefix of debug messages; returns null when the assembly has no product
    /// attribute.
    /// </summary>
    public string GetProductName()
    {
      object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
      if (attributes.Length > 0)
      {
        AssemblyProductAttribute attribute = attributes[0] as AssemblyProductAttribute;
        if (attribute != null)
        {
          return attribute.Product;
        }
      }

      return null;
    }
  }
}
