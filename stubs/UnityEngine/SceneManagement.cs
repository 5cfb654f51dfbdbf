// Stand-in for the Unity engine: UnityEngine.SceneManagement. The game imports it but loads no scene, so it stays empty.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
