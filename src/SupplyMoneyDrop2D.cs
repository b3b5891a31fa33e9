/*
 * A money crate that falls under a swaying parachute, rests on the ground and is collected when a
 * living tank touches it. Spawn creates the object, then Configure stores the owning controller,
 * terrain, id and launch velocity. Each Update blends that velocity toward a steady fall, adds
 * sway and lands the crate once it reaches ground from DestructibleTerrain2D or a raycast
 * fallback; while landed it re-checks the ground and falls again if the surface drops away. A
 * nearby projectile-blocking shield pushes it away and hides the parachute. Pickup either asks the
 * controller for an award offline or sends a claim with the drop id in online matches.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(CircleCollider2D))]
public sealed class SupplyMoneyDrop2D : MonoBehaviour
{
    /// <summary>
    /// Trigger radius while in the air; landing shrinks it to GroundedRadius, which is also the
    /// resting height above the ground.
    /// </summary>
    private const float PickupRadius = 0.1f;
    private const float GroundedRadius = 0.05f;
    private const float FallSpeed = 1.9f;
    private const float SwayAmplitude = 0.1f;
    private const float SwaySpeed = 8.4f;
    private const float ParachuteTiltAngle = 16f;
    /// <summary>
    /// Radius searched each frame for shields that push the crate away.
    /// </summary>
    private const float ShieldCheckRadius = 0.56f;
    private const float ShieldRepelSpeed = 5.8f;

    /// <summary>
    /// Built on first use and shared by every crate.
    /// </summary>
    private static Sprite parachuteSprite;
    private static Sprite moneySprite;
    private DralalinLocalModeController controller;
    private DestructibleTerrain2D terrain;
    private Transform parachutePivot;
    private SpriteRenderer parachuteRenderer;
    private CircleCollider2D pickupCollider;
    private Vector2 velocity;
    private Vector2 basePosition;
    /// <summary>
    /// -1 means no id; the online pickup path refuses any id below 0.
    /// </summary>
    private int dropId = -1;
    /// <summary>
    /// Holds the result of the last claim call, so a refused claim is retried on later trigger
    /// contacts.
    /// </summary>
    private bool pickupClaimSent;
    private bool landed;
    /// <summary>
    /// Once cleared it is never set again by this code, which also stops horizontal sway for the
    /// rest of the flight.
    /// </summary>
    private bool parachuteVisible = true;
    private float age;
    private float inertialBlendTime;
    private float swaySeed;

    public static SupplyMoneyDrop2D Spawn(
        Vector2 position,
        Vector2 initialVelocity,
        float inertialBlendSeconds,
        DralalinLocalModeController owner,
        DestructibleTerrain2D ownerTerrain,
        int supplyDropId = -1)
    {
        // Position is set before AddComponent, so when Configure runs it reads the spawn position
        // into basePosition.
        GameObject dropObject = new GameObject("Supply Money Drop")
        {
            transform =
            {
                position = position
            }
        };
        SupplyMoneyDrop2D drop = dropObject.AddComponent<SupplyMoneyDrop2D>();
        drop.Configure(initialVelocity, inertialBlendSeconds, owner, ownerTerrain, supplyDropId);
        return drop;
    }

    public int DropId => dropId;

    public void ApplyHiddenFieldVelocity(Vector2 targetVelocity, bool showParachute)
    {
        // Moves a fraction of deltaTime × 7 of the gap per call, about 0.117 at 60 frames per
        // second.
        velocity = Vector2.Lerp(velocity, targetVelocity, Time.deltaTime * 7f);
        // Resyncing drops the sway offset so the next flight step integrates from where the crate
        // is drawn.
        basePosition = transform.position;
        if (!showParachute)
        {
            parachuteVisible = false;
            SetParachuteVisible(false);
        }
        // Unlanding lets Update apply the new velocity instead of holding the crate to the ground.
        if (landed)
        {
            landed = false;
            pickupCollider.radius = PickupRadius;
        }
    }

    private void Awake()
    {
        CreateVisuals();
        // RequireComponent guarantees this collider exists.
        pickupCollider = GetComponent<CircleCollider2D>();
        pickupCollider.isTrigger = true;
        pickupCollider.radius = PickupRadius;
        // A random phase keeps several crates from swaying in step.
        swaySeed = Random.Range(0f, 100f);
    }

    private void Configure(
        Vector2 initialVelocity,
        float inertialBlendSeconds,
        DralalinLocalModeController owner,
        DestructibleTerrain2D ownerTerrain,
        int supplyDropId)
    {
        controller = owner;
        terrain = ownerTerrain;
        dropId = supplyDropId;
        velocity = initialVelocity;
        // The 0.01 floor prevents a division by zero in Update's damping.
        inertialBlendTime = Mathf.Max(0.01f, inertialBlendSeconds);
        basePosition = transform.position;
    }

    private void Update()
    {
        age += Time.deltaTime;
        // Repulsion runs before the landed check so it can lift a resting crate back into flight.
        ApplyShieldRepulsion();
        if (landed)
        {
            UpdateLandedGround();
            return;
        }

        // Launch speed blends into the parachute's fall over roughly inertialBlendTime: horizontal
        // speed to zero and vertical speed to FallSpeed, so a shield's or an outside push holds
        // while it lasts. The clamp stops frames longer than that value from reversing direction.
        float dampK = Mathf.Clamp01(1f - Time.deltaTime / inertialBlendTime);
        velocity.x *= dampK;
        velocity.y = Mathf.Lerp(-FallSpeed, velocity.y, dampK);
        basePosition += velocity * Time.deltaTime;

        // Sway is applied only to the drawn position, not to basePosition, so it never builds into
        // drift.
        float swingAmount = Mathf.Sin((age + swaySeed) * SwaySpeed);
        float swayOffset = parachuteVisible ? swingAmount * SwayAmplitude : 0f;
        Vector2 swayedPosition = basePosition + Vector2.right * swayOffset;
        if (parachutePivot != null)
        {
            // Tilts the canopy up to 16 degrees, opposite in sign to the swing.
            parachutePivot.localRotation = Quaternion.Euler(0f, 0f, -swingAmount * ParachuteTiltAngle);
        }
        float groundY;
        // Landing is tested at the swayed x so the crate settles where it is drawn.
        if (TryGetGroundY(swayedPosition.x, out groundY) && swayedPosition.y <= groundY + GroundedRadius)
        {
            Land(new Vector2(swayedPosition.x, groundY + GroundedRadius));
            return;
        }

        transform.position = swayedPosition;
    }

    private bool ApplyShieldRepulsion()
    {
        // The crate's own trigger and other non-shield colliders are found too; they fail the
        // shield lookup and are skipped.
        Collider2D[] hits = Physics2D.OverlapCircleAll(transform.position, ShieldCheckRadius);
        for (int i = 0; i < hits.Length; i++)
        {
            PlayerShield2D shield = hits[i].GetComponentInParent<PlayerShield2D>();
            if (shield == null || !shield.BlocksProjectiles)
            {
                continue;
            }

            Vector2 repelDirection = (Vector2)transform.position - (Vector2)shield.transform.position;
            // Coincident centres would give no direction, so the crate is pushed straight up.
            if (repelDirection.sqrMagnitude <= 0.001f)
            {
                repelDirection = Vector2.up;
            }

            velocity = Vector2.Lerp(
                velocity,
                repelDirection.normalized * ShieldRepelSpeed,
                Time.deltaTime * 7f);
            basePosition = transform.position;
            parachuteVisible = false;
            SetParachuteVisible(false);
            if (landed)
            {
                landed = false;
                pickupCollider.radius = PickupRadius;
            }
            // Only the first blocking shield found acts in a frame.
            return true;
        }

        return false;
    }

    private bool TryGetGroundY(float x, out float y)
    {
        y = 0f;
        Vector2 point;
        // Terrain's surface query takes priority; the raycast is used only when no terrain is set
        // or it reports no surface.
        if (terrain != null && terrain.TryGetSurfacePoint(x, out point))
        {
            y = point.y;
            return true;
        }

        // Raycast fallback from y = 8 downward, with a distance of 16,
        // so it only covers ground between y = 8 and y = -8. Triggers, such as this crate's own
        // pickup circle and other drops, and tanks are not ground.
        RaycastHit2D hit = System.Array.Find(Physics2D.RaycastAll(new Vector2(x, 8f), Vector2.down, 16f),
            candidate => !candidate.collider.isTrigger && candidate.collider.GetComponentInParent<TankHealth2D>() == null);
        // Array.Find returns a default hit with a null collider when nothing matches, which means
        // no ground.
        if (hit.collider == null)
        {
            return false;
        }

        y = hit.point.y;
        return true;
    }

    private void Land(Vector2 position)
    {
        landed = true;
        parachuteVisible = false;
        transform.position = position;
        basePosition = position;
        velocity = Vector2.zero;
        SetParachuteVisible(false);
        // A resting crate uses the smaller pickup radius.
        pickupCollider.radius = GroundedRadius;
    }

    private void UpdateLandedGround()
    {
        float groundY;
        if (!TryGetGroundY(transform.position.x, out groundY))
        {
            FallStraightDown();
            return;
        }

        float targetY = groundY + GroundedRadius;
        // Tolerance band around the rest height: with groundY 1.0 the target is 1.05, so y 1.2
        // starts falling, y 1.0 snaps up to 1.05, and y 1.1 is left alone.
        if (transform.position.y > targetY + 0.08f)
        {
            FallStraightDown();
            return;
        }

        if (transform.position.y < targetY - 0.02f)
        {
            Vector2 fixedPosition = transform.position;
            fixedPosition.y = targetY;
            transform.position = fixedPosition;
            basePosition = fixedPosition;
        }
    }

    private void FallStraightDown()
    {
        // Clearing landed sends the next Update through the flight path, which starts at FallSpeed
        // straight down with no sway since the parachute stays hidden.
        landed = false;
        parachuteVisible = false;
        SetParachuteVisible(false);
        pickupCollider.radius = PickupRadius;
        velocity = new Vector2(0f, -FallSpeed);
        basePosition = transform.position;
    }

    private void CreateVisuals()
    {
        SpriteRenderer moneyRenderer = gameObject.AddComponent<SpriteRenderer>();
        moneyRenderer.sprite = MoneySprite();
        moneyRenderer.sortingOrder = 70;

        // The pivot sits at the crate's origin so rotating it swings the parachute around the
        // crate.
        GameObject pivot = new GameObject("Parachute Pivot");
        pivot.transform.SetParent(transform, false);
        pivot.transform.localPosition = Vector3.zero;
        parachutePivot = pivot.transform;

        GameObject holder = new GameObject("Parachute");
        holder.transform.SetParent(parachutePivot, false);
        holder.transform.localPosition = new Vector3(0f, 0.04f, 0f);
        parachuteRenderer = holder.AddComponent<SpriteRenderer>();
        parachuteRenderer.sprite = ParachuteSprite();
        // Drawn just below the money sprite at order 70.
        parachuteRenderer.sortingOrder = 69;
    }

    private void SetParachuteVisible(bool visible)
    {
        if (parachuteRenderer != null)
        {
            parachuteRenderer.enabled = visible;
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryPickup(other);
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        // Repeats the attempt every frame of overlap, so a tank already touching the crate can
        // still collect it.
        TryPickup(other);
    }

    private void TryPickup(Collider2D other)
    {
        TankHealth2D health = other.GetComponentInParent<TankHealth2D>();
        if (health == null || health.IsDead || controller == null)
        {
            return;
        }

        // The online branch never destroys the crate here.
        if (OnlineMatchRuntime.HasPendingOnlineMatch)
        {
            string participantId;
            if (dropId < 0 || !controller.TryGetParticipantId(health, out participantId))
            {
                return;
            }

            // A side with host authority sends claims only for the local player's tank.
            if (controller.IsOnlineHostAuthority() &&
                participantId != OnlineMatchRuntime.LocalPlayerId)
            {
                return;
            }

            if (!pickupClaimSent)
            {
                pickupClaimSent = OnlineBattleSession.TryClaimSupplyMoneyPickup(participantId, dropId);
            }
            return;
        }

        // Offline, the crate is destroyed only when the controller grants the award.
        if (controller.TryAwardSupplyMoney(health, dropId))
        {
            Destroy(gameObject);
        }
    }

    private static Sprite ParachuteSprite()
    {
        if (parachuteSprite == null)
        {
            parachuteSprite = CreateParachuteSprite();
        }
        return parachuteSprite;
    }

    private static Sprite MoneySprite()
    {
        if (moneySprite == null)
        {
            moneySprite = CreateMoneySprite();
        }
        return moneySprite;
    }

    private static Sprite CreateMoneySprite()
    {
        // A 16×16 sprite, cleared, then filled with a disc of pixels within √13 of (7.5, 7) inside
        // the box x 4..11, y 4..10; at 64 pixels per unit it is 0.25 units wide.
        Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        Color clear = new Color(1f, 1f, 1f, 0f);
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                texture.SetPixel(x, y, clear);
            }
        }

        Color coinColor = new Color(1f, 1f, 1f, 1f);
        for (int y = 4; y <= 10; y++)
        {
            for (int x = 4; x <= 11; x++)
            {
                Vector2 offset = new Vector2(x - 7.5f, y - 7f);
                if (offset.sqrMagnitude <= 13f)
                {
                    texture.SetPixel(x, y, coinColor);
                }
            }
        }

        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 64f);
    }

    private static Sprite CreateParachuteSprite()
    {
        // A 32×26 canopy made of three stacked bands with three cords meeting near (16, 0); the
        // bottom-centre pivot puts the cords' end at the parent's offset.
        Texture2D texture = new Texture2D(32, 26, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        Color clear = new Color(1f, 1f, 1f, 0f);
        for (int y = 0; y < 26; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                texture.SetPixel(x, y, clear);
            }
        }

        Color cloth = new Color(0.96f, 1f, 0.9f, 1f);
        DrawFilledRect(texture, 8, 20, 16, 3, cloth);
        DrawFilledRect(texture, 5, 17, 22, 3, cloth);
        DrawFilledRect(texture, 3, 14, 26, 4, cloth);
        DrawLine(texture, 7, 14, 15, 0, cloth);
        DrawLine(texture, 25, 14, 17, 0, cloth);
        DrawLine(texture, 16, 14, 16, 0, cloth);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 32f, 26f), new Vector2(0.5f, 0f), 64f);
    }

    private static void DrawFilledRect(Texture2D texture, int x, int y, int width, int height, Color color)
    {
        // Coordinates are clamped, so any part of the rectangle outside the texture is written
        // onto the edge pixels.
        for (int py = y; py < y + height; py++)
        {
            for (int px = x; px < x + width; px++)
            {
                texture.SetPixel(
                    Mathf.Clamp(px, 0, texture.width - 1),
                    Mathf.Clamp(py, 0, texture.height - 1),
                    color);
            }
        }
    }

    private static void DrawLine(Texture2D texture, int x0, int y0, int x1, int y1, Color color)
    {
        // Integer Bresenham line for any direction, stepping x, y or both by comparing twice the
        // running error with dx and dy; e.g. (7, 14) to (15, 0) starts with dx 8, dy -14 and error
        // -6.
        int dx = Mathf.Abs(x1 - x0);
        int dy = -Mathf.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        int error = dx + dy;
        while (true)
        {
            texture.SetPixel(Mathf.Clamp(x0, 0, texture.width - 1), Mathf.Clamp(y0, 0, texture.height - 1), color);
            if (x0 == x1 && y0 == y1)
            {
                break;
            }
            int error2 = 2 * error;
            if (error2 >= dy)
            {
                error += dy;
                x0 += sx;
            }
            if (error2 <= dx)
            {
                error += dx;
                y0 += sy;
            }
        }
    }
}
