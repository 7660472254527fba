// Stand-in for Unity's textures, camera, sprites and colour strings (plain: pixels kept in memory). Not Unity's code.
using System;
using System.Globalization;
using StbImageSharp;

namespace UnityEngine;

/// <summary>
/// Keeps texture pixels as colour arrays in memory, bottom row first. ReadPixels copies from
/// RenderTexture.active, which only Camera.Render fills, and it fills it only with the background
/// colour.
/// </summary>
public enum TextureFormat { RGB24 = 3, RGBA32 }
public enum CameraClearFlags { Skybox = 1, SolidColor }

public class Texture : Object
{
    // rows bottom-up, as Unity numbers them
    internal Color[] pixels = new Color[0];

    public int width { get; private set; }
    public int height { get; private set; }

    internal void Allocate(int w, int h)
    {
        width = w; height = h;
        pixels = new Color[w * h];
    }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height) => Allocate(width, height);
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Allocate(width, height);

    // coordinates repeat
    private static int Wrap(int v, int n) => (v % n + n) % n;

    /// <summary>
    /// Always wraps out-of-range coordinates, unlike Unity, where GetPixel follows the texture's
    /// wrapMode and clamps when it is set to Clamp.
    /// </summary>
    public Color GetPixel(int x, int y) => pixels[Wrap(y, height) * width + Wrap(x, width)];

    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
    }

    public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Mathf.Min(colors.Length, pixels.Length));

    public Color GetPixelBilinear(float u, float v)
    {
        float x = u * width - 0.5f, y = v * height - 0.5f;
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx),
            Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
    }

    public void Apply() { }

    // copies from RenderTexture.active
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var from = RenderTexture.active;
        if (from == null) return;
        int sx = (int)source.x, sy = (int)source.y;
        for (int j = 0; j < (int)source.height; j++)
        for (int i = 0; i < (int)source.width; i++)
        {
            int x = sx + i, y = sy + j;
            if (x >= 0 && y >= 0 && x < from.width && y < from.height)
                SetPixel(destX + i, destY + j, from.pixels[y * from.width + x]);
        }
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }

    public RenderTexture(int width, int height, int depth) => Allocate(width, height);

    public void Release() { }
}

// draws nothing but its clear colour
public sealed class Camera : Behaviour
{
    [field: SerializeField] public RenderTexture targetTexture { get; set; }
    [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    [field: SerializeField] public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
    [field: SerializeField] public bool orthographic { get; set; }
    [field: SerializeField] public float orthographicSize { get; set; } = 5f;
    [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
    [field: SerializeField] public float farClipPlane { get; set; } = 1000f;

    public void Render()
    {
        if (targetTexture != null) Array.Fill(targetTexture.pixels, backgroundColor);
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }

    /// <summary>
    /// Keeps only the texture and ignores rect, pivot and pixelsPerUnit, unlike Unity, whose sprite
    /// uses them.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
}

public static class ImageConversion
{
    // decoding is StbImageSharp's; its rows run top-down
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch { return false; }
        if (image == null) return false;
        int w = image.Width, h = image.Height;
        tex.Allocate(w, h);
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int i = ((h - 1 - y) * w + x) * 4;
            var d = image.Data;
            tex.pixels[y * w + x] = new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f);
        }
        return true;
    }
}

public static class ColorUtility
{
    /// <summary>
    /// Reads only hex forms that start with '#', unlike Unity, which also accepts colour names such
    /// as red.
    /// </summary>
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
        color = default;
        string s = (htmlString ?? "").Trim();
        if (s.Length < 2 || s[0] != '#') return false;
        string hex = s.Substring(1);
        if (hex.Length is 3 or 4)
        {
            string longer = "";
            foreach (char c in hex) longer += new string(c, 2);
            hex = longer;
        }
        if (hex.Length == 6) hex += "ff";
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            return false;
        color = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
        return true;
    }
}
