// Stand-in for the Unity engine: renderers, materials, meshes and shaders. Values are kept; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// A zero-size box at the transform's position, unlike Unity, whose bounds enclose what the
        /// renderer draws; MeshRenderer keeps this box.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        // The sprite's box in world space, from its local bounds and the transform.
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                var local = sprite.bounds;
                var scale = transform.lossyScale;
                // Rotation is left out of the size, so a 2 by 1 sprite turned 90 degrees stays 2
                // by 1 here, while Unity's world bounds would be 1 by 2.
                var size = new Vector3(Mathf.Abs(local.size.x * scale.x), Mathf.Abs(local.size.y * scale.y), 0f);
                return new Bounds(transform.TransformPoint(local.center), size);
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, unlike Unity, where reading mesh first makes a copy
        /// owned by this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        internal Shader() { }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            name = source.name;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => properties[nameID] = value;
        public void SetTexture(int nameID, Texture value) => properties[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
    }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> vertexList = new List<Vector3>();
        private int[] triangleList = new int[0];

        public Color[] colors { get; set; } = new Color[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; private set; }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertexList.Clear();
            vertexList.AddRange(inVertices);
        }

        /// <summary>
        /// The submesh argument is ignored and bounds stay as they were until RecalculateBounds,
        /// while Unity sets that submesh's indices and by default recalculates bounds.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangleList = inTriangles.ToArray();

        public void RecalculateBounds()
        {
            if (vertexList.Count == 0) { bounds = default; return; }
            Vector3 min = vertexList[0], max = vertexList[0];
            foreach (var v in vertexList) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies nothing, so dest keeps its contents, while Unity renders source through mat into
        /// dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }

    // Line and trail renderers keep their settings and points.
    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }

        public void Clear() { }
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public class Gradient
    {
        private GradientColorKey[] colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}
