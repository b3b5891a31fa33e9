/*
 * Spawns and simulates a pickup item in the world. The item is a small hexagonal trigger that pops
 * up with a random sideways speed, falls toward a capped downward speed, lands on the terrain
 * surface or on raycast ground, then rolls with friction until it stops. A buried drop stays
 * hidden, unmoving and impossible to pick up while the terrain at its position is solid, then
 * falls like any other drop. Gravity fields push the drop through ApplyHiddenFieldVelocity. A live
 * tank touching it asks the controller to take it, and the drop is destroyed if the controller
 * agrees. After sixty seconds a drop in any state explodes and is destroyed. Sprites and the
 * explosion sound are built once and cached in static fields shared by every drop.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PolygonCollider2D))]
public sealed class HiddenEquipmentDrop2D : MonoBehaviour
{
    /// <summary>
    /// Terminal falling speed: the vertical velocity eases toward minus this value.
    /// </summary>
    private const float FallSpeed = 1.4f;
    /// <summary>
    /// Sets the size of the collider hexagon, the resting height of the drop's center above the
    /// ground, and the rolling spin rate.
    /// </summary>
    private const float PickupRadius = 0.13f;
    private const float RollFriction = 1.5f;
    /// <summary>
    /// Below this horizontal speed a landed drop stops rolling and snaps onto the ground.
    /// </summary>
    private const float RollStopSpeed = 0.03f;
    /// <summary>
    /// Phase speed of the blink sine in radians per second; 20 / 2π gives about 3.2 bright-dark
    /// cycles per second.
    /// </summary>
    private const float BlinkSpeed = 20f;
    private const float LifetimeSeconds = 60f;
    private const float ExpireExplosionRadius = 0.34f;
    private const float ExpireExplosionVolume = 0.80f;
    /// <summary>
    /// Lazily built and shared by all drops, so each texture is created once per kind.
    /// </summary>
    private static Sprite whiteHoleSprite;
    private static Sprite blackHoleSprite;
    private static Sprite cardboardSprite;
    private static Sprite timeBombSprite;
    private static Sprite buriedSprite;
    private static AudioClip expireExplosionSound;

    private DralalinLocalModeController controller;
    private DestructibleTerrain2D terrain;
    private HiddenEquipmentKind kind;
    private PolygonCollider2D pickupCollider;
    private SpriteRenderer spriteRenderer;
    private Vector2 velocity;
    private bool landed;
    private bool buried;
    private bool hiddenVisual;
    private float blinkTimer;
    private float lifeTimer;

    public HiddenEquipmentKind Kind => kind;

    public static HiddenEquipmentDrop2D Spawn(HiddenEquipmentKind dropKind, Vector2 position, DralalinLocalModeController owner, DestructibleTerrain2D ownerTerrain)
    {
        // AddComponent runs Awake at once, so the collider path is set before Configure adds the
        // sprite renderer.
        var drop = new GameObject(dropKind + " Drop") { transform = { position = position } }.AddComponent<HiddenEquipmentDrop2D>();
        drop.Configure(dropKind, owner, ownerTerrain);
        return drop;
    }

    public static HiddenEquipmentDrop2D SpawnBuried(HiddenEquipmentKind dropKind, Vector2 position, DralalinLocalModeController owner, DestructibleTerrain2D ownerTerrain)
    {
        // Overrides the pop-up velocity that Configure set, disables pickup and swaps to the
        // plus-shaped sprite drawn one sorting layer above normal drops (73 versus 72).
        HiddenEquipmentDrop2D drop = Spawn(dropKind, position, owner, ownerTerrain);
        drop.buried = true;
        drop.hiddenVisual = true;
        drop.velocity = Vector2.zero;
        drop.landed = false;
        if (drop.pickupCollider != null)
        {
            drop.pickupCollider.enabled = false;
        }

        if (drop.spriteRenderer != null)
        {
            drop.spriteRenderer.sprite = BuriedSprite();
            drop.spriteRenderer.sortingOrder = 73;
        }

        return drop;
    }

    public void ApplyHiddenFieldVelocity(Vector2 targetVelocity)
    {
        // Eases toward the field's target instead of jumping to it; at 60 fps the factor is about
        // 0.117, so each frame closes roughly 12% of the gap.
        velocity = Vector2.Lerp(velocity, targetVelocity, Time.deltaTime * 7f);
        // A buried drop keeps this velocity but does not move, because Update returns before any
        // movement while buried, and unburying resets velocity to zero.
        if (buried)
        {
            return;
        }

        // Clearing landed sends a resting drop through the falling path next frame, so the push
        // moves it on both axes.
        landed = false;
    }

    private void Awake()
    {
        pickupCollider = GetComponent<PolygonCollider2D>();
        pickupCollider.isTrigger = true;
        pickupCollider.pathCount = 1;
        pickupCollider.SetPath(0, CreateHexColliderPath(PickupRadius));
    }

    private void Configure(HiddenEquipmentKind dropKind, DralalinLocalModeController owner, DestructibleTerrain2D ownerTerrain)
    {
        kind = dropKind;
        controller = owner;
        terrain = ownerTerrain;
        // Pops the drop up at 0.8 and sideways at 0.28–0.48 in a random direction.
        float direction = Random.value < 0.5f ? -1f : 1f;
        velocity = new Vector2(direction * Random.Range(0.28f, 0.48f), 0.8f);
        spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = SpriteFor(kind);
        spriteRenderer.sortingOrder = 72;
    }

    private void Update()
    {
        // The lifetime counts in every state, so buried and resting drops also expire after 60
        // seconds.
        lifeTimer += Time.deltaTime;
        if (lifeTimer >= LifetimeSeconds)
        {
            Expire();
            return;
        }

        if (hiddenVisual)
        {
            UpdateHiddenBlink();
        }

        if (buried)
        {
            UpdateBuriedState();
            return;
        }

        if (landed)
        {
            // Leaves the rolling state when no ground is found or the drop sits more than 0.08
            // above its resting height, for example after the terrain under it is destroyed.
            if (!TryGetGroundY(transform.position.x, out float groundYWhileRolling) || transform.position.y > groundYWhileRolling + PickupRadius + 0.08f)
            {
                landed = false;
            }
            else
            {
                // A stopped drop is re-snapped every frame, so it follows small changes in ground
                // height at its x.
                if (Mathf.Abs(velocity.x) <= RollStopSpeed)
                {
                    velocity.x = 0f;
                    transform.position = new Vector2(transform.position.x, groundYWhileRolling + PickupRadius);
                    return;
                }

                // If no ground is found at the next x, the drop's position and velocity stay as
                // they are this frame.
                float nextX = transform.position.x + velocity.x * Time.deltaTime;
                if (TryGetGroundY(nextX, out float nextGroundY))
                {
                    transform.position = new Vector2(nextX, nextGroundY + PickupRadius);
                    // Rolling without slipping: angular speed is vx / radius, so vx 0.3 gives
                    // about 2.3 rad/s, roughly 132° per second, clockwise for positive vx.
                    transform.Rotate(0f, 0f, -velocity.x / PickupRadius * Mathf.Rad2Deg * Time.deltaTime);
                    velocity.x = Mathf.MoveTowards(velocity.x, 0f, RollFriction * Time.deltaTime);
                }
                return;
            }
        }

        // From the launch speed of 0.8, reaching −1.4 at 6 units/s² takes about (0.8 + 1.4) / 6 ≈
        // 0.37 s.
        velocity.y = Mathf.MoveTowards(velocity.y, -FallSpeed, Time.deltaTime * 6f);
        velocity.x = Mathf.MoveTowards(velocity.x, 0f, 0.375f * Time.deltaTime);
        Vector2 next = (Vector2)transform.position + velocity * Time.deltaTime;
        // Landing is tested only against the ground at the new x; on impact, horizontal speed
        // keeps 65%, so 0.4 becomes 0.26, and the drop then rolls.
        if (TryGetGroundY(next.x, out float groundY) && next.y <= groundY + PickupRadius)
        {
            next.y = groundY + PickupRadius;
            velocity.y = 0f;
            velocity.x *= 0.65f;
            landed = true;
        }
        transform.position = next;
        if (Mathf.Abs(velocity.x) > RollStopSpeed)
        {
            transform.Rotate(0f, 0f, -velocity.x / PickupRadius * Mathf.Rad2Deg * Time.deltaTime);
        }
    }

    private void Expire()
    {
        // The position is read before Destroy so the sound and effect appear where the drop was.
        Vector2 explosionPosition = transform.position;
        BattleSoundEffect2D.PlayOneShot(ExpireExplosionSound(), explosionPosition, ExpireExplosionVolume, Random.Range(0.96f, 1.04f));
        TankExplosionEffect2D.Spawn(explosionPosition, ExpireExplosionRadius);
        Destroy(gameObject);
    }

    private void UpdateBuriedState()
    {
        // With no terrain the drop is freed on its first buried frame.
        if (terrain != null && terrain.IsSolidAtWorldPoint(transform.position))
        {
            return;
        }

        // landed is already false from SpawnBuried, so the next frame takes the falling path.
        buried = false;
        velocity = Vector2.zero;
        if (pickupCollider != null)
        {
            pickupCollider.enabled = true;
        }
    }

    private void UpdateHiddenBlink()
    {
        // Brightness swings between 0.32 and 1 while alpha stays 1; only SpawnBuried sets
        // hiddenVisual, and no code in this class clears it, so the blink continues after
        // unburying.
        blinkTimer += Time.deltaTime * BlinkSpeed;
        if (spriteRenderer != null)
        {
            float pulse = (Mathf.Sin(blinkTimer) + 1f) * 0.5f;
            float brightness = Mathf.Lerp(0.32f, 1f, pulse);
            spriteRenderer.color = new Color(brightness, brightness, brightness, 1f);
        }
    }

    private bool TryGetGroundY(float x, out float y)
    {
        // The terrain's own surface point is preferred over the physics raycast.
        y = 0f;
        if (terrain != null && terrain.TryGetSurfacePoint(x, out Vector2 point))
        {
            y = point.y;
            return true;
        }

        // Fallback when the terrain has no surface at x: casts down from y=8 across 16 units, so
        // ground below y=-8 is not found. Triggers, such as this drop's own pickup circle and other
        // drops, and tanks are not ground.
        RaycastHit2D hit = System.Array.Find(Physics2D.RaycastAll(new Vector2(x, 8f), Vector2.down, 16f),
            candidate => !candidate.collider.isTrigger && candidate.collider.GetComponentInParent<TankHealth2D>() == null);
        // Array.Find returns a default hit with a null collider when nothing matches.
        if (hit.collider == null)
        {
            return false;
        }

        y = hit.point.y;
        return true;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryPickup(other);
    }

    /// <summary>
    /// Rechecking on stay lets a tank that is already overlapping, or whose pickup was refused, get
    /// the drop on a later physics step.
    /// </summary>
    private void OnTriggerStay2D(Collider2D other)
    {
        TryPickup(other);
    }

    private void TryPickup(Collider2D other)
    {
        TankHealth2D health = other.GetComponentInParent<TankHealth2D>();
        if (health == null || health.IsDead || controller == null)
        {
            return;
        }

        // The drop stays in the world when the controller declines the pickup.
        if (controller.TryPickupHiddenEquipment(health, kind))
        {
            Destroy(gameObject);
        }
    }

    private static Sprite SpriteFor(HiddenEquipmentKind dropKind)
    {
        switch (dropKind)
        {
            case HiddenEquipmentKind.BlackHole:
                return blackHoleSprite ?? (blackHoleSprite = CreateHexSprite(new Color(0f, 0f, 0f, 0.88f), new Color(0.65f, 0.65f, 0.65f, 0.75f)));
            case HiddenEquipmentKind.CardboardArmor:
                return cardboardSprite ?? (cardboardSprite = CreateHexSprite(new Color(0.55f, 0.34f, 0.12f, 0.88f), new Color(0.72f, 0.45f, 0.16f, 1f)));
            case HiddenEquipmentKind.TimeBombMySelf:
                return timeBombSprite ?? (timeBombSprite = CreateHexSprite(new Color(1f, 0.12f, 0.05f, 0.88f), new Color(1f, 0.90f, 0.10f, 1f)));
            // WhiteHole and any other kind not listed above share this sprite.
            default:
                return whiteHoleSprite ?? (whiteHoleSprite = CreateHexSprite(Color.white, new Color(1f, 1f, 1f, 0.6f)));
        }
    }

    private static Sprite CreateHexSprite(Color fill, Color outline)
    {
        // At 48 pixels per unit, the hexagon's 10.6-pixel width is about 0.22 units, close to the
        // collider's 2 × 0.866 × 0.13 ≈ 0.225.
        var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        Vector2[] vertices =
        {
            new Vector2(7.5f, 1.8f), new Vector2(12.8f, 4.7f), new Vector2(12.8f, 10.3f),
            new Vector2(7.5f, 13.2f), new Vector2(2.2f, 10.3f), new Vector2(2.2f, 4.7f)
        };
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                // Each pixel is tested at its center.
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                if (!PointInPolygon(p, vertices))
                {
                    texture.SetPixel(x, y, Color.clear);
                    continue;
                }
                // Inside pixels within 1.15 pixels of any edge take the outline color, which gives
                // about a one-pixel border.
                bool edge = DistanceToPolygonEdge(p, vertices) <= 1.15f;
                texture.SetPixel(x, y, edge ? outline : fill);
            }
        }
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 48f);
    }

    private static Vector2[] CreateHexColliderPath(float radius)
    {
        // A pointy-top hexagon; 0.866 is √3/2, the x offset of the side vertices on a circle of
        // this radius.
        return new[]
        {
            new Vector2(0f, radius),
            new Vector2(radius * 0.866f, radius * 0.5f),
            new Vector2(radius * 0.866f, -radius * 0.5f),
            new Vector2(0f, -radius),
            new Vector2(-radius * 0.866f, -radius * 0.5f),
            new Vector2(-radius * 0.866f, radius * 0.5f)
        };
    }

    private static bool PointInPolygon(Vector2 point, Vector2[] vertices)
    {
        bool inside = false;
        // Even-odd rule: a ray cast to the right toggles inside at each edge it crosses; j trails
        // i, so the closing edge from the last vertex to the first is also visited.
        for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i++)
        {
            // The straddle test rejects horizontal edges, so the division that follows never has a
            // zero-height edge.
            bool intersects = vertices[i].y > point.y != vertices[j].y > point.y &&
                              point.x < (vertices[j].x - vertices[i].x) * (point.y - vertices[i].y) /
                              (vertices[j].y - vertices[i].y) + vertices[i].x;
            if (intersects)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static float DistanceToPolygonEdge(Vector2 point, Vector2[] vertices)
    {
        float best = float.MaxValue;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector2 a = vertices[i];
            Vector2 b = vertices[(i + 1) % vertices.Length];
            best = Mathf.Min(best, DistanceToSegment(point, a, b));
        }
        return best;
    }

    private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // t projects the point onto the line and is clamped so the nearest point stays on the
        // segment.
        float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude);
        return Vector2.Distance(point, a + ab * t);
    }

    private static Sprite BuriedSprite()
    {
        if (buriedSprite != null)
        {
            return buriedSprite;
        }

        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        Vector2 center = new Vector2(3.5f, 3.5f);
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float dx = Mathf.Abs(p.x - center.x);
                float dy = Mathf.Abs(p.y - center.y);
                // Two overlapping rectangles form a plus with 3-pixel-thick arms spanning 5 pixels
                // each way.
                bool plus = (dx <= 2f && dy <= 1.55f) || (dx <= 1.15f && dy <= 2.45f);
                texture.SetPixel(x, y, plus ? Color.white : Color.clear);
            }
        }
        texture.Apply();
        buriedSprite = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 48f);
        return buriedSprite;
    }

    private static AudioClip ExpireExplosionSound()
    {
        if (expireExplosionSound != null)
        {
            return expireExplosionSound;
        }

        int sampleRate = 44100;
        float duration = 0.28f;
        // 0.28 s at 44100 Hz gives 12348 mono samples.
        int sampleCount = Mathf.CeilToInt(sampleRate * duration);
        float[] samples = new float[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            float t = i / (float)sampleRate;
            float p = i / (float)sampleCount;
            // The envelope decays from 1 to 0 over the clip with a 2.2 power curve.
            float envelope = Mathf.Pow(1f - p, 2.2f);
            float noise = Random.Range(-1f, 1f);
            float tone = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(110f, 42f, p) * t);
            // Mixes 42% noise with 58% tone, and the 0.5 scale keeps every sample within ±0.5.
            samples[i] = (noise * 0.42f + tone * 0.58f) * envelope * 0.50f;
        }

        // Cached, so every expiring drop plays the same noise pattern.
        expireExplosionSound = AudioClip.Create("Hidden Item Expire Explosion", sampleCount, 1, sampleRate, false);
        expireExplosionSound.SetData(samples, 0);
        return expireExplosionSound;
    }
}
