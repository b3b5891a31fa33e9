/*
 * Draws a full-screen white flash that fades from opaque to clear over FadeDuration seconds.
 * Trigger creates a single instance on demand that survives scene loads and resets alpha to 1, so
 * calling it again restarts the flash. Update lowers alpha, and OnGUI stretches a 1×1 white
 * texture over the screen, tinted by that alpha.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class NukeWhiteoutEffect2D : MonoBehaviour
{
    private const float FadeDuration = 1f;

    private static NukeWhiteoutEffect2D instance;

    private Texture2D whiteTexture;
    private float alpha;

    public static void Trigger()
    {
        EnsureInstance();
        instance.alpha = 1f;
    }

    private static void EnsureInstance()
    {
        if (instance != null)
        {
            return;
        }

        var go = new GameObject("Nuke Whiteout Effect");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<NukeWhiteoutEffect2D>();
    }

    private void Awake()
    {
        // A second instance destroys itself, so only one overlay draws.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        whiteTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        whiteTexture.SetPixel(0, 0, Color.white);
        whiteTexture.Apply();
    }

    private void Update()
    {
        if (alpha <= 0f)
        {
            return;
        }

        // At 60 frames per second, alpha drops about 0.0167 per frame and reaches 0 after roughly
        // 60 frames.
        alpha = Mathf.Max(0f, alpha - Time.deltaTime / FadeDuration);
    }

    private void OnGUI()
    {
        if (alpha <= 0f || whiteTexture == null)
        {
            return;
        }

        Color previous = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), whiteTexture);
        // The previous color is restored so later GUI drawing is not tinted.
        GUI.color = previous;
    }
}
