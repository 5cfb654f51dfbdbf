using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace Selbevan.Client
{
    /// <summary>
    /// A looping, silent film from StreamingAssets laid behind a picture's content, for banners
    /// that move. The picture keeps its still background underneath; the film layer takes over
    /// only once its first frame exists. Each film lives exactly as long as its picture stays on a
    /// panel. Nothing is loaded while the graphics settings allow no video.
    /// </summary>
    public static class FilmBackdrop
    {
        public static void Show(VisualElement picture, string file, int width, int height)
        {
            if (!Gfx.VideoAllowed)
            {
                return;
            }
            var layer = new VisualElement { pickingMode = PickingMode.Ignore };
            layer.AddToClassList("film-backdrop");
            layer.style.position = Position.Absolute;
            layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
            picture.Insert(0, layer);

            var host = new GameObject("Film " + file);
            Object.DontDestroyOnLoad(host);
            var target = new RenderTexture(width, height, 0) { name = file };
            var film = host.AddComponent<VideoPlayer>();
            film.playOnAwake = false;
            film.source = VideoSource.Url;
            film.url = Application.streamingAssetsPath + "/" + file;
            film.isLooping = true;
            film.audioOutputMode = VideoAudioOutputMode.None;
            film.renderMode = VideoRenderMode.RenderTexture;
            film.targetTexture = target;
            film.waitForFirstFrame = true;
            film.playbackSpeed = Gfx.Animations == 1 ? 0.5f : 1f;

            var released = false;
            void Release()
            {
                if (released)
                {
                    return;
                }
                released = true;
                Application.quitting -= Release;
                film.Stop();
                film.targetTexture = null;
                Object.DestroyImmediate(host);
                target.Release();
                Object.DestroyImmediate(target);
            }

            film.prepareCompleted += p =>
            {
                if (released)
                {
                    return;
                }
                p.Play();
                layer.style.backgroundImage = Background.FromRenderTexture(target);
            };
            film.errorReceived += (_, message) => Debug.Log($"[selbevan] film {file} not played: {message}");
            // A rebuilt page drops its old picture: the film goes with it.
            layer.RegisterCallback<DetachFromPanelEvent>(_ => Release());
            Application.quitting += Release;
            film.Prepare();
        }
    }
}
