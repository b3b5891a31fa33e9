/*
 * Turns a projectile into a splitting warhead that, once it stops rising, spawns a burst of pooled
 * child projectiles along its current path. Configure sets the child settings and decides whether
 * a level or downward launch splits at once. FixedUpdate otherwise watches for the step from
 * rising to not rising. Split fans the speed across the children, and SpawnChild fits each one
 * with a sprite, physics, collision ignores, damage, a network id and smoke. The component
 * disables itself after splitting, and Configure enables it again for reuse.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class MarvProjectile2D : MonoBehaviour
{
    private static Sprite childSprite;
    private TankHealth2D ownerTank;
    private string ownerParticipantId = "";
    private int childCount = 5;
    private int firstChildSyncId = 0;
    private float childRadius = 0.08f;
    private float childMass = 0.25f;
    private float childCraterRadius = 0.32f;
    private float childGravityScale = 1.3f;
    private float childSpeed = 7f;
    private int directHitDamage = 6;
    private int blastDamage = 3;
    private Vector2 launchDirection = Vector2.right;
    private AudioClip impactSound;
    private float impactSoundVolume = 1f;
    private AudioClip directHitSound;
    private float directHitSoundVolume = 1f;
    private Rigidbody2D body;
    private bool split;
    private bool wasRising;
    private bool splitImmediately;

    public void Configure(
        TankHealth2D ownerTank,
        string ownerParticipantId,
        int firstChildSyncId,
        int childCount,
        float childRadius,
        float childMass,
        float childCraterRadius,
        float childGravityScale,
        float childSpeed,
        int directHitDamage,
        int blastDamage,
        Vector2 launchDirection,
        AudioClip impactSound,
        float impactSoundVolume,
        AudioClip directHitSound,
        float directHitSoundVolume)
    {
        this.ownerTank = ownerTank;
        this.ownerParticipantId = ownerParticipantId ?? "";
        this.firstChildSyncId = firstChildSyncId;
        // Bad inputs are clamped so at least one child spawns with positive size, mass and speed.
        this.childCount = Mathf.Max(1, childCount);
        this.childRadius = Mathf.Max(0.01f, childRadius);
        this.childMass = Mathf.Max(0.01f, childMass);
        this.childCraterRadius = Mathf.Max(0.01f, childCraterRadius);
        this.childGravityScale = childGravityScale;
        this.childSpeed = Mathf.Max(1f, childSpeed);
        this.directHitDamage = Mathf.Max(0, directHitDamage);
        this.blastDamage = Mathf.Max(0, blastDamage);
        this.launchDirection = launchDirection.sqrMagnitude > 0.001f
            ? launchDirection.normalized
            : Vector2.right;
        // A shot with no upward part has no apex to wait for. Forcing wasRising lets the first
        // non-rising check split it.
        this.splitImmediately = this.launchDirection.y <= 0f;
        this.impactSound = impactSound;
        this.impactSoundVolume = impactSoundVolume;
        this.directHitSound = directHitSound;
        this.directHitSoundVolume = directHitSoundVolume;
        this.body = GetComponent<Rigidbody2D>();
        this.split = false;
        this.wasRising = this.body == null || this.body.linearVelocity.y > 0f;
        if (splitImmediately) wasRising = true;
        // Split disables the component, so reuse relies on this line to turn it back on.
        enabled = true;
    }

    private void Awake()
    {
        body = GetComponent<Rigidbody2D>();
        wasRising = body == null || body.linearVelocity.y > 0f;
    }

    private void Start()
    {
        // Start runs once per component lifetime. On a reused instance the forced wasRising lets
        // FixedUpdate split it instead.
        if (splitImmediately && !split)
            Split();
    }

    private void FixedUpdate()
    {
        if (split) return;
        if (body == null) body = GetComponent<Rigidbody2D>();
        if (body == null) return;

        // The 0.02 margin avoids treating tiny upward jitter as rising. Once the body has risen
        // and then stops, Split runs.
        if (GetCurrentVelocity().y > 0.02f)
        {
            wasRising = true;
            return;
        }

        if (wasRising) Split();
    }

    private void Split()
    {
        split = true;
        Vector2 origin = transform.position;
        Vector2 currentVelocity = GetCurrentVelocity();
        bool hasCurrentVelocity = currentVelocity.sqrMagnitude > 0.01f;
        bool nearlyVertical = Mathf.Abs(launchDirection.x) < 0.15f;
        // The current velocity is used when its speed exceeds 0.1. Otherwise a nearly vertical
        // launch falls straight down, and any other launch follows its launch direction.
        Vector2 baseDirection = hasCurrentVelocity
            ? currentVelocity.normalized
            : nearlyVertical ? Vector2.down : launchDirection.normalized;
        float baseSpeed = hasCurrentVelocity
            ? Mathf.Max(1f, currentVelocity.magnitude)
            : Mathf.Max(1f, childSpeed * (nearlyVertical ? 0.35f : 1f));

        for (int i = 0; i < childCount; i++)
        {
            // Each child loses 0.5 more speed, down to a floor of 1. A base speed of 6 with 5
            // children gives 5.5, 5, 4.5, 4 and 3.5. This spreads the children along one line
            // rather than across angles.
            float childSpeedWithLoss = Mathf.Max(1f, baseSpeed - (i + 1) * 0.5f);
            SpawnChild(origin, baseDirection * childSpeedWithLoss, i);
        }

        enabled = false;
    }

    private Vector2 GetCurrentVelocity()
    {
        TerrainProjectile2D projectile = GetComponent<TerrainProjectile2D>();
        // Prefers the velocity reported by a TerrainProjectile2D on the same object, then the body
        // velocity, else zero.
        return projectile != null ? projectile.CurrentVisualVelocity : body != null ? body.linearVelocity : Vector2.zero;
    }

    private void SpawnChild(Vector2 position, Vector2 velocity, int index)
    {
        GameObject child = PooledProjectile2D.Rent(
            "marv-child",
            "Marv Reentry Vehicle",
            position,
            Quaternion.identity);

        SpriteRenderer renderer = GetOrAddComponent<SpriteRenderer>(child);
        renderer.sprite = CreateChildSprite();
        renderer.color = Color.white;
        renderer.sortingOrder = 10;
        // The 1-unit sprite is drawn 1.2 × childRadius wide; with 0.08 that gives a scale of
        // 0.096.
        child.transform.localScale = Vector3.one * childRadius * 1.2f;

        Rigidbody2D childBody = GetOrAddComponent<Rigidbody2D>(child);
        childBody.mass = childMass;
        childBody.gravityScale = childGravityScale;
        childBody.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        childBody.simulated = true;
        childBody.linearVelocity = velocity;

        CircleCollider2D collider = GetOrAddComponent<CircleCollider2D>(child);
        collider.enabled = true;
        collider.isTrigger = false;
        // The radius is local and scales with the transform, so the world radius is childRadius.
        collider.radius = childRadius / child.transform.localScale.x;
        collider.offset = Vector2.zero;
        collider.sharedMaterial = null;
        IgnoreOwnerColliders(collider);
        IgnoreOtherProjectiles(collider);

        TerrainProjectile2D projectile = GetOrAddComponent<TerrainProjectile2D>(child);
        projectile.PrepareForReuse();
        // These are reassigned after PrepareForReuse, so the child starts with these values
        // whatever that call changed.
        childBody.simulated = true;
        childBody.linearVelocity = velocity;
        projectile.Configure(childCraterRadius, destroyOnTerrainHit: true, ownerTank);
        projectile.ConfigureDamage(directHitDamage, blastDamage);
        // Children take consecutive ids from the first one, so a first id of 20 with 5 children
        // gives 20 to 24.
        projectile.ConfigureNetworkIdentity(ownerParticipantId, firstChildSyncId + index);
        projectile.SetImpactSmokeEnabled(true);
        projectile.ConfigureSoundEffects(impactSound, impactSoundVolume, directHitSound, directHitSoundVolume, null, 0f);

        SmokeTrailEmitter2D smoke = GetOrAddComponent<SmokeTrailEmitter2D>(child);
        smoke.Configure(0.035f, 0.10f, 0.10f, 3, 3, false, Vector3.zero, 0.12f, new Vector2(0f, 0.01f));
        smoke.SetEmissionState(true, true);
    }

    private static T GetOrAddComponent<T>(GameObject target) where T : Component
    {
        // Pooled objects keep their components, so those are reused and only missing ones are
        // added.
        if (!target.TryGetComponent(out T component))
            component = target.AddComponent<T>();
        return component;
    }

    private void IgnoreOwnerColliders(Collider2D projectileCollider)
    {
        if (projectileCollider == null || ownerTank == null) return;

        Collider2D[] tankColliders = ownerTank.GetComponentsInChildren<Collider2D>();
        for (int i = 0; i < tankColliders.Length; i++)
        {
            if (tankColliders[i] != null && tankColliders[i] != projectileCollider)
                Physics2D.IgnoreCollision(projectileCollider, tankColliders[i], true);
        }
    }

    private void IgnoreOtherProjectiles(Collider2D newCollider)
    {
        if (newCollider == null) return;

        // Children spawned earlier in the same split are already TerrainProjectile2D objects, so
        // the children also ignore each other. The search covers every loaded projectile on each
        // spawn.
        TerrainProjectile2D[] existingProjectiles = FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None);
        for (int i = 0; i < existingProjectiles.Length; i++)
        {
            TerrainProjectile2D projectile = existingProjectiles[i];
            if (projectile == null) continue;
            Collider2D otherCollider = projectile.GetComponent<Collider2D>();
            if (otherCollider == null || otherCollider == newCollider) continue;
            Physics2D.IgnoreCollision(newCollider, otherCollider, true);
        }
    }

    private static Sprite CreateChildSprite()
    {
        if (childSprite != null) return childSprite;

        Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;

        Vector2 center = new Vector2(7.5f, 7.5f);
        for (int y = 0; y < texture.height; y++)
        {
            for (int x = 0; x < texture.width; x++)
            {
                bool filled = Vector2.Distance(new Vector2(x, y), center) <= 7.5f;
                // Columns 7 and 8 form the white stripe, and the rest of the disc is pale blue.
                bool stripe = Mathf.Abs(x - 7.5f) <= 1.2f;
                texture.SetPixel(x, y, filled ? (stripe ? Color.white : new Color(0.75f, 0.9f, 1f, 1f)) : Color.clear);
            }
        }

        texture.Apply();
        childSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            texture.width);
        return childSprite;
    }
}
