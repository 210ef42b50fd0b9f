// Stand-in for Unity's scenes: a scene is a number that its objects carry.
using System.Linq;

namespace UnityEngine.SceneManagement;

public struct Scene
{
  internal int handle;
  public bool IsValid() => handle != 0;
  public GameObject[] GetRootGameObjects() { int self = handle; return GameObject.All.Where(o => o.scene.handle == self && o.transform.parent == null).ToArray(); }
}

public static class SceneManager
{
  private static Scene _active = new Scene { handle = 1 };
  public static Scene GetActiveScene() => _active;
  public static void MoveGameObjectToScene(GameObject gameObject, Scene scene) => gameObject.scene = scene;

  public static void LoadScene(string sceneName)
  {
    // sceneName is ignored here, while Unity loads the named scene.
    _active.GetRootGameObjects().ToList().ForEach(Object.Destroy);
    _active.handle++;
  }
}
