/*
 * Runs one flying-saucer event in a 2D battle. The saucer crosses from a start point to an end
 * point and is destroyed at the end if nothing hits it. If a projectile hits it on that pass, it
 * climbs away, hides, and then returns to run one of four events fixed at spawn: lifting a leader
 * away, grabbing a participant with an arm, a sweeping laser that ends in a flatten call, or a
 * roaming downward laser. Update dispatches on UfoState, each event dispatches again on its own
 * phase enum, and stateTimer is reset at every transition so each phase times itself from zero.
 * Targets, capture, damage and flattening all go through the owning controller, while this class
 * drives motion, line visuals and sounds from sprite, material and clips cached in static fields.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(CircleCollider2D))]
public sealed class UfoEvent2D : MonoBehaviour
{
    /// <summary>
    /// Seconds for the whole patrol pass; when the pass reaches t = 1 without a hit, the saucer is
    /// destroyed.
    /// </summary>
    private const float FlightDuration = 4.6f;
    private const float HitRadius = 0.44f;
    /// <summary>
    /// Height shared by the event entry point, the capture sky point, the satellite laser path and
    /// the nuke hover point (0.25 above).
    /// </summary>
    private const float FlightY = 3.9f;
    private const float ReturnDelay = 2.2f;
    private const float EventDuration = 10f;
    /// <summary>
    /// Seconds between satellite laser damage pulses. FireSatelliteLaser carries the leftover time
    /// between frames, so one second of laser gives 72 pulses whatever the frame rate.
    /// </summary>
    private const float LaserHitInterval = 1f / 72f;
    private const float NukeFlattenDescentDuration = 0.9f;
    private const float NukeFlattenHoldDuration = 0.45f;
    private const float NukeFlattenLaserDuration = 0.95f;
    private const float NukeFlattenExplosionDelay = 1f;
    private const float AbductionEntryDuration = 0.75f;
    private const float AbductionMoveDuration = 1.05f;
    private const float LeaderAbductionBeamDuration = 1.15f;
    private const float LeaderAbductionExitHoldDuration = 1f;
    private const float CaptureGrabDuration = 0.45f;
    private const float CaptureLiftDuration = 1.575f;
    private const float TwoPi = Mathf.PI * 2f;
    private const int LaserDamage = 4;
    /// <summary>
    /// Projectile hits counted only during the CaptureNearest event; reaching this count ends the
    /// capture early.
    /// </summary>
    private const int CaptureBreakHits = 4;
    /// <summary>
    /// Number of nuke sweep lines: index 0 is the current beam and the rest trail it as afterimages
    /// of earlier frames.
    /// </summary>
    private const int NukeFlattenAfterimageCount = 4;
    /// <summary>
    /// Static scratch array shared by every instance for OverlapCircle. It holds at most 16
    /// overlaps per check, and extra overlaps are not reported. Each slot is set to null as it is
    /// read.
    /// </summary>
    private static readonly Collider2D[] ProjectileHitBuffer = new Collider2D[16];
    /// <summary>
    /// The static fields below are filled on first use and reused by every later saucer.
    /// </summary>
    private static Sprite ufoSprite;
    private static Material lineMaterial;
    private static AudioClip ufoLoopSound;
    private static AudioClip impactSound;
    private static AudioClip directHitSound;
    private static AudioClip generatedImpactSound;

    /// <summary>
    /// Supplies target positions and applies every gameplay effect; set once in Configure.
    /// </summary>
    private DralalinLocalModeController controller;
    private SpriteRenderer spriteRenderer;
    private CircleCollider2D hitCollider;
    private AudioSource loopSource;
    private AudioSource nukeFlattenLaserLoopSource;
    private SmokeTrailEmitter2D smoke;
    /// <summary>
    /// The start and end of the patrol pass, linearly interpolated by UpdatePatrol.
    /// </summary>
    private Vector2 startPosition;
    private Vector2 endPosition;
    /// <summary>
    /// Patrol position without the bob offset. After a hit, it holds the point the retreat climbs
    /// away from.
    /// </summary>
    private Vector2 pathPosition;
    private float elapsed;
    private float stateTimer;
    private float laserDamageTimer;
    /// <summary>
    /// Set by the first accepted hit, so a later hit cannot restart HitRetreat.
    /// </summary>
    private bool hitOnce;
    /// <summary>
    /// In online matches, this becomes true once a hit claim has succeeded or a network hit was
    /// applied, so further contacts send no more claims.
    /// </summary>
    private bool hitClaimSent;
    private int captureHitCount;
    /// <summary>
    /// +1 when the pass goes right (or straight up or down), -1 when it goes left. It flips the
    /// sprite, and the retreat and exit drift sideways against it.
    /// </summary>
    private float travelDirection = 1f;
    /// <summary>
    /// Scales both exit speed and exit duration. Leader abduction sets 0.5, so the exit takes 3.6 s
    /// instead of 1.8 s over the same distance.
    /// </summary>
    private float exitSpeedMultiplier = 1f;
    /// <summary>
    /// Id of the projectile owner who caused the hit; the capture event passes it to the controller
    /// when choosing a target.
    /// </summary>
    private string hitterId = string.Empty;
    /// <summary>
    /// Empty while nobody is held. Every path that hands the participant back clears it, so
    /// OnDestroy then releases an empty id.
    /// </summary>
    private string capturedParticipantId = string.Empty;
    /// <summary>
    /// Valid only for the LeaderAbduction and CaptureNearest events.
    /// </summary>
    private AbductionPhase abductionPhase;
    private Vector2 abductionMoveStart;
    private Vector2 abductionTargetPosition;
    /// <summary>
    /// Participant position when the beam or grab began; the lift path starts above this point.
    /// </summary>
    private Vector2 capturedStartPosition;
    private LineRenderer abductionBeamLine;
    private LineRenderer satelliteLaserLine;
    private LineRenderer[] captureArmLines;
    private NukeFlattenPhase nukeFlattenPhase;
    private LineRenderer[] nukeFlattenLaserLines;
    /// <summary>
    /// Ordered newest first: slot i holds the sweep end from i frames ago.
    /// nukeFlattenLaserHistoryCount says how many slots are filled in the current sweep.
    /// </summary>
    private Vector2[] nukeFlattenLaserEndHistory;
    private int nukeFlattenLaserHistoryCount;
    private UfoState state;
    private UfoEventKind eventKind;
    /// <summary>
    /// Event kind stored as an int clamped to 0..3, cast to UfoEventKind in enum order when the
    /// event begins.
    /// </summary>
    private int configuredEventKind;
    /// <summary>
    /// X coordinate where the satellite laser event appears, clamped to ±5.5.
    /// </summary>
    private float configuredSatelliteEntryX;

    /// <summary>
    /// Order in a normal run is Patrol, HitRetreat, ReturnDelay, Event, Exit. Without a hit, Patrol
    /// ends the object directly.
    /// </summary>
    private enum UfoState
    {
        Patrol,
        HitRetreat,
        ReturnDelay,
        Event,
        Exit
    }

    private enum UfoEventKind
    {
        LeaderAbduction,
        CaptureNearest,
        NukeFlatten,
        SatelliteLaser
    }

    private enum NukeFlattenPhase
    {
        Descent,
        Hold,
        LaserSweep,
        ExplosionDelay
    }

    /// <summary>
    /// The leader path uses Entry, MoveToTarget, Attach and Complete. The capture path uses Entry,
    /// MoveToTarget, Attach, Lift and Hold. Hold has no timed end and runs until the capture hit
    /// count is reached.
    /// </summary>
    private enum AbductionPhase
    {
        Entry,
        MoveToTarget,
        Attach,
        Lift,
        Hold,
        Complete
    }

    /// <summary>
    /// AddComponent runs Awake at once on the new active object, so renderer, collider and smoke
    /// exist before Configure reads them.
    /// </summary>
    public static UfoEvent2D Spawn(Vector2 start, Vector2 end, DralalinLocalModeController owner, DestructibleTerrain2D ownerTerrain, int eventKind, float satelliteEntryX)
    {
        var ufo = new GameObject("UFO Event")
        {
            transform =
            {
                position = start
            }
        }.AddComponent<UfoEvent2D>();
        ufo.Configure(start, end, owner, ownerTerrain, eventKind, satelliteEntryX);
        return ufo;
    }

    /// <summary>
    /// A kinematic, zero-gravity Rigidbody2D lets the trigger collider report OnTriggerEnter2D
    /// while the transform is moved directly. Sorting order 74 places the saucer under its lines,
    /// which use 75 to 78.
    /// </summary>
    private void Awake()
    {
        var body = gameObject.AddComponent<Rigidbody2D>();
        body.bodyType = RigidbodyType2D.Kinematic;
        body.gravityScale = 0f;
        body.simulated = true;

        spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = UfoSprite();
        spriteRenderer.sortingOrder = 74;

        hitCollider = GetComponent<CircleCollider2D>();
        hitCollider.isTrigger = true;
        hitCollider.radius = HitRadius;

        smoke = gameObject.AddComponent<SmokeTrailEmitter2D>();
        smoke.Configure(0.04f, 0.16f, 0.18f, 3, 5, false, Vector3.down * 0.1f, 0.08f, Vector2.zero);
        smoke.SetEmissionState(false, true);
    }

    /// <summary>
    /// Example: start (-8, 3.9) and end (8, 3.9) give travelDirection 1 and no flip. An eventKind
    /// of 7 clamps to 3 (SatelliteLaser), and -2 clamps to 0 (LeaderAbduction).
    /// </summary>
    private void Configure(Vector2 start, Vector2 end, DralalinLocalModeController owner, DestructibleTerrain2D ownerTerrain, int eventKind, float satelliteEntryX)
    {
        startPosition = start;
        endPosition = end;
        pathPosition = startPosition;
        travelDirection = endPosition.x >= startPosition.x ? 1f : -1f;
        controller = owner;
        configuredEventKind = Mathf.Clamp(eventKind, 0, 3);
        configuredSatelliteEntryX = Mathf.Clamp(satelliteEntryX, -5.5f, 5.5f);

        if (spriteRenderer != null)
        {
            spriteRenderer.flipX = travelDirection < 0f;
        }

        // The hover loop starts here and keeps playing through patrol. It stops only during
        // HitRetreat's hiding and restarts in BeginEvent.
        StartLoopSound();
    }

    private void Update()
    {
        switch (state)
        {
            case UfoState.Patrol:
                UpdatePatrol();
                break;
            case UfoState.HitRetreat:
                UpdateHitRetreat();
                break;
            case UfoState.ReturnDelay:
                UpdateReturnDelay();
                break;
            case UfoState.Event:
                UpdateEvent();
                break;
            case UfoState.Exit:
                UpdateExit();
                break;
        }
    }

    /// <summary>
    /// Stops both loops and releases any participant still held, upright-flag and hover coil both
    /// false. The explicit handover paths clear the id first, so this does not repeat them.
    /// </summary>
    private void OnDestroy()
    {
        StopLoopSound();
        StopNukeFlattenLaserLoopSound();
        controller?.ReleaseUfoCapturedParticipant(capturedParticipantId, false, false);
    }

    /// <summary>
    /// Trigger entry catches most contacts. UpdatePatrol and UpdateCaptureNearestEvent also poll
    /// overlaps each frame through CheckProjectileHits.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        TryHandleProjectileHit(other);
    }

    /// <summary>
    /// Applies a hit reported over the network. It accepts only the first hit, and only during
    /// Patrol, returning false otherwise. The saucer snaps to the reported point so the retreat
    /// starts where the hit happened; a null attacker becomes an empty id.
    /// </summary>
    public bool ApplyNetworkHit(string attackerId, Vector2 hitPosition)
    {
        if (hitOnce || state != UfoState.Patrol)
        {
            return false;
        }

        hitOnce = true;
        hitClaimSent = true;
        hitterId = attackerId ?? string.Empty;
        transform.position = hitPosition;
        pathPosition = hitPosition;
        state = UfoState.HitRetreat;
        stateTimer = 0f;
        smoke?.SetEmissionState(true, true);
        return true;
    }

    /// <summary>
    /// Example: after 2.3 s, t = 0.5, so the saucer sits at the midpoint of the pass. The ±0.04 bob
    /// at 9 rad/s is added to the transform but not to pathPosition.
    /// </summary>
    private void UpdatePatrol()
    {
        elapsed += Time.deltaTime;
        var t = Mathf.Clamp01(elapsed / FlightDuration);
        pathPosition = Vector2.Lerp(startPosition, endPosition, t);
        var bob = Mathf.Sin(elapsed * 9f) * 0.04f;
        transform.position = pathPosition + Vector2.up * bob;
        CheckProjectileHits();
        if (t >= 1f)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Over 1.2 s, eased by t*t so it accelerates, the saucer climbs from 0.1 below pathPosition to
    /// 1.4 back and 3.3 up. Example: moving right from (2, 3.9), it goes from (2, 3.8) to (0.6,
    /// 7.1). It then hides, goes silent and waits.
    /// </summary>
    private void UpdateHitRetreat()
    {
        stateTimer += Time.deltaTime;
        var localStart = pathPosition + Vector2.down * 0.1f;
        var outUpEnd = localStart + new Vector2(-travelDirection * 1.4f, 3.3f);
        var t = Mathf.Clamp01(stateTimer / 1.2f);
        transform.position = Vector2.Lerp(localStart, outUpEnd, t * t);
        if (t >= 1f)
        {
            state = UfoState.ReturnDelay;
            stateTimer = 0f;
            StopLoopSound();
            if (spriteRenderer != null)
            {
                spriteRenderer.enabled = false;
            }

            smoke?.SetEmissionState(false, false);
        }
    }

    /// <summary>
    /// Waits 2.2 s with the saucer hidden before starting the configured event.
    /// </summary>
    private void UpdateReturnDelay()
    {
        stateTimer += Time.deltaTime;
        if (stateTimer < ReturnDelay)
        {
            return;
        }

        BeginEvent();
    }

    /// <summary>
    /// Resets the per-event counters and the default collider, shows the saucer again and restarts
    /// the loop. Nuke places itself. Satellite laser needs only the entry point. Both abduction
    /// kinds ask the controller for a target and exit at once if none is given.
    /// </summary>
    private void BeginEvent()
    {
        state = UfoState.Event;
        stateTimer = 0f;
        laserDamageTimer = 0f;
        captureHitCount = 0;
        exitSpeedMultiplier = 1f;
        eventKind = (UfoEventKind)configuredEventKind;
        ConfigureHitCollider(HitRadius, Vector2.zero);
        if (spriteRenderer != null)
        {
            spriteRenderer.enabled = true;
        }

        StartLoopSound();
        if (eventKind == UfoEventKind.NukeFlatten)
        {
            BeginNukeFlattenEvent();
            return;
        }

        transform.position = EventEntryPosition();

        if (eventKind == UfoEventKind.LeaderAbduction)
        {
            if (!controller.TryGetUfoLeaderAbductionTarget(out capturedParticipantId, out abductionTargetPosition))
            {
                BeginExit();
                return;
            }

            BeginAbductionEvent(armCapture: false);
            return;
        }

        if (eventKind == UfoEventKind.CaptureNearest)
        {
            if (!controller.TryGetUfoCaptureTarget(hitterId, transform.position, out capturedParticipantId, out abductionTargetPosition))
            {
                BeginExit();
                return;
            }

            // The capture event shrinks the collider to radius 0.24 and shifts it 0.16 up in local
            // space. TryHandleProjectileHit then counts only projectiles that reach this smaller
            // circle.
            ConfigureHitCollider(0.24f, new Vector2(0f, 0.16f));
            BeginAbductionEvent(armCapture: true);
            return;
        }
    }

    /// <summary>
    /// stateTimer is advanced here once per frame, before dispatch, so the phase methods only read
    /// it.
    /// </summary>
    private void UpdateEvent()
    {
        stateTimer += Time.deltaTime;

        if (eventKind == UfoEventKind.CaptureNearest)
        {
            UpdateCaptureNearestEvent();
        }
        else if (eventKind == UfoEventKind.LeaderAbduction)
        {
            UpdateLeaderAbductionEvent();
        }
        else if (eventKind == UfoEventKind.NukeFlatten)
        {
            UpdateNukeFlattenEvent();
        }
        else if (eventKind == UfoEventKind.SatelliteLaser)
        {
            // The target x swings within ±5.8 with a period of about 4.65 s (2π / 1.35). Lerping
            // by deltaTime × 1.7 each frame eases toward that target, so the saucer trails it. The
            // event ends after EventDuration.
            var lateralX = Mathf.Sin(stateTimer * 1.35f) * 5.8f;
            transform.position = Vector2.Lerp(transform.position, new Vector2(lateralX, FlightY), Time.deltaTime * 1.7f);
            FireSatelliteLaser(new Vector2(transform.position.x, transform.position.y - 0.15f));
            if (stateTimer >= EventDuration)
            {
                BeginExit();
            }
        }
    }

    /// <summary>
    /// Replaces the position set from EventEntryPosition with the high entry point (0, 6.15). With
    /// armCapture true, the small collider set by the caller is kept.
    /// </summary>
    private void BeginAbductionEvent(bool armCapture)
    {
        abductionPhase = AbductionPhase.Entry;
        stateTimer = 0f;
        abductionMoveStart = AbductionEntryPosition();
        transform.position = abductionMoveStart;
        HideAbductionBeam();
        HideCaptureArm();

        if (!armCapture)
        {
            ConfigureHitCollider(HitRadius, Vector2.zero);
        }
    }

    /// <summary>
    /// The leader path has no Lift or Hold. Complete waits LeaderAbductionExitHoldDuration from the
    /// moment the beam finished, then exits.
    /// </summary>
    private void UpdateLeaderAbductionEvent()
    {
        switch (abductionPhase)
        {
            case AbductionPhase.Entry:
                UpdateAbductionEntry();
                break;
            case AbductionPhase.MoveToTarget:
                UpdateAbductionMoveToTarget(drawArm: false);
                break;
            case AbductionPhase.Attach:
                UpdateLeaderAbductionBeam();
                break;
            case AbductionPhase.Complete:
                if (stateTimer >= LeaderAbductionExitHoldDuration)
                {
                    BeginExit();
                }
                break;
        }
    }

    /// <summary>
    /// Polls for projectile hits before the phase step, so hits can count in every capture phase,
    /// including Entry and Hold.
    /// </summary>
    private void UpdateCaptureNearestEvent()
    {
        CheckProjectileHits();

        switch (abductionPhase)
        {
            case AbductionPhase.Entry:
                UpdateAbductionEntry();
                break;
            case AbductionPhase.MoveToTarget:
                UpdateAbductionMoveToTarget(drawArm: false);
                break;
            case AbductionPhase.Attach:
                UpdateCaptureGrab();
                break;
            case AbductionPhase.Lift:
                UpdateCaptureLift();
                break;
            case AbductionPhase.Hold:
                UpdateCaptureHold();
                break;
        }

        // After four projectile hits during any capture phase, the saucer explodes and frees the
        // participant upright on a hover coil slow fall. The id is cleared first so that OnDestroy
        // does not release the participant a second time.
        if (captureHitCount >= CaptureBreakHits)
        {
            TankExplosionEffect2D.Spawn(transform.position, 0.55f);
            controller.ReleaseUfoCapturedParticipant(capturedParticipantId, faceUp: true, grantHoverCoil: true);
            capturedParticipantId = string.Empty;
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Descends from (0, 6.15) to (0, 4.25) over 0.75 s with SmoothStep easing. The move phase then
    /// starts from wherever the saucer ended up.
    /// </summary>
    private void UpdateAbductionEntry()
    {
        var t = Mathf.Clamp01(stateTimer / AbductionEntryDuration);
        transform.position = Vector2.Lerp(AbductionEntryPosition(), AbductionCenterPosition(), Mathf.SmoothStep(0f, 1f, t));
        if (t >= 1f)
        {
            abductionPhase = AbductionPhase.MoveToTarget;
            stateTimer = 0f;
            abductionMoveStart = transform.position;
        }
    }

    /// <summary>
    /// Refreshes the target from the controller each frame when it reports a position; otherwise
    /// the last known position is kept. The saucer glides to 1.35 above that target over 1.05 s,
    /// and the final target is recorded as the start point for the next phase.
    /// </summary>
    private void UpdateAbductionMoveToTarget(bool drawArm)
    {
        if (controller.TryGetUfoParticipantPosition(capturedParticipantId, out var livePosition))
        {
            abductionTargetPosition = livePosition;
        }

        var hoverPosition = TargetHoverPosition(abductionTargetPosition);
        var t = Mathf.Clamp01(stateTimer / AbductionMoveDuration);
        transform.position = Vector2.Lerp(abductionMoveStart, hoverPosition, Mathf.SmoothStep(0f, 1f, t));
        if (drawArm)
        {
            DrawCaptureArm(transform.position, abductionTargetPosition, t);
        }

        if (t >= 1f)
        {
            abductionPhase = AbductionPhase.Attach;
            stateTimer = 0f;
            capturedStartPosition = abductionTargetPosition;
        }
    }

    /// <summary>
    /// The saucer hovers above the target position recorded when the move phase ended, bobbing
    /// ±0.025. Example with that target at (2, -1): the hover is (2, 0.35), and at t = 0.5 the beam
    /// end sits halfway between (2, -1) and roughly (2, 0.23). When the beam finishes, the
    /// controller completes the abduction and the exit runs at half speed.
    /// </summary>
    private void UpdateLeaderAbductionBeam()
    {
        controller.TryBeginUfoCapture(capturedParticipantId);
        transform.position = TargetHoverPosition(abductionTargetPosition) + Vector2.up * (Mathf.Sin(stateTimer * 12f) * 0.025f);
        var t = Mathf.Clamp01(stateTimer / LeaderAbductionBeamDuration);
        var beamTarget = Vector2.Lerp(abductionTargetPosition, (Vector2)transform.position + Vector2.down * 0.12f, Mathf.SmoothStep(0f, 1f, t));
        DrawAbductionBeam(transform.position, beamTarget, t);
        // The participant is carried along the beam. beamTarget moves from where the participant
        // stood when the beam began to 0.12 below the saucer as t goes from 0 to 1.
        controller.MoveUfoAbductedParticipant(capturedParticipantId, beamTarget);

        if (t >= 1f)
        {
            HideAbductionBeam();
            controller.CompleteUfoLeaderAbduction(capturedParticipantId);
            capturedParticipantId = string.Empty;
            exitSpeedMultiplier = 0.5f;
            abductionPhase = AbductionPhase.Complete;
            stateTimer = 0f;
        }
    }

    /// <summary>
    /// Keeps tracking the live target while the arm extends over 0.45 s; DrawCaptureArm clamps
    /// extension past 1. At the end, the controller must accept the capture. If it refuses, the arm
    /// is hidden, the id is cleared and the saucer exits.
    /// </summary>
    private void UpdateCaptureGrab()
    {
        if (controller.TryGetUfoParticipantPosition(capturedParticipantId, out var livePosition))
        {
            abductionTargetPosition = livePosition;
        }

        transform.position = TargetHoverPosition(abductionTargetPosition) + Vector2.up * (Mathf.Sin(stateTimer * 10f) * 0.02f);
        DrawCaptureArm(transform.position, abductionTargetPosition, stateTimer / CaptureGrabDuration);
        if (stateTimer >= CaptureGrabDuration)
        {
            if (!controller.TryBeginUfoCapture(capturedParticipantId))
            {
                HideCaptureArm();
                capturedParticipantId = string.Empty;
                BeginExit();
                return;
            }

            capturedStartPosition = abductionTargetPosition;
            abductionPhase = AbductionPhase.Lift;
            stateTimer = 0f;
        }
    }

    /// <summary>
    /// Over 1.575 s with SmoothStep easing, the saucer rises from above the grab point to (0,
    /// FlightY). The participant is held 0.7 below it, with the arm fully extended to that anchor.
    /// </summary>
    private void UpdateCaptureLift()
    {
        var t = Mathf.Clamp01(stateTimer / CaptureLiftDuration);
        var skyPosition = new Vector2(0f, FlightY);
        transform.position = Vector2.Lerp(TargetHoverPosition(capturedStartPosition), skyPosition, Mathf.SmoothStep(0f, 1f, t));
        var captureAnchor = (Vector2)transform.position + Vector2.down * 0.7f;
        controller.HoldUfoCapturedParticipant(capturedParticipantId, captureAnchor);
        DrawCaptureArm(transform.position, captureAnchor, 1f);
        if (t >= 1f)
        {
            abductionPhase = AbductionPhase.Hold;
            stateTimer = 0f;
        }
    }

    /// <summary>
    /// Eases the saucer back to (0, FlightY) while pinning the participant at the fixed point (0,
    /// FlightY - 0.7). The anchor does not follow the saucer's eased position.
    /// </summary>
    private void UpdateCaptureHold()
    {
        transform.position = Vector2.Lerp(transform.position, new Vector2(0f, FlightY), Time.deltaTime * 2.4f);
        var captureAnchor = new Vector2(0f, FlightY - 0.7f);
        controller.HoldUfoCapturedParticipant(capturedParticipantId, captureAnchor);
        DrawCaptureArm(transform.position, captureAnchor, 1f);
    }

    /// <summary>
    /// Width pulses ±0.04 at 18 rad/s of game time, widening from 0.28 at the saucer to 0.58 at the
    /// target. Alpha rises with progress: the near end goes from 0.34 to 0.58 and the far end from
    /// 0.12 to 0.30.
    /// </summary>
    private void DrawAbductionBeam(Vector2 origin, Vector2 target, float progress)
    {
        var line = EnsureAbductionBeamLine();
        line.enabled = true;
        var pulse = Mathf.Sin(Time.time * 18f) * 0.04f;
        line.startWidth = 0.28f + pulse;
        line.endWidth = 0.58f + pulse;
        line.startColor = new Color(0.65f, 1f, 1f, 0.34f + progress * 0.24f);
        line.endColor = new Color(0.85f, 1f, 1f, 0.12f + progress * 0.18f);
        line.SetPosition(0, origin + Vector2.down * 0.08f);
        line.SetPosition(1, target);
    }

    /// <summary>
    /// Created once as a child so it is destroyed with the saucer. World-space positions keep the
    /// endpoints independent of the parent's movement, and sorting order 75 draws it above the
    /// saucer.
    /// </summary>
    private LineRenderer EnsureAbductionBeamLine()
    {
        if (abductionBeamLine != null)
        {
            return abductionBeamLine;
        }

        var lineObject = new GameObject("UFO Abduction Beam");
        lineObject.transform.SetParent(transform, false);
        abductionBeamLine = lineObject.AddComponent<LineRenderer>();
        abductionBeamLine.useWorldSpace = true;
        abductionBeamLine.positionCount = 2;
        abductionBeamLine.sortingOrder = 75;
        abductionBeamLine.material = LineMaterial();
        abductionBeamLine.enabled = false;
        return abductionBeamLine;
    }

    private void HideAbductionBeam()
    {
        if (abductionBeamLine != null)
        {
            abductionBeamLine.enabled = false;
        }
    }

    /// <summary>
    /// The hook slides from 0.16 below the saucer toward 0.2 above the target, with two prongs 0.18
    /// to each side and 0.16 down. Example: origin (0, 2), target (0, 0), extension 0.5: the joint
    /// is at (0, 1.84) and the hook at (0, 1.02).
    /// </summary>
    private void DrawCaptureArm(Vector2 origin, Vector2 target, float extension)
    {
        EnsureCaptureArmLines();
        var hookPosition = Vector2.Lerp(origin + Vector2.down * 0.16f, target + Vector2.up * 0.2f, Mathf.Clamp01(extension));
        var ufoJoint = origin + Vector2.down * 0.16f;
        var hookLeft = hookPosition + new Vector2(-0.18f, -0.16f);
        var hookRight = hookPosition + new Vector2(0.18f, -0.16f);

        SetLine(captureArmLines[0], ufoJoint, hookPosition, 0.07f, new Color(0.9f, 0.92f, 0.95f, 1f));
        SetLine(captureArmLines[1], hookPosition, hookLeft, 0.06f, new Color(0.9f, 0.92f, 0.95f, 1f));
        SetLine(captureArmLines[2], hookPosition, hookRight, 0.06f, new Color(0.9f, 0.92f, 0.95f, 1f));
    }

    /// <summary>
    /// Builds three child lines: index 0 is the shaft and 1 and 2 are the prongs. DrawCaptureArm
    /// relies on that indexing.
    /// </summary>
    private void EnsureCaptureArmLines()
    {
        if (captureArmLines != null)
        {
            return;
        }

        captureArmLines = new LineRenderer[3];
        for (var i = 0; i < captureArmLines.Length; i++)
        {
            var lineObject = new GameObject("UFO Capture Arm " + (i + 1));
            lineObject.transform.SetParent(transform, false);
            var line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.sortingOrder = 75;
            line.material = LineMaterial();
            line.enabled = false;
            captureArmLines[i] = line;
        }
    }

    private static void SetLine(LineRenderer line, Vector2 a, Vector2 b, float width, Color color)
    {
        line.enabled = true;
        line.startWidth = width;
        line.endWidth = width;
        line.startColor = color;
        line.endColor = color;
        line.SetPosition(0, a);
        line.SetPosition(1, b);
    }

    /// <summary>
    /// Safe to call before any arm has been drawn; it does nothing when the lines were never
    /// created.
    /// </summary>
    private void HideCaptureArm()
    {
        if (captureArmLines == null)
        {
            return;
        }

        for (var i = 0; i < captureArmLines.Length; i++)
        {
            if (captureArmLines[i] != null)
            {
                captureArmLines[i].enabled = false;
            }
        }
    }

    /// <summary>
    /// Same point as NukeFlattenEntryStartPosition, above the event flight height, so both events
    /// descend into view.
    /// </summary>
    private static Vector2 AbductionEntryPosition()
    {
        return new Vector2(0f, 6.15f);
    }

    private static Vector2 AbductionCenterPosition()
    {
        return new Vector2(0f, FlightY + 0.35f);
    }

    /// <summary>
    /// Hover offset used by the move, beam, grab and lift phases: 1.35 units above the participant.
    /// </summary>
    private static Vector2 TargetHoverPosition(Vector2 targetPosition)
    {
        return targetPosition + Vector2.up * 1.35f;
    }

    /// <summary>
    /// Fetches the collider again if the cached reference is missing. BeginEvent,
    /// BeginAbductionEvent and BeginExit use it to restore the default radius after the capture
    /// event shrank it.
    /// </summary>
    private void ConfigureHitCollider(float radius, Vector2 offset)
    {
        if (hitCollider == null)
        {
            hitCollider = GetComponent<CircleCollider2D>();
        }

        if (hitCollider != null)
        {
            hitCollider.radius = radius;
            hitCollider.offset = offset;
        }
    }

    /// <summary>
    /// Starts from (0, 6.15) with smoke off and an empty afterimage history before the descent.
    /// </summary>
    private void BeginNukeFlattenEvent()
    {
        nukeFlattenPhase = NukeFlattenPhase.Descent;
        stateTimer = 0f;
        nukeFlattenLaserHistoryCount = 0;
        HideNukeFlattenLaser();
        transform.position = NukeFlattenEntryStartPosition();
        smoke?.SetEmissionState(false, true);
    }

    private void UpdateNukeFlattenEvent()
    {
        switch (nukeFlattenPhase)
        {
            case NukeFlattenPhase.Descent:
                UpdateNukeFlattenDescent();
                break;
            case NukeFlattenPhase.Hold:
                UpdateNukeFlattenHold();
                break;
            case NukeFlattenPhase.LaserSweep:
                UpdateNukeFlattenLaserSweep();
                break;
            case NukeFlattenPhase.ExplosionDelay:
                UpdateNukeFlattenExplosionDelay();
                break;
        }
    }

    /// <summary>
    /// Descends to (0, 4.15) over 0.9 s and snaps exactly onto the hover point when done, so later
    /// bobbing starts from there.
    /// </summary>
    private void UpdateNukeFlattenDescent()
    {
        var t = Mathf.Clamp01(stateTimer / NukeFlattenDescentDuration);
        transform.position = Vector2.Lerp(NukeFlattenEntryStartPosition(), NukeFlattenHoverPosition(), Mathf.SmoothStep(0f, 1f, t));
        if (t >= 1f)
        {
            nukeFlattenPhase = NukeFlattenPhase.Hold;
            stateTimer = 0f;
            transform.position = NukeFlattenHoverPosition();
        }
    }

    /// <summary>
    /// Hovers 0.45 s, then clears the history and starts the laser loop for the sweep.
    /// </summary>
    private void UpdateNukeFlattenHold()
    {
        transform.position = NukeFlattenHoverPosition() + Vector2.up * (Mathf.Sin(stateTimer * 8f) * 0.025f);
        if (stateTimer >= NukeFlattenHoldDuration)
        {
            nukeFlattenPhase = NukeFlattenPhase.LaserSweep;
            stateTimer = 0f;
            nukeFlattenLaserHistoryCount = 0;
            StartNukeFlattenLaserLoopSound();
        }
    }

    /// <summary>
    /// Sweeps the beam end from past the lower-right corner of the view to past the left edge over
    /// 0.95 s. The view bounds are read from Camera.main every frame, which gives a changing end
    /// point if the camera size changes.
    /// </summary>
    private void UpdateNukeFlattenLaserSweep()
    {
        transform.position = NukeFlattenHoverPosition() + Vector2.up * (Mathf.Sin(stateTimer * 11f) * 0.025f);
        var t = Mathf.Clamp01(stateTimer / NukeFlattenLaserDuration);
        var currentEnd = Vector2.Lerp(NukeFlattenLaserStartEnd(), NukeFlattenLaserFinishEnd(), Mathf.SmoothStep(0f, 1f, t));
        DrawNukeFlattenLaser(transform.position, currentEnd);
        if (t >= 1f)
        {
            nukeFlattenPhase = NukeFlattenPhase.ExplosionDelay;
            stateTimer = 0f;
            HideNukeFlattenLaser();
            StopNukeFlattenLaserLoopSound();
        }
    }

    /// <summary>
    /// After 1 s, plays the explosion sounds, has the controller apply the flatten, and exits.
    /// </summary>
    private void UpdateNukeFlattenExplosionDelay()
    {
        transform.position = NukeFlattenHoverPosition() + Vector2.up * (Mathf.Sin(stateTimer * 9f) * 0.025f);
        if (stateTimer >= NukeFlattenExplosionDelay)
        {
            PlayNukeFlattenExplosionSounds();
            controller.ApplyUfoNukeFlatten();
            BeginExit();
        }
    }

    /// <summary>
    /// Moves 2.3 up and 0.35 against travelDirection per second, times the multiplier. Because the
    /// end test also scales by the multiplier, the climb is always 4.14 up and 0.63 sideways; at
    /// 0.5 it simply takes 3.6 s.
    /// </summary>
    private void UpdateExit()
    {
        stateTimer += Time.deltaTime;
        transform.position += new Vector3(0.35f * -travelDirection, 2.3f, 0f) * (Time.deltaTime * exitSpeedMultiplier);
        if (stateTimer * exitSpeedMultiplier >= 1.8f)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// The beam runs 12 units straight down. Example at 30 fps: deltaTime ≈ 0.0333 gives two pulses
    /// of LaserDamage, leaving about 0.0056 s for the next frame. Debug.DrawLine shows only in the
    /// editor's scene view.
    /// </summary>
    private void FireSatelliteLaser(Vector2 origin)
    {
        var end = origin + Vector2.down * 12f;
        Debug.DrawLine(origin, end, Color.cyan);
        DrawLaserVisual(origin, end);
        laserDamageTimer += Time.deltaTime;
        while (laserDamageTimer >= LaserHitInterval)
        {
            laserDamageTimer -= LaserHitInterval;
            controller.ApplyUfoSatelliteLaserPulse(origin, end, LaserDamage);
        }
    }

    /// <summary>
    /// Width and colour are fixed when the line is created; each call only toggles visibility and
    /// moves the endpoints.
    /// </summary>
    private void DrawLaserVisual(Vector2 origin, Vector2 end)
    {
        var line = satelliteLaserLine;
        if (line == null)
        {
            var lineObject = new GameObject("UFO Satellite Laser");
            lineObject.transform.SetParent(transform, false);
            line = satelliteLaserLine = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.22f;
            line.endWidth = 0.34f;
            line.sortingOrder = 76;
            line.material = LineMaterial();
            line.startColor = new Color(0.55f, 1f, 1f, 0.8f);
            line.endColor = new Color(1f, 1f, 1f, 0.65f);
        }

        // This LineRenderer is visible only during the satellite laser. BeginExit disables it too.
        line.enabled = state == UfoState.Event && eventKind == UfoEventKind.SatelliteLaser;
        line.SetPosition(0, origin);
        line.SetPosition(1, end);
    }

    /// <summary>
    /// Hides every line, stops the sweep loop and the smoke, and restores the default collider. The
    /// hover loop keeps playing during the climb.
    /// </summary>
    private void BeginExit()
    {
        state = UfoState.Exit;
        stateTimer = 0f;
        smoke?.SetEmissionState(false, false);
        var line = satelliteLaserLine;
        if (line != null)
        {
            line.enabled = false;
        }

        HideNukeFlattenLaser();
        StopNukeFlattenLaserLoopSound();
        HideAbductionBeam();
        HideCaptureArm();
        ConfigureHitCollider(HitRadius, Vector2.zero);
    }

    /// <summary>
    /// Only the satellite laser uses the configured x; every other event enters at x = 0.
    /// </summary>
    private Vector2 EventEntryPosition()
    {
        if (eventKind == UfoEventKind.SatelliteLaser)
        {
            return new Vector2(configuredSatelliteEntryX, FlightY);
        }

        return new Vector2(0f, FlightY);
    }

    private static Vector2 NukeFlattenEntryStartPosition()
    {
        return new Vector2(0f, 6.15f);
    }

    private static Vector2 NukeFlattenHoverPosition()
    {
        return new Vector2(0f, FlightY + 0.25f);
    }

    /// <summary>
    /// orthographicSize is half the view height and aspect × that is half the width; without a
    /// camera, 5.4 and 9.6 are used. The bounds ignore the camera's position, so they assume a view
    /// centred on the origin. With the fallback values, the sweep starts at (10.8, -5.8) and ends
    /// at (-10.8, -2.268).
    /// </summary>
    private static Vector2 NukeFlattenLaserStartEnd()
    {
        var camera = Camera.main;
        var halfHeight = camera != null ? camera.orthographicSize : 5.4f;
        var halfWidth = camera != null ? camera.aspect * halfHeight : 9.6f;
        return new Vector2(halfWidth + 1.2f, -halfHeight - 0.4f);
    }

    private static Vector2 NukeFlattenLaserFinishEnd()
    {
        var camera = Camera.main;
        var halfHeight = camera != null ? camera.orthographicSize : 5.4f;
        var halfWidth = camera != null ? camera.aspect * halfHeight : 9.6f;
        return new Vector2(-halfWidth - 1.2f, -halfHeight * 0.42f);
    }

    private void DrawNukeFlattenLaser(Vector2 origin, Vector2 end)
    {
        EnsureNukeFlattenLaserLines();
        for (var i = nukeFlattenLaserEndHistory.Length - 1; i > 0; i--)
        {
            nukeFlattenLaserEndHistory[i] = nukeFlattenLaserEndHistory[i - 1];
        }

        nukeFlattenLaserEndHistory[0] = end;
        nukeFlattenLaserHistoryCount = Mathf.Min(nukeFlattenLaserHistoryCount + 1, nukeFlattenLaserEndHistory.Length);

        for (var i = 0; i < nukeFlattenLaserLines.Length; i++)
        {
            var line = nukeFlattenLaserLines[i];
            var visible = i < nukeFlattenLaserHistoryCount;
            line.enabled = visible;
            if (!visible)
            {
                continue;
            }

            var alpha = i == 0 ? 0.9f : Mathf.Lerp(0.36f, 0.08f, i / (float)(nukeFlattenLaserLines.Length - 1));
            var width = i == 0 ? 0.16f : Mathf.Lerp(0.13f, 0.06f, i / (float)(nukeFlattenLaserLines.Length - 1));
            var color = new Color(1f, 0.55f, 0.78f, alpha);
            line.startWidth = width;
            line.endWidth = width * 1.2f;
            line.startColor = color;
            line.endColor = color;
            line.SetPosition(0, origin);
            line.SetPosition(1, nukeFlattenLaserEndHistory[i]);
        }
    }

    private void HideNukeFlattenLaser()
    {
        if (nukeFlattenLaserLines == null)
        {
            return;
        }

        for (var i = 0; i < nukeFlattenLaserLines.Length; i++)
        {
            if (nukeFlattenLaserLines[i] != null)
            {
                nukeFlattenLaserLines[i].enabled = false;
            }
        }
    }

    /// <summary>
    /// The sorting order 78 - i draws the newest line on top of its afterimages.
    /// </summary>
    private void EnsureNukeFlattenLaserLines()
    {
        if (nukeFlattenLaserLines != null)
        {
            return;
        }

        nukeFlattenLaserLines = new LineRenderer[NukeFlattenAfterimageCount];
        nukeFlattenLaserEndHistory = new Vector2[NukeFlattenAfterimageCount];
        for (var i = 0; i < nukeFlattenLaserLines.Length; i++)
        {
            var lineObject = new GameObject("UFO Nuke Sweep Laser " + (i + 1));
            lineObject.transform.SetParent(transform, false);
            var line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.sortingOrder = 78 - i;
            line.material = LineMaterial();
            line.enabled = false;
            nukeFlattenLaserLines[i] = line;
        }
    }

    /// <summary>
    /// Uses the collider's current offset and radius in world space, so the shrunken capture circle
    /// is checked too. NoFilter returns colliders on every layer. It stops at the first projectile
    /// handled, so at most one hit counts per frame; four capture hits need at least four frames.
    /// </summary>
    private void CheckProjectileHits()
    {
        var filter = new ContactFilter2D().NoFilter();
        var center = hitCollider != null ? (Vector2)transform.TransformPoint(hitCollider.offset) : (Vector2)transform.position;
        var radius = hitCollider != null ? hitCollider.radius : HitRadius;
        var hitCount = Physics2D.OverlapCircle(center, radius, filter, ProjectileHitBuffer);
        for (var i = 0; i < hitCount; i++)
        {
            var hit = ProjectileHitBuffer[i];
            ProjectileHitBuffer[i] = null;
            if (TryHandleProjectileHit(hit))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns true when a projectile was consumed. During capture, a projectile must reach the
    /// shrunken circle. In online matches where this side is host authority, non-capture hits by
    /// other players are refused. The projectile then explodes at the saucer and despawns, even
    /// during states where the hit changes nothing.
    /// </summary>
    private bool TryHandleProjectileHit(Collider2D other)
    {
        if (other == null)
        {
            return false;
        }

        var projectile = other.GetComponentInParent<TerrainProjectile2D>();
        if (projectile == null)
        {
            return false;
        }

        if (state == UfoState.Event && eventKind == UfoEventKind.CaptureNearest && !IsProjectileInsideCurrentHitCollider(other))
        {
            return false;
        }

        var attackerId = projectile.OwnerParticipantId;
        if (OnlineMatchRuntime.HasPendingOnlineMatch)
        {
            var isCaptureBounce = state == UfoState.Event && eventKind == UfoEventKind.CaptureNearest;
            if (!isCaptureBounce && controller != null && controller.IsOnlineHostAuthority() && attackerId != OnlineMatchRuntime.LocalPlayerId)
            {
                return false;
            }
        }

        projectile.Explode(transform.position);
        projectile.Despawn();

        if (state == UfoState.Event && eventKind == UfoEventKind.CaptureNearest)
        {
            captureHitCount++;
            return true;
        }

        // Online, this path changes no state beyond the claim; the switch to HitRetreat happens
        // through ApplyNetworkHit. A failed claim leaves hitClaimSent false, so the next contact
        // tries again.
        if (OnlineMatchRuntime.HasPendingOnlineMatch)
        {
            if (!hitClaimSent)
            {
                hitClaimSent = OnlineBattleSession.TryClaimUfoHit(attackerId, transform.position);
            }
            return true;
        }

        // Offline, only the first hit during Patrol starts the retreat; later contacts still
        // consume the projectile.
        if (hitOnce || state != UfoState.Patrol)
        {
            return true;
        }

        hitOnce = true;
        hitterId = attackerId;
        pathPosition = transform.position;
        state = UfoState.HitRetreat;
        stateTimer = 0f;
        smoke?.SetEmissionState(true, true);
        return true;
    }

    /// <summary>
    /// Compares the projectile collider's closest point with the circle centre. Example with radius
    /// 0.24: a point 0.3 away gives 0.09 &gt; 0.0576 and is rejected.
    /// </summary>
    private bool IsProjectileInsideCurrentHitCollider(Collider2D projectileCollider)
    {
        var center = hitCollider != null ? (Vector2)transform.TransformPoint(hitCollider.offset) : (Vector2)transform.position;
        var radius = hitCollider != null ? hitCollider.radius : HitRadius;
        var closestPoint = projectileCollider != null ? projectileCollider.ClosestPoint(center) : center;
        return (closestPoint - center).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Does nothing if a loop is already attached; StopLoopSound destroys the source component so a
    /// later call can attach a fresh one.
    /// </summary>
    private void StartLoopSound()
    {
        if (loopSource != null)
        {
            return;
        }

        loopSource = BattleSoundEffect2D.AttachLoop(gameObject, UfoLoopSound(), 0.18f, 1f);
    }

    private void StopLoopSound()
    {
        if (loopSource == null)
        {
            return;
        }

        Destroy(loopSource);
        loopSource = null;
    }

    private void StartNukeFlattenLaserLoopSound()
    {
        if (nukeFlattenLaserLoopSource != null)
        {
            return;
        }

        nukeFlattenLaserLoopSource = BattleSoundEffect2D.AttachLoop(gameObject, PlayerCannon2D.SharedLaserLoopClip(), 0.32f, 1f);
    }

    private void StopNukeFlattenLaserLoopSound()
    {
        if (nukeFlattenLaserLoopSource == null)
        {
            return;
        }

        Destroy(nukeFlattenLaserLoopSource);
        nukeFlattenLaserLoopSource = null;
    }

    /// <summary>
    /// Two one-shots at the saucer's position, each with its own random factor between 0.96 and
    /// 1.04.
    /// </summary>
    private void PlayNukeFlattenExplosionSounds()
    {
        var soundPosition = (Vector2)transform.position;
        BattleSoundEffect2D.PlayOneShot(ResolveDirectHitSound(), soundPosition, 1f, Random.Range(0.96f, 1.04f));
        BattleSoundEffect2D.PlayOneShot(ResolveImpactSound(), soundPosition, 1f, Random.Range(0.96f, 1.04f));
    }

    /// <summary>
    /// A clip that loads is cached. If loading returns nothing, the fallback clip is returned
    /// uncached, so the resource load is tried again on the next call.
    /// </summary>
    private static AudioClip ResolveDirectHitSound()
    {
        if (directHitSound != null)
        {
            return directHitSound;
        }

        directHitSound = BattleSoundEffect2D.LoadResourceClip("SE/直撃");
        return directHitSound != null ? directHitSound : PlayerCannon2D.SharedLaserDirectHitClip();
    }

    private static AudioClip ResolveImpactSound()
    {
        if (impactSound != null)
        {
            return impactSound;
        }

        impactSound = BattleSoundEffect2D.LoadResourceClip("SE/着弾");
        return impactSound != null ? impactSound : GeneratedImpactSound();
    }

    /// <summary>
    /// 0.28 s at 44100 Hz gives 12348 mono samples. Each sample mixes 42% white noise with 58% of a
    /// 90 Hz sine that fades linearly, all under a (1 - t)^2.2 envelope. The noise is drawn once
    /// and then cached with the clip.
    /// </summary>
    private static AudioClip GeneratedImpactSound()
    {
        if (generatedImpactSound != null)
        {
            return generatedImpactSound;
        }

        const int sampleRate = 44100;
        const float duration = 0.28f;
        var sampleCount = Mathf.CeilToInt(sampleRate * duration);
        var samples = new float[sampleCount];
        for (var i = 0; i < sampleCount; i++)
        {
            var t = i / (float)sampleCount;
            var envelope = Mathf.Pow(1f - t, 2.2f);
            var noise = Random.value * 2f - 1f;
            var tone = Mathf.Sin(i / (float)sampleRate * 90f * Mathf.PI * 2f) * (1f - t);
            samples[i] = (noise * 0.42f + tone * 0.58f) * envelope;
        }

        generatedImpactSound = AudioClip.Create("UFO Impact Explosion", sampleCount, 1, sampleRate, false);
        generatedImpactSound.SetData(samples, 0);
        return generatedImpactSound;
    }

    /// <summary>
    /// One material is shared by every beam, arm and laser line, so none is left behind when a
    /// saucer is destroyed.
    /// </summary>
    private static Material LineMaterial()
    {
        return lineMaterial != null ? lineMaterial : (lineMaterial = new Material(Shader.Find("Sprites/Default")));
    }

    /// <summary>
    /// Draws a 48×24 point-filtered texture with pixels-per-unit equal to the width, so the sprite
    /// is 1 unit wide and 0.5 tall. Dome pixels take precedence over the body shapes, and the three
    /// light pixels override both.
    /// </summary>
    private static Sprite UfoSprite()
    {
        if (ufoSprite != null)
        {
            return ufoSprite;
        }

        const int width = 48;
        const int height = 24;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Maps the pixel grid to [-1, 1] on both axes: x = 0 gives -1 and x = 47 gives 1;
                // y = 0 gives -1 and y = 23 gives 1.
                var p = new Vector2((x - (width - 1) * 0.5f) / ((width - 1) * 0.5f), (y - (height - 1) * 0.5f) / ((height - 1) * 0.5f));
                var dome = p.y > -0.15f && p.y < 0.9f && p.x * p.x * 1.8f + (p.y - 0.05f) * (p.y - 0.05f) * 2.8f <= 1f;
                var saucer = p.y > -0.45f && p.y < 0.24f && p.x * p.x + p.y * p.y * 5.5f <= 1f;
                var underside = p.y > -0.58f && p.y < -0.25f && Mathf.Abs(p.x) < 0.82f;
                var color = new Color(0f, 0f, 0f, 0f);
                if (dome)
                {
                    color = new Color(0.55f, 1f, 1f, 0.82f);
                }
                else if (saucer || underside)
                {
                    color = new Color(0.78f, 0.82f, 0.86f, 1f);
                }

                if ((x == 14 || x == 24 || x == 34) && y >= 7 && y <= 8)
                {
                    color = new Color(1f, 0.95f, 0.25f, 1f);
                }

                texture.SetPixel(x, y, color);
            }
        }

        texture.Apply();
        ufoSprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), width);
        return ufoSprite;
    }

    /// <summary>
    /// 0.42 s at 44100 Hz gives 18522 samples. The phase is 2π × (520 + hover) × time, where hover
    /// swings ±18 at 5.5 cycles per second, giving a warbling tone at amplitude 0.24.
    /// </summary>
    private static AudioClip UfoLoopSound()
    {
        if (ufoLoopSound != null)
        {
            return ufoLoopSound;
        }

        const int sampleRate = 44100;
        const float duration = 0.42f;
        var sampleCount = Mathf.CeilToInt(sampleRate * duration);
        var samples = new float[sampleCount];
        for (var i = 0; i < sampleCount; i++)
        {
            var time = i / (float)sampleRate;
            var hover = Mathf.Sin(TwoPi * 5.5f * time) * 18f;
            samples[i] = Mathf.Sin(TwoPi * (520f + hover) * time) * 0.24f;
        }

        ufoLoopSound = AudioClip.Create("UFO Loop", sampleCount, 1, sampleRate, false);
        ufoLoopSound.SetData(samples, 0);
        return ufoLoopSound;
    }
}
