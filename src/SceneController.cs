/*
 * Static helpers that load a scene by name through SceneManager and return the active scene's
 * name.
 */
using UnityEngine.SceneManagement;

public class SceneController
{
    public static void LoadSelectedScene(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
    }

    public static string GetLoadedScene()
    {
        return SceneManager.GetActiveScene().name;
    }
}
