/*
 * Flies a kinematic plane between two points along a banked path and drops cargo on the way: money
 * drops, or rolling mines built as TerrainProjectile2D. When a projectile or fragment hits the
 * plane, it explodes into a burst of that cargo. Spawn creates the object, which runs Awake to add
 * the body, renderers and trigger. Configure then sets the path, speed, direction and random
 * source, and Update moves the plane, checks hits, rolls drops and destroys it at the end of the
 * flight. With a non-negative cargo id base, every cargo roll comes from one seeded System.Random,
 * so the same seed and call order give the same rolls. Sprites, the mine material and the hit
 * sound are built lazily and cached in statics that all planes share.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(CircleCollider2D))]
public sealed class SupplyPlane2D : MonoBehaviour
{
    /// <summary>
    /// Sets the speed, which is the horizontal distance divided by this value. Because the plane
    /// moves along an angled direction, horizontal progress is slower than pathSpeed, so Update
    /// also keeps a hard limit of FlightDuration + 1.2 s. Example: start x -10 and end x 10 give 20
    /// / 4 = 5 units per second.
    /// </summary>
    private const float FlightDuration = 4f;
    /// <summary>
    /// One roll every 0.5 s with a 0.5 chance gives on average one money drop per second of flight.
    /// </summary>
    private const float DropInterval = 0.5f;
    private const float DropChance = 0.5f;
    private const float BobAmplitude = 0.04f;
    private const float BobSpeed = 10.5f;
    /// <summary>
    /// These turn points are absolute x positions in display space, where x is multiplied by
    /// travelDirection, so a right-to-left flight sees them mirrored.
    /// </summary>
    private const float FirstTurnX = -3.5f;
    private const float ReturnStartX = 7.2f;
    /// <summary>
    /// Degrees. -20 makes the plane descend at entry, 0 holds it level, and 24 makes it climb out.
    /// </summary>
    private const float EntryAngle = -20f;
    private const float LevelAngle = 0f;
    private const float ExitAngle = 24f;
    private const float HitRadius = 0.38f;
    private const int BurstDropCount = 5;
    private const int RollingMineBurstDropCount = 10;
    /// <summary>
    /// The mine object is scaled to twice this radius, so its one-unit sprite shows 0.2 units
    /// across.
    /// </summary>
    private const float RollingMineRadius = 0.1f;
    private const float RollingMineMass = 0.45f;
    private const float RollingMineGravityScale = 1.3f;
    private const float RollingMineLinearDamping = 0.7f;
    private const float RollingMineAngularDamping = 2.5f;
    private const float RollingMineCraterRadius = 0.32f;
    private const int RollingMineDirectHitDamage = 50;
    private const int RollingMineBlastDamage = 30;
    private const float RollingMineHitSoundVolume = 1f;

    private static Sprite planeSprite;
    private static Sprite planeGlowSprite;
    private static Sprite rollingMineSprite;
    private static PhysicsMaterial2D rollingMinePhysicsMaterial;
    private static AudioClip rollingMineHitSound;
    /// <summary>
    /// Static and shared by all planes. OverlapCircle stores at most 16 colliders here, and any
    /// further overlaps that frame are not seen.
    /// </summary>
    private static readonly Collider2D[] ProjectileHitBuffer = new Collider2D[16];

    private DralalinLocalModeController controller;
    private DestructibleTerrain2D terrain;
    private SpriteRenderer spriteRenderer;
    private SpriteRenderer glowRenderer;
    private Vector2 startPosition;
    private Vector2 endPosition;
    private Vector2 pathPosition;
    private float pathSpeed;
    private float elapsed;
    private float dropTimer;
    private int dropSeed;
    private int cargoIdBase;
    private int cargoSequence;
    /// <summary>
    /// Null when cargoIdBase is negative; NextCargoFloat then uses UnityEngine.Random instead.
    /// </summary>
    private System.Random cargoRandom;
    /// <summary>
    /// Limits an online plane to one shoot-down claim, however many hits arrive.
    /// </summary>
    private bool hitClaimSent;
    private bool exploded;
    private bool dropsRollingMines;
    /// <summary>
    /// +1 for a left-to-right flight, -1 for right-to-left; used to mirror x for angles, motion,
    /// sprite flip and rotation.
    /// </summary>
    private float travelDirection = 1f;

    public static Sprite SharedPlaneSprite => PlaneSprite();
    public static Sprite SharedPlaneGlowSprite => PlaneGlowSprite();

    /// <summary>
    /// Defaults to money cargo, seed 0 and cargo id base -1, so rolls use UnityEngine.Random and
    /// money drops get id -1.
    /// </summary>
    public static SupplyPlane2D Spawn(Vector2 start, Vector2 end, DralalinLocalModeController owner, DestructibleTerrain2D ownerTerrain)
    {
        return Spawn(start, end, owner, ownerTerrain, false);
    }

    public static SupplyPlane2D Spawn(Vector2 start, Vector2 end, DralalinLocalModeController owner, DestructibleTerrain2D ownerTerrain, bool dropRollingMines)
    {
        return Spawn(start, end, owner, ownerTerrain, dropRollingMines, 0, -1);
    }

    public static SupplyPlane2D Spawn(
        Vector2 start,
        Vector2 end,
        DralalinLocalModeController owner,
        DestructibleTerrain2D ownerTerrain,
        bool dropRollingMines,
        int supplyDropSeed,
        int supplyCargoIdBase)
    {
        var gameObject = new GameObject("Supply Plane")
        {
            transform =
            {
                position = start
            }
        };
        // AddComponent runs Awake at once, so the renderers already exist when Configure sets
        // flipX.
        var plane = gameObject.AddComponent<SupplyPlane2D>();
        plane.Configure(start, end, owner, ownerTerrain, dropRollingMines, supplyDropSeed, supplyCargoIdBase);
        return plane;
    }

    /// <summary>
    /// Moves the plane to the given point and explodes it there, so the cargo burst starts from
    /// that point; it does nothing once the plane has exploded.
    /// </summary>
    public void ExplodeFromNetwork(Vector2 position)
    {
        if (exploded)
        {
            return;
        }

        transform.position = position;
        pathPosition = position;
        Explode();
    }

    private void Awake()
    {
        // The kinematic body lets the trigger collider receive trigger events, while the plane
        // itself is moved by setting the transform.
        var kinematicBody = gameObject.AddComponent<Rigidbody2D>();
        kinematicBody.bodyType = RigidbodyType2D.Kinematic;
        kinematicBody.gravityScale = 0f;
        kinematicBody.simulated = true;

        var glowObject = new GameObject("Supply Plane Glow");
        glowObject.transform.SetParent(transform, false);
        glowRenderer = glowObject.AddComponent<SpriteRenderer>();
        glowRenderer.sprite = PlaneGlowSprite();
        // Sort order: glow 71 below plane 72, and the explosion puff at 73 above both.
        glowRenderer.sortingOrder = 71;
        glowRenderer.color = new Color(1f, 1f, 1f, 0.35f);

        spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = PlaneSprite();
        spriteRenderer.sortingOrder = 72;

        var collider = GetComponent<CircleCollider2D>();
        if (collider == null)
        {
            collider = gameObject.AddComponent<CircleCollider2D>();
        }

        collider.isTrigger = true;
        collider.radius = HitRadius;
    }

    private void Configure(
        Vector2 start,
        Vector2 end,
        DralalinLocalModeController owner,
        DestructibleTerrain2D ownerTerrain,
        bool dropRollingMines,
        int supplyDropSeed,
        int supplyCargoIdBase)
    {
        startPosition = start;
        endPosition = end;
        pathPosition = startPosition;
        // Equal x counts as rightward.
        travelDirection = endPosition.x >= startPosition.x ? 1f : -1f;
        // The 0.1 floor keeps the speed positive. With equal start and end x, HasReachedEnd is
        // already true on the first Update, so the plane is destroyed on its first frame.
        pathSpeed = Mathf.Max(0.1f, Mathf.Abs(endPosition.x - startPosition.x) / FlightDuration);
        controller = owner;
        terrain = ownerTerrain;
        dropsRollingMines = dropRollingMines;
        dropSeed = supplyDropSeed;
        cargoIdBase = supplyCargoIdBase;
        cargoSequence = 0;
        // A seed of 0 is replaced by 1.
        cargoRandom = cargoIdBase >= 0 ? new System.Random(dropSeed == 0 ? 1 : dropSeed) : null;
        if (spriteRenderer != null)
        {
            spriteRenderer.flipX = travelDirection < 0f;
        }
        if (glowRenderer != null)
        {
            glowRenderer.flipX = travelDirection < 0f;
        }
        transform.rotation = RotationForCurrentX();
    }

    private void Update()
    {
        if (exploded)
        {
            return;
        }

        // The angle is read in display space, so the y part keeps its sign in both directions;
        // only x is mirrored for leftward flights.
        elapsed += Time.deltaTime;
        var displayDirection = DirectionFromAngle(AngleForCurrentProgress());
        displayDirection.x *= travelDirection;
        pathPosition += displayDirection * (pathSpeed * Time.deltaTime);

        // The bob is added to the transform only, never to pathPosition, so it stays within ±0.04
        // and does not build up. Its period is 2π / 10.5 ≈ 0.6 s.
        var bobOffset = Mathf.Sin(elapsed * BobSpeed) * BobAmplitude;
        transform.position = pathPosition + Vector2.up * bobOffset;
        transform.rotation = RotationForCurrentX();

        // The overlap query runs every frame alongside OnTriggerEnter2D, so it also catches
        // colliders that overlap without a new enter event.
        CheckProjectileHits();

        dropTimer += Time.deltaTime;
        // A loop rather than an if, so a long frame still gets every interval. Example: dropTimer
        // 1.2 gives two rolls and leaves 0.2. A roll consumes a random value even when it drops
        // nothing, which keeps the seeded sequence in step.
        while (dropTimer >= DropInterval)
        {
            dropTimer -= DropInterval;
            var roll = NextCargoFloat();
            if (roll < DropChance)
            {
                DropCargo(Vector2.zero, 0.2f);
            }
        }

        // Only the x of the end point is compared; the flight's height comes from the angle
        // profile.
        if (HasReachedEnd() || elapsed >= FlightDuration + 1.2f)
        {
            Destroy(gameObject);
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryHandleProjectileHit(other);
    }

    /// <summary>
    /// Stops at the first collider that TryHandleProjectileHit accepts, and clears each entry it
    /// reads from the shared buffer.
    /// </summary>
    private void CheckProjectileHits()
    {
        if (exploded)
        {
            return;
        }

        ContactFilter2D filter = new ContactFilter2D().NoFilter();
        var hitCount = Physics2D.OverlapCircle(transform.position, HitRadius, filter, ProjectileHitBuffer);
        for (var i = 0; i < hitCount; i++)
        {
            var collider = ProjectileHitBuffer[i];
            ProjectileHitBuffer[i] = null;

            if (collider == null || collider.transform == transform)
            {
                continue;
            }

            if (TryHandleProjectileHit(collider))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns true when the hit was taken, and CheckProjectileHits then stops scanning. Objects
    /// named "Supply Rolling Mine", the name DropRollingMine gives, are ignored, so the plane's own
    /// mines cannot shoot it down.
    /// </summary>
    private bool TryHandleProjectileHit(Collider2D other)
    {
        if (exploded || other == null)
        {
            return false;
        }

        var projectile = other.GetComponentInParent<TerrainProjectile2D>();
        var fragment = other.GetComponentInParent<DeathsHeadFragment2D>();
        if (projectile != null && projectile.gameObject.name == "Supply Rolling Mine")
        {
            return false;
        }
        if (projectile == null && fragment == null)
        {
            return false;
        }

        // When the collider has both components, the projectile's owner is used.
        var ownerId = projectile != null ? projectile.OwnerParticipantId : fragment.OwnerParticipantId;
        // In an online match the plane is not exploded here. The host ignores hits from
        // projectiles it does not own, and otherwise a single claim is sent and the projectile is
        // removed.
        if (OnlineMatchRuntime.HasPendingOnlineMatch && controller != null)
        {
            if (controller.IsOnlineHostAuthority() && ownerId != OnlineMatchRuntime.LocalPlayerId)
            {
                return false;
            }

            if (!hitClaimSent)
            {
                hitClaimSent = true;
                OnlineBattleSession.TryClaimSupplyPlaneShotDown(ownerId, transform.position);
            }
            if (projectile != null)
            {
                projectile.Explode(transform.position);
                projectile.Despawn();
            }

            return true;
        }

        // Destroy in Explode is deferred to the end of the frame, so transform.position is still
        // valid for projectile.Explode afterwards.
        controller?.AwardSupplyPlaneShotDown(ownerId);
        Explode();
        if (projectile != null)
        {
            projectile.Explode(transform.position);
            projectile.Despawn();
        }
        return true;
    }

    /// <summary>
    /// Sets exploded first, so Update and any later hit do nothing. For each piece of cargo the
    /// velocity is rolled before the offset, and a seeded burst depends on that order: money uses
    /// one value for velocity and two for offset, mines use two and two.
    /// </summary>
    private void Explode()
    {
        exploded = true;
        SpawnExplosionPuff(transform.position);
        var cargo = dropsRollingMines ? RollingMineBurstDropCount : BurstDropCount;
        for (var i = 0; i < cargo; i++)
        {
            var velocity = dropsRollingMines
                ? RollingMineBurstVelocity(i, cargo)
                : MoneyBurstVelocity(i, cargo);
            var offset = dropsRollingMines
                ? NextCargoInsideUnitCircle() * 0.22f
                : new Vector2(NextCargoRange(-0.12f, 0.12f), NextCargoRange(-0.06f, 0.08f));
            DropCargo(velocity, 1f, offset);
        }
        Destroy(gameObject);
    }

    /// <summary>
    /// Spreads x evenly and rolls y. Example with 5 pieces: x is -2.6, -1.3, 0, 1.3, 2.6. A single
    /// piece gets x 0.
    /// </summary>
    private Vector2 MoneyBurstVelocity(int index, int count)
    {
        return new Vector2(
            Mathf.Lerp(-2.6f, 2.6f, count <= 1 ? 0.5f : (float)index / (count - 1)),
            NextCargoRange(-0.15f, 0.35f));
    }

    /// <summary>
    /// Example: index 3 of 10 gives t = 3/9, so the base x is -5.4 + 10.8 / 3 = -1.8, before jitter
    /// of ±0.75. Even indices get 0.9 more upward speed.
    /// </summary>
    private Vector2 RollingMineBurstVelocity(int index, int count)
    {
        var t = count <= 1 ? 0.5f : (float)index / (count - 1);
        var horizontal = Mathf.Lerp(-5.4f, 5.4f, t) + NextCargoRange(-0.75f, 0.75f);
        var upward = NextCargoRange(1.2f, 3.4f);
        if ((index & 1) == 0)
        {
            upward += 0.9f;
        }

        return new Vector2(horizontal, upward);
    }

    private void DropCargo(Vector2 initialVelocity, float inertiaSeconds)
    {
        DropCargo(initialVelocity, inertiaSeconds, Vector2.zero);
    }

    /// <summary>
    /// Mines ignore inertiaSeconds and take no cargo id, so ids advance only for money drops.
    /// </summary>
    private void DropCargo(Vector2 initialVelocity, float inertiaSeconds, Vector2 offset)
    {
        var position = (Vector2)transform.position + offset;

        if (dropsRollingMines)
        {
            DropRollingMine(position, initialVelocity);
            return;
        }

        SupplyMoneyDrop2D.Spawn(position, initialVelocity, inertiaSeconds, controller, terrain, NextCargoId());
    }

    /// <summary>
    /// Static, so the spin-direction fallback below uses UnityEngine.Random even when the plane is
    /// seeded.
    /// </summary>
    private static void DropRollingMine(Vector2 position, Vector2 initialVelocity)
    {
        var mineObject = new GameObject("Supply Rolling Mine")
        {
            transform =
            {
                position = position,
                localScale = Vector3.one * RollingMineRadius * 2f
            }
        };

        var renderer = mineObject.AddComponent<SpriteRenderer>();
        renderer.sprite = RollingMineSprite();
        renderer.color = Color.white;
        renderer.sortingOrder = 10;

        var body = mineObject.AddComponent<Rigidbody2D>();
        var collider = mineObject.AddComponent<CircleCollider2D>();
        var projectile = mineObject.AddComponent<TerrainProjectile2D>();
        projectile.PrepareForReuse();

        body.mass = RollingMineMass;
        body.gravityScale = RollingMineGravityScale;
        body.linearDamping = RollingMineLinearDamping;
        body.angularDamping = RollingMineAngularDamping;
        body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        // Adds a small downward push to the given velocity.
        body.linearVelocity = initialVelocity + Vector2.down * 0.4f;
        // Mathf.Sign returns 1 for 0. A mine moving right gets a negative, clockwise spin, which
        // matches rolling in that direction.
        var directionSign = Mathf.Approximately(body.linearVelocity.x, 0f) ? Random.Range(-1f, 1f) : body.linearVelocity.x;
        body.angularVelocity = -Mathf.Sign(directionSign) * 240f;

        collider.isTrigger = false;
        // The radius is local and scales with the transform, so the world radius is
        // RollingMineRadius.
        collider.radius = RollingMineRadius / mineObject.transform.localScale.x;
        // The shared material has high friction and no bounce.
        collider.sharedMaterial = RollingMinePhysicsMaterial();

        // Crater radius 0.32, direct hit 50 damage, blast 30.
        projectile.Configure(RollingMineCraterRadius, false, null);
        projectile.ConfigureTerrainHitBehavior(false, false, false);
        projectile.ConfigureDamage(RollingMineDirectHitDamage, RollingMineBlastDamage);
        projectile.SetDeferDirectHitWhileShielded(true);
        projectile.SetImpactSmokeEnabled(true);
        // The same clip and volume fill both sound slots.
        projectile.ConfigureSoundEffects(
            RollingMineHitSound(),
            RollingMineHitSoundVolume,
            RollingMineHitSound(),
            RollingMineHitSoundVolume,
            null,
            0f);
    }

    /// <summary>
    /// Example: base 100 gives ids 100, 101, 102 for successive money drops; a negative base always
    /// gives -1.
    /// </summary>
    private int NextCargoId()
    {
        return cargoIdBase < 0 ? -1 : cargoIdBase + cargoSequence++;
    }

    private float NextCargoFloat()
    {
        // UnityEngine.Random.value can return 1, while NextDouble stays below 1.
        return cargoRandom == null ? Random.value : (float)cargoRandom.NextDouble();
    }

    private float NextCargoRange(float min, float max)
    {
        return Mathf.Lerp(min, max, NextCargoFloat());
    }

    private Vector2 NextCargoInsideUnitCircle()
    {
        var angle = NextCargoRange(0f, Mathf.PI * 2f);
        // The square root of the radius spreads points evenly over the disc's area instead of
        // bunching them at the centre. The angle is rolled first, then the radius.
        var radius = Mathf.Sqrt(NextCargoFloat());
        return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
    }

    private static Vector2 DirectionFromAngle(float degrees)
    {
        var radians = degrees * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    private float AngleForCurrentProgress()
    {
        // Example: a leftward flight from x 10 to -10 sees display x run from -10 to 10 and uses
        // the same turn points.
        return AngleForProgressX(pathPosition.x * travelDirection);
    }

    /// <summary>
    /// Piecewise profile: ease from EntryAngle at the start to level at FirstTurnX, hold level
    /// until ReturnStartX, then ease up to ExitAngle at the end. InverseLerp clamps, so a start
    /// already past a turn point does not overshoot. Example: start display x -10 and x = -6.75
    /// give t 0.5, smoothed to 0.5, so the angle is -10°.
    /// </summary>
    private float AngleForProgressX(float x)
    {
        var startDisplayX = startPosition.x * travelDirection;
        var endDisplayX = endPosition.x * travelDirection;
        if (x <= FirstTurnX)
        {
            var firstTurnT = Mathf.InverseLerp(startDisplayX, FirstTurnX, x);
            return Mathf.Lerp(EntryAngle, LevelAngle, SmoothAngleT(firstTurnT));
        }

        if (x < ReturnStartX)
        {
            return LevelAngle;
        }

        if (x < endDisplayX)
        {
            var exitT = Mathf.InverseLerp(ReturnStartX, endDisplayX, x);
            return Mathf.Lerp(LevelAngle, ExitAngle, SmoothAngleT(exitT));
        }

        return ExitAngle;
    }

    private Quaternion RotationForCurrentX()
    {
        // Multiplying by travelDirection matches the flipped sprite. On a leftward flight, entry
        // -20 becomes +20 about z, which turns the left-facing nose downward.
        return Quaternion.Euler(0f, 0f, AngleForCurrentProgress() * travelDirection);
    }

    private bool HasReachedEnd()
    {
        return travelDirection > 0f ? pathPosition.x >= endPosition.x : pathPosition.x <= endPosition.x;
    }

    /// <summary>
    /// Smoothstep. Example: t 0.25 gives 0.0625 × 2.5 = 0.15625, and the curve is flat at 0 and 1.
    /// </summary>
    private static float SmoothAngleT(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// One burst of 34 particles with no continuous emission. World space keeps them still while
    /// the puff lives, and the 1.2 s destroy delay outlasts the longest particle lifetime of 0.42
    /// s.
    /// </summary>
    private static void SpawnExplosionPuff(Vector2 position)
    {
        var puffObject = new GameObject("Supply Plane Explosion");
        puffObject.transform.position = position;

        var particles = puffObject.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.45f, 1.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.28f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.92f, 0.92f, 1f, 0.78f),
            new Color(0.44f, 0.46f, 0.68f, 0.45f));
        main.loop = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = particles.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[]
        {
            new ParticleSystem.Burst(0f, 34)
        });

        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.24f;

        var renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.sortingOrder = 73;
        // A new material is created for each explosion and destroyed with the puff. Shader.Find
        // needs "Sprites/Default" to be available in the build.
        renderer.material = new Material(Shader.Find("Sprites/Default"));

        Destroy(puffObject, 1.2f);
        Destroy(renderer.material, 1.2f);
    }

    /// <summary>
    /// The cached sprites use Unity's overloaded null check, so a sprite that has been destroyed is
    /// rebuilt on the next call.
    /// </summary>
    private static Sprite PlaneSprite()
    {
        if (planeSprite != null)
        {
            return planeSprite;
        }

        planeSprite = CreatePlaneSprite(false);
        return planeSprite;
    }

    private static Sprite PlaneGlowSprite()
    {
        if (planeGlowSprite != null)
        {
            return planeGlowSprite;
        }

        planeGlowSprite = CreatePlaneSprite(true);
        return planeGlowSprite;
    }

    private static Sprite RollingMineSprite()
    {
        if (rollingMineSprite != null)
        {
            return rollingMineSprite;
        }

        // 24 px at 24 pixels per unit makes the sprite one unit wide before localScale. Outside
        // radius 11.2 is transparent. Inside it, a white cross four pixels wide (x or y 10 to 13)
        // and a white core of radius 3.4 sit on orange.
        var texture = new Texture2D(24, 24, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point
        };
        var center = new Vector2(11.5f, 11.5f);
        var baseColor = new Color(1f, 0.45f, 0.04f, 1f);

        for (var y = 0; y < texture.height; y++)
        {
            for (var x = 0; x < texture.width; x++)
            {
                var distance = Vector2.Distance(new Vector2(x, y), center);
                if (distance > 11.2f)
                {
                    texture.SetPixel(x, y, Color.clear);
                    continue;
                }

                var crossBeam = Mathf.Abs(x - 11.5f) <= 2f || Mathf.Abs(y - 11.5f) <= 2f;
                var core = distance < 3.4f;
                texture.SetPixel(x, y, crossBeam || core ? Color.white : baseColor);
            }
        }

        texture.Apply();
        rollingMineSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            texture.width);
        return rollingMineSprite;
    }

    private static PhysicsMaterial2D RollingMinePhysicsMaterial()
    {
        if (rollingMinePhysicsMaterial != null)
        {
            return rollingMinePhysicsMaterial;
        }

        rollingMinePhysicsMaterial = new PhysicsMaterial2D("Supply Rolling Mine Physics")
        {
            friction = 1.6f,
            bounciness = 0f
        };
        return rollingMinePhysicsMaterial;
    }

    private static AudioClip RollingMineHitSound()
    {
        if (rollingMineHitSound != null)
        {
            return rollingMineHitSound;
        }

        rollingMineHitSound = PlayerCannon2D.SharedProjectileDirectHitClip();
        return rollingMineHitSound;
    }

    /// <summary>
    /// 80×48 px at 80 pixels per unit is 1 × 0.6 units. The glow version grows each shape by 5 px
    /// on every side, is drawn translucent and uses bilinear filtering so it reads as a soft halo
    /// behind the plane.
    /// </summary>
    private static Sprite CreatePlaneSprite(bool glow)
    {
        var texture = new Texture2D(80, 48, TextureFormat.RGBA32, false)
        {
            filterMode = glow ? FilterMode.Bilinear : FilterMode.Point
        };
        var clear = new Color(1f, 1f, 1f, 0f);
        for (var y = 0; y < texture.height; y++)
        {
            for (var x = 0; x < texture.width; x++)
            {
                texture.SetPixel(x, y, clear);
            }
        }

        var body = Color.white;
        var glowBoost = glow ? 5 : 0;
        var plane = glow ? new Color(1f, 1f, 1f, 0.42f) : body;
        DrawFilledRect(texture, 7 - glowBoost, 19 - glowBoost, 18 + glowBoost * 2, 10 + glowBoost * 2, plane);
        DrawFilledRect(texture, 24 - glowBoost, 20 - glowBoost, 44 + glowBoost * 2, 8 + glowBoost * 2, plane);
        DrawFilledTriangle(texture, new Vector2Int(41, 28 + glowBoost), new Vector2Int(26 - glowBoost, 45), new Vector2Int(26 - glowBoost, 28 - glowBoost), plane);
        DrawFilledTriangle(texture, new Vector2Int(41, 19 - glowBoost), new Vector2Int(26 - glowBoost, 2), new Vector2Int(26 - glowBoost, 20 + glowBoost), plane);
        DrawFilledTriangle(texture, new Vector2Int(67 - glowBoost, 19 - glowBoost), new Vector2Int(76 + glowBoost, 24), new Vector2Int(67 - glowBoost, 29 + glowBoost), plane);
        DrawFilledRect(texture, 62 - glowBoost, 21 - glowBoost, 10 + glowBoost * 2, 6 + glowBoost * 2, plane);

        texture.Apply();

        return Sprite.Create(
            texture,
            new Rect(0f, 0f, 80f, 48f),
            new Vector2(0.5f, 0.5f),
            80f);
    }

    /// <summary>
    /// Fills [x, x+width) × [y, y+height) from the bottom-left. Coordinates are not clamped here,
    /// so callers keep rectangles inside the texture.
    /// </summary>
    private static void DrawFilledRect(Texture2D texture, int x, int y, int width, int height, Color color)
    {
        for (var yy = y; yy < y + height; yy++)
        {
            for (var xx = x; xx < x + width; xx++)
            {
                texture.SetPixel(xx, yy, color);
            }
        }
    }

    /// <summary>
    /// The bounding box is clamped to the texture. A pixel is filled when all three edge values
    /// share the triangle's sign, so either winding works, and pixels lying exactly on an edge are
    /// included.
    /// </summary>
    private static void DrawFilledTriangle(Texture2D texture, Vector2Int a, Vector2Int b, Vector2Int c, Color color)
    {
        var minX = Mathf.Max(0, Mathf.Min(a.x, Mathf.Min(b.x, c.x)));
        var maxX = Mathf.Min(texture.width - 1, Mathf.Max(a.x, Mathf.Max(b.x, c.x)));
        var minY = Mathf.Max(0, Mathf.Min(a.y, Mathf.Min(b.y, c.y)));
        var maxY = Mathf.Min(texture.height - 1, Mathf.Max(a.y, Mathf.Max(b.y, c.y)));
        var area = Edge(a, b, c);

        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                var p = new Vector2Int(x, y);
                var w0 = Edge(b, c, p);
                var w1 = Edge(c, a, p);
                var w2 = Edge(a, b, p);
                var insideClockwise = area >= 0f && w0 >= 0f && w1 >= 0f && w2 >= 0f;
                var insideCounterClockwise = area < 0f && w0 <= 0f && w1 <= 0f && w2 <= 0f;
                if (insideClockwise || insideCounterClockwise)
                {
                    texture.SetPixel(x, y, color);
                }
            }
        }
    }

    /// <summary>
    /// Twice the signed area of a, b, c; its sign tells which side of line ab point c lies on.
    /// </summary>
    private static float Edge(Vector2Int a, Vector2Int b, Vector2Int c)
    {
        return (c.x - a.x) * (b.y - a.y) - (c.y - a.y) * (b.x - a.x);
    }
}
