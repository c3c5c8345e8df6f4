using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Decals = renrilix.FastDecals.FastDecals;
using Mode = renrilix.FastDecals.FastDecals.RenderingMode;

// The tests read standard output and the DrawMesh record, which are shared
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FastDecalsTests
{
  /// <summary>
  /// This is the sine and cosine of 45 degrees, so (0, 0, k, k) is a quarter turn about z and (0,
  /// k, 0, k) is a quarter turn about y.
  /// </summary>
  private static readonly float kHalfSqrt2 = (float)Math.Sqrt(0.5);
  private readonly Bounds mBounds = new Bounds(new Vector3(0, 0, 0), new Vector3(100, 100, 100));
  private Mesh mMesh;

  public FastDecalsTests()
  {
    // xUnit builds a new instance per test, so clearing here makes each test count only its own
    // DrawMesh calls.
    Graphics.drawMeshCalls.Clear();
  }

  /// <summary>
  /// maxDecalCount fixes the number of quads. With a limit of 2, QuadAlphas gives two values even
  /// when only one decal was drawn.
  /// </summary>
  private Decals Create(Mode mode, int maxDecalCount, Transform parent = null, bool generateNormals = false, bool suppressDebugMessages = false)
  {
    Decals decals = new Decals();
    decals.Initialize(mode, parent, mesh => mMesh = mesh, 1, 1, maxDecalCount, generateNormals, suppressDebugMessages, mBounds);
    return decals;
  }

  private static void Draw(Decals decals, float x)
  {
    // Draws a unit decal with no rotation and the whole texture, so corner 0 lies at (x + 0.5,
    // -0.5, 0).
    decals.DrawDecal(new Vector3(x, 0, 0), new Vector2(1, 1), Vector2.zero, new Vector2(1, 1), Quaternion.identity);
  }

  private void EndFrame(Decals decals)
  {
    decals.LateUpdate(new Material(), mBounds);
  }

  private byte[] QuadAlphas()
  {
    // Each quad has four colours, so taking every fourth colour gives one alpha per quad: 8
    // colours yield indices 0 and 4.
    return mMesh.colors32.Where((color, index) => index % 4 == 0).Select(color => color.a).ToArray();
  }

  private static void AssertPoint(float x, float y, float z, Vector3 actual)
  {
    // Uses four decimal places because the float square roots in the rotations are not exact.
    Assert.Equal(x, actual.x, 4);
    Assert.Equal(y, actual.y, 4);
    Assert.Equal(z, actual.z, 4);
  }

  private static string Output(Action action)
  {
    TextWriter standardOutput = Console.Out;
    StringWriter writer = new StringWriter();
    Console.SetOut(writer);
    try
    {
      action();
    }
    finally
    {
      Console.SetOut(standardOutput);
    }
    // Console.Out is restored even if the action throws. Trim drops WriteLine's newline, so a
    // single message compares as one line.
    return writer.ToString().Trim();
  }

  [Fact]
  public void Alpha_DrawsEachFrameAndHidesWhatWasNotDrawnAgain()
  {
    Decals decals = Create(Mode.Alpha, 2);
    // A quarter turn about z, (x, y) to (-y, x)
    decals.DrawDecal(new Vector3(10, 20, 30), new Vector2(2, 4), new Vector2(0.25f, 0.5f), new Vector2(0.25f, 0.5f), new Quaternion(0, 0, kHalfSqrt2, kHalfSqrt2), new Color32(1, 2, 3, 200));
    Draw(decals, 5);
    EndFrame(decals);

    // Corner 0 is (+w/2, -h/2) = (1, -2). The quarter turn takes it to (2, 1), and adding the
    // position gives (12, 21, 30). Corner 2, (-1, 2), ends at (8, 19, 30).
    AssertPoint(12, 21, 30, mMesh.vertices[0]);
    AssertPoint(8, 19, 30, mMesh.vertices[2]);
    Assert.Equal(new Vector2(0.25f, 0.5f), mMesh.uv[0]);
    // Corner 2 is the offset plus the tiling: (0.25 + 0.25, 0.5 + 0.5).
    Assert.Equal(new Vector2(0.5f, 1), mMesh.uv[2]);
    Assert.Equal(new Color32(1, 2, 3, 200), mMesh.colors32[3]);
    Assert.Same(mMesh, Assert.Single(Graphics.drawMeshCalls).mesh);

    Draw(decals, 5);
    EndFrame(decals);
    // Only the decal at x = 5 was drawn this frame. It now takes slot 0, and slot 1 is hidden.
    Assert.Equal(new byte[] { 255, 0 }, QuadAlphas());

    EndFrame(decals);
    Assert.Equal(new byte[] { 0, 0 }, QuadAlphas());
    // The frame with no decals hides both quads and skips DrawMesh, so three frames produce two
    // calls.
    Assert.Equal(2, Graphics.drawMeshCalls.Count);
  }

  [Theory]
  [InlineData(Mode.FIFO, new byte[] { 255, 255, 255 })]
  // Aging: newest 255, then by age down to 255 / 3, truncated from float (84)
  [InlineData(Mode.Aging, new byte[] { 255, 84, 169 })]
  public void PersistentModes_KeepDecalsAndReuseTheOldestSlot(Mode mode, byte[] alphas)
  {
    Decals decals = Create(mode, 3);
    Draw(decals, 1);
    Draw(decals, 2);
    EndFrame(decals);
    Draw(decals, 3);
    Draw(decals, 4);
    EndFrame(decals);
    EndFrame(decals);

    // With a limit of 3, the fourth decal reuses slot 0, the oldest. Its corner 0 is at 4 + 0.5.
    Assert.Equal(4.5f, mMesh.vertices[0].x);
    Assert.Equal(alphas, QuadAlphas());
    // Unlike Alpha mode, the third frame with no new decal still calls DrawMesh.
    Assert.Equal(3, Graphics.drawMeshCalls.Count);
  }

  [Fact]
  public void LocalSpace_DrawsWithTheParentMatrix()
  {
    Decals decals = Create(Mode.Alpha, 1, new Transform { position = new Vector3(1, 2, 3) });
    Draw(decals, 0);
    EndFrame(decals);
    decals.SetSpaceMode(Decals.SpaceMode.LocalSpace);
    Draw(decals, 0);
    EndFrame(decals);

    Assert.Equal(new Vector3(0, 0, 0), Graphics.drawMeshCalls[0].matrix.GetPosition());
    // WorldSpace ignores the parent's position, while after SetSpaceMode the parent's matrix is
    // passed.
    Assert.Equal(new Vector3(1, 2, 3), Graphics.drawMeshCalls[1].matrix.GetPosition());
  }

  [Fact]
  public void ClearDecals_HidesEveryQuad()
  {
    Decals decals = Create(Mode.FIFO, 2);
    Draw(decals, 0);
    Draw(decals, 1);
    EndFrame(decals);
    decals.ClearDecals();
    EndFrame(decals);

    // Even FIFO, which otherwise keeps its decals, shows alpha 0 after ClearDecals.
    Assert.Equal(new byte[] { 0, 0 }, QuadAlphas());
  }

  [Fact]
  public void ProductNameAndVersion_ComeFromTheAssembly()
  {
    Decals decals = new Decals();
    Assert.Equal("FastDecals", decals.GetProductName());
    Assert.Equal(typeof(Decals).Assembly.GetName().Version, decals.GetVersion());
  }

  [Fact]
  public void Atlas_ItemsGiveTheDecalItsUvs()
  {
    FastDecalsAtlasBase atlas = new GameObject().AddComponent<FastDecalsAtlasBase>();
    atlas.atlasTextureMaxWidth = 64;
    // Rows of 64 pixels, 2 apart: the third texture starts a second row at 16 + 2
    atlas.UpdateAtlas(new[] { new Texture2D(32, 16), new Texture2D(16, 16), new Texture2D(32, 32) }, new[] { "first", null, "third" });

    // The null name becomes AtlasItem followed by its index.
    Assert.Equal(new[] { "first", "AtlasItem1", "third" }, atlas.atlasItems.Select(item => item.name));
    FastDecalsAtlasBase.TextureSource third = atlas.atlasItems[2];
    // The first two textures fill x 0 to 32 and 34 to 50. At x 52 the third would pass 64, so it
    // wraps to the next row, and its tiling is 32/64 each way.
    Assert.Equal(new Vector2(0, 18f / 64), third.textureOffset);
    Assert.Equal(new Vector2(0.5f, 0.5f), third.textureTiling);

    Decals decals = Create(Mode.Alpha, 1);
    decals.DrawDecal(new Vector3(0, 0, 0), new Vector2(1, 1), third.textureOffset, third.textureTiling, Quaternion.identity);
    EndFrame(decals);
    Assert.Equal(new Vector2(0, 18f / 64), mMesh.uv[0]);
    // 18/64 + 32/64 = 50/64.
    Assert.Equal(new Vector2(0.5f, 50f / 64), mMesh.uv[2]);
  }

  [Theory]
  [InlineData(Mode.Degenerate)]
  [InlineData(Mode.BlockCopy)]
  [InlineData(Mode.ArrayCopy)]
  public void PerFrameModes_HideAQuadThatIsNotDrawnAgain(Mode mode)
  {
    Decals decals = Create(mode, 2);
    Draw(decals, 0);
    Draw(decals, 5);
    EndFrame(decals);
    // Two quads of six indices each give 12.
    Assert.Equal(12, mMesh.triangles.Length);
    Draw(decals, 0);
    EndFrame(decals);

    if (mode == Mode.Degenerate)
    {
      // The undrawn second quad collapses, so its corners 0 and 2 coincide.
      Assert.Equal(mMesh.vertices[6], mMesh.vertices[4]);
    }
    else
    {
      // These modes keep only the drawn quad's two triangles.
      Assert.Equal(new[] { 0, 1, 2, 2, 3, 0 }, mMesh.triangles);
    }
  }

  [Fact]
  public void Initialize_ASecondTimeFailsAndCreatesNoMesh()
  {
    int meshCount = 0;
    Decals decals = new Decals();
    Assert.True(decals.Initialize(Mode.Alpha, null, mesh => meshCount++, 1, 1, 1, false, false, mBounds));
    Assert.False(decals.Initialize(Mode.Alpha, null, mesh => meshCount++, 1, 1, 1, false, false, mBounds));
    // The second call fails before calling the callback, so only one mesh is made.
    Assert.Equal(1, meshCount);
  }

  [Fact]
  public void GenerateNormals_TurnsTheNormalWithTheDecal()
  {
    Decals decals = Create(Mode.Alpha, 1, null, true);
    // A quarter turn about y takes the quad's normal (0, 0, 1) to (1, 0, 0)
    decals.DrawDecal(new Vector3(0, 0, 0), new Vector2(1, 1), Vector2.zero, new Vector2(1, 1), new Quaternion(0, kHalfSqrt2, 0, kHalfSqrt2));
    EndFrame(decals);

    AssertPoint(1, 0, 0, mMesh.normals[3]);
  }

  [Fact]
  public void DrawDecal_NoticesUnlessSuppressed()
  {
    Assert.Equal("FastDecals error: not initialized", Output(() => Draw(new Decals(), 0)));
    Decals decals = Create(Mode.Alpha, 1);
    // Only the second call goes over the limit of 1, giving one notice line.
    Assert.Equal("FastDecals notice: DrawDecal call count exceeds maxDecalCount", Output(() => { Draw(decals, 0); Draw(decals, 0); }));
    Decals quiet = Create(Mode.Alpha, 1, null, false, true);
    Assert.Empty(Output(() => { Draw(quiet, 0); Draw(quiet, 0); }));
  }

  [Fact]
  public void UpdateAtlas_ReportsNoTexturesAndNamesOfAnotherLength()
  {
    FastDecalsAtlasBase atlas = new GameObject().AddComponent<FastDecalsAtlasBase>();
    // An empty array is reported and leaves atlasItems null.
    Assert.Equal("No texture sources", Output(() => atlas.UpdateAtlas(new Texture2D[0])));
    Assert.Null(atlas.atlasItems);

    Assert.Equal("Texture names array is different size than texture array", Output(() => atlas.UpdateAtlas(new[] { new Texture2D(8, 8), new Texture2D(8, 8) }, new[] { "first" })));
    // The length mismatch is reported, yet the atlas is still built and the missing name is filled
    // in.
    Assert.Equal(new[] { "first", "AtlasItem1" }, atlas.atlasItems.Select(item => item.name));
  }
}
