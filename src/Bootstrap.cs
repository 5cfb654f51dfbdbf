using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// Entry point. Spawns a DontDestroyOnLoad holder that owns the whole app lifecycle.
    /// </summary>
    public static class Bootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            // An existing app instance means no second holder gets spawned.
            if (SelbevanApp.Instance != null)
                return;

            var go = new GameObject("Selbevan");
            // Keeps the holder alive across scene loads.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<SelbevanApp>();
        }
    }
}
