// Stand-in for Unity's renderers, materials, lights and audio (plain: nothing is drawn or heard). Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's renderers, materials and lights in memory: renderers hold a material array
    /// and a copied property block, and materials hold dictionaries of the values set on them, but
    /// nothing is drawn or heard. ShadowCastingMode has only Off and On here, unlike Unity's, which
    /// also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum LightType { Spot, Point }
    public enum LightShadows { None }
    public enum LightRenderMode { Auto }
    public enum LineAlignment { View, TransformZ }

    public class Renderer : Component
    {
        [SerializeField] private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>
        /// A box centred on the transform and sized by its lossy scale, unlike Unity, where bounds
        /// is the world-space box around the renderer's mesh or particles.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (_block != null) properties.CopyFrom(_block);
        }

        /// <summary>
        /// A null block throws here at CopyFrom, unlike Unity, where passing null removes the
        /// property block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private List<ParticleSystemVertexStream> _streams = new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal,
            ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV,
        };

        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public ParticleSystemRenderSpace alignment { get; set; }
        [field: SerializeField] public float sortingFudge { get; set; }
        [field: SerializeField] public ParticleSystemSortMode sortMode { get; set; }

        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            streams.Clear();
            streams.AddRange(_streams);
        }

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) =>
            _streams = new List<ParticleSystemVertexStream>(streams);
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] _positions = new Vector3[0];

        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public LineAlignment alignment { get; set; }
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;

        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Mathf.Max(0, value)); }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;

        public void Clear() => _colors.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] Standard =
            { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_BumpMap", "_Metallic", "_Glossiness" };

        internal readonly string[] properties;

        private Shader(string name)
        {
            this.name = name;
            properties = name switch
            {
                "Custom/Creature" => [.. Standard, "_Hue", "_Saturation", "_Value"],
                "Particles/Standard Unlit" => ["_Color", "_MainTex", "_EmissionColor"],
                _ => Standard,
            };
        }

        // any name is found
        public static Shader Find(string name) => new Shader(name);
    }

    public class Material : Object
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
            _floats = new Dictionary<string, float>(source._floats);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Color color => GetColor("_Color");
        public Texture mainTexture => GetTexture("_MainTex");

        public bool HasProperty(string name) =>
            (shader != null && Array.IndexOf(shader.properties, name) >= 0) ||
            _colors.ContainsKey(name) || _textures.ContainsKey(name) || _floats.ContainsKey(name);

        public Color GetColor(string name) =>
            _colors.TryGetValue(name, out var c) ? c : name is "_Color" or "_TintColor" ? Color.white : Color.black;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; }
        [field: SerializeField] public LightRenderMode renderMode { get; set; }
        [field: SerializeField] public int cullingMask { get; set; } = -1;
    }

    /// <summary>
    /// Has no members, so nothing can be played or set on it here, unlike Unity's AudioSource.
    /// </summary>
    public sealed class AudioSource : Behaviour { }
}
