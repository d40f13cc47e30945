/* Stand-in for UnityEngine.SceneManagement written for this project: the active scene's handle,
   which the host changes on a level load. */
namespace UnityEngine.SceneManagement;

public struct Scene
{
    public int handle { get; internal set; }
}

public static class SceneManager
{
    public static int activeSceneHandle = 1;

    public static Scene GetActiveScene() => new() { handle = activeSceneHandle };
}
