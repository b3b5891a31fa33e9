/*
 * Runs a drone projectile that is thrown under physics until it hits something or falls to KillY,
 * then rises to hover and fires instant hitscan shots at the nearest visible player tank. When its
 * own TankHealth2D dies, it falls in a spinning crash, scattering shots and smoke, until a
 * collision or KillY makes it explode and return to the pool. Online drones register under an
 * "ownerId:syncId" key in static maps shared by all instances. Destroy messages for a key that is
 * not yet registered are queued until Launch registers it. Crash direction, lift and fire offset
 * come from a hash of that key, so every peer computes the same crash.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(SpriteRenderer))]
[RequireComponent(typeof(TankHealth2D))]
public sealed class DeathDrone2D : MonoBehaviour
{
    const int MaxHp = 30;
    const int BulletDamage = 2;
    const float FireInterval = 0.12f;
    const float RiseSpeed = 1.7f;
    const float FireRange = 16f;
    /// <summary>
    /// Used alongside the physics collision-ignore with the owner, so that the owner's tank cannot
    /// deploy the drone right after launch.
    /// </summary>
    const float OwnerGraceDuration = 0.3f;
    /// <summary>
    /// Ends both phases: a flying drone deploys on reaching it, and a crashing drone explodes.
    /// </summary>
    const float KillY = -6f;
    const int CrashImpactDamage = 40;
    const float CrashHorizontalSpeed = 2.8f;
    const float CrashGravityScale = .48f;
    const float CrashAngularSpeed = 760f;
    const float CrashFireInterval = .08f;
    const float CrashSmokeInterval = .08f;
    const float CrashScatterRange = 9f;
    /// <summary>
    /// Flying, Rising and Active run in that order; Crashing can start from any of them, and only
    /// Destroyed makes Update do nothing.
    /// </summary>
    enum State { Flying, Rising, Active, Crashing, Destroyed }

    Rigidbody2D body;
    CircleCollider2D hitCollider;
    SpriteRenderer spriteRenderer;
    TankHealth2D health;
    TankHealth2D owner;
    /// <summary>
    /// When empty, the drone is local only: it is never registered, damage is applied directly, and
    /// crash motion is random.
    /// </summary>
    string ownerParticipantId = "";
    AudioClip directHitSound;
    float directHitSoundVolume = 1f;
    float fireTimer;
    float crashFireTimer;
    float crashSmokeTimer;
    float initialCrashFireDelay;
    float crashDirection = 1f;
    float crashLiftSpeed = .7f;
    float launchTime;
    float targetY;
    int projectileSyncId = -1;
    bool registeredNetworkIdentity;
    /// <summary>
    /// Set after a successful report or on a network crash, so that a death is never reported
    /// twice.
    /// </summary>
    bool destructionReported;
    State state;
    /// <summary>
    /// Reused buffer for line-of-sight rays; a ray that crosses more than 32 colliders only has its
    /// first 32 hits seen.
    /// </summary>
    readonly RaycastHit2D[] sightHits = new RaycastHit2D[32];
    static readonly Dictionary<string, DeathDrone2D> SyncedDrones = new Dictionary<string, DeathDrone2D>();
    /// <summary>
    /// Holds destroy positions that arrived before the matching drone was registered;
    /// ApplyPendingDestroyedState consumes them.
    /// </summary>
    static readonly Dictionary<string, Vector2> PendingDestroyedDrones = new Dictionary<string, Vector2>();
    LineRenderer tracer;
    float tracerHideAt;
    static Sprite droneSprite;

    void Awake()
    {
        EnsureComponents();
        // Awake and OnEnable both subscribe, so each unsubscribes first to keep exactly one
        // handler attached.
        health.Died -= HandleDied;
        health.Died += HandleDied;
    }

    void OnEnable()
    {
        EnsureComponents();
        health.Died -= HandleDied;
        health.Died += HandleDied;
    }

    void OnDisable()
    {
        // A disabled, pooled drone must drop its key so that network destroys are queued rather
        // than sent to an idle object.
        UnregisterNetworkIdentity();
        if (health != null) health.Died -= HandleDied;
        HideTracer();
    }

    /// <summary>
    /// Resets every piece of per-flight state for a reused pool object. The ids must be set before
    /// ResolveCrashMotion hashes them, and registration must happen before
    /// ApplyPendingDestroyedState, which checks the registration flag.
    /// </summary>
    public void Launch(TankHealth2D ownerTank, string ownerId, Vector2 velocity, AudioClip hitSound, float hitVolume, int syncId)
    {
        EnsureComponents();
        UnregisterNetworkIdentity();
        owner = ownerTank;
        ownerParticipantId = ownerId ?? "";
        projectileSyncId = syncId;
        destructionReported = false;
        directHitSound = hitSound;
        directHitSoundVolume = hitVolume;
        ResolveCrashMotion();
        // A random starting phase keeps several drones from firing on the same frames.
        fireTimer = Random.Range(0f, FireInterval);
        crashFireTimer = 0f;
        crashSmokeTimer = 0f;
        launchTime = Time.time;
        state = State.Flying;
        targetY = transform.position.y;
        health.SetMaxHealth(MaxHp, true);
        health.SetBurnOnDeath(false);

        body.simulated = true;
        body.bodyType = RigidbodyType2D.Dynamic;
        body.gravityScale = 1.3f;
        body.mass = .25f;
        body.linearDamping = 0f;
        body.angularDamping = .6f;
        body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        body.linearVelocity = velocity;
        body.angularVelocity = 0f;
        hitCollider.enabled = true;
        hitCollider.isTrigger = false;
        hitCollider.radius = .11f;
        hitCollider.offset = Vector2.zero;
        // Turns off physics contacts with the owner's colliders during flight; Deploy and
        // BeginCrash turn them back on.
        IgnoreOwnerColliders(true);
        spriteRenderer.enabled = true;
        spriteRenderer.sprite = CreateDroneSprite();
        spriteRenderer.color = Color.white;
        spriteRenderer.sortingOrder = 12;
        transform.localScale = Vector3.one * .42f;

        HideTracer();
        RegisterNetworkIdentity();
        ApplyPendingDestroyedState();
    }

    public void DespawnImmediate()
    {
        UnregisterNetworkIdentity();
        state = State.Destroyed;
        // Returns the drone to the pool without effects and without reporting its destruction.
        PooledProjectile2D.Return(gameObject);
    }

    public static void ApplyNetworkDestroyed(string ownerId, int syncId, Vector2 position)
    {
        string key = BuildNetworkKey(ownerId, syncId);
        // The null check also covers a drone object that Unity has destroyed but that is still
        // listed under its key.
        if (!SyncedDrones.TryGetValue(key, out DeathDrone2D drone) || drone == null)
        {
            PendingDestroyedDrones[key] = position;
            return;
        }
        drone.BeginCrashFromNetwork(position);
    }

    public static void ClearDroneState()
    {
        // Live drones keep their registration flag, so their later Remove calls simply find
        // nothing.
        SyncedDrones.Clear();
        PendingDestroyedDrones.Clear();
    }

    void Update()
    {
        if (state == State.Destroyed) return;
        if (Time.time >= tracerHideAt) HideTracer();

        if (state == State.Flying)
        {
            // Because y is at most -3 here, targetY becomes y + 4.5; for example, -6 gives -1.5.
            if (transform.position.y <= KillY) Deploy(transform.position);
            return;
        }

        if (state == State.Crashing)
        {
            UpdateCrash();
            return;
        }

        if (state == State.Rising)
        {
            Vector3 position = transform.position;
            position.y = Mathf.MoveTowards(position.y, targetY, RiseSpeed * Time.deltaTime);
            transform.position = position;
            // Once within 0.01 of the target height, the drone becomes Active and falls through to
            // fire in the same frame.
            if (Mathf.Abs(position.y - targetY) <= .01f) state = State.Active;
        }

        if (state == State.Active) FireTimerTick();
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision.collider == null) return;
        if (state == State.Crashing)
        {
            HandleCrashCollision(collision);
            return;
        }
        if (state != State.Flying) return;
        // Skips the owner's tank only within 0.3 seconds of launch; later contacts with the owner
        // deploy the drone like any other hit.
        if (owner != null && collision.collider.GetComponentInParent<TankHealth2D>() == owner && Time.time - launchTime < OwnerGraceDuration) return;

        Vector2 impactPoint = collision.contactCount > 0 ? collision.GetContact(0).point : (Vector2)transform.position;
        Deploy(impactPoint);
    }

    void Deploy(Vector2 impactPoint)
    {
        state = State.Rising;
        transform.position = new Vector3(impactPoint.x, impactPoint.y, transform.position.z);
        // An impact at -2 hovers at 1.5, while an impact at -4 is below -3 and hovers at 0.5.
        targetY = impactPoint.y + (impactPoint.y <= -3f ? 4.5f : 3.5f);
        body.linearVelocity = Vector2.zero;
        body.angularVelocity = 0f;
        body.gravityScale = 0f;
        // Rising writes the transform directly, so the kinematic body with zero velocity keeps
        // physics from fighting it.
        body.bodyType = RigidbodyType2D.Kinematic;
        body.simulated = true;
        IgnoreOwnerColliders(false);
    }

    void FireTimerTick()
    {
        // Carries the remainder over, so a 0.1 s frame with 0.05 left gives -0.05 + 0.12 = 0.07,
        // and at most one shot fires per frame.
        fireTimer -= Time.deltaTime;
        if (fireTimer > 0f) return;
        // The interval restarts even without a target, so the drone searches every 0.12 s.
        fireTimer += FireInterval;
        TankHealth2D target = FindNearestVisibleEnemy(out Vector2 targetPoint);
        if (target == null) return;
        BattleSoundEffect2D.PlayOneShot(
            directHitSound,
            targetPoint,
            directHitSoundVolume,
            Random.Range(.95f, 1.08f));
        // When the online session accepts the damage report, local damage is skipped; if it
        // refuses, the shot falls through to TakeDamage.
        if (!string.IsNullOrEmpty(ownerParticipantId) && OnlineBattleSession.TryReportProjectileDamage(ownerParticipantId, target, BulletDamage))
        {
            ShowTracer(transform.position, targetPoint);
            return;
        }
        target.TakeDamage(BulletDamage, owner);
        ShowTracer(transform.position, targetPoint);
    }

    void BeginCrash()
    {
        state = State.Crashing;
        IgnoreOwnerColliders(false);
        if (hitCollider != null)
        {
            hitCollider.enabled = true;
            hitCollider.isTrigger = false;
            hitCollider.radius = .13f;
        }
        if (spriteRenderer != null)
        {
            spriteRenderer.enabled = true;
            spriteRenderer.color = new Color(1f, .72f, .28f, 1f);
        }
        body.simulated = true;
        body.bodyType = RigidbodyType2D.Dynamic;
        body.gravityScale = CrashGravityScale;
        body.linearDamping = 0f;
        body.angularDamping = .03f;
        body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        // Moves 2.8 units per second sideways in crashDirection with a 0.25 to 1.15 lift, and
        // spins at 760 degrees per second with the sign opposite to the direction.
        body.linearVelocity = new Vector2(crashDirection * CrashHorizontalSpeed, crashLiftSpeed);
        body.angularVelocity = -crashDirection * CrashAngularSpeed;
        // Spreads the first scatter shot by a per-drone offset of 0 to 0.08 s.
        crashFireTimer = initialCrashFireDelay;
        crashSmokeTimer = 0f;
    }

    void UpdateCrash()
    {
        // Smoke and scatter shots use separate accumulating timers; each fires at most once per
        // frame.
        crashSmokeTimer -= Time.deltaTime;
        if (crashSmokeTimer <= 0f)
        {
            crashSmokeTimer += CrashSmokeInterval;
            SmokeEffect2D.SpawnProjectileTrail(transform.position, .045f);
        }
        crashFireTimer -= Time.deltaTime;
        if (crashFireTimer <= 0f)
        {
            crashFireTimer += CrashFireInterval;
            ScatterCrashBullet();
        }
        if (transform.position.y <= KillY)
            CrashExplode(transform.position);
    }

    void ScatterCrashBullet()
    {
        // The angle spans 270 degrees, straight down, plus or minus 65, so shots spray below the
        // drone.
        Vector2 direction = DirectionFromAngle(Random.Range(205f, 335f));
        Vector2 origin = transform.position;
        var hits = Physics2D.RaycastAll(origin, direction, CrashScatterRange);
        Vector2 impact = origin + direction * CrashScatterRange;
        for (int i = 0; i < hits.Length; i++)
        {
            Collider2D collider = hits[i].collider;
            if (collider == null || collider == hitCollider || collider.isTrigger) continue;
            TankHealth2D victim = collider.GetComponentInParent<TankHealth2D>();
            // The drone itself, its owner and tanks that are not players are passed through;
            // terrain stops the shot at the hit point and nobody is damaged.
            if (victim == health || victim == owner || !IsPlayerTarget(victim))
            {
                if (victim == null && IsTerrainCollider(collider))
                {
                    impact = hits[i].point;
                    break;
                }
                continue;
            }
            // The first player tank along the ray takes the hit and ends the scan.
            impact = hits[i].point;
            BattleSoundEffect2D.PlayOneShot(
                directHitSound,
                impact,
                directHitSoundVolume,
                Random.Range(.95f, 1.08f));
            if (!string.IsNullOrEmpty(ownerParticipantId) && OnlineBattleSession.TryReportProjectileDamage(ownerParticipantId, victim, BulletDamage))
                break;
            victim.TakeDamage(BulletDamage, owner);
            break;
        }
        // The tracer is drawn even on a miss, reaching the full 9 units.
        ShowTracer(origin, impact);
    }

    void HandleCrashCollision(Collision2D collision)
    {
        Vector2 point = collision.contactCount > 0 ? collision.GetContact(0).point : (Vector2)transform.position;
        TankHealth2D victim = collision.collider.GetComponentInParent<TankHealth2D>();
        // Unlike scatter shots, the owner is not excluded here, so a crash can hit the owner's own
        // tank for 40.
        if (victim != health && IsPlayerTarget(victim))
        {
            BattleSoundEffect2D.PlayOneShot(
                directHitSound,
                point,
                directHitSoundVolume,
                Random.Range(.95f, 1.08f));
            if (string.IsNullOrEmpty(ownerParticipantId) || !OnlineBattleSession.TryReportProjectileDamage(ownerParticipantId, victim, CrashImpactDamage))
                victim.TakeDamage(CrashImpactDamage, owner);
        }
        // Any collision ends the crash, whether or not a tank was hit.
        CrashExplode(point);
    }

    void CrashExplode(Vector2 position)
    {
        // Both a collision and the KillY check can reach this method in the same frame; the guard
        // lets only the first explode and return the object.
        if (state == State.Destroyed) return;
        state = State.Destroyed;
        UnregisterNetworkIdentity();
        TankExplosionEffect2D.Spawn(position, .7f);
        SmokeEffect2D.SpawnImpact(position, .55f);
        PooledProjectile2D.Return(gameObject);
    }

    TankHealth2D FindNearestVisibleEnemy(out Vector2 targetPoint)
    {
        targetPoint = Vector2.zero;
        // Searches every TankHealth2D in the scene on each shot. A candidate must be within 16
        // units (squared, 256) and closer than the best so far before its costlier line-of-sight
        // raycast runs.
        var tanks = FindObjectsByType<TankHealth2D>(FindObjectsSortMode.None);
        TankHealth2D target = null;
        float best = float.MaxValue;
        Vector2 origin = transform.position;
        for (int i = 0; i < tanks.Length; i++)
        {
            TankHealth2D candidate = tanks[i];
            if (candidate == owner || candidate == health || !IsPlayerTarget(candidate)) continue;
            Vector2 candidatePoint = ResolveTargetPoint(candidate);
            float sqrDistance = (candidatePoint - origin).sqrMagnitude;
            if (sqrDistance > FireRange * FireRange || sqrDistance >= best || !HasLineOfSight(candidate, candidatePoint)) continue;
            target = candidate;
            targetPoint = candidatePoint;
            best = sqrDistance;
        }
        return target;
    }

    Vector2 ResolveTargetPoint(TankHealth2D target)
    {
        var collider = target.GetComponentInChildren<Collider2D>();
        // Aims at the centre of the first collider, which can be on the tank itself or a child,
        // and falls back to the transform position.
        return collider != null ? (Vector2)collider.bounds.center : (Vector2)target.transform.position;
    }

    bool HasLineOfSight(TankHealth2D target, Vector2 targetPoint)
    {
        Vector2 origin = transform.position;
        Vector2 toTarget = targetPoint - origin;
        float distance = toTarget.magnitude;
        // Within 0.01 units the direction is undefined, so the target counts as visible.
        if (distance <= .01f) return true;
        Vector2 direction = toTarget / distance;
        // NoFilter also returns triggers, which the loop skips.
        int count = Physics2D.Raycast(origin, direction, new ContactFilter2D().NoFilter(), sightHits, distance);
        for (int i = 0; i < count; i++)
        {
            Collider2D collider = sightHits[i].collider;
            if (collider == null || collider == hitCollider || collider.isTrigger) continue;
            var blockingHealth = collider.GetComponentInParent<TankHealth2D>();
            // The drone and its owner never block the shot.
            if (blockingHealth == health || blockingHealth == owner) continue;
            bool terrain = collider.GetComponentInParent<DestructibleTerrain2D>() != null ||
                collider.GetComponentInParent<TerrainDamageReceiver2D>() != null ||
                collider.GetComponentInParent<BottomGround2D>() != null;
            // Only terrain blocks sight; other tanks and props in the way do not.
            if (terrain) return false;
        }
        return true;
    }

    static bool IsTerrainCollider(Collider2D collider)
    {
        return collider.GetComponentInParent<DestructibleTerrain2D>() != null
            || collider.GetComponentInParent<TerrainDamageReceiver2D>() != null
            || collider.GetComponentInParent<BottomGround2D>() != null;
    }

    static bool IsPlayerTarget(TankHealth2D candidate)
    {
        // Only live tanks with a PlayerInputAuthority2D count, and neither kind of drone qualifies
        // even if it has one.
        return candidate != null
            && !candidate.IsDead
            && candidate.GetComponent<PlayerInputAuthority2D>() != null
            && candidate.GetComponent<DeathDrone2D>() == null
            && candidate.GetComponent<JammerDrone2D>() == null;
    }

    void HandleDied(TankHealth2D victim, TankHealth2D killer)
    {
        // Ignores a death event that arrives after the drone has exploded.
        if (state == State.Destroyed) return;
        ReportDestroyed();
        BeginCrash();
    }

    void BeginCrashFromNetwork(Vector2 position)
    {
        if (state == State.Destroyed || state == State.Crashing) return;
        transform.position = new Vector3(position.x, position.y, transform.position.z);
        // Marks the destruction as already known, so a later local death is not reported back.
        destructionReported = true;
        BeginCrash();
    }

    void ReportDestroyed()
    {
        // Unregistered, offline drones never report. If the session refuses the report, the flag
        // stays false.
        if (destructionReported || !registeredNetworkIdentity) return;
        destructionReported = OnlineBattleSession.TryReportDroneDestroyed(
            ownerParticipantId, projectileSyncId, false, transform.position);
    }

    void ShowTracer(Vector2 start, Vector2 end)
    {
        EnsureTracer();
        if (tracer == null) return;
        tracer.enabled = true;
        tracer.positionCount = 2;
        tracer.SetPosition(0, new Vector3(start.x, start.y, transform.position.z));
        tracer.SetPosition(1, new Vector3(end.x, end.y, transform.position.z));
        // The tracer lasts 0.04 s; Update hides it once Time.time passes this.
        tracerHideAt = Time.time + .04f;
    }

    void HideTracer()
    {
        if (tracer != null) tracer.enabled = false;
    }

    void EnsureTracer()
    {
        if (tracer != null) return;
        // Reuses a child with this name when one exists, so repeated setup on a pooled object does
        // not stack tracer objects.
        var existing = transform.Find("Death Drone Tracer");
        var tracerObject = existing != null ? existing.gameObject : new GameObject("Death Drone Tracer");
        tracerObject.transform.SetParent(transform, false);
        tracer = tracerObject.GetComponent<LineRenderer>();
        if (tracer == null) tracer = tracerObject.AddComponent<LineRenderer>();
        tracer.useWorldSpace = true;
        tracer.material = new Material(Shader.Find("Sprites/Default"));
        tracer.startColor = Color.white;
        // The tail fades to orange rather than vanishing into black.
        tracer.endColor = new Color(1f, 0.48f, 0.04f, 0.20f);
        tracer.startWidth = .025f;
        tracer.endWidth = .01f;
        tracer.sortingOrder = 18;
        tracer.enabled = false;
    }

    void IgnoreOwnerColliders(bool ignore)
    {
        if (owner == null || hitCollider == null) return;
        var ownerColliders = owner.GetComponentsInChildren<Collider2D>();
        for (int i = 0; i < ownerColliders.Length; i++)
        {
            // Applies to every collider under the owner, including children, and skips the drone's
            // own collider.
            if (ownerColliders[i] != null && ownerColliders[i] != hitCollider) Physics2D.IgnoreCollision(hitCollider, ownerColliders[i], ignore);
        }
    }

    void RegisterNetworkIdentity()
    {
        // Needs a non-empty owner id and a syncId of 0 or more; a second drone with the same key
        // replaces the first in the map.
        if (string.IsNullOrEmpty(ownerParticipantId) || projectileSyncId < 0) return;
        SyncedDrones[BuildNetworkKey(ownerParticipantId, projectileSyncId)] = this;
        registeredNetworkIdentity = true;
    }

    void ApplyPendingDestroyedState()
    {
        if (!registeredNetworkIdentity) return;
        string key = BuildNetworkKey(ownerParticipantId, projectileSyncId);
        if (!PendingDestroyedDrones.TryGetValue(key, out Vector2 position)) return;
        PendingDestroyedDrones.Remove(key);
        BeginCrashFromNetwork(position);
    }

    void UnregisterNetworkIdentity()
    {
        if (!registeredNetworkIdentity) return;
        SyncedDrones.Remove(BuildNetworkKey(ownerParticipantId, projectileSyncId));
        registeredNetworkIdentity = false;
    }

    static string BuildNetworkKey(string ownerId, int syncId)
    {
        // Owner id "A" with syncId 7 gives "A:7".
        return $"{ownerId}:{syncId}";
    }

    void ResolveCrashMotion()
    {
        if (projectileSyncId < 0 || string.IsNullOrEmpty(ownerParticipantId))
        {
            // Offline drones cannot agree with other peers, so their crash is simply random.
            crashDirection = Random.value < .5f ? -1f : 1f;
            crashLiftSpeed = Random.Range(.25f, 1.15f);
            initialCrashFireDelay = Random.Range(0f, CrashFireInterval);
            return;
        }
        uint seed = BuildStableSeed(ownerParticipantId, projectileSyncId);
        // Bit 0 picks the direction, bits 1-16 scale the lift from 0.25 to 1.15, and bits 17-31
        // scale the fire delay from 0 to 0.08 s; all ones in bits 1-16 gives 1.15.
        crashDirection = (seed & 1u) == 0u ? -1f : 1f;
        crashLiftSpeed = Mathf.Lerp(.25f, 1.15f, ((seed >> 1) & 0xffffu) / 65535f);
        initialCrashFireDelay = Mathf.Lerp(0f, CrashFireInterval, ((seed >> 17) & 0x7fffu) / 32767f);
    }

    static uint BuildStableSeed(string ownerId, int syncId)
    {
        // A 32-bit FNV-1a hash over the UTF-16 characters, with syncId folded in as one more step.
        // Multiplication wraps without overflow checks, and the result depends only on its inputs.
        uint hash = 2166136261u;
        for (int i = 0; i < ownerId.Length; i++)
        {
            hash ^= ownerId[i];
            hash *= 16777619u;
        }
        hash ^= (uint)syncId;
        hash *= 16777619u;
        return hash;
    }

    void EnsureComponents()
    {
        // Fetches the components on every call, because Launch, Awake and OnEnable may run in any
        // order on pooled objects.
        body = GetComponent<Rigidbody2D>();
        hitCollider = GetComponent<CircleCollider2D>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        health = GetComponent<TankHealth2D>();
    }

    static Vector2 DirectionFromAngle(float degrees)
    {
        float radians = degrees * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    static Sprite CreateDroneSprite()
    {
        if (droneSprite != null) return droneSprite;
        // Builds one 16 by 12 texture that all drones share. Point filtering keeps the pixels
        // hard, and 16 pixels per unit make the sprite 1 by 0.75 units before the 0.42 scale.
        var texture = new Texture2D(16, 12, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        for (int y = 0; y < texture.height; y++)
        {
            for (int x = 0; x < texture.width; x++)
            {
                bool body = x >= 4 && x <= 11 && y >= 4 && y <= 7;
                // A wing is widest at its outer edge: at x = 1 it spans y 2 to 9, and at x = 5 it
                // is empty.
                bool leftWing = x >= 1 && x <= 5 && y >= 2 && y <= 9 && Mathf.Abs(y - 5.5f) <= (5 - x);
                bool rightWing = x >= 10 && x <= 14 && y >= 2 && y <= 9 && Mathf.Abs(y - 5.5f) <= (x - 9);
                bool optic = (x == 7 || x == 8) && y == 6;
                texture.SetPixel(x, y, body || leftWing || rightWing || optic ? Color.white : Color.clear);
            }
        }
        texture.Apply();
        droneSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 16f);
        droneSprite.name = "Death Drone Sprite";
        return droneSprite;
    }
}
