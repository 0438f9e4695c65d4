/*
 * Stand-in for the Unity engine (not the engine's code): cameras, meshes, materials, lights,
 * textures, fonts and the render settings. Nothing is drawn: cameras leave their target
 * blank; meshes keep their data (colliders read it); textures keep pixels in memory and encode
 * PNG and JPEG through StbImageWriteSharp and decode through StbImageSharp. Settings whose values
 * nothing reads back are kept and do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main => EngineLoop.AllComponents().OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        float? aspectOverride;
        public float aspect
        {
            get => aspectOverride ?? (targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width * rect.width / Math.Max(1f, Screen.height * rect.height));
            set => aspectOverride = value;
        }
        Matrix4x4? projection;
        public Matrix4x4 projectionMatrix
        {
            get => projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => projection = value;
        }
        public void ResetProjectionMatrix() => projection = null;
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            backgroundColor = other.backgroundColor; clearFlags = other.clearFlags; cullingMask = other.cullingMask;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling;
            rect = other.rect; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        /// <summary>Renders into the target: nothing is drawn, so the target keeps the clear colour.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            targetTexture.Create();
            if (clearFlags == CameraClearFlags.SolidColor) targetTexture.Clear(backgroundColor);
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub, even one that does not exist, unlike Unity,
        /// where Shader.Find returns null when no shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
            enableInstancing = source.enableInstancing;
            renderQueue = source.renderQueue;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => properties.TryGetValue("_MainTex_ST", out object v) ? (Vector2)v : Vector2.one; set => properties["_MainTex_ST"] = value; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; } = 2000;
        public void SetColor(string property, Color value) => properties[property] = value;
        public Color GetColor(string property) => properties.TryGetValue(property, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string property, float value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public void SetInt(string property, int value) => properties[property] = (float)value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        /// <summary>
        /// In this stub, reading material gives the shared material itself. In Unity, reading
        /// renderer.material makes a copy of the material for this renderer, so changes made
        /// through it do not reach other renderers.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value ?? new Material[0]; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        /// <summary>World-space box around the mesh (or the object's point when it has none).</summary>
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                return mesh.WorldBounds(transform.localToWorldMatrix);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// In this stub, reading mesh gives the shared mesh itself. In Unity, reading
        /// MeshFilter.mesh makes a copy of a shared mesh for this filter, so edits through it do
        /// not change other objects.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
        public int subMeshIndex { get; set; }
    }

    /// <summary>Vertices, normals, uvs and triangles per sub-mesh, with bounds.</summary>
    public class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        Vector3[] normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Color[] colorArray = new Color[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => vertexArray.Length;

        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set { vertexArray = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = (Color[])(value ?? new Color[0]).Clone(); }
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshes.Clear(); subMeshes.Add((int[])(value ?? new int[0]).Clone()); }
        }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); while (subMeshes.Count > value && value > 0) subMeshes.RemoveAt(subMeshes.Count - 1); }
        }
        public void SetTriangles(List<int> indices, int subMesh) => SetTriangles(indices.ToArray(), subMesh);
        public void SetTriangles(int[] indices, int subMesh)
        {
            subMeshCount = Math.Max(subMeshCount, subMesh + 1);
            subMeshes[subMesh] = (int[])indices.Clone();
        }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();
        /// <summary>
        /// In this stub, only channel 0 is kept and any other channel's list is dropped, unlike
        /// Unity, which stores the extra uv channels and gives them back through GetUVs.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) { if (channel == 0) uv = list.ToArray(); }
        public void Clear()
        {
            vertexArray = new Vector3[0]; normalArray = new Vector3[0]; uvArray = new Vector2[0]; colorArray = new Color[0];
            subMeshes.Clear(); subMeshes.Add(new int[0]); bounds = default;
        }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Vector3 lo = vertexArray[0], hi = vertexArray[0];
            foreach (Vector3 v in vertexArray) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) / 2f, hi - lo);
        }
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertexArray.Length];
            foreach (int[] sub in subMeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 a = vertexArray[sub[i]], b = vertexArray[sub[i + 1]], c = vertexArray[sub[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sum[sub[i]] += n; sum[sub[i + 1]] += n; sum[sub[i + 2]] += n;
                }
            normalArray = sum.Select(n => n.normalized).ToArray();
        }
        /// <summary>
        /// In this stub, only the isReadable flag changes and the data stays in memory. Unity
        /// uploads the data to the GPU and, when asked, frees the copy the script could read.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uvs = new List<Vector2>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            foreach (CombineInstance c in combine)
            {
                if (c.mesh == null) continue;
                int offset = v.Count;
                Matrix4x4 m = useMatrices ? c.transform : Matrix4x4.identity;
                v.AddRange(c.mesh.vertexArray.Select(p => m.MultiplyPoint3x4(p)));
                n.AddRange(c.mesh.normalArray.Length == c.mesh.vertexArray.Length
                    ? c.mesh.normalArray.Select(x => m.MultiplyVector(x).normalized)
                    : Enumerable.Repeat(Vector3.up, c.mesh.vertexArray.Length));
                uvs.AddRange(c.mesh.uvArray.Length == c.mesh.vertexArray.Length ? c.mesh.uvArray : new Vector2[c.mesh.vertexArray.Length]);
                int[] tris = c.mesh.subMeshes[Math.Min(c.subMeshIndex, c.mesh.subMeshes.Count - 1)].Select(i => i + offset).ToArray();
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            vertexArray = v.ToArray(); normalArray = n.ToArray(); uvArray = uvs.ToArray();
            subMeshes.Clear();
            if (mergeSubMeshes) subMeshes.Add(merged.ToArray()); else subMeshes.AddRange(subs);
            if (subMeshes.Count == 0) subMeshes.Add(new int[0]);
            RecalculateBounds();
        }

        internal Mesh Copy()
        {
            var copy = new Mesh { name = name + " (Clone)", indexFormat = indexFormat };
            copy.vertexArray = (Vector3[])vertexArray.Clone(); copy.normalArray = (Vector3[])normalArray.Clone();
            copy.uvArray = (Vector2[])uvArray.Clone(); copy.colorArray = (Color[])colorArray.Clone();
            copy.subMeshes.Clear(); copy.subMeshes.AddRange(subMeshes.Select(s => (int[])s.Clone()));
            copy.bounds = bounds;
            return copy;
        }

        internal Bounds WorldBounds(Matrix4x4 m)
        {
            Vector3 first = m.MultiplyPoint3x4(vertexArray[0]);
            var b = new Bounds(first, Vector3.zero);
            foreach (Vector3 p in vertexArray) b.Encapsulate(m.MultiplyPoint3x4(p));
            return b;
        }

        internal Vector3[] VertexData => vertexArray;
        internal IEnumerable<int> AllTriangles => subMeshes.SelectMany(s => s);

        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        /// <summary>The built-in shapes: unit cube, sphere of diameter 1, cylinder 2 high and 1 across.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out Mesh cached) && cached) return cached;
            var mesh = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                case PrimitiveType.Capsule:
                    const int rings = 8, segments = 12;
                    for (int r = 0; r <= rings; r++)
                        for (int s = 0; s <= segments; s++)
                        {
                            float phi = Mathf.PI * r / rings, theta = 2 * Mathf.PI * s / segments;
                            var p = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta)) * 0.5f;
                            if (type == PrimitiveType.Capsule) p.y += p.y > 0 ? 0.5f : -0.5f;
                            v.Add(p);
                        }
                    for (int r = 0; r < rings; r++)
                        for (int s = 0; s < segments; s++)
                        {
                            int a = r * (segments + 1) + s, b = a + segments + 1;
                            t.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                        }
                    break;
                case PrimitiveType.Cylinder:
                    const int sides = 16;
                    for (int s = 0; s <= sides; s++)
                    {
                        float theta = 2 * Mathf.PI * s / sides;
                        v.Add(new Vector3(Mathf.Cos(theta) * .5f, -1f, Mathf.Sin(theta) * .5f));
                        v.Add(new Vector3(Mathf.Cos(theta) * .5f, 1f, Mathf.Sin(theta) * .5f));
                    }
                    for (int s = 0; s < sides; s++) { int a = s * 2; t.AddRange(new[] { a, a + 1, a + 2, a + 2, a + 1, a + 3 }); }
                    int bottom = v.Count; v.Add(new Vector3(0, -1f, 0)); int top = v.Count; v.Add(new Vector3(0, 1f, 0));
                    for (int s = 0; s < sides; s++) { t.AddRange(new[] { bottom, s * 2, s * 2 + 2 }); t.AddRange(new[] { top, s * 2 + 3, s * 2 + 1 }); }
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    float h = type == PrimitiveType.Plane ? 5f : .5f;
                    v.AddRange(type == PrimitiveType.Plane
                        ? new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h) }
                        : new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0) });
                    t.AddRange(new[] { 0, 2, 1, 2, 3, 1 });
                    break;
                default:
                    for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -.5f : .5f, (i & 2) == 0 ? -.5f : .5f, (i & 4) == 0 ? -.5f : .5f));
                    t.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
                    break;
            }
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            mesh.uv = new Vector2[v.Count];
            mesh.RecalculateNormals();
            primitives[type] = mesh;
            return mesh;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        internal Color32[] pixels = new Color32[0];
        internal void Clear(Color color)
        {
            Color32 c = color;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
        }
    }

    /// <summary>Pixels in memory, rows from the bottom up as in the engine.</summary>
    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// In this stub, out-of-range coordinates are always clamped, whatever wrapMode says. Unity
        /// clamps or repeats them by the texture's wrap mode: with Repeat, x = width reads column
        /// 0, not the last column.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Both Apply overloads are empty in this stub, as the pixels already live in memory. In
        /// Unity, Apply uploads the changed pixels to the GPU, and makeNoLongerReadable frees the
        /// copy the script could read.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        /// <summary>Copies pixels of the active render texture (blank, as nothing is drawn) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture active = RenderTexture.active;
            // A render texture not yet created is created on first use, as the engine does.
            active?.Create();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = active != null && sx < active.width && sy < active.height
                        ? active.pixels[sy * active.width + sx] : new Color32(0, 0, 0, 255);
                }
        }

        void Components(out StbImageWriteSharp.ColorComponents components, out int channels)
        {
            bool alpha = format != TextureFormat.RGB24;
            components = alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            channels = alpha ? 4 : 3;
        }

        /// <summary>Rows top-down for the encoders.</summary>
        byte[] TopDown(int channels)
        {
            var data = new byte[width * height * channels];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 p = pixels[(height - 1 - y) * width + x];
                    int o = (y * width + x) * channels;
                    data[o] = p.r; data[o + 1] = p.g; data[o + 2] = p.b;
                    if (channels == 4) data[o + 3] = p.a;
                }
            return data;
        }

        public byte[] EncodeToPNG()
        {
            Components(out var components, out int channels);
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(TopDown(channels), width, height, components, stream);
            return stream.ToArray();
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(TopDown(3), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
            return stream.ToArray();
        }

        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            // In this stub, every image ends up RGBA32, and markNonReadable is ignored. In Unity,
            // LoadImage gives RGB24 for JPG data and ARGB32 for PNG data.
            width = image.Width; height = image.Height; format = TextureFormat.RGBA32;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int o = (y * width + x) * 4;
                    pixels[(height - 1 - y) * width + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
                }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        bool created;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; private set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public bool Create()
        {
            if (!created) { pixels = new Color32[width * height]; Clear(Color.black); created = true; }
            return true;
        }
        public bool IsCreated() => created;
        public void Release() { created = false; pixels = new Color32[0]; }
        internal override void OnDestroyed() => Release();
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            // In this stub, each call makes and creates a new texture and nothing is pooled. Unity
            // keeps a pool and may hand back a released texture of the same size and format.
            var texture = new RenderTexture(width, height, depth, format);
            texture.Create();
            return texture;
        }
        /// <summary>
        /// In this stub, releasing only drops the pixels. The texture is not kept for reuse by a
        /// later GetTemporary call, as Unity's pool would keep it.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture texture) => texture?.Release();
    }

    public class Font : Object
    {
        readonly string path;
        readonly Func<char, bool> covers;
        public Font() { }
        public Font(string name)
        {
            path = name; this.name = Path.GetFileNameWithoutExtension(name);
        }
        Font(string name, Func<char, bool> covers) { this.name = name; this.covers = covers; }
        /// <summary>Nothing is drawn: a font covers the characters its name suggests (CJK fonts cover CJK).</summary>
        public bool HasCharacter(char c) => covers?.Invoke(c) ?? (c < 0x2E80 || (path != null && File.Exists(path)));
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) =>
            new Font(fontNames.FirstOrDefault() ?? "Sans", c => true);
        public static Font CreateDynamicFontFromOSFont(string fontName, int size) => CreateDynamicFontFromOSFont(new[] { fontName }, size);
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
    }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static int vSyncCount { get; set; } = 1;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        /// <summary>
        /// In this stub, each read gives a new, empty struct, so values set on a module are lost.
        /// In Unity, modules write through to their particle system, so main.startSpeed = 5 changes
        /// the system. Play and Stop here only flip isPlaying; no particles are emitted.
        /// </summary>
        public MainModule main => new MainModule();
        public EmissionModule emission => new EmissionModule();
        public ShapeModule shape => new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule();
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float value) { constant = value; }
            public static implicit operator MinMaxCurve(float value) => new MinMaxCurve(value);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color c) { color = c; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public struct MainModule
        {
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxGradient startColor { get; set; }
            public int maxParticles { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
        }
        public struct EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }
            public bool enabled { get; set; }
        }
        public struct ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 scale { get; set; }
            public bool enabled { get; set; }
        }
        public struct VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Cone = 4 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum GraphicsDeviceType { OpenGLCore = 17, Null = 4, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public static class OnDemandRendering
    {
        public static int renderFrameInterval { get; set; } = 1;
        public static bool willCurrentFrameRender => renderFrameInterval <= 1 || Time.frameCount % renderFrameInterval == 0;
    }

    public static class SplashScreen
    {
        /// <summary>
        /// Always true in this stub, unlike Unity, where this stays false while the splash screen
        /// is still showing.
        /// </summary>
        public static bool isFinished => true;
    }
}
