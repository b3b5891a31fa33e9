/*
 * Turns an aiming projectile into an air strike the first time it reaches a valid target.
 * Configure stores the bomb and sound settings and clears the triggered flag. Collisions, trigger
 * contacts and falling to y = -6 all lead into Trigger. Trigger plays the marker sound, spawns a
 * beacon at the hit point with the stored settings, and removes the projectile. IsImpactTarget
 * accepts living tanks other than the owner, and colliders under terrain or bottom-ground
 * components.
 */
using UnityEngine;

/// <summary>
/// AIR STRIKEの照準弾です。地形や戦車に届いた位置にビーコンを出し、
/// 通常爆弾とは別の3機Bomber攻撃を起動します。
/// </summary>
[DisallowMultipleComponent]
public sealed class AirStrikeMarkerProjectile2D : MonoBehaviour
{
    /// <summary>
    /// World height at or below which the marker fires even without hitting anything.
    /// </summary>
    private const float BoundaryBottom = -6f;

    private TankHealth2D owner;
    private float bombRadius;
    private float bombMass;
    private float bombGravityScale;
    private float bombExplosionRadius;
    private int bombDirectHitDamage;
    private int bombBlastDamage;
    private AudioClip impactSound;
    private float impactSoundVolume;
    private AudioClip directHitSound;
    private float directHitSoundVolume;
    private AudioClip markerSound;
    private float markerSoundVolume;
    private AudioClip arrivalSound;
    private float arrivalSoundVolume;
    /// <summary>
    /// Latches after the first Trigger; Configure clears it so a reused marker can fire again.
    /// </summary>
    private bool triggered;

    /// <summary>
    /// 底付近まで落ちた照準弾を安全側の落下失敗として扱います。
    /// </summary>
    private void Update()
    {
        if (!triggered && transform.position.y <= BoundaryBottom)
        {
            // Uses the boundary height rather than the current y, so a marker that fell past -6 in
            // one frame still strikes at -6.
            Trigger(new Vector2(transform.position.x, BoundaryBottom));
        }
    }

    /// <summary>
    /// 照準弾が起動する最終攻撃をBomberとして配置するためのダメージ設定を渡します。
    /// </summary>
    public void Configure(TankHealth2D ownerTank, float radius, float mass, float gravityScale, float explosionRadius, int directHitDamage, int blastDamage,
        AudioClip impact, float impactVolume,
        AudioClip directHit, float directHitVolume,
        AudioClip marker, float markerVolume,
        AudioClip arrival, float arrivalVolume)
    {
        owner = ownerTank;
        bombRadius = radius;
        bombMass = mass;
        bombGravityScale = gravityScale;
        bombExplosionRadius = explosionRadius;
        bombDirectHitDamage = directHitDamage;
        bombBlastDamage = blastDamage;
        impactSound = impact;
        impactSoundVolume = impactVolume;
        directHitSound = directHit;
        directHitSoundVolume = directHitVolume;
        markerSound = marker;
        markerSoundVolume = markerVolume;
        arrivalSound = arrival;
        arrivalSoundVolume = arrivalVolume;
        triggered = false;
    }

    /// <summary>
    /// 照準弾が届いた位置にビーコンを生成し、照準弾自体を停止します。
    /// </summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision.collider == null)
        {
            return;
        }

        if (!IsImpactTarget(collision.collider))
        {
            return;
        }

        // Uses the first contact point when there is one; otherwise it uses the point on the hit
        // collider nearest the marker.
        Vector2 impactPosition = collision.contactCount > 0
            ? collision.GetContact(0).point
            : collision.collider.ClosestPoint(transform.position);
        Trigger(impactPosition);
    }

    /// <summary>
    /// Collision側と同じルールで、トリガーコライダーへの接触も当たり判定として扱います。
    /// </summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsImpactTarget(other))
        {
            return;
        }

        // Trigger contacts give no contact points, so the nearest point on the other collider is
        // used; if the marker is inside it, that is the marker's own position.
        Trigger(other.ClosestPoint(transform.position));
    }

    /// <summary>
    /// 自機を除いた戦車地形・底面だけを照準弾の着弾対象にします。
    /// </summary>
    private bool IsImpactTarget(Collider2D hitCollider)
    {
        if (hitCollider == null)
        {
            return false;
        }

        // Tanks are checked first: any collider under a tank is decided here and never falls
        // through to the terrain test.
        var tank = hitCollider.GetComponentInParent<TankHealth2D>();
        if (tank != null)
        {
            // Hitting the owner or a dead tank is ignored, and the marker keeps flying.
            return tank != owner && !tank.IsDead;
        }

        return hitCollider.GetComponentInParent<DestructibleTerrain2D>() != null
            || hitCollider.GetComponentInParent<TerrainDamageReceiver2D>() != null
            || hitCollider.GetComponentInParent<BottomGround2D>() != null;
    }

    /// <summary>
    /// AIR STRIKEビーコンを生成し、戦闘弾としてのマーカー自体を停止します。
    /// </summary>
    private void Trigger(Vector2 position)
    {
        if (triggered)
        {
            return;
        }

        // Set before any side effect, so another collision or the boundary check in the same frame
        // cannot spawn a second beacon.
        triggered = true;
        BattleSoundEffect2D.PlayOneShot(markerSound, position, markerSoundVolume, 1f);
        AirStrikeBeacon2D.Spawn(position, owner, bombRadius, bombMass, bombGravityScale, bombExplosionRadius, bombDirectHitDamage, bombBlastDamage,
            impactSound, impactSoundVolume,
            directHitSound, directHitSoundVolume,
            arrivalSound, arrivalSoundVolume);
        // A pooled projectile is returned through Despawn, and the early return keeps it from also
        // being destroyed.
        if (TryGetComponent<TerrainProjectile2D>(out var terrainProjectile))
        {
            terrainProjectile.Despawn();
            return;
        }

        Destroy(gameObject);
    }
}
