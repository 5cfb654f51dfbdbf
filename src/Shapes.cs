// Tiny generated sprites for every in-world marker. Procedural on purpose: markers must stay readable
// at gameplay zoom, tint cleanly, and load instantly -- flat circles, glow blobs and rotated rects
// read better than asset-dependent sprites at that scale.
using System.Collections.Generic;
using UnityEngine;

namespace Selbevan.Client
{
    public static class Shapes
    {
        /// <summary>
        /// Joins two strings, building each pair's joined string once and sharing it afterwards.
        /// </summary>
        public static string Join(string a, string b)
        {
            // Null counts as empty, so Join(null, "x") and Join("", "x") share one cached entry.
            var left = a ?? "";
            var right = b ?? "";
            if (joined.TryGetValue((left, right), out var text))
            {
                return text;
            }
            // The cache never evicts, so each distinct pair stays in memory for the life of the
            // process.
            return joined[(left, right)] = left + right;
        }
        /// <summary>
        /// Key to the sprite for generated shapes. A key must encode every parameter that changes
        /// the pixels, or two shapes would share one sprite.
        /// </summary>
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, Sprite> WorldCache = new Dictionary<string, Sprite>();
        static readonly Dictionary<(string, string), string> joined = new Dictionary<(string, string), string>();
        static Material spriteMaterial;
        static Material additiveMaterial;

        static Sprite Build(string key, int size, System.Func<float, float, float> alphaAt)
        {
            if (Cache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are mapped to -1..1, so a 64 px texture samples from -0.984 to
                    // 0.984 and never exactly at the rim.
                    float fx = (x + 0.5f) / size * 2f - 1f;
                    float fy = (y + 0.5f) / size * 2f - 1f;
                    // Each alpha function returns a distance scaled by a steepness factor.
                    // Clamping turns that into an edge of a few pixels, for example (1-d)*24 ramps
                    // over 1/24 of the radius.
                    byte a = (byte)(Mathf.Clamp01(alphaAt(fx, fy)) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(pixels);
            // Mipmaps are built first, then the CPU copy is released, so the pixels cannot be read
            // back or edited afterwards.
            tex.Apply(true, true);
            // The pixels-per-unit value equals the size, so every generated sprite is one world
            // unit across whatever its resolution.
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size, 0, SpriteMeshType.FullRect);
            Cache[key] = sprite;
            return sprite;
        }

        public static Sprite White => Build("white", 4, (x, y) => 1f);

        /// <summary>Soft-edged filled circle of unit radius.</summary>
        public static Sprite Disc => Build("disc", 64, (x, y) =>
        {
            float d = Mathf.Sqrt(x * x + y * y);
            return (1f - d) * 24f;
        });

        /// <summary>Radial glow: bright core, falls to zero at the rim.</summary>
        public static Sprite Glow => Build("glow", 64, (x, y) =>
        {
            float d = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y));
            return d * d;
        });

        /// <summary>Ring of unit radius with the given stroke thickness (fraction of radius).</summary>
        public static Sprite Ring(float thickness) => Build($"ring{thickness:0.000}", 256, (x, y) =>
        {
            float d = Mathf.Sqrt(x * x + y * y);
            float outer = (1f - d) * 96f;
            float inner = (d - (1f - thickness)) * 96f;
            return Mathf.Min(outer, inner);
        });

        /// <summary>Vertical beam (long along local +Y), brightest at the axis.</summary>
        public static Sprite Beam => Build("beam", 64, (x, y) =>
        {
            // Despite the summary, the Gaussian falloff runs across y and the hard cutoff runs
            // along x.
            float across = Mathf.Exp(-y * y * 9f);
            float along = Mathf.Clamp01((1f - Mathf.Abs(x)) * 12f);
            return across * along;
        });

        public static Material SpriteMaterial => spriteMaterial ?? (spriteMaterial = new Material(Resources.Load<Shader>("Shaders/SelbevanSprite")));
        public static Material AdditiveMaterial => additiveMaterial ?? (additiveMaterial = new Material(Resources.Load<Shader>("Shaders/SelbevanSpriteAdditive")));

        /// <summary>A sprite material of its own showing another texture — its tint stays the renderer's.</summary>
        public static Material SpriteMaterialWith(Texture texture)
        {
            // Each call makes a new material that the caller owns and must destroy.
            return new Material(SpriteMaterial) { mainTexture = texture };
        }

        /// <summary>Ring broken into dashes, for markers you can follow.</summary>
        public static Sprite DashedRing(float thickness, int dashes) => Build($"dashed{thickness:0.000}_{dashes}", 512, (x, y) =>
        {
            float d = Mathf.Sqrt(x * x + y * y);
            float band = Mathf.Min((1f - d) * 192f, (d - (1f - thickness)) * 192f);
            // Example: with 8 dashes, each slot spans 45 degrees and angle runs 0..1 inside it.
            float angle = Mathf.Repeat(Mathf.Atan2(y, x) / (Mathf.PI * 2f) * dashes, 1f); // 0..1 within a dash
            // The constants, not this note, decide the coverage. Alpha is positive only where
            // |angle-0.3| is under about 0.317, so the dash is offset from the slot start.
            float dash = Mathf.Min(band, (0.5f - Mathf.Abs(angle - 0.3f)) * 12f - 2.2f); // dash covers 60% of its slot
            return dash;
        });

        /// <summary>Corner brackets inside the unit square.</summary>
        public static Sprite Brackets => Build("brackets", 256, (x, y) =>
        {
            float ax = Mathf.Abs(x);
            float ay = Mathf.Abs(y);
            float inSquare = (1f - Mathf.Max(ax, ay)) * 128f;
            float thickOuter = (Mathf.Max(ax, ay) - 0.955f) * 128f;
            float thinInner = (Mathf.Min(ax, ay) - 0.56f) * 128f;
            return Mathf.Min(inSquare, Mathf.Min(thickOuter, thinInner));
        });

        /// <summary>Diamond (rotated square) of unit radius.</summary>
        public static Sprite Diamond => Build("diamond", 64, (x, y) =>
        {
            float d = Mathf.Abs(x) + Mathf.Abs(y);
            return (1f - d) * 20f;
        });

        public static Sprite Box => Build("box", 32, (x, y) => Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) < 0.8f ? 1f : 0f);

        /// <summary>Upward-pointing triangle, fitted to the unit square.</summary>
        public static Sprite Triangle => Build("triangle", 64, (x, y) => Mathf.Min((1f - x) * 0.4f - Mathf.Abs(y), x + 0.9f) * 20f);

        /// <summary>Pre-rendered world art, loaded from Resources/World and cached by name.</summary>
        public static Sprite World(string name)
        {
            if (WorldCache.TryGetValue(name, out var cached))
            {
                return cached;
            }
            var sprite = Resources.Load<Sprite>($"World/{name}");
            // A missing resource is cached as null too, so the lookup is not retried and later art
            // under that name is not picked up.
            WorldCache[name] = sprite;
            return sprite;
        }

        public static SpriteRenderer NewSprite(string name, Transform parent, Sprite sprite, int order, bool additive = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sharedMaterial = additive ? AdditiveMaterial : SpriteMaterial;
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>Fit the renderer to a world-space diameter (sprite sized to 1 unit).</summary>
        public static void Fit(SpriteRenderer sr, float size)
        {
            if (sr.sprite == null)
            {
                return;
            }
            var ext = sr.sprite.bounds.size;
            // Scaling by the larger side keeps the aspect ratio and makes the longer side exactly
            // the given size.
            float scale = size / Mathf.Max(ext.x, ext.y);
            sr.transform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
