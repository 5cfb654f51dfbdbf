using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Priviria.V1;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Google.Protobuf;

namespace Selbevan.Client
{
    // Decides what the player hears. It reads the catalogue, resolves each
    // signal to a cue, and asks for a clip. A cue without a clip plays nothing.
    public class AudioDirector : MonoBehaviour
    {
        public enum Group { Music, Effects, Interface, Ambience }

        public static float Volume(Group group)
        {
            return Mathf.Clamp01(PlayerPrefs.GetFloat("audio.volume." + group, DefaultVolume(group)));
        }

        public static bool Muted(Group group)
        {
            return PlayerPrefs.GetInt("audio.mute." + group, 0) == 1;
        }

        public void SetVolume(Group group, float value)
        {
            PlayerPrefs.SetFloat("audio.volume." + group, Mathf.Clamp01(value));
            ApplyVolumes();
        }

        public void SetMuted(Group group, bool muted)
        {
            PlayerPrefs.SetInt("audio.mute." + group, muted ? 1 : 0);
            ApplyVolumes();
        }

        static float DefaultVolume(Group group)
        {
            switch (group)
            {
                case Group.Music: return 0.45f;
                case Group.Effects: return 0.8f;
                case Group.Interface: return 0.75f;
                case Group.Ambience: return 0.35f;
                default: return 1f;
            }
        }

        public static Group GroupOf(string category)
        {
            switch (category)
            {
                case "music": return Group.Music;
                case "ambient": return Group.Ambience;
                case "ui": return Group.Interface;
                default: return Group.Effects;
            }
        }

        // Relative weight of a category inside its group. These are the cue's
        // own calls; the group slider is the player's, and they multiply.
        static float BusLevel(string category)
        {
            switch (category)
            {
                case "explosion": return 1.0f;
                case "weapon": return 0.9f;
                case "impact": return 0.85f;
                case "ability": return 0.85f;
                case "mining": return 0.8f;
                case "loot": return 0.8f;
                case "event": return 1.0f;
                case "boss": return 1.0f;
                default: return 1.0f;
            }
        }

        static float Gain(string category)
        {
            Group group = GroupOf(category);
            if (Muted(group))
            {
                return 0f;
            }

            // For example, a weapon at the Effects default plays at 0.8 × 0.9 = 0.72, before any
            // distance gain.
            return Volume(group) * BusLevel(category);
        }

        void ApplyVolumes()
        {
            for (int i = 0; i < pool.Count; i++)
            {
                // A voice whose category has never been set is skipped as well.
                if (!pool[i].isPlaying || poolCategory[i] == null)
                {
                    continue;
                }

                // Only where a voice is sounding: a stopped clip's category
                // belongs to the last thing it played, and silence does not
                // have a group.
                pool[i].volume = poolGain[i] * Gain(poolCategory[i]);
            }
        }

        // What the director did with a signal. DebugText prints these.
        public struct Heard
        {
            public float At;
            public string Signal;
            public string Value;
            public string CueId;
            public bool HasSound;
            public bool Played;
        }

        const int Voices = 24;
        const float MusicFade = 2f;

        readonly Dictionary<string, Dictionary<string, AudioCueInfo>> byRef = new Dictionary<string, Dictionary<string, AudioCueInfo>>();
        readonly Dictionary<string, AudioCueInfo> generic = new Dictionary<string, AudioCueInfo>();
        readonly Dictionary<string, AudioClip[]> clips = new Dictionary<string, AudioClip[]>();
        readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
        readonly List<AudioSource> pool = new List<AudioSource>();
        readonly int[] poolPriority = new int[Voices];
        readonly string[] poolCategory = new string[Voices];
        readonly float[] poolGain = new float[Voices];
        bool musicOnA = true;
        string musicCue = "";
        string ambientCue = "";
        string sectorMusicCue = "";
        readonly HashSet<ulong> seenEntities = new HashSet<ulong>();
        string seenSector = "";
        string cuesOf = "";
        GameSession session;
        SelbevanApp app;
        AudioSource musicA;
        AudioSource musicB;
        AudioSource ambient;
        // Music plays at half its level until this time, while a boss or
        // event cue is sounding.
        float duckUntil;
        float placeCheckedAt;
        bool wasDocked;
        bool dockKnown;
        bool bossFighting;
        bool cargoKnown;
        readonly Dictionary<string, long> cargoBefore = new Dictionary<string, long>();

        // What was last heard, in order, and how often each cue was reached:
        // a cue that never fires and a cue that fires no clip sound the same.
        public readonly List<Heard> Log = new List<Heard>();
        public readonly SortedDictionary<string, int> Counts = new SortedDictionary<string, int>();
        public readonly HashSet<string> WithSound = new HashSet<string>();
        public int Resolved { get; private set; }
        public int Silent { get; private set; }
        public readonly int[] KindsSeen = new int[8];
        public int PointerDowns;
        public int PointerUps;
        public string LastDown = "";

        float ownCollectAt = -10f;
        float eventCollectAt = -10f;
        float ownAbilityAt = -10f;
        string anyResource = "";

        // A cue whose audio has not arrived plays nothing until it has.
        readonly Dictionary<string, float> fetching = new Dictionary<string, float>();
        readonly Queue<AudioCueInfo> prefetch = new Queue<AudioCueInfo>();
        float prefetchAt = -1f;

        // Effects are loaded as the catalogue arrives, not when the event does.
        readonly Queue<AudioCueInfo> warm = new Queue<AudioCueInfo>();
        string warmedFor = "";
        float warmAt;

        // Buffer for reading what the listener actually put out.
        readonly float[] probe = new float[1024];
        bool worldEventActive;

        static readonly string[] Pressable = { "k-tile", "pf-pick", "s-item", "d-row--tap", "pc-item", "cx-tile", "k-tab", "n-rail__item", "n-tab" };

        public static AudioDirector Create(GameSession session, SelbevanApp app)
        {
            GameObject host = new GameObject("Audio");
            UnityEngine.Object.DontDestroyOnLoad(host);
            AudioDirector director = host.AddComponent<AudioDirector>();
            director.session = session;
            director.app = app;
            director.Build();
            return director;
        }

        void Build()
        {
            for (int i = 0; i < Voices; i++)
            {
                AudioSource source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                pool.Add(source);
            }

            musicA = Loop();
            musicB = Loop();
            ambient = Loop();

            session.CatalogueChanged += ReadCues;
            session.CombatEvents += OnCombat;
            session.LogReceived += (entry) => Signal("log", entry.Code);
            session.ShopResultReceived += (result) =>
            {
                // An empty reason counts as success, just like "ok".
                if (string.IsNullOrEmpty(result.Reason) || result.Reason == "ok")
                {
                    Signal("shop", Snake(result.Kind.ToString()));
                }
                else
                {
                    Signal("shop.rejected", Snake(result.Kind.ToString()));
                }
            };
            session.Collected += (id) =>
            {
                string what = "";
                foreach (EntityState entity in session.Frame)
                {
                    if (entity.Id == id)
                    {
                        // If the id is not in the frame, the value stays empty and only the
                        // generic "collect" cue can answer.
                        what = entity.Kind == EntityKind.Money ? "item.money" : entity.Kind == EntityKind.Resource ? anyResource : "";
                    }
                }
                ownCollectAt = Time.unscaledTime;
                Signal("collect", what);
            };
            session.ChatReceived += (_) => Signal("ui", "chat_message");
            session.Notice += (_, isError) => Signal("ui", isError ? "error" : "notification");
            session.WelcomeReceived += OnWelcome;
            session.PlayerStateChanged += OnPlayerState;
            session.MessageReceived += OnMessage;

            // Leaving play silences the loops and forgets where the player was.
            session.PhaseChanged += delegate()
            {
                // Only leaving play resets; re-entering play changes nothing, and the next welcome
                // sets the loops again.
                if (session.Phase == SessionPhase.Playing)
                {
                    return;
                }
                seenSector = "";
                dockKnown = false;
                cargoKnown = false;
                SetLoop(ref musicCue, null, true);
                SetLoop(ref ambientCue, null, false);
                musicA.Stop();
                musicB.Stop();
            };
            BossStore.For(session).Happened += delegate(BossEvent ev)
            {
                Duck(1.5f);
                Signal("boss.event", Snake(ev.Kind.ToString()));
            };
            ReadCues();
        }

        AudioSource Loop()
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.volume = 0f;
            return source;
        }

        void ReadCues()
        {
            Catalogue catalogue = session.Catalogue;
            // An unchanged version is skipped, so this can be wired to every catalogue notice and
            // called again at build without work.
            if (catalogue == null || catalogue.Version == cuesOf)
            {
                return;
            }

            cuesOf = catalogue.Version;
            byRef.Clear();
            generic.Clear();
            foreach (AudioCueInfo cue in catalogue.AudioCues)
            {
                if (string.IsNullOrEmpty(cue.Signal)) continue;
                if (cue.Refs.Count == 0)
                {
                    // A later generic cue for the same signal replaces an earlier one, and the
                    // same holds for each ref inside a signal.
                    generic[cue.Signal] = cue;
                    continue;
                }

                Dictionary<string, AudioCueInfo> inner;
                if (!byRef.TryGetValue(cue.Signal, out inner))
                {
                    byRef[cue.Signal] = inner = new Dictionary<string, AudioCueInfo>();
                }
                foreach (string value in cue.Refs)
                {
                    inner[value] = cue;
                }
                // Remembers one mining ref, so a pickup of an unknown resource entity still finds
                // a mining cue.
                if (cue.Signal == "collect" && cue.Category == "mining" && cue.Refs.Count > 0)
                {
                    anyResource = cue.Refs[0];
                }
            }
        }

        // Public so the overlay can show the candidates without playing them.
        public AudioCueInfo Resolve(string signal, string value)
        {
            Dictionary<string, AudioCueInfo> inner;
            AudioCueInfo cue;
            // A specific ref match wins; an empty or unknown value falls back to the signal's
            // generic cue, if there is one.
            if (!string.IsNullOrEmpty(value) && byRef.TryGetValue(signal, out inner) && inner.TryGetValue(value, out cue))
            {
                return cue;
            }
            return generic.TryGetValue(signal, out cue) ? cue : null;
        }

        AudioClip[] ClipsOf(AudioCueInfo cue)
        {
            AudioClip[] existing;
            if (clips.TryGetValue(cue.Id, out existing))
            {
                return existing;
            }

            // A fetch that has not finished reads as an empty slot and is not
            // cached, so the cue picks up its clip once the download is in.
            string name = "Audio/" + cue.Id.Replace('.', '-').Replace('_', '-');
            List<AudioClip> found = new List<AudioClip>();
            AudioClip first = Resources.Load<AudioClip>(name);
            // Only loops are fetched. An effect that has no resource is cached as an empty array
            // and stays silent for as long as this director lives.
            if (first == null && SelbevanApp.IsWeb && IsLoop(cue))
            {
                // On the web the loops are not in the build; they are served
                // beside the page and stay silent until they arrive.
                Fetch(cue, name);
                return Array.Empty<AudioClip>();
            }
            if (first != null)
            {
                found.Add(first);
            }
            for (int variant = 2; variant <= 4; variant++)
            {
                AudioClip more = Resources.Load<AudioClip>(name + "-" + variant);
                if (more == null)
                {
                    break;
                }
                found.Add(more);
            }

            // An empty result is cached too, so a missing file is looked up once rather than on
            // every play.
            return clips[cue.Id] = found.ToArray();
        }

        // Music and ambience are loops; everything else is a one-shot effect.
        static bool IsLoop(AudioCueInfo cue)
        {
            return cue.Category == "music" || cue.Category == "ambient";
        }

        void WarmStep()
        {
            if (session.Catalogue == null)
            {
                return;
            }

            if (warmedFor != session.Catalogue.Version)
            {
                // New catalogue, new warm-up.
                warmedFor = session.Catalogue.Version;
                warm.Clear();
                foreach (AudioCueInfo cue in session.Catalogue.AudioCues)
                {
                    if (!IsLoop(cue))
                    {
                        warm.Enqueue(cue);
                    }
                }
                warmAt = Time.unscaledTime + 1f;
            }

            if (warm.Count == 0 || Time.unscaledTime < warmAt)
            {
                return;
            }

            // Several a second rather than all at once, so the loading is
            // spread over frames instead of landing in one.
            warmAt = Time.unscaledTime + 0.10f;
            ClipsOf(warm.Dequeue());
        }

        // One download per cue, from the files served beside the page.
        void Fetch(AudioCueInfo cue, string name)
        {
            if (fetching.ContainsKey(cue.Id))
            {
                return;
            }

            fetching[cue.Id] = Time.realtimeSinceStartup;
            StartCoroutine(FetchLoop(cue, Application.streamingAssetsPath + "/" + name + ".mp3"));
        }

        IEnumerator FetchLoop(AudioCueInfo cue, string url)
        {
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                yield return request.SendWebRequest();

                // The start time is read before any removal, since this entry is the key the
                // failure path clears.
                float seconds = Time.realtimeSinceStartup - fetching[cue.Id];
                AudioClip clip = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
                if (clip == null)
                {
                    Debug.Log("[selbevan] audio loop " + cue.Id + " not fetched (" + request.error + ")");
                    // Removing the entry lets a later ClipsOf call try the download again.
                    fetching.Remove(cue.Id);
                    yield break;
                }

                clip.name = cue.Id;
                clips[cue.Id] = new AudioClip[] { clip };
                WithSound.Add(cue.Id);
                Debug.Log("[selbevan] audio loop " + cue.Id + " ready after " + Mathf.RoundToInt(seconds * 1000f) + " ms");

                // The clip is dropped straight into the source only when the cue is still the one
                // wanted and the source has no clip yet. Otherwise it waits in the cache for the
                // next SetLoop.
                if (musicCue == cue.Id && (musicOnA ? musicA : musicB).clip == null)
                {
                    AudioSource which = musicOnA ? musicA : musicB;
                    which.clip = clip;
                    which.volume = 0f;
                    which.Play();
                }
                if (ambientCue == cue.Id && ambient.clip == null)
                {
                    ambient.clip = clip;
                    ambient.volume = 0f;
                    ambient.Play();
                }
            }
        }

        // The loops that are not in the build are asked for in the background
        // once play has started, rather than when they are first wanted.
        void PrefetchStep()
        {
            if (!SelbevanApp.IsWeb || session.Catalogue == null || session.Phase != SessionPhase.Playing)
            {
                return;
            }

            // A negative value means the queue has not been filled yet. It is filled once per
            // director, not again for a later catalogue.
            if (prefetchAt < 0f)
            {
                // A few seconds after the world is showing, which is when a
                // download is not competing with the scene for the network.
                prefetchAt = Time.unscaledTime + 8f;
                foreach (AudioCueInfo cue in session.Catalogue.AudioCues)
                {
                    if (IsLoop(cue))
                    {
                        prefetch.Enqueue(cue);
                    }
                }
                return;
            }

            // One at a time after that: nothing new starts while a fetch is
            // still in flight.
            if (Time.unscaledTime < prefetchAt || prefetch.Count == 0)
            {
                return;
            }
            // The gate is any fetch that has started but has no cached clip, whether it came from
            // here or from a cue that was wanted first.
            foreach (KeyValuePair<string, float> inFlight in fetching)
            {
                if (!clips.ContainsKey(inFlight.Key))
                {
                    return;
                }
            }

            ClipsOf(prefetch.Dequeue());
            prefetchAt = Time.unscaledTime + 1f;
        }

        // Public, so a control can announce a signal no message produced.
        public void Signal(string signal, string value)
        {
            Play(signal, value, false, 0, 0);
        }

        public void SignalAt(string signal, string value, double x, double y)
        {
            Play(signal, value, true, x, y);
        }

        // Interface sounds come through here.
        public void Ui(string what)
        {
            Signal("ui", what);
        }

        void Play(string signal, string value, bool placed, double x, double y)
        {
            AudioCueInfo cue = Resolve(signal, value);
            if (cue == null)
            {
                return;
            }

            // Loops are not fire-and-forget and do not belong in a voice.
            if (cue.Looping || cue.Category == "music" || cue.Category == "ambient")
            {
                return;
            }

            AudioClip[] all = ClipsOf(cue);
            float now = Time.unscaledTime;

            // UI calls through the same event several times per click.
            bool debounced = lastPlayed.TryGetValue(cue.Id, out float at) && now - at < 0.06f;

            bool played = false;
            if (all.Length > 0 && !debounced)
            {
                float gain = 1f;
                float pan = 0f;
                // Without a known own position, a placed signal plays unpanned at full gain.
                if (placed && cue.Positional && session.HasSelf)
                {
                    double dx = x - session.Self.X;
                    double dy = y - session.Self.Y;
                    float distance = (float)Math.Sqrt(dx * dx + dy * dy);
                    // A missing welcome or a radius of zero or less falls back to 1200, so the
                    // division below never divides by zero.
                    float radius = session.Welcome != null && session.Welcome.ViewRadius > 0 ? (float)session.Welcome.ViewRadius : 1200f;

                    // Out of earshot is silence, not a sound panned and
                    // faded: the view radius is the wall.
                    if (distance > radius)
                    {
                        Note(signal, value, cue, true, false);
                        return;
                    }
                    // The gain falls linearly from 1 at the ship to 0.15 at the edge. With a
                    // radius of 1200, a sound 600 away plays at 0.575.
                    gain = Mathf.Lerp(1f, 0.15f, distance / radius);
                    // Pan follows the horizontal offset from the ship.
                    pan = Mathf.Clamp((float)dx / radius, -0.8f, 0.8f);
                }

                int voice = Voice(cue.Priority);
                if (voice >= 0)
                {
                    AudioSource source = pool[voice];
                    source.clip = all[UnityEngine.Random.Range(0, all.Length)];
                    // Interface and boss cues keep their authored key, so
                    // they sound the same everywhere.
                    source.pitch = cue.Category == "ui" || cue.Category == "boss" || cue.Category == "event" ? 1f : UnityEngine.Random.Range(0.95f, 1.05f);
                    source.panStereo = pan;
                    poolPriority[voice] = cue.Priority;
                    poolCategory[voice] = cue.Category;
                    poolGain[voice] = gain;
                    source.volume = gain * Gain(cue.Category);
                    source.Play();
                    lastPlayed[cue.Id] = now;
                    played = true;

                    if (cue.Category == "boss" || cue.Category == "event")
                    {
                        // The clamp in Duck bounds this to between 0.5 and 4 seconds, whatever the
                        // clip's length.
                        Duck(source.clip.length);
                    }
                }
            }

            Note(signal, value, cue, all.Length > 0, played);
        }

        int Voice(int priority)
        {
            int steal = -1;
            for (int i = 0; i < pool.Count; i++)
            {
                if (!pool[i].isPlaying)
                {
                    return i;
                }
                // The lowest priority wins the steal; among equals the first one in the pool is
                // kept.
                if (steal < 0 || poolPriority[i] < poolPriority[steal])
                {
                    steal = i;
                }
            }
            // A sounding voice is taken only from a cue of strictly lower priority. With all 24
            // voices busy at equal or higher priority, the new sound is dropped and logged as not
            // played.
            return steal >= 0 && poolPriority[steal] < priority ? steal : -1;
        }

        void Note(string signal, string value, AudioCueInfo cue, bool hasSound, bool played)
        {
            Resolved++;
            if (!hasSound) Silent++;
            int n;
            Counts[cue.Id] = Counts.TryGetValue(cue.Id, out n) ? n + 1 : 1;
            if (hasSound) WithSound.Add(cue.Id);
            Log.Add(new Heard { At = Time.unscaledTime, Signal = signal, Value = value ?? "", CueId = cue.Id, HasSound = hasSound, Played = played });
            // Only the newest 200 entries are kept. The counts and totals are never trimmed.
            if (Log.Count > 200) Log.RemoveRange(0, Log.Count - 200);
        }

        void Duck(float seconds)
        {
            // Ducks only ever extend: a shorter duck arriving during a longer one never cuts it
            // short.
            duckUntil = Mathf.Max(duckUntil, Time.unscaledTime + Mathf.Clamp(seconds, 0.5f, 4f));
        }

        void OnCombat(IList<CombatEvent> events)
        {
            foreach (CombatEvent combat in events)
            {
                // Kinds at or beyond the array's length are all counted in slot 0, so the array
                // never overflows but slot 0 mixes those kinds with kind 0.
                KindsSeen[(int)combat.Kind < KindsSeen.Length ? (int)combat.Kind : 0]++;
                switch (combat.Kind)
                {
                    case CombatEventKind.Hit:
                        if (session.SelfId != 0 && combat.TargetEntityId == session.SelfId)
                        {
                            // Your own fire lands on enemies; only being shot
                            // is a statement about you, and the listener is you.
                            Signal("combat.hit_taken", combat.CauseId);
                        }
                        // A hit is keyed by its ammo only when the catalogue has a ref cue for
                        // that ammo under "combat.hit"; otherwise the cause id is used, which may
                        // still reach the generic cue.
                        string hitValue = !string.IsNullOrEmpty(combat.AmmoId)
                            && byRef.TryGetValue("combat.hit", out Dictionary<string, AudioCueInfo> cues)
                            && cues.ContainsKey(combat.AmmoId) ? combat.AmmoId : combat.CauseId;
                        SignalAt("combat.hit", hitValue, combat.SourceX, combat.SourceY);
                        break;
                    case CombatEventKind.Destroyed:
                        SignalAt("combat.destroyed", VictimClass(combat.TargetEntityId), combat.SourceX, combat.SourceY);
                        break;
                    case CombatEventKind.AbilityUsed:
                        // Your own ability already sounded when the server accepted it, so the
                        // same ability coming back as a combat event within a second is not played
                        // again. Other ships' abilities always pass.
                        if (combat.SourceEntityId != session.SelfId || Time.unscaledTime - ownAbilityAt >= 1f)
                        {
                            SignalAt("ability.used", combat.CauseId, combat.SourceX, combat.SourceY);
                        }
                        break;
                    case CombatEventKind.ShieldBroken:
                        SignalAt("combat.shield_broken", combat.CauseId, combat.SourceX, combat.SourceY);
                        break;
                    case CombatEventKind.Collected:
                        if (combat.SourceEntityId == session.SelfId)
                        {
                            eventCollectAt = Time.unscaledTime;
                        }
                        // The same rule for pickups: a collect the cargo diff already sounded for
                        // you is not repeated by the event within a second.
                        if (combat.SourceEntityId != session.SelfId || Time.unscaledTime - ownCollectAt >= 1f)
                        {
                            SignalAt("collect", combat.CauseId, combat.SourceX, combat.SourceY);
                        }
                        break;
                }
            }
        }

        // The frame still holds what was killed, which is the only place that
        // knows what it was: the event carries no class.
        string VictimClass(ulong id)
        {
            foreach (EntityState entity in session.Frame)
            {
                if (entity.Id != id)
                {
                    continue;
                }
                if (entity.Kind == EntityKind.Ship) return "ship";
                if (entity.Kind == EntityKind.Npc) return entity.NpcRank == 2 ? "boss" : entity.NpcRank == 1 ? "elite" : "npc";
                return entity.Kind == EntityKind.Drone ? "drone" : entity.Kind == EntityKind.Structure ? "structure" : "npc";
            }
            return "npc";
        }

        void OnWelcome()
        {
            Welcome welcome = session.Welcome;
            if (welcome == null)
            {
                return;
            }

            // A welcome into a sector other than the last one is a jump.
            string fullId = welcome.SectorId ?? "";
            // The first welcome, when no sector has been seen yet, is not a jump.
            if (seenSector.Length > 0 && fullId != seenSector)
            {
                Signal("portal", "");
            }
            seenSector = fullId;
            seenEntities.Clear();
            bossFighting = false;

            // Music and ambience are per sector, not per instance: the part
            // after '@' is dropped.
            int at = fullId.IndexOf('@');
            // An '@' at index 0 is not treated as a separator, so the whole id is used.
            string lineId = at > 0 ? fullId.Substring(0, at) : fullId;
            AudioCueInfo music = Resolve("sector.music", lineId);
            sectorMusicCue = music != null ? music.Id : "";
            SetLoop(ref musicCue, music, true);
            SetLoop(ref ambientCue, Resolve("sector.ambient", lineId), false);
        }

        void OnPlayerState()
        {
            PlayerState player = session.Player;
            if (player == null)
            {
                return;
            }

            if (dockKnown && player.AtStation != wasDocked)
            {
                Signal("dock", player.AtStation ? "docked" : "undocked");
            }

            // Cargo going up in space is the point of a pickup. The baseline
            // is taken before the first new state, so logging in with a hold
            // full of ore is not a haul event.
            bool had = cargoKnown;
            cargoKnown = true;
            foreach (CargoHolding held in player.Cargo)
            {
                // A resource not seen before reads as zero, so a new kind of cargo counts as a
                // rise from nothing.
                cargoBefore.TryGetValue(held.ResourceId, out long before);
                // A rise counts only when both this state and the one before were out of station,
                // so buying or unloading at a dock is never a pickup. It is also skipped within a
                // second of a collect event, which has already sounded.
                if (had && !player.AtStation && !wasDocked && held.Count > before && Time.unscaledTime - eventCollectAt > 1f)
                {
                    ownCollectAt = Time.unscaledTime;
                    Signal("collect", held.ResourceId);
                }
                cargoBefore[held.ResourceId] = held.Count;
            }
            // A resource that is no longer carried is forgotten.
            List<string> gone = new List<string>();
            foreach (KeyValuePair<string, long> known in cargoBefore)
            {
                bool stillHeld = false;
                foreach (CargoHolding held in player.Cargo)
                {
                    if (held.ResourceId == known.Key)
                    {
                        stillHeld = true;
                    }
                }
                if (!stillHeld)
                {
                    gone.Add(known.Key);
                }
            }
            foreach (string id in gone)
            {
                cargoBefore.Remove(id);
            }
            wasDocked = player.AtStation;
            dockKnown = true;
        }

        void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.AbilityActivationResult:
                    if (string.IsNullOrEmpty(msg.AbilityActivationResult.Reason) || msg.AbilityActivationResult.Reason == "ok")
                    {
                        ownAbilityAt = Time.unscaledTime;
                        Signal("ability.used", session.Player != null ? session.Player.EquippedAbilityId : "");
                    }
                    break;
                case ServerMessage.PayloadOneofCase.BossAnnouncement:
                    Signal("boss.announcement", Snake(msg.BossAnnouncement.Kind.ToString()));
                    break;
                case ServerMessage.PayloadOneofCase.BossTelegraph:
                    SignalAt("boss.telegraph", Snake(msg.BossTelegraph.Shape.ToString()), msg.BossTelegraph.X, msg.BossTelegraph.Y);
                    break;
                case ServerMessage.PayloadOneofCase.SystemMessage:
                    Signal("system", Snake(msg.SystemMessage.Code.ToString()));
                    break;
                case ServerMessage.PayloadOneofCase.WorldEventState:
                    bool now = msg.WorldEventState.Active;
                    if (now != worldEventActive)
                    {
                        Signal("world_event", now ? "started" : "ended");
                    }
                    worldEventActive = now;
                    break;
            }
        }

        void Update()
        {
            using (PerfProbe.Scope scope = PerfProbe.Time("audio")) UpdateTimed();
        }

        void UpdateTimed()
        {
            // Nothing here runs for a session that is not playing.
            if (session == null || session.Phase != SessionPhase.Playing)
            {
                return;
            }

            PrefetchStep();
            WarmStep();

            // Twice a second is enough to notice the sector's music and
            // ambience changing.
            if (Time.unscaledTime - placeCheckedAt > 0.5f)
            {
                placeCheckedAt = Time.unscaledTime;

                string wanted = SectorMusicWanted;
                // This comparison catches a catalogue or welcome change that OnWelcome did not
                // handle. During a boss fight the new track is only recorded, and it plays when
                // the fight ends.
                if (wanted != sectorMusicCue)
                {
                    sectorMusicCue = wanted;
                    if (!bossFighting)
                    {
                        SetLoop(ref musicCue, CueById(wanted), true);
                    }
                }
                string fullId = session.Welcome == null ? "" : session.Welcome.SectorId ?? "";
                int at = fullId.IndexOf('@');
                AudioCueInfo lineAmbient = Resolve("sector.ambient", at > 0 ? fullId.Substring(0, at) : fullId);
                if ((lineAmbient != null ? lineAmbient.Id : "") != ambientCue)
                {
                    SetLoop(ref ambientCue, lineAmbient, false);
                }
            }

            // Things arriving in view become events, once each: walking into a
            // field of ore has to sound different from standing in one. A seen
            // set rather than this frame's list, because a thing you pass close
            // to blinks at the interest radius as it arrives and goes again.
            foreach (EntityState entity in session.Frame)
            {
                if (!seenEntities.Add(entity.Id))
                {
                    continue;
                }
                if (entity.Kind == EntityKind.Projectile)
                {
                    SignalAt("entity.entered", "projectile", entity.X, entity.Y);
                }
                else if (entity.Kind == EntityKind.Lootbox)
                {
                    SignalAt("entity.entered", "lootbox", entity.X, entity.Y);
                }
                else if (entity.Kind == EntityKind.Money)
                {
                    SignalAt("entity.entered", "money", entity.X, entity.Y);
                }
            }
            // The seen set must not grow without bound.
            if (seenEntities.Count > 4000)
            {
                seenEntities.Clear();
            }

            bool fighting = BossStore.For(session).Fighting;
            if (fighting != bossFighting)
            {
                bossFighting = fighting;
                AudioCueInfo track = fighting ? Resolve("boss.fight", "") : null;
                // With no boss track, or once the fight ends, the sector's own music comes back;
                // with no sector music the result is silence.
                if (track == null && sectorMusicCue.Length > 0)
                {
                    track = CueById(sectorMusicCue);
                }
                SetLoop(ref musicCue, track, true);
            }

            FadeLoops();
        }

        AudioCueInfo CueById(string id)
        {
            if (session.Catalogue != null)
            {
                foreach (AudioCueInfo cue in session.Catalogue.AudioCues)
                {
                    if (cue.Id == id)
                    {
                        return cue;
                    }
                }
            }
            return null;
        }

        // A null cue is silence: this sector has none authored, and playing
        // the last one again would be the bug. Music crossfades between two
        // sources; ambience swaps straight on its one source.
        void SetLoop(ref string current, AudioCueInfo cue, bool music)
        {
            string id = cue != null ? cue.Id : "";
            if (id == current)
            {
                return;
            }
            current = id;

            if (cue != null)
            {
                // Loops are logged here on the change rather than when they sound. On the web
                // build, a loop still being fetched logs as silent even though it starts once it
                // arrives.
                Note(cue.Signal, "", cue, ClipsOf(cue).Length > 0, ClipsOf(cue).Length > 0);
            }

            AudioClip clip = cue != null && ClipsOf(cue).Length > 0 ? ClipsOf(cue)[0] : null;
            if (music)
            {
                // Each change flips the active source, so the old track fades out on the other
                // source while the new one fades in. If changes come faster than the 2 s fade, the
                // source being reused is cut off mid-fade.
                musicOnA = !musicOnA;
                AudioSource next = musicOnA ? musicA : musicB;
                next.clip = clip;
                // A new clip always starts at zero volume and is raised in FadeLoops; assigning it
                // at full volume would jump.
                next.volume = 0f;
                if (clip != null)
                {
                    next.Play();
                }
                else
                {
                    next.Stop();
                }
                return;
            }

            ambient.clip = clip;
            ambient.volume = 0f;
            if (clip != null)
            {
                ambient.Play();
            }
            else
            {
                ambient.Stop();
            }
        }

        // Fading is done by hand on unscaled time, so it keeps running while
        // the game's time scale is zero.
        void FadeLoops()
        {
            float step = Time.unscaledDeltaTime / MusicFade;
            // The duck halves the music target, and MoveTowards eases into it at the same fade
            // rate rather than stepping.
            float ducked = Time.unscaledTime < duckUntil ? 0.5f : 1f;
            float musicGain = Gain("music") * ducked;
            float ambientGain = Gain("ambient");
            AudioSource playing = musicOnA ? musicA : musicB;
            AudioSource fading = musicOnA ? musicB : musicA;

            // MusicFade is the time a fade from 0 to 1 takes: the volume moves by at most
            // unscaledDeltaTime / 2 per frame. At the music default of 0.45, a fade-in takes about
            // 0.9 s.
            playing.volume = Mathf.MoveTowards(playing.volume, playing.clip != null ? musicGain : 0f, step);
            fading.volume = Mathf.MoveTowards(fading.volume, 0f, step);
            // The outgoing source is stopped only once it reaches zero, so the crossfade is heard
            // in full.
            if (fading.volume <= 0f && fading.isPlaying)
            {
                fading.Stop();
            }

            ambient.volume = Mathf.MoveTowards(ambient.volume, ambient.clip != null ? ambientGain : 0f, step);
        }

        public string DebugText(int lines)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("music ").Append(musicCue.Length > 0 ? musicCue : "—")
              .Append("   ambient ").Append(ambientCue.Length > 0 ? ambientCue : "—")
              .Append("   resolved ").Append(Resolved).Append(", silent ").Append(Silent);
            // Newest first, at most the requested number of lines.
            for (int i = Log.Count - 1; i >= 0 && lines-- > 0; i--)
            {
                Heard heard = Log[i];
                sb.Append('\n').Append(heard.Signal)
                  .Append(heard.Value.Length > 0 ? " " + heard.Value : "")
                  .Append("  →  ").Append(heard.CueId)
                  .Append(heard.Played ? "" : (heard.HasSound ? "  (not played)" : "  (silent)"));
            }
            return sb.ToString();
        }

        // The cue that is feeding the music now, what is actually heard, and
        // what the sector asks for.
        public string MusicCue { get { return musicCue; } }
        public string MusicHeard
        {
            get
            {
                AudioSource heard = musicOnA ? musicA : musicB;
                return heard == null || heard.clip == null ? "—" : heard.clip.name + (heard.isPlaying ? "" : " (stopped)");
            }
        }
        public string SectorMusicWanted
        {
            get
            {
                string fullId = session.Welcome == null ? "" : session.Welcome.SectorId ?? "";
                int at = fullId.IndexOf('@');
                AudioCueInfo cue = Resolve("sector.music", at > 0 ? fullId.Substring(0, at) : fullId);
                return cue == null ? "" : cue.Id;
            }
        }
        public string AmbientCue { get { return ambientCue; } }

        // The loudest sample the listener put out in its last block, after
        // every gain has been applied: what left the speaker rather than what
        // was asked for.
        public float OutputPeak()
        {
            float peak = 0f;
            for (int ch = 0; ch < 2; ch++)
            {
                // The buffer holds 1024 samples for each of the two channels read. A mono output
                // would fill the same buffer for channel 1.
                AudioListener.GetOutputData(probe, ch);
                foreach (float sample in probe)
                {
                    peak = Mathf.Max(peak, Mathf.Abs(sample));
                }
            }
            return peak;
        }

        // The control a press or a drag started on, or null if there is none.
        public static VisualElement Control(VisualElement target)
        {
            for (VisualElement node = target; node != null; node = node.parent)
            {
                if (node is Button || node is Toggle || node is Slider || node is SliderInt || node is DropdownField)
                {
                    return node;
                }
                foreach (string modifier in Pressable)
                {
                    if (node.ClassListContains(modifier))
                    {
                        return node;
                    }
                }
            }
            return null;
        }

        // The layer's open and close. Geometry changes arrive with every
        // layout pass, so only a change in whether it shows makes a sound.
        public static void Watch(VisualElement layer)
        {
            bool showing = false;
            void Track(bool now)
            {
                if (now == showing)
                {
                    return;
                }
                showing = now;
                SelbevanApp.Instance?.Audio?.Ui(now ? "open" : "close");
            }
            layer.RegisterCallback<GeometryChangedEvent>(delegate(GeometryChangedEvent ev)
            {
                // Detached, hidden or zero-width all count as closed.
                Track(layer.panel != null && layer.resolvedStyle.display != DisplayStyle.None && layer.layout.width > 0f);
            });
            layer.RegisterCallback<DetachFromPanelEvent>(delegate(DetachFromPanelEvent ev) { Track(false); });
        }

        // Destructive reads as a cancel; a tab as a tab; a primary button as
        // a confirmation; everything else a click.
        public static string UiSound(VisualElement control)
        {
            if (control.ClassListContains("k-btn--danger"))
            {
                return "cancel";
            }
            if (control.ClassListContains("k-tab") || control.ClassListContains("n-tab") || control.ClassListContains("n-rail__item"))
            {
                return "tab";
            }
            if (control is Button && control.ClassListContains("k-btn") && !control.ClassListContains("k-btn--secondary") && !control.ClassListContains("k-btn--ghost"))
            {
                return "confirm";
            }
            return "click";
        }

        public static string Snake(string name)
        {
            StringBuilder sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsUpper(c))
                {
                    // An uppercase letter at the start is not prefixed, so "ShieldBroken" becomes
                    // "shield_broken". Consecutive capitals each get their own separator, so "AB"
                    // becomes "a_b".
                    if (i > 0) sb.Append('_');
                    sb.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
