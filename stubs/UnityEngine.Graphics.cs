// Stand-in for UnityEngine's textures, image conversion, cameras, materials, meshes, lights,
// renderers and physics. No scene is drawn: textures hold real pixels, ImageConversion hands on
// to the served codecs StbImageSharp and StbImageWriteSharp, and Camera.Render fills its target
// from the camera's own position and rotation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, BGRA32 = 14 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Texture : Object
    {
        internal Color32[] Px = new Color32[0];
        internal int W, H;
        public virtual int width { get => W; set { } }
        public virtual int height { get => H; set { } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
        internal void Alloc(int w, int h) { W = Math.Max(1, w); H = Math.Max(1, h); Px = new Color32[W * H]; }
        internal Color32 Sample(float u, float v)
        {
            int x = Mathf.Clamp((int)(u * W), 0, W - 1), y = Mathf.Clamp((int)(v * H), 0, H - 1);
            return Px[y * W + x];
        }
        internal void CopyScaled(Texture src)
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    Px[y * W + x] = src.Sample((x + 0.5f) / W, (y + 0.5f) / H);
        }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        /// <summary>
        /// Always true here, while in Unity this depends on the texture's import and creation
        /// settings.
        /// </summary>
        public bool isReadable => true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Alloc(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        /// <summary>
        /// Builds a new 4x4 white texture on each call, where Unity hands back one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); return t; } }
        public static Texture2D blackTexture => new Texture2D(4, 4);

        public Color32[] GetPixels32() => (Color32[])Px.Clone();
        public Color[] GetPixels() => Px.Select(c => (Color)c).ToArray();
        /// <summary>
        /// Out-of-range coordinates are always clamped here, ignoring wrapMode, which Unity uses to
        /// choose between clamping and repeating.
        /// </summary>
        public Color GetPixel(int x, int y) => Px[Mathf.Clamp(y, 0, H - 1) * W + Mathf.Clamp(x, 0, W - 1)];
        /// <summary>
        /// Takes the nearest pixel with no filtering, unlike Unity, which blends the four
        /// neighbouring pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, Px, Math.Min(colors.Length, Px.Length)); }
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, Px.Length); i++) Px[i] = colors[i]; }
        public void SetPixels(int x, int y, int bw, int bh, Color[] colors) { for (int j = 0; j < bh; j++) for (int i = 0; i < bw; i++) SetPixel(x + i, y + j, colors[j * bw + i]); }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < W && y < H) Px[y * W + x] = c; }
        /// <summary>
        /// Does nothing, since the pixel array is already the texture's data; Unity uploads the
        /// changed pixels to the GPU here.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { Alloc(w, h); return true; }
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip) { format = f; Alloc(w, h); return true; }
        public bool Resize(int w, int h) => Reinitialize(w, h);

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.W && sy < rt.H && dx < W && dy < H) Px[dy * W + dx] = rt.Px[sy * rt.W + sx];
                }
        }

        internal int Bpp => format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 || format == TextureFormat.R8 ? 1 : 4;
        public byte[] GetRawTextureData()
        {
            int bpp = Bpp; var b = new byte[Px.Length * bpp];
            for (int i = 0; i < Px.Length; i++)
            {
                var c = Px[i];
                if (bpp == 1) b[i] = format == TextureFormat.Alpha8 ? c.a : c.r;
                else { b[i * bpp] = c.r; b[i * bpp + 1] = c.g; b[i * bpp + 2] = c.b; if (bpp == 4) b[i * bpp + 3] = c.a; }
            }
            return b;
        }
        public void LoadRawTextureData(byte[] data)
        {
            int bpp = Bpp;
            for (int i = 0; i < Px.Length && (i + 1) * bpp <= data.Length; i++)
                Px[i] = bpp == 1 ? new Color32(data[i], data[i], data[i], 255) : new Color32(data[i * bpp], data[i * bpp + 1], data[i * bpp + 2], bpp == 4 ? data[i * bpp + 3] : (byte)255);
        }
        internal void SetFormat(TextureFormat f) { format = f; }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits;
        public Experimental.Rendering.GraphicsFormat graphicsFormat;
        public RenderTextureDescriptor(int width, int height, Experimental.Rendering.GraphicsFormat colorFormat, int depthBufferBits)
        { this.width = width; this.height = height; graphicsFormat = colorFormat; this.depthBufferBits = depthBufferBits; }
        public RenderTextureDescriptor(int width, int height) : this(width, height, Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, 0) { }
    }

    public sealed class RenderTexture : Texture
    {
        private bool created;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; } = Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor(W, H, graphicsFormat, depth);
        public override int width { get => W; set => Alloc(value, H); }
        public override int height { get => H; set => Alloc(W, value); }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Alloc(width, height); this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, Experimental.Rendering.GraphicsFormat format) { Alloc(width, height); this.depth = depth; graphicsFormat = format; }
        public RenderTexture(RenderTextureDescriptor d) : this(d.width, d.height, d.depthBufferBits, d.graphicsFormat) { }

        /// <summary>
        /// Create and Release only toggle a flag here; Unity allocates and frees GPU memory.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public bool IsCreated() => created;
        public void DiscardContents() { }

        private static readonly List<RenderTexture> pool = new List<RenderTexture>();
        public static RenderTexture GetTemporary(RenderTextureDescriptor d)
        {
            // Pooled textures are matched on width and height alone, so a temporary texture can
            // come back with a different depth or format from the one asked for; Unity matches the
            // whole descriptor.
            var rt = pool.FirstOrDefault(p => p.W == d.width && p.H == d.height);
            if (rt != null) { pool.Remove(rt); return rt; }
            rt = new RenderTexture(d); rt.Create(); return rt;
        }
        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(new RenderTextureDescriptor(width, height));
        public static RenderTexture GetTemporary(int width, int height, int depth) => GetTemporary(new RenderTextureDescriptor(width, height));
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(new RenderTextureDescriptor(width, height));
        public static void ReleaseTemporary(RenderTexture rt) { if (rt != null && !pool.Contains(rt)) pool.Add(rt); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null || source == null) return;
            dest.CopyScaled(source);
            RenderTexture.active = dest;
        }
        /// <summary>
        /// The material is ignored and the source is copied as is, whereas Unity runs the
        /// material's shader during the blit.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest); }
        /// <summary>Copies the source area starting at offset and spanning scale (in 0..1 units) onto the whole target.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null || source == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Px[y * dest.width + x] = source.Sample(offset.x + scale.x * (x + 0.5f) / dest.width, offset.y + scale.y * (y + 0.5f) / dest.height);
            RenderTexture.active = dest;
        }
        /// <summary>
        /// Rescales the source to fit the target, where Unity requires the two sizes and formats to
        /// match.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst) { dst.CopyScaled(src); }
    }

    public static class ImageConversion
    {
        private static byte[] Rgb(Texture2D tex, out int comps)
        {
            comps = tex.format == TextureFormat.RGB24 ? 3 : 4;
            int w = tex.width, h = tex.height; var b = new byte[w * h * comps];
            // Unity's rows run bottom-up; image files run top-down.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = tex.Px[(h - 1 - y) * w + x]; int o = (y * w + x) * comps;
                    b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; if (comps == 4) b[o + 3] = c.a;
                }
            return b;
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            var data = Rgb(tex, out int comps);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(data, tex.width, tex.height, comps == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, Mathf.Clamp(quality, 1, 100));
            return ms.ToArray();
        }
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var data = Rgb(tex, out int comps);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, tex.width, tex.height, comps == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        /// <summary>Encodes raw rows (bottom row first, as Unity keeps them) to JPEG.</summary>
        public static byte[] EncodeArrayToJPG(Array array, Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            byte[] src = (byte[])array;
            int comps = format == Experimental.Rendering.GraphicsFormat.R8G8B8_UNorm || format == Experimental.Rendering.GraphicsFormat.R8G8B8_SRGB ? 3 : 4;
            int w = (int)width, h = (int)height, stride = rowBytes == 0 ? w * comps : (int)rowBytes;
            var data = new byte[w * h * comps];
            for (int y = 0; y < h; y++) Array.Copy(src, (h - 1 - y) * stride, data, y * w * comps, w * comps);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(data, w, h, comps == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, Mathf.Clamp(quality, 1, 100));
            return ms.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 4) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Width <= 0) return false;
            // PNG data is detected by its signature bytes and loaded as RGBA32, and everything
            // else as RGB24, whereas Unity loads PNG as ARGB32.
            bool png = data[0] == 0x89 && data[1] == (byte)'P';
            tex.SetFormat(png ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            tex.Alloc(img.Width, img.Height);
            int w = img.Width, h = img.Height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 4;
                    tex.Px[(h - 1 - y) * w + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            return true;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (!known.TryGetValue(name, out var s)) known[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
            foreach (var k in source.keywords) keywords.Add(k);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Kept apart from SetTextureScale and SetTextureOffset here, whereas Unity stores both the
        /// scale and the offset of _MainTex in its _MainTex_ST vector.
        /// </summary>
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        /// <summary>
        /// Always true here, while Unity returns true only when the material's shader declares the
        /// property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color c) { props[name] = c; }
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture t) { props[name] = t; }
        public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetFloat(string name, float f) { props[name] = f; }
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int i) { props[name] = (float)i; }
        public void SetVector(string name, Vector4 v) { props[name] = v; }
        public void SetTextureScale(string name, Vector2 v) { props[name + "_ST"] = v; }
        public void SetTextureOffset(string name, Vector2 v) { props[name + "_Offset"] = v; }
        public void EnableKeyword(string k) { keywords.Add(k); }
        public void DisableKeyword(string k) { keywords.Remove(k); }
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetShaderPassEnabled(string pass, bool on) { }
        public void SetOverrideTag(string tag, string value) { }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        /// <summary>
        /// The submesh index is ignored here, so each call replaces the whole triangle list.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) { triangles = t; }
        /// <summary>
        /// Existing normals are never recomputed here: they are replaced by zero vectors only when
        /// their count differs from the vertex count.
        /// </summary>
        public void RecalculateNormals() { if (normals.Length != vertices.Length) normals = new Vector3[vertices.Length]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b;
        }
        /// <summary>
        /// Does nothing here, while Unity computes tangents from the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { normals = n.ToArray(); }
        /// <summary>
        /// Only channel 0 is stored here, and UVs for every other channel are dropped.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Returns the shared material itself, where Unity makes a copy for this renderer on first
        /// access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// Always a unit box at the transform's position here, not the bounds of the mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 20f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int RenderCount { get; private set; }
        public static event Action<Camera> onPreRender;

        /// <summary>No scene is drawn: the target is filled with a pattern that follows the camera's pose and field of view.</summary>
        public void Render()
        {
            onPreRender?.Invoke(this);
            RenderCount++;
            var rt = targetTexture;
            if (rt == null) return;
            Vector3 p = transform.position, e = transform.eulerAngles;
            for (int y = 0; y < rt.H; y++)
                for (int x = 0; x < rt.W; x++)
                {
                    float u = x / (float)rt.W - 0.5f, v = y / (float)rt.H - 0.5f;
                    float yaw = e.y + u * fieldOfView * aspect, pitch = e.x - v * fieldOfView;
                    float sky = Mathf.Clamp01(0.5f - pitch / 90f);
                    byte r = (byte)(127 + 127 * Math.Sin((yaw + p.x * 10f) * Mathf.Deg2Rad * 3));
                    byte g = (byte)(sky * 255);
                    byte b = (byte)(127 + 127 * Math.Cos((p.z * 10f + pitch) * Mathf.Deg2Rad * 5));
                    rt.Px[y * rt.W + x] = new Color32(r, g, b, 255);
                }
        }
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var local = transform.InverseTransformPoint(world);
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return local.z == 0 ? new Vector3(0.5f, 0.5f, 0) : new Vector3(0.5f + local.x / (local.z * t * aspect) * 0.5f, 0.5f + local.y / (local.z * t) * 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world) { var v = WorldToViewportPoint(world); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Always a unit box at the transform's position, ignoring the size and radius of the
        /// collider types below.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public sealed class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } }
    public sealed class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public sealed class Rigidbody : Component { public bool isKinematic { get; set; } public Vector3 velocity { get; set; } }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }
    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    /// <summary>Colliders are points with a radius of half their size; a ray hits the nearest in its path.</summary>
    public static class Physics
    {
        private static bool InMask(Collider c, int mask) => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0;
        private static float Radius(Collider c) => c is SphereCollider s ? s.radius : c is BoxCollider b ? b.size.magnitude * 0.5f : 0.5f;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default; float best = maxDistance; bool any = false; direction = direction.normalized;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!InMask(c, layerMask) || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                Vector3 to = c.transform.position - origin; float along = Vector3.Dot(to, direction);
                if (along < 0 || along > best) continue;
                float off = (to - direction * along).magnitude, r = Radius(c);
                if (off > r) continue;
                float d = Math.Max(0, along - (float)Math.Sqrt(r * r - off * off));
                if (d > best) continue;
                best = d; any = true;
                // The normal here is always the reverse of the ray, not the surface normal Unity
                // reports.
                hit = new RaycastHit { point = origin + direction * d, normal = -direction, distance = d, collider = c };
            }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) => Raycast(origin, direction, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) => Raycast(origin, direction, out hit, maxDistance, -1);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, out _, (end - start).magnitude, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q) => Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (n >= results.Length) break;
                if (!InMask(c, layerMask) || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                // The result array is filled in the order the objects are found, and any colliders
                // beyond its length are left out.
                if ((c.transform.position - position).magnitude <= radius + Radius(c)) results[n++] = c;
            }
            return n;
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) => OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        /// <summary>
        /// Returns at most 256 colliders here, a limit Unity does not set.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { var r = new Collider[256]; int n = OverlapSphereNonAlloc(position, radius, r, layerMask); return r.Take(n).ToArray(); }
    }

    public class RuntimeAnimatorController : Object { }
    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name) h = h * 31 + c; return h; } }
        public void SetBool(string name, bool v) { values[StringToHash(name)] = v; }
        public void SetBool(int id, bool v) { values[id] = v; }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => values.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(string name, float v) { values[StringToHash(name)] = v; }
        public void SetFloat(int id, float v) { values[id] = v; }
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int v) { values[StringToHash(name)] = v; }
        public void SetInteger(int id, int v) { values[id] = v; }
        public int GetInteger(int id) => values.TryGetValue(id, out var v) && v is int i ? i : 0;
        public void SetTrigger(string name) { values[StringToHash(name)] = true; }
        public void SetTrigger(int id) { values[id] = true; }
        public void ResetTrigger(string name) { values.Remove(StringToHash(name)); }
        public void SetLayerWeight(int layer, float w) { values[-1000 - layer] = w; }
        public float GetLayerWeight(int layer) => values.TryGetValue(-1000 - layer, out var v) && v is float f ? f : 0f;
        public void Play(string state) { values[StringToHash("state")] = state; }
        /// <summary>
        /// Does nothing, so calling it never advances a state or applies a transition, unlike
        /// Unity's Update.
        /// </summary>
        public void Update(float dt) { }
        public void Rebind() { values.Clear(); }
        // The controller's layers, parameters and full-path state hashes, as the host world sets them up.
        public readonly List<string> Layers = new List<string> { "Base Layer" };
        public readonly HashSet<int> States = new HashSet<int>();
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        private readonly Dictionary<int, int> current = new Dictionary<int, int>();
        public bool isInitialized => runtimeAnimatorController != null;
        public int GetLayerIndex(string layerName) => Layers.IndexOf(layerName);
        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && layerIndex < Layers.Count && States.Contains(stateID);
        /// <summary>
        /// Always false here, because CrossFadeInFixedTime switches the layer's state at once with
        /// no blend.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { fullPathHash = current.TryGetValue(layerIndex, out int h) ? h : 0 };
        /// <summary>
        /// Always an empty state with a hash of 0 here.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) { current[layer] = stateHashName; }
    }
    public struct AnimatorStateInfo { public int fullPathHash; }
    public class AnimatorControllerParameter { public string name; }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The pivot and pixelsPerUnit arguments are ignored here, and the sprite simply takes the
        /// texture's name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
        /// <summary>
        /// The extrude and meshType arguments are ignored here, and only the border is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => new Sprite { texture = texture, rect = rect, border = border, name = texture?.name ?? "" };
    }
    public enum SpriteMeshType { FullRect, Tight }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8_SRGB = 1, R8G8B8A8_SRGB = 8, R8G8B8_UNorm = 2, R8G8B8A8_UNorm = 4, B8G8R8A8_SRGB = 59 }
}

namespace UnityEngine.Rendering
{
    // Stand-in for Unity's rendering enums.
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    // Stand-in for Unity's GPU readback: the pixels are read at once and handed to the callback.
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] Data;
        public bool hasError => Data == null;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => new Unity.Collections.NativeArray<T>((T[])(object)Data);
    }
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, System.Action<AsyncGPUReadbackRequest> callback)
        {
            // The copy is rescaled into an RGBA32 texture, so the data always holds 4 bytes per
            // pixel whatever the source format is.
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            t.CopyScaled(src);
            var req = new AsyncGPUReadbackRequest { Data = t.GetRawTextureData(), width = src.width, height = src.height };
            callback(req);
            return req;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    // Stand-in for HDRP's per-camera and per-light data components.
    public sealed class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }
        public enum ClearColorMode { Sky, Color, None }
        public AntialiasingMode antialiasing { get; set; }
        public ClearColorMode clearColorMode { get; set; }
        public Color backgroundColorHDR { get; set; }
        public bool customRenderingSettings { get; set; }
        public bool hasPersistentHistory { get; set; }
        public bool stopNaNs { get; set; }
        public bool dithering { get; set; }
        public bool allowDynamicResolution { get; set; }
        public void CopyTo(HDAdditionalCameraData data)
        {
            data.antialiasing = antialiasing; data.clearColorMode = clearColorMode; data.backgroundColorHDR = backgroundColorHDR;
            data.customRenderingSettings = customRenderingSettings; data.hasPersistentHistory = hasPersistentHistory;
            data.stopNaNs = stopNaNs; data.dithering = dithering; data.allowDynamicResolution = allowDynamicResolution;
        }
    }
    public sealed class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        /// <summary>
        /// Only sets the stored value here, with none of the unit conversion HDRP applies to a
        /// light's intensity.
        /// </summary>
        public void SetIntensity(float v) { intensity = v; }
    }
}
