using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The two scenes of the game, built as the Unity scenes held them.
/// </summary>
public static class Scenes
{
    public static void Register()
    {
        SceneManager.RegisterScene("Top", () =>
        {
            AddMainCamera();
            new GameObject("TopMenu").AddComponent<TopMenuController>();
        });
        SceneManager.RegisterScene("Dralalin", () =>
        {
            Camera camera = AddMainCamera();
            camera.orthographic = true;
            camera.orthographicSize = 5f;
            // Row 0 of the ground sits on the bottom edge of the camera (size 5).
            new GameObject("Field") { transform = { position = new Vector3(0f, -5f, 0f) } }.AddComponent<DestructibleTerrain2D>();
            new GameObject("DralalinLocalModeController").AddComponent<DralalinLocalModeController>();
        });
    }

    private static Camera AddMainCamera()
    {
        var cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        return cameraObject.AddComponent<Camera>();
    }
}
