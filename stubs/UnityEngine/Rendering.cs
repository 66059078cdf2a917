// Stand-in for Unity's rendering data types: nothing is drawn; renderers, materials, meshes, lights,
// line/trail settings, gradients and curves keep their values and read them back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }

    public enum LightShadows { None, Hard, Soft }

    public enum LineAlignment { View, TransformZ }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();
        private readonly HashSet<string> _properties;
        internal readonly int defaultRenderQueue;

        static Shader()
        {
            string[] urpSurface = { "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_AlphaClip", "_Cutoff" };
            Register("Universal Render Pipeline/Lit", 2000, Concat(urpSurface, "_BaseColor", "_BaseMap", "_EmissionColor", "_EmissionMap", "_Smoothness", "_Metallic", "_BumpMap", "_OcclusionMap"));
            Register("Universal Render Pipeline/Unlit", 2000, Concat(urpSurface, "_BaseColor", "_BaseMap"));
            Register("Universal Render Pipeline/Particles/Unlit", 2000, Concat(urpSurface, "_BaseColor", "_BaseMap", "_EmissionColor", "_EmissionMap", "_ColorMode"));
            Register("Standard", 2000, "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic", "_BumpMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff");
            Register("Unlit/Color", 2000, "_Color");
            Register("Unlit/Transparent", 3000, "_MainTex");
            Register("Sprites/Default", 3000, "_MainTex", "_Color", "PixelSnap", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha");
        }

        private Shader(string name, int renderQueue, string[] properties)
        {
            this.name = name;
            defaultRenderQueue = renderQueue;
            _properties = new HashSet<string>(properties);
        }

        private static string[] Concat(string[] a, params string[] b)
        {
            var all = new string[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        /// <summary>Makes a shader with the given property names (e.g. a game material's own shader); Find answers for it afterwards.</summary>
        internal static Shader Create(string name, params string[] properties) => Register(name, 2000, properties);

        private static Shader Register(string name, int renderQueue, params string[] properties)
        {
            var shader = new Shader(name, renderQueue, properties);
            Loaded[name] = shader;
            return shader;
        }

        internal bool HasProperty(string propertyName) => _properties.Contains(propertyName);

        public static Shader Find(string name)
        {
            return name != null && Loaded.TryGetValue(name, out Shader shader) && shader ? shader : null;
        }

        public static int PropertyToID(string name)
        {
            lock (PropertyIds)
            {
                if (!PropertyIds.TryGetValue(name, out int id))
                {
                    id = PropertyIds.Count + 1;
                    PropertyIds[name] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
            renderQueue = shader.defaultRenderQueue;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }

        /// <summary>
        /// These always use _Color and _MainTex. Unity maps them to the shader's main colour and
        /// main texture properties, which are _BaseColor and _BaseMap in the Universal Render
        /// Pipeline shaders, so reading color on a URP material gives a different property here.
        /// </summary>
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(string name) => shader != null && shader.HasProperty(name);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>
        /// A colour never set on this material reads as default (all channels zero). Unity returns
        /// the shader's default value for the property instead.
        /// </summary>
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : default;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset float reads as 0 here, not the shader's default value as in Unity.
        /// </summary>
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float f) ? f : 0f;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public bool isEmpty => _colors.Count == 0;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : default;

        public void Clear() => _colors.Clear();

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            _colors.Clear();
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private Material _instance;
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        /// <summary>Like Unity: the first read gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || shared == _instance) return shared;
                _instance = new Material(shared) { name = shared.name + " (Instance)" };
                sharedMaterial = _instance;
                return _instance;
            }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            var kept = new MaterialPropertyBlock();
            kept.CopyFrom(properties);
            _block = kept;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (_block != null) dest.CopyFrom(_block);
            else dest.Clear();
        }

        public bool HasPropertyBlock() => _block != null;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            _materials = (Material[])_materials.Clone();
            _instance = null;
            if (_block != null) SetPropertyBlock(_block);
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }

        /// <summary>
        /// Assigning triangles leaves bounds untouched here; Unity recalculates the bounding volume
        /// when triangles are assigned, so call RecalculateBounds yourself.
        /// </summary>
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value.Clone(); }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set => SetKeys(value, _alphaKeys);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set => SetKeys(_colorKeys, value);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            if (colorKeys == null || alphaKeys == null || colorKeys.Length == 0 || alphaKeys.Length == 0)
                throw new ArgumentException("A gradient needs at least one colour key and one alpha key.");
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Sample(_colorKeys.Length, i => _colorKeys[i].time, i => _colorKeys[i].color, Color.Lerp, time);
            c.a = Sample(_alphaKeys.Length, i => _alphaKeys[i].time, i => _alphaKeys[i].alpha, Mathf.Lerp, time);
            return c;
        }

        internal Gradient Copy()
        {
            var copy = new Gradient();
            copy.SetKeys(_colorKeys, _alphaKeys);
            return copy;
        }

        private static T Sample<T>(int count, Func<int, float> timeAt, Func<int, T> valueAt, Func<T, T, float, T> lerp, float t)
        {
            if (t <= timeAt(0)) return valueAt(0);
            for (int i = 1; i < count; i++)
            {
                if (t <= timeAt(i))
                {
                    float span = timeAt(i) - timeAt(i - 1);
                    return lerp(valueAt(i - 1), valueAt(i), span > 0f ? (t - timeAt(i - 1)) / span : 1f);
                }
            }
            return valueAt(count - 1);
        }
    }

    /// <summary>Keys with flat tangents (all EaseInOut makes), joined by cubic Hermite segments.</summary>
    public class AnimationCurve
    {
        private readonly float[] _times;
        private readonly float[] _values;

        private AnimationCurve(float[] times, float[] values)
        {
            _times = times;
            _values = values;
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd });

        public float Evaluate(float time)
        {
            if (time <= _times[0]) return _values[0];
            for (int i = 1; i < _times.Length; i++)
            {
                if (time <= _times[i])
                {
                    float span = _times[i] - _times[i - 1];
                    float s = span > 0f ? (time - _times[i - 1]) / span : 1f;
                    float h = s * s * (3f - 2f * s);
                    return _values[i - 1] + (_values[i] - _values[i - 1]) * h;
                }
            }
            return _values[_values.Length - 1];
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        private Gradient _colorGradient = new Gradient();

        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Gradient colorGradient { get => _colorGradient.Copy(); set => _colorGradient = value.Copy(); }

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            _colorGradient = _colorGradient.Copy();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Gradient _colorGradient = new Gradient();
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Gradient colorGradient { get => _colorGradient.Copy(); set => _colorGradient = value.Copy(); }

        public Color startColor { get => _colorGradient.Evaluate(0f); set => SetEnds(value, endColor); }
        public Color endColor { get => _colorGradient.Evaluate(1f); set => SetEnds(startColor, value); }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            _colorGradient = _colorGradient.Copy();
            _positions = (Vector3[])_positions.Clone();
        }

        private void SetEnds(Color start, Color end) => _colorGradient.SetKeys(
            new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
            new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
    }
}
