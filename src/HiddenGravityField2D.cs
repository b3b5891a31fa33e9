/*
 * Gives a tank a circular force field, drawn as a wobbling ring. While the field is active and the
 * tank is alive, it pushes nearby projectiles, money drops and hidden equipment drops outward
 * (white hole) or pulls them inward (black hole). Configure sets the kind and the on/off state.
 * Update switches the field off once the tank dies and redraws the ring each frame. FixedUpdate
 * applies the forces once per physics step. Every kind other than BlackHole is treated as
 * WhiteHole.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class HiddenGravityField2D : MonoBehaviour
{
    private const int Segments = 96;
    private const float Radius = 0.48f;
    /// <summary>
    /// The black hole radius is 0.48 × 1.25 = 0.6.
    /// </summary>
    private const float BlackHoleRadiusMultiplier = 1.25f;
    private const float ProjectileForce = 34f;
    private const float ItemForce = 4.8f;
    private const float WhiteHoleForceMultiplier = 5.12f;
    /// <summary>
    /// At the center, a projectile gets 34 × 5.12 ≈ 174 from a white hole and 34 × 20 = 680 from a
    /// black hole, before falloff.
    /// </summary>
    private const float BlackHoleForceMultiplier = 20f;
    /// <summary>
    /// The owner's own shots younger than this are left alone, so they can leave the field after
    /// firing.
    /// </summary>
    private const float OwnerProjectileGraceTime = 0.30f;

    private TankHealth2D health;
    private LineRenderer lineRenderer;
    private HiddenEquipmentKind kind;
    private bool active;

    public bool IsActive => active;
    public HiddenEquipmentKind Kind => kind;

    public void Configure(HiddenEquipmentKind fieldKind, bool enabledState)
    {
        // Normalizes the kind to one of the two field types.
        kind = fieldKind == HiddenEquipmentKind.BlackHole
            ? HiddenEquipmentKind.BlackHole
            : HiddenEquipmentKind.WhiteHole;
        active = enabledState;
        EnsureLine();
        UpdateVisual();
    }

    private void Awake()
    {
        health = GetComponent<TankHealth2D>();
        EnsureLine();
    }

    private void Update()
    {
        if (health == null)
        {
            health = GetComponent<TankHealth2D>();
        }

        if (health != null && health.IsDead)
        {
            // Once cleared here, the field stays off until Configure turns it back on.
            active = false;
        }

        UpdateVisual();
    }

    private void FixedUpdate()
    {
        if (!active || health == null || health.IsDead)
        {
            return;
        }

        ApplyField();
    }

    private void ApplyField()
    {
        float radius = CurrentRadius();
        Collider2D[] colliders = Physics2D.OverlapCircleAll(transform.position, radius);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider2D collider = colliders[i];
            // Skips the field's own object and every collider that belongs to the same tank.
            if (collider == null || collider.transform == transform || collider.GetComponentInParent<TankHealth2D>() == health)
            {
                continue;
            }

            // Direction is measured to the collider's transform position, not its nearest point;
            // the 0.05 floor keeps the division finite at the center.
            Vector2 away = collider.transform.position - transform.position;
            float distance = Mathf.Max(0.05f, away.magnitude);
            away /= distance;
            bool blackHole = kind == HiddenEquipmentKind.BlackHole;
            if (blackHole)
            {
                away = -away;
            }
            // Linear falloff: in a white hole of radius 0.48, a projectile at 0.24 gets 0.5, so
            // 174 × 0.5 ≈ 87 force; anything whose transform lies outside the radius gets 0.
            float falloff = Mathf.Clamp01(1f - distance / radius);
            float forceMultiplier = blackHole ? BlackHoleForceMultiplier : WhiteHoleForceMultiplier;

            TerrainProjectile2D projectile = collider.GetComponentInParent<TerrainProjectile2D>();
            if (projectile != null && projectile.TryGetComponent(out Rigidbody2D body))
            {
                if (projectile.IsOwnedBy(health) && projectile.AliveTime < OwnerProjectileGraceTime)
                {
                    continue;
                }

                body.AddForce(away * ProjectileForce * forceMultiplier * falloff, ForceMode2D.Force);
                // Missiles also get a per-step repulsion scaled by the fixed timestep; away is
                // already unit length.
                if (projectile.TryGetComponent(out MissileProjectile2D missile))
                {
                    missile.ApplyShieldRepulsion(away.normalized, falloff * Time.fixedDeltaTime * 10f * forceMultiplier);
                }
            }

            // Items get a target velocity with no falloff: 4.8 × 5.12 ≈ 24.6 for a white hole or
            // 96 for a black hole, which the item eases toward.
            SupplyMoneyDrop2D drop = collider.GetComponentInParent<SupplyMoneyDrop2D>();
            if (drop != null)
            {
                drop.ApplyHiddenFieldVelocity(away * ItemForce * forceMultiplier, showParachute: false);
            }

            HiddenEquipmentDrop2D hiddenEquipment = collider.GetComponentInParent<HiddenEquipmentDrop2D>();
            if (hiddenEquipment != null)
            {
                hiddenEquipment.ApplyHiddenFieldVelocity(away * ItemForce * forceMultiplier);
            }
        }
    }

    private void UpdateVisual()
    {
        EnsureLine();
        if (lineRenderer == null)
        {
            return;
        }

        // The ring is drawn only when the field is active and its tank is not dead.
        lineRenderer.enabled = active && (health == null || !health.IsDead);
        if (!lineRenderer.enabled)
        {
            return;
        }

        Color color = kind == HiddenEquipmentKind.BlackHole
            ? new Color(0f, 0f, 0f, 0.46f)
            : new Color(1f, 1f, 1f, 0.38f);
        lineRenderer.startColor = color;
        lineRenderer.endColor = color;

        float radius = CurrentRadius();
        float time = Time.time * 2.8f;
        for (int i = 0; i < Segments; i++)
        {
            float angle = i / (float)Segments * Mathf.PI * 2f;
            // Five waves run around the ring with an amplitude of 0.015, their phase moving at 2.8
            // radians per second.
            float wobble = Mathf.Sin(angle * 5f + time) * 0.015f;
            Vector3 position = transform.position + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (radius + wobble);
            // Uses a z slightly below the tank's so the ring sorts against it consistently.
            position.z = transform.position.z - 0.12f;
            lineRenderer.SetPosition(i, position);
        }
    }

    private float CurrentRadius()
    {
        if (kind != HiddenEquipmentKind.BlackHole)
        {
            return Radius;
        }

        return Radius * BlackHoleRadiusMultiplier;
    }

    private void EnsureLine()
    {
        // Both Awake and Configure call this; the null check keeps it to a single ring child.
        if (lineRenderer != null)
        {
            return;
        }

        var lineObject = new GameObject("Hidden Gravity Field");
        lineObject.transform.SetParent(transform, false);
        lineRenderer = lineObject.AddComponent<LineRenderer>();
        lineRenderer.useWorldSpace = true;
        lineRenderer.loop = true;
        lineRenderer.positionCount = Segments;
        lineRenderer.startWidth = 0.025f;
        lineRenderer.endWidth = 0.025f;
        lineRenderer.sortingOrder = 29;
        // Each field creates its own material.
        lineRenderer.material = new Material(Shader.Find("Sprites/Default"));
        lineRenderer.enabled = false;
    }
}
