// Stand-in for Unity's rendering types: Shader (and its globals), Material, Renderer, Mesh, Light, Camera,
// RenderSettings, textures (with real pixel buffers), Sprite, Graphics.Blit and primitives. Data holders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The built-in shaders every build has, as far as the plugin asks for them.
        private static readonly string[] s_builtIn = { "Hidden/Internal-Colored", "Sprites/Default" };
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> s_globals = new Dictionary<int, Vector4>();

        private Shader(string name) { this.name = name; }

        /// <summary>
        /// Only the two names in s_builtIn give a shader, and each call makes a new object, so two
        /// finds of the same name return different objects; Unity returns the one loaded shader for
        /// any shader in the build.
        /// </summary>
        public static Shader Find(string name) => Array.IndexOf(s_builtIn, name) >= 0 ? new Shader(name) : null;

        internal static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static Vector4 GetGlobalVector(int nameID) => s_globals.TryGetValue(nameID, out Vector4 v) ? v : default;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[nameID] = value;
        public static void SetGlobalColor(int nameID, Color value) => s_globals[nameID] = value;
        public static float GetGlobalFloat(int nameID) => GetGlobalVector(nameID).x;
        public static void SetGlobalFloat(int nameID, float value) => s_globals[nameID] = new Vector4(value, 0f, 0f, 0f);
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;

        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float f) ? f : 0f;
        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
        public void SetInt(string name, int value) => m_floats[Shader.PropertyToID(name)] = value;
    }

    public class Renderer : Component
    {
        private Material m_material;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => m_material; set => m_material = value; }

        // Unity gives the renderer its own copy of the shared material the first time .material is read.
        private bool m_own;
        public Material material
        {
            get
            {
                if (!m_own && m_material != null)
                {
                    // The copy takes over only the shader, name, colour and render queue; values
                    // set with SetFloat or SetInt stay on the shared material, whereas Unity's
                    // instance copies every property.
                    Material own = new Material(m_material.shader) { name = m_material.name + " (Instance)", color = m_material.color };
                    own.renderQueue = m_material.renderQueue;
                    m_material = own;
                }
                m_own = true;
                return m_material;
            }
            set { m_material = value; m_own = true; }
        }

        // Drawn only while on and in an active object (no cameras or culling here).
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public class MeshRenderer : Renderer { }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];

        // Setting the vertices recalculates the bounds, as Unity does.
        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = value ?? new Vector3[0];
                Vector3 min = m_vertices.Length > 0 ? m_vertices[0] : Vector3.zero, max = min;
                foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
                bounds = new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get; set; }
    }

    public enum PrimitiveType { Sphere = 0 }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private Vector3 World(out float r)
        {
            Vector3 s = transform.localScale;
            for (Transform t = transform.parent; t != null; t = t.parent) s = Vector3.Scale(s, t.localScale);
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return transform.TransformPoint(center);
        }

        internal override bool Touches(Vector3 a, Vector3 b, float r)
        {
            Vector3 c = World(out float own);
            return Physics.SegmentDistance(a, b, c, c) <= r + own;
        }

        internal override bool Span(Vector3 from, Vector3 dir, out float enter, out float exit)
        {
            Vector3 m = from - World(out float r);
            float half = Vector3.Dot(m, dir), disc = half * half - (Vector3.Dot(m, m) - r * r);
            enter = exit = 0f;
            if (disc < 0f) return false;
            enter = -half - (float)Math.Sqrt(disc);
            exit = -half + (float)Math.Sqrt(disc);
            return true;
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour { }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Color ambientLight { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB }

    public class Texture : Object
    {
        // The texture's pixels, rows from the bottom up; kept on the "GPU side" even when not readable.
        internal Color32[] m_pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[Math.Max(0, width * height)];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            int levels = 1;
            for (int size = Math.Max(width, height); mipChain && size > 1; size /= 2) levels++;
            mipmapCount = levels;
        }

        public bool isReadable { get; private set; } = true;
        public int mipmapCount { get; }

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("Texture rectangle is out of bounds");
            Color[] block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = m_pixels[(y + j) * width + x + i];
            return block;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])m_pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        // Reads from the active render texture, its rect's pixels put from (destX, destY) on.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            // With no active render texture this stub throws; Unity reads from the screen in that
            // case.
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active render texture");
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        m_pixels[dy * width + dx] = from.m_pixels[sy * from.width + sx];
                }
        }

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// Apply here only drops readability and ignores updateMipmaps; pixel writes land in
        /// m_pixels at once and Blit sees them before Apply, whereas Unity uploads them to the GPU
        /// only on Apply.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always makes a new texture and ignores depth, format and colour space; Unity hands back
        /// a pooled texture that matches.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        /// <summary>
        /// Destroys the texture instead of returning it to a pool as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        // Draws source over the whole of dest, scaled by nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The filter mode is ignored and RenderTexture.active is left unchanged; Unity filters
            // by the source texture and leaves dest as the active render target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        // In pixels from the rect's bottom left.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Always = 8 }
}
