// Does Unity's part for FastDecals: makes the GameObject and its atlas, then runs a few frames as Unity's Update and LateUpdate would
using System;
using UnityEngine;
using Decals = renrilix.FastDecals.FastDecals;

public static class Program
{
  /// <summary>
  /// Holds the mesh that Initialize passes to the callback; it stays null until then, so EndFrame
  /// can only run after Initialize.
  /// </summary>
  private static Mesh mMesh;

  public static void Main(string[] args)
  {
    Decals.RenderingMode mode = Decals.RenderingMode.Alpha;
    Decals.SpaceMode spaceMode = Decals.SpaceMode.WorldSpace;
    // Both arguments are optional and matched without regard to case. Any argument that fails to
    // parse prints the usage line and ends the run with exit code 2 before anything is built.
    if ((args.Length > 0 && !Enum.TryParse(args[0], true, out mode)) || (args.Length > 1 && !Enum.TryParse(args[1], true, out spaceMode)))
    {
      Console.WriteLine("usage: dotnet run --project example -- [" + string.Join("|", Enum.GetNames(typeof(Decals.RenderingMode))) + "] [LocalSpace|WorldSpace]");
      Environment.ExitCode = 2;
      return;
    }

    GameObject gameObject = new GameObject();
    // This position reaches DrawMesh only in LocalSpace, so frame lines print (10, 0, 0) there and
    // (0, 0, 0) in WorldSpace, as the LocalSpace test expects.
    gameObject.transform.position = new Vector3(10, 0, 0);
    FastDecalsAtlasBase atlas = gameObject.AddComponent<FastDecalsAtlasBase>();
    atlas.atlasTextureMaxWidth = 256;
    // The three textures are 128 + 64 + 128 = 320 pixels side by side, which can't share one row
    // within 256, so splat starts a second row. Names pair with textures by index.
    atlas.UpdateAtlas(new[] { new Texture2D(128, 64), new Texture2D(64, 64), new Texture2D(128, 128) }, new[] { "crack", "scorch", "splat" });
    FastDecalsAtlasBase.TextureSource[] items = atlas.atlasItems;
    foreach (FastDecalsAtlasBase.TextureSource item in items)
    {
      Console.WriteLine("atlas item " + item.name + ": offset " + Text(item.textureOffset) + ", tiling " + Text(item.textureTiling));
    }

    Decals decals = new Decals();
    Console.WriteLine(decals.GetProductName() + " " + decals.GetVersion() + ", " + mode + ", " + spaceMode);
    Bounds bounds = new Bounds(new Vector3(0, 0, 0), new Vector3(100, 100, 100));
    Material material = new Material();
    // The limit of 3 equals what frame 1 draws, so no over-limit notice appears. The true argument
    // turns normals on, and the false argument leaves notices on.
    decals.Initialize(mode, gameObject.transform, mesh => mMesh = mesh, 1, 1, 3, true, false, bounds);
    decals.SetSpaceMode(spaceMode);

    decals.DrawDecal(new Vector3(0, 0, 0), new Vector2(1, 1), items[0].textureOffset, items[0].textureTiling, Quaternion.identity);
    // A quarter turn about z
    decals.DrawDecal(new Vector3(2, 0, 0), new Vector2(1, 2), items[1].textureOffset, items[1].textureTiling, new Quaternion(0, 0, 0.7071068f, 0.7071068f));
    // An eighth of a turn about x, red
    decals.DrawDecal(new Vector3(0, 3, 1), new Vector2(2, 2), items[2].textureOffset, items[2].textureTiling, new Quaternion(0.3826834f, 0, 0, 0.9238795f), new Color32(255, 0, 0, 255));
    EndFrame(decals, material, bounds, "frame 1: three decals");

    decals.DrawDecal(new Vector3(4, 4, 0), new Vector2(1, 1), items[1].textureOffset, items[1].textureTiling, Quaternion.identity);
    // In Alpha mode this decal takes quad 0 and the other quads drop to alpha 0, while FIFO and
    // Aging keep the older decals.
    EndFrame(decals, material, bounds, "frame 2: one decal");

    // After ClearDecals every quad has alpha 0. In Alpha mode a frame with no decals makes no
    // DrawMesh call.
    decals.ClearDecals();
    EndFrame(decals, material, bounds, "frame 3: ClearDecals, no decals");
  }

  private static void EndFrame(Decals decals, Material material, Bounds bounds, string title)
  {
    // The record is static and grows across frames, so it is emptied to show only this frame's
    // calls.
    Graphics.drawMeshCalls.Clear();
    decals.LateUpdate(material, bounds);

    Console.WriteLine(title);
    Console.WriteLine(Graphics.drawMeshCalls.Count > 0 ? "  DrawMesh: drawn with translation " + Text(Graphics.drawMeshCalls[0].matrix.GetPosition()) : "  DrawMesh: not called");
    Console.WriteLine("  triangle indices: " + mMesh.triangles.Length);
    Vector3[] vertices = mMesh.vertices;
    Color32[] colors = mMesh.colors32;
    Vector2[] uv = mMesh.uv;
    // There are four vertices per quad, centred on the decal's position whatever the rotation. So
    // quad 1 in frame 1 prints centre (2, 0, 0).
    for (int vertex = 0; vertex < vertices.Length; vertex += 4)
    {
      Vector3 centre = new Vector3(0, 0, 0);
      for (int corner = vertex; corner < vertex + 4; corner++)
      {
        centre += new Vector3(vertices[corner].x / 4, vertices[corner].y / 4, vertices[corner].z / 4);
      }
      // Alpha comes from the quad's first corner. uv[vertex] is the offset and uv[vertex + 2] is
      // the offset plus tiling, which together span the item's rectangle in the atlas.
      Console.WriteLine("  quad " + vertex / 4 + ": alpha " + colors[vertex].a + ", centre " + Text(centre) + ", uv " + Text(uv[vertex]) + " to " + Text(uv[vertex + 2]));
    }
  }

  private static string Text(Vector3 vector)
  {
    // A negative number that rounds to zero shows as 0, not -0
    return string.Format("({0:0.###;-0.###;0}, {1:0.###;-0.###;0}, {2:0.###;-0.###;0})", vector.x, vector.y, vector.z);
  }

  private static string Text(Vector2 vector)
  {
    return string.Format("({0:0.###}, {1:0.###})", vector.x, vector.y);
  }
}
