using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The touch move stick as drawn: a ring where the thumb landed and a knob that follows it,
    /// held inside the ring. The input controller owns the finger and tells the stick where it
    /// is; at rest the stick waits at IdleInset from the bottom-left corner, showing where to
    /// put a thumb. It never takes a pointer itself.
    /// </summary>
    public class VirtualStick : VisualElement
    {
        /// <summary>The ring's radius, which is also how far the knob can travel.</summary>
        public float Radius = 56f;
        /// <summary>The knob's radius.</summary>
        public float Knob = 24f;
        /// <summary>The resting centre, measured from the left and from the bottom of the parent.</summary>
        public Vector2 IdleInset = new Vector2(96f, 96f);

        /// <summary>True while a thumb is on the stick.</summary>
        public bool Held { get; private set; }
        /// <summary>The ring's centre in the parent's space, while held.</summary>
        public Vector2 Origin { get; private set; }
        /// <summary>The knob's offset from the centre, never longer than Radius.</summary>
        public Vector2 Offset { get; private set; }

        public VirtualStick()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("t-stick");
            style.position = Position.Absolute;
            generateVisualContent += Draw;
            // Placed once the initialiser has set the sizes.
            schedule.Execute(Release);
        }

        /// <summary>The ring at origin (the parent's space) and the knob pushed by offset.</summary>
        public void Set(Vector2 origin, Vector2 offset)
        {
            Held = true;
            Origin = origin;
            Offset = offset.magnitude > Radius ? offset.normalized * Radius : offset;
            Box();
            style.left = origin.x - Extent;
            style.top = origin.y - Extent;
            style.right = StyleKeyword.Auto;
            style.bottom = StyleKeyword.Auto;
            AddToClassList("t-stick--held");
            MarkDirtyRepaint();
        }

        /// <summary>Back to the resting place, knob centred.</summary>
        public void Release()
        {
            Held = false;
            Offset = Vector2.zero;
            Box();
            style.left = IdleInset.x - Extent;
            style.bottom = IdleInset.y - Extent;
            style.top = StyleKeyword.Auto;
            style.right = StyleKeyword.Auto;
            RemoveFromClassList("t-stick--held");
            MarkDirtyRepaint();
        }

        /// <summary>Half the box: the ring, or the knob where it sticks out past the ring.</summary>
        private float Extent => Mathf.Max(Radius, Knob);

        private void Box()
        {
            style.width = style.height = Extent * 2f;
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            var centre = new Vector2(Extent, Extent);
            // The resting stick is only a hint; the held one is plain to see.
            var strength = Held ? 1f : 0.55f;

            MapGlyphs.Circle(p, centre, Radius, new Color(1f, 1f, 1f, 0.06f * strength), true);
            MapGlyphs.Circle(p, centre, Radius - 1f, new Color(1f, 1f, 1f, 0.28f * strength), false, 2f);
            var knob = centre + Offset;
            MapGlyphs.Circle(p, knob, Knob, new Color(1f, 1f, 1f, 0.22f * strength), true);
            MapGlyphs.Circle(p, knob, Knob - 1f, new Color(1f, 1f, 1f, 0.6f * strength), false, 1.5f);
        }
    }
}
