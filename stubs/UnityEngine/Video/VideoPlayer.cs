// Stand-in for the Unity engine: VideoPlayer. Nothing is decoded; preparing reports whether the file is there.
using System.IO;

namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public string url { get; set; } = "";
        public bool isLooping { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public float playbackSpeed { get; set; } = 1f;

        // The outcome arrives at the next frame, as a real prepare finishes later.
        public void Prepare()
        {
            string path = url.StartsWith("file://") ? new System.Uri(url).LocalPath : url;
            bool found = File.Exists(path);
            EngineHost.Post(() =>
            {
                if (this == null) return;
                if (found)
                {
                    prepareCompleted?.Invoke(this);
                }
                else
                {
                    errorReceived?.Invoke(this, "Cannot read file " + url);
                }
            });
        }

        /// <summary>
        /// Play and Stop have empty bodies here, unlike Unity, where they start and stop playback.
        /// </summary>
        public void Play() { }

        public void Stop() { }
    }

    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2
    }

    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        CameraNearPlane = 1,
        RenderTexture = 2,
        MaterialOverride = 3,
        APIOnly = 4
    }
}
