// Stand-in for Unity's rendering assets: Mesh (bounds from its vertices), Shader (a registry the
// host fills), Material (named properties), MaterialPropertyBlock, Texture2D (keeping its pixels)
// and Sprite, with the rendering enums.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        /// <summary>
        /// These are plain fields, so reading one gives the mesh's own array, where Unity's getters
        /// return a copy.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        /// <summary>
        /// Assigning triangles here leaves bounds as they were, where Unity recalculates bounds on
        /// that assignment, so RecalculateBounds has to be called after setting them.
        /// </summary>
        public int[] triangles = new int[0];
        public Bounds bounds;

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }

        /// <summary>
        /// An empty body: tangents are never computed here, unlike Unity.
        /// </summary>
        public void RecalculateTangents()
        {
        }

        // The box corners of a primitive of Unity's sizes; enough for its bounds.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var half = type == PrimitiveType.Plane ? new Vector3(5, 0, 5)
                : type == PrimitiveType.Quad ? new Vector3(.5f, .5f, 0)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(.5f, 1, .5f)
                : new Vector3(.5f, .5f, .5f);
            var mesh = new Mesh { name = type.ToString() };
            var corners = new List<Vector3>();
            for (var i = 0; i < 8; i++)
                corners.Add(Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            mesh.vertices = corners.ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public sealed class Shader : Object
    {
        static readonly List<Shader> registered = new List<Shader>();
        readonly List<string> properties = new List<string>();

        /// <summary>
        /// Always true here, where Unity reports whether the shader runs on the current hardware.
        /// </summary>
        public bool isSupported => true;

        // Stand-in only: the host registers the shaders the game ships, with their properties.
        public static Shader Register(string name, params string[] properties)
        {
            var shader = new Shader { name = name };
            shader.properties.AddRange(properties);
            registered.Add(shader);
            return shader;
        }

        public static Shader Find(string name) => registered.FirstOrDefault(s => s.name == name);
        internal static IEnumerable<Shader> All => registered;
        public int FindPropertyIndex(string name) => properties.IndexOf(name);
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => shader && shader.FindPropertyIndex(name) >= 0;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => values[name] = value;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false)
        {
        }

        /// <summary>
        /// format, mipChain and linear are ignored here, where Unity keeps the format and builds a
        /// mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return white;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
            return true;
        }

        public Color[] GetPixels()
        {
            if (pixels == null) throw new ArgumentException("Texture '" + name + "' is not readable.");
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (pixels == null) throw new ArgumentException("Texture '" + name + "' is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            Array.Copy(colors, pixels, colors.Length);
        }

        // The pixels are kept; a texture made no longer readable drops them.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) pixels = null;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect, pivot and pixelsPerUnit are ignored here, where in Unity they set the sprite's
        /// area, pivot and size.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100)
            => new Sprite { texture = texture, name = texture.name };
    }
}
