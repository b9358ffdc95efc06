// Stand-in for the Unity engine's rendering objects: renderers, meshes, materials, shaders,
// textures, lights, line/trail renderers, cameras and curves. Nothing is drawn; each object holds
// what it is given so it can be read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Rendering objects only store what they are given: materials keep properties in name-keyed
    /// dictionaries, with integer ids resolved through the name list that Shader.PropertyToID
    /// builds, and meshes keep triangles per submesh.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool enabled = true;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color32[] colors32 = new Color32[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        readonly List<int[]> submeshes = new() { new int[0] };
        public int subMeshCount { get => submeshes.Count; set { while (submeshes.Count < value) submeshes.Add(new int[0]); while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1); } }
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set { subMeshCount = 1; submeshes[0] = value; } }
        public void SetTriangles(int[] tris, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); submeshes[submesh] = tris; }
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Empty: nothing is computed, while Unity derives the mesh's tangents from its normals and
        /// UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        static readonly string[] builtIn =
        {
            "Standard", "Legacy Shaders/Diffuse", "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive",
            "Particles/Standard Unlit", "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Mobile/Particles/Alpha Blended",
        };
        static List<Shader> shaders;
        internal static List<Shader> BuiltIn() => shaders ??= builtIn.Select(n => new Shader { name = n }).ToList();
        /// <summary>
        /// Only the eight names listed resolve, other names give null, while Unity finds any shader
        /// included in the build.
        /// </summary>
        public static Shader Find(string name) => BuiltIn().FirstOrDefault(s => s.name == name);
        static readonly Dictionary<string, int> ids = new();
        internal static readonly List<string> names = new();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = names.Count; names.Add(name); ids[name] = id; }
            return id;
        }
    }

    public class Texture : Object { public int width, height; public TextureWrapMode wrapMode; public int anisoLevel; }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        public bool linear;
        internal Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format; this.linear = linear;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Empty: pixels set here are already stored, while Unity's Apply uploads pending pixel
        /// changes to the GPU.
        /// </summary>
        public void Apply() { }

        // reads an image's size and pixels from its bytes (PNG through StbImageSharp)
        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width; height = image.Height; pixels = new Color[width * height];
                // StbImageSharp gives rows top first and they are kept in that order, so index 0
                // holds the image's top row, while in Unity's loaded textures y 0 is the bottom
                // row.
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color(image.Data[i * 4] / 255f, image.Data[i * 4 + 1] / 255f, image.Data[i * 4 + 2] / 255f, image.Data[i * 4 + 3] / 255f);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public int renderQueue = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public readonly Dictionary<string, Color> Colors = new();
        public readonly Dictionary<string, float> Floats = new();
        public readonly Dictionary<string, Texture> Textures = new();
        public readonly HashSet<string> Keywords = new();
        public readonly Dictionary<string, string> Tags = new();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var kv in source.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in source.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in source.Textures) Textures[kv.Key] = kv.Value;
            foreach (var k in source.Keywords) Keywords.Add(k);
            foreach (var kv in source.Tags) Tags[kv.Key] = kv.Value;
        }
        static string N(int id) => Shader.names[id];
        public void EnableKeyword(string k) => Keywords.Add(k);
        public bool IsKeywordEnabled(string k) => Keywords.Contains(k);
        /// <summary>
        /// True only once a value has been set under that name, while Unity answers from the
        /// material's shader, so a property the shader declares counts even before any set.
        /// </summary>
        public bool HasProperty(string p) => Colors.ContainsKey(p) || Floats.ContainsKey(p) || Textures.ContainsKey(p);
        public bool HasProperty(int id) => HasProperty(N(id));
        public void SetColor(string p, Color c) => Colors[p] = c;
        public void SetColor(int id, Color c) => SetColor(N(id), c);
        public Color GetColor(string p) => Colors.TryGetValue(p, out Color c) ? c : default;
        public Color GetColor(int id) => GetColor(N(id));
        public void SetFloat(string p, float f) => Floats[p] = f;
        public void SetFloat(int id, float f) => SetFloat(N(id), f);
        public float GetFloat(string p) => Floats.TryGetValue(p, out float f) ? f : 0f;
        public float GetFloat(int id) => GetFloat(N(id));
        public void SetInt(string p, int i) => Floats[p] = i;
        public void SetTexture(string p, Texture t) => Textures[p] = t;
        public Texture GetTexture(string p) => Textures.TryGetValue(p, out Texture t) ? t : null;
        public void SetOverrideTag(string tag, string value) => Tags[tag] = value;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public int positionCount;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCapVertices;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = new();
        public Vector3[] Positions = new Vector3[0];
        public void SetPositions(Vector3[] positions) => Positions = positions.Take(positionCount).ToArray();
    }

    public class TrailRenderer : Renderer
    {
        public float time, startWidth, endWidth, minVertexDistance;
        public LineAlignment alignment;
    }

    public class Camera : Behaviour
    {
        // the host sets this to the local player's camera
        public static Camera main { get; set; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }
}
