// Stand-in for the Unity engine: only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    public class Texture : Object
    {
        internal Color[] m_pixels = new Color[0];
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Resize(int w, int h) { m_width = w; m_height = h; m_pixels = new Color[Math.Max(0, w * h)]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => Resize(width, height);
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        /// <summary>
        /// Does nothing in this stub: pixels live only in the managed array, so SetPixel changes
        /// already show in GetPixels and EncodeToPNG without the GPU upload Unity performs.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color; }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_pixels[(y + j) * m_width + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_pixels.Length); i++) m_pixels[i] = colors[i]; }
        // Copies from RenderTexture.active, as the GPU read-back would.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active RenderTexture this copies nothing, whereas Unity then reads from the
            // screen.
            var src = RenderTexture.active; if (src == null) return;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
            {
                int sx = (int)source.x + i, sy = (int)source.y + j;
                if (sx >= 0 && sy >= 0 && sx < src.m_width && sy < src.m_height) SetPixel(destX + i, destY + j, src.m_pixels[sy * src.m_width + sx]);
            }
        }
        /// <summary>Reads the size from the PNG header; the pixels are left clear (no decoding).</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is accepted; JPG bytes, which Unity also decodes, return false here.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I' || data[13] != (byte)'H') return false;
            int Be(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            Resize(Be(16), Be(20));
            return true;
        }
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                for (int y = m_height - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < m_width; x++) { Color32 c = m_pixels[y * m_width + x]; z.Write(new[] { c.r, c.g, c.b, c.a }); }
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13]; Be32(ihdr, 0, m_width); Be32(ihdr, 4, m_height); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void Be32(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[4]; Be32(b, 0, data.Length); s.Write(b);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); s.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (var x in td) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            Be32(b, 0, (int)~crc); s.Write(b);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);
        /// <summary>
        /// The texture is marked destroyed and so compares equal to null afterwards; Unity instead
        /// returns a released temporary texture to its pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.m_destroyed = true; }
    }

    public static class Graphics
    {
        // Scales the source into the destination (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.m_width == 0 || source.m_height == 0) return;
            // The source's filterMode is ignored: Unity samples by it, so a bilinear source gives
            // blended pixels there but copied ones here.
            for (int y = 0; y < dest.m_height; y++) for (int x = 0; x < dest.m_width; x++)
                dest.m_pixels[y * dest.m_width + x] = source.m_pixels[y * source.m_height / dest.m_height * source.m_width + x * source.m_width / dest.m_width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new();
        static readonly Dictionary<string, Shader> s_builtIn = new();
        /// <summary>
        /// Any other name gives null here, unlike Unity, which finds every shader included in the
        /// build.
        /// </summary>
        public static Shader Find(string name) => name == "Sprites/Default" ? s_builtIn.TryGetValue(name, out var s) ? s : s_builtIn[name] = new Shader { name = name } : null;
        public static int PropertyToID(string name) => s_ids.TryGetValue(name, out var id) ? id : s_ids[name] = s_ids.Count + 1;
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> m_colors = new();
        readonly Dictionary<int, float> m_floats = new();
        public Shader shader { get; set; }
        public Material(Shader shader) { if (shader == null) throw new ArgumentNullException(nameof(shader)); this.shader = shader; name = shader.name; }
        public Material(Material source) { shader = source.shader; name = source.name; m_colors = new(source.m_colors); m_floats = new(source.m_floats); }
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out var c) ? c : default;
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(Shader.PropertyToID(name), out var f) ? f : 0f;
        public void SetFloat(string name, float value) => m_floats[Shader.PropertyToID(name)] = value;
    }

    public class Renderer : Component
    {
        Material m_shared;
        bool m_instanced;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => m_shared ??= new Material(Shader.Find("Sprites/Default")); set { m_shared = value; m_instanced = false; } }
        public Material material
        {   // the first read gives this renderer its own copy, as the engine does
            get { if (!m_instanced) { m_shared = new Material(sharedMaterial); m_instanced = true; } return m_shared; }
            set { m_shared = value; m_instanced = true; }
        }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }
        public Bounds bounds
        {
            get
            {
                // Only a SpriteRenderer's sprite is measured; other renderers, such as
                // LineRenderer, get a zero-size box at the transform, unlike Unity, which encloses
                // what they draw.
                var s = (this as SpriteRenderer)?.sprite;
                if (s == null) return new Bounds(transform.position, Vector3.zero);
                var b = s.bounds; var sc = transform.lossyScale;
                // Rotation moves the center but does not widen the box as in Unity, so a sprite
                // turned 45 degrees keeps its unrotated width and height here.
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, new Vector3(Math.Abs(sc.x), Math.Abs(sc.y), Math.Abs(sc.z))));
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
        public bool isCustomRangeActive;
        public int frontSortingLayerID, backSortingLayerID, frontSortingOrder, backSortingOrder;
    }

    public class Gradient { }

    public class AnimationCurve
    {
        readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public float Evaluate(float time)
        {
            var k = keys; if (k.Length == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            for (int i = 1; i < k.Length; i++)
                if (time <= k[i].time) return Mathf.Lerp(k[i - 1].value, k[i].value, Mathf.InverseLerp(k[i - 1].time, k[i].time, time));
            return k[^1].value;
        }
    }
    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1));
    }

    public class Camera : Behaviour
    {
        public static Camera main => EngineLoop.Live<Camera>(false).FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera"));
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = (float)Screen.width / Screen.height;
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var d = position - transform.position;
            // This is always the orthographic mapping with the camera's rotation ignored, and z is
            // the raw z offset; Unity projects perspective cameras and returns depth along the
            // view direction.
            return new Vector3(d.x / (2 * orthographicSize * aspect) + 0.5f, d.y / (2 * orthographicSize) + 0.5f, d.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
    }

    public struct AnimatorStateInfo
    {
        internal string m_name;
        public bool IsName(string name) => m_name == name;
    }

    public class Animator : Behaviour
    {
        string m_state = "";
        public void Play(string stateName) => m_state = stateName;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_name = m_state };
    }
}
