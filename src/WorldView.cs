/*
 * Draws the networked game world with Unity sprites, meshes, particles and UI Toolkit labels. Each
 * LateUpdate reads the session's current entity frame, landmarks, structure store and boss store.
 * Scene objects are pooled by id: each pass marks what it sees, creates what is new and destroys
 * what was not seen. Combat events arriving from the session start beams, bursts, sparks, floating
 * numbers and camera shake; these sit in effect and floating-text lists that LateUpdate animates
 * until they expire. Protocol coordinates have y pointing down, so every placement goes through
 * ToUnity. Init must run first: it supplies the session, camera, label layer, root transforms and
 * effect materials that everything else reads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Boss-encounter markers. <see cref="BossStore"/> holds the wire messages;
    /// everything here only draws what it is given.
    /// </summary>
    public class WorldView : MonoBehaviour
    {
        // Telegraph areas draw between projectiles and effects; the arena border lies behind the ships.
        const int OrderTelegraph = 16,
            OrderArena = -8;

        /// <summary>
        /// Source of telegraphs, fight status and arena radius. It stays null until the first
        /// UpdateBoss, whose null check also serves as the one-time setup for the boss root,
        /// material and arena sprites.
        /// </summary>
        BossStore bossStore;
        /// <summary>
        /// Telegraph visuals keyed by telegraph id. Each frame marks the ones still in the store,
        /// and the rest are destroyed, so an entry lives exactly as long as its telegraph is
        /// reported.
        /// </summary>
        readonly Dictionary<uint, TelegraphVisual> telegraphVisuals = new Dictionary<uint, TelegraphVisual>();
        /// <summary>
        /// Scratch list, reused every frame, for the ids to remove. The dictionary cannot be
        /// changed while it is being enumerated, so removal happens in a second loop over this
        /// list.
        /// </summary>
        readonly List<uint> telegraphStale = new List<uint>();
        /// <summary>
        /// Pool of generator markers. It grows on demand and never shrinks; entries beyond the
        /// number used this frame are disabled, not destroyed.
        /// </summary>
        readonly List<SpriteRenderer> generatorMarkers = new List<SpriteRenderer>();
        Transform bossRoot;
        /// <summary>
        /// One material shared by every telegraph mesh and edge line. Each renderer sets its own
        /// colour through a property block, so this single instance serves all telegraphs.
        /// </summary>
        Material bossMaterial;
        /// <summary>
        /// The thin border ring and a slightly wider glow ring. Both are positioned, sized and
        /// toggled together, always sharing one centre.
        /// </summary>
        SpriteRenderer arenaRing, arenaGlow;
        // The HP-dependent aura: one renderer is shown, the other stays off, so there is no
        // per-frame texture juggling.
        SpriteRenderer auraIdle, auraRage;
        /// <summary>
        /// Set on the first attempt to build the auras, so Flipbook.Add runs only once even when it
        /// returns null for missing art.
        /// </summary>
        bool auraBuilt;

        /// <summary>
        /// Runs every LateUpdate, in every phase. It refreshes the boss store, then syncs
        /// telegraphs, the boss aura, the arena border and the shield-generator markers, in that
        /// order.
        /// </summary>
        void UpdateBoss()
        {
            // First call only: session must already be set by Init, because BossStore.For and
            // NewRoot both depend on state that Init provides.
            if (bossStore == null || bossRoot == null)
            {
                bossStore = BossStore.For(session);
                bossRoot = NewRoot("Boss");
                bossMaterial = new Material(Shapes.SpriteMaterial);
                arenaRing = Shapes.NewSprite("ArenaRing", bossRoot, Shapes.Ring(0.012f), OrderArena, false);
                arenaGlow = Shapes.NewSprite("ArenaGlow", bossRoot, Shapes.Ring(0.05f), OrderArena, true);
                // Both arena sprites start hidden; only a status with an active arena and a
                // positive radius turns them on further down.
                arenaRing.enabled = arenaGlow.enabled = false;
            }
            // The store is refreshed before anything reads Telegraphs, Fighting, Status or
            // ArenaRadius, so all the drawing below uses this frame's data.
            bossStore.Update();
            // Unscaled time ignores Time.timeScale, so telegraph progress and the arena pulse keep
            // moving even if the game's time scale is changed.
            float now = Time.unscaledTime;

            // Telegraphs: create, animate, drop what has ended.
            foreach (var v in telegraphVisuals.Values) v.Seen = false;
            // Every telegraph still in the store re-marks its visual as Seen. Any visual left
            // unmarked after this loop belongs to a telegraph that has ended and is swept below.
            foreach (var tg in bossStore.Telegraphs)
            {
                TelegraphVisual v;
                // Geometry, position and rotation are built only when an id first appears; on
                // later frames only the fill's scale changes.
                if (!telegraphVisuals.TryGetValue(tg.Info.Id, out v))
                {
                    v = BuildTelegraph(tg.Info);
                    telegraphVisuals[tg.Info.Id] = v;
                }
                v.Seen = true;
                // Fill scale is floored at 0.02 so it never reaches zero. A line scales only along
                // local x from its origin, so it grows from the near cap towards the far one; e.g.
                // progress 0.5 gives scale (0.5, 1, 1). Cones and circles scale uniformly about
                // the apex or the centre.
                float progress = tg.Progress(now);
                // The fill grows with the charge while the outline keeps the declared area.
                v.Fill.localScale = tg.Info.Shape == BossTelegraphShape.Line
                    ? new Vector3(Mathf.Max(0.02f, progress), 1, 1)
                    : Vector3.one * Mathf.Max(0.02f, progress);
            }
            // Sweep phase: collect unseen ids first, then remove them.
            telegraphStale.Clear();
            foreach (var pair in telegraphVisuals)
                if (!pair.Value.Seen) telegraphStale.Add(pair.Key);
            foreach (var id in telegraphStale)
            {
                // Destroying the root takes the area, fill and edge children with it. The
                // runtime-created Mesh is a separate object that destroying the GameObject does
                // not free, so it is destroyed on its own.
                Destroy(telegraphVisuals[id].Root);
                Destroy(telegraphVisuals[id].Mesh);
                telegraphVisuals.Remove(id);
            }

            // Boss aura, sized from the body sprite's drawn bounds so it grows with the craft.
            var st = bossStore.Fighting ? bossStore.Status : null;
            // Tracks whether an aura was placed this frame. If not, both renderers are switched
            // off below, whatever the reason: no fight, no boss visual, hidden body or missing
            // art.
            bool auraShown = false;
            // The boss must have an entity visual with an enabled body. UpdateVisual enables the
            // body only while a craft has hull above zero, so a dead boss loses its aura.
            if (st != null && visuals.TryGetValue(st.BossEntityId, out var bv) &&
                bv.Body != null && bv.Body.enabled)
            {
                // Both aura flipbooks are made once, under the boss root. Either may come back
                // null when its art is missing, and the null checks below allow for that.
                if (!auraBuilt)
                {
                    auraBuilt = true;
                    auraIdle = Flipbook.Add("aura-boss-idle", bossRoot, OrderEngine, true, 12f);
                    auraRage = Flipbook.Add("aura-boss-rage", bossRoot, OrderEngine, true, 12f);
                }
                // A calm boss uses the idle aura. An enraged boss uses the rage aura, falling back
                // to the idle one when auraRage is null.
                SpriteRenderer target = !st.Enraged ? auraIdle : auraRage ?? auraIdle;
                if (target != null)
                {
                    auraShown = true;
                    // Exactly one of the two is enabled: the target. This makes switching between
                    // calm and enraged a toggle, not a rebuild.
                    if (auraIdle != null) auraIdle.enabled = (target == auraIdle);
                    if (auraRage != null) auraRage.enabled = (target == auraRage);
                    target.transform.position = bv.Body.transform.position;
                    // The aura is fitted to 1.7 times the larger side of the body's drawn bounds;
                    // e.g. a body 120 by 80 gives an aura fitted to 204.
                    var w = bv.Body.bounds.size;
                    Shapes.Fit(target, Mathf.Max(w.x, w.y) * 1.7f);
                }
            }
            // Covers every path that did not place an aura, so a leftover aura never stays on
            // screen after the fight or the boss ends.
            if (!auraShown)
            {
                if (auraIdle != null) auraIdle.enabled = false;
                if (auraRage != null) auraRage.enabled = false;
            }

            // Arena border and the shield generators.
            float radius = bossStore.ArenaRadius;
            // The radius comes from the store, while the centre and the active flag come from the
            // status. All three must agree before the border is drawn.
            bool arenaShown = st != null && st.ArenaActive && radius > 0;
            // Assigned every frame, so an arena that becomes inactive disappears on the same
            // frame.
            arenaRing.enabled = arenaGlow.enabled = arenaShown;
            if (arenaShown)
            {
                // The centre is in protocol coordinates and goes through ToUnity like every other
                // placement.
                var at = ToUnity(st.ArenaX, st.ArenaY);
                arenaRing.transform.position = arenaGlow.transform.position = at;
                // Both rings are fitted to the diameter, the glow 2% larger; e.g. radius 500 gives
                // a ring fitted to 1000 and a glow fitted to 1020.
                Shapes.Fit(arenaRing, radius * 2);
                Shapes.Fit(arenaGlow, radius * 2 * 1.02f);
                // Pulse runs 0..1 with a period of 2π/3, about 2.1 s. It moves the glow's alpha
                // between 0.18 and 0.32, while the ring stays at a fixed 0.75.
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * 3);
                arenaRing.color = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.75f);
                arenaGlow.color = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.18f + 0.14f * pulse);
            }

            // Counts the markers used this frame; markers from this index on are disabled after
            // the loop.
            int gi = 0;
            // For each generator id, the frame is scanned linearly and the loop stops at the first
            // match. A generator not in the current frame gets no marker, so markers are packed in
            // order of the generators found.
            if (st != null && st.ShieldActive)
                foreach (var genId in st.GeneratorEntityIds)
                    foreach (var e in session.Frame)
                        if (e.Id == genId)
                        {
                            // The pool grows by one whenever more generators are visible than
                            // markers exist.
                            if (gi >= generatorMarkers.Count)
                                generatorMarkers.Add(Shapes.NewSprite("GeneratorMarker", bossRoot,
                                    Shapes.DashedRing(0.06f, 12), OrderMarkers, false));
                            var m = generatorMarkers[gi++];
                            m.enabled = true;
                            m.transform.position = ToUnity(e.X, e.Y);
                            // Rotation is computed from time instead of accumulated, so every
                            // marker spins at 40 degrees per second in step.
                            m.transform.rotation = Quaternion.Euler(0, 0, now * 40f);
                            // A fixed drawn size of 110 units, independent of the generator
                            // entity's own size.
                            Shapes.Fit(m, 110f);
                            m.color = new Color(Theme.Warning.r, Theme.Warning.g, Theme.Warning.b, 0.9f);
                            break;
                        }
            // Also handles the no-shield case: gi stays 0 there, and the loop disables every
            // pooled marker.
            for (int i = gi; i < generatorMarkers.Count; i++) generatorMarkers[i].enabled = false;
        }

        /// <summary>
        /// Builds one telegraph's scene objects: a root at the telegraph's position and facing, two
        /// mesh layers sharing one mesh (a dim area and a brighter fill that UpdateBoss scales),
        /// and a LineRenderer outlining the exact shape. The result keeps the root, the fill and
        /// the mesh so that UpdateBoss can animate them and destroy them.
        /// </summary>
        TelegraphVisual BuildTelegraph(BossTelegraph info)
        {
            var go = new GameObject("Telegraph");
            go.transform.SetParent(bossRoot, false);
            go.transform.position = ToUnity(info.X, info.Y);
            // The angle is negated and turned into degrees, as in Angle, because protocol y points
            // down and scene y points up.
            go.transform.rotation = Quaternion.Euler(0, 0, -(float)info.Angle * Mathf.Rad2Deg);

            var outline = TelegraphOutline(info);
            // Only cones fan from their first outline point, the apex; every other shape fans from
            // its centroid.
            var mesh = TelegraphMesh(outline, info.Shape == BossTelegraphShape.Cone);
            // Pulls read in the portal colour, pushes in the danger colour.
            var tone = info.PushSpeed < 0 ? Theme.PortalGlow : Theme.Danger;
            // The area layer stays at full size with alpha 0.13. The fill is one sorting order
            // above it at alpha 0.26, so the charge reads as a brighter patch growing inside the
            // area.
            Area("Area", go.transform, mesh, new Color(tone.r, tone.g, tone.b, 0.13f), OrderTelegraph);
            var fill = Area("Fill", go.transform, mesh, new Color(tone.r, tone.g, tone.b, 0.26f), OrderTelegraph + 1);

            // The edge marks the exact hit area.
            var edge = new GameObject("Edge").AddComponent<LineRenderer>();
            edge.transform.SetParent(go.transform, false);
            // Local space makes the outline points, given relative to the telegraph, follow the
            // root's position and rotation.
            edge.useWorldSpace = false;
            // loop joins the last outline point back to the first, closing the shape without
            // repeating a point.
            edge.loop = true;
            edge.sharedMaterial = bossMaterial;
            edge.sortingOrder = OrderTelegraph + 2;
            // The width multiplier of 3 is in world units, so the edge stays 3 units thick
            // whatever the telegraph's size.
            edge.widthMultiplier = 3;
            edge.startColor = edge.endColor = new Color(tone.r, tone.g, tone.b, 0.85f);
            edge.positionCount = outline.Count;
            for (int i = 0; i < outline.Count; i++) edge.SetPosition(i, outline[i]);

            // The mesh is kept beside the root because destroying the root does not free it.
            return new TelegraphVisual { Id = info.Id, Root = go, Fill = fill, Mesh = mesh };
        }

        /// <summary>
        /// Creates a child GameObject drawing the given mesh with bossMaterial at the given sorting
        /// order. Colour is applied per renderer, so several layers can share one mesh and one
        /// material yet differ in tint.
        /// </summary>
        Transform Area(string name, Transform parent, Mesh mesh, Color color, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = bossMaterial;
            renderer.sortingOrder = order;
            // Per-object colour through the material's own property, so the shared material is
            // never duplicated per telegraph.
            var mpb = new MaterialPropertyBlock();
            // The property name must match the colour property that the material's shader reads,
            // or the block has no visible effect.
            mpb.SetColor("_Color", color);
            renderer.SetPropertyBlock(mpb);
            return go.transform;
        }

        /// <summary>
        /// The telegraph's outline in local protocol units, +x along its facing angle.
        /// </summary>
        static List<Vector3> TelegraphOutline(BossTelegraph info)
        {
            // Cones and lines are laid out along +x from the origin; circles, and any other shape,
            // are centred on it. The list order matters: the edge line draws it as a closed loop,
            // and TelegraphMesh fans from its first point or its centroid.
            var outline = new List<Vector3>();
            float radius = (float)info.Radius;
            switch (info.Shape)
            {
                case BossTelegraphShape.Cone:
                {
                    // Half the arc, clamped to 0.01..π so a zero arc still shows a sliver and a
                    // full arc never exceeds a circle; e.g. Arc 1.2 gives 0.6.
                    float half = Mathf.Clamp((float)info.Arc * 0.5f, 0.01f, Mathf.PI);
                    // The apex goes first, so the fan from index 0 in TelegraphMesh covers the
                    // whole sector.
                    outline.Add(Vector3.zero);
                    // About one step per 0.12 radians, at least 6; e.g. half 0.6 gives 1.2 / 0.12
                    // = 10 steps, which is 11 arc points plus the apex, 12 in all.
                    int steps = Mathf.Max(6, Mathf.CeilToInt(half * 2f / 0.12f));
                    for (int i = 0; i <= steps; i++)
                    {
                        // Steps run from -half to +half inclusive, so both arc ends are exact.
                        float a = -half + 2f * half * i / steps;
                        outline.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0));
                    }
                    break;
                }
                case BossTelegraphShape.Line:
                {
                    // The half-width has a floor of 1 unit; e.g. Width 40 gives 20.
                    float half = Mathf.Max(1f, (float)info.Width * 0.5f);
                    // Far cap: a half circle centred at (radius, 0), from -90° to +90°, 11 points,
                    // ending at the top edge.
                    for (int i = 0; i <= 10; i++)
                    {
                        float a = -Mathf.PI * 0.5f + Mathf.PI * i / 10f;
                        outline.Add(new Vector3(radius + Mathf.Cos(a) * half, Mathf.Sin(a) * half, 0));
                    }
                    // Near cap: a half circle centred at the origin, from +90° to +270°. With the
                    // far cap it closes a capsule from the origin to radius. The loop's straight
                    // edges come from the gaps between the caps, and the outline has 22 points.
                    for (int i = 0; i <= 10; i++)
                    {
                        float a = Mathf.PI * 0.5f + Mathf.PI * i / 10f;
                        outline.Add(new Vector3(Mathf.Cos(a) * half, Mathf.Sin(a) * half, 0));
                    }
                    break;
                }
                default:
                    // Default, circle included: 56 evenly spaced points with no repeated first
                    // point; the loop and the modulo in the fan close the shape.
                    for (int i = 0; i < 56; i++)
                    {
                        float a = Mathf.PI * 2f * i / 56f;
                        outline.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0));
                    }
                    break;
            }
            return outline;
        }

        /// <summary>
        /// 2D mesh for a telegraph's area. A cone fans from its apex; other shapes fan from
        /// their centroid. Colour travels on the mesh too, for anything reading vertex colours.
        /// </summary>
        static Mesh TelegraphMesh(List<Vector3> outline, bool fromFirst)
        {
            // Flat mesh for the telegraph area. Fanning from the centroid covers the area
            // correctly because circles and capsules are convex; cones take the apex as the fan
            // centre instead.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Apex fan: triangles (0, i, i+1) for i from 1 to count-2, with no closing triangle,
            // since the apex-to-arc edges bound the sector; e.g. 12 points give 10 triangles.
            if (fromFirst)
            {
                verts.AddRange(outline);
                for (int i = 1; i + 1 < outline.Count; i++) { tris.Add(0); tris.Add(i); tris.Add(i + 1); }
            }
            else
            {
                // Centroid as the average of the outline. The Max(1, …) guard avoids a divide by
                // zero on an empty outline, leaving the centre at the origin.
                var centre = Vector3.zero;
                foreach (var v in outline) centre += v;
                centre /= Mathf.Max(1, outline.Count);
                verts.Add(centre);
                verts.AddRange(outline);
                // The modulo wraps the last triangle back to the first outline vertex; e.g. 56
                // points give 56 triangles, the last being (0, 56, 1).
                for (int i = 0; i < outline.Count; i++)
                {
                    tris.Add(0); tris.Add(1 + i); tris.Add(1 + (i + 1) % outline.Count);
                }
            }
            // All vertices are white with UV at the texture centre, so any texture is sampled at a
            // single point and the colour comes from the renderer's property block.
            var colors = new Color[verts.Count];
            var uvs = new Vector2[verts.Count];
            for (int i = 0; i < colors.Length; i++) { colors[i] = Color.white; uvs[i] = new Vector2(0.5f, 0.5f); }
            var mesh = new Mesh { name = "telegraph" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.colors = colors;
            mesh.uv = uvs;
            // Bounds are recalculated after the vertices are set so the renderer can cull the mesh
            // correctly.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Trails sort under the ships' order and the engine glow between the trail and the ship
        /// body.
        /// </summary>
        const int OrderTrail = 8, OrderEngine = 9;
        /// <summary>
        /// Additive materials built once in InitFx and shared by every sprite, beam, trail and
        /// particle system that uses them.
        /// </summary>
        Material beamCoreMaterial, beamGlowMaterial, glowMaterial, trailMaterial;
        Material nebulaMaterial;
        Transform nebulaQuad;
        ParticleSystem sparks, embers, smoke;
        /// <summary>
        /// Offset applied to the camera this frame, recomputed from shakeAmount by UpdateShake.
        /// </summary>
        Vector2 shakeOffset;
        float shakeAmount;
        /// <summary>
        /// Shader property ids resolved once, so per-frame SetVector and SetFloat calls skip the
        /// string lookup.
        /// </summary>
        static readonly int OffsetId = Shader.PropertyToID("_Offset"),
            ViewSizeId = Shader.PropertyToID("_ViewSize"),
            SeedId = Shader.PropertyToID("_Seed"),
            IntensityId = Shader.PropertyToID("_Intensity"),
            ModeId = Shader.PropertyToID("_Mode"),
            OctavesId = Shader.PropertyToID("_Octaves"),
            CloudTexId = Shader.PropertyToID("_CloudTex");
        /// <summary>
        /// Second material from the nebula shader, used only to render clouds into cloudTarget for
        /// the higher nebula tiers.
        /// </summary>
        Material cloudMaterial;
        RenderTexture cloudTarget;
        /// <summary>
        /// Trail materials by art key. A missing sprite is cached as null too, so a missing key is
        /// looked up once, not on every new projectile.
        /// </summary>
        readonly Dictionary<string, Material> trailArt = new Dictionary<string, Material>();

        /// <summary>
        /// Post-processing comes from the SelbevanVolume profile, added here as a global Volume;
        /// also builds the effect materials, the nebula backdrop and the particle systems.
        /// </summary>
        void InitFx()
        {
            // Gfx.Apply runs once here and, when the profile loads, again after Gfx.BloomComponent
            // has been set from it, so the second call sees the bloom component.
            Gfx.Apply();
            // Resources.Load returns null when the asset is absent; post-processing is then
            // skipped entirely and no volume is created.
            var profile = Resources.Load<VolumeProfile>("SelbevanVolume");
            if (profile != null)
            {
                var volume = new GameObject("PostFx").AddComponent<Volume>();
                volume.transform.SetParent(transform, false);
                volume.isGlobal = true;
                // Global, so it applies wherever the camera is. Among competing volumes, a higher
                // priority takes precedence.
                volume.priority = 10;
                volume.sharedProfile = profile;
                if (profile.TryGet(out Bloom bloom)) Gfx.BloomComponent = bloom;
                Gfx.Apply();
            }

            // The colour multiplier above 1 gives HDR output from the glow texture; e.g. the beam
            // core at 4.0 is the brightest and the beam glow at 1.6 the dimmest.
            glowMaterial = HdrAdditive(2.2f);
            beamGlowMaterial = HdrAdditive(1.6f);
            beamCoreMaterial = HdrAdditive(4.0f);
            trailMaterial = HdrAdditive(1.8f);

            // Without the shader, nebulaMaterial stays null: BuildBackdrop then adds the tiled far
            // layer, and UpdateBackdropFx returns at once. That is why Init calls InitFx before
            // BuildBackdrop.
            var shader = Resources.Load<Shader>("Shaders/SelbevanNebula");
            if (shader != null)
            {
                nebulaMaterial = new Material(shader);
                // A white sprite sorted below every backdrop layer; UpdateBackdropFx moves and
                // scales it to cover the view each frame.
                var q = Shapes.NewSprite("Nebula", backdropRoot, Shapes.White, OrderBackdrop - 10, false);
                q.sharedMaterial = nebulaMaterial;
                nebulaQuad = q.transform;
            }

            // Three world-space systems fed only through Emit: sparks short-lived and lightly
            // damped, embers long-lived and heavily damped, smoke slow.
            sparks = BuildParticles("Sparks", glowMaterial, 0.55f, 0.6f);
            embers = BuildParticles("Embers", glowMaterial, 1.3f, 1.6f);
            smoke = BuildParticles("Smoke", Shapes.SpriteMaterialWith(Shapes.Glow.texture), 1.6f, 0.4f);
        }

        /// <summary>Trail art for a projectile: the enemy rocket trail, or the trail of its ammo type.</summary>
        Material TrailArt(in EntityState e)
        {
            // Picks an art key, then returns a cached or new additive material for it, or null
            // when there is no key or no sprite.
            string key = null;
            // Hostile projectiles always use the enemy rocket trail, whatever their ammo type.
            if (session.IsHostile(in e)) key = "trail.enemy.rocket";
            else
            {
                var ammo = session.Catalogue?.Ammo;
                // AmmoType is 1-based into the catalogue list; 0 or anything past the end gives no
                // key. E.g. AmmoType 3 uses ammo[2].
                if (e.AmmoType >= 1 && ammo != null && e.AmmoType <= ammo.Count)
                    key = Shapes.Join("trail.", ammo[(int)e.AmmoType - 1].Id);
            }
            if (key == null) return null;
            // The first request for a key builds its material once; later projectiles with the
            // same key share it.
            if (!trailArt.TryGetValue(key, out var material))
            {
                var sprite = Shapes.World(key);
                if (sprite != null)
                {
                    material = new Material(Shapes.AdditiveMaterial) { mainTexture = sprite.texture };
                    material.SetColor("_Color", new Color(1.6f, 1.6f, 1.6f, 1));
                    // Repeat wrapping lets the Tile texture mode that UpdateCraftFx sets repeat
                    // the art along the trail.
                    material.mainTexture.wrapMode = TextureWrapMode.Repeat;
                }
                trailArt[key] = material;
            }
            return material;
        }

        /// <summary>FX art whose blob is colour painted on black: added light over any planet.</summary>
        static Material HdrAdditive(float intensity)
        {
            // The colour sets intensity equally on all three channels, keeping the texture's hue
            // and scaling its brightness.
            var material = new Material(Shapes.AdditiveMaterial) { mainTexture = Shapes.Glow.texture };
            material.SetColor("_Color", new Color(intensity, intensity, intensity, 1));
            return material;
        }

        /// <summary>
        /// A particle system driven only through Emit calls: looping, emission and shape are off,
        /// so nothing spawns unless EmitSparks or Explode emits it.
        /// </summary>
        ParticleSystem BuildParticles(string name, Material material, float lifetime, float drag)
        {
            var go = new GameObject(name);
            go.transform.SetParent(fxRoot, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before its modules are configured, and played again at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // World simulation space keeps emitted particles where they were spawned even if
            // fxRoot moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = lifetime;
            main.maxParticles = 2000;
            main.gravityModifier = 0f;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Dampen is a tenth of the drag argument, e.g. 1.6 gives 0.16. With the limit at 0,
            // every moving particle is over the limit and keeps being slowed.
            limit.dampen = drag * 0.1f;
            limit.limit = 0f;
            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Colour stays white over life, so the start colour given to Emit shows through, while
            // alpha fades from 1 through 0.7 at half life to 0.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size falls linearly to 20% of the start size over each particle's life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, 0.2f));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.sortingOrder = OrderFx;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Keeps the nebula quad over the whole view and feeds its shader; the dust layers follow
        /// the dust setting.
        /// </summary>
        void UpdateBackdropFx()
        {
            // With no nebula shader this returns before anything else, including the dust-layer
            // toggle further down.
            if (nebulaMaterial == null) return;

            // An orthographic view is 2 × orthographicSize high and that height times the aspect
            // wide; the quad is scaled to exactly that.
            float viewHeight = cam.orthographicSize * 2;
            float viewWidth = viewHeight * cam.aspect;
            // The quad follows the camera's actual position, shake included, so it always fills
            // the screen.
            nebulaQuad.position = new Vector3(cam.transform.position.x, cam.transform.position.y, 0);
            nebulaQuad.localScale = new Vector3(viewWidth, viewHeight, 1);
            // The seed is folded from the sector id: seed = (seed × 31 + char) mod 97, so it stays
            // within 0..96; e.g. a one-character id "A" (65) gives (31 + 65) mod 97 = 96. Without
            // a Welcome it stays 1.
            float seed = 1f;
            if (session.Welcome != null)
                foreach (char c in session.Welcome.SectorId) seed = (seed * 31 + c) % 97;
            // Offset is the unshaken camera position in protocol coordinates, so the nebula
            // pattern scrolls with the ship rather than the shake.
            var offset = new Vector4(cameraPos.x, cameraPos.y, 0, 0);
            var viewSize = new Vector4(viewWidth, viewHeight, 0, 0);
            nebulaMaterial.SetVector(OffsetId, offset);
            nebulaMaterial.SetVector(ViewSizeId, viewSize);
            nebulaMaterial.SetFloat(SeedId, seed);
            nebulaMaterial.SetFloat(IntensityId, 2.4f * Gfx.NebulaBrightness);

            // Dust parallax layers follow Gfx.Dust; SetActive is called only when the state
            // differs.
            foreach (var layer in parallax)
            {
                var rootGo = layer.Item1.gameObject;
                if (rootGo.activeSelf != Gfx.Dust) rootGo.SetActive(Gfx.Dust);
            }

            // On WebGL with the nebula on, mode 0 is used with octaves Nebula + 1, clamped to
            // 2..5, e.g. Nebula 2 gives 3, and no render target is made. This branch is checked
            // before the legacy and tier branches.
            if (Application.platform == RuntimePlatform.WebGLPlayer && Gfx.Nebula > 0)
            {
                nebulaMaterial.SetFloat(ModeId, 0);
                nebulaMaterial.SetFloat(OctavesId, Mathf.Clamp(Gfx.Nebula + 1, 2, 5));
                return;
            }
            // The legacy setting also uses mode 0, always at 5 octaves.
            if (Gfx.LegacyNebula)
            {
                nebulaMaterial.SetFloat(ModeId, 0);
                nebulaMaterial.SetFloat(OctavesId, 5);
                return;
            }
            if (Gfx.Nebula <= 0)
            {
                // Screen mode never blits and never binds a texture.
                nebulaMaterial.SetFloat(ModeId, 3);
                ReleaseCloudTarget();
                return;
            }

            // Tier 1/2: render the cloud mass into a target at the chosen quality, which the
            // backdrop quad then samples instead of re-running the octaves.
            int height = Gfx.NebulaHeights[Mathf.Clamp(Gfx.Nebula, 1, 4)];
            // Target height comes from the tier table, indexed by Nebula clamped to 1..4, and
            // width follows the camera aspect with a floor of 16; e.g. height 270 at 16:9 gives
            // 480.
            int width = Mathf.Max(16, Mathf.RoundToInt(height * cam.aspect));
            // The target is rebuilt only when its size differs, i.e. after a tier or aspect
            // change, not every frame.
            if (cloudTarget == null || cloudTarget.width != width || cloudTarget.height != height)
            {
                ReleaseCloudTarget();
                cloudTarget = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf)
                {
                    filterMode = FilterMode.Bilinear,
                    // Clamp rather than smear a neighbour in at the edges.
                    wrapMode = TextureWrapMode.Clamp,
                    name = "NebulaClouds"
                };
            }
            // Created lazily from the nebula's own shader, then fed the same offset, size, seed
            // and intensity, so the cloud pass matches the quad.
            if (cloudMaterial == null) cloudMaterial = new Material(nebulaMaterial.shader);
            cloudMaterial.SetVector(OffsetId, offset);
            cloudMaterial.SetVector(ViewSizeId, viewSize);
            cloudMaterial.SetFloat(SeedId, seed);
            cloudMaterial.SetFloat(ModeId, 1);
            cloudMaterial.SetFloat(IntensityId, 2.4f * Gfx.NebulaBrightness);
            // Tier 1 renders 3 octaves, higher tiers 5.
            cloudMaterial.SetFloat(OctavesId, Gfx.Nebula == 1 ? 3 : 5);
            // A null source makes the blit just run cloudMaterial's first pass over the whole
            // target.
            Graphics.Blit(null, cloudTarget, cloudMaterial, 0);

            // Mode 2 makes the quad sample the prepared clouds through _CloudTex.
            nebulaMaterial.SetTexture(CloudTexId, cloudTarget);
            nebulaMaterial.SetFloat(ModeId, 2);
        }

        /// <summary>
        /// Release frees the GPU surface and Destroy the object; the field is nulled so the size
        /// check in UpdateBackdropFx builds a fresh one when needed.
        /// </summary>
        void ReleaseCloudTarget()
        {
            if (cloudTarget == null) return;
            cloudTarget.Release();
            Destroy(cloudTarget);
            cloudTarget = null;
        }

        /// <summary>
        /// Decays shakeAmount at 28 units per second (the cap of 14 drains in 0.5 s), then returns
        /// a Perlin-noise offset. Each axis lies in about -1..1, times the amount and Gfx.Shake;
        /// noise is sampled at 55 units per second for a fast jitter.
        /// </summary>
        Vector2 UpdateShake()
        {
            shakeAmount = Mathf.MoveTowards(shakeAmount, 0, Time.unscaledDeltaTime * 28f);
            // Small residual amounts return zero, so the camera settles exactly.
            if (shakeAmount <= 0.01f) return Vector2.zero;
            float t = Time.unscaledTime * 55f;
            return (new Vector2(Mathf.PerlinNoise(t, 0.3f) - 0.5f, Mathf.PerlinNoise(0.7f, t) - 0.5f) * 2f)
                * shakeAmount * Gfx.Shake;
        }

        /// <summary>
        /// A new shake never adds to the current one: the larger of the two wins, capped at 14.
        /// With shake turned off nothing is stored at all.
        /// </summary>
        void Shake(float amount)
        {
            if (Gfx.Shake > 0.01f)
                shakeAmount = Mathf.Min(14f, Mathf.Max(shakeAmount, amount));
        }

        /// <summary>
        /// Colour precedence: own craft, then NPC by rank, then projectile, then the owner's
        /// faction colour, then a default blue.
        /// </summary>
        Color CraftColor(in EntityState e)
        {
            if (e.Id == session.SelfId) return new Color(0.55f, 0.85f, 1f);
            if (e.Kind == EntityKind.Npc)
                return e.NpcRank == 2 ? new Color(1, 0.55f, 0.2f) : new Color(1, 0.35f, 0.3f);
            if (e.Kind == EntityKind.Projectile) return new Color(1, 0.6f, 0.25f);
            // A drone is coloured by its owner's identity, so it matches the owner's faction.
            var ownerId = e.Kind == EntityKind.Drone ? e.OwnerEntity : e.Id;
            if (session.Identities.TryGetValue(ownerId, out var identity))
            {
                var f = session.Faction(identity.FactionId);
                if (f != null) return Theme.Token(f.ColorToken);
            }
            // Reached when the owner has no identity or its faction is unknown.
            return new Color(0.6f, 0.8f, 1f);
        }

        /// <summary>
        /// Per-frame trail, engine glow and drop halo. powered is true only for craft and
        /// projectiles. Unpowered entities return early; powered ones get a trail and an engine
        /// sprite created once on first use.
        /// </summary>
        void UpdateCraftFx(Visual v, in EntityState e, bool powered, bool alive)
        {
            // Any unpowered entity takes this branch, but only collectables get a halo; other
            // kinds return with nothing drawn.
            if (!powered)
            {
                // Cargo crates: gentle bob/spin, no thrust FX
                if (v.Halo == null && GameSession.IsCollectable(e.Kind))
                {
                    v.Halo = Shapes.NewSprite("halo", v.Root.transform, Shapes.Glow, OrderDrops - 1, true);
                    v.Halo.sharedMaterial = glowMaterial;
                    // Credits and loot boxes have their own colours; any other collectable uses
                    // the resource colour.
                    v.Halo.color = e.Kind == EntityKind.Money ? Theme.ValueCredits : e.Kind == EntityKind.Lootbox ? Theme.Accent : Theme.EntityResource;
                }
                if (v.Halo != null)
                {
                    // The halo breathes between 2.1 and 3.1 times the entity size, with a period
                    // of 2π/3 s; e.g. a 16-unit drop swings between 33.6 and 49.6. Id mod 7
                    // offsets the phase so neighbouring drops do not pulse in unison.
                    float s = v.Size * (2.6f + 0.5f * Mathf.Sin(Time.time * 3f + (e.Id % 7)));
                    v.Halo.transform.localScale = new Vector3(s, s, 1);
                    // Alpha is forced to 0.35 every frame over the colour chosen at creation.
                    var c = v.Halo.color; c.a = 0.35f; v.Halo.color = c;
                    // This is the only rotation a drop gets: UpdateVisual sets rotation only for
                    // craft and projectiles.
                    v.Body.transform.localRotation = Quaternion.Euler(0, 0, Time.time * 25f + e.Id % 360);
                }
                return;
            }
            var color = CraftColor(in e);

            // Trail and engine are built together on the first powered frame, so checking Trail
            // alone stands for both.
            if (v.Trail == null)
            {
                var trailGo = new GameObject("trail");
                trailGo.transform.SetParent(v.Root.transform, false);
                v.Trail = trailGo.AddComponent<TrailRenderer>();
                v.Trail.sharedMaterial = trailMaterial;
                v.Trail.sortingOrder = OrderTrail;
                v.Trail.numCapVertices = 4;
                // A new trail vertex is added only after the source moves 2 units, keeping vertex
                // counts down on slow craft.
                v.Trail.minVertexDistance = 2f;
                v.Trail.textureMode = LineTextureMode.Stretch;
                v.Trail.alignment = LineAlignment.TransformZ;
                // Projectiles with their own trail art draw it tiled; everything else keeps the plain trail.
                var artTrail = e.Kind == EntityKind.Projectile ? TrailArt(in e) : null;
                // Only projectiles look for art. With art, the trail keeps the art's own colours
                // and tiles the texture instead of stretching it.
                if (artTrail != null)
                {
                    v.Trail.sharedMaterial = artTrail;
                    v.Trail.textureMode = LineTextureMode.Tile;
                    v.TrailArt = true;
                }
                v.Engine = Shapes.NewSprite("engine", v.Root.transform, Shapes.Glow, OrderEngine, true);
                v.Engine.sharedMaterial = glowMaterial;
                // LastPosition starts at the current position so the first frame is not taken for
                // a jump.
                v.LastPosition = v.Position;
            }

            // Speed from the velocity vector; thrust is speed / 260 clamped to 0..1, e.g. 130
            // gives 0.5.
            float speed = new Vector2((float)e.Vx, (float)e.Vy).magnitude;
            float thrust = Mathf.Clamp01(speed / 260f);
            bool bullet = e.Kind == EntityKind.Projectile;
            // Projectiles face their velocity, craft their own rotation.
            float facing = bullet ? Mathf.Atan2((float)e.Vy, (float)e.Vx) : (float)e.Rotation;
            // A point behind the craft, opposite its facing; y is negated because protocol y
            // points down. E.g. a 40-unit craft gets a source 16.8 units behind it, a projectile
            // 0.3 of its size.
            var fromSource = -new Vector2(Mathf.Cos(facing), -Mathf.Sin(facing)) * v.Size * (bullet ? 0.3f : 0.42f);

            // A jump of more than 250 units (respawn, reconnect) clears the trail so it does not
            // sweep across the jump.
            if ((v.Position - v.LastPosition).sqrMagnitude > 62500)
            {
                v.Trail.Clear();
            }
            // Updated every frame, so the jump check compares consecutive frames only. A move of
            // exactly 250 units (62500 squared) keeps the trail.
            v.LastPosition = v.Position;

            v.Trail.transform.localPosition = (Vector3)fromSource;
            // Emission needs trails enabled in settings, a living source and a speed over 25; a
            // stopped craft leaves its last trail to fade.
            v.Trail.emitting = Gfx.Trails && alive && speed > 25f;
            // Projectiles keep a fixed 0.25 s trail; craft range from 0.35 s at rest to 0.7 s at
            // full thrust.
            v.Trail.time = bullet ? 0.25f : 0.35f + 0.35f * thrust;
            // Art trails are widest, then plain projectile trails, then craft; e.g. a 40-unit
            // craft starts at 9.6.
            v.Trail.startWidth = v.Size * (v.TrailArt ? 0.6f : bullet ? 0.35f : 0.24f);
            // Plain trails taper to zero width; art trails end at 15% of size so the texture stays
            // visible.
            v.Trail.endWidth = v.TrailArt ? v.Size * 0.15f : 0f;
            // Art trails carry their own colour: white tint, faded over the trail's length.
            var tint = v.TrailArt ? Color.white : color;
            v.Trail.startColor = new Color(tint.r, tint.g, tint.b, v.TrailArt ? 0.95f : 0.75f);
            v.Trail.endColor = new Color(tint.r, tint.g, tint.b, 0);

            // The engine glow shows above 4% thrust, i.e. a speed over 10.4, and only while alive.
            v.Engine.enabled = alive && thrust > 0.04f;
            v.Engine.transform.localPosition = (Vector3)fromSource;
            // Flicker is 0.85..1.0 Perlin noise; id mod 13 picks the noise row so craft flicker
            // independently.
            float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 22f, e.Id % 13);
            // E.g. a 40-unit craft at full thrust and full flicker gets a 38-unit glow; at rest,
            // 14 units times flicker.
            float eng = v.Size * (0.35f + 0.6f * thrust) * flicker;
            v.Engine.transform.localScale = new Vector3(eng, eng, 1f);
            // Ships with a design accent colour light their engine in it; others use the craft
            // colour.
            Color engTint = v.HasAccent ? v.AccentColor : color;
            v.Engine.color = new Color(engTint.r, engTint.g, engTint.b, 0.9f);
        }

        /// <summary>
        /// Turns each combat event into visuals by kind: hits, drone abilities, drone collection
        /// and destruction. Structure hits and destructions are also handled by OnStructureCombat,
        /// which subscribes to the same event separately.
        /// </summary>
        void OnCombatEvents(IList<CombatEvent> events)
        {
            // Bounded: every distinct hit otherwise stays in the table until the next world switch.
            if (hitShownAt.Count > 256) hitShownAt.Clear();
            foreach (var ev in events)
            {
                // The event position falls back to the source coordinates when the target has no
                // visual.
                bool haveTarget = visuals.TryGetValue(ev.TargetEntityId, out var tv);
                var at = haveTarget ? tv.Position : new Vector2((float)ev.SourceX, (float)ev.SourceY);
                bool selfHit = ev.TargetEntityId == session.SelfId;
                bool byMe = ev.SourceEntityId == session.SelfId;

                if (ev.Kind == CombatEventKind.Hit)
                {
                    // A hit on an entity without a visual is skipped entirely, even the damage
                    // number.
                    if (!haveTarget) continue;
                    bool haveSource = visuals.TryGetValue(ev.SourceEntityId, out var sv);
                    var from = haveSource ? sv.Position : new Vector2((float)ev.SourceX, (float)ev.SourceY);
                    // Own shots are gold, shots from a hostile visual red, and everything else
                    // blue.
                    var color = byMe ? new Color(1, 0.82f, 0.45f) : haveSource && sv.Hostile ? new Color(1, 0.3f, 0.35f) : new Color(0.45f, 0.8f, 1f);
                    // The impact point is jittered within min(8, 0.2 × target size), so repeated
                    // hits do not land on one pixel.
                    var burstAt = at + UnityEngine.Random.insideUnitCircle * Mathf.Min(8f, tv.Size * 0.2f);
                    // Causes naming a cannon or rocket count as projectiles, which draw their own
                    // flight, so no beam is added for them.
                    bool rocket = IsProjectileCause(ev.CauseId);
                    var ammoId = ShotLook(ev.AmmoId, byMe, haveSource && sv.Hostile, rocket);
                    // A beam needs a known source id, endpoints more than 1 unit apart and a
                    // non-projectile cause.
                    if (ev.SourceEntityId != 0 && (from - at).sqrMagnitude > 1 && !rocket)
                    {
                        // The beam uses the shot's art when there is one.
                        var shot = ammoId.Length > 0 ? Shapes.World(Shapes.Join("shot.", ammoId == "enemy" ? "enemy.laser" : ammoId)) : null;
                        // The look "enemy" maps to the enemy laser strip; any other look uses
                        // "shot." plus its id. With no strip, the two-layer procedural beam is
                        // drawn in the hit colour.
                        if (shot != null) BeamArt(from, burstAt, shot);
                        else Beam(from, burstAt, color);
                        // Muzzle flash at the shooter, drawn for both beam kinds.
                        Burst(from, 6f, 22f, 0.09f, color, Shapes.Glow, glowMaterial);
                    }
                    // Hit art at the target, shown at most once per short window per target and shot kind.
                    if (ammoId.Length > 0)
                    {
                        // The throttle key is the target plus the projectile flag, so laser and
                        // rocket hit art throttle separately: every 0.2 s and 0.25 s respectively.
                        var hitKey = (ev.TargetEntityId, rocket);
                        if (!hitShownAt.TryGetValue(hitKey, out var shownAt)
                            || Time.time - shownAt >= (rocket ? 0.25f : 0.2f))
                        {
                            hitShownAt[hitKey] = Time.time;
                            // Rocket hit art scales with the target, 0.9 × size clamped to
                            // 70..130; laser hit art is a fixed 40.
                            Flipbook.Once(Shapes.Join("hit.", ammoId), fxRoot,
                                ToUnity(burstAt.x, burstAt.y),
                                rocket ? Mathf.Clamp(tv.Size * 0.9f, 70, 130) : 40, OrderPreview, 24f, rocket ? 0.8f : 0.6f);
                        }
                    }
                    // Shield is the value UpdateVisual copied from the last frame, so a hit that
                    // drains the shield still flashes the shield ring.
                    bool shielded = tv.Shield > 0;
                    if (shielded)
                    {
                        Burst(at, tv.Size * 1.5f, tv.Size * 1.9f,
                            0.22f, Theme.VitalShield, Shapes.Ring(0.14f), glowMaterial);
                    }
                    Burst(burstAt, 10f, 34f, 0.12f, shielded ? Theme.VitalShield : Theme.FxHit, Shapes.Glow, glowMaterial);
                    // EmitSparks reverses the direction given, so the sparks spray back towards
                    // the shooter, with random spread.
                    EmitSparks(burstAt, (burstAt - from).normalized, shielded ? Theme.VitalShield : color, 7);
                    // Own damage shows in the danger colour; damage numbers can be turned off in
                    // settings.
                    if (ev.Damage > 0 && Gfx.DamageNumbers) Float(at, Num(ev.Damage), selfHit ? Theme.Danger : Theme.FxHit);
                    // Shake grows with damage, capped: 2.5 + min(5, 0.12 × damage); e.g. 20 damage
                    // gives 4.9 and anything from about 42 up gives 7.5.
                    if (selfHit) Shake(2.5f + Mathf.Min(5f, ev.Damage * 0.12f));
                }
                else if (ev.Kind == CombatEventKind.AbilityUsed && (ev.CauseId ?? "").StartsWith("drone.")
                    && visuals.TryGetValue(ev.SourceEntityId, out var drone))
                {
                    // Only abilities whose cause id starts with "drone." and whose source has a
                    // visual reach DroneAction.
                    DroneAction(ev, drone);
                }
                else if (ev.Kind == CombatEventKind.Collected && visuals.TryGetValue(ev.SourceEntityId, out var collector)
                    && IsDrone(ev.SourceEntityId))
                {
                    // With no target visual, the beam points 60 units in a random direction from
                    // the drone.
                    var beamTo = haveTarget ? tv.Position : collector.Position + UnityEngine.Random.insideUnitCircle.normalized * 60;
                    Beam(collector.Position, beamTo, new Color(0.45f, 0.95f, 0.85f));
                    Burst(beamTo, 6f, 26f, 0.25f, new Color(0.45f, 0.95f, 0.85f), Shapes.Glow, glowMaterial);
                }
                else if (ev.Kind == CombatEventKind.Destroyed)
                {
                    // For destruction the source id is the destroyed entity. Its size sets the
                    // explosion: 2.4 × size with a floor of 60, or 80 when there is no visual.
                    bool art = visuals.TryGetValue(ev.SourceEntityId, out var dead);
                    var deadAt = art ? dead.Position : new Vector2((float)ev.SourceX, (float)ev.SourceY);
                    float size = art ? Mathf.Max(60f, dead.Size * 2.4f) : 80f;
                    Explode(deadAt, size);
                    // Without an own ship the distance is 9999, which the falloff below maps to
                    // zero shake.
                    float dist = session.HasSelf ? (deadAt - Pos(session.Self)).magnitude : 9999f;
                    // Shake falls linearly from 9 at 100 units to 0 at 900, then scales by size /
                    // 80 clamped to 0.8..2.2; e.g. 500 units away and size 120 gives 4.5 × 1.5 =
                    // 6.75.
                    Shake(Mathf.Lerp(9f, 0f, Mathf.InverseLerp(100f, 900f, dist)) * Mathf.Clamp(size / 80f, 0.8f, 2.2f));
                }
            }
        }

        /// <summary>
        /// Lazily filled cache of the strings for 0..999, so common damage numbers do not allocate
        /// a new string on every hit.
        /// </summary>
        static readonly string[] smallNumbers = new string[1000];

        /// <summary>
        /// Negative values and values of 1000 or more bypass the cache and allocate each time.
        /// </summary>
        public static string Num(int n) =>
            n >= 0 && n < smallNumbers.Length ? smallNumbers[n] ??= n.ToString() : n.ToString();

        /// <summary>
        /// Linear scan of the current frame; an id not in the frame counts as no drone.
        /// </summary>
        bool IsDrone(ulong entityId)
        {
            foreach (var e in session.Frame) if (e.Id == entityId) return e.Kind == EntityKind.Drone;
            return false;
        }

        /// <summary>
        /// Drone actions play their cosmetic through the same feedback event as combat.
        /// Three families, deliberately distinguishable:
        /// - lure: warm rings that expand and fade
        /// - pulse: a cool ring plus a faint expanding glow and sparks
        /// - mark: a line from caster to target and a ring held on the target
        /// Outcomes stay server-authoritative; this is a receipt, never a source of truth.
        /// </summary>
        void DroneAction(CombatEvent ev, Visual drone)
        {
            // Finds the catalogue drone whose id equals the cause id; if several match, the last
            // one wins. No catalogue or no action means nothing is drawn.
            DroneActionInfo action = null;
            if (session.Catalogue != null)
                foreach (var d in session.Catalogue.Drones)
                    if (d.Id == ev.CauseId) action = d.Action;
            if (action == null) return;
            // A radius of 0 or less falls back to 300 units.
            float radius = action.Radius > 0 ? (float)action.Radius : 300f;
            switch (action.Kind)
            {
                case DroneActionKind.Lure:
                    var warm = new Color(1f, 0.72f, 0.3f, 0.85f);
                    // Lure: two rings expanding from the drone to 2r and 1.4r over 0.9 s and 0.65
                    // s, plus a short glow of 1.2 to 3 times the drone's size.
                    Burst(drone.Position, drone.Size, radius * 2f, 0.9f, warm, Shapes.Ring(0.05f), glowMaterial);
                    Burst(drone.Position, drone.Size, radius * 1.4f, 0.65f, warm, Shapes.Ring(0.07f), glowMaterial);
                    Burst(drone.Position, drone.Size * 1.2f, drone.Size * 3f, 0.4f, warm, Shapes.Glow, glowMaterial);
                    break;
                case DroneActionKind.Pulse:
                    var cool = new Color(0.55f, 0.85f, 1f, 0.9f);
                    // Pulse: a quick ring to 2r, a faint glow swelling from 0.6r to 2r, and 12
                    // sparks sprayed all round, since a zero direction gives only the random
                    // spread.
                    Burst(drone.Position, drone.Size, radius * 2f, 0.35f, cool, Shapes.Ring(0.09f), glowMaterial);
                    Burst(drone.Position, radius * 0.6f, radius * 2f, 0.5f, new Color(cool.r, cool.g, cool.b, 0.25f), Shapes.Glow, glowMaterial);
                    EmitSparks(drone.Position, Vector2.zero, cool, 12);
                    break;
                case DroneActionKind.Mark:
                    // Mark needs the target's visual; without one nothing is drawn, not even the
                    // beam.
                    if (!visuals.TryGetValue(ev.TargetEntityId, out var targetVisual)) break;
                    float duration = action.DurationSeconds > 0 ? (float)action.DurationSeconds : 8f;
                    var line = new Color(1f, 0.35f, 0.4f, 0.95f);
                    Beam(drone.Position, targetVisual.Position, line);
                    // Parented to the target's root so the ring follows it. When the target's
                    // visual is destroyed the ring goes with it, and UpdateEffects drops the entry
                    // once its object is gone.
                    var mark = Shapes.NewSprite("drone-mark", targetVisual.Root.transform, Shapes.Ring(0.06f), OrderMarkers - 2, true);
                    mark.sharedMaterial = glowMaterial;
                    mark.color = line;
                    mark.transform.localPosition = Vector3.zero;
                    // Scales are divided by the sprite's own size so they are world units; e.g. a
                    // 40-unit target gives max(48, 64) = 64, shrinking from 1.3 × 64 to 64 over
                    // the duration (8 s by default).
                    float unit = Mathf.Max(mark.sprite.bounds.size.x, mark.sprite.bounds.size.y);
                    float markScale = Mathf.Max(48f, targetVisual.Size * 1.6f) / unit;
                    effects.Add(new Effect
                    {
                        Go = mark.gameObject, Renderer = mark, Start = Time.time, Duration = duration,
                        Color = line, FromScale = markScale * 1.3f, ToScale = markScale,
                    });
                    break;
            }
        }

        /// <summary>
        /// The look of a shot: its own ammo art when it has hit art and is not hostile, "enemy" for
        /// hostile fire, otherwise the shooter's active ammo slot for own fire.
        /// </summary>
        string ShotLook(string ammoId, bool own, bool hostile, bool rocket)
        {
            // Precedence: a non-hostile shot with its own hit art keeps its ammo id, hostile fire
            // becomes "enemy", own fire falls back to the active ammo slot, and anything else gets
            // an empty look, which means no hit art.
            if (!string.IsNullOrEmpty(ammoId) && !hostile && Shapes.World(Shapes.Join("hit.", ammoId)) != null) return ammoId;
            if (hostile) return "enemy";
            if (own && session.Player != null)
            {
                // Projectile shots read the second slot list and its active index; lasers the
                // first.
                var slots = rocket ? session.Player.AmmoSlots2 : session.Player.AmmoSlots1;
                var active = rocket ? session.Player.ActiveAmmoSlot2 : session.Player.ActiveAmmoSlot;
                // An active index outside the list gives no look, as does a null entry.
                if (active >= 0 && active < slots.Count) return slots[active] ?? "";
            }
            return "";
        }

        /// <summary>Shot art: a "shot.&lt;artId&gt;" strip stretched from the shooter to the target,
        /// with no glow underlay.</summary>
        void BeamArt(Vector2 from, Vector2 to, Sprite strip)
        {
            // Places the strip midway between the points, rotated along the shot, with x scaled so
            // its width equals the distance and y so it is 18 units thick.
            var d = to - from;
            float length = d.magnitude;
            var laser = Shapes.NewSprite("beam-art", fxRoot, strip, OrderFx + 1, true);
            laser.transform.SetPositionAndRotation(
                ToUnity((from.x + to.x) / 2, (from.y + to.y) / 2),
                Quaternion.Euler(0, 0, Angle(Mathf.Atan2(d.y, d.x))));
            var sz = strip.bounds.size;
            var scale = new Vector3(length / sz.x, 18f / sz.y, 1f);
            laser.transform.localScale = scale;
            // FromScale -1 opts out of the uniform scale easing, and IsBeam makes UpdateEffects
            // thin BeamScale's y over the 0.18 s life.
            effects.Add(new Effect
            {
                Go = laser.gameObject, Renderer = laser, Start = Time.time, Duration = 0.18f,
                Color = Color.white, FromScale = -1f, BeamScale = scale, IsBeam = true
            });
        }

        /// <summary>
        /// Draws a procedural laser as two stacked sprites, a wide glow and a thin core, plus an
        /// optional art core, all centred on the midpoint and registered as 0.16 s effects.
        /// </summary>
        void Beam(Vector2 from, Vector2 to, Color color)
        {
            var d = to - from;
            var beamLength = d.magnitude;
            var rotation = Quaternion.Euler(0, 0, Angle(Mathf.Atan2(d.y, d.x)));
            var centre = ToUnity((from.x + to.x) / 2, (from.y + to.y) / 2);
            // The local function reuses the centre, rotation and length computed once above for
            // each layer it adds.
            void Layer(Material material, float width, Color tint)
            {
                var beam = Shapes.NewSprite("beam", fxRoot, Shapes.Beam, OrderFx, true);
                beam.sharedMaterial = material;
                beam.color = tint;
                beam.transform.SetPositionAndRotation(centre, rotation);
                var beamScale = new Vector3(beamLength, width, 1);
                beam.transform.localScale = beamScale;
                effects.Add(new Effect
                {
                    Go = beam.gameObject, Renderer = beam, Start = Time.time, Duration = 0.16f,
                    Color = tint, FromScale = -1, BeamScale = beamScale, IsBeam = true
                });
            }
            // A wide tinted glow with a bright, narrow core on top.
            Layer(beamGlowMaterial, 22f, new Color(color.r, color.g, color.b, 0.55f));
            // The core is its colour blended 60% towards white, 5 units wide, over the 22-unit
            // glow.
            Layer(beamCoreMaterial, 5f, Color.Lerp(color, Color.white, 0.6f));

            // The laser art core, stretched to the hit distance; missing art keeps the procedural layers only.
            var artCore = Shapes.World("fx-laser");
            // The art core is rotated a further 90°, its vertical axis lying along the beam, and
            // its y scale follows the beam length.
            if (artCore != null)
            {
                var core = Shapes.NewSprite("beam-art", fxRoot, artCore, OrderFx + 1, true);
                core.sharedMaterial = beamCoreMaterial;
                var coreTint = Color.Lerp(color, Color.white, 0.35f);
                core.color = coreTint;
                core.transform.SetPositionAndRotation(centre, rotation * Quaternion.Euler(0, 0, 90));
                var size = artCore.bounds.size;
                var scale = new Vector3(3f / (size.x * 0.01f), beamLength / (size.y * 0.73f), 1);
                core.transform.localScale = scale;
                effects.Add(new Effect
                {
                    Go = core.gameObject, Renderer = core, Start = Time.time, Duration = 0.16f,
                    Color = coreTint, FromScale = -1, BeamScale = scale, IsBeam = true
                });
            }
        }

        void EmitSparks(Vector2 at, Vector2 direction, Color color, int count)
        {
            // Particle setting 0 emits nothing; setting 1 halves the count, rounding up, e.g. 7
            // becomes 4.
            if (Gfx.Particles == 0) return;
            if (Gfx.Particles == 1) count = (count + 1) / 2;
            var emit = default(ParticleSystem.EmitParams);
            for (int i = 0; i < count; i++)
            {
                // With a zero direction (the drone pulse) only the random part remains, so the
                // sparks spread in all directions.
                var dir = (-direction + UnityEngine.Random.insideUnitCircle * 0.9f).normalized;
                emit.position = ToUnity(at.x, at.y);
                // y is negated into scene space, and speeds are random between 60 and 240.
                emit.velocity = new Vector3(dir.x, -dir.y, 0) * UnityEngine.Random.Range(60f, 240f);
                emit.startSize = UnityEngine.Random.Range(2.5f, 6f);
                emit.startLifetime = UnityEngine.Random.Range(0.18f, 0.5f);
                emit.startColor = Color.Lerp(color, Color.white, UnityEngine.Random.value * 0.5f);
                sparks.Emit(emit, 1);
            }
        }

        /// <summary>
        /// A flash, an optional explosion-art burst lasting DestroyBurstSeconds, and a ring, all
        /// centred on the point, then embers and smoke.
        /// </summary>
        void Explode(Vector2 at, float size)
        {
            var boom = Shapes.World("fx-explosion");
            Burst(at, size * 0.5f, size * 2.6f, 0.18f, new Color(1, 0.95f, 0.8f), Shapes.Glow, glowMaterial);
            if (boom != null) Burst(at, size * 0.35f, size * 1.15f, DestroyBurstSeconds, Color.white, boom, Shapes.AdditiveMaterial);
            Burst(at, size * 0.3f, size * 2.2f, 0.55f, Theme.FxDestroy, Shapes.Ring(0.06f), glowMaterial);

            var emit = default(ParticleSystem.EmitParams);
            var centre = ToUnity(at.x, at.y);
            // Ember count is 0.45 × size clamped to 24..110, divided by 3 on the low particle
            // setting; e.g. size 120 gives 54 (18 on low) and size 40 gives 24 (8 on low).
            int emberCount = Gfx.Particles == 0 ? 0 : Mathf.Clamp((int)(size * 0.45f), 24, 110) / (Gfx.Particles == 1 ? 3 : 1);
            for (int i = 0; i < emberCount; i++)
            {
                var dir = UnityEngine.Random.insideUnitCircle.normalized;
                emit.position = centre + (Vector3)(dir * UnityEngine.Random.Range(0, size * 0.15f));
                emit.velocity = (Vector3)dir * UnityEngine.Random.Range(40, 90 + size * 3.2f);
                emit.startSize = UnityEngine.Random.Range(3f, 9f);
                emit.startLifetime = UnityEngine.Random.Range(0.5f, 1.4f);
                emit.startColor = Color.Lerp(new Color(1, 0.45f, 0.15f), new Color(1, 0.9f, 0.6f), UnityEngine.Random.value);
                embers.Emit(emit, 1);
            }
            // Ten smoke puffs on every explosion, independent of the particle setting, each sized
            // 0.5 to 1.1 times the explosion.
            for (int i = 0; i < 10; i++)
            {
                var dir = UnityEngine.Random.insideUnitCircle;
                emit.position = centre + (Vector3)(dir * size * 0.25f);
                emit.velocity = (Vector3)dir * UnityEngine.Random.Range(8f, 40f);
                emit.startSize = UnityEngine.Random.Range(size * 0.5f, size * 1.1f);
                emit.startLifetime = UnityEngine.Random.Range(0.9f, 1.8f);
                emit.startColor = new Color(0.32f, 0.28f, 0.3f, 0.28f);
                smoke.Emit(emit, 1);
            }
        }

        // ---------------------------------------------------------- structures

        const int OrderTerritory = -22, OrderStructureRange = -7, OrderStructure = 3, OrderPreview = 22;
        /// <summary>
        /// The fallback radius applies when neither the entity nor the catalogue gives one. Clicks
        /// reach at least the click radius even on smaller structures.
        /// </summary>
        const float StructureFallbackRadius = 40f, StructureClickRadius = 30f;

        /// <summary>
        /// Null until EnsureStructures runs; its null state is the guard for the whole one-time
        /// structure setup.
        /// </summary>
        StructureStore structureStore;
        Transform structureRoot, territoryRoot, previewRoot;
        SpriteRenderer structureTargetMarker, structureSelectMarker, previewGhost, previewRim;
        /// <summary>
        /// Structure visuals by entity id, swept per frame like the entity visuals.
        /// </summary>
        readonly Dictionary<ulong, StructureVisual> structureVisuals = new Dictionary<ulong, StructureVisual>();
        readonly List<ulong> structureStale = new List<ulong>();
        readonly List<TerritoryVisual> territoryVisuals = new List<TerritoryVisual>();
        readonly List<SpriteRenderer> previewRings = new List<SpriteRenderer>();
        Welcome territoryWelcome;
        /// <summary>
        /// previewFrame starts at -10 so no preview shows before one is fed. A revision of -1
        /// forces a territory restyle on the next update.
        /// </summary>
        int territoryRevision = -1, previewFrame = -10, previewRingsUsed;
        string territoryStyleKey = "";
        /// <summary>
        /// The structure the player is inspecting; 0 means none.
        /// </summary>
        ulong highlightedStructure;

        void EnsureStructures()
        {
            // Idempotent setup, called from both UpdateStructures and SetPlacementPreview, so a
            // preview can be fed before the first LateUpdate.
            if (structureStore != null) return;
            structureStore = StructureStore.Get(session);
            structureRoot = NewRoot("Structures");
            territoryRoot = NewRoot("Territories");
            previewRoot = NewRoot("PlacementPreview");
            structureTargetMarker = Shapes.NewSprite("StructureTarget", fxRoot, Shapes.Brackets, OrderMarkers, false);
            structureTargetMarker.color = Theme.Danger;
            structureTargetMarker.enabled = false;
            structureSelectMarker = Shapes.NewSprite("StructureSelect", fxRoot, Shapes.Ring(0.05f), OrderMarkers, false);
            structureSelectMarker.enabled = false;
            // A second subscription beside OnCombatEvents; each sees every event, and this one
            // handles turret aim and structure hits.
            session.CombatEvents += OnStructureCombat;
        }

        /// <summary>Called from LateUpdate. Structures and placement visuals show only while playing.</summary>
        public void UpdateStructures(bool playing)
        {
            // Setup runs here too, so this method is the first entry point on the first frame.
            EnsureStructures();
            structureRoot.gameObject.SetActive(playing);
            territoryRoot.gameObject.SetActive(playing);
            // A preview lives exactly as long as it is being fed every frame.
            bool previewing = playing && Time.frameCount - previewFrame <= 1;
            // A preview counts as live on the frame it was fed and the next one; e.g. fed on frame
            // 100, it shows on frames 100 and 101 and is hidden on 102.
            previewRoot.gameObject.SetActive(previewing);
            // Plates and territory labels sit in the UI layer, not under the roots deactivated
            // above, so they are hidden here explicitly.
            if (!playing)
            {
                foreach (var v in structureVisuals.Values) if (v.Plate != null) v.Plate.style.display = DisplayStyle.None;
                foreach (var z in territoryVisuals) z.Label.style.display = DisplayStyle.None;
                structureTargetMarker.enabled = structureSelectMarker.enabled = false;
                return;
            }
            // Sync first so territory restyling and the markers see this frame's structure
            // positions.
            SyncStructures();
            UpdateTerritories();
            UpdateStructureMarkers();
        }

        /// <summary>Drop every instance on a world switch (entities are per-world).</summary>
        public void ClearStructures()
        {
            // DestroyStructure removes each UI plate as well as the root, since plates live in the
            // label layer.
            foreach (var v in structureVisuals.Values) DestroyStructure(v);
            structureVisuals.Clear();
            foreach (var t in territoryVisuals) t.Label.RemoveFromHierarchy();
            territoryVisuals.Clear();
            // The territory root exists only after EnsureStructures, so a clear before that is
            // skipped.
            if (territoryRoot != null)
                foreach (Transform child in territoryRoot) Destroy(child.gameObject);
            // Nulling the Welcome reference and the revision forces a full territory rebuild and
            // restyle on the next update.
            territoryWelcome = null;
            territoryRevision = -1;
            highlightedStructure = 0;
        }

        /// <summary>Structure under a world point (empty: 0). Wreckage does not take clicks.</summary>
        public ulong StructureAt(Vector2 world)
        {
            // Nearest non-wreck whose distance is within max(radius, 30); e.g. a 20-unit structure
            // still takes clicks out to 30 units.
            ulong best = 0;
            float bestDistance = float.MaxValue;
            foreach (var pair in structureVisuals)
            {
                var v = pair.Value;
                if (v.Wreck) continue;
                var d = (v.Position - world).magnitude;
                // Ties keep the first structure found, since only a strictly smaller distance
                // replaces it.
                if (d <= Mathf.Max(v.Radius, StructureClickRadius) && d < bestDistance)
                {
                    bestDistance = d;
                    best = pair.Key;
                }
            }
            return best;
        }

        /// <summary>A structure's world position and native radius, if it is in the current frame.</summary>
        public bool TryStructure(ulong id, out Vector2 position, out float radius)
        {
            // Only structures synced this frame are known; the out values are zeroed on a miss.
            if (structureVisuals.TryGetValue(id, out var v))
            {
                position = v.Position;
                radius = v.Radius;
                return true;
            }
            position = default;
            radius = 0f;
            return false;
        }

        /// <summary>The row a player inspected, kept ringed in the world (0: nothing).</summary>
        public void HighlightStructure(ulong id) => highlightedStructure = id;

        /// <summary>
        /// Mark-and-sweep like SyncEntities, but limited to Structure entities; each seen one is
        /// updated from its entity state.
        /// </summary>
        void SyncStructures()
        {
            foreach (var v in structureVisuals.Values) v.Seen = false;
            foreach (var e in session.Frame)
            {
                if (e.Kind != EntityKind.Structure) continue;
                if (!structureVisuals.TryGetValue(e.Id, out var v))
                {
                    v = new StructureVisual { Root = new GameObject("Structure " + e.Id) };
                    v.Root.transform.SetParent(structureRoot, false);
                    structureVisuals[e.Id] = v;
                }
                v.Seen = true;
                UpdateStructure(v, e);
            }
            structureStale.Clear();
            foreach (var pair in structureVisuals) if (!pair.Value.Seen) structureStale.Add(pair.Key);
            foreach (var id in structureStale)
            {
                DestroyStructure(structureVisuals[id]);
                structureVisuals.Remove(id);
            }
        }

        void DestroyStructure(StructureVisual v)
        {
            if (v.Plate != null) v.Plate.RemoveFromHierarchy();
            Destroy(v.Root);
        }

        void UpdateStructure(StructureVisual v, in EntityState e)
        {
            // The label may be missing; the type id then comes from the store's marker, and
            // failing both it is the empty string.
            structureStore.TryLabel(e.Id, out StructureLabel label);
            string typeId = label != null ? label.StructureId
                : (structureStore.TryMarker(e.Id, out var marker) ? marker.StructureId : "");
            // info may be null, and every use below checks for that.
            StructureInfo info = structureStore.Info(typeId);
            // Only mining_rig and turret have their own look; every other kind, unknown ones
            // included, draws as a beacon.
            string kind = info != null && (info.Kind == "mining_rig" || info.Kind == "turret") ? info.Kind : "beacon";
            // A positive Amount on the entity overrides the catalogue radius, which overrides the
            // 40-unit fallback.
            float radius = e.Amount > 0 ? e.Amount
                : (info != null && info.Radius > 0 ? (float)info.Radius : StructureFallbackRadius);
            // The body is rebuilt only when the kind or radius changes; other updates only
            // recolour and move parts.
            if (v.Kind != kind || !Mathf.Approximately(v.Radius, radius)) BuildStructureShape(v, kind, radius, info);
            v.Position = Pos(e);
            v.Root.transform.localPosition = ToUnity(e.X, e.Y);

            // A structure reporting no maximum hull is never a wreck.
            v.Wreck = e.MaxHull > 0 && e.Hull <= 0;
            // The relation drives the tint, the bars and the plate below.
            var relation = structureStore.RelationOf(label);
            // Own structures use the primary text colour, clan ones the friendly colour, and
            // foreign or unlabelled ones the platform colour.
            Color tint = label == null ? Theme.EntityPlatform
                : relation == StructureStore.Relation.Own ? Theme.TextPrimary
                : relation == StructureStore.Relation.Clan ? Theme.EntityFriendly : Theme.EntityPlatform;
            // A decaying platform pulses its rim towards the warning colour.
            bool decaying = StructureStore.IsDecaying(label);
            // Despite its name, this is the diameter, used as the base size for the glow and the
            // beacon ping.
            float pulse = radius * 2f;
            float now = Time.time;
            // A per-id offset of 0..10 so identical structures animate out of step.
            float stagger = e.Id % 11;

            // A wreck is drawn dark and flat: its glow, accent and range are hidden, and its bars
            // and plate are updated, which hides them because of the wreck flag.
            if (v.Wreck)
            {
                var wreck = new Color(0.32f, 0.33f, 0.36f, 0.6f);
                v.Base.color = new Color(0.05f, 0.06f, 0.08f, 0.7f);
                v.Rim.color = v.Core.color = wreck;
                if (v.Accent != null) v.Accent.enabled = false;
                if (v.Glow != null) v.Glow.enabled = false;
                if (v.Range != null) v.Range.enabled = false;
                UpdateStructureBars(v, e, label, relation);
                UpdateStructurePlate(v, label, info, relation);
                return;
            }

            v.Base.color = new Color(0.06f, 0.08f, 0.12f, 0.95f);
            // While decaying, the rim swings between 20% and 100% of the way to the warning colour
            // (0.6 ± 0.4), with a period of 2π/3 s.
            v.Rim.color = decaying ? Color.Lerp(tint, Theme.Warning, 0.6f + 0.4f * Mathf.Sin(now * 3)) : tint;
            // The crest colour is used only when the label has a non-empty string that parses as
            // an HTML colour; otherwise the tint stands in.
            Color crest = label != null && label.CrestColor.Length > 0
                && ColorUtility.TryParseHtmlString(label.CrestColor, out var parsed) ? parsed : tint;
            v.Glow.enabled = true;
            // The glow breathes between 1.45 and 1.95 times the diameter; a decaying structure's
            // glow drops from alpha 0.3 to 0.14.
            float glow = pulse * (1.7f + 0.25f * Mathf.Sin(now * 1.4f + stagger));
            v.Glow.transform.localScale = new Vector3(glow, glow, 1);
            v.Glow.color = new Color(crest.r, crest.g, crest.b, decaying ? 0.14f : 0.3f);

            switch (kind)
            {
                case "mining_rig":
                    // The drill turns only for a labelled, non-decaying rig with a resource set
                    // and room left in its store.
                    bool working = label != null && !decaying && label.StoreResourceId.Length > 0
                        && label.StoreUnits < label.StoreCapacity;
                    // The core shows the resource's own hue; the drill turns only while the store has room.
                    var drillResource = label != null ? session.Resource(label.StoreResourceId) : null;
                    v.Core.color = drillResource != null ? Theme.Token(drillResource.ColorToken) : tint;
                    v.Accent.enabled = true;
                    v.Accent.color = new Color(tint.r, tint.g, tint.b, 0.85f);
                    // Rotation accumulates on the transform at -40 degrees per second, so the
                    // drill stops at whatever angle it reached.
                    if (working) v.Accent.transform.Rotate(0, 0, -40f * Time.deltaTime);
                    break;
                case "turret":
                    // Dry means a magazine exists and is empty; a turret with no magazine is never
                    // dry.
                    bool dry = label != null && label.AmmoCapacity > 0 && label.AmmoCount <= 0;
                    v.Core.color = Theme.SurfaceOverlay;
                    v.Accent.enabled = true;
                    v.Accent.color = dry ? new Color(tint.r, tint.g, tint.b, 0.45f) : tint;
                    // With no recent shot the barrel idles round at 0.35 rad/s. OnStructureCombat
                    // points it at a target and holds it there for 1.5 s by setting AimUntil.
                    if (now > v.AimUntil) v.AimAngle += 0.35f * Time.deltaTime;
                    v.Aim.localRotation = Quaternion.Euler(0, 0, Angle(v.AimAngle));
                    if (v.Range != null)
                    {
                        // An enemy cannon's limits are worth reading; your own is just catalogue maths.
                        bool hostile = relation == StructureStore.Relation.Foreign;
                        // A foreign turret's range ring shows in the danger colour at 0.34 alpha;
                        // own and clan rings take the tint at 0.22, and any dry turret drops to
                        // 0.1.
                        var reach = hostile ? Theme.Danger : tint;
                        v.Range.enabled = true;
                        v.Range.color = new Color(reach.r, reach.g, reach.b, dry ? 0.1f : hostile ? 0.34f : 0.22f);
                    }
                    break;
                default:
                    v.Core.color = tint;
                    // A slow concentric ping: "this broadcasts", the one affordance of a beacon.
                    float phase = (now * 0.42f + stagger * 0.09f) % 1f;
                    // Phase cycles 0..1 every 1 / 0.42 ≈ 2.4 s. The ping grows from half the
                    // diameter to 2.4 times it while fading out; e.g. radius 40 gives 40 up to
                    // 192.
                    float ring = Mathf.Lerp(pulse * 0.5f, pulse * 2.4f, phase);
                    v.Accent.enabled = !decaying;
                    v.Accent.transform.localScale = new Vector3(ring, ring, 1);
                    v.Accent.color = new Color(crest.r, crest.g, crest.b, 0.55f * (1f - phase));
                    break;
            }

            UpdateStructureBars(v, e, label, relation);
            UpdateStructurePlate(v, label, info, relation);
        }

        void BuildStructureShape(StructureVisual v, string kind, float radius, StructureInfo info)
        {
            // The previous shape subtree is destroyed whole. Bars live under Root, not Shape, so
            // they survive; Aim and Range are reset because only a turret recreates them.
            if (v.Shape != null) Destroy(v.Shape.gameObject);
            v.Kind = kind;
            v.Radius = radius;
            v.Aim = null;
            v.Range = null;

            var shape = new GameObject("shape").transform;
            shape.SetParent(v.Root.transform, false);
            v.Shape = shape;
            float size = radius * 2f;

            // Glow sits below the base, and the parts stack upward from the rim to the core,
            // accent and picture.
            v.Glow = Shapes.NewSprite("glow", shape, Shapes.Glow, OrderStructure - 1, true);
            v.Glow.sharedMaterial = glowMaterial;
            v.Base = Shapes.NewSprite("base", shape, Shapes.Disc, OrderStructure, false);
            v.Base.transform.localScale = new Vector3(size, size, 1);
            v.Rim = Shapes.NewSprite("rim", shape, Shapes.Ring(0.1f), OrderStructure + 1, false);
            v.Rim.transform.localScale = new Vector3(size, size, 1);

            switch (kind)
            {
                case "mining_rig":
                {
                    // Hub and a turning drill ring, so an idle rig is visibly different from one
                    // with work in hand.
                    v.Accent = Shapes.NewSprite("drill", shape, Shapes.DashedRing(0.25f, 6), OrderStructure + 2, false);
                    // The dashed drill ring is 0.78 of the diameter, around a box core rotated 45°
                    // into a diamond.
                    v.Accent.transform.localScale = new Vector3(size * 0.78f, size * 0.78f, 1);
                    v.Core = Shapes.NewSprite("core", shape, Shapes.Box, OrderStructure + 3, false);
                    v.Core.transform.localScale = new Vector3(size * 0.3f, size * 0.3f, 1);
                    v.Core.transform.localRotation = Quaternion.Euler(0, 0, 45);
                    break;
                }
                case "turret":
                {
                    // A core, a swivelling barrel and, when the catalogue states one, the range ring.
                    v.Core = Shapes.NewSprite("core", shape, Shapes.Disc, OrderStructure + 2, false);
                    v.Core.transform.localScale = new Vector3(size * 0.6f, size * 0.6f, 1);
                    // Aim is an empty pivot; the barrel and any turret picture hang from it, so
                    // rotating Aim swivels them together.
                    v.Aim = new GameObject("aim").transform;
                    v.Aim.SetParent(shape, false);
                    v.Accent = Shapes.NewSprite("barrel", v.Aim, Shapes.Triangle, OrderStructure + 3, false);
                    // The barrel is pushed 0.16 of the diameter along the pivot's local x, off
                    // centre.
                    v.Accent.transform.localPosition = new Vector3(size * 0.16f, 0, 0);
                    v.Accent.transform.localScale = new Vector3(size * 0.62f, size * 0.62f, 1);
                    if (info != null && info.Range > 0)
                    {
                        // OrderStructureRange sits under everything structure-shaped: a dashed,
                        // very faint bound.
                        v.Range = Shapes.NewSprite("range", shape, Shapes.DashedRing(0.008f, 72), OrderStructureRange, false);
                        // The catalogue range is a radius, so the ring is scaled to twice it.
                        float reach = (float)info.Range * 2f;
                        v.Range.transform.localScale = new Vector3(reach, reach, 1);
                    }
                    break;
                }
                default:
                {
                    // A beacon: a diamond core and a glowing ping ring.
                    v.Core = Shapes.NewSprite("core", shape, Shapes.Diamond, OrderStructure + 2, false);
                    v.Core.transform.localScale = new Vector3(size * 0.52f, size * 0.52f, 1);
                    v.Accent = Shapes.NewSprite("ping", shape, Shapes.Ring(0.05f), OrderStructure - 1, true);
                    v.Accent.sharedMaterial = glowMaterial;
                    break;
                }
            }

            // Picture over the procedural body when there is art for this kind.
            var picture = Shapes.World("structure-" + kind.Replace('_', '-'));
            // The art key is "structure-" plus the kind with underscores as dashes. A turret's
            // picture hangs from the aim pivot, turned -90°, so it swivels with the barrel.
            if (picture != null)
            {
                var pic = Shapes.NewSprite("picture", kind == "turret" && v.Aim != null ? v.Aim : shape, picture,
                    OrderStructure + 4, false);
                // The picture is fitted to 1.25 times the diameter, slightly larger than the
                // procedural body it covers.
                Shapes.Fit(pic, size * 1.25f);
                if (kind == "turret" && v.Aim != null) pic.transform.localRotation = Quaternion.Euler(0, 0, -90);
            }
        }

        /// <summary>
        /// Up to two bars above the structure: hull, then a domain bar stacked 4.7 units above it
        /// when the hull bar is shown. Each is created on first need and disabled otherwise.
        /// </summary>
        void UpdateStructureBars(StructureVisual v, in EntityState e, StructureLabel label, StructureStore.Relation relation)
        {
            // The hull bar shows while damaged, targeted or inspected.
            bool damaged = !v.Wreck && e.MaxHull > 0 && (e.Hull < e.MaxHull || e.Id == session.TargetId || e.Id == highlightedStructure);
            // Width is 1.5 × radius with a floor of 34, and the first bar sits 9 units past the
            // radius; e.g. radius 40 gives width 60 at y 49.
            float width = Mathf.Max(34f, v.Radius * 1.5f), height = 3.2f;
            float hullY = v.Radius + 9f;
            if (damaged)
            {
                if (v.HullBack == null) StructureBar(v, out v.HullBack, out v.HullFill);
                // Hull fraction clamped to 0..1; MaxHull is known to be positive here, so there is
                // no division by zero.
                float fraction = Mathf.Clamp01(e.Hull / (float)e.MaxHull);
                Bar(v.HullBack, v.HullFill, width, height, hullY, fraction);
                v.HullFill.color = Theme.HullColor(fraction);
                hullY += height + 1.5f;
            }
            else if (v.HullBack != null) { v.HullBack.enabled = v.HullFill.enabled = false; }

            // The domain bar: mining rigs carry their material, turrets their ammo. Shown for
            // every structure that is not foreign.
            long domainMax = label == null ? 0 : label.StoreCapacity > 0 ? label.StoreCapacity : label.AmmoCapacity;
            // Shown only to own and clan structures that are not wrecked; the store capacity is
            // used when present, otherwise the ammo capacity.
            if (!v.Wreck && domainMax > 0 && relation != StructureStore.Relation.Foreign)
            {
                if (v.FillBack == null) StructureBar(v, out v.FillBack, out v.FillFill);
                bool store = label.StoreCapacity > 0;
                // A rig shows its units, a turret its ammo, both as a fraction of domainMax; e.g.
                // 30 of 120 gives 0.25.
                float fill = Mathf.Clamp01((store ? label.StoreUnits : label.AmmoCount) / (float)domainMax);
                Bar(v.FillBack, v.FillFill, width, height, hullY, fill);
                // A full rig is ready to be emptied; a low ammo store is the failure state.
                v.FillFill.color = store
                    ? (fill >= 1 ? Theme.Accent : Theme.ValueCargo)
                    : (fill <= 0.2f ? Theme.Danger : Theme.TextSecondary);
            }
            else if (v.FillBack != null) { v.FillBack.enabled = v.FillFill.enabled = false; }
        }

        /// <summary>
        /// Creates a back and fill pair under the root, so a shape rebuild leaves them in place;
        /// the caller sets the fill colour.
        /// </summary>
        void StructureBar(StructureVisual v, out SpriteRenderer back, out SpriteRenderer fill)
        {
            back = Shapes.NewSprite("barBack", v.Root.transform, Shapes.White, OrderBars, false);
            fill = Shapes.NewSprite("bar", v.Root.transform, Shapes.White, OrderBars + 1, false);
            back.color = new Color(Theme.SurfaceInset.r, Theme.SurfaceInset.g, Theme.SurfaceInset.b, 0.85f);
        }

        /// <summary>
        /// The one line a plate owes its owner, and only the worst one: a decaying platform outranks
        /// everything, because it is the state that is about to take functions away.
        /// Returns "" when the structure is exactly as it should be.
        /// </summary>
        string StructureStatus(StructureLabel label, StructureStore.Relation relation, out Color color)
        {
            // The colour defaults to warning, and the checks run from most to least severe,
            // returning the first that applies.
            color = Theme.Warning;
            if (label == null) return "";
            if (StructureStore.IsDecaying(label))
            {
                color = Theme.Danger;
                return I18n.T("structureState.decaying");
            }
            // Empty ammo is shown even on foreign turrets, muted there and in the danger colour
            // for own or clan ones.
            if (label.AmmoCapacity > 0 && label.AmmoCount <= 0)
            {
                color = relation == StructureStore.Relation.Foreign ? Theme.TextMuted : Theme.Danger;
                return I18n.T("ui.struct.ammoEmpty");
            }
            // The remaining states are owner concerns, so foreign structures stop here.
            if (relation == StructureStore.Relation.Foreign) return "";
            if (label.UpkeepDueMoney > 0) return I18n.T("ui.struct.upkeepDueShort",
                ("amount", I18n.Number(label.UpkeepDueMoney)));
            // Ammo counts as low at 20% or less, tested as count × 5 ≤ capacity; e.g. a capacity
            // of 50 warns at 10 or below.
            if (label.AmmoCapacity > 0 && label.AmmoCount * 5 <= label.AmmoCapacity) return I18n.T("ui.struct.ammoLow");
            if (label.StoreCapacity > 0 && label.StoreResourceId.Length == 0) return I18n.T("ui.struct.idle");
            if (label.StoreCapacity > 0 && label.StoreUnits >= label.StoreCapacity) return I18n.T("ui.struct.storeFull");
            return "";
        }

        /// <summary>
        /// Keeps a UI plate with name, type and owner, and status for a labelled, non-wrecked
        /// structure. The plate is built on first need, its text is rewritten only when its content
        /// changes, and it is repositioned every frame.
        /// </summary>
        void UpdateStructurePlate(StructureVisual v, StructureLabel label, StructureInfo info, StructureStore.Relation relation)
        {
            // No label means nothing worth printing: no invented owner, no "unknown" line.
            if (v.Wreck || label == null)
            {
                if (v.Plate != null) v.Plate.style.display = DisplayStyle.None;
                return;
            }
            // Built once. Every element ignores picking so clicks pass through to the world.
            if (v.Plate == null)
            {
                v.Plate = new VisualElement { pickingMode = PickingMode.Ignore };
                v.Plate.AddToClassList("s-plate");
                var head = new VisualElement { pickingMode = PickingMode.Ignore };
                head.AddToClassList("s-plate__head");
                v.Plate.Add(head);
                v.CrestSlot = new VisualElement { pickingMode = PickingMode.Ignore };
                head.Add(v.CrestSlot);
                v.Name = new Label { pickingMode = PickingMode.Ignore };
                v.Name.AddToClassList("s-plate__name");
                head.Add(v.Name);
                v.Sub = new Label { pickingMode = PickingMode.Ignore };
                v.Sub.AddToClassList("s-plate__sub");
                v.Plate.Add(v.Sub);
                v.Status = new Label { pickingMode = PickingMode.Ignore };
                v.Status.AddToClassList("s-plate__status");
                v.Plate.Add(v.Status);
                // The plate lives in the label layer, not under the structure root, which is why
                // DestroyStructure removes it separately.
                labelLayer.Add(v.Plate);
            }
            v.Plate.style.display = DisplayStyle.Flex;

            var typeName = structureStore.TypeName(label.StructureId);
            var title = label.Name.Length > 0 ? label.Name : typeName;
            // The sub line is the type name, with the owner appended after a separator when there
            // is one.
            var sub = label.OwnerName.Length > 0 ? typeName + "  ·  " + label.OwnerName : typeName;
            var status = StructureStatus(label, relation, out var statusColor);
            // Empty crest -> no swatch.
            var crestKey = label.CrestShape.Length > 0 && label.CrestColor.Length > 0
                ? label.CrestShape + "|" + label.CrestColor : "";
            // One string compared per frame; the plate is rewritten only when it changes.
            var signature = title + "\n" + sub + "\n" + status + "\n" + crestKey + "\n" + (int)relation;
            // One combined string stands for everything shown, relation included, so any change in
            // it rewrites all the fields at once.
            if (signature != v.PlateSignature)
            {
                v.PlateSignature = signature;
                v.Name.text = title;
                // Foreign platforms describe themselves in the same grey the rest of the UI uses for
                // things that are not yours.
                v.Name.style.color = relation == StructureStore.Relation.Foreign
                    ? Theme.TextSecondary : Theme.TextPrimary;
                v.Sub.text = sub;
                v.Status.text = status;
                v.Status.style.display = status.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                v.Status.style.color = statusColor;
                // The crest swatch is rebuilt only when its shape or colour changes; an empty key
                // leaves the slot empty.
                if (crestKey != v.CrestKey)
                {
                    v.CrestKey = crestKey;
                    v.CrestSlot.Clear();
                    if (crestKey.Length > 0)
                    {
                        var swatch = new CrestSwatch(label.CrestShape, label.CrestColor, 11f);
                        swatch.style.marginRight = 5;
                        v.CrestSlot.Add(swatch);
                    }
                }
            }
            // Before the layer is attached to a panel there is nothing to project against, so the
            // plate keeps its old position.
            if (labelLayer.panel == null) return;
            // The plate's top-left corner goes 8 units past the structure's edge, in protocol +y,
            // which is downward on screen.
            var pos = RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(v.Position.x, v.Position.y + v.Radius + 8), cam);
            v.Plate.style.left = pos.x;
            v.Plate.style.top = pos.y;
        }

        /// <summary>Target bracket and the inspected structure's ring.</summary>
        void UpdateStructureMarkers()
        {
            // Only while Playing, not Reconnecting, and only when the current target is a
            // structure visual.
            if (session.Phase == SessionPhase.Playing && session.TargetId != 0 && structureVisuals.TryGetValue(session.TargetId, out var v))
            {
                structureTargetMarker.enabled = true;
                structureTargetMarker.transform.position = ToUnity(v.Position.x, v.Position.y);
                // The bracket is max(48, 2.5 × radius) wide, pulsing ±2 units at 5 rad/s.
                float pulse = Mathf.Max(48f, v.Radius * 2.5f) + Mathf.Sin(Time.time * 5) * 2;
                structureTargetMarker.transform.localScale = new Vector3(pulse, pulse, 1);
            }
            else structureTargetMarker.enabled = false;

            // The inspected row's structure keeps a steady selection ring.
            if (highlightedStructure != 0 && highlightedStructure != session.TargetId && structureVisuals.TryGetValue(highlightedStructure, out v) && !v.Wreck)
            {
                // The selection ring shows only when the inspected structure is not also the
                // target (the bracket already marks it) and is not a wreck; it is 2.7 × radius
                // with no pulse.
                structureSelectMarker.enabled = true;
                structureSelectMarker.transform.position = ToUnity(v.Position.x, v.Position.y);
                float ring = v.Radius * 2.7f;
                structureSelectMarker.transform.localScale = new Vector3(ring, ring, 1);
                structureSelectMarker.color = new Color(1, 1, 1, 0.42f);
            }
            else structureSelectMarker.enabled = false;
        }

        /// <summary>
        /// Turret aim, hits on structures and structure destruction. This runs beside
        /// OnCombatEvents, which does nothing for a hit whose target has no entity visual.
        /// </summary>
        void OnStructureCombat(IList<CombatEvent> events)
        {
            foreach (var ev in events)
            {
                if (ev.Kind == CombatEventKind.Hit)
                {
                    // A turret that fires aims at its target for a moment.
                    if (structureVisuals.TryGetValue(ev.SourceEntityId, out var gun))
                    {
                        // The aim target comes from an entity visual or a structure visual. If
                        // neither exists, continue skips the whole event, including any impact
                        // effects on a structure target.
                        Vector2 target;
                        if (visuals.TryGetValue(ev.TargetEntityId, out var ship)) target = ship.Position;
                        else if (structureVisuals.TryGetValue(ev.TargetEntityId, out var platform)) target = platform.Position;
                        else continue;
                        // The aim angle is in protocol coordinates; Angle converts it when the
                        // barrel pivot is rotated.
                        gun.AimAngle = Mathf.Atan2(target.y - gun.Position.y, target.x - gun.Position.x);
                        gun.AimUntil = Time.time + 1.5f;
                    }
                    if (!structureVisuals.TryGetValue(ev.TargetEntityId, out var v)) continue;
                    var from = visuals.TryGetValue(ev.SourceEntityId, out var sv) ? sv.Position : new Vector2((float)ev.SourceX, (float)ev.SourceY);
                    var color = ev.SourceEntityId == session.SelfId ? new Color(1, 0.82f, 0.45f) : new Color(1, 0.3f, 0.35f);
                    // Impacts land within 0.35 × radius of the centre.
                    var burstAt = v.Position + UnityEngine.Random.insideUnitCircle * (v.Radius * 0.7f * 0.5f);
                    bool rocket = IsProjectileCause(ev.CauseId);
                    if (ev.SourceEntityId != 0 && (from - v.Position).sqrMagnitude > 1 && !rocket)
                    {
                        Beam(from, burstAt, color);
                        Burst(from, 6f, 22f, 0.09f, color, Shapes.Glow, glowMaterial);
                    }
                    Burst(burstAt, 10f, 34f, 0.12f, Theme.FxHit, Shapes.Glow, glowMaterial);
                    EmitSparks(burstAt, (burstAt - from).normalized, color, 7);
                    // Structures have no shield ring, and the damage number is always in the hit
                    // colour.
                    if (ev.Damage > 0 && Gfx.DamageNumbers) Float(v.Position, Num(ev.Damage), Theme.FxHit);
                }
                else if (ev.Kind == CombatEventKind.Destroyed && structureVisuals.TryGetValue(ev.SourceEntityId, out var v))
                {
                    // Structure explosions are larger than ship ones: 3.2 × radius with a floor of
                    // 90.
                    float size = Mathf.Max(90f, v.Radius * 3.2f);
                    Explode(v.Position, size);
                    float dist = session.HasSelf ? (v.Position - Pos(session.Self)).magnitude : 9999f;
                    Shake(Mathf.Lerp(9f, 0f, Mathf.InverseLerp(100f, 900f, dist)) * Mathf.Clamp(size / 80f, 0.8f, 2.2f));
                }
            }
        }

        void UpdateTerritories()
        {
            // Rebuilds territory rings and labels when a new Welcome arrives. It restyles them
            // when the structure store's revision, the clan tag or the locale changes, and places
            // each label every frame.
            var welcome = session.Welcome;
            if (welcome == null) return;
            // Compared by reference: any new Welcome object triggers a rebuild, even one with
            // identical territories.
            bool rebuild = !ReferenceEquals(welcome, territoryWelcome);
            if (rebuild)
            {
                // Territories follow the sector; they are rebuilt on every new welcome.
                territoryWelcome = welcome;
                territoryRevision = -1;
                foreach (var t in territoryVisuals) t.Label.RemoveFromHierarchy();
                territoryVisuals.Clear();
                foreach (Transform child in territoryRoot) Destroy(child.gameObject);
                foreach (var t in welcome.Territories)
                {
                    if (t.Radius <= 0) continue;     // an unbounded zone has no picture
                    var v = new TerritoryVisual { Info = t };
                    float diameter = (float)t.Radius * 2f;
                    // Two layers: a ring marks the boundary, a flat low-opacity fill shows the ground.
                    v.Fill = Shapes.NewSprite("fill " + t.Id, territoryRoot, Shapes.Disc, OrderTerritory, false);
                    v.Fill.transform.localPosition = ToUnity(t.X, t.Y);
                    v.Fill.transform.localScale = new Vector3(diameter, diameter, 1);
                    v.Ring = Shapes.NewSprite("ring " + t.Id, territoryRoot, Shapes.Ring(0.01f), OrderTerritory + 1, false);
                    v.Ring.transform.localPosition = ToUnity(t.X, t.Y);
                    v.Ring.transform.localScale = new Vector3(diameter, diameter, 1);
                    v.Label = new Label { pickingMode = PickingMode.Ignore };
                    v.Label.AddToClassList("nameplate");
                    v.Label.AddToClassList("s-territory");
                    labelLayer.Add(v.Label);
                    territoryVisuals.Add(v);
                }
            }
            // The clan tag can arrive after Welcome, so a change of clan or locale restyles the labels.
            var styleKey = (session.Clan != null && session.Clan.InClan ? session.Clan.ClanTag : "") + "|" + I18n.Locale;
            // After a rebuild the revision is -1, so the first pass always restyles.
            bool restyle = territoryRevision != structureStore.Revision || styleKey != territoryStyleKey;
            territoryRevision = structureStore.Revision;
            territoryStyleKey = styleKey;
            foreach (var v in territoryVisuals)
            {
                if (restyle)
                {
                    // Tone precedence: own clan in the success colour; another controller in its
                    // crest colour, or the platform colour when that does not parse; no controller
                    // in secondary text colour.
                    var control = structureStore.ControlOf(v.Info.Id);
                    Color tone = Theme.TextSecondary;
                    if (control != null && structureStore.IsOwnClan(control)) tone = Theme.Success;
                    else if (control != null && !ColorUtility.TryParseHtmlString(control.CrestColor, out tone)) tone = Theme.EntityPlatform;
                    // Controlled zones get a ring at 0.75 alpha and a faint fill; free zones a 0.4
                    // ring and an invisible fill.
                    v.Ring.color = new Color(tone.r, tone.g, tone.b, control != null ? 0.75f : 0.4f);
                    v.Fill.color = new Color(tone.r, tone.g, tone.b, control != null ? 0.035f : 0f);
                    // Controller tag only while somebody is in control: an uncontrolled sector
                    // names itself and says it is free.
                    var name = I18n.Def("sectors", v.Info.NameKey);
                    v.Label.text = control != null ? name + "  ·  [" + control.ClanTag + "]"
                        : name + "  ·  " + I18n.T("ui.struct.territoryFree");
                    v.Label.style.color = new Color(tone.r, tone.g, tone.b, 0.9f);
                }
                // The label sits on the territory's edge on the camera's side.
                var sectorCentre = new Vector2((float)v.Info.X, (float)v.Info.Y);
                // A camera on top of the centre has no direction of its own.
                var outward = cameraPos - sectorCentre;
                // When the camera is within 1 unit of the centre the label uses (0, -1), protocol
                // up, to avoid normalising a near-zero vector.
                outward = outward.sqrMagnitude < 1f ? new Vector2(0, -1) : outward.normalized;
                var anchor = sectorCentre + outward * (float)v.Info.Radius;
                // Visible exactly while its anchor is.
                var p = WorldToPanel(anchor);
                float width = labelLayer.resolvedStyle.width, height = labelLayer.resolvedStyle.height;
                // A label shows only while its anchor is more than 40 panel pixels inside every
                // edge.
                bool visible = labelLayer.panel != null && p.x > 40 && p.y > 40
                    && p.x < width - 40 && p.y < height - 40;
                v.Label.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                // An anchorY of 0.5 centres the label vertically on the edge point.
                if (visible) PlaceLabel(v.Label, anchor, 0.5f);
            }
        }

        /// <summary>
        /// Placement preview: the real footprint at the cursor, green when acceptable and red
        /// otherwise, plus the distance constraints the catalogue states. Fed every frame; a
        /// preview that stops being fed disappears by itself next frame.
        /// </summary>
        public void SetPlacementPreview(StructureInfo info, Vector2 world, bool hasPosition, bool valid)
        {
            // Must be called every frame while placing. Each call stamps the frame, redraws the
            // ghost and reuses rings from the start of the pool.
            EnsureStructures();
            if (info == null) return;
            // UpdateStructures shows the preview root only while this stamp is from this frame or
            // the last.
            previewFrame = Time.frameCount;
            // Rings are claimed from index 0 each call; the ones left unclaimed are disabled at
            // the end.
            previewRingsUsed = 0;

            if (previewGhost == null)
            {
                previewGhost = Shapes.NewSprite("ghost", previewRoot, Shapes.Disc, OrderPreview, false);
                previewRim = Shapes.NewSprite("ghostRim", previewRoot, Shapes.Ring(0.1f), OrderPreview + 1, false);
            }
            var tint = valid ? Theme.Success : Theme.Danger;
            // Diameter of the footprint, with the 40-unit fallback when the catalogue gives no
            // radius.
            float footprint = (float)(info.Radius > 0 ? info.Radius : StructureFallbackRadius) * 2f;
            previewGhost.enabled = previewRim.enabled = hasPosition;
            if (hasPosition)
            {
                previewGhost.transform.position = previewRim.transform.position = ToUnity(world.x, world.y);
                previewGhost.transform.localScale = previewRim.transform.localScale = new Vector3(footprint, footprint, 1);
                previewGhost.color = new Color(tint.r, tint.g, tint.b, 0.22f);
                previewRim.color = new Color(tint.r, tint.g, tint.b, 0.95f);
                // Its own reach while choosing.
                if (info.Range > 0) PreviewRing(world.x, world.y, (float)info.Range, tint, 0.4f);
            }
            // Your own reach, and the areas the catalogue says must stay clear.
            if (session.HasSelf && info.PlaceRadius > 0)
                PreviewRing(session.Self.X, session.Self.Y, (float)info.PlaceRadius, Theme.TextPrimary, 0.5f);
            foreach (var lm in session.Landmarks)
            {
                bool worldStructure = lm.Kind == LandmarkKind.Station || lm.Kind == LandmarkKind.Portal
                    || lm.Kind == LandmarkKind.PointOfInterest;
                bool landmark = lm.Kind == LandmarkKind.Station || lm.Kind == LandmarkKind.Portal;
                // Stations, portals and points of interest keep the catalogue's minimum distance;
                // stations and portals use their own protection radius instead when it is larger.
                // E.g. minimum 200 and protection 350 give 350.
                double clear = worldStructure ? info.MinDistanceToLandmarks : 0;
                if (landmark && lm.ProtectionRadius > clear) clear = lm.ProtectionRadius;
                if (clear > 0) PreviewRing(lm.X, lm.Y, (float)clear, Theme.Danger, 0.5f);
                // Deposits are ringed at their radius plus the deposit range, only for structure
                // types that need a deposit.
                if (lm.Kind == LandmarkKind.Deposit && StructureStore.NeedsDeposit(info))
                    PreviewRing(lm.X, lm.Y, (float)(lm.Radius + info.DepositRange), Theme.EntityResource, 0.55f);
            }
            // Each known structure marker is ringed at the minimum spacing, so overlaps show
            // before placing.
            if (info.MinDistanceBetween > 0)
                foreach (var m in structureStore.Markers) PreviewRing(m.X, m.Y, (float)info.MinDistanceBetween, Theme.Danger, 0.4f);
            // Hides rings left over from a busier frame.
            for (int i = previewRingsUsed; i < previewRings.Count; i++) previewRings[i].enabled = false;
        }

        /// <summary>
        /// A stamp of -10 is never within one frame of the current one, so the preview disappears
        /// on the next update.
        /// </summary>
        public void ClearPlacementPreview() => previewFrame = -10;

        /// <summary>
        /// A radius of 0 or less draws nothing; the pool grows when more rings are needed than
        /// exist.
        /// </summary>
        void PreviewRing(double x, double y, float radius, Color color, float alpha)
        {
            if (radius <= 0) return;
            if (previewRingsUsed >= previewRings.Count)
                previewRings.Add(Shapes.NewSprite("ring", previewRoot, Shapes.DashedRing(0.008f, 72), OrderPreview - 1, false));
            var ring = previewRings[previewRingsUsed++];
            ring.enabled = true;
            ring.color = new Color(color.r, color.g, color.b, alpha);
            ring.transform.position = ToUnity(x, y);
            ring.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1);
        }

        /// <summary>
        /// Sorting orders from back to front: backdrop, territory, zones, arena border, station,
        /// portal, drops, ships, own ship, projectiles, telegraphs, effects, preview, markers,
        /// bars.
        /// </summary>
        const int OrderBackdrop = -100, OrderZones = -20, OrderStation = -10, OrderPortal = -5,
            OrderDrops = 0, OrderShips = 10, OrderSelf = 12, OrderProjectiles = 15, OrderFx = 20,
            OrderMarkers = 25, OrderBars = 30;

        /// <summary>Fallback drawn sizes, click radii and effect timings.</summary>
        const float ShipSize = 40f, NpcSize = 32f, DroneSize = 22f, PortalRadius = 46f,
            DroneShareOfShip = 0.22f, StationDrawnPerRadius = 2.3f,
            ClickRadiusShip = 28f, ClickRadiusNpc = 40f, ClickRadiusDrone = 36f, ClickCollectRadius = 46f,
            HitFlashSeconds = 0.12f, DestroyBurstSeconds = 0.45f, MoveMarkerSeconds = 0.55f;

        public static Sprite NpcSprite(GameSession session, string npcId)
        {
            if (string.IsNullOrEmpty(npcId)) return null;
            var key = NpcArtKey(npcId);
            var sprite = Shapes.World(key);
            if (sprite == null && NpcArtFallback.TryGetValue(key, out var standIn)) sprite = Shapes.World(standIn);
            return sprite;
        }

        /// <summary>NPC types without art of their own that borrow a ship sprite.</summary>
        static readonly Dictionary<string, string> NpcArtFallback = new Dictionary<string, string>
        {
            ["npc-rift-warden"] = "ship-warden-obsidian",
            ["npc-pirate"] = "ship-paragon-obsidian",
            ["npc-freighter"] = "ship-sovereign-obsidian",
        };
        /// <summary>
        /// Per-instance cache of NextSmallerNpcArt results by type id.
        /// </summary>
        readonly Dictionary<string, string> npcArtStandIns = new Dictionary<string, string>();

        /// <summary>
        /// Memoised id-to-key conversions, shared by all instances since they are static.
        /// </summary>
        static readonly Dictionary<string, string> resourceArtKeys = new Dictionary<string, string>();
        static readonly Dictionary<string, string> npcArtKeys = new Dictionary<string, string>();

        /// <summary>
        /// A null id is treated as empty. A leading "res." is stripped and underscores become
        /// dashes; e.g. "res.blue_ore" becomes "res-blue-ore".
        /// </summary>
        public static string ResourceArtKey(string resourceId)
        {
            if (resourceId == null) resourceId = "";
            if (resourceArtKeys.TryGetValue(resourceId, out var key)) return key;
            return resourceArtKeys[resourceId] = "res-" + (resourceId.StartsWith("res.") ? resourceId.Substring(4) : resourceId).Replace('_', '-');
        }

        static string NpcArtKey(NPCInfo type) => NpcArtKey(type.Id);

        /// <summary>
        /// Same scheme with "npc."; e.g. "npc.rift_warden" becomes "npc-rift-warden", which is a
        /// key in the fallback table.
        /// </summary>
        static string NpcArtKey(string id)
        {
            if (npcArtKeys.TryGetValue(id, out var key)) return key;
            return npcArtKeys[id] = "npc-" + (id.StartsWith("npc.") ? id.Substring(4) : id).Replace('_', '-');
        }

        /// <summary>The largest NPC art no bigger than this type, else the smallest there is.</summary>
        string NextSmallerNpcArt(NPCInfo type, string ownKey)
        {
            // With no type or catalogue the result is the generic drone key, and that result is
            // not cached.
            if (type == null || session.Catalogue == null) return "npc-drone";
            if (npcArtStandIns.TryGetValue(type.Id, out var cached)) return cached;
            string bestUnder = null, smallest = null;
            double underSize = -1, smallestSize = double.MaxValue;
            foreach (var npc in session.Catalogue.Npcs)
            {
                if (npc.Id == type.Id) continue;
                var key = NpcArtKey(npc);
                if (Shapes.World(key) == null) continue;
                // The largest type not larger than this one wins; ties keep the first found, since
                // only a strictly larger size replaces it. The smallest type with art is tracked
                // as a second choice.
                if (npc.VisualSize <= type.VisualSize && npc.VisualSize > underSize) { bestUnder = key; underSize = npc.VisualSize; }
                if (npc.VisualSize < smallestSize) { smallest = key; smallestSize = npc.VisualSize; }
            }
            // No NPC has art yet: the generic drone sprite bridges until it lands.
            const string generic = "npc-drone";
            var fallback = bestUnder ?? smallest ?? generic;
            // The choice is cached per type, so art that becomes available later does not change
            // it.
            npcArtStandIns[type.Id] = fallback;
            return fallback;
        }

        /// <summary>Authored size first, then the collision diameter, then the fallback.</summary>
        static float DrawnSize(double visualSize, double collisionRadius, float fallback)
        {
            // E.g. no visual size and a collision radius of 25 give 50.
            if (visualSize > 0) return (float)visualSize;
            return collisionRadius > 0 ? (float)collisionRadius * 2f : fallback;
        }

        float ClickRadius(in EntityState e)
        {
            // The collision radius from the catalogue, when known, sets the click radius, with a
            // floor of 26.
            double extent = 0;
            if (e.Kind == EntityKind.Npc) extent = session.NpcTypeByIndex(e.NpcType)?.CollisionRadius ?? 0;
            else if (e.Kind == EntityKind.Ship) extent = session.ShipTypeByIndex(e.ShipType)?.CollisionRadius ?? 0;
            if (extent > 0) return Mathf.Max((float)extent, 26f);
            // Without a catalogue radius, NPCs scale by rank (elite 1.3×, boss 2.4×; e.g. 40 × 2.4
            // = 96); drones and everything else use fixed radii.
            if (e.Kind == EntityKind.Npc) return ClickRadiusNpc * (e.NpcRank == 2 ? 2.4f : e.NpcRank == 1 ? 1.3f : 1.0f);
            return e.Kind == EntityKind.Drone ? ClickRadiusDrone : ClickRadiusShip;
        }

        GameSession session;
        Camera cam;
        VisualElement labelLayer;
        Transform entityRoot, landmarkRoot, backdropRoot, fxRoot;
        /// <summary>
        /// A running counter for floating-text lanes; only its value mod 6 is used.
        /// </summary>
        int floatLane;
        SpriteRenderer targetMarker, selfMarker, moveMarker;
        Vector2 cameraPos;
        bool cameraInitialised;
        /// <summary>
        /// The static Proof fields change view output globally: the zoom multiplier, hidden labels,
        /// plain damage numbers, the own plate's cut and a fixed camera focus.
        /// </summary>
        public static float ProofZoom = 1f;
        public static bool ProofNoLabels;
        public static bool ProofPlainNumbers;
        public static bool ProofOwnLineCut;
        public static Vector2? ProofFocus;
        /// <summary>
        /// The number of plates counted in the previous frame, used by the crowd rule in
        /// UpdatePlate.
        /// </summary>
        int platesLastFrame;
        TargetEdge targetEdge;
        /// <summary>
        /// Last time hit art was shown, keyed by target id and projectile flag. OnCombatEvents
        /// clears it once it holds more than 256 entries.
        /// </summary>
        readonly Dictionary<(ulong, bool), float> hitShownAt = new Dictionary<(ulong, bool), float>();
        readonly Dictionary<ulong, Visual> visuals = new Dictionary<ulong, Visual>();
        readonly List<ulong> stale = new List<ulong>();
        readonly List<Effect> effects = new List<Effect>();
        readonly List<FloatingText> floating = new List<FloatingText>();
        readonly Stack<FloatingText> spareFloats = new Stack<FloatingText>();
        /// <summary>
        /// Each entry holds a layer root, its parallax factor and its wrap distance (two tile
        /// widths).
        /// </summary>
        readonly List<(Transform, float, float)> parallax = new List<(Transform, float, float)>();
        /// <summary>
        /// Transforms rotated every LateUpdate, in degrees per second.
        /// </summary>
        readonly List<(Transform, float)> spinners = new List<(Transform, float)>();
        /// <summary>
        /// Transforms whose scale LateUpdate swings between Min and Max at Speed rad/s, shifted by
        /// Offset.
        /// </summary>
        readonly List<(Transform T, float Min, float Max, float Speed, float Offset)> pulsers = new List<(Transform T, float Min, float Max, float Speed, float Offset)>();
        /// <summary>
        /// A start far in the past keeps the move marker hidden until PulseMoveTarget is called.
        /// </summary>
        float moveMarkerStart = -10f;
        float zoom = 1f;
        /// <summary>
        /// Distances of this frame's non-self plates. They are sorted at the first plate call of
        /// the next frame to set crowdCut.
        /// </summary>
        readonly List<float> plateDistances = new List<float>();
        int plateFrame = -1;
        /// <summary>
        /// The fifth-nearest plate distance of the previous frame; at MaxValue nothing is cut for
        /// crowding.
        /// </summary>
        float crowdCut = float.MaxValue;

        public float Zoom => zoom;

        /// <summary>
        /// Must run before LateUpdate does anything: the roots, materials and markers it builds are
        /// used without null checks elsewhere.
        /// </summary>
        public void Init(GameSession gameSession, Camera camera, VisualElement worldLabelLayer)
        {
            session = gameSession;
            cam = camera;
            labelLayer = worldLabelLayer;

            entityRoot = NewRoot("Entities");
            landmarkRoot = NewRoot("Landmarks");
            backdropRoot = NewRoot("Backdrop");
            fxRoot = NewRoot("Effects");

            // InitFx comes before BuildBackdrop because the backdrop checks whether the nebula
            // material exists.
            InitFx();
            BuildBackdrop();

            targetMarker = Shapes.NewSprite("TargetMarker", fxRoot, Shapes.Brackets, OrderMarkers, false);
            targetMarker.color = Theme.Accent;
            targetMarker.enabled = false;
            selfMarker = Shapes.NewSprite("SelfMarker", fxRoot, Shapes.Ring(0.05f), OrderMarkers, false);
            selfMarker.color = new Color(1, 1, 1, 0.55f);
            selfMarker.enabled = false;
            moveMarker = Shapes.NewSprite("MoveMarker", fxRoot, Shapes.Ring(0.12f), OrderMarkers, false);
            moveMarker.enabled = false;

            // Handlers stay subscribed for the view's lifetime. CombatEvents also gets
            // OnStructureCombat later from EnsureStructures.
            session.WelcomeReceived += OnWelcome;
            session.CombatEvents += OnCombatEvents;
            session.Respawned += () =>
            {
                if (session.HasSelf) Burst(Pos(session.Self), 30f, 160f, 0.7f, Theme.FxRespawn, Shapes.Ring(0.1f), glowMaterial);
            };
            // Logging out clears every per-world visual, so the next session starts empty.
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) Clear(); };
        }

        /// <summary>
        /// Every root hangs under this component's transform, so all world drawing moves and is
        /// destroyed with it.
        /// </summary>
        Transform NewRoot(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go.transform;
        }

        /// <summary>Protocol y points down, scene y points up: flip on the way in.</summary>
        public static Vector3 ToUnity(double x, double y) => new Vector3((float)x, -(float)y, 0);
        /// <summary>
        /// Stays in protocol coordinates (y down). All gameplay distances in this file are measured
        /// in this space, and only rendering converts.
        /// </summary>
        static Vector2 Pos(in EntityState e) => new Vector2((float)e.X, (float)e.Y);
        /// <summary>
        /// Protocol radians to scene degrees, negated because the y axis flips.
        /// </summary>
        static float Angle(double rotation) => -(float)rotation * Mathf.Rad2Deg;

        /// <summary>Screen point to protocol world coordinates.</summary>
        public Vector2 ScreenToWorld(Vector2 screen)
        {
            // The z passed is the camera's distance to the z = 0 plane, where everything is drawn;
            // y is flipped back to protocol space.
            var p = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, -cam.transform.position.z));
            return new Vector2(p.x, -p.y);
        }

        // -------------------------------------------------------------- backdrop layers

        void BuildBackdrop()
        {
            // The nebula shader replaces the far layer; without it the tiled far layer stays.
            if (nebulaMaterial == null)
                AddParallaxLayer("bg-far", 0.04f, 1800f, false, OrderBackdrop, 1f);
            // Middle and near layers are additive, move faster (0.12 and 0.26 of camera travel)
            // and are fainter than the far layer.
            AddParallaxLayer("bg-middle", 0.12f, 2400f, true, OrderBackdrop + 1, 0.28f);
            AddParallaxLayer("bg-near", 0.26f, 3000f, true, OrderBackdrop + 2, 0.16f);
        }

        /// <summary>
        /// Tiles the backdrop sprite into a 7x7 grid that follows the camera at a fixed fraction of its
        /// travel, so the far layers barely move and creep only when the ship flies.
        /// </summary>
        void AddParallaxLayer(string spriteName, float factor, float tile, bool additive, int order, float alpha)
        {
            // Missing art skips the layer; no placeholder is drawn.
            var art = Shapes.World(spriteName);
            if (art == null) return;
            var root = new GameObject(spriteName).transform;
            root.SetParent(backdropRoot, false);
            // A grid of 3 gives tiles from -3 to 3 on each axis, 49 tiles in all.
            const int grid = 3;
            for (int iy = -grid; iy <= grid; iy++)
            {
                for (int ix = -grid; ix <= grid; ix++)
                {
                    var tilesprite = Shapes.NewSprite("tile", root, art, order, additive);
                    Shapes.Fit(tilesprite, tile);
                    // Alternate flips so seams between neighbouring tiles stay less visible.
                    var scale = tilesprite.transform.localScale;
                    // Odd columns flip x and odd rows flip y, so neighbouring tiles mirror each
                    // other at their shared edges.
                    tilesprite.transform.localScale = new Vector3(ix % 2 == 0 ? scale.x : -scale.x, iy % 2 == 0 ? scale.y : -scale.y, 1);
                    // Tile centres sit at multiples of the tile size; e.g. tiles of 2400 cover
                    // 16800 units across, enough to hide the wrap jump.
                    tilesprite.transform.localPosition = new Vector3(ix * tile, iy * tile, 0f);
                    tilesprite.color = new Color(1, 1, 1, alpha);
                }
            }
            // Doubling cycle: the wrap jump is two tile widths, which keeps the flips aligned.
            parallax.Add((root, factor, tile * 2f));
        }

        // ---------------------------------------------------------------- landmarks

        void OnWelcome()
        {
            // A zoom of 0 or less from the server falls back to 1, and the landmarks are rebuilt
            // for the new sector.
            zoom = session.Welcome.CameraZoom > 0 ? (float)session.Welcome.CameraZoom : 1f;
            cameraInitialised = false;
            BuildLandmarks();
        }

        /// <summary>
        /// Sector border and danger band, stations, portals, danger zones and deposits.
        /// </summary>
        void BuildLandmarks()
        {
            // Everything under the landmark root is destroyed, along with the spin and pulse
            // lists, which refer only to landmark objects.
            foreach (Transform child in landmarkRoot) Destroy(child.gameObject);
            spinners.Clear();
            pulsers.Clear();
            var welcome = session.Welcome;

            // Sector perimeter: four guard rails at the flight bounds, and inside them the danger
            // band drawn as stacked translucent strips that deepen towards the edge.
            if (welcome.SectorWidth > 0 && welcome.SectorHeight > 0)
            {
                // Four rails 3 units thick along the sector edges, given as top-left rectangles in
                // protocol coordinates.
                float w = (float)welcome.SectorWidth, h = (float)welcome.SectorHeight;
                var border = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.35f);
                AddRect(0, 0, w, 3, border);
                AddRect(0, h - 3, w, 3, border);
                AddRect(0, 0, 3, h, border);
                AddRect(w - 3, 0, 3, h, border);
                // Ten strips per edge, each a tenth narrower (e.g. width 500 gives 500, 450 … 50),
                // all at 0.011 alpha; the overlaps deepen the colour towards the edge, where all
                // ten stack.
                float dangerWidth = (float)welcome.DangerZoneWidth;
                if (dangerWidth > 0)
                {
                    var danger = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.011f);
                    for (int track = 0; track < 10; track++)
                    {
                        float width = dangerWidth * (10 - track) / 10f;
                        AddRect(0, 0, w, width, danger);
                        AddRect(0, h - width, w, width, danger);
                        AddRect(0, 0, width, h, danger);
                        AddRect(w - width, 0, width, h, danger);
                    }
                }
            }

            // Only the kinds shown are drawn here; any other landmark kind is ignored.
            foreach (var lm in session.Landmarks)
            {
                switch (lm.Kind)
                {
                    case LandmarkKind.Station: BuildStation(lm); break;
                    case LandmarkKind.Portal: BuildPortal(lm); break;
                    case LandmarkKind.DangerZone: AddCircle(lm.X, lm.Y, (float)lm.Radius, Theme.Danger, 0.3f, 0.015f); break;
                    case LandmarkKind.Deposit:
                        if (lm.Radius > 0) AddCircle(lm.X, lm.Y, (float)lm.Radius, Theme.EntityResource, 0.12f, 0.01f);
                        break;
                }
            }
        }

        /// <summary>
        /// The rectangle is given by its top-left corner in protocol coordinates; the sprite is
        /// centred at the middle and scaled to the size.
        /// </summary>
        void AddRect(float x, float y, float w, float h, Color color)
        {
            var rect = Shapes.NewSprite("rect", landmarkRoot, Shapes.White, OrderZones, false);
            rect.color = color;
            rect.transform.localPosition = ToUnity(x + w / 2f, y + h / 2f);
            rect.transform.localScale = new Vector3(w, h, 1f);
        }

        /// <summary>A ring of the given radius in world units, the same unit the protocol radius uses.</summary>
        void AddCircle(double x, double y, float radius, Color color, float alpha, float thickness, bool dashed = false)
        {
            // Rings are scaled to the diameter; a radius of 0 or less draws nothing.
            if (radius <= 0) return;
            var ring = Shapes.NewSprite("circle", landmarkRoot, dashed ? Shapes.DashedRing(thickness, 72) : Shapes.Ring(thickness), OrderZones, false);
            ring.color = new Color(color.r, color.g, color.b, alpha);
            ring.transform.localPosition = ToUnity(x, y);
            ring.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        }

        /// <summary>
        /// A station draws its own hull art when there is one for its id, otherwise a base
        /// assembled from modular parts splayed out along fixed directions.
        /// </summary>
        void BuildStation(Landmark lm)
        {
            // Offsets a point by a percentage of the layout unit in the given direction; Part
            // later maps layout units to world size and flips y.
            Vector2 Polar(Vector2 origin, float rPercent, float angleDeg)
            {
                float pa = angleDeg * Mathf.Deg2Rad;
                return origin + new Vector2(Mathf.Cos(pa), Mathf.Sin(pa)) * (rPercent / 100f);
            }

            // A default radius of 300; the layout unit is the radius / 0.92, e.g. 300 gives about
            // 326.
            float r = lm.Radius > 0 ? (float)lm.Radius : 300f;
            float half = r / 0.92f;
            var root = new GameObject("Station " + lm.Id).transform;

            // Each part is fitted to a percentage of the layout unit, e.g. 52% of 326 ≈ 170. Its
            // position has y flipped and its rotation negated for scene space.
            void Part(Vector2 at, float boxPercent, string sprite, float rotDeg, int layer)
            {
                var part = Shapes.NewSprite(sprite, root, Shapes.World(sprite), OrderStation + layer, false);
                Shapes.Fit(part, boxPercent / 100f * half);
                part.transform.localPosition = new Vector3(at.x * half, -at.y * half, 0f);
                part.transform.localRotation = Quaternion.Euler(0f, 0f, -rotDeg);
            }

            root.SetParent(landmarkRoot, false);
            root.localPosition = ToUnity(lm.X, lm.Y);

            // Hull art keyed by the last segment of the landmark id.
            var landmarkId = lm.Id ?? "";
            // The art key uses the text after the last '/' or '.', with underscores as dashes;
            // e.g. "a.b.home_port" gives "station-home-port".
            int lastSeparator = Mathf.Max(landmarkId.LastIndexOf('/'), landmarkId.LastIndexOf('.'));
            var hull = Shapes.World("station-" + (lastSeparator >= 0 ? landmarkId.Substring(lastSeparator + 1) : landmarkId).Replace('_', '-'));
            if (hull != null)
            {
                var art = Shapes.NewSprite("body", root, hull, OrderStation + 2, false);
                // Fit to the landmark's own radius.
                Shapes.Fit(art, r * StationDrawnPerRadius);
                // The hull turns slowly, 1.2 degrees per second.
                spinners.Add((art.transform, 1.2f));
                // An animated light strip over the hull when there is one; otherwise pulsing lamps.
                var strip = Flipbook.Add(hull.name, art.transform, OrderStation + 5, true, 12f);
                if (strip != null)
                {
                    // Scales the strip so its larger side matches the hull art's larger side in
                    // the hull's local units.
                    var aspectFit = Mathf.Max(hull.bounds.size.x, hull.bounds.size.y)
                        / Mathf.Max(strip.sprite.bounds.size.x, strip.sprite.bounds.size.y);
                    strip.transform.localScale = new Vector3(aspectFit, aspectFit, 1);
                }
                else
                {
                    // With no strip, the lamp colour depends on the id's ending: citadel, outpost
                    // or the accent colour.
                    var lamp = landmarkId.EndsWith("citadel")
                        ? new Color(0.62f, 0.72f, 1f)
                        : landmarkId.EndsWith("outpost") ? new Color(0.45f, 0.95f, 0.9f) : Theme.Accent;
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight lamps at 45° steps, alternating between 0.47 and 0.3 of the drawn
                        // size from the centre.
                        float pa = i * Mathf.PI / 4f, beacon = r * StationDrawnPerRadius * (i % 2 == 0 ? 0.47f : 0.3f);
                        var marker = Shapes.NewSprite("lamp", art.transform, Shapes.Glow, OrderStation + 5, true);
                        marker.sharedMaterial = glowMaterial;
                        marker.color = lamp;
                        // The lamps are children of the scaled hull, so offsets and pulse sizes
                        // are multiplied by the inverse of its scale to come out in world units.
                        float unit = 1f / Mathf.Max(0.0001f, art.transform.localScale.x);
                        marker.transform.localPosition = new Vector3(Mathf.Cos(pa) * beacon * unit, Mathf.Sin(pa) * beacon * unit, 0);
                        // Lamps pulse between 16 and 30 world units, each shifted by 0.45 rad from
                        // the one before it.
                        pulsers.Add((marker.transform, 16 * unit, StructureClickRadius * unit, 1.3f, i * 0.45f));
                    }
                }
                AddCircle(lm.X, lm.Y, r, Theme.Accent, 0.45f, 0.008f, true);
                if (lm.ProtectionRadius > 0)
                    AddCircle(lm.X, lm.Y, (float)lm.ProtectionRadius, Theme.Success, 0.14f, 0.004f);
                return;
            }

            // Modular fallback: four arms at 55°, 150°, 235° and 320°, each a connector then a
            // base connector, ending in a T-junction, solar panel, cargo bay or connector.
            var zero = Vector2.zero;
            Part(Polar(zero, 20f, 55f), 12f, "base-m6-connector", 0f, 1);
            Part(Polar(zero, 42f, 55f), 42f, "base-m2-baseconnector", 55f, 1);
            var baseConnector = Polar(zero, 62f, 55f);
            Part(baseConnector, 44f, "base-m3-tconnector", 145f, 2);
            // The T-junction's two side branches, mirrored at ±90° from its arm, each ending in a
            // cargo bay turned crosswise.
            foreach (int side in new[] { 1, -1 })
            {
                Part(Polar(baseConnector, 12f, 55f + 90 * side), 10f, "base-m6-connector", 0f, 2);
                Part(Polar(baseConnector, 22f, 55f + 90 * side), 22f, "base-m2-baseconnector", 55f + 90 * side, 2);
                Part(Polar(baseConnector, 36f, 55f + 90 * side), 38f, "base-m4-cargo", 55f + 90 * side + 90, 3);
            }

            Part(Polar(zero, 22f, 150f), 12f, "base-m6-connector", 0f, 1);
            Part(Polar(zero, 44f, 150f), 44f, "base-m2-baseconnector", 150f, 1);
            Part(Polar(zero, 78f, 150f), 34.72f, "base-m5-solar", 240f, 2);

            Part(Polar(zero, 22f, 235f), 12f, "base-m6-connector", 0f, 1);
            Part(Polar(zero, 44f, 235f), 44f, "base-m2-baseconnector", 235f, 1);
            Part(Polar(zero, 76f, 235f), 46f, "base-m4-cargo", 325f, 2);
            Part(Polar(zero, 22f, 320f), 12f, "base-m6-connector", 0f, 1);
            Part(Polar(zero, 36f, 320f), 32f, "base-m2-baseconnector", 320f, 1);
            Part(Polar(zero, 54f, 320f), 18f, "base-m6-connector", 0f, 2);

            // The base plate goes last, on top of the connectors and cargo bays.
            Part(zero, 52f, "base-m1-base", 0f, 4);

            AddCircle(lm.X, lm.Y, r, Theme.Accent, 0.45f, 0.008f, true);
            if (lm.ProtectionRadius > 0)
                AddCircle(lm.X, lm.Y, (float)lm.ProtectionRadius, Theme.Success, 0.14f, 0.004f);

            // Corner running lights as glow sprites kept crisp at any zoom.
            float lampDistance = half * 0.62f;
            // Four lamps at the compass points, 0.62 of the layout unit out.
            for (int i = 0; i < 4; i++)
            {
                float pa = i * Mathf.PI / 2f;
                var lamp = Shapes.NewSprite("light", root, Shapes.Glow, OrderStation + 5, true);
                lamp.sharedMaterial = glowMaterial;
                lamp.color = Theme.Accent;
                // The pulse list rewrites the lamp scale every LateUpdate (14 to 26), so the
                // initial 18 lasts only until the first frame.
                pulsers.Add((lamp.transform, 14, 26, 1.6f, i * 0.8f));
                lamp.transform.localPosition = new Vector3(Mathf.Cos(pa) * lampDistance, Mathf.Sin(pa) * lampDistance, 0f);
                lamp.transform.localScale = new Vector3(18f, 18f, 1f);
            }
        }

        /// <summary>
        /// A portal is an animated aura (or a spinning membrane when there is no aura), a ring
        /// sprite, a pulsing halo and an optional radius ring.
        /// </summary>
        void BuildPortal(Landmark lm)
        {
            var root = new GameObject("Portal " + lm.Id).transform;
            root.SetParent(landmarkRoot, false);
            root.localPosition = ToUnity(lm.X, lm.Y);
            var dest = lm.DestinationSectorId ?? "";
            // Portals into anomalies ("@anomaly:" destinations) use their own art.
            var beacon = dest.StartsWith("@anomaly:")
                ? (dest.Contains("fracture") ? "portal-anomaly-fracture" : "portal-anomaly-rift")
                : null;
            var beaconArt = beacon != null ? Shapes.World(beacon) : null;
            // Anomaly art is drawn larger: 46 × 3 = 138 units, against 46 × 2.4 = 110.4 for
            // ordinary portals.
            var diameter = PortalRadius * (beaconArt != null ? 3f : 2.4f);
            // The flipbook key is the anomaly beacon or "portal". It may be null, in which case
            // the membrane fallback is drawn.
            var aura = Flipbook.Add(beacon ?? "portal", root, OrderPortal, false, 12f);
            if (aura != null)
            {
                Shapes.Fit(aura, diameter);
                if (beaconArt != null) spinners.Add((aura.transform, 6f));
            }
            else
            {
                var membrane = Shapes.NewSprite("membrane", root, Shapes.World("portal-membran"), OrderPortal, true);
                Shapes.Fit(membrane, PortalRadius * 2f);
                membrane.color = new Color(1, 1, 1, 0.5f);
                spinners.Add((membrane.transform, -22f));
            }
            // The ring uses the anomaly art when it exists and the plain portal sprite otherwise;
            // only anomaly rings spin.
            var ring = Shapes.NewSprite("ring", root, beaconArt ?? Shapes.World("portal"), OrderPortal + 1, false);
            Shapes.Fit(ring, diameter);
            if (beaconArt != null) spinners.Add((ring.transform, 6f));
            var halo = Shapes.NewSprite("aura", root, Shapes.Glow, OrderPortal - 1, true);
            halo.sharedMaterial = glowMaterial;
            halo.color = new Color(Theme.PortalGlow.r, Theme.PortalGlow.g, Theme.PortalGlow.b, 0.28f);
            // The halo pulses between 147.2 and 193.2 units, 3.2 to 4.2 times the portal radius.
            pulsers.Add((halo.transform, PortalRadius * 3.2f, PortalRadius * 4.2f, 1.1f, 0f));
            if (lm.Radius > 0)
                AddCircle(lm.X, lm.Y, (float)lm.Radius, Theme.PortalGlow, 0.16f, 0.01f);
        }

        // ---------------------------------------------------------------- frame

        /// <summary>
        /// Per frame: camera first, then entities, structures, boss, markers and effects.
        /// </summary>
        void LateUpdate()
        {
            // Nothing is drawn until Init has supplied a session.
            if (session == null) return;
            // Reconnecting counts as playing for roots and syncing, so the world stays visible
            // during a reconnect.
            var playing = session.Phase == SessionPhase.Playing || session.Phase == SessionPhase.Reconnecting;
            entityRoot.gameObject.SetActive(playing);
            landmarkRoot.gameObject.SetActive(playing);
            fxRoot.gameObject.SetActive(playing);
            // The camera goes first so every later world-to-panel projection this frame uses the
            // new camera position and size.
            using (PerfProbe.Time("world.camera")) UpdateCamera();
            // Outside play, the entity visuals are kept but not synced; their roots are inactive.
            if (playing) using (PerfProbe.Time("world.entities")) SyncEntities();
            using (PerfProbe.Time("world.targetEdge")) UpdateTargetEdge(playing);
            using (PerfProbe.Time("world.structures")) UpdateStructures(playing);
            using (PerfProbe.Time("world.boss")) UpdateBoss();
            using (PerfProbe.Time("world.markers")) UpdateMarkers();
            using (PerfProbe.Time("world.effects")) UpdateEffects();

            // Null checks skip transforms destroyed since they were listed.
            foreach (var (t, speed) in spinners) if (t != null) t.Rotate(0, 0, speed * Time.deltaTime);
            foreach (var p in pulsers)
                if (p.T != null)
                {
                    // The sine is mapped to 0..1 and lerped between Min and Max.
                    float s = Mathf.Lerp(p.Min, p.Max, 0.5f + 0.5f * Mathf.Sin(Time.time * p.Speed + p.Offset));
                    p.T.localScale = new Vector3(s, s, 1);
                }
        }

        void UpdateCamera()
        {
            // Without an own ship the camera holds its last position.
            if (session.HasSelf)
            {
                cameraPos = Pos(session.Self);
                cameraInitialised = true;
            }

            shakeOffset = UpdateShake();
            // The camera follows the craft with a vertical offset: on phones the craft sits higher
            // to keep the thumb area clear, on desktop slightly lower.
            float lookAhead = (SelbevanApp.Device == DeviceClass.Phone ? -0.13f : 0.05f)
                * SelbevanApp.WorldViewHeight / Mathf.Max(0.05f, zoom);
            // Camera z is fixed at -10. lookAhead is subtracted from the scene y; e.g. a view
            // height of 1000 at zoom 1 gives 50 on desktop and -130 on phones.
            cam.transform.position = new Vector3(cameraPos.x + shakeOffset.x, -cameraPos.y + shakeOffset.y - lookAhead, -10f);
            // A set focus point overrides the follow position, shake included.
            if (ProofFocus.HasValue) cam.transform.position = new Vector3(ProofFocus.Value.x, -ProofFocus.Value.y, -10f);
            if (labelLayer != null) labelLayer.style.display = ProofNoLabels ? DisplayStyle.None : DisplayStyle.Flex;
            // The half-height in world units; both zoom values are floored to 0.05 together to
            // avoid huge or infinite sizes.
            cam.orthographicSize = SelbevanApp.WorldViewHeight / 2f / Mathf.Max(0.05f, zoom * ProofZoom);
            // Run after the orthographic size is set, so the nebula quad matches this frame's
            // view.
            UpdateBackdropFx();

            // Each backdrop layer trails the camera at its own fraction of its travel.
            foreach (var (t, factor, tile) in parallax)
            {
                // Each layer root snaps to the camera minus the wrapped parallax offset; e.g.
                // factor 0.12, wrap 4800, camera x 50000 gives 6000 mod 4800 = 1200, so the root
                // sits at 48800. Each wrap shift is two tiles, which keeps the alternating flips
                // aligned.
                float x = Mathf.Repeat(cameraPos.x * factor, tile);
                float y = Mathf.Repeat(cameraPos.y * factor, tile);
                t.position = new Vector3(cameraPos.x - x, -(cameraPos.y - y), 0f);
            }
        }

        // ---------------------------------------------------------------- entities

        void SyncEntities()
        {
            // Mark-and-sweep: visuals for entities missing from this frame are destroyed after the
            // loop.
            foreach (var v in visuals.Values) v.Seen = false;
            foreach (var e in session.Frame)
            {
                // Stations, portals and structures are drawn elsewhere.
                if (e.Kind == EntityKind.Station || e.Kind == EntityKind.Portal || e.Kind == EntityKind.Unknown
                    || e.Kind == EntityKind.Structure) continue;
                if (!visuals.TryGetValue(e.Id, out var v))
                {
                    v = CreateVisual(e);
                    visuals[e.Id] = v;
                }
                v.Seen = true;
                UpdateVisual(v, e);
            }
            stale.Clear();
            foreach (var pair in visuals) if (!pair.Value.Seen) stale.Add(pair.Key);
            foreach (var id in stale)
            {
                DestroyVisual(visuals[id]);
                visuals.Remove(id);
            }
        }

        Visual CreateVisual(in EntityState e)
        {
            // The name records the kind and id. The sorting order is fixed here, so an entity
            // keeps its layer for the life of its visual.
            var v = new Visual { Root = new GameObject(e.Kind + " " + e.Id) };
            v.Root.transform.SetParent(entityRoot, false);
            int order = e.Id == session.SelfId ? OrderSelf
                : e.Kind == EntityKind.Projectile ? OrderProjectiles
                : e.Kind == EntityKind.Resource || e.Kind == EntityKind.Money || e.Kind == EntityKind.Lootbox ? OrderDrops
                : OrderShips;
            // The body starts with no sprite; UpdateVisual sets and fits it in the same frame.
            v.Body = Shapes.NewSprite("body", v.Root.transform, null, order, false);
            return v;
        }

        /// <summary>
        /// Nameplates live in the label layer and must be removed separately from the scene root.
        /// </summary>
        void DestroyVisual(Visual v)
        {
            if (v.Plate != null) v.Plate.RemoveFromHierarchy();
            Destroy(v.Root);
        }

        /// <summary>Sprite key, sprite, drawn size, art orientation and tint for an entity.</summary>
        void Appearance(in EntityState e, out string key, out Sprite sprite, out float size, out bool pointsUp, out Color tint)
        {
            // Defaults: art assumed to point up and drawn untinted, unless a case or the fallback
            // below says otherwise.
            pointsUp = true;
            tint = Color.white;
            switch (e.Kind)
            {
                case EntityKind.Ship:
                {
                    var type = session.ShipTypeByIndex(e.ShipType);
                    var design = session.DesignByIndex(e.DesignIndex);
                    // The ship art key comes from its type and design variant, with empty strings
                    // when either is unknown.
                    key = ShipArt.SpriteName(type != null ? type.Id : "", design != null ? design.Variant : "");
                    size = type != null ? DrawnSize(type.VisualSize, type.CollisionRadius, ShipSize) : ShipSize;
                    break;
                }
                case EntityKind.Npc:
                {
                    var type = session.NpcTypeByIndex(e.NpcType);
                    key = NpcArtKey(type != null ? type.Id : "npc.drone");
                    if (Shapes.World(key) == null)
                        key = NpcArtFallback.TryGetValue(key, out var standIn) ? standIn : NextSmallerNpcArt(type, key);
                    // The fallback size grows with rank: 32, 44.8 for elites and 102.4 for bosses.
                    size = DrawnSize(type != null ? type.VisualSize : 0, type != null ? type.CollisionRadius : 0,
                        NpcSize * (e.NpcRank == 2 ? 3.2f : e.NpcRank == 1 ? 1.4f : 1f));
                    break;
                }
                case EntityKind.Drone:
                {
                    // Hostile drones use the NPC drone art, others the player drone art; a 1-based
                    // catalogue drone with existing art overrides both.
                    key = session.IsHostile(in e) ? "npc-drone" : "drone-player";
                    var drones = session.Catalogue?.Drones;
                    if (e.DroneType >= 1 && drones != null && e.DroneType <= drones.Count)
                    {
                        var art = (drones[(int)e.DroneType - 1].ArtKey ?? "").Replace('_', '-');
                        if (art.Length > 0 && Shapes.World(art) != null) key = art;
                    }
                    size = DroneSize * (session.IsHostile(in e) ? 1f : 1.25f);
                    // A drone never outgrows its share of the owner's hull.
                    float ownerSize = SizeOf(e.OwnerEntity);
                    if (ownerSize > 0) size = Mathf.Max(14f, Mathf.Min(size, ownerSize * DroneShareOfShip));
                    break;
                }
                case EntityKind.Projectile:
                {
                    // Hostile projectiles use the enemy rocket shot when that art exists; others
                    // start from the generic rocket and switch to their ammo's shot art when it
                    // exists.
                    key = session.IsHostile(in e) && Shapes.World("shot.enemy.rocket") != null ? "shot.enemy.rocket" : "fx-rocket";
                    var ammo = session.Catalogue?.Ammo;
                    if (!session.IsHostile(in e) && e.AmmoType >= 1 && ammo != null && e.AmmoType <= ammo.Count
                        && Shapes.World(Shapes.Join("shot.", ammo[(int)e.AmmoType - 1].Id)) != null)
                        key = Shapes.Join("shot.", ammo[(int)e.AmmoType - 1].Id);
                    // Shot art is drawn at 22 units and is not rotated for upward-pointing art;
                    // the generic rocket is 16.
                    if (key.StartsWith("shot."))
                    {
                        pointsUp = false;
                        size = 22f;
                    }
                    else size = 16f;
                    break;
                }
                case EntityKind.Money:
                    key = "item-credit";
                    size = 16f;
                    break;
                case EntityKind.Lootbox:
                    key = "item-lootbox";
                    size = 20f;
                    pointsUp = false;
                    break;
                case EntityKind.Resource:
                {
                    key = "item-prisma";
                    size = 16f;
                    var resources = session.Catalogue?.Resources;
                    if (e.ResourceType >= 1 && resources != null && e.ResourceType <= resources.Count
                        && Shapes.World(ResourceArtKey(resources[(int)e.ResourceType - 1].Id)) != null)
                    {
                        key = ResourceArtKey(resources[(int)e.ResourceType - 1].Id);
                        size = 20f;
                        pointsUp = false;
                    }
                    else
                    {
                        // Without a resource type, a drop inside a deposit takes the deposit's art.
                        foreach (var lm in session.Landmarks)
                        {
                            // Only deposits naming a resource are considered.
                            if (lm.Kind != LandmarkKind.Deposit || string.IsNullOrEmpty(lm.ResourceId)) continue;
                            double dx = e.X - lm.X, dy = e.Y - lm.Y;
                            double reach = lm.Radius > 0 ? lm.Radius : 300;
                            // A deposit of radius 0 or less reaches 300 units; the test compares
                            // squared distances to avoid a square root.
                            if (dx * dx + dy * dy > reach * reach) continue;
                            var depositKey = ResourceArtKey(lm.ResourceId);
                            // The first deposit containing the drop decides; if its art is missing
                            // the loop stops and the default art stays.
                            if (Shapes.World(depositKey) == null) break;
                            key = depositKey;
                            size = 20f;
                            pointsUp = false;
                            break;
                        }
                    }
                    break;
                }
                default:
                    key = "item-prisma";
                    size = 16f;
                    break;
            }
            // "#box" maps to the built-in box sprite; every other key is looked up as world art.
            sprite = key == "#box" ? Shapes.Box : Shapes.World(key);
            // Missing art becomes a triangle for craft and a diamond otherwise, tinted by kind.
            // The key "#fallback" then lets UpdateVisual see a change if art appears later.
            if (sprite == null)
            {
                key = "#fallback";
                sprite = e.Kind == EntityKind.Ship || e.Kind == EntityKind.Npc || e.Kind == EntityKind.Drone ? Shapes.Triangle : Shapes.Diamond;
                pointsUp = false;
                tint = e.Kind == EntityKind.Npc ? Theme.EntityHostile : e.Kind == EntityKind.Resource ? Theme.EntityResource : Theme.EntityFriendly;
            }
        }

        /// <summary>
        /// Applies one entity state: appearance, position, rotation, tint and accent, then trail,
        /// bars and nameplate. UpdateAccent runs after the sprite key is stored because it builds
        /// its art key from it.
        /// </summary>
        void UpdateVisual(Visual v, in EntityState e)
        {
            Appearance(in e, out var key, out var sprite, out var size, out var pointsUp, out var tint);
            // Refitting happens only when the key or size changes, not every frame.
            if (v.SpriteKey != key || !Mathf.Approximately(v.Size, size))
            {
                v.SpriteKey = key;
                v.Size = size;
                v.Body.sprite = sprite;
                Shapes.Fit(v.Body, size);
            }
            v.Position = Pos(e);
            v.Root.transform.localPosition = ToUnity(e.X, e.Y);
            bool craft = e.Kind == EntityKind.Ship || e.Kind == EntityKind.Npc || e.Kind == EntityKind.Drone;
            // Non-craft are always treated as alive; craft only while hull is above zero. The body
            // hides as soon as hull reaches zero.
            bool alive = !craft || e.Hull > 0;
            v.Body.enabled = alive;
            if (e.Kind == EntityKind.Projectile)
            {
                float heading = Mathf.Atan2((float)e.Vy, (float)e.Vx);
                // Projectiles face their velocity, minus 90°, whatever pointsUp says.
                v.Body.transform.localRotation = Quaternion.Euler(0, 0, Angle(heading) - 90f);
            }
            else if (craft)
            {
                // A drone slower than 5 units per second (25 squared) takes its owner's heading
                // when the owner is in the session.
                double rotation = e.Rotation;
                // A drone at rest holds its owner's heading.
                if (e.Kind == EntityKind.Drone && e.Vx * e.Vx + e.Vy * e.Vy < 25 && session.TryGetEntity(e.OwnerEntity, out var owner))
                    rotation = owner.Rotation;
                v.Body.transform.localRotation = Quaternion.Euler(0, 0, Angle(rotation) - (pointsUp ? 90f : 0f));
            }
            // Invulnerable craft blink between 0.3 and 0.8 alpha at 6 rad/s.
            if (e.Invulnerable && craft) tint.a = 0.55f + 0.25f * Mathf.Sin(Time.time * 6f);
            v.Body.color = tint;
            // The accent takes the body's alpha so it blinks with it.
            UpdateAccent(v, e, alive, tint.a);
            v.Hostile = session.IsHostile(in e);
            v.Shield = e.Shield;
            // Craft and projectiles get a trail and engine; everything else goes through the
            // unpowered branch.
            UpdateCraftFx(v, e, craft || e.Kind == EntityKind.Projectile, alive);
            UpdateBars(v, e, craft && alive);
            UpdatePlate(v, e, craft && alive);
        }

        /// <summary>The design's accent colour over a ship, drawn from its "-accent" art when there is one.</summary>
        void UpdateAccent(Visual v, in EntityState e, bool alive, float alpha)
        {
            // Reset each frame; only ships can set it, and they do even without accent art, so
            // their engine uses the design colour.
            v.HasAccent = false;
            if (e.Kind != EntityKind.Ship)
            {
                if (v.Accent != null) v.Accent.enabled = false;
                return;
            }
            var design = session.DesignByIndex(e.DesignIndex);
            v.AccentColor = ShipArt.AccentColor(design);
            v.HasAccent = true;
            // The accent art key is the body's sprite key plus "-accent"; without that art the
            // accent sprite is hidden.
            var art = Shapes.World(Shapes.Join(v.SpriteKey, "-accent"));
            if (art == null)
            {
                if (v.Accent != null) v.Accent.enabled = false;
                return;
            }
            if (v.Accent == null)
            {
                // A child of the body, so it rotates with it, drawn one order above and nudged to
                // z -0.01 towards the camera.
                v.Accent = Shapes.NewSprite("accent", v.Body.transform, art, v.Body.sortingOrder + 1, false);
                v.Accent.transform.localPosition = new Vector3(0, 0, -0.01f);
            }
            if (v.Accent.sprite != art) v.Accent.sprite = art;
            v.Accent.enabled = alive;
            v.Accent.color = new Color(v.AccentColor.r, v.AccentColor.g, v.AccentColor.b, alpha);
        }

        /// <summary>Hull and shield bars, shown for damaged or targeted craft on screen.</summary>
        void UpdateBars(Visual v, in EntityState e, bool craftAlive)
        {
            // Damaged means hull below max, or a shield below its max when there is one.
            bool damaged = e.Hull < e.MaxHull || e.MaxShield > 0 && e.Shield < e.MaxShield;
            bool show = craftAlive && e.MaxHull > 0 && (damaged || e.Id == session.TargetId);
            if (show)
            {
                // Bars are hidden for craft whose centre is outside the viewport, even when
                // targeted.
                var viewport = cam.WorldToViewportPoint(ToUnity(e.X, e.Y));
                if (viewport.x < 0 || viewport.x > 1 || viewport.y < 0 || viewport.y > 1) show = false;
            }
            if (!show)
            {
                if (v.HullBack != null)
                    v.HullBack.enabled = v.HullFill.enabled = v.ShieldBack.enabled = v.ShieldFill.enabled = false;
                return;
            }
            // All four sprites are created together, so HullBack being null stands for the whole
            // set.
            if (v.HullBack == null)
            {
                var back = new Color(Theme.SurfaceInset.r, Theme.SurfaceInset.g, Theme.SurfaceInset.b, 0.85f);
                v.ShieldBack = Shapes.NewSprite("shieldBack", v.Root.transform, Shapes.White, OrderBars, false);
                v.ShieldFill = Shapes.NewSprite("shield", v.Root.transform, Shapes.White, OrderBars + 1, false);
                v.HullBack = Shapes.NewSprite("hullBack", v.Root.transform, Shapes.White, OrderBars, false);
                v.HullFill = Shapes.NewSprite("hull", v.Root.transform, Shapes.White, OrderBars + 1, false);
                v.ShieldBack.color = v.HullBack.color = back;
                v.ShieldFill.color = Theme.VitalShield;
            }
            // Width is 1.3 × size, capped at 150; craft larger than 160 get thicker bars.
            float width = Mathf.Min(v.Size * 1.3f, 150f);
            float height = v.Size > 160f ? 5f : 3.2f;
            // Hull bar 9 units above the body's top edge, shield bar stacked 4.7 above that.
            float hullY = v.Size / 2f + 9f;
            float shieldY = hullY + height + 1.5f;
            float hull = Mathf.Clamp01(e.Hull / (float)e.MaxHull);
            float shield = e.MaxShield > 0 ? Mathf.Clamp01(e.Shield / (float)e.MaxShield) : 0f;
            Bar(v.HullBack, v.HullFill, width, height, hullY, hull);
            v.HullFill.color = Theme.HullColor(hull);
            bool hasShield = e.MaxShield > 0;
            v.ShieldBack.enabled = v.ShieldFill.enabled = hasShield;
            if (hasShield) Bar(v.ShieldBack, v.ShieldFill, width, height, shieldY, shield);
        }

        /// <summary>
        /// Scales a white sprite pair into a bar whose fill grows from the left edge.
        /// </summary>
        static void Bar(SpriteRenderer back, SpriteRenderer fill, float width, float height, float y, float fraction)
        {
            back.enabled = fill.enabled = true;
            back.transform.localPosition = new Vector3(0, y, 0);
            back.transform.localScale = new Vector3(width, height, 1);
            // The fill is centred at -w/2 + w·f/2; e.g. width 52 at 0.5 centres it at -13,
            // spanning -26 to 0. Its width never drops below 0.001.
            fill.transform.localPosition = new Vector3(-width / 2f + width * fraction / 2f, y, 0);
            fill.transform.localScale = new Vector3(Mathf.Max(0.001f, width * fraction), height, 1);
        }

        /// <summary>
        /// Nameplates for players and NPCs. The detail shown drops with distance, and in a crowd
        /// everything beyond the fifth-nearest plate of the previous frame shrinks to a dot.
        /// </summary>
        void UpdatePlate(Visual v, in EntityState e, bool craftAlive)
        {
            // The first plate update of each frame closes the previous frame: it records the plate
            // count, sorts the distances and takes the fifth-nearest as crowdCut when there were
            // more than five.
            if (plateFrame != Time.frameCount)
            {
                plateFrame = Time.frameCount;
                platesLastFrame = plateDistances.Count;
                plateDistances.Sort();
                crowdCut = plateDistances.Count > 5 ? plateDistances[4] : float.MaxValue;
                plateDistances.Clear();
            }
            var data = default(PlateData);
            bool show = false, important = false, npc = false;
            // Players get a plate only while alive and with a known identity.
            if (craftAlive && e.Kind == EntityKind.Ship && session.Identities.TryGetValue(e.Id, out var identity))
            {
                show = true;
                var relation = e.Id == session.SelfId ? PlayerRelation.Self : identity.Relation;
                data.Name = identity.Name;
                data.Level = identity.Level;
                data.ClanTag = identity.ClanTag;
                data.CrestShape = identity.ClanCrestShape;
                data.CrestColor = identity.ClanCrestColor;
                data.Title = string.IsNullOrEmpty(identity.ActiveTitleId) ? "" : I18n.Def("titles", identity.ActiveTitleId);
                data.Color = Nameplate.Of(relation);
                data.Friend = relation == PlayerRelation.Friend;
                data.RelationMark = relation == PlayerRelation.Friend ? "mark-friend"
                    : relation == PlayerRelation.Clan ? "mark-clan"
                    : relation == PlayerRelation.Group ? "mark-group" : "";
                data.Attackable = relation == PlayerRelation.Hostile;
                var badges = identity.Badges;
                // Badges from the identity win; without any, a GM flag and a staff badge are added
                // on their own.
                if (badges.Count > 0)
                {
                    for (int i = 0; i < badges.Count; i++) PlateBadge.Add(ref data, badges[i]);
                }
                else
                {
                    if (identity.IsGm) PlateBadge.Add(ref data, "gm");
                    if (!string.IsNullOrEmpty(identity.StaffBadge)) PlateBadge.Add(ref data, identity.StaffBadge);
                }
                data.StaffUnknown = !string.IsNullOrEmpty(identity.StaffBadge) && !StaffRanks.IsStaff(identity.StaffBadge);
                var ranks = session.Catalogue?.Ranks;
                // Rank is 1-based into the catalogue list; 0 or out of range leaves the rank
                // blank.
                if (identity.Rank >= 1 && ranks != null && identity.Rank <= ranks.Count)
                {
                    data.RankSymbol = ranks[identity.Rank - 1].Symbol;
                    data.RankName = I18n.Def("ranks", ranks[identity.Rank - 1].NameKey);
                }
                // Self, group and clan plates count as important and keep their full detail
                // further out.
                important = relation == PlayerRelation.Self || relation == PlayerRelation.Group || relation == PlayerRelation.Clan;
            }
            else if (craftAlive && e.Kind == EntityKind.Npc)
            {
                var type = session.NpcTypeByIndex(e.NpcType);
                if (type != null)
                {
                    show = npc = true;
                    data.Name = I18n.Def("npcs", type.NameKey);
                    data.Level = type.Level;
                    data.Color = e.NpcRank == 2 ? Theme.Danger : e.NpcRank == 1 ? Theme.Warning : Theme.EntityHostile;
                    if (e.NpcRank == 2) PlateBadge.Add(ref data, "boss");
                    else if (e.NpcRank == 1) PlateBadge.Add(ref data, "elite");
                    // Only ranked NPCs, elite or boss, count as important.
                    important = e.NpcRank != 0;
                }
            }
            if (!show)
            {
                if (v.Plate != null) v.Plate.style.display = DisplayStyle.None;
                return;
            }
            if (v.Plate == null)
            {
                v.Plate = new Nameplate();
                labelLayer.Add(v.Plate);
            }
            v.Plate.style.display = DisplayStyle.Flex;
            // Without an own ship every distance is 0, so every plate lands in the closest tier.
            float distance = session.HasSelf ? Vector2.Distance(v.Position, new Vector2((float)session.Self.X, (float)session.Self.Y)) : 0f;
            // With no view radius from the server, 600 is used.
            float view = session.Welcome != null && session.Welcome.ViewRadius > 0 ? (float)session.Welcome.ViewRadius : 600f;
            bool targeted = e.Id == session.TargetId;
            // The own ship is left out of the crowd measure.
            if (e.Id != session.SelfId) plateDistances.Add(distance);
            // Worked example with view 600: targeted, or important within 540, gives Plate (Line
            // for plain NPCs). With more than 8 plates last frame, anything beyond crowdCut is a
            // Dot. Otherwise under 240 gives Plate (Line for NPCs), under 480 Line, and beyond
            // that Dot.
            Nameplate.Cut cut;
            // A targeted entity always gets the fullest cut. Own side, group, clan and ranked NPCs
            // get it inside 90% of view. Otherwise the cut drops from Plate (Line for plain NPCs,
            // under 40% of view) to Line (under 80%) to Dot.
            if (targeted || important && distance < view * 0.9f)
                cut = npc && e.NpcRank == 0 ? Nameplate.Cut.Line : Nameplate.Cut.Plate;
            else if (platesLastFrame > 8 && distance > crowdCut) cut = Nameplate.Cut.Dot;
            else if (distance < view * 0.4f) cut = npc ? Nameplate.Cut.Line : Nameplate.Cut.Plate;
            else if (distance < view * 0.8f) cut = Nameplate.Cut.Line;
            else cut = Nameplate.Cut.Dot;
            // A debugging override forcing the own ship's plate to the Line cut.
            if (ProofOwnLineCut && e.Id == session.SelfId) cut = Nameplate.Cut.Line;
            v.Plate.Set(in data, cut);
            // An anchorY of 1 puts the plate's bottom at a point 17 units above the body's top
            // edge.
            PlaceLabel(v.Plate, v.Position - new Vector2(0, v.Size / 2f + 17f), 1f);
            if (labelLayer.panel != null)
            {
                var p = RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(v.Position.x, v.Position.y), cam);
                float width = labelLayer.resolvedStyle.width, height = labelLayer.resolvedStyle.height;
                float plateWidth = v.Plate.resolvedStyle.width;
                // Plates whose entity centre is off the panel are hidden after placement.
                if (p.x < 0 || p.x > width || p.y < 0 || p.y > height)
                {
                    v.Plate.style.display = DisplayStyle.None;
                    return;
                }
                // Keep the plate inside the panel horizontally.
                if (!float.IsNaN(plateWidth) && plateWidth > 0)
                    v.Plate.style.left = Mathf.Clamp(p.x - plateWidth / 2f, 4f, Mathf.Max(4f, width - plateWidth - 4f));
            }
        }

        /// <summary>An edge indicator pointing at the target while it is outside the safe screen area.</summary>
        void UpdateTargetEdge(bool playing)
        {
            // Shows an edge arrow when the targeted entity visual lies outside the screen margins.
            // It reports the direction from the own ship on screen and the distance in world
            // units.
            bool shown = false;
            if (playing && session.HasSelf && session.TargetId != 0 && labelLayer.panel != null
                && visuals.TryGetValue(session.TargetId, out var target))
            {
                float width = labelLayer.resolvedStyle.width, height = labelLayer.resolvedStyle.height;
                if (width > 0 && height > 0)
                {
                    bool phone = SelbevanApp.Device == DeviceClass.Phone;
                    // Phone margins are wide at the sides and narrower top and bottom; desktop
                    // margins are the opposite.
                    float left = phone ? 150f : 28f;
                    float right = width - (phone ? 150f : 28f);
                    float top = phone ? 64f : 120f;
                    float bottom = height - (phone ? 92f : 170f);
                    var p = RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(target.Position.x, target.Position.y), cam);
                    if (p.x < left || p.x > right || p.y < top || p.y > bottom)
                    {
                        shown = true;
                        if (targetEdge == null)
                        {
                            targetEdge = new TargetEdge();
                            labelLayer.Add(targetEdge);
                        }
                        var self = RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(session.Self.X, session.Self.Y), cam);
                        var at = new Vector2(Mathf.Clamp(p.x, left, right), Mathf.Clamp(p.y, top, bottom));
                        // The angle comes from the own ship's panel point to the target's, in
                        // panel coordinates where y grows downward.
                        var d = p - self;
                        float distance = Vector2.Distance(target.Position, new Vector2((float)session.Self.X, (float)session.Self.Y));
                        // Distance is in protocol units, rounded and shown with " m".
                        targetEdge.Set(at, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, Mathf.RoundToInt(distance) + " m",
                            target.Hostile ? Theme.Danger : Theme.TextSecondary);
                    }
                }
            }
            if (targetEdge != null) targetEdge.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// below true hangs the label from the point (anchorY 0); false centres it vertically
        /// (0.5).
        /// </summary>
        void PlaceLabel(VisualElement label, Vector2 world, bool below) => PlaceLabel(label, world, below ? 0f : 0.5f);

        /// <summary>Centres a floating label on a world point through its translate.</summary>
        void PlaceFloat(VisualElement label, Vector2 world)
        {
            // Unlike PlaceLabel this moves the label through translate. Sizes that are NaN before
            // the first layout count as 0.
            if (labelLayer.panel == null) return;
            var p = RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(world.x, world.y), cam);
            float width = label.resolvedStyle.width, height = label.resolvedStyle.height;
            if (float.IsNaN(width)) width = 0f;
            if (float.IsNaN(height)) height = 0f;
            label.style.translate = new Translate(p.x - width / 2f, p.y - height / 2f);
        }

        /// <summary>Places a label centred horizontally on a world point; anchorY 0 hangs it below, 1 above.</summary>
        void PlaceLabel(VisualElement label, Vector2 world, float anchorY)
        {
            // Sizes that are NaN before the first layout count as 0, so a brand-new label is
            // placed by its top-left corner until it has been measured.
            if (labelLayer.panel == null) return;
            var p = RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(world.x, world.y), cam);
            float width = label.resolvedStyle.width, height = label.resolvedStyle.height;
            if (float.IsNaN(width)) width = 0f;
            if (float.IsNaN(height)) height = 0f;
            label.style.left = p.x - width / 2f;
            // anchorY scales how much of the height sits above the point: 0 hangs the label below,
            // 1 puts it fully above.
            label.style.top = p.y - height * anchorY;
        }

        void UpdateMarkers()
        {
            // The entity target bracket and the fading move marker; only the Playing phase shows
            // them.
            bool playing = session.Phase == SessionPhase.Playing;
            if (playing && session.TargetId != 0 && visuals.TryGetValue(session.TargetId, out var target))
            {
                targetMarker.enabled = true;
                targetMarker.transform.position = ToUnity(target.Position.x, target.Position.y);
                // Size is max(48, 1.5 × the target's size), pulsing ±2 units at 5 rad/s.
                float pulse = Mathf.Max(48f, target.Size * 1.5f) + Mathf.Sin(Time.time * 5f) * 2f;
                targetMarker.transform.localScale = new Vector3(pulse, pulse, 1);
                targetMarker.color = Theme.Danger;
            }
            else targetMarker.enabled = false;

            // The self marker is always hidden.
            selfMarker.enabled = false;
            // Over 0.55 s the marker shrinks from 34 to 10 units and fades out.
            float t = (Time.time - moveMarkerStart) / MoveMarkerSeconds;
            moveMarker.enabled = playing && t < 1f;
            if (moveMarker.enabled)
            {
                float s = Mathf.Lerp(34f, 10f, t);
                moveMarker.transform.localScale = new Vector3(s, s, 1);
                moveMarker.color = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 1f - t);
            }
        }

        public static string ShipSpriteName(string shipTypeId, string variant = "") => ShipArt.SpriteName(shipTypeId, variant);

        public Vector2 WorldToPanel(Vector2 world)
        {
            if (labelLayer.panel == null) return Vector2.zero;
            return RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(world.x, world.y), cam);
        }

        /// <summary>
        /// 0 when the id has no visual; drone sizing treats 0 as no owner.
        /// </summary>
        public float SizeOf(ulong id) => visuals.TryGetValue(id, out var v) ? v.Size : 0f;

        public Sprite SpriteOf(ulong id) => visuals.TryGetValue(id, out var v) ? v.Body.sprite : null;

        /// <summary>
        /// Restarts the fade animation that UpdateMarkers plays at the given point.
        /// </summary>
        public void PulseMoveTarget(Vector2 world)
        {
            moveMarkerStart = Time.time;
            moveMarker.transform.position = ToUnity(world.x, world.y);
        }

        /// <summary>Nearest hostile within its click radius of a world point (none: 0).</summary>
        public ulong HostileAt(Vector2 world)
        {
            // Scans the session frame directly, so hostiles without a visual can still be picked.
            // The nearest within its own click radius wins.
            ulong best = 0;
            float bestDistance = float.MaxValue;
            foreach (var e in session.Frame)
            {
                if (!session.IsHostile(in e)) continue;
                float radius = ClickRadius(e);
                float d = (Pos(e) - world).magnitude;
                if (d <= radius && d < bestDistance)
                {
                    bestDistance = d;
                    best = e.Id;
                }
            }
            return best;
        }

        /// <summary>Nearest collectable within reach of a world point.</summary>
        public bool CollectableAt(Vector2 world, out EntityState found)
        {
            // Nearest collectable within a fixed 46 units. found stays default when nothing is in
            // reach.
            found = default;
            float bestDistance = float.MaxValue;
            foreach (var e in session.Frame)
            {
                if (!GameSession.IsCollectable(e.Kind)) continue;
                float d = (Pos(e) - world).magnitude;
                if (d <= ClickCollectRadius && d < bestDistance)
                {
                    bestDistance = d;
                    found = e;
                }
            }
            // True only if some collectable was in reach, since bestDistance changes only then.
            return bestDistance < float.MaxValue;
        }

        /// <summary>
        /// Any cause id containing "cannon" or "rocket" counts as a projectile; null or empty never
        /// does.
        /// </summary>
        static bool IsProjectileCause(string causeId) =>
            !string.IsNullOrEmpty(causeId) && (causeId.Contains("cannon") || causeId.Contains("rocket"));

        /// <summary>
        /// Adds a sprite that grows from one world size to another while fading out, removed by
        /// UpdateEffects when its time is up.
        /// </summary>
        void Burst(Vector2 at, float fromSize, float toSize, float seconds, Color color, Sprite sprite, Material material = null)
        {
            var burst = Shapes.NewSprite("burst", fxRoot, sprite, OrderFx, false);
            if (material != null) burst.sharedMaterial = material;
            burst.transform.position = ToUnity(at.x, at.y);
            burst.color = color;
            // Both sizes are divided by the sprite's larger side, so fromSize and toSize are world
            // sizes whatever the sprite's resolution.
            float unit = Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
            effects.Add(new Effect
            {
                Go = burst.gameObject, Renderer = burst, Start = Time.time, Duration = seconds,
                Color = color, FromScale = fromSize / unit, ToScale = toSize / unit
            });
        }

        /// <summary>
        /// Shows text that rises and fades at a world point. The same text within 40 units (1600
        /// squared) and 0.15 s of an earlier one is dropped.
        /// </summary>
        void Float(Vector2 at, string text, Color color)
        {
            // The same text at nearly the same spot a moment ago is not repeated.
            foreach (var f in floating)
                if (Time.time - f.Start < 0.15f && f.Label.text == text && (f.World - at).sqrMagnitude < 1600f) return;
            FloatingText ft;
            // Labels are recycled from the spare stack; a new one is made only when the stack is
            // empty.
            if (spareFloats.Count > 0) ft = spareFloats.Pop();
            else
            {
                var label = new Label { pickingMode = PickingMode.Ignore };
                label.AddToClassList("damage-number");
                if (ProofPlainNumbers) label.style.textShadow = default(TextShadow);
                label.style.left = 0f;
                label.style.top = 0f;
                ft = new FloatingText { Label = label };
            }
            // Re-added only when the label is not already a child of the layer.
            if (ft.Label.parent != labelLayer) labelLayer.Add(ft.Label);
            ft.Label.text = text;
            ft.Label.style.color = color;
            ft.Label.style.opacity = 1f;
            ft.Label.style.display = DisplayStyle.Flex;
            ft.World = at;
            ft.Start = Time.time;
            // Lanes cycle 0..5, so six texts in a row each take a different offset.
            ft.Lane = floatLane++ % 6;
            floating.Add(ft);
        }

        public void FloatText(Vector2 world, string text, Color color) => Float(world, text, color);

        /// <summary>
        /// Both lists are walked backwards so RemoveAt does not skip the next element.
        /// </summary>
        void UpdateEffects()
        {
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                var fx = effects[i];
                // An object destroyed elsewhere, such as a mark ring whose target visual was
                // destroyed, reads as null and is dropped.
                if (fx.Go == null)
                {
                    effects.RemoveAt(i);
                    continue;
                }
                // Progress runs from 0 at start to 1 at the end of Duration.
                float t = (Time.time - fx.Start) / fx.Duration;
                if (t >= 1f)
                {
                    Destroy(fx.Go);
                    effects.RemoveAt(i);
                    continue;
                }
                // Beams thin out as they fade; bursts ease out towards their end scale.
                if (fx.IsBeam) fx.Go.transform.localScale = new Vector3(fx.BeamScale.x, fx.BeamScale.y * (1f - t * 0.7f), 1f);
                if (fx.FromScale >= 0f)
                {
                    // Ease-out curve 1 - (1 - t)²; e.g. at t = 0.5 the scale is already 75% of the
                    // way to ToScale.
                    float s = Mathf.Lerp(fx.FromScale, fx.ToScale, 1f - (1f - t) * (1f - t));
                    fx.Go.transform.localScale = new Vector3(s, s, 1f);
                }
                var c = fx.Color;
                // Alpha fades linearly from the colour's own alpha to zero.
                c.a *= 1f - t;
                fx.Renderer.color = c;
            }
            for (int i = floating.Count - 1; i >= 0; i--)
            {
                var f = floating[i];
                // Each floating text lives 0.9 s before returning to the spare stack.
                float t = (Time.time - f.Start) / 0.9f;
                if (t >= 1f)
                {
                    f.Label.style.display = DisplayStyle.None;
                    floating.RemoveAt(i);
                    spareFloats.Push(f);
                    continue;
                }
                // Opacity falls as 1 - t², slowly at first and fast at the end.
                f.Label.style.opacity = 1f - t * t;
                // Lanes alternate left and right and step down, so numbers do not stack.
                float side = f.Lane % 2 == 0 ? 1f : -1f;
                int row = f.Lane / 2;
                // Pixel offsets are converted to world units so the spacing looks the same at any
                // zoom. E.g. lane 3 sits 54 px to the left and starts 10 px up, rising a further
                // 24 px over its life.
                float unitsPerPixel = labelLayer.resolvedStyle.height > 0 ? cam.orthographicSize * 2f / labelLayer.resolvedStyle.height : 1f;
                PlaceFloat(f.Label, f.World + new Vector2(side * (34f + row * 20f), 8f - row * 18f - t * 24f) * unitsPerPixel);
            }
        }

        /// <summary>
        /// Per-world reset on logout: structures, entity visuals and effects are destroyed,
        /// floating labels go back to the pool, and landmarks are destroyed. Boss visuals and
        /// markers are not touched.
        /// </summary>
        void Clear()
        {
            ClearStructures();
            foreach (var v in visuals.Values) DestroyVisual(v);
            visuals.Clear();
            foreach (var fx in effects) Destroy(fx.Go);
            effects.Clear();
            foreach (var f in floating)
            {
                f.Label.style.display = DisplayStyle.None;
                spareFloats.Push(f);
            }
            floating.Clear();
            foreach (Transform child in landmarkRoot) Destroy(child.gameObject);
            spinners.Clear();
        }

        /// <summary>
        /// One telegraph's scene objects and its seen flag for the mark-and-sweep in UpdateBoss.
        /// </summary>
        class TelegraphVisual
        {
            public uint Id;
            public GameObject Root;
            public Transform Fill;
            public Mesh Mesh;
            /// <summary>
            /// Cleared before each sync and set for every telegraph still reported.
            /// </summary>
            public bool Seen;
        }

        /// <summary>
        /// One structure's scene parts, bars, UI plate and animation state. Parts under Shape are
        /// rebuilt on a kind or radius change; bars and plate persist.
        /// </summary>
        class StructureVisual
        {
            public GameObject Root;
            public Transform Shape;
            public Transform Aim;
            public SpriteRenderer Base;
            public SpriteRenderer Rim;
            public SpriteRenderer Core;
            public SpriteRenderer Accent;
            public SpriteRenderer Glow;
            public SpriteRenderer Range;
            public SpriteRenderer HullBack;
            public SpriteRenderer HullFill;
            public SpriteRenderer FillBack;
            public SpriteRenderer FillFill;
            public VisualElement Plate;
            public VisualElement CrestSlot;
            public Label Name;
            public Label Sub;
            public Label Status;
            public string Kind;
            /// <summary>
            /// The radius the current shape was built for; a different value triggers a rebuild.
            /// </summary>
            public float Radius;
            public float AimAngle;
            /// <summary>
            /// Until this time the turret holds its combat aim, after which the idle sweep resumes.
            /// </summary>
            public float AimUntil;
            public Vector2 Position;
            public bool Seen;
            public bool Wreck;
            /// <summary>
            /// The last plate content written; starts empty so the first update always writes.
            /// </summary>
            public string PlateSignature = "";
            public string CrestKey = "";
        }

        class TerritoryVisual
        {
            public TerritoryInfo Info;
            public SpriteRenderer Ring;
            public SpriteRenderer Fill;
            public Label Label;
        }

        /// <summary>
        /// One entity's scene objects and the per-frame state that effects and nameplates read from
        /// it.
        /// </summary>
        class Visual
        {
            public GameObject Root;
            public SpriteRenderer Body;
            public SpriteRenderer HullBack;
            public SpriteRenderer HullFill;
            public SpriteRenderer ShieldBack;
            public SpriteRenderer ShieldFill;
            public Nameplate Plate;
            /// <summary>
            /// The art key the body was last fitted with; a change triggers a refit.
            /// </summary>
            public string SpriteKey;
            public float Size;
            public bool Seen;
            public bool Hostile;
            public Vector2 Position;
            /// <summary>
            /// The position from the previous frame, used to spot jumps that should clear the
            /// trail.
            /// </summary>
            public Vector2 LastPosition;
            /// <summary>
            /// Shield from the last update, read by the hit effects to decide on the shield ring.
            /// </summary>
            public int Shield;
            public TrailRenderer Trail;
            /// <summary>
            /// Set when the trail uses projectile art, which changes its width, colour and tiling.
            /// </summary>
            public bool TrailArt;
            public SpriteRenderer Engine;
            public SpriteRenderer Halo;
            public SpriteRenderer Accent;
            public Color AccentColor;
            public bool HasAccent;
        }

        /// <summary>
        /// A short-lived animated sprite, destroyed and removed by UpdateEffects once its duration
        /// has passed.
        /// </summary>
        class Effect
        {
            public GameObject Go;
            public SpriteRenderer Renderer;
            public float Start;
            public float Duration;
            /// <summary>
            /// A negative value turns off uniform scaling, which beams use so only their thickness
            /// animates.
            /// </summary>
            public float FromScale;
            public float ToScale;
            public Color Color;
            public bool IsBeam;
            public Vector3 BeamScale;
        }

        /// <summary>
        /// A pooled floating label, its world anchor, start time and lane.
        /// </summary>
        class FloatingText
        {
            public Label Label;
            public Vector2 World;
            public float Start;
            /// <summary>
            /// 0..5: even lanes go right and odd ones left, and each pair of lanes steps further
            /// out and down.
            /// </summary>
            public int Lane;
        }
    }
}
