/*
 * Shows up to three short black line cracks, drawn by child LineRenderers, as health drops. Each
 * public method and Awake first calls EnsureCracks, which builds any missing renderer, so calls
 * work in any order. UpdateForHealth maps the HP ratio to a crack count, and Clear hides every
 * crack.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class PlayerDamageCracks2D : MonoBehaviour
{
    private const int CrackCount = 3;
    private readonly LineRenderer[] cracks = new LineRenderer[CrackCount];

    public void UpdateForHealth(int currentHp, int maxHp)
    {
        EnsureCracks();
        // If maxHp is zero or less, damage is 0. The clamp limits damage to 0..1. For example, 3
        // of 10 HP gives a ratio of 0.3, damage 0.7, and so 2 cracks.
        float damagePct = maxHp > 0 ? 1f - Mathf.Clamp01(currentHp / (float)maxHp) : 0f;
        int visibleCracks = damagePct >= 0.9f ? 3
            : damagePct >= 0.6f ? 2
            : damagePct >= 0.3f ? 1
            : 0;

        // Cracks turn on in index order, so the shape at index 0 always shows first.
        for (int i = 0; i < cracks.Length; i++)
        {
            if (cracks[i] != null)
                cracks[i].enabled = i < visibleCracks;
        }
    }

    public void Clear()
    {
        EnsureCracks();
        for (int i = 0; i < cracks.Length; i++)
        {
            if (cracks[i] != null)
                cracks[i].enabled = false;
        }
    }

    private void Awake()
    {
        EnsureCracks();
        Clear();
    }

    private void EnsureCracks()
    {
        for (int i = 0; i < cracks.Length; i++)
        {
            // Existing renderers are kept, so repeat calls add no duplicates.
            if (cracks[i] != null) continue;

            GameObject crackObject = new GameObject("Damage Crack " + (i + 1));
            // Passing false keeps the local placement, so the crack follows this object.
            crackObject.transform.SetParent(transform, false);

            LineRenderer crack = crackObject.AddComponent<LineRenderer>();
            crack.useWorldSpace = false;
            crack.positionCount = 3;
            crack.startWidth = 0.025f;
            crack.endWidth = 0.025f;
            crack.sortingOrder = 41;
            // Each crack gets its own new Material.
            crack.material = new Material(Shader.Find("Sprites/Default"));
            crack.startColor = Color.black;
            crack.endColor = Color.black;
            SetCrackShape(crack, i);
            crack.enabled = false;

            cracks[i] = crack;
        }
    }

    private static void SetCrackShape(LineRenderer crack, int index)
    {
        switch (index)
        {
            case 0:
                crack.SetPosition(0, new Vector3(-0.16f, 0.16f, -0.2f));
                crack.SetPosition(1, new Vector3(-0.04f, 0.05f, -0.2f));
                crack.SetPosition(2, new Vector3(0.08f, 0.13f, -0.2f));
                break;
            case 1:
                crack.SetPosition(0, new Vector3(0.15f, 0.18f, -0.2f));
                crack.SetPosition(1, new Vector3(0.06f, 0.02f, -0.2f));
                crack.SetPosition(2, new Vector3(0.17f, -0.09f, -0.2f));
                break;
            // Index 2 and any higher index share this shape.
            default:
                crack.SetPosition(0, new Vector3(-0.18f, -0.02f, -0.2f));
                crack.SetPosition(1, new Vector3(-0.02f, -0.09f, -0.2f));
                crack.SetPosition(2, new Vector3(0.12f, -0.01f, -0.2f));
                break;
        }
    }
}
