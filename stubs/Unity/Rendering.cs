// Stand-in for UnityEngine's assets and rendering objects: textures, sprites, materials, shaders, renderers,
// cameras, lights and particle systems. Nothing is drawn; the values are kept so they can be read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixels(Color[] colors) { if (colors.Length == pixels.Length) pixels = (Color[])colors.Clone(); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>The stand-in has no image decoder, so no image data loads.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data) => false;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect };
    }

    public class Shader : Object
    {
        private static readonly List<string> ids = new List<string>();
        public bool isSupported { get; set; } = true;
        public static int PropertyToID(string name)
        {
            int i = ids.IndexOf(name);
            if (i < 0) { ids.Add(name); i = ids.Count - 1; }
            return i + 1;
        }
        /// <summary>
        /// In this stub Find always returns a new Shader with the given name, unlike Unity, which
        /// returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        [SerializeField] private Shader shaderRef;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) { shaderRef = shader; }
        public Material(Material source)
        {
            shaderRef = source.shaderRef;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
        }
        private Material() { }

        public Shader shader { get => shaderRef; set => shaderRef = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>Stand-in: declares a property the shader has (the content catalog builds materials with it).</summary>
        public void Declare(string property, object value) => values[property] = value;
        /// <summary>
        /// This is true here only for names that were set or declared on this material. Unity
        /// instead asks the shader, so a property the shader defines but nobody has set reads as
        /// missing here.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetColor(int id, Color value) => values[id] = value;
        public void Clear() => values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); foreach (var kv in other.values) values[kv.Key] = kv.Value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// This returns the shared material itself, unlike Unity, whose getter clones it for this
        /// renderer on first use. Writes through it here therefore reach every renderer that shares
        /// the material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock source) => block.CopyFrom(source);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public class Camera : Behaviour
    {
        public DepthTextureMode depthTextureMode;
    }
}
