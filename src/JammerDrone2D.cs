/*
 * Runs a thrown jammer drone through a small state machine: it flies ballistically, deploys where
 * it hits something or falls to the floor height, rises a fixed distance, then hovers and counts
 * as an active jammer for its owner until it dies. When killed it reports the loss, spins down in
 * a crash that can ram one tank, and explodes back into the pool. Static dictionaries hold the
 * jammer counts per owner, the drones keyed by owner and sync id, and destroy messages that arrive
 * before their drone is launched. Launch must run on each reuse, and it resets all per-flight
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The required components are fetched by EnsureComponents and configured again on every Launch, so
/// a pooled instance carries no settings from its last flight.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(CircleCollider2D))]
[RequireComponent(typeof(SpriteRenderer))]
[RequireComponent(typeof(TankHealth2D))]
public sealed class JammerDrone2D : MonoBehaviour
{
    private const int MaxHp = 30;
    private const int CrashImpactDamage = 40;
    private const float RiseSpeed = 1.7f;
    private const float OwnerGraceDuration = 0.3f;
    /// <summary>
    /// Serves as the fall floor in every state and, halved to -3, as the threshold that picks the
    /// rise height in Deploy.
    /// </summary>
    private const float KillY = -6f;
    private const float CrashHorizontalSpeed = 2.8f;
    private const float CrashGravityScale = 0.48f;
    private const float CrashAngularSpeed = 760f;
    private const float CrashSmokeInterval = 0.08f;
    /// <summary>
    /// Maps an owner id to how many of its drones are in the Active state. An owner leaves the map
    /// when its count drops to zero, so Count &gt; 0 means some jammer is live.
    /// </summary>
    private static readonly Dictionary<string, int> ActiveJammerOwners = new Dictionary<string, int>();
    /// <summary>
    /// Key is "ownerId:syncId" from BuildNetworkKey. It lets ApplyNetworkDestroyed find the local
    /// copy of a remote drone.
    /// </summary>
    private static readonly Dictionary<string, JammerDrone2D> SyncedDrones = new Dictionary<string, JammerDrone2D>();
    /// <summary>
    /// Holds crash positions for keys whose drone is not yet registered. ApplyPendingDestroyedState
    /// consumes them at the end of Launch.
    /// </summary>
    private static readonly Dictionary<string, Vector2> PendingDestroyedDrones = new Dictionary<string, Vector2>();
    private static Sprite jammerSprite;
    private static AudioClip generatedJammerLoop;
    private Rigidbody2D body;
    private CircleCollider2D hitCollider;
    private SpriteRenderer spriteRenderer;
    private TankHealth2D health;
    private TankHealth2D owner;
    private AudioClip directHitSound;
    private float directHitSoundVolume = 1f;
    private AudioSource loopSource;
    private string ownerParticipantId = "";
    private float launchTime;
    private float targetY;
    private State state;
    private float crashDirection = 1f;
    private float crashLiftSpeed = 0.7f;
    private float crashSmokeTimer;
    private int projectileSyncId = -1;
    private bool registeredNetworkIdentity;
    private bool destructionReported;
    private bool jammerRegistered;

    /// <summary>
    /// Jams everyone except owners of an active jammer. With owners {A:1}, B is jammed and A is
    /// not. An empty id, or an empty map, gives false.
    /// </summary>
    public static bool IsParticipantJammed(string participantId)
    {
        return !string.IsNullOrEmpty(participantId) && HasActiveJammer && !ActiveJammerOwners.ContainsKey(participantId);
    }

    public static bool HasActiveJammer
    {
        get { return ActiveJammerOwners.Count > 0; }
    }

    /// <summary>
    /// Wipes all shared state at once; live drones keep their own registered flags, so their later
    /// Unregister calls find nothing to remove.
    /// </summary>
    public static void ClearJammerState()
    {
        ActiveJammerOwners.Clear();
        SyncedDrones.Clear();
        PendingDestroyedDrones.Clear();
    }

    private void Awake()
    {
        // The unsubscribe before subscribe keeps HandleDied attached once, even though Awake and
        // OnEnable both run on a fresh instance.
        EnsureComponents();
        health.Died -= HandleDied;
        health.Died += HandleDied;
    }

    private void OnEnable()
    {
        EnsureComponents();
        health.Died -= HandleDied;
        health.Died += HandleDied;
    }

    private void OnDisable()
    {
        // Removing the registrations here keeps disabled or pooled drones from still jamming or
        // from receiving network crashes.
        UnregisterNetworkIdentity();
        UnregisterJammer();
        StopLoop();
        if (health != null) health.Died -= HandleDied;
    }

    public void Launch(TankHealth2D ownerTank, string ownerId, Vector2 velocity, AudioClip hitSound, float hitVolume, int syncId)
    {
        EnsureComponents();
        // Clears any registration left from a previous flight before the owner id and sync id are
        // overwritten, since both form the keys being removed.
        UnregisterNetworkIdentity();
        UnregisterJammer();
        StopLoop();
        owner = ownerTank;
        ownerParticipantId = ownerId ?? "";
        projectileSyncId = syncId;
        destructionReported = false;
        directHitSound = hitSound;
        directHitSoundVolume = hitVolume;
        // Must follow the assignment of the owner and sync id, because the crash path is seeded
        // from them.
        ResolveCrashMotion();
        launchTime = Time.time;
        state = State.Flying;
        targetY = transform.position.y;
        health.SetMaxHealth(MaxHp, true);
        health.SetBurnOnDeath(false);
        body.simulated = true;
        body.bodyType = RigidbodyType2D.Dynamic;
        body.gravityScale = 1.3f;
        body.mass = 0.25f;
        body.linearDamping = 0f;
        body.angularDamping = 0.6f;
        body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        body.linearVelocity = velocity;
        body.angularVelocity = 0f;
        hitCollider.enabled = true;
        hitCollider.isTrigger = false;
        hitCollider.radius = 0.11f;
        hitCollider.offset = Vector2.zero;
        // The owner's colliders are ignored for the whole flight and restored in Deploy or
        // BeginCrash.
        IgnoreOwnerColliders(true);
        spriteRenderer.enabled = true;
        spriteRenderer.sprite = CreateJammerSprite();
        spriteRenderer.color = new Color(0.18f, 1f, 0.95f, 1f);
        spriteRenderer.sortingOrder = 12;
        transform.localScale = Vector3.one * 0.42f;
        RegisterNetworkIdentity();
        // Runs last so a destroy message that arrived before this launch starts the crash once the
        // drone is fully set up and registered.
        ApplyPendingDestroyedState();
    }

    public void DespawnImmediate()
    {
        UnregisterNetworkIdentity();
        UnregisterJammer();
        StopLoop();
        state = State.Destroyed;
        PooledProjectile2D.Return(gameObject);
    }

    private void Update()
    {
        // Active needs no per-frame work; its effect lives in ActiveJammerOwners.
        if (state == State.Destroyed) return;
        if (state == State.Flying)
        {
            if (transform.position.y <= KillY)
                Deploy(transform.position);
            return;
        }
        if (state == State.Crashing)
        {
            UpdateCrash();
            return;
        }

        if (state == State.Rising)
        {
            Vector3 p = transform.position;
            // At 1.7 units per second, a 3.5 rise takes about 2.06 s. MoveTowards never
            // overshoots, so the 0.01 check is eventually met.
            p.y = Mathf.MoveTowards(p.y, targetY, RiseSpeed * Time.deltaTime);
            transform.position = p;
            if (Mathf.Abs(p.y - targetY) <= 0.01f)
            {
                state = State.Active;
                RegisterJammer();
                EnsureLoop();
            }
        }
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision.collider == null) return;
        if (state == State.Crashing)
        {
            HandleCrashCollision(collision);
            return;
        }
        if (state != State.Flying) return;
        // Within 0.3 s of launch, a contact with the owner tank is ignored so the drone does not
        // deploy on its own thrower.
        if (collision.collider.GetComponentInParent<TankHealth2D>() == owner && Time.time - launchTime < OwnerGraceDuration)
            return;
        Vector2 impactPoint = collision.contactCount > 0 ? collision.GetContact(0).point : (Vector2)transform.position;
        Deploy(impactPoint);
    }

    private void Deploy(Vector2 impactPoint)
    {
        state = State.Rising;
        transform.position = new Vector3(impactPoint.x, impactPoint.y, transform.position.z);
        // KillY * 0.5 is -3. An impact at y = -4 rises to 0.5, and one at y = -1 rises to 2.5.
        targetY = impactPoint.y + (impactPoint.y <= KillY * 0.5f ? 4.5f : 3.5f);
        body.linearVelocity = Vector2.zero;
        body.angularVelocity = 0f;
        body.gravityScale = 0f;
        // Kinematic with zero gravity and zero velocity, so only Update's MoveTowards moves the
        // drone while it rises.
        body.bodyType = RigidbodyType2D.Kinematic;
        body.simulated = true;
        IgnoreOwnerColliders(false);
    }

    private void BeginCrash()
    {
        // Jamming and its sound stop as soon as the drone is killed, before it hits anything.
        UnregisterJammer();
        StopLoop();
        state = State.Crashing;
        IgnoreOwnerColliders(false);
        hitCollider.enabled = true;
        hitCollider.isTrigger = false;
        hitCollider.radius = 0.13f;
        spriteRenderer.enabled = true;
        spriteRenderer.color = new Color(0.55f, 1f, 0.85f, 1f);
        body.simulated = true;
        body.bodyType = RigidbodyType2D.Dynamic;
        body.gravityScale = CrashGravityScale;
        body.linearDamping = 0f;
        body.angularDamping = 0.03f;
        body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        // For example, direction 1 and lift 0.7 give a velocity of (2.8, 0.7) and a spin of -760
        // degrees per second, so the drone rolls toward its drift.
        body.linearVelocity = new Vector2(crashDirection * CrashHorizontalSpeed, crashLiftSpeed);
        body.angularVelocity = -crashDirection * CrashAngularSpeed;
        crashSmokeTimer = 0f;
    }

    private void UpdateCrash()
    {
        // Because the timer starts at 0, the first frame emits smoke. Adding the interval instead
        // of resetting keeps a steady 0.08 s cadence when frames run long.
        crashSmokeTimer -= Time.deltaTime;
        if (crashSmokeTimer <= 0f)
        {
            crashSmokeTimer += CrashSmokeInterval;
            SmokeEffect2D.SpawnProjectileTrail(transform.position, 0.045f);
        }

        if (transform.position.y <= KillY)
            CrashExplode(transform.position);
    }

    private void HandleCrashCollision(Collision2D collision)
    {
        Vector2 point = collision.contactCount > 0 ? collision.GetContact(0).point : (Vector2)transform.position;
        TankHealth2D target = collision.collider.GetComponentInParent<TankHealth2D>();
        // Only living tanks other than itself and other drones take ramming damage. Any collision
        // still ends in an explosion.
        if (target != null && target != health && !target.IsDead
            && target.GetComponent<DeathDrone2D>() == null
            && target.GetComponent<JammerDrone2D>() == null)
        {
            BattleSoundEffect2D.PlayOneShot(directHitSound, point, directHitSoundVolume, UnityEngine.Random.Range(0.95f, 1.08f));
            // The damage is reported through the session first. Only when there is no owner id, or
            // the report returns false, is it applied locally.
            if (string.IsNullOrEmpty(ownerParticipantId)
                || !OnlineBattleSession.TryReportProjectileDamage(ownerParticipantId, target, CrashImpactDamage))
            {
                target.TakeDamage(CrashImpactDamage, owner);
            }
        }
        CrashExplode(point);
    }

    private void CrashExplode(Vector2 position)
    {
        // Guards against a second explosion in the same frame, for example a collision and the
        // floor check.
        if (state == State.Destroyed) return;
        UnregisterJammer();
        StopLoop();
        state = State.Destroyed;
        UnregisterNetworkIdentity();
        TankExplosionEffect2D.Spawn(position, 0.7f);
        SmokeEffect2D.SpawnImpact(position, 0.55f);
        PooledProjectile2D.Return(gameObject);
    }

    private void HandleDied(TankHealth2D victim, TankHealth2D killer)
    {
        // Reports first, while the drone is still registered and at its death position, then
        // starts the crash.
        if (state == State.Destroyed) return;
        ReportDestroyed();
        BeginCrash();
    }

    public static void ApplyNetworkDestroyed(string ownerId, int syncId, Vector2 position)
    {
        string key = BuildNetworkKey(ownerId, syncId);
        if (!SyncedDrones.TryGetValue(key, out JammerDrone2D drone) || drone == null)
        {
            // The drone is not launched here yet, so the position is kept, and the newest message
            // for a key wins.
            PendingDestroyedDrones[key] = position;
            return;
        }
        drone.BeginCrashFromNetwork(position);
    }

    private void BeginCrashFromNetwork(Vector2 position)
    {
        if (state == State.Destroyed || state == State.Crashing) return;
        transform.position = new Vector3(position.x, position.y, transform.position.z);
        // Marks the loss as already reported, so a crash started by the network is not sent back
        // out as a new loss.
        destructionReported = true;
        BeginCrash();
    }

    private void ReportDestroyed()
    {
        // A failed report leaves the flag false.
        if (destructionReported || !registeredNetworkIdentity) return;
        destructionReported = OnlineBattleSession.TryReportDroneDestroyed(
            ownerParticipantId,
            projectileSyncId,
            useProjectileSlot: true,
            transform.position);
    }

    private void RegisterJammer()
    {
        if (string.IsNullOrEmpty(ownerParticipantId)) return;
        // The flag makes registration idempotent, so one drone adds at most 1 to its owner's
        // count.
        if (jammerRegistered) return;
        ActiveJammerOwners.TryGetValue(ownerParticipantId, out int count);
        ActiveJammerOwners[ownerParticipantId] = count + 1;
        jammerRegistered = true;
    }

    private void UnregisterJammer()
    {
        if (string.IsNullOrEmpty(ownerParticipantId)) return;
        if (!jammerRegistered) return;
        if (ActiveJammerOwners.TryGetValue(ownerParticipantId, out int count))
        {
            // A count of 1 removes the key rather than storing 0, which keeps HasActiveJammer
            // accurate.
            if (count <= 1) ActiveJammerOwners.Remove(ownerParticipantId);
            else ActiveJammerOwners[ownerParticipantId] = count - 1;
        }
        jammerRegistered = false;
    }

    private void RegisterNetworkIdentity()
    {
        if (string.IsNullOrEmpty(ownerParticipantId) || projectileSyncId < 0) return;
        // A second drone with the same key replaces the first in the map.
        SyncedDrones[BuildNetworkKey(ownerParticipantId, projectileSyncId)] = this;
        registeredNetworkIdentity = true;
    }

    private void ApplyPendingDestroyedState()
    {
        if (!registeredNetworkIdentity) return;
        string key = BuildNetworkKey(ownerParticipantId, projectileSyncId);
        if (!PendingDestroyedDrones.TryGetValue(key, out Vector2 position)) return;
        PendingDestroyedDrones.Remove(key);
        BeginCrashFromNetwork(position);
    }

    private void UnregisterNetworkIdentity()
    {
        if (!registeredNetworkIdentity) return;
        SyncedDrones.Remove(BuildNetworkKey(ownerParticipantId, projectileSyncId));
        registeredNetworkIdentity = false;
    }

    private static string BuildNetworkKey(string ownerId, int syncId)
    {
        // For example, owner "A" with sync id 7 gives "A:7".
        return string.Format("{0}:{1}", ownerId, syncId);
    }

    private void ResolveCrashMotion()
    {
        // Drones without a network identity get a random crash path.
        if (projectileSyncId < 0 || string.IsNullOrEmpty(ownerParticipantId))
        {
            crashDirection = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            crashLiftSpeed = UnityEngine.Random.Range(0.25f, 1.15f);
            return;
        }

        // Networked drones derive the path from the owner id and sync id, so any instance with the
        // same pair crashes the same way. Bit 0 picks the direction, and bits 1 to 16 scale the
        // lift. A value of 32767 in those bits gives a lift of about 0.70.
        uint seed = BuildStableSeed(ownerParticipantId, projectileSyncId);
        crashDirection = (seed & 1u) == 0u ? -1f : 1f;
        crashLiftSpeed = Mathf.Lerp(0.25f, 1.15f, ((seed >> 1) & 0xffffu) / 65535f);
    }

    private static uint BuildStableSeed(string ownerId, int syncId)
    {
        // Each char, then the whole sync id, is mixed by xor and then multiply. Unchecked lets the
        // multiply wrap around.
        unchecked
        {
            const uint fnvPrime = 16777619u;
            uint hash = 2166136261u;
            for (int i = 0; i < ownerId.Length; i++)
            {
                hash ^= ownerId[i];
                hash *= fnvPrime;
            }
            hash ^= (uint)syncId;
            hash *= fnvPrime;
            return hash;
        }
    }

    private void EnsureLoop()
    {
        AudioClip clip = GeneratedJammerLoop();
        if (loopSource == null)
            loopSource = BattleSoundEffect2D.AttachLoop(gameObject, clip, 0.22f, 1f);
        loopSource.clip = clip;
        loopSource.volume = 0.22f;
        loopSource.pitch = 1f;
        if (!loopSource.isPlaying) loopSource.Play();
    }

    private void StopLoop()
    {
        if (loopSource != null)
        {
            loopSource.Stop();
            loopSource.clip = null;
            // Removes the AudioSource component itself, so the next EnsureLoop attaches a fresh
            // one.
            Destroy(loopSource);
            loopSource = null;
        }
    }

    private void IgnoreOwnerColliders(bool ignore)
    {
        if (owner == null || hitCollider == null) return;
        Collider2D[] colliders = owner.GetComponentsInChildren<Collider2D>();
        for (int i = 0; i < colliders.Length; i++)
        {
            // Skips the drone's own collider in case the owner hierarchy contains it.
            if (colliders[i] != null && colliders[i] != hitCollider)
                Physics2D.IgnoreCollision(hitCollider, colliders[i], ignore);
        }
    }

    private void EnsureComponents()
    {
        body = GetComponent<Rigidbody2D>();
        hitCollider = GetComponent<CircleCollider2D>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        health = GetComponent<TankHealth2D>();
    }

    private static AudioClip GeneratedJammerLoop()
    {
        if (generatedJammerLoop != null) return generatedJammerLoop;
        const int sampleRate = 44100;
        const float duration = 0.16f;
        // 44100 × 0.16 gives 7056 mono samples. The clip is built once and cached for all drones.
        int count = Mathf.CeilToInt(sampleRate * duration);
        float[] samples = new float[count];
        for (int i = 0; i < count; i++)
        {
            float t = i / (float)sampleRate;
            float wobble = Mathf.Sin(t * Mathf.PI * 2f * 17f) * 80f;
            // A 17 Hz wobble swings the 620 Hz tone by ±80 Hz, and a quiet 1300 Hz buzz is added
            // on top.
            float tone = Mathf.Sin(t * Mathf.PI * 2f * (620f + wobble));
            float buzz = Mathf.Sin(t * Mathf.PI * 2f * 1300f) * 0.18f;
            samples[i] = (tone * 0.36f + buzz) * 0.45f;
        }
        generatedJammerLoop = AudioClip.Create("Jamming Drone Loop", count, 1, sampleRate, false);
        generatedJammerLoop.SetData(samples, 0);
        return generatedJammerLoop;
    }

    private static Sprite CreateJammerSprite()
    {
        if (jammerSprite != null) return jammerSprite;
        Texture2D tex = new Texture2D(16, 12, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        for (int y = 0; y < tex.height; y++)
        {
            for (int x = 0; x < tex.width; x++)
            {
                // The body is a diamond, with Manhattan distance at most 5.3 from the centre of
                // the 16×12 grid. Pixels in the 4×4 core are left clear, so the centre is hollow.
                bool body = Mathf.Abs(x - 7.5f) + Mathf.Abs(y - 5.5f) <= 5.3f;
                bool rotor = (x == 7 || x == 8) && y >= 8;
                bool wing = (x == 2 || x == 13) && y >= 4 && y <= 7;
                bool core = x >= 6 && x <= 9 && y >= 4 && y <= 7;
                tex.SetPixel(x, y, (body || rotor || wing) ? (core ? Color.clear : Color.white) : Color.clear);
            }
        }
        tex.Apply();
        // At 16 pixels per unit the sprite is 1 unit wide before Launch scales it by 0.42.
        jammerSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 16f);
        jammerSprite.name = "Jamming Drone Sprite";
        return jammerSprite;
    }

    /// <summary>
    /// The normal path is Flying, Rising, Active, Crashing, Destroyed. A drone killed earlier jumps
    /// straight to Crashing.
    /// </summary>
    private enum State { Flying, Rising, Active, Crashing, Destroyed }
}
