/*
 * Stand-in for Unity's rendering, particles, audio, animation and immediate-mode GUI (the engine
 * is the host and is not rebuilt). Meshes, materials, textures and renderers keep the data they
 * are given and compute bounds, but nothing is drawn; particles and sounds do nothing visible or
 * audible. PNG files are checked and sized from their header. GUI.Label records each label drawn
 * in the current frame, so the host can show the HUD's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LineTextureMode { Stretch, Tile }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh = 4 }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum HumanBodyBones { Chest = 8, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18 }
    public enum TextAnchor { MiddleLeft = 3, MiddleRight = 5 }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Mesh : Object
    {
        private Vector3[] points = new Vector3[0];
        public IndexFormat indexFormat;
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        /// <summary>
        /// The getter hands back the stored array itself, so writing into the returned array
        /// changes the mesh. Unity's vertices getter returns a copy, which must be assigned back
        /// before the mesh changes.
        /// </summary>
        public Vector3[] vertices { get => points; set => points = value ?? new Vector3[0]; }
        public void MarkDynamic() { }
        public void Clear() { points = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) => points = v.ToArray();
        /// <summary>
        /// The channel argument is ignored, so any channel overwrites the one uv array. Unity keeps
        /// each UV channel separate.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The submesh argument is ignored, and the bounds are left as they were. Unity's
        /// SetTriangles recalculates bounds by default, but here only an explicit RecalculateBounds
        /// call updates them.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = points[0], max = points[0];
            foreach (var p in points)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[points.Length];
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var f = Vector3.Cross(points[triangles[i + 1]] - points[triangles[i]], points[triangles[i + 2]] - points[triangles[i]]);
                for (var k = 0; k < 3; k++) n[triangles[i + k]] += f;
            }
            normals = n.Select(x => x.normalized).ToArray();
        }
    }

    /// <summary>Every shader name resolves: the stand-in renderer accepts them all.</summary>
    public sealed class Shader : Object
    {
        public bool isSupported => true;
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
    }

    /// <summary>The stand-in shader declares every property.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;
        private Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) : this(source.shader)
        {
            foreach (var v in source.values) values[v.Key] = v.Value;
            keywords.UnionWith(source.keywords);
            renderQueue = source.renderQueue;
        }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => values["_MainTex"] = value; }
        public Color color { get => values.TryGetValue("_Color", out var c) ? (Color)c : Color.white; set => values["_Color"] = value; }
        public bool HasProperty(string property) => true;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels = new Color[0];
        private Texture2D() { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public static Texture2D whiteTexture => white ? white : (white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" });
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Accepts PNG data and takes the texture's size from the IHDR header; anything else fails.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only the PNG signature and IHDR size are read, and no pixels are decoded. JPEG data,
            // which Unity's LoadImage also decodes, fails here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.width = Read(16); tex.height = Read(20);
            return tex.width > 0 && tex.height > 0;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        private MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>With no camera drawing, a renderer counts as visible while it is enabled and active.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.colors.Clear(); foreach (var c in block.colors) b.colors[c.Key] = c.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = new MaterialPropertyBlock(); foreach (var c in b.colors) block.colors[c.Key] = c.Value; }
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class TrailRenderer : Renderer
    {
        public float time = 5, startWidth = 1, endWidth = 1, minVertexDistance = .1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;
        public bool emitting = true;
        public AnimationCurve widthCurve = new AnimationCurve();
    }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public float startWidth = 1, endWidth = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices;
        public LineTextureMode textureMode;
        public AnimationCurve widthCurve = new AnimationCurve();
        private Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public AnimationCurve() { keys = new Keyframe[0]; }
    }

    [Serializable]
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    [Serializable]
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    [Serializable]
    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2, velocityScale;
    }

    /// <summary>Keeps its settings; emitted particles are not simulated or drawn.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [SerializeField] private bool loop = true, playOnAwake = true, playing, emissionOn = true, shapeOn = true, colorOn, sizeOn;
        [SerializeField] private float duration = 5, radius = 1;
        [SerializeField] private int maxParticles = 1000;
        [SerializeField] private MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, rateOverTime = 10, size = 1;
        [SerializeField] private MinMaxGradient startColor = Color.white, color = Color.white;
        [SerializeField] private ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        [SerializeField] private ParticleSystemShapeType shapeType;
        [SerializeField] private Vector3 rotation;
        private void OnEnable() { if (playOnAwake) playing = true; }
        public bool isPlaying => playing;
        public void Play() => Play(true);
        public void Play(bool withChildren) { playing = true; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.playing = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { playing = false; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.playing = false; }
        public void Emit(int count) { }
        public void Emit(EmitParams emitParams, int count) { }

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }
        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public Vector3 rotation { get => s.rotation; set => s.rotation = value; }
        }
        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime;
            public Color startColor;
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];
        /// <summary>
        /// This counts every stored value across all channels, so a stereo clip created with 1000
        /// lengthSamples reports 2000. Unity's samples is the per-channel length, which would be
        /// 1000.
        /// </summary>
        public int samples => data.Length;
        public int channels, frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] values, int offsetSamples)
        {
            // offsetSamples is used as a raw index into the interleaved array. Unity counts the
            // offset in per-channel sample frames, so for multi-channel clips the same offset
            // lands elsewhere.
            Array.Copy(values, 0, data, offsetSamples, Math.Min(values.Length, data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>Sources play silently: the stand-in has no audio output.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        private bool playing;
        /// <summary>
        /// This stays true until Stop is called, because no playback ever advances. In Unity it
        /// turns false once a non-looping clip reaches its end.
        /// </summary>
        public bool isPlaying => playing;
        private void OnEnable() { if (playOnAwake && clip) playing = true; }
        public void Play() => playing = clip;
        public void Stop() => playing = false;
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public class Light : Behaviour { }

    /// <summary>The stand-in has no avatars, so no animator is humanoid and bones are found by name.</summary>
    public class Animator : Behaviour
    {
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    public sealed class GUIStyleState { public Color textColor = Color.white; }
    public sealed class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        internal static readonly List<string> drawn = new List<string>();
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>Host side: the labels drawn in the last frame's OnGUI, in order.</summary>
        public static IReadOnlyList<string> Drawn => drawn;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(text);
    }
}
