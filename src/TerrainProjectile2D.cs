/*
 * Runs a 2D projectile's hit detection, damage, explosions and network sync. When the projectile
 * is simulated locally, each physics step sweeps its path against tank colliders, and the
 * collision and trigger callbacks also catch hits. A hit deals damage, then CompleteDirectHit
 * either explodes the projectile or only plays a sound, and Despawn returns it to the pool or
 * destroys it. A projectile with a network identity owned by another participant has its collider
 * disabled and its body made kinematic. The static ApplyNetworkProjectileState feeds it snapshots,
 * which LateUpdate interpolates 0.08 s behind their receive time. A terminal state that arrives
 * before its projectile is registered waits in a static pending map keyed by owner and sync id,
 * and is replayed when ConfigureNetworkIdentity registers the projectile.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class TerrainProjectile2D : MonoBehaviour
{
    /// <summary>
    /// One received in-flight state. ReceivedAt is the local Time.unscaledTime when it arrived, not
    /// a sender time, so interpolation runs on the receiver's own clock.
    /// </summary>
    private struct RemoteProjectileSnapshot
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public float RotationZ;
        public float ReceivedAt;
    }

    /// <summary>
    /// The final state of a remote projectile. ExplodedOnOwner tells whether the owner's copy
    /// exploded, and DirectHit tells whether it struck a tank. It waits in
    /// queuedRemoteTerminalState until interpolation catches up, or in pendingTerminalStates when
    /// no projectile is registered yet.
    /// </summary>
    private struct TerminalProjectileState
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public float RotationZ;
        public bool ExplodedOnOwner;
        public bool DirectHit;
        public float ReceivedAt;
    }

    /// <summary>
    /// The locally simulated copy detonates once it falls to this y, with no sound and no smoke.
    /// ApplyQueuedRemoteTerminalState checks the same line plus 0.01 to recognise that case on the
    /// remote side.
    /// </summary>
    private const float AttackDetonationMinY = -6f;
    /// <summary>
    /// Shared by every instance and keyed by BuildSyncKey. Only projectiles with a network identity
    /// are entered, and the entry is how incoming network states find their projectile.
    /// </summary>
    private static readonly Dictionary<string, TerrainProjectile2D> syncedProjectiles = new Dictionary<string, TerrainProjectile2D>();
    /// <summary>
    /// Terminal states for keys that had no registered projectile when they arrived.
    /// RegisterSyncedProjectile consumes them, and CleanupPendingTerminalStates trims them.
    /// </summary>
    private static readonly Dictionary<string, TerminalProjectileState> pendingTerminalStates = new Dictionary<string, TerminalProjectileState>();
    /// <summary>
    /// Remote rendering runs this many seconds behind the receive times, so there are usually two
    /// snapshots to interpolate between.
    /// </summary>
    private const float RemoteInterpolationDelay = 0.08f;
    /// <summary>
    /// With a single snapshot, its position is pushed along its velocity for at most this many
    /// seconds.
    /// </summary>
    private const float RemoteExtrapolationLimit = 0.1f;
    /// <summary>
    /// The snapshot buffer holds at most this many entries. Adding one more drops the oldest.
    /// </summary>
    private const int MaxRemoteSnapshots = 8;
    [SerializeField] private float craterRadius = 0.7f;
    [SerializeField] private bool destroyOnTerrainHit = true;
    [SerializeField] private float explosionVisualRadius = 0.45f;
    [SerializeField] private float blastRadius = 0.6f;
    [SerializeField] private int directHitDamage = 40;
    [SerializeField] private int blastDamage = 20;
    [SerializeField] private bool damageTerrainOnTerrainHit = true;
    [SerializeField] private bool explodeOnTerrainHit = true;
    [SerializeField] private bool explodeOnDirectHit = true;
    [SerializeField] private bool triggerScreenWhiteoutOnExplosion;
    [SerializeField] private bool carveTerrainOnDirectHit;
    /// <summary>
    /// When set, a tank whose shield is held and visible is not direct-hit.
    /// ShouldDeferDirectHitToShield checks it.
    /// </summary>
    [SerializeField] private bool deferDirectHitWhileShielded;
    /// <summary>
    /// The owner tank cannot take a direct hit until the projectile has lived this long and has
    /// also moved ownerDirectHitGraceDistance from its spawn point.
    /// </summary>
    [SerializeField] private float ownerDirectHitGraceTime = 0.1f;
    [SerializeField] private float ownerDirectHitGraceDistance = 0.05f;
    [SerializeField] private bool spawnImpactSmoke = true;
    [Header("Sound Effects")]
    [SerializeField] private AudioClip impactSound;
    [SerializeField] private float impactSoundVolume = 1f;
    [SerializeField] private AudioClip directHitSound;
    [SerializeField] private float directHitSoundVolume = 1f;
    [SerializeField] private AudioClip flightLoopSound;
    [SerializeField] private float flightLoopSoundVolume = 0.65f;

    /// <summary>
    /// Set once the projectile has resolved as an explosion or a direct hit. Every physics callback
    /// and FixedUpdate return early after that, so a hit is never processed twice.
    /// </summary>
    private bool exploded;
    /// <summary>
    /// Becomes true when an inactive state is published. Despawn and OnDestroy check it so they do
    /// not send a second terminal message.
    /// </summary>
    private bool publishedTerminalState;
    /// <summary>
    /// Configure assigns this and ownerTank from the same argument. This one only drives the owner
    /// grace check in IsOwnerStillProtected.
    /// </summary>
    private TankHealth2D ignoredDirectHitTank;
    /// <summary>
    /// Used by IsOwnedBy, passed to TakeDamage as the damage source, and used to resolve the
    /// participant id lazily.
    /// </summary>
    private TankHealth2D ownerTank;
    /// <summary>
    /// The start of the segment that CheckDirectHitAgainstTankColliders sweeps. It is updated after
    /// each step and whenever a remote state is applied.
    /// </summary>
    private Vector2 previousPosition;
    private Vector2 spawnPosition;
    private Collider2D projectileCollider;
    private float aliveTime;
    private bool hasClearedOwnerGraceDistance;
    /// <summary>
    /// An empty string means no online owner is known. ApplyDamage and CarveTerrain then take the
    /// local path.
    /// </summary>
    private string ownerParticipantId = "";
    /// <summary>
    /// -1 means no sync id. hasNetworkIdentity needs both this id to be 0 or more and a non-empty
    /// owner id.
    /// </summary>
    private int projectileSyncId = -1;
    private bool hasNetworkIdentity;
    private readonly List<RemoteProjectileSnapshot> remoteSnapshots = new List<RemoteProjectileSnapshot>(MaxRemoteSnapshots);
    /// <summary>
    /// True while a remote terminal state waits for LateUpdate. While it is set, further active
    /// updates are ignored.
    /// </summary>
    private bool hasQueuedRemoteTerminalState;
    private TerminalProjectileState queuedRemoteTerminalState;
    private bool rotateToVelocity;
    private bool awardsNormalProjectileDirectHit;
    private Rigidbody2D body;
    private AudioSource flightLoopSource;
    /// <summary>
    /// Shared by all projectiles and refreshed at most once per rendered frame, so several
    /// projectiles, or several FixedUpdates in one frame, do not each search the scene.
    /// </summary>
    private static TankHealth2D[] cachedTanks = System.Array.Empty<TankHealth2D>();
    private static int cachedTanksFrame = -1;

    public float CraterRadius => craterRadius;
    public bool DestroyOnTerrainHit => destroyOnTerrainHit;
    public bool DamageTerrainOnTerrainHit => damageTerrainOnTerrainHit;
    public bool ExplodeOnTerrainHit => explodeOnTerrainHit;
    public bool IsOnlineRemoteControlled => IsOnlineRemoteProjectile();
    public float AliveTime => aliveTime;
    /// <summary>
    /// For a remote projectile the body's velocity is held at zero. The newest snapshot's velocity
    /// is reported instead, and otherwise the rigidbody's velocity, or zero when there is no body.
    /// </summary>
    public Vector2 CurrentVisualVelocity
    {
        get
        {
            if (IsOnlineRemoteProjectile() && remoteSnapshots.Count > 0)
            {
                return remoteSnapshots[remoteSnapshots.Count - 1].Velocity;
            }

            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }

            return body != null ? body.linearVelocity : Vector2.zero;
        }
    }
    /// <summary>
    /// Resolved lazily from ownerTank's PlayerInputAuthority2D while it is empty. A tank without
    /// that component leaves it empty, so the lookup runs again on the next read.
    /// </summary>
    public string OwnerParticipantId
    {
        get
        {
            if (string.IsNullOrEmpty(ownerParticipantId))
            {
                ownerParticipantId = ResolveOwnerParticipantId(ownerTank);
            }

            return ownerParticipantId;
        }
    }

    public void Configure(float craterRadius, bool destroyOnTerrainHit)
    {
        Configure(craterRadius, destroyOnTerrainHit, null);
    }

    public void Configure(float craterRadius, bool destroyOnTerrainHit, TankHealth2D ignoredDirectHitTank)
    {
        Configure(craterRadius, destroyOnTerrainHit, ignoredDirectHitTank, 1f);
    }

    /// <summary>
    /// The visual and blast radius become craterRadius × 1.35 × the multiplier, with a negative
    /// multiplier treated as 0. For example, crater 0.7 with multiplier 1 gives 0.945. This
    /// overwrites any earlier ConfigureExplosionRadius, so call that one afterwards to override.
    /// </summary>
    public void Configure(float craterRadius, bool destroyOnTerrainHit, TankHealth2D ignoredDirectHitTank, float blastRadiusMultiplier)
    {
        this.craterRadius = craterRadius;
        this.destroyOnTerrainHit = destroyOnTerrainHit;
        this.ignoredDirectHitTank = ignoredDirectHitTank;
        ownerTank = ignoredDirectHitTank;
        ownerParticipantId = ResolveOwnerParticipantId(ignoredDirectHitTank);
        explosionVisualRadius = craterRadius * 1.35f * Mathf.Max(0f, blastRadiusMultiplier);
        blastRadius = explosionVisualRadius;
    }

    public bool IsOwnedBy(TankHealth2D tank)
    {
        return tank != null && ownerTank == tank;
    }

    /// <summary>
    /// Restores every field to the same values as its initializer, for a pooled instance.
    /// Unregistering comes first, while the old owner and sync id still form the registry key. The
    /// body is made dynamic and simulated and the collider is re-enabled, which undoes remote mode.
    /// </summary>
    public void PrepareForReuse()
    {
        UnregisterSyncedProjectile();
        craterRadius = 0.7f;
        destroyOnTerrainHit = true;
        explosionVisualRadius = 0.45f;
        blastRadius = 0.6f;
        directHitDamage = 40;
        blastDamage = 20;
        damageTerrainOnTerrainHit = true;
        explodeOnTerrainHit = true;
        explodeOnDirectHit = true;
        triggerScreenWhiteoutOnExplosion = false;
        carveTerrainOnDirectHit = false;
        deferDirectHitWhileShielded = false;
        ownerDirectHitGraceTime = 0.1f;
        ownerDirectHitGraceDistance = 0.05f;
        spawnImpactSmoke = true;
        impactSound = null;
        impactSoundVolume = 1f;
        directHitSound = null;
        directHitSoundVolume = 1f;
        flightLoopSound = null;
        flightLoopSoundVolume = 0.65f;
        exploded = false;
        publishedTerminalState = false;
        ignoredDirectHitTank = null;
        ownerTank = null;
        aliveTime = 0f;
        hasClearedOwnerGraceDistance = false;
        ownerParticipantId = "";
        projectileSyncId = -1;
        hasNetworkIdentity = false;
        hasQueuedRemoteTerminalState = false;
        queuedRemoteTerminalState = default;
        rotateToVelocity = false;
        awardsNormalProjectileDirectHit = false;
        remoteSnapshots.Clear();
        projectileCollider = GetComponent<Collider2D>();
        body = GetComponent<Rigidbody2D>();
        previousPosition = transform.position;
        spawnPosition = transform.position;

        if (projectileCollider != null)
        {
            projectileCollider.enabled = true;
        }

        if (body != null)
        {
            body.simulated = true;
            body.bodyType = RigidbodyType2D.Dynamic;
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;
        }

        StopFlightLoopSound();
    }

    /// <summary>
    /// Negative damage is clamped to 0. A blastDamage of 0 makes DealBlastDamage skip the
    /// explosion's area damage entirely.
    /// </summary>
    public void ConfigureDamage(int directHitDamage, int blastDamage)
    {
        this.directHitDamage = Mathf.Max(0, directHitDamage);
        this.blastDamage = Mathf.Max(0, blastDamage);
    }

    public void ConfigureExplosionRadius(float radius)
    {
        float clampedRadius = Mathf.Max(0f, radius);
        explosionVisualRadius = clampedRadius;
        blastRadius = clampedRadius;
    }

    public void ConfigureTerrainHitBehavior(bool damageTerrain, bool explode, bool destroy)
    {
        damageTerrainOnTerrainHit = damageTerrain;
        explodeOnTerrainHit = explode;
        destroyOnTerrainHit = destroy;
    }

    public void SetExplodeOnDirectHit(bool enabled)
    {
        explodeOnDirectHit = enabled;
    }

    public void SetCarveTerrainOnDirectHit(bool enabled)
    {
        carveTerrainOnDirectHit = enabled;
    }

    public void SetScreenWhiteoutOnExplosion(bool enabled)
    {
        triggerScreenWhiteoutOnExplosion = enabled;
    }

    public void SetDeferDirectHitWhileShielded(bool enabled)
    {
        deferDirectHitWhileShielded = enabled;
    }

    /// <summary>
    /// An empty owner id falls back to the owner tank's participant id. The identity counts only
    /// when both the owner id and the sync id are usable. Registering can immediately queue a
    /// terminal state that arrived earlier. The collision mode is updated afterwards, so a
    /// projectile owned by another participant turns kinematic with its collider disabled.
    /// </summary>
    public void ConfigureNetworkIdentity(string ownerParticipantId, int syncId)
    {
        this.ownerParticipantId = string.IsNullOrEmpty(ownerParticipantId)
            ? ResolveOwnerParticipantId(ownerTank)
            : ownerParticipantId;
        projectileSyncId = syncId;
        hasNetworkIdentity = !string.IsNullOrEmpty(this.ownerParticipantId) && projectileSyncId >= 0;
        RegisterSyncedProjectile();
        UpdateRemoteCollisionMode();
    }

    /// <summary>
    /// Applies the rotation immediately, so the sprite lines up with the current velocity before
    /// the next physics step.
    /// </summary>
    public void SetRotateToVelocityEnabled(bool enabled)
    {
        rotateToVelocity = enabled;
        ApplyVelocityRotation();
    }

    public void SetAwardsNormalProjectileDirectHit(bool enabled)
    {
        awardsNormalProjectileDirectHit = enabled;
    }

    public void ConfigureSoundEffects(AudioClip impactSound, float impactVolume, AudioClip flightLoopSound, float flightLoopVolume)
    {
        ConfigureSoundEffects(impactSound, impactVolume, null, 0f, flightLoopSound, flightLoopVolume);
    }

    /// <summary>
    /// EnsureFlightLoopSound starts the loop when a clip and a positive volume are given, and stops
    /// it otherwise.
    /// </summary>
    public void ConfigureSoundEffects(AudioClip impactSound, float impactVolume, AudioClip directHitSound, float directHitVolume, AudioClip flightLoopSound, float flightLoopVolume)
    {
        this.impactSound = impactSound;
        impactSoundVolume = impactVolume;
        this.directHitSound = directHitSound;
        directHitSoundVolume = directHitVolume;
        this.flightLoopSound = flightLoopSound;
        flightLoopSoundVolume = flightLoopVolume;
        EnsureFlightLoopSound();
    }

    /// <summary>
    /// The components are cached and the spawn point is recorded. Registration and remote mode take
    /// effect only when ConfigureNetworkIdentity has already set an identity, for example on a
    /// reused instance. Otherwise the collider and a dynamic body are simply enabled.
    /// </summary>
    private void Awake()
    {
        projectileCollider = GetComponent<Collider2D>();
        body = GetComponent<Rigidbody2D>();
        previousPosition = transform.position;
        spawnPosition = transform.position;
        IgnoreDeadTankCollisions();
        RegisterSyncedProjectile();
        UpdateRemoteCollisionMode();
        EnsureFlightLoopSound();
    }

    /// <summary>
    /// The order in each step is: fall-out check, owner grace progress, ignoring dead tanks, the
    /// swept hit test, then rotating and publishing. A hit ends the step early.
    /// </summary>
    private void FixedUpdate()
    {
        if (exploded)
        {
            return;
        }

        // A remote projectile only counts its age and tracks its position here. Hits and
        // explosions for it come from the network.
        if (IsOnlineRemoteProjectile())
        {
            aliveTime += Time.fixedDeltaTime;
            previousPosition = transform.position;
            return;
        }

        // A fall below the line explodes without a direct hit and without sound or smoke. The
        // blast still damages nearby tanks, but without their hit sounds.
        if (transform.position.y <= AttackDetonationMinY)
        {
            Explode(transform.position, null, false, true, true);
            Despawn();
            return;
        }

        aliveTime += Time.fixedDeltaTime;
        // Latched once. After the projectile has been 0.05 units from its spawn point, it stays
        // cleared even if it drifts back.
        if (!hasClearedOwnerGraceDistance
            && Vector2.Distance(spawnPosition, transform.position) >= ownerDirectHitGraceDistance)
        {
            hasClearedOwnerGraceDistance = true;
        }

        // Collisions with dead tanks are ignored before the sweep, and transforms are synced so
        // that ClosestPoint sees this step's positions.
        IgnoreDeadTankCollisions();
        Physics2D.SyncTransforms();

        CheckDirectHitAgainstTankColliders();
        // A hit in the sweep has already exploded and despawned the projectile, so rotating and
        // publishing an active state must not follow.
        if (exploded)
        {
            return;
        }

        ApplyVelocityRotation();
        // Sends an active state every physics step. This only happens when the projectile has a
        // network identity.
        PublishNetworkState(true, false, false);
        previousPosition = transform.position;
    }

    /// <summary>
    /// Runs only for a projectile with snapshots, a network identity and a non-local owner. It
    /// places the projectile at the interpolated state for the time RemoteInterpolationDelay ago.
    /// </summary>
    private void LateUpdate()
    {
        if (remoteSnapshots.Count == 0 || !hasNetworkIdentity || ownerParticipantId == OnlineMatchRuntime.LocalPlayerId)
        {
            return;
        }

        float renderTime = Time.unscaledTime - RemoteInterpolationDelay;
        // Drops the oldest snapshot while the second one is already at or before the render time.
        // This leaves the first at or before the render time and the second after it, whenever the
        // buffer allows.
        while (remoteSnapshots.Count >= 2 && remoteSnapshots[1].ReceivedAt <= renderTime)
        {
            remoteSnapshots.RemoveAt(0);
        }

        RemoteProjectileSnapshot from = remoteSnapshots[0];
        Vector2 targetPosition;
        Vector2 targetVelocity;
        float targetRotation;
        if (remoteSnapshots.Count >= 2)
        {
            RemoteProjectileSnapshot to = remoteSnapshots[1];
            float duration = Mathf.Max(0.0001f, to.ReceivedAt - from.ReceivedAt);
            // For example, from at 1.00 s, to at 1.05 s and a render time of 1.02 s give t = 0.4.
            // The clamp prevents overshoot, and the 0.0001 minimum avoids dividing by zero when
            // two snapshots share a timestamp.
            float t = Mathf.Clamp01((renderTime - from.ReceivedAt) / duration);
            targetPosition = Vector2.LerpUnclamped(from.Position, to.Position, t);
            targetVelocity = Vector2.LerpUnclamped(from.Velocity, to.Velocity, t);
            targetRotation = Mathf.LerpAngle(from.RotationZ, to.RotationZ, t);
        }
        else
        {
            // For example, a lone snapshot received at 2.00 s, read at 2.15 s, gives a render time
            // of 2.07 s and 0.07 s of extrapolation. Read at 2.30 s it gives 0.22 s, which is
            // clamped to 0.1 s.
            float extrapolationTime = Mathf.Clamp(renderTime - from.ReceivedAt, 0f, RemoteExtrapolationLimit);
            targetPosition = from.Position + from.Velocity * extrapolationTime;
            targetVelocity = from.Velocity;
            targetRotation = ResolveVelocityRotation(targetVelocity, from.RotationZ);
        }

        ApplyRemoteVisualState(targetPosition, targetVelocity, targetRotation);
        // The terminal state is applied once the delayed render timeline reaches its receive time,
        // so the explosion appears where the interpolated flight ends.
        if (hasQueuedRemoteTerminalState && Time.unscaledTime >= queuedRemoteTerminalState.ReceivedAt + RemoteInterpolationDelay)
        {
            ApplyQueuedRemoteTerminalState();
        }
    }

    private void OnDestroy()
    {
        // A projectile destroyed without exploding still tells other clients that it is gone.
        if (!exploded && !publishedTerminalState)
        {
            PublishNetworkState(false, false, false);
        }

        UnregisterSyncedProjectile();
    }

    public void Explode(Vector2 position)
    {
        Explode(position, null);
    }

    public void Explode(Vector2 position, TankHealth2D ignoredTank)
    {
        Explode(position, ignoredTank, false);
    }

    public void ExplodeDirectHit(Vector2 position, TankHealth2D hitTank)
    {
        Explode(position, hitTank, true);
    }

    private void Explode(Vector2 position, TankHealth2D ignoredTank, bool directHit)
    {
        Explode(position, ignoredTank, directHit, false, false);
    }

    /// <summary>
    /// The first call wins, and later calls return. The hit sound goes at the explosion point, and
    /// blast damage is dealt before the visuals. The terminal state is published with
    /// explodedOnOwner set, so other clients replay the same explosion.
    /// </summary>
    private void Explode(Vector2 position, TankHealth2D ignoredTank, bool directHit, bool suppressSound, bool suppressSmoke)
    {
        if (exploded)
        {
            return;
        }

        exploded = true;
        // A direct hit uses directHitSound when one is set, and otherwise falls back to
        // impactSound with its own volume.
        AudioClip impactClip = directHit && directHitSound != null ? directHitSound : impactSound;
        float impactVolume = directHit && directHitSound != null ? directHitSoundVolume : impactSoundVolume;
        if (!suppressSound)
        {
            BattleSoundEffect2D.PlayOneShot(impactClip, position, impactVolume);
        }
        StopFlightLoopSound();

        // Terrain is carved here only for direct hits with carving enabled. An explosion that is
        // not a direct hit does not carve terrain in this method.
        if (directHit && carveTerrainOnDirectHit)
        {
            CarveTerrain(position, craterRadius);
        }

        // Blast hit sounds play only when the explosion's own sound is not suppressed.
        DealBlastDamage(position, ignoredTank, !suppressSound);

        TankExplosionEffect2D.Spawn(position, explosionVisualRadius);
        if (triggerScreenWhiteoutOnExplosion)
        {
            NukeWhiteoutEffect2D.Trigger();
        }

        if (spawnImpactSmoke && !suppressSmoke)
        {
            SmokeEffect2D.SpawnImpact(position, explosionVisualRadius);
        }

        PublishNetworkState(false, true, directHit);
    }

    public void SetImpactSmokeEnabled(bool enabled)
    {
        spawnImpactSmoke = enabled;
    }

    /// <summary>
    /// With no clip or a non-positive volume, the loop is stopped. The first valid call creates the
    /// source through BattleSoundEffect2D.AttachLoop and returns. Later calls reconfigure the
    /// existing source in place as a non-spatial loop and restart it if it stopped.
    /// </summary>
    private void EnsureFlightLoopSound()
    {
        if (flightLoopSound == null || flightLoopSoundVolume <= 0f)
        {
            StopFlightLoopSound();
            return;
        }

        if (flightLoopSource == null)
        {
            flightLoopSource = BattleSoundEffect2D.AttachLoop(gameObject, flightLoopSound, flightLoopSoundVolume);
            return;
        }

        flightLoopSource.clip = flightLoopSound;
        flightLoopSource.volume = flightLoopSoundVolume;
        flightLoopSource.pitch = 1f;
        flightLoopSource.spatialBlend = 0f;
        flightLoopSource.playOnAwake = false;
        flightLoopSource.loop = true;
        if (!flightLoopSource.isPlaying)
        {
            flightLoopSource.Play();
        }
    }

    private void StopFlightLoopSound()
    {
        if (flightLoopSource == null)
        {
            return;
        }

        flightLoopSource.Stop();
    }

    /// <summary>
    /// Physics contacts for the locally simulated projectile. A dead tank's collider, or a tank
    /// collider that is not a hit collider, is ignored for the rest of this projectile's life.
    /// Non-tank contacts, a protected owner and a shielded tank return without resolving the
    /// projectile. Only a real hit damages the tank, completes the hit and despawns the projectile.
    /// </summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (exploded)
        {
            return;
        }

        if (IsOnlineRemoteProjectile())
        {
            return;
        }

        if (collision.contactCount == 0)
        {
            return;
        }

        TankHealth2D hitTank = collision.collider.GetComponentInParent<TankHealth2D>();
        if (hitTank != null && hitTank.IsDead)
        {
            IgnoreCollisionWith(collision.collider);
            return;
        }

        if (hitTank != null && !IsTankHitCollider(collision.collider, hitTank))
        {
            IgnoreCollisionWith(collision.collider);
            return;
        }

        if (hitTank == null || IsOwnerStillProtected(hitTank) || ShouldDeferDirectHitToShield(hitTank))
        {
            return;
        }

        // The first contact point is used as the hit point for the explosion and its sound.
        Vector2 hitPoint = collision.GetContact(0).point;
        ApplyDamage(hitTank, directHitDamage, awardsNormalProjectileDirectHit);
        CompleteDirectHit(hitPoint, hitTank);
        Despawn();
    }

    /// <summary>
    /// Follows the same filtering rules as OnCollisionEnter2D. The hit point is the spot on the
    /// other collider closest to the projectile's center, because a trigger has no contacts.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (exploded)
        {
            return;
        }

        if (IsOnlineRemoteProjectile())
        {
            return;
        }

        TankHealth2D hitTank = other.GetComponentInParent<TankHealth2D>();
        if (hitTank != null && hitTank.IsDead)
        {
            IgnoreCollisionWith(other);
            return;
        }

        if (hitTank != null && !IsTankHitCollider(other, hitTank))
        {
            IgnoreCollisionWith(other);
            return;
        }

        if (hitTank == null || IsOwnerStillProtected(hitTank) || ShouldDeferDirectHitToShield(hitTank))
        {
            return;
        }

        Vector2 hitPoint = other.ClosestPoint(transform.position);
        ApplyDamage(hitTank, directHitDamage, awardsNormalProjectileDirectHit);
        CompleteDirectHit(hitPoint, hitTank);
        Despawn();
    }

    /// <summary>
    /// A swept test that catches fast projectiles passing through a tank between steps. It samples
    /// the segment from previousPosition to the current position at steps of at most half the
    /// projectile radius, and counts a hit where a tank hit collider lies within one radius. Only
    /// the earliest hit along the path, across all tanks, is applied.
    /// </summary>
    private void CheckDirectHitAgainstTankColliders()
    {
        Vector2 currentPosition = transform.position;
        Vector2 movement = currentPosition - previousPosition;
        float projectileRadius = ProjectileRadius();
        float projectileRadiusSqr = projectileRadius * projectileRadius;
        // For example, 0.5 units of movement with radius 0.1 gives steps of 0.05, so 10 samples at
        // t = 0, 0.1, … 1. The step never drops below 0.01, and at least one step is taken, so
        // even a stationary projectile is tested.
        int sampleCount = Mathf.Max(1, Mathf.CeilToInt(movement.magnitude / Mathf.Max(0.01f, projectileRadius * 0.5f)));

        float bestTime = float.MaxValue;
        TankHealth2D bestTank = null;
        Vector2 bestHitPoint = currentPosition;

        TankHealth2D[] tanks = GetCachedTanks();
        for (int tankIndex = 0; tankIndex < tanks.Length; tankIndex++)
        {
            TankHealth2D tank = tanks[tankIndex];
            if (tank == null || IsOwnerStillProtected(tank) || ShouldDeferDirectHitToShield(tank) || tank.IsDead)
            {
                continue;
            }

            Collider2D[] colliders = tank.GetComponentsInChildren<Collider2D>();
            for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
            {
                Collider2D targetCollider = colliders[colliderIndex];
                if (targetCollider == null || !targetCollider.enabled || targetCollider == projectileCollider)
                {
                    continue;
                }

                if (!IsTankHitCollider(targetCollider, tank))
                {
                    continue;
                }

                for (int sample = 0; sample <= sampleCount; sample++)
                {
                    float time = sample / (float)sampleCount;
                    // Later samples on this collider cannot beat a hit already found at an earlier
                    // or equal time.
                    if (time >= bestTime)
                    {
                        break;
                    }

                    Vector2 samplePosition = Vector2.Lerp(previousPosition, currentPosition, time);
                    Vector2 closestPoint = targetCollider.ClosestPoint(samplePosition);
                    if ((closestPoint - samplePosition).sqrMagnitude > projectileRadiusSqr)
                    {
                        continue;
                    }

                    bestTime = time;
                    bestTank = tank;
                    bestHitPoint = closestPoint;
                    break;
                }
            }
        }

        if (bestTank == null)
        {
            return;
        }

        DamageTank(bestTank, bestHitPoint);
    }

    private void DamageTank(TankHealth2D tank, Vector2 hitPoint)
    {
        if (exploded)
        {
            return;
        }

        ApplyDamage(tank, directHitDamage, awardsNormalProjectileDirectHit);
        CompleteDirectHit(hitPoint, tank);
        Despawn();
    }

    /// <summary>
    /// With explodeOnDirectHit, the blast ignores the hit tank, so it is not damaged twice.
    /// Otherwise the projectile only marks itself exploded and plays the hit sound, with no blast
    /// or visuals. It publishes a direct hit that was not exploded, and remote copies replay it as
    /// a sound only.
    /// </summary>
    private void CompleteDirectHit(Vector2 hitPoint, TankHealth2D tank)
    {
        if (explodeOnDirectHit)
        {
            ExplodeDirectHit(hitPoint, tank);
            return;
        }

        exploded = true;
        BattleSoundEffect2D.PlayOneShot(
            directHitSound != null ? directHitSound : impactSound,
            hitPoint,
            directHitSound != null ? directHitSoundVolume : impactSoundVolume);
        StopFlightLoopSound();
        PublishNetworkState(false, false, true);
    }

    /// <summary>
    /// Runs every physics step because tanks can die mid-flight. Only the tank hit colliders of
    /// dead tanks are ignored, and other child colliders stay live.
    /// </summary>
    private void IgnoreDeadTankCollisions()
    {
        if (projectileCollider == null)
        {
            return;
        }

        TankHealth2D[] tanks = GetCachedTanks();
        for (int tankIndex = 0; tankIndex < tanks.Length; tankIndex++)
        {
            TankHealth2D tank = tanks[tankIndex];
            if (tank == null || !tank.IsDead)
            {
                continue;
            }

            Collider2D[] colliders = tank.GetComponentsInChildren<Collider2D>();
            for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
            {
                Collider2D targetCollider = colliders[colliderIndex];
                if (targetCollider != null && targetCollider != projectileCollider && IsTankHitCollider(targetCollider, tank))
                {
                    IgnoreCollisionWith(targetCollider);
                }
            }
        }
    }

    /// <summary>
    /// The radius is taken from the scaled circle radius, or half the smaller scaled capsule side, or
    /// half the bounds extent. It is at least 0.001, and 0.08 is used with no collider.
    /// </summary>
    private float ProjectileRadius()
    {
        if (projectileCollider == null)
        {
            projectileCollider = GetComponent<Collider2D>();
        }

        // For example, radius 0.1 under a lossy scale of (2, 1) gives 0.2, because the larger
        // absolute axis is used.
        if (projectileCollider is CircleCollider2D circle)
        {
            return Mathf.Max(0.001f, circle.radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y)));
        }

        if (projectileCollider is CapsuleCollider2D capsule)
        {
            // For example, a 0.2 × 0.6 capsule at unit scale gives 0.1.
            Vector2 effectiveSize = Vector2.Scale(capsule.size, new Vector2(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y)));
            return Mathf.Max(0.001f, Mathf.Min(Mathf.Abs(effectiveSize.x), Mathf.Abs(effectiveSize.y)) * 0.5f);
        }

        // For example, a box with extents (0.1, 0.1) has an extent length of about 0.141, giving
        // about 0.071.
        return projectileCollider != null
            ? Mathf.Max(0.001f, projectileCollider.bounds.extents.magnitude * 0.5f)
            : 0.08f;
    }

    private void IgnoreCollisionWith(Collider2D other)
    {
        if (projectileCollider == null)
        {
            projectileCollider = GetComponent<Collider2D>();
        }

        if (projectileCollider != null && other != null)
        {
            Physics2D.IgnoreCollision(projectileCollider, other, true);
        }
    }

    /// <summary>
    /// Only the tank given to Configure is protected. For example, at 0.06 s alive it is protected
    /// wherever the projectile is. After 0.1 s it stays protected until the projectile has been
    /// 0.05 units from its spawn point.
    /// </summary>
    private bool IsOwnerStillProtected(TankHealth2D tank)
    {
        return tank == ignoredDirectHitTank
            && (aliveTime < ownerDirectHitGraceTime || !hasClearedOwnerGraceDistance);
    }

    /// <summary>
    /// A shield that blocks projectiles always defers the direct hit. A held and visible shield
    /// defers it only when deferDirectHitWhileShielded is set. A deferred hit leaves the projectile
    /// in flight.
    /// </summary>
    private bool ShouldDeferDirectHitToShield(TankHealth2D tank)
    {
        if (tank == null)
        {
            return false;
        }

        PlayerShield2D shield = tank.GetComponent<PlayerShield2D>();
        return shield != null && (shield.BlocksProjectiles || (deferDirectHitWhileShielded && shield.IsShieldHeld && shield.IsShieldVisible));
    }

    /// <summary>
    /// OverlapCircleAll can return several colliders from one tank, so the set lets each tank take
    /// blast damage at most once. A tank is claimed only by a hit collider within blastRadius of
    /// the centre, so a collider failing the distance check leaves the tank open to another
    /// collider. ignoredTank is skipped, which on a direct hit is the tank already damaged.
    /// </summary>
    private void DealBlastDamage(Vector2 position, TankHealth2D ignoredTank, bool playHitSound)
    {
        if (blastDamage <= 0)
        {
            return;
        }

        Collider2D[] hits = Physics2D.OverlapCircleAll(position, blastRadius);
        HashSet<TankHealth2D> hitTanks = new HashSet<TankHealth2D>();
        for (int i = 0; i < hits.Length; i++)
        {
            Collider2D hit = hits[i];
            TankHealth2D hitTank = hit.GetComponentInParent<TankHealth2D>();
            if (hitTank == null || hitTank.IsDead || hitTank == ignoredTank || !IsTankHitCollider(hit, hitTank))
            {
                continue;
            }

            float distance = Vector2.Distance(position, hit.ClosestPoint(position));
            if (distance > blastRadius || !hitTanks.Add(hitTank))
            {
                continue;
            }

            if (playHitSound)
            {
                PlayBlastHitSound(position, hit);
            }

            ApplyDamage(hitTank, blastDamage);
        }
    }

    /// <summary>
    /// The sound plays at the point on the hit collider closest to the explosion, so it comes from
    /// the damaged tank.
    /// </summary>
    private void PlayBlastHitSound(Vector2 explosionPosition, Collider2D hit)
    {
        AudioClip clip = directHitSound != null ? directHitSound : impactSound;
        float volume = directHitSound != null ? directHitSoundVolume : impactSoundVolume;
        Vector2 soundPosition = hit != null ? hit.ClosestPoint(explosionPosition) : explosionPosition;
        BattleSoundEffect2D.PlayOneShot(clip, soundPosition, volume);
    }

    private void ApplyDamage(TankHealth2D tank, int damage)
    {
        ApplyDamage(tank, damage, false);
    }

    /// <summary>
    /// With an owner id, the damage is first offered to OnlineBattleSession, and if it accepts, no
    /// local damage is applied. Locally the owner tank is passed as the source. The direct-hit
    /// award goes only when the tank was alive, is still alive and lost HP. A killing blow or a hit
    /// that removed nothing earns no award.
    /// </summary>
    private void ApplyDamage(TankHealth2D tank, int damage, bool countNormalProjectileDirectHit)
    {
        if (tank == null)
        {
            return;
        }

        string attackerId = OwnerParticipantId;
        if (!string.IsNullOrEmpty(attackerId)
            && OnlineBattleSession.TryReportProjectileDamage(attackerId, tank, damage, countNormalProjectileDirectHit))
        {
            return;
        }

        bool wasAlive = !tank.IsDead;
        int previousHp = tank.CurrentHp;
        tank.TakeDamage(damage, ownerTank);
        if (countNormalProjectileDirectHit && wasAlive && !tank.IsDead && tank.CurrentHp < previousHp)
        {
            FindFirstObjectByType<DralalinLocalModeController>()?
                .AwardNormalProjectileDirectHit(attackerId, tank);
        }
    }

    /// <summary>
    /// Follows the same online-first rule as ApplyDamage. Otherwise the first DestructibleTerrain2D
    /// found in the scene is carved, and nothing happens when there is none.
    /// </summary>
    private void CarveTerrain(Vector2 position, float radius)
    {
        string attackerId = OwnerParticipantId;
        if (!string.IsNullOrEmpty(attackerId) && OnlineBattleSession.TryReportProjectileTerrainCarve(attackerId, position, radius))
        {
            return;
        }

        FindFirstObjectByType<DestructibleTerrain2D>()?.CarveCircle(position, radius);
    }

    /// <summary>
    /// Returns an empty string when there is no tank or the tank has no PlayerInputAuthority2D.
    /// </summary>
    private static string ResolveOwnerParticipantId(TankHealth2D tank)
    {
        if (tank == null)
        {
            return "";
        }

        PlayerInputAuthority2D authority = tank.GetComponent<PlayerInputAuthority2D>();
        return authority == null ? "" : authority.ParticipantId;
    }

    /// <summary>
    /// The array can hold tanks destroyed later in the frame. Callers null-check each entry, which
    /// with Unity objects also catches destroyed ones.
    /// </summary>
    private static TankHealth2D[] GetCachedTanks()
    {
        if (cachedTanksFrame != Time.frameCount || cachedTanks == null)
        {
            cachedTanks = FindObjectsByType<TankHealth2D>(FindObjectsSortMode.None);
            cachedTanksFrame = Time.frameCount;
        }

        return cachedTanks;
    }

    /// <summary>
    /// An inactive state marks the terminal as published before sending, so Despawn and OnDestroy
    /// will not repeat it. The rotation sent follows the velocity when rotateToVelocity is set, and
    /// the transform's z angle otherwise.
    /// </summary>
    private void PublishNetworkState(bool active, bool explodedOnOwner, bool directHit)
    {
        if (!hasNetworkIdentity)
        {
            return;
        }

        if (!active)
        {
            publishedTerminalState = true;
        }

        if (body == null)
        {
            body = GetComponent<Rigidbody2D>();
        }

        Vector2 velocity = body != null ? body.linearVelocity : Vector2.zero;
        float rotation = ResolveVelocityRotation(velocity, transform.eulerAngles.z);
        OnlineBattleSession.TryPublishProjectileState(
            ownerParticipantId,
            projectileSyncId,
            transform.position,
            velocity,
            rotation,
            active,
            explodedOnOwner,
            directHit);
    }

    /// <summary>
    /// The entry point for received projectile states. States owned by the local player are echoes
    /// and are dropped. For an unknown key, a terminal state is parked and an active one is
    /// discarded. Once a terminal state is queued, late active states are ignored so they cannot
    /// pull the projectile back.
    /// </summary>
    public static void ApplyNetworkProjectileState(
        string ownerParticipantId,
        int syncId,
        Vector2 position,
        Vector2 velocity,
        float rotationZ,
        bool active,
        bool explodedOnOwner,
        bool directHit)
    {
        if (ownerParticipantId == OnlineMatchRuntime.LocalPlayerId)
        {
            return;
        }

        if (!syncedProjectiles.TryGetValue(BuildSyncKey(ownerParticipantId, syncId), out TerrainProjectile2D projectile) || projectile == null)
        {
            if (!active)
            {
                StorePendingTerminalState(ownerParticipantId, syncId, position, velocity, rotationZ, explodedOnOwner, directHit);
            }

            return;
        }

        if (!active)
        {
            projectile.QueueRemoteTerminalState(position, velocity, rotationZ, explodedOnOwner, directHit);
            return;
        }

        if (projectile.hasQueuedRemoteTerminalState)
        {
            return;
        }

        projectile.EnqueueRemoteState(position, velocity, rotationZ);
    }

    /// <summary>
    /// The terminal position is added as a final snapshot with zero velocity, so LateUpdate glides
    /// into it before the outcome is applied. With an empty buffer, a start snapshot is backdated
    /// by the delay at the current position. For example, a current position of (0,0) and a
    /// terminal at (0.8,0) give a start velocity of (10,0).
    /// </summary>
    private void QueueRemoteTerminalState(Vector2 position, Vector2 velocity, float rotationZ, bool explodedOnOwner, bool directHit)
    {
        float now = Time.unscaledTime;
        queuedRemoteTerminalState = new TerminalProjectileState
        {
            Position = position,
            Velocity = velocity,
            RotationZ = rotationZ,
            ExplodedOnOwner = explodedOnOwner,
            DirectHit = directHit,
            ReceivedAt = now
        };
        hasQueuedRemoteTerminalState = true;

        if (remoteSnapshots.Count == 0)
        {
            Vector2 currentPosition = transform.position;
            remoteSnapshots.Add(new RemoteProjectileSnapshot
            {
                Position = currentPosition,
                Velocity = (position - currentPosition) / RemoteInterpolationDelay,
                RotationZ = transform.eulerAngles.z,
                ReceivedAt = now - RemoteInterpolationDelay
            });
        }

        remoteSnapshots.Add(new RemoteProjectileSnapshot
        {
            Position = position,
            Velocity = Vector2.zero,
            RotationZ = ResolveVelocityRotation(velocity, rotationZ),
            ReceivedAt = now
        });
        if (remoteSnapshots.Count > MaxRemoteSnapshots)
        {
            remoteSnapshots.RemoveAt(0);
        }
    }

    /// <summary>
    /// The queue and the buffer are cleared first, so LateUpdate cannot apply the state again. The
    /// projectile then snaps to the final position and flushes the smoke trail, replays the owner's
    /// outcome and despawns. A fall below the detonation line explodes silently. An explosion that
    /// was not a direct hit goes through the normal path. A direct hit without an explosion only
    /// plays a sound.
    /// </summary>
    private void ApplyQueuedRemoteTerminalState()
    {
        TerminalProjectileState terminalState = queuedRemoteTerminalState;
        hasQueuedRemoteTerminalState = false;
        queuedRemoteTerminalState = default;
        remoteSnapshots.Clear();

        ApplyRemoteState(terminalState.Position, terminalState.Velocity, terminalState.RotationZ);
        SmokeTrailEmitter2D trailEmitter = GetComponent<SmokeTrailEmitter2D>();
        if (trailEmitter != null)
        {
            trailEmitter.FlushProjectilePath();
        }

        if (terminalState.ExplodedOnOwner)
        {
            if (terminalState.DirectHit)
            {
                // No tank is excluded from this replayed blast, because the hit tank is not known
                // on this side.
                ExplodeDirectHit(terminalState.Position, null);
            }
            else if (terminalState.Position.y <= AttackDetonationMinY + 0.01f)
            {
                Explode(terminalState.Position, null, false, true, true);
            }
            else
            {
                Explode(terminalState.Position);
            }
        }
        else if (terminalState.DirectHit)
        {
            PlayRemoteDirectHitSound(terminalState.Position);
        }

        Despawn();
    }

    /// <summary>
    /// The first snapshot is applied at once, so the projectile does not sit at its spawn point
    /// until a second one arrives.
    /// </summary>
    private void EnqueueRemoteState(Vector2 position, Vector2 velocity, float rotationZ)
    {
        float rotation = ResolveVelocityRotation(velocity, rotationZ);
        remoteSnapshots.Add(new RemoteProjectileSnapshot
        {
            Position = position,
            Velocity = velocity,
            RotationZ = rotation,
            ReceivedAt = Time.unscaledTime
        });

        if (remoteSnapshots.Count > MaxRemoteSnapshots)
        {
            remoteSnapshots.RemoveAt(0);
        }

        if (remoteSnapshots.Count == 1)
        {
            ApplyRemoteVisualState(position, velocity, rotation);
        }
    }

    /// <summary>
    /// Sets the transform and the body together and resets previousPosition. Syncing the transforms
    /// keeps physics queries in line with the visual position.
    /// </summary>
    private void ApplyRemoteVisualState(Vector2 position, Vector2 velocity, float rotationZ)
    {
        transform.position = new Vector3(position.x, position.y, transform.position.z);
        transform.rotation = Quaternion.Euler(0f, 0f, rotationZ);
        if (body == null)
        {
            body = GetComponent<Rigidbody2D>();
        }

        if (body != null)
        {
            body.position = position;
            body.rotation = rotationZ;
        }

        previousPosition = position;
        Physics2D.SyncTransforms();
    }

    private void ApplyRemoteState(Vector2 position, Vector2 velocity, float rotationZ)
    {
        float visualRotation = ResolveVelocityRotation(velocity, rotationZ);
        transform.position = new Vector3(position.x, position.y, transform.position.z);
        transform.rotation = Quaternion.Euler(0f, 0f, visualRotation);
        if (body == null)
        {
            body = GetComponent<Rigidbody2D>();
        }

        if (body != null)
        {
            // A remote projectile's body stays still, because it is moved only by applied states.
            body.linearVelocity = IsOnlineRemoteProjectile() ? Vector2.zero : velocity;
            body.rotation = visualRotation;
        }

        previousPosition = position;
        Physics2D.SyncTransforms();
    }

    /// <summary>
    /// For example, a velocity of (0, 5) gives 90° and (-1, 0) gives 180°. A speed at or below 0.01
    /// keeps the current rotation, because the angle would be unstable.
    /// </summary>
    private void ApplyVelocityRotation()
    {
        if (!rotateToVelocity)
        {
            return;
        }

        if (body == null)
        {
            body = GetComponent<Rigidbody2D>();
        }

        Vector2 velocity = body != null ? body.linearVelocity : Vector2.zero;

        if (velocity.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        float rotation = Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;
        transform.rotation = Quaternion.Euler(0f, 0f, rotation);

        if (body != null)
        {
            body.rotation = rotation;
        }
    }

    /// <summary>
    /// Follows the same rule as ApplyVelocityRotation but only computes the angle. The fallback is
    /// returned when rotation is disabled or the speed is near zero.
    /// </summary>
    private float ResolveVelocityRotation(Vector2 velocity, float fallbackRotationZ)
    {
        if (!rotateToVelocity || velocity.sqrMagnitude <= 0.0001f)
        {
            return fallbackRotationZ;
        }

        return Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;
    }

    private void RegisterSyncedProjectile()
    {
        if (!hasNetworkIdentity)
        {
            return;
        }

        // A newer instance with the same key replaces the old entry. A terminal state parked for
        // this key is consumed and routed back through ApplyNetworkProjectileState.
        string key = BuildSyncKey(ownerParticipantId, projectileSyncId);
        syncedProjectiles[key] = this;
        if (pendingTerminalStates.TryGetValue(key, out TerminalProjectileState terminalState))
        {
            pendingTerminalStates.Remove(key);
            ApplyNetworkProjectileState(
                ownerParticipantId,
                projectileSyncId,
                terminalState.Position,
                terminalState.Velocity,
                terminalState.RotationZ,
                false,
                terminalState.ExplodedOnOwner,
                terminalState.DirectHit);
        }
    }

    /// <summary>
    /// A remote copy must not collide or fall by itself, so its collider is disabled and its body
    /// becomes kinematic with no gravity or velocity. A locally simulated copy gets its collider
    /// back and a dynamic body, but its gravity scale is not restored here.
    /// </summary>
    private void UpdateRemoteCollisionMode()
    {
        if (projectileCollider == null)
        {
            projectileCollider = GetComponent<Collider2D>();
        }

        if (body == null)
        {
            body = GetComponent<Rigidbody2D>();
        }

        if (IsOnlineRemoteProjectile())
        {
            if (projectileCollider != null)
            {
                projectileCollider.enabled = false;
            }

            if (body != null)
            {
                body.bodyType = RigidbodyType2D.Kinematic;
                body.gravityScale = 0f;
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
            }

            return;
        }

        if (projectileCollider != null)
        {
            projectileCollider.enabled = true;
        }

        if (body != null)
        {
            body.bodyType = RigidbodyType2D.Dynamic;
        }
    }

    /// <summary>
    /// Marks the projectile exploded, so Despawn will not publish, and plays the direct-hit sound
    /// with its impact fallback.
    /// </summary>
    private void PlayRemoteDirectHitSound(Vector2 position)
    {
        exploded = true;
        BattleSoundEffect2D.PlayOneShot(
            directHitSound != null ? directHitSound : impactSound,
            position,
            directHitSound != null ? directHitSoundVolume : impactSoundVolume);
        StopFlightLoopSound();
    }

    private bool IsOnlineRemoteProjectile()
    {
        // Unlike the check in LateUpdate, this one also needs
        // OnlineMatchRuntime.HasPendingOnlineMatch.
        return OnlineMatchRuntime.HasPendingOnlineMatch
            && hasNetworkIdentity
            && ownerParticipantId != OnlineMatchRuntime.LocalPlayerId;
    }

    private void UnregisterSyncedProjectile()
    {
        if (!hasNetworkIdentity)
        {
            return;
        }

        string key = BuildSyncKey(ownerParticipantId, projectileSyncId);
        // The entry is removed only while it still points to this instance, so a newer projectile
        // that took over the key stays registered.
        if (syncedProjectiles.TryGetValue(key, out TerrainProjectile2D projectile) && projectile == this)
        {
            syncedProjectiles.Remove(key);
        }
    }

    /// <summary>
    /// Publishes a terminal state if none was sent, then clears the snapshots and the identity, so
    /// a pooled instance is no longer reached by network updates. If the pool does not take the
    /// object back, it is destroyed.
    /// </summary>
    public void Despawn()
    {
        if (!exploded && !publishedTerminalState)
        {
            PublishNetworkState(false, false, false);
        }

        StopFlightLoopSound();
        remoteSnapshots.Clear();
        hasQueuedRemoteTerminalState = false;
        queuedRemoteTerminalState = default;
        UnregisterSyncedProjectile();
        hasNetworkIdentity = false;
        ownerParticipantId = "";
        projectileSyncId = -1;
        if (!PooledProjectile2D.Return(gameObject))
        {
            Destroy(gameObject);
        }
    }

    private static string BuildSyncKey(string ownerParticipantId, int syncId)
    {
        // For example, owner "A" with sync id 3 gives "A:3".
        return ownerParticipantId + ":" + syncId;
    }

    private static void StorePendingTerminalState(
        string ownerParticipantId,
        int syncId,
        Vector2 position,
        Vector2 velocity,
        float rotationZ,
        bool explodedOnOwner,
        bool directHit)
    {
        if (ownerParticipantId == OnlineMatchRuntime.LocalPlayerId)
        {
            return;
        }

        CleanupPendingTerminalStates();
        // A later terminal state for the same key overwrites the earlier one.
        pendingTerminalStates[BuildSyncKey(ownerParticipantId, syncId)] = new TerminalProjectileState
        {
            Position = position,
            Velocity = velocity,
            RotationZ = rotationZ,
            ExplodedOnOwner = explodedOnOwner,
            DirectHit = directHit,
            ReceivedAt = Time.unscaledTime
        };
    }

    /// <summary>
    /// Does nothing until more than 64 states are parked. Then entries received 8 s ago or earlier
    /// are removed, with keys collected first because a dictionary cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private static void CleanupPendingTerminalStates()
    {
        if (pendingTerminalStates.Count <= 64)
        {
            return;
        }

        float expiredBefore = Time.unscaledTime - 8f;
        List<string> removeKeys = new List<string>();
        foreach (KeyValuePair<string, TerminalProjectileState> item in pendingTerminalStates)
        {
            if (item.Value.ReceivedAt <= expiredBefore)
            {
                removeKeys.Add(item.Key);
            }
        }

        for (int i = 0; i < removeKeys.Count; i++)
        {
            pendingTerminalStates.Remove(removeKeys[i]);
        }
    }

    /// <summary>
    /// A collider counts as a hit collider when it is the collider on the tank's own object. It
    /// also counts when it sits under an active CardboardArmor2D whose object is that same tank.
    /// Any other child collider is not a hit collider.
    /// </summary>
    private bool IsTankHitCollider(Collider2D candidate, TankHealth2D tank)
    {
        if (candidate == null || tank == null)
        {
            return false;
        }

        Collider2D rootCollider = tank.GetComponent<Collider2D>();
        if (candidate == rootCollider)
        {
            return true;
        }

        CardboardArmor2D armor = candidate.GetComponentInParent<CardboardArmor2D>();
        return armor != null && armor.IsActive && armor.GetComponent<TankHealth2D>() == tank;
    }
}
