/*
 * Adds a cardboard-armor shell to a tank: a trigger box larger than the tank's own collider, plus
 * a brown line drawn around its left, top and right edges. SetActiveArmor switches the shell on or
 * off and builds the hitbox and outline on demand. Each frame, Update hides both parts while the
 * tank is dead and redraws the outline from the hitbox's current world bounds. DamageMultiplier
 * exposes a 0.7 factor while the armor is switched on.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class CardboardArmor2D : MonoBehaviour
{
    /// <summary>
    /// Padding is added to both sides of the width but only once to the height, and only then are
    /// the scales applied.
    /// </summary>
    const float Padding = 0.13f;
    const float WidthScale = 1.5f;
    const float HeightScale = 1.25f;
    const int Points = 26;

    TankHealth2D health;
    BoxCollider2D armorCollider;
    LineRenderer outline;
    bool active;

    public bool IsActive => active;
    /// <summary>
    /// Depends only on the flag, so it stays 0.7 even while Update hides the armor because the tank
    /// is dead.
    /// </summary>
    public float DamageMultiplier => active ? 0.7f : 1f;

    /// <summary>
    /// This can run before Awake, so it builds the child objects itself, and it re-measures the
    /// tank collider on every call.
    /// </summary>
    public void SetActiveArmor(bool value)
    {
        active = value;
        EnsureObjects();
        if (armorCollider != null) armorCollider.enabled = active;
        if (outline != null) outline.enabled = active;
    }

    void Awake()
    {
        health = GetComponent<TankHealth2D>();
        EnsureObjects();
    }

    void Update()
    {
        // Without a TankHealth2D the armor counts as alive and shows whenever it is active.
        if (health == null) health = GetComponent<TankHealth2D>();
        bool visible = active && (health == null || !health.IsDead);
        if (armorCollider != null) armorCollider.enabled = visible;
        if (outline != null) outline.enabled = visible;
        if (visible) UpdateOutline();
    }

    void EnsureObjects()
    {
        // A component reference is null until the first call, so the hitbox and outline objects
        // are each created only once.
        if (armorCollider == null)
        {
            var hitboxObject = new GameObject("Cardboard Armor Hitbox");
            hitboxObject.transform.SetParent(transform, false);
            armorCollider = hitboxObject.AddComponent<BoxCollider2D>();
            armorCollider.isTrigger = true;
        }
        var tankCollider = GetComponent<Collider2D>();
        // With the fallback size of 0.50 by 0.36, the armor is (0.50 + 0.26) * 1.5 = 1.14 wide and
        // (0.36 + 0.13) * 1.25 = 0.6125 tall.
        Vector2 tankSize = tankCollider != null ? (Vector2)tankCollider.bounds.size : new Vector2(0.50f, 0.36f);
        Vector2 armorSize = new Vector2((tankSize.x + Padding * 2f) * WidthScale,
            (tankSize.y + Padding) * HeightScale);
        armorCollider.size = armorSize;
        // Shifts the box up by half the extra height, so its bottom edge stays at -tankSize.y / 2.
        // In the example, 0.12625 - 0.30625 = -0.18.
        armorCollider.offset = new Vector2(0f, (armorSize.y - tankSize.y) * 0.5f);
        armorCollider.enabled = active;

        if (outline == null)
        {
            var outlineObject = new GameObject("Cardboard Armor Outline");
            outlineObject.transform.SetParent(transform, false);
            outline = outlineObject.AddComponent<LineRenderer>();
            // UpdateOutline writes world coordinates taken from the collider bounds, so the points
            // are not relative to the child object.
            outline.useWorldSpace = true;
            outline.loop = false;
            // Must equal the 9 + 8 + 9 points written by UpdateOutline; a different count leaves
            // stale or out-of-range positions.
            outline.positionCount = Points;
            outline.startWidth = 0.035f;
            outline.endWidth = 0.035f;
            outline.sortingOrder = 38;
            outline.material = new Material(Shader.Find("Sprites/Default"));
            outline.startColor = new Color(0.72f, 0.45f, 0.16f, 0.9f);
            outline.endColor = new Color(0.72f, 0.45f, 0.16f, 0.9f);
            outline.enabled = active;
        }
    }

    void UpdateOutline()
    {
        // The fallback box is centred on the tank and is used only if the hitbox has been
        // destroyed.
        Bounds b = armorCollider != null ? armorCollider.bounds
            : new Bounds(transform.position, new Vector3(0.7f, 0.5f, 0f));

        float left = b.min.x, right = b.max.x;
        float bottom = b.min.y, top = b.max.y;

        // Points run up the left side, along the top from left to right, then down the right side;
        // with loop off the bottom edge stays open.
        int i = 0;
        for (int j = 1; j < 10; j++)
        {
            // t runs from 0.1 to 0.9, so the side never quite reaches the top corner; the top row
            // supplies that corner.
            float t = j / 10f;
            outline.SetPosition(i++, new Vector3(left, Mathf.Lerp(bottom + 0.0455f, top, t),
                transform.position.z - 0.15f));
        }
        for (int j = 0; j < 8; j++)
        {
            // Dividing by 7 makes the top row hit both corners exactly.
            float t = j / 7f;
            outline.SetPosition(i++, new Vector3(Mathf.Lerp(left, right, t), top,
                transform.position.z - 0.15f));
        }
        for (int j = 1; j < 10; j++)
        {
            float t = j / 10f;
            outline.SetPosition(i++, new Vector3(right, Mathf.Lerp(top, bottom + 0.0455f, t),
                transform.position.z - 0.15f));
        }
    }
}
