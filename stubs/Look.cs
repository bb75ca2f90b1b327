// Stand-in for Unity's look: textures, sprites, materials, shaders, renderers, particles, trails and the Animator.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false) => Reinitialize(width, height);

        public void Reinitialize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// Apply does nothing here; in Unity it uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Reads a PNG's size from its header; the pixels stay blank.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Only the PNG signature is accepted, so JPEG data gives false here, while Unity's
            // LoadImage decodes both PNG and JPEG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.Reinitialize(Int(16), Int(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public sealed class Shader : Object
    {
        private static readonly string[] BuiltIn = { "Standard", "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default" };
        private static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();

        internal Shader(string name) => this.name = name;

        /// <summary>Unity's built-in shaders only; any other name gives null.</summary>
        public static Shader Find(string name)
        {
            if (!BuiltIn.Contains(name)) return null;
            if (!_found.TryGetValue(name, out Shader shader)) _found[name] = shader = new Shader(name);
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Shader shader { get; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// HasProperty is true only for a property set earlier on this material; Unity answers from
        /// the properties the shader declares, set or not.
        /// </summary>
        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public void SetColor(string property, Color value) => _properties[property] = value;
        public Color GetColor(string property) => _properties.TryGetValue(property, out object v) ? (Color)v : default(Color);
        public void SetFloat(string property, float value) => _properties[property] = value;
        public float GetFloat(string property) => _properties.TryGetValue(property, out object v) ? (float)v : 0f;
        public void SetTexture(string property, Texture value) => _properties[property] = value;
        public Texture GetTexture(string property) => _properties.TryGetValue(property, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class Collider : Component { }

    public class CapsuleCollider : Collider
    {
        public float radius;
        public float height;
        public int direction;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas)
        {
            colorKeys = colors;
            alphaKeys = alphas;
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public class TrailRenderer : Renderer
    {
        public float time;
        public float minVertexDistance;
        public AnimationCurve widthCurve;
        public Gradient colorGradient;
        public bool emitting = true;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }

    /// <summary>Holds what is set; nothing is simulated or drawn.</summary>
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) => mode = ParticleSystemCurveMode.Constant;
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct MainModule
        {
            internal ParticleSystem ps;
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => ps.bursts = bursts;
        }

        public struct ShapeModule
        {
            internal ParticleSystem ps;
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
            public float radiusThickness { get => ps.radiusThickness; set => ps.radiusThickness = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.colorEnabled; set => ps.colorEnabled = value; }
            public MinMaxGradient color { get => ps.colorOverLifetime_; set => ps.colorOverLifetime_ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.sizeEnabled; set => ps.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.sizeOverLifetime_; set => ps.sizeOverLifetime_ = value; }
        }

        private float duration = 5f;
        private bool loop = true, playOnAwake = true, colorEnabled, sizeEnabled;
        private MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier, rateOverTime = 10f, sizeOverLifetime_;
        private MinMaxGradient startColor = Color.white, colorOverLifetime_;
        private ParticleSystemSimulationSpace simulationSpace;
        private int maxParticles = 1000;
        private Burst[] bursts = new Burst[0];
        private ParticleSystemShapeType shapeType;
        private float shapeRadius = 1f, radiusThickness = 1f;

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { ps = this };

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        /// <summary>Adding a system adds its renderer; a new system plays on awake.</summary>
        internal override void Added()
        {
            if (!gameObject.GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            isPlaying = isEmitting = playOnAwake;
        }

        /// <summary>
        /// Only this system starts; Unity's Play() also plays child systems by default.
        /// </summary>
        public void Play() => isPlaying = isEmitting = true;

        /// <summary>
        /// withChildren is ignored here; Unity also stops child systems when it is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isEmitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) isPlaying = false;
        }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
    }

    public class Animator : Behaviour
    {
        private struct Layer
        {
            public string name;
            public string[] states;
            public int current;
            public float weight;
            public float transitionEnd;
            public float clipEnd;
        }

        /// <summary>Every clip lasts this long at speed 1; then the layer goes back to Empty.</summary>
        private const float ClipLength = 0.5f;

        private Layer[] _layers = new Layer[0];
        private Dictionary<int, float> _floats;

        /// <summary>A stable hash of a name (FNV-1a).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        internal void AddLayer(string layerName, params string[] states) =>
            _layers = _layers.Concat(new[] { new Layer { name = layerName, states = states, weight = _layers.Length == 0 ? 1f : 0f } }).ToArray();

        public int layerCount => _layers.Length;
        public string GetLayerName(int layer) => _layers[layer].name;
        public string GetCurrentStateName(int layer) => _layers[layer].states.Length > 0 ? _layers[layer].states[_layers[layer].current] : "";
        public int GetLayerIndex(string layerName) => Array.FindIndex(_layers, l => l.name == layerName);
        public bool HasState(int layer, int stateHash) => layer >= 0 && layer < _layers.Length && StateIndex(layer, stateHash) >= 0;
        private int StateIndex(int layer, int stateHash) => Array.FindIndex(_layers[layer].states, s => StringToHash(s) == stateHash);

        public float GetLayerWeight(int layer) => _layers[layer].weight;
        public void SetLayerWeight(int layer, float weight) => _layers[layer].weight = weight;

        public void SetFloat(int id, float value) => Floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public float GetFloat(int id) => Floats.TryGetValue(id, out float v) ? v : 0f;
        private Dictionary<int, float> Floats => _floats ?? (_floats = new Dictionary<int, float>());

        public void Play(string stateName, int layer, float normalizedTime)
        {
            int index = layer >= 0 && layer < _layers.Length ? StateIndex(layer, StringToHash(stateName)) : -1;
            // normalizedTime is ignored and every clip starts from its beginning; Unity starts the
            // state at that fraction of its length.
            if (index < 0) return;
            _layers[layer].current = index;
            _layers[layer].transitionEnd = 0f;
            float speed = GetFloat(StringToHash("attackRate"));
            // Clip speed comes from the float named attackRate here, read by name; in Unity a
            // state's speed comes from the controller's own settings.
            _layers[layer].clipEnd = Time.time + ClipLength / (speed > 0f ? speed : 1f);
        }

        private void Update()
        {
            for (int i = 0; i < _layers.Length; i++)
            {
                int empty = StateIndex(i, StringToHash("Empty"));
                if (empty >= 0 && _layers[i].current != empty && Time.time >= _layers[i].clipEnd)
                {
                    _layers[i].current = empty;
                    _layers[i].transitionEnd = Time.time + 0.1f;
                }
            }
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer)
        {
            // The layer switches to the new state at once, so GetCurrentAnimatorStateInfo already
            // names it during the fade; Unity keeps reporting the old state as current until the
            // transition ends.
            Play(stateName, layer, 0f);
            if (layer >= 0 && layer < _layers.Length) _layers[layer].transitionEnd = Time.time + fixedTransitionDuration;
        }

        public bool IsInTransition(int layer) => Time.time < _layers[layer].transitionEnd;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) =>
            new AnimatorStateInfo { shortNameHash = StringToHash(GetCurrentStateName(layer)) };
    }
}
