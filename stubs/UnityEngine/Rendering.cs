// Stand-in for the Unity engine's lights, renderers, materials and textures (UnityEngine.dll),
// which can't be had here. Nothing is drawn: materials and property blocks keep their values,
// and textures keep their pixels on the CPU.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public sealed class Light : Behaviour {
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component {
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) {
            MaterialPropertyBlock stored;
            properties.CopyFrom(blocks.TryGetValue(materialIndex, out stored) ? stored : new MaterialPropertyBlock());
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[materialIndex] = copy;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Shader : Object {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        /// <summary>
        /// A name that was never loaded still gives a new shader here, where Unity's Shader.Find
        /// returns null.
        /// </summary>
        public static Shader Find(string name) {
            Shader shader;
            if (!Loaded.TryGetValue(name, out shader)) Loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    /// <summary>
    /// A material has the properties that were set on it.
    /// </summary>
    public sealed class Material : Object {
        private readonly MaterialPropertyBlock values = new MaterialPropertyBlock();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        /// <summary>
        /// Only properties set through this material count; Unity answers from the shader's
        /// declared properties, so a property the shader has but nobody set is reported here as
        /// missing.
        /// </summary>
        public bool HasProperty(string name) { return values.HasColor(name) || values.HasTexture(name); }
        public Color GetColor(string name) { return values.GetColor(name); }
        public void SetColor(string name, Color value) { values.SetColor(name, value); }
        public Texture GetTexture(string name) { return values.GetTexture(name); }
        public void SetTexture(string name, Texture value) { values.SetTexture(name, value); }
    }

    public sealed class MaterialPropertyBlock {
        private readonly Dictionary<string, Color> colours = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public bool HasColor(string name) { return colours.ContainsKey(name); }
        public Color GetColor(string name) { Color value; return colours.TryGetValue(name, out value) ? value : new Color(0f, 0f, 0f, 0f); }
        public void SetColor(string name, Color value) { colours[name] = value; }
        public bool HasTexture(string name) { return textures.ContainsKey(name); }
        public Texture GetTexture(string name) { Texture value; return textures.TryGetValue(name, out value) ? value : null; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }

        internal void CopyFrom(MaterialPropertyBlock other) {
            colours.Clear();
            textures.Clear();
            foreach (var pair in other.colours) colours[pair.Key] = pair.Value;
            foreach (var pair in other.textures) textures[pair.Key] = pair.Value;
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object {
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        protected Texture(int width, int height) {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
    }

    public sealed class Texture2D : Texture {
        private static Texture2D white;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : base(width, height) { }

        public static Texture2D whiteTexture {
            get {
                if (!white) {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors) {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            colors.CopyTo(pixels, 0);
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

        /// <summary>
        /// Copies a rectangle of the active render texture into this texture at destX, destY.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) {
            RenderTexture from = RenderTexture.active;
            if (!from) throw new InvalidOperationException("ReadPixels needs an active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>
        /// There is no GPU to upload to: the pixels stay as they are.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture {
        private RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a fresh texture; Unity hands out pooled render textures and may reuse a
        /// released one with the same settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) {
            return new RenderTexture(width, height) { name = "TempBuffer" };
        }

        /// <summary>
        /// Releasing destroys the texture instead of returning it to a pool as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics {
        /// <summary>
        /// Copies the source's pixels into the target, scaled to its size by nearest sample.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }
}
