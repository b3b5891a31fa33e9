/*
 * Adds hidden-mine behaviour to a TerrainProjectile2D. Launch must run first: it caches the
 * sibling components and resets all state. In flight the shell is half transparent; once it has
 * climbed past 60% of its predicted apex it blinks for half a second and then becomes invisible. A
 * shell that never rises skips the blinking and stays half transparent. Its first contact with
 * terrain arms it: the shell sticks at the contact point, clicks, regains collisions with its
 * owner, enlarges its collider and can then only slide vertically. After arming, any live tank
 * that touches it, the owner included, makes the projectile explode and despawn.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class HideNukeProjectile2D : MonoBehaviour
{
    private const float BlinkStartProgress = 0.60f;
    private const float BlinkInterval = 0.08f;
    private const float BlinkDuration = 0.5f;
    private const float ArmedColliderScale = 1.65f;
    private const float ArmedGravityScale = 1.20f;

    private TerrainProjectile2D projectile;
    private Rigidbody2D body;
    private CircleCollider2D circleCollider;
    private SpriteRenderer spriteRenderer;
    private TankHealth2D owner;
    private AudioClip clickSound;
    private Vector2 spawnPosition;
    /// <summary>
    /// Highest apex predicted so far; it only grows.
    /// </summary>
    private float apexY;
    private float blinkTimer;
    private float blinkStartedAt;
    private bool armed;
    private bool blinkStarted;
    private bool wasAscending;

    public void Launch(TankHealth2D ownerTank, AudioClip armedClickSound)
    {
        projectile = GetComponent<TerrainProjectile2D>();
        body = GetComponent<Rigidbody2D>();
        circleCollider = GetComponent<CircleCollider2D>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        owner = ownerTank;
        clickSound = armedClickSound;
        spawnPosition = transform.position;
        apexY = spawnPosition.y;
        blinkTimer = 0f;
        blinkStartedAt = 0f;
        armed = false;
        blinkStarted = false;
        // Seeded from the launch velocity; Update also sets it once the shell is seen rising.
        wasAscending = body != null && body.linearVelocity.y > 0f;

        if (spriteRenderer != null)
        {
            spriteRenderer.enabled = true;
            Color color = spriteRenderer.color;
            color.a = 0.5f;
            spriteRenderer.color = color;
        }

        if (body != null)
        {
            // Clears any constraints so the shell moves freely in flight; Arm sets its own
            // constraints later.
            body.constraints = RigidbodyConstraints2D.None;
        }
    }

    private void Update()
    {
        // Once armed the visibility is left alone, since Arm has already hidden the sprite.
        if (armed || body == null || spriteRenderer == null)
        {
            return;
        }

        // While rising, the apex is foreseen from the upward speed under gravity.
        float rise = Mathf.Max(0f, body.linearVelocity.y);
        // For example, an upward speed of 4 under gravity 9.81 and scale 1 predicts 16 / 19.62 ≈
        // 0.82 above the current height; once falling, the rise is 0 and the stored apex holds.
        apexY = Mathf.Max(apexY, transform.position.y + rise * rise / (2f * Mathf.Abs(Physics2D.gravity.y * body.gravityScale)));
        wasAscending |= body.linearVelocity.y > 0.01f;

        // The 0.01 floor keeps a flat shot from dividing by zero.
        float totalRise = Mathf.Max(0.01f, apexY - spawnPosition.y);
        // Progress is height above launch as a fraction of the apex; at the apex it is 1, so
        // blinking starts once the shell has climbed past 60%.
        float progress = Mathf.Clamp01((transform.position.y - spawnPosition.y) / totalRise);
        // Below 60%, including on the way down, the method returns before the duration check.
        if (!wasAscending || progress < BlinkStartProgress)
        {
            return;
        }

        if (!blinkStarted)
        {
            blinkStarted = true;
            blinkStartedAt = Time.time;
        }

        // Half a second after the first blink frame, the sprite is hidden; this repeats every
        // later frame that passes the checks above.
        if (Time.time - blinkStartedAt >= BlinkDuration)
        {
            SetTransparent();
            return;
        }

        // blinkTimer starts at 0, so the first blink frame toggles at once and hides the sprite,
        // then it toggles every 0.08 s.
        blinkTimer -= Time.deltaTime;
        if (blinkTimer <= 0f)
        {
            blinkTimer += BlinkInterval;
            spriteRenderer.enabled = !spriteRenderer.enabled;
        }
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        // Shells flagged IsOnlineRemoteControlled skip all handling here.
        if (collision.collider == null || (projectile != null && projectile.IsOnlineRemoteControlled))
        {
            return;
        }

        TankHealth2D tank = collision.collider.GetComponentInParent<TankHealth2D>();
        // While armed, only a live tank sets the mine off, and every other contact is ignored.
        if (armed)
        {
            if (tank != null && !tank.IsDead && projectile != null)
            {
                Vector2 point = collision.contactCount > 0 ? collision.GetContact(0).point : (Vector2)transform.position;
                projectile.Explode(point);
                projectile.Despawn();
            }
            return;
        }

        // Unarmed, only terrain contacts arm the shell, and tank contacts do nothing here.
        if (tank != null || !IsTerrainCollider(collision.collider))
        {
            return;
        }

        Arm(collision.contactCount > 0 ? collision.GetContact(0).point : (Vector2)transform.position);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Catches live tanks whose colliders are triggers, which do not produce collision
        // callbacks.
        if (!armed || projectile == null || projectile.IsOnlineRemoteControlled || other == null)
        {
            return;
        }

        TankHealth2D tank = other.GetComponentInParent<TankHealth2D>();
        if (tank == null || tank.IsDead)
        {
            return;
        }

        projectile.Explode(other.ClosestPoint(transform.position));
        projectile.Despawn();
    }

    private void Arm(Vector2 point)
    {
        armed = true;
        // Snaps the shell to the contact point so it rests where it hit.
        transform.position = point;
        RestoreOwnerCollisions();
        BattleSoundEffect2D.PlayOneShot(clickSound, point, 0.85f, Random.Range(0.96f, 1.04f));

        if (spriteRenderer != null)
        {
            SetTransparent();
        }

        if (circleCollider != null)
        {
            circleCollider.enabled = true;
            circleCollider.isTrigger = false;
            // The radius is scaled only once, since the armed flag keeps Arm from running again.
            circleCollider.radius *= ArmedColliderScale;
        }

        if (body != null)
        {
            body.bodyType = RigidbodyType2D.Dynamic;
            body.gravityScale = ArmedGravityScale;
            body.linearDamping = 4f;
            body.angularDamping = 20f;
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;
            // Heavy damping with locked x and rotation lets the mine settle straight down as the
            // ground beneath it changes.
            body.constraints = RigidbodyConstraints2D.FreezeRotation | RigidbodyConstraints2D.FreezePositionX;
        }
    }

    private static bool IsTerrainCollider(Collider2D collider)
    {
        // Destructible terrain, terrain damage receivers and bottom ground all count as ground for
        // arming.
        return collider.GetComponentInParent<DestructibleTerrain2D>() != null ||
               collider.GetComponentInParent<TerrainDamageReceiver2D>() != null ||
               collider.GetComponentInParent<BottomGround2D>() != null;
    }

    private void RestoreOwnerCollisions()
    {
        if (owner == null || circleCollider == null)
        {
            return;
        }

        Collider2D[] ownerColliders = owner.GetComponentsInChildren<Collider2D>();
        for (int i = 0; i < ownerColliders.Length; i++)
        {
            if (ownerColliders[i] != null && ownerColliders[i] != circleCollider)
            {
                // Re-enables contact between the shell and each of the owner's colliders, so the
                // armed mine can also be set off by its own tank.
                Physics2D.IgnoreCollision(circleCollider, ownerColliders[i], ignore: false);
            }
        }
    }

    private void SetTransparent()
    {
        if (spriteRenderer == null)
        {
            return;
        }

        // Zero alpha and a disabled renderer both hide the sprite.
        Color color = spriteRenderer.color;
        color.a = 0f;
        spriteRenderer.color = color;
        spriteRenderer.enabled = false;
    }
}
