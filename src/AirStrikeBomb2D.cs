/*
 * Launches one falling air strike explosive by renting a pooled object and setting each component
 * it needs, so a reused object keeps no settings from its last use. Spawn sets scale, sprite,
 * rigidbody motion and a circle collider. It makes that collider ignore the other terrain
 * projectiles, then passes the explosion, damage and sound settings to the TerrainProjectile2D
 * component. The white circle sprite is generated once and shared by all bombs.
 */
using UnityEngine;

/// <summary>
/// AIR STRIKEのBomber機から落とす小さな爆発物です。
/// 地面に当たると通常の爆弾と同じ当たり判定で爆発します。
/// </summary>
public static class AirStrikeBomb2D
{
    private static Sprite bombSprite;

    /// <summary>
    /// 指定座標、速度、物理設定で落下する爆発物を生成します。
    /// </summary>
    public static void Spawn(
        Vector2 position,
        Vector2 velocity,
        TankHealth2D owner,
        float radius,
        float mass,
        float gravityScale,
        float explosionRadius,
        int directHitDamage,
        int blastDamage,
        AudioClip impactSound,
        float impactSoundVolume,
        AudioClip directHitSound,
        float directHitSoundVolume)
    {
        var bombObject = PooledProjectile2D.Rent("air-strike-bomb", "AIR STRIKE Bomb", position, Quaternion.identity);
        bombObject.transform.position = position;
        // The collider radius is in local units and scales with the transform, so it is divided by
        // the scale below to make the world hit radius equal radius.
        bombObject.transform.localScale = Vector3.one * radius * 1.2f;
        // Cleared on every rent so a pooled object does not keep a tag from an earlier use.
        bombObject.tag = "Untagged";

        var spriteRenderer = GetOrAddComponent<SpriteRenderer>(bombObject);
        spriteRenderer.sprite = BombSprite();
        spriteRenderer.color = Color.white;
        spriteRenderer.sortingOrder = 12;

        var body = GetOrAddComponent<Rigidbody2D>(bombObject);
        body.mass = mass;
        body.gravityScale = gravityScale;
        // Continuous detection keeps a small, fast bomb from passing through thin colliders
        // between physics steps.
        body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        body.simulated = true;
        body.linearVelocity = velocity;

        var collider = GetOrAddComponent<CircleCollider2D>(bombObject);
        collider.enabled = true;
        collider.isTrigger = false;
        // Example: radius 0.2 gives scale 0.24, so the local radius is 0.2 / 0.24 ≈ 0.833, which
        // the scale turns back into 0.2 world units.
        collider.radius = radius / bombObject.transform.localScale.x;
        collider.offset = Vector2.zero;
        // A null material makes the collider use the default physics material instead of one left
        // from an earlier use.
        collider.sharedMaterial = null;
        // Only projectiles present now are ignored; each later bomb makes the same call, so bombs
        // from one stream do not collide with each other.
        IgnoreOtherProjectiles(collider);

        var terrainProjectile = GetOrAddComponent<TerrainProjectile2D>(bombObject);
        // Reset comes before the Configure calls so the new settings are not overwritten.
        terrainProjectile.PrepareForReuse();
        terrainProjectile.Configure(explosionRadius, destroyOnTerrainHit: true, owner);
        terrainProjectile.ConfigureExplosionRadius(explosionRadius);
        terrainProjectile.ConfigureDamage(directHitDamage, blastDamage);
        terrainProjectile.SetImpactSmokeEnabled(true);
        terrainProjectile.ConfigureSoundEffects(
            impactSound,
            impactSoundVolume,
            directHitSound,
            directHitSoundVolume,
            null,
            0f);
    }

    private static T GetOrAddComponent<T>(GameObject target) where T : Component
    {
        // Reusing the existing component keeps a pooled object from collecting duplicate
        // components.
        if (target.TryGetComponent<T>(out var existing))
        {
            return existing;
        }

        return target.AddComponent<T>();
    }

    private static void IgnoreOtherProjectiles(Collider2D newCollider)
    {
        var projectiles = Object.FindObjectsByType<TerrainProjectile2D>(FindObjectsSortMode.None);
        for (int index = 0; index < projectiles.Length; index++)
        {
            var projectile = projectiles[index];
            // Unity's null check also skips projectiles destroyed earlier in this frame.
            if (projectile == null)
            {
                continue;
            }

            var otherCollider = projectile.GetComponent<Collider2D>();
            // A reused bomb already carries TerrainProjectile2D and can find its own collider
            // here, so self-pairs are skipped.
            if (otherCollider == null || otherCollider == newCollider)
            {
                continue;
            }

            Physics2D.IgnoreCollision(newCollider, otherCollider, true);
        }
    }

    private static Sprite BombSprite()
    {
        if (bombSprite == null)
        {
            bombSprite = CreateCircleSprite();
        }

        return bombSprite;
    }

    private static Sprite CreateCircleSprite()
    {
        var texture = new Texture2D(12, 12, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        Vector2 center = new Vector2(5.5f, 5.5f);
        for (int y = 0; y < texture.height; y++)
        {
            for (int x = 0; x < texture.width; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                // Keeps pixels within 5 of the 5.5 midpoint, so corner pixels such as (0,0), about
                // 7.8 away, stay clear.
                texture.SetPixel(x, y, distance <= 5f ? Color.white : Color.clear);
            }
        }

        texture.Apply();
        // At 12 pixels per unit the drawn circle spans 10/12 of a unit, so at scale radius × 1.2
        // its world diameter equals radius.
        return Sprite.Create(texture, new Rect(0, 0, 12, 12), new Vector2(0.5f, 0.5f), 12f);
    }
}
