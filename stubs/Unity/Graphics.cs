// Stand-in for the Unity engine: textures, meshes, materials, renderers, cameras and lights.
// Textures hold real pixels (PNG in and out); nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7, DefaultHDR = 9 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _px;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            Resize(width, height);
            this.format = format;
        }
        void Resize(int w, int h) { base.width = w; base.height = h; _px = new Color32[w * h]; }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whereas Unity clamps or
        /// repeats them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Returns the single nearest pixel, whereas Unity blends the four surrounding pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height));
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = c; }
        public Color[] GetPixels() => _px.Select(c => (Color)c).ToArray();
        public Color32[] GetPixels32() => (Color32[])_px.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < _px.Length && i < colors.Length; i++) _px[i] = colors[i]; }
        public void SetPixels(int x, int y, int w, int h, Color[] colors)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]);
        }
        public void SetPixels32(int x, int y, int w, int h, Color32[] colors)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]);
        }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, _px, Math.Min(colors.Length, _px.Length)); }
        public void SetPixelData(byte[] data, int mip) { for (int i = 0; i < _px.Length && i * 4 + 3 < data.Length; i++) _px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]); }
        /// <summary>
        /// Does nothing because pixels are read straight from the array, whereas Unity uploads the
        /// changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { Resize(w, h); return true; }

        /// <summary>Copies from the active render texture (which holds no drawing here) into the pixels.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, src != null ? src.Pixels.GetPixel((int)source.x + x, (int)source.y + y) : Color.black);
        }

        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) { var c = _px[y * width + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, width); BigEndian(ihdr, 4, height); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>Decodes an 8-bit, non-interlaced PNG (grey, RGB, palette, grey+alpha, RGBA).</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80) return false;
            int w = 0, h = 0, type = 0, depth = 0, interlace = 0; byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = ReadBig(data, p); string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                if (p + 12 + len > data.Length) return false;
                if (kind == "IHDR") { w = ReadBig(data, p + 8); h = ReadBig(data, p + 12); depth = data[p + 16]; type = data[p + 17]; interlace = data[p + 20]; }
                else if (kind == "PLTE") palette = data.Skip(p + 8).Take(len).ToArray();
                else if (kind == "tRNS") alpha = data.Skip(p + 8).Take(len).ToArray();
                else if (kind == "IDAT") idat.Write(data, p + 8, len);
                p += 12 + len;
            }
            int bpp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || depth != 8 || bpp == 0 || interlace != 0) return false;
            byte[] raw;
            try { idat.Position = 0; using var zs = new ZLibStream(idat, CompressionMode.Decompress); var o = new MemoryStream(); zs.CopyTo(o); raw = o.ToArray(); }
            catch (InvalidDataException) { return false; }
            int stride = w * bpp;
            if (raw.Length < h * (stride + 1)) return false;
            var prev = new byte[stride]; var cur = new byte[stride];
            Resize(w, h);
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)]; Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int pr = a + b - c, pa = Math.Abs(pr - a), pb = Math.Abs(pr - b), pc = Math.Abs(pr - c);
                    cur[i] = (byte)(cur[i] + f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
                }
                for (int x = 0; x < w; x++)
                {
                    int i = x * bpp; Color32 px;
                    if (type == 0) px = new Color32(cur[i], cur[i], cur[i], 255);
                    else if (type == 4) px = new Color32(cur[i], cur[i], cur[i], cur[i + 1]);
                    else if (type == 2) px = new Color32(cur[i], cur[i + 1], cur[i + 2], 255);
                    else if (type == 6) px = new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]);
                    else { int k = cur[i]; px = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], alpha != null && k < alpha.Length ? alpha[k] : (byte)255); }
                    _px[(h - 1 - y) * w + x] = px;
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }
        static int ReadBig(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        static void BigEndian(byte[] b, int i, int v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
        static void Chunk(Stream s, string kind, byte[] body)
        {
            var head = new byte[8]; BigEndian(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
            s.Write(head); s.Write(body);
            var crc = new byte[4]; BigEndian(crc, 0, (int)Crc(head.Skip(4).Concat(body)));
            s.Write(crc);
        }
        static uint Crc(IEnumerable<byte> bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in bytes) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            return ~c;
        }
        internal override Object Clone() { var t = (Texture2D)base.Clone(); t._px = (Color32[])_px.Clone(); return t; }
    }

    public class RenderTexture : Texture
    {
        internal Texture2D Pixels;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
            Pixels = new Texture2D(width, height);
        }
        /// <summary>
        /// Always reports success, and Release frees nothing, because no GPU resource exists.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary does nothing, whereas Unity pools and
        /// reuses temporary textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0) => new RenderTexture(width, height, depth);
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        /// <summary>
        /// A name that matches no shader still gives a new Shader here, whereas Unity returns null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { lock (Ids) { if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1; return id; } }
        internal static string NameOf(int id) { lock (Ids) return Ids.FirstOrDefault(p => p.Value == id).Key; }
    }

    /// <summary>Keeps property values by name; nothing is drawn.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => Values[n] = c;
        public void SetColor(int id, Color c) => Values[Shader.NameOf(id)] = c;
        public void SetFloat(string n, float v) => Values[n] = v;
        public void SetFloat(int id, float v) => Values[Shader.NameOf(id)] = v;
        public void SetTexture(string n, Texture t) => Values[n] = t;
        public void SetTexture(int id, Texture t) => Values[Shader.NameOf(id)] = t;
        public void SetVector(int id, Vector4 v) => Values[Shader.NameOf(id)] = v;
        public void Clear() => Values.Clear();
        public bool isEmpty => Values.Count == 0;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; foreach (var p in source._values) _values[p.Key] = p.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string n, Color c) => _values[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string n) => _values.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float v) => _values[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string n) => _values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string n, int v) => _values[n] = (float)v;
        public void SetTexture(string n, Texture t) => _values[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
        public Texture GetTexture(string n) => _values.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => _values[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        /// <summary>
        /// Always true here, whereas Unity answers true only when the material's shader declares
        /// the property.
        /// </summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int id) => true;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public Rendering.IndexFormat indexFormat { get; set; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); }
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetColors(List<Color32> v) => colors = v.Select(c => (Color)c).ToArray();
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        public bool isReadable => true;
        /// <summary>
        /// Fixed at 1, and both SetTriangles overloads ignore the submesh index, whereas Unity
        /// keeps a separate index list for each submesh.
        /// </summary>
        public int subMeshCount => 1;
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        /// <summary>
        /// Only resizes the array to zero vectors and computes nothing, whereas Unity derives
        /// normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { if (normals.Length != vertices.Length) normals = new Vector3[vertices.Length]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void MarkDynamic() { }
        internal override Object Clone()
        {
            var m = (Mesh)base.Clone();
            m.vertices = (Vector3[])vertices.Clone(); m.normals = (Vector3[])normals.Clone(); m.uv = (Vector2[])uv.Clone();
            m.colors = (Color[])colors.Clone(); m.triangles = (int[])triangles.Clone();
            return m;
        }
    }

    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public Vector4 GetColumn(int i) => i == 0 ? new Vector4(m00, m10, m20, m30) : i == 1 ? new Vector4(m01, m11, m21, m31)
            : i == 2 ? new Vector4(m02, m12, m22, m32) : new Vector4(m03, m13, m23, m33);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, whereas Unity's mesh getter gives the filter its own
        /// copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        bool _enabled = true;
        MaterialPropertyBlock _block;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isVisible => _enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Returns the shared material itself, whereas Unity's material getter creates a
        /// per-renderer copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        /// <summary>
        /// A zero-size box at the transform position, whereas Unity gives the world-space box
        /// around the rendered mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public void SetPropertyBlock(MaterialPropertyBlock b) => _block = b;
        public void GetPropertyBlock(MaterialPropertyBlock b)
        {
            b.Clear();
            if (_block != null) foreach (var p in _block.Values) b.Values[p.Key] = p.Value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
        /// <summary>
        /// Copies vertices and triangles without applying any bone deformation, whereas Unity bakes
        /// the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh m) { m.vertices = sharedMesh?.vertices ?? new Vector3[0]; m.triangles = sharedMesh?.triangles ?? new int[0]; }
    }

    public class Collider : Component { public bool enabled { get; set; } = true; public bool isTrigger { get; set; } }
    public class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float shadowStrength { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float bounceIntensity { get; set; } = 1f;
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public class Camera : Behaviour
    {
        static readonly List<Camera> All = new List<Camera>();
        public CameraType cameraType { get; set; } = CameraType.Game;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        public Camera() { lock (All) All.Add(this); }
        static Camera[] Enabled() { lock (All) return All.Where(c => c && c.isActiveAndEnabled).ToArray(); }
        public static Camera main => Enabled().FirstOrDefault(c => c.tag == "MainCamera");
        public static Camera[] allCameras => Enabled();
        public static int allCamerasCount => Enabled().Length;
        /// <summary>
        /// Draws nothing, so a target texture keeps whatever Blit last wrote into it.
        /// </summary>
        public void Render() { }

        /// <summary>Perspective (or orthographic) projection into pixels, origin bottom-left, z = depth.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float hh = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z, hw = hh * aspect;
            if (Mathf.Abs(hh) < 1e-6f) hh = hw = 1e-6f;
            return new Vector3((v.x / hw * 0.5f + 0.5f) * pixelWidth, (v.y / hh * 0.5f + 0.5f) * pixelHeight, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var s = WorldToScreenPoint(p);
            return new Vector3(s.x / Mathf.Max(1, pixelWidth), s.y / Mathf.Max(1, pixelHeight), s.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float hh = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z, hw = hh * aspect;
            return transform.position + transform.rotation * new Vector3((v.x - 0.5f) * 2f * hw, (v.y - 0.5f) * 2f * hh, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / Mathf.Max(1, pixelWidth), s.y / Mathf.Max(1, pixelHeight), s.z));
        internal override void DestroyNow() { lock (All) All.Remove(this); base.DestroyNow(); }
    }

    public struct Resolution { public int width, height; public RefreshRate refreshRateRatio; public override string ToString() => width + " x " + height; }
    public struct RefreshRate { public uint numerator, denominator; public double value => denominator == 0 ? 0 : (double)numerator / denominator; }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>
        /// A fixed value here, whereas Unity reports the display's DPI.
        /// </summary>
        public static float dpi => 96f;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 50f;
    }

    public static class Graphics
    {
        /// <summary>Copies pixels between render textures; no shader runs.</summary>
        public static void Blit(Texture src, RenderTexture dst)
        {
            if (dst == null) return;
            var from = src as Texture2D ?? (src as RenderTexture)?.Pixels;
            if (from != null) for (int y = 0; y < dst.height; y++) for (int x = 0; x < dst.width; x++)
                dst.Pixels.SetPixel(x, y, from.GetPixel(x * from.width / Math.Max(1, dst.width), y * from.height / Math.Max(1, dst.height)));
        }
        /// <summary>
        /// The material is ignored and only the nearest-pixel copy above runs, whereas Unity
        /// renders the source through the material's shader.
        /// </summary>
        public static void Blit(Texture src, RenderTexture dst, Material mat) => Blit(src, dst);
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "None (Unity stand-in)";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        /// <summary>
        /// Always 1 here, whereas Unity reports the MSAA sample count the device supports for the
        /// descriptor.
        /// </summary>
        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor d) => 1;
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// A fixed value, whereas Unity reports the machine's installed memory in megabytes.
        /// </summary>
        public static int systemMemorySize => 4096;
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, msaaSamples, depthBufferBits;
        public RenderTextureDescriptor(int width, int height) { this.width = width; this.height = height; msaaSamples = 1; depthBufferBits = 0; }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat format, int depth) : this(width, height) { depthBufferBits = depth; }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static Material skybox { get; set; }
    }

    public struct FrameTiming { public double cpuFrameTime, gpuFrameTime, cpuMainThreadFrameTime, cpuRenderThreadFrameTime; }
    /// <summary>No GPU here: timings are not available, which callers already handle.</summary>
    public static class FrameTimingManager
    {
        /// <summary>
        /// Always false, so callers never receive frame timings, whereas Unity enables this when
        /// the platform supports it.
        /// </summary>
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint count, FrameTiming[] timings) => 0;
    }

    public class Font : Object
    {
        internal string Path;
        public Font() { }
        public Font(string path) { Path = path; }
    }
}
