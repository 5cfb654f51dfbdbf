using System.Collections.Generic;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>A sprite animation sliced from a sheet (4x4 by default) in Resources/World, shared
    /// by every user of the same sheet, looping or playing once.</summary>
    public class Flipbook : MonoBehaviour
    {
        static readonly Dictionary<string, Sprite[]> Sheets = new Dictionary<string, Sprite[]>();

        public static Sprite[] Frames(string name, int cols = 4, int rows = 4)
        {
            // The sheet is loaded from Resources/World under the key, e.g. "boom.flip4x4". The
            // grid is part of the key, so the same sheet sliced differently caches apart.
            string key = name + ".flip" + cols + "x" + rows;
            if (Sheets.TryGetValue(key, out var cached)) return cached;
            var tex = Resources.Load<Texture2D>("World/" + key);
            Sprite[] frames = null;
            if (tex != null)
            {
                // Integer division drops any remainder pixels at the right and top edges.
                int w = tex.width / cols, h = tex.height / rows;
                frames = new Sprite[cols * rows];
                for (int i = 0; i < frames.Length; i++)
                {
                    // Texture rows count from the bottom, so rows are flipped to make frame 0 the
                    // top-left cell, reading left to right.
                    int c = i % cols, r = rows - 1 - i / cols;
                    frames[i] = Sprite.Create(tex, new Rect(c * w, r * h, w, h), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            // A missing sheet is cached as null too, so it is not looked up again every call.
            Sheets[key] = frames;
            return frames;
        }

        /// <summary>A repeating flipbook child, phase-offset per instance; null when the sheet is
        /// missing.</summary>
        public static SpriteRenderer Add(string name, Transform parent, int order, bool additive, float framesPerSecond = 12f)
        {
            // Loops always use the default 4x4 grid.
            var frames = Frames(name);
            if (frames == null) return null;
            var r = Shapes.NewSprite("loop " + name, parent, frames[0], order, additive);
            var fb = r.gameObject.AddComponent<Flipbook>();
            fb.target = r;
            fb.frames = frames;
            fb.rate = framesPerSecond;
            // A random start phase keeps many copies of one effect from flashing in step.
            fb.clock = Random.value * frames.Length;
            return r;
        }

        /// <summary>A world one-shot (death, implosion): a flipbook child that burns once and
        /// destroys itself when it reaches the last frame. False where the sheet is missing.</summary>
        public static bool Once(string name, Transform parent, Vector3 at, float size, int order, float framesPerSecond = 24f, float strength = 1f)
        {
            var sprite = Add(name, parent, order, true, framesPerSecond);
            if (sprite == null) return false;
            sprite.transform.position = at;
            sprite.transform.rotation = Quaternion.Euler(0f, 0f, Random.value * 360f);
            Shapes.Fit(sprite, size);
            sprite.color = new Color(1f, 1f, 1f, strength);
            // A one-shot starts at frame 0 and plays whatever the animation setting is.
            var once = sprite.GetComponent<Flipbook>();
            once.clock = 0f;
            once.once = true;
            return true;
        }

        SpriteRenderer target;
        Sprite[] frames;
        float rate;
        float clock;
        int shown = -1;
        bool once;

        void Update()
        {
            using (PerfProbe.Time("flipbooks"))
            UpdateTimed();
        }

        void UpdateTimed()
        {
            if (once)
            {
                clock += Time.deltaTime * rate;
                // Destroying at the end of the sheet means the last frame is shown for its full
                // span, then removed.
                if (clock >= frames.Length) { Destroy(gameObject); return; }
                int f = (int)clock;
                if (f != shown) { shown = f; target.sprite = frames[f]; }
                return;
            }
            // Loops yield to the settings: off holds the first frame, slow runs at half pace.
            int mode = Gfx.Animations;
            if (mode > 0) clock += Time.deltaTime * rate * (mode == 1 ? 0.5f : 1f);
            // Mode 0 pins frame 0. The clock still holds its phase for when animation returns.
            int i = mode == 0 ? 0 : (int)clock % frames.Length;
            if (i == shown) return;
            shown = i;
            target.sprite = frames[i];
        }
    }
}
