// Stands in for Unity's scene manager: loading a scene raises sceneLoaded.
namespace UnityEngine.SceneManagement;

public struct Scene
{
}

public enum LoadSceneMode
{
    Single,
}

public static class SceneManager
{
    public static event System.Action<Scene, LoadSceneMode> sceneLoaded;

    public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
}
