using UnityEngine;
using UnityEngine.UIElements;
using V1 = Priviria.V1;

namespace Selbevan.Client
{
    // """PLACES""" — where a marker is and what it is: the arrow and the ~name~
    // (A-4, E-030) (434).
    //
    // One at a time is the whole reason this is not a list: even a busy galaxy
    // keeps at most one arrow on screen.
    public class TargetEdge : VisualElement
    {
        // The arrow's box, and the offset that centres it on its point.
        private const float Size = 26f;

        private readonly VisualElement arrow;
        private readonly Label label;
        private Color color = Color.white;

        public TargetEdge()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("te");

            // The arrow points right at rotation zero; the label says ~what~ and
            // the arrow says ~where~.
            arrow = new VisualElement { pickingMode = PickingMode.Ignore };
            // The arrow box is the same Size in both directions, so rotating it about its centre
            // keeps the point fixed.
            arrow.style.width = arrow.style.height = Size;
            arrow.generateVisualContent += Draw;
            Add(arrow);

            label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList("te__label");
            Add(label);
        }

        // """PLACES""" — where the arrow meets the edge of the view, which way it
        // points, and what is behind it.
        public void Set(Vector2 at, float angleDeg, string text, Color tint)
        {
            // The element is shifted back by half of Size so the arrow's centre lands on the given
            // point.
            style.left = at.x - Size / 2f; style.top = at.y - Size / 2f;
            arrow.style.rotate = new Rotate(new Angle(angleDeg));
            // The label text and colour are written only when they change, keeping per-frame calls
            // cheap.
            if (label.text != text) label.text = text;
            // The name takes the arrow's colour and no more.
            if (tint != color)
            {
                color = tint;
                label.style.color = tint;
                // Only a colour change triggers a redraw, since the rotation is applied by style
                // and not by the mesh.
                arrow.MarkDirtyRepaint();
            }
        }

        // A chevron: the back folds in toward its own centre, which is what reads
        // as a bearing and not a button. Points right at rotation zero.
        private void Draw(MeshGenerationContext context)
        {
            Painter2D p = context.painter2D;
            float half = Size / 2f;               // Size is the unrotated cap: half of it
            p.BeginPath();
            // Offsets from the centre: tip 10 px forward, wings 7 back and 8 to the side, notch 3
            // back, all inside the 26 px box.
            p.MoveTo(new Vector2(half + 10f, half));
            p.LineTo(new Vector2(half - 7f, half - 8f));
            p.LineTo(new Vector2(half - 3f, half));
            p.LineTo(new Vector2(half - 7f, half + 8f));
            p.ClosePath();
            p.fillColor = color;
            p.Fill();
            p.strokeColor = new Color(0.04f, 0.06f, 0.09f, 0.9f);
            p.lineWidth = 1.5f;
            p.Stroke();
        }
    }
}
