// Stand-in for the Unity engine: audio sources, clips and the listener, with no sound output.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal AudioClip() { }

        public float length { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private float endsAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }

        // A clip plays for its length (none for a placeholder) unless it loops.
        public bool isPlaying => playing && clip != null && (loop || Time.unscaledTime < endsAt);

        public void Play()
        {
            playing = clip != null;
            endsAt = Time.unscaledTime + (clip != null ? clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)) : 0f);
        }

        public void Stop() => playing = false;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        public static void GetOutputData(float[] samples, int channel) => System.Array.Clear(samples, 0, samples.Length);
    }

    public enum AudioType
    {
        UNKNOWN = 0,
        OGGVORBIS = 14,
        WAV = 20,
        MPEG = 13
    }
}
