/* Stand-in for UnityEngine written for this project: Shader (found for any name), Material (a fixed
   small set of properties it stores and answers), and Texture/Texture2D keeping their raw bytes. */
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point = 0, Bilinear = 1 }
public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

public class Shader : Object
{
    /// <summary>
    /// Unity's Shader.Find returns null for a name with no shader.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };
}

public class Material : Object
{
    private static readonly string[] textureNames = { "_MainTex", "_BaseMap", "_MetallicGlossMap" };
    private static readonly string[] colorNames = { "_Color", "_BaseColor" };
    private static readonly string[] floatNames = { "_Metallic", "_Smoothness" };

    private readonly Dictionary<string, Texture> textures = new();
    private readonly Dictionary<string, Color> colors = new();
    private readonly Dictionary<string, float> floats = new();

    public Material(Shader shader) { this.shader = shader; }

    public Shader shader { get; set; }
    public int renderQueue { get; set; } = 2000;
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

    public bool HasProperty(string name) =>
        System.Array.IndexOf(textureNames, name) >= 0 || System.Array.IndexOf(colorNames, name) >= 0 || System.Array.IndexOf(floatNames, name) >= 0;

    public string[] GetTexturePropertyNames() => (string[])textureNames.Clone();

    public void SetTexture(string name, Texture value) { if (System.Array.IndexOf(textureNames, name) >= 0) textures[name] = value; }
    public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
    public void SetColor(string name, Color value) { if (System.Array.IndexOf(colorNames, name) >= 0) colors[name] = value; }
    public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.white;
    public void SetFloat(string name, float value) { if (System.Array.IndexOf(floatNames, name) >= 0) floats[name] = value; }
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
}

public class Texture2D : Texture
{
    private byte[] raw;

    /// <summary>
    /// The format and mipChain arguments are ignored, and every texture stores four bytes per
    /// pixel.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width;
        this.height = height;
        raw = new byte[width * height * 4];
    }


    public void LoadRawTextureData(byte[] data)
    {
        if (data.Length < width * height * 4) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
        raw = (byte[])data.Clone();
    }

    /// <summary>
    /// Both overloads do nothing here, whereas Unity uploads the pixel data to the GPU.
    /// </summary>
    public void Apply() { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}
