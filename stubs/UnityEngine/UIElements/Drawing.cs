// Stand-in for the engine's UI Toolkit drawing (generateVisualContent): values kept, nothing drawn.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Painter2D and MeshWriteData calls do nothing and Allocate hands back an empty writer, where
    /// Unity would build and draw a mesh.
    /// </summary>
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }

    public struct Vertex
    {
        public static readonly float nearZ = 0f;

        public Vector3 position;
        public Color32 tint;
    }

    public sealed class MeshWriteData
    {
        public void SetNextVertex(Vertex vertex) { }
        public void SetNextIndex(ushort index) { }
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext() { }

        public Painter2D painter2D { get; } = new Painter2D();
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData();
    }

    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Stroke() { }
        public void Fill() { }
    }
}
