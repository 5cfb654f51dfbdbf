using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// A full-screen vignette: the tint strongest at all four edges, fading to nothing a Reach
    /// of the shorter side inward. Its strength is the element's opacity, which the HUD drives.
    /// </summary>
    public class EdgeGlow : VisualElement
    {
        private Color tint = Theme.Danger;
        private float reach = 0.18f;

        public Color Tint
        {
            get => tint;
            set { tint = value; MarkDirtyRepaint(); }
        }

        /// <summary>How far the glow reaches in, as a fraction of the shorter side.</summary>
        public float Reach
        {
            get => reach;
            set { reach = value; MarkDirtyRepaint(); }
        }

        public EdgeGlow()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("layer");
            generateVisualContent += Draw;
            // The mesh is built from the size, so a resize rebuilds it.
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var rect = contentRect;
            if (rect.width <= 0f || rect.height <= 0f || reach <= 0f) return;
            var depth = Mathf.Min(rect.width, rect.height) * reach;
            float w = rect.width, h = rect.height;
            // Each side is a trapezoid mitred into its neighbours, so the corners do not double up.
            Side(ctx, new Vector2(0f, 0f), new Vector2(w, 0f), new Vector2(w - depth, depth), new Vector2(depth, depth));
            Side(ctx, new Vector2(w, 0f), new Vector2(w, h), new Vector2(w - depth, h - depth), new Vector2(w - depth, depth));
            Side(ctx, new Vector2(w, h), new Vector2(0f, h), new Vector2(depth, h - depth), new Vector2(w - depth, h - depth));
            Side(ctx, new Vector2(0f, h), new Vector2(0f, 0f), new Vector2(depth, depth), new Vector2(depth, h - depth));
        }

        /// <summary>One side: outer edge a-b at full tint, inner edge c-d clear.</summary>
        private void Side(MeshGenerationContext ctx, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            var mesh = ctx.Allocate(4, 6);
            Color32 hot = tint;
            Color32 clear = new Color(tint.r, tint.g, tint.b, 0f);
            mesh.SetNextVertex(new Vertex { position = new Vector3(a.x, a.y, Vertex.nearZ), tint = hot });
            mesh.SetNextVertex(new Vertex { position = new Vector3(b.x, b.y, Vertex.nearZ), tint = hot });
            mesh.SetNextVertex(new Vertex { position = new Vector3(c.x, c.y, Vertex.nearZ), tint = clear });
            mesh.SetNextVertex(new Vertex { position = new Vector3(d.x, d.y, Vertex.nearZ), tint = clear });
            // Clockwise on screen (y down), the winding the panel draws.
            mesh.SetNextIndex(0); mesh.SetNextIndex(1); mesh.SetNextIndex(2);
            mesh.SetNextIndex(0); mesh.SetNextIndex(2); mesh.SetNextIndex(3);
        }
    }
}
