/*
 * Packs a set of textures into one atlas texture and records, for each packed texture, its name
 * and the UV offset and size of its rectangle in the atlas. Those two vectors match the
 * textureOffset and textureTiling arguments of DrawDecal, so a decal can show one atlas entry.
 */
using UnityEngine;

//Base class for adding an atlas comp to a gameobject
[AddComponentMenu("")] //Hide the atlas from the component menu, it is not intended to be added in the editor
public class FastDecalsAtlasBase : MonoBehaviour
{
  public const string kDefaultGeneratedPath = "FastDecals/Generated";
  public TextureSource[] atlasItems;
  public Texture2D atlasTexture;
  /// <summary>
  /// Pixels left between packed textures, passed to PackTextures.
  /// </summary>
  public int atlasPadding = 2;
  public TextureCompression atlasTextureCompression = TextureCompression.Uncompressed;
  public int atlasTextureMaxWidth = 2048;
  public string atlasTextureFolder = kDefaultGeneratedPath;
  //Saved value to indicate currently selected editor section (used to load last section on start)
  [SerializeField, HideInInspector]
  protected internal int editorCurrentSection = 0;

  public void UpdateAtlas(Texture2D[] textures)
  {
    UpdateAtlas(textures, null);
  }

  /// <summary>
  /// A names array of the wrong length is only logged; packing still proceeds and missing names
  /// fall back to generated ones.
  /// </summary>
  public void UpdateAtlas(Texture2D[] textures, string[] names)
  {
    if (textures == null || textures.Length < 1)
    {
      Debug.Log("No texture sources");
      return;
    }

    if (names != null && names.Length != textures.Length)
    {
      Debug.Log("Texture names array is different size than texture array");
    }

    if (atlasTexture == null)
    {
      // Starts from a square of the maximum width; PackTextures is also limited to this size.
      atlasTexture = new Texture2D(atlasTextureMaxWidth, atlasTextureMaxWidth);
    }
    else
    {
      atlasTexture.Resize(atlasTextureMaxWidth, atlasTextureMaxWidth);
    }

    // PackTextures returns one rectangle per input texture in normalized UV coordinates, in input
    // order.
    Rect[] rects = atlasTexture.PackTextures(textures, atlasPadding, atlasTextureMaxWidth);

    if (rects != null)
    {
      atlasItems = new TextureSource[rects.Length];
      for (int rectIndex = 0; rectIndex < rects.Length; rectIndex++)
      {
        atlasItems[rectIndex] = new TextureSource();

        // Example: with names null, the third entry is named "AtlasItem2".
        atlasItems[rectIndex].name = names == null || rectIndex >= names.Length || names[rectIndex] == null ? "AtlasItem" + rectIndex : names[rectIndex];
        atlasItems[rectIndex].textureOffset.x = rects[rectIndex].xMin;
        atlasItems[rectIndex].textureOffset.y = rects[rectIndex].yMin;
        atlasItems[rectIndex].textureTiling.x = rects[rectIndex].width;
        atlasItems[rectIndex].textureTiling.y = rects[rectIndex].height;
        // Entries made here have no asset path.
        atlasItems[rectIndex].assetPath = null;
      }
    }
  }

  [System.Serializable]
  public class TextureSource
  {
    public string name;
    public Vector2 textureOffset;
    public Vector2 textureTiling;
    public string assetPath;
  }

  public enum TextureCompression
  {
    Compressed,
    Uncompressed,
  }
}
