// Stands in for the Unity engine: meshes, materials, shaders, renderers, textures, cameras (they keep what is set and draw nothing).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];
        int[] m_Triangles = new int[0];
        // uv channels 0..7, each kept as Vector4 (channel 0 read back as .uv)
        readonly Dictionary<int, Vector4[]> uvs = new Dictionary<int, Vector4[]>();
        protected override Object Clone()
        {
            var m = new Mesh { m_Vertices = m_Vertices, m_Normals = m_Normals, m_Tangents = m_Tangents, m_Colors = m_Colors, m_Triangles = m_Triangles, indexFormat = indexFormat, bounds = bounds };
            foreach (var kv in uvs) m.uvs[kv.Key] = kv.Value;
            return m;
        }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
        public Vector2[] uv
        {
            get => uvs.TryGetValue(0, out var u) ? u.Select(v => new Vector2(v.x, v.y)).ToArray() : new Vector2[0];
            set => uvs[0] = (value ?? new Vector2[0]).Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray();
        }
        // Setting the triangles recalculates the bounds, as the engine does.
        public int[] triangles { get => (int[])m_Triangles.Clone(); set { m_Triangles = (int[])(value ?? new int[0]).Clone(); RecalculateBounds(); } }

        public void Clear() { m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0]; m_Triangles = new int[0]; uvs.Clear(); bounds = default; }
        public void SetVertices(List<Vector3> v) => m_Vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => m_Normals = v.ToArray();
        public void SetColors(List<Color> c) => m_Colors = c.ToArray();
        public void SetColors(List<Color32> c) => m_Colors = c.Select(x => (Color)x).ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uvs[channel] = u.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray();
        public void SetUVs(int channel, List<Vector4> u) => uvs[channel] = u.ToArray();
        public void SetTriangles(List<int> t, int submesh) { m_Triangles = t.ToArray(); RecalculateBounds(); }
        public void SetTriangles(int[] t, int submesh) { m_Triangles = (int[])t.Clone(); RecalculateBounds(); }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b;
        }
        /// <summary>
        /// Unlike Unity, which then frees the mesh's CPU copy so that reading vertices or triangles
        /// from a non-readable mesh gives an error, this stub only clears isReadable and every
        /// getter keeps returning the stored arrays.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Vector4> globals = new Dictionary<int, Vector4>();
        // Every shader asked for by name exists here (the host has no asset list to refuse it).
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!known.TryGetValue(name, out var s) || !s) known[name] = s = new Shader { name = name };
            return s;
        }
        // A shader runs where there is a graphics device.
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        public static void SetGlobalVector(string name, Vector4 v) => globals[PropertyToID(name)] = v;
        public static Vector4 GetGlobalVector(string name) => globals.TryGetValue(PropertyToID(name), out var v) ? v : default;
    }

    // Named values, as a material or a property block keeps them.
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        internal void Set(int id, object v) => values[id] = v;
        internal PropertyValues Copy() { var p = new PropertyValues(); foreach (var kv in values) p.values[kv.Key] = kv.Value; return p; }
    }

    public class Material : Object
    {
        PropertyValues props = new PropertyValues();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; props = source.props.Copy(); renderQueue = source.renderQueue; }
        protected override Object Clone() => new Material(this);
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => props.Get(Shader.PropertyToID("_Color"), Color.white); set => props.Set(Shader.PropertyToID("_Color"), value); }
        public Texture mainTexture { get => props.Get<Texture>(Shader.PropertyToID("_MainTex"), null); set => props.Set(Shader.PropertyToID("_MainTex"), value); }
        // A property exists once it is set (the shader's own list is not known here).
        public bool HasProperty(string name) => props.values.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => props.values.ContainsKey(id);
        public void SetFloat(string name, float v) => props.Set(Shader.PropertyToID(name), v);
        public void SetFloat(int id, float v) => props.Set(id, v);
        public float GetFloat(string name) => props.Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int id) => props.Get(id, 0f);
        public void SetInt(string name, int v) => props.Set(Shader.PropertyToID(name), (float)v);
        public void SetInt(int id, int v) => props.Set(id, (float)v);
        public void SetFloatArray(string name, float[] v) => props.Set(Shader.PropertyToID(name), (float[])v.Clone());
        public void SetFloatArray(int id, float[] v) => props.Set(id, (float[])v.Clone());
        public float[] GetFloatArray(int id) => (float[])props.Get<float[]>(id, null)?.Clone();
        public void SetColor(string name, Color c) => props.Set(Shader.PropertyToID(name), c);
        public void SetColor(int id, Color c) => props.Set(id, c);
        public Color GetColor(string name) => props.Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int id) => props.Get(id, default(Color));
        public void SetVector(string name, Vector4 v) => props.Set(Shader.PropertyToID(name), v);
        public void SetVector(int id, Vector4 v) => props.Set(id, v);
        public void SetTexture(string name, Texture t) => props.Set(Shader.PropertyToID(name), t);
        public void SetTexture(int id, Texture t) => props.Set(id, t);
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyValues props = new PropertyValues();
        public void SetFloat(string name, float v) => props.Set(Shader.PropertyToID(name), v);
        public void SetFloat(int id, float v) => props.Set(id, v);
        public float GetFloat(string name) => props.Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int id) => props.Get(id, 0f);
    }

    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        PropertyValues block = new PropertyValues();
        bool owned;
        public bool enabled { get; set; } = true;
        // The engine marks a renderer visible when a camera drew it; nothing is drawn here.
        public bool isVisible => false;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        // The first read of .material gives this renderer its own copy, as the engine does.
        public Material material
        {
            get
            {
                if (!owned && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); owned = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; owned = true; }
        }
        // World bounds of the mesh on this object's MeshFilter.
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix;
                var b = mesh.bounds;
                var w = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return w;
            }
        }
        /// <summary>
        /// Unity accepts null here to clear the renderer's block, while this stub reads
        /// properties.props at once and so throws NullReferenceException on null.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties.props.Copy(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.props = block.Copy(); }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        bool owned;
        // The first read of .mesh gives this filter its own copy, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) { sharedMesh = new Mesh(); owned = true; }
                else if (!owned) { sharedMesh = Object.Instantiate(sharedMesh); owned = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; owned = true; }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RHalf = 15, RFloat = 18, RGBAHalf = 17, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        /// <summary>
        /// The mipChain argument is ignored: the stub holds a single width-by-height level of Color
        /// values whatever the format, while Unity allocates mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color[width * height];
        }
        protected override Object Clone() { var t = (Texture2D)base.Clone(); t.pixels = (Color[])pixels.Clone(); return t; }
        public TextureFormat format { get; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge pixel here, while Unity's
        /// GetPixel follows wrapMode and repeats them when it is Repeat; a zero width or height
        /// makes the index invalid and the read throws.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Empty in this stub, whereas Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply() { }
    }

    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        public Camera() { cameras.Add(this); }
        // The enabled camera tagged MainCamera, as the engine finds it.
        public static Camera main => cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// UsePlayerSettings always resolves to Forward in this stub, while Unity resolves it from
        /// the project's graphics settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        internal override void Gone() { cameras.Remove(this); base.Gone(); }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public static class SystemInfo
    {
        // Null when the host runs without a graphics device (batch mode), as a dedicated server does.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        // Hermite between the keys, held at the ends.
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            if (t >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 1; while (keys[i].time < t) i++;
            Keyframe a = keys[i - 1], b = keys[i];
            float dt = b.time - a.time, u = (t - a.time) / dt, u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * a.value + (u3 - 2 * u2 + u) * dt * a.outTangent + (-2 * u3 + 3 * u2) * b.value + (u3 - u2) * dt * b.inTangent;
        }
    }

    public class AssetBundle : Object
    {
        // Asset bundles are the engine's own format, which this stand-in cannot read: it reads only the placeholder
        // that stands for a bundle whose art is missing (a first line "placeholder asset bundle", then one shader's
        // name a line) and, as the engine does with bytes it cannot read, gives null for anything else.
        const string Placeholder = "placeholder asset bundle";
        string[] shaders;
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var lines = System.Text.Encoding.UTF8.GetString(binary ?? new byte[0]).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return lines.Length > 0 && lines[0] == Placeholder ? new AssetBundle { shaders = lines.Skip(1).ToArray() } : null;
        }
        /// <summary>
        /// Each call makes new Shader objects from the stored names, so two calls give different
        /// instances, unlike Unity, which returns the bundle's already-loaded assets; on a bundle
        /// whose shaders was never set, as from new AssetBundle(), this throws.
        /// </summary>
        public T[] LoadAllAssets<T>() where T : Object =>
            typeof(T) == typeof(Shader) ? shaders.Select(n => (T)(Object)new Shader { name = n }).ToArray() : new T[0];
        /// <summary>
        /// The argument is ignored: Unity with true also destroys every asset loaded from the
        /// bundle, but here shaders returned by LoadAllAssets stay alive.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public static bool isIncremental { get; set; }
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}
