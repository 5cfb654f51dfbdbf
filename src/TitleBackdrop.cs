using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace Selbevan.Client;

/// The title film behind the login and the in-game title screen.
///
/// Plays a looping video into a 1280x720 render texture the picture paints its first layer from — one
/// player at a time, nothing loaded at all while video is not allowed by the graphics settings.
public static class TitleBackdrop
{
    static GameObject host;
    static VideoPlayer player;
    static RenderTexture screen;
    static bool quitHooked;

    /// Stops the film and releases its player, host and render texture.
    public static void StopFilm()
    {
        if (player != null)
        {
            player.Stop();
            // Detached before the texture is destroyed so the player no longer writes into it.
            player.targetTexture = null;
        }
        if (host != null)
        {
            Object.DestroyImmediate(host);
        }
        host = null;
        player = null;
        if (screen != null)
        {
            screen.Release();
            Object.DestroyImmediate(screen);
        }
        screen = null;
    }

    /// The film's host survives scene loads, so it is torn down when the application quits. One quitting
    /// listener, tied to the process's own lifetime, not to a screen.
    static void HookQuit()
    {
        if (quitHooked)
        {
            return;
        }
        // Set before subscribing so repeated In calls never add a second quitting listener.
        quitHooked = true;
        Application.quitting += StopFilm;
    }

    /// Inserts the picture as the lowest layer of the root and starts the film when video is allowed.
    public static VisualElement In(VisualElement root)
    {
        var picture = new VisualElement { pickingMode = PickingMode.Ignore };
        picture.AddToClassList("title-backdrop");
        var foundation = Resources.Load<Texture2D>("Brand/title-backdrop");
        if (foundation != null)
        {
            // The still image stands in for the video until the film has its first frame, or for good when
            // playback is off.
            picture.style.backgroundImage = new StyleBackground(foundation);
        }
        root.Insert(0, picture);
        var shade = new VisualElement { pickingMode = PickingMode.Ignore };
        shade.AddToClassList("title-backdrop__shade");
        picture.Add(shade);
        if (!Gfx.VideoAllowed)
        {
            // Without the film the still image breathes instead of sitting still, when animations are on.
            if (Gfx.Animations > 0)
            {
                K.Loop(picture, "title-backdrop", 3f);
            }
            return picture;
        }
        // Only one player at a time: the previous film and its texture are released before a new
        // one starts.
        StopFilm();
        HookQuit();

        host = new GameObject("Title backdrop film");
        // Survives scene loads, which is why quitting and detaching must tear it down.
        Object.DontDestroyOnLoad(host);
        var film = host.AddComponent<VideoPlayer>();
        var target = new RenderTexture(1280, 720, 0) { name = "title backdrop" };
        screen = target;
        player = film;
        film.playOnAwake = false;
        film.source = VideoSource.Url;
        film.url = Application.streamingAssetsPath + "/title-backdrop.mp4";
        film.isLooping = true;
        film.audioOutputMode = VideoAudioOutputMode.None;
        film.renderMode = VideoRenderMode.RenderTexture;
        film.targetTexture = target;
        film.waitForFirstFrame = true;
        // Animation level 1 halves the speed; any higher level plays at normal speed.
        film.playbackSpeed = Gfx.Animations == 1 ? 0.5f : 1f;

        // The handler checks its own sender — a player replaced in the meantime no longer plays.
        film.prepareCompleted += p =>
        {
            // A later In call may have replaced the player; a stale prepare must not play or take
            // over the picture.
            if (p != player)
            {
                return;
            }
            p.Play();
            // The still image is swapped for the film only once the first frame exists, so no
            // blank frame shows.
            picture.style.backgroundImage = Background.FromRenderTexture(target);
        };
        film.errorReceived += (_, message) => Debug.Log($"[selbevan] title film not played: {message}");
        film.Prepare();

        // When the picture leaves its panel the player has nowhere to paint and is stopped, unless another
        // screen has already started its own.
        picture.RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            // Only the film started here is stopped; a newer screen's player is left running.
            if (player == film)
            {
                StopFilm();
            }
        });
        return picture;
    }
}
