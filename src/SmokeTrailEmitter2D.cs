/*
 * Turns an object's motion into a series of smoke puffs through SmokeEffect2D, either jet puffs on
 * a fixed timer or projectile puffs laid evenly along the path travelled. Callers tune it with
 * Configure and switch it with SetEmissionState; FixedUpdate then emits at the world point of
 * localOffset each physics step, and FlushProjectilePath forces a catch-up emission in projectile
 * mode. lastEmissionPosition and emissionTimer carry path and timing state between steps, and
 * switching emission off resets both so the next start puffs immediately at the current point.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class SmokeTrailEmitter2D : MonoBehaviour
{
    [SerializeField] private bool useJetSmoke = false;
    [SerializeField] private float emissionInterval = 0.08f;
    [SerializeField] private float activeSize = 0.18f;
    [SerializeField] private float idleSize = 0.1f;
    [SerializeField] private int activeParticleCount = 3;
    [SerializeField] private int idleParticleCount = 1;
    [SerializeField] private Vector3 localOffset = Vector3.zero;
    [SerializeField] private float inheritVelocityFactor = 0.08f;
    [SerializeField] private Vector2 extraDrift = new Vector2(0f, 0.03f);

    private Rigidbody2D attachedBody;
    private bool emitWhileActive;
    private bool useActiveSize;
    private float emissionTimer;
    private bool pathInitialized;
    private Vector2 lastEmissionPosition;

    public void Configure(
        float interval,
        float activeSmokeSize,
        float idleSmokeSize,
        int activeCount,
        int idleCount,
        bool jetSmoke,
        Vector3 offset,
        float velocityFactor,
        Vector2 drift)
    {
        // Floors keep the timer loop finite and sizes and counts positive; offset and drift are
        // stored as given.
        emissionInterval = Mathf.Max(0.01f, interval);
        activeSize = Mathf.Max(0.03f, activeSmokeSize);
        idleSize = Mathf.Max(0.03f, idleSmokeSize);
        activeParticleCount = Mathf.Max(1, activeCount);
        idleParticleCount = Mathf.Max(1, idleCount);
        useJetSmoke = jetSmoke;
        localOffset = offset;
        inheritVelocityFactor = Mathf.Max(0f, velocityFactor);
        extraDrift = drift;
    }

    /// <summary>
    /// shouldEmit switches emission on or off, while active picks the active or the idle size and
    /// particle count for each puff.
    /// </summary>
    public void SetEmissionState(bool shouldEmit, bool active)
    {
        emitWhileActive = shouldEmit;
        useActiveSize = active;
        if (!shouldEmit)
        {
            emissionTimer = 0f;
            pathInitialized = false;
        }
    }

    public void FlushProjectilePath()
    {
        // Jet mode has no path to fill, so only projectile mode is flushed.
        if (!emitWhileActive || useJetSmoke)
        {
            return;
        }

        // TransformPoint returns a Vector3; assigning it to a Vector2 drops z.
        Vector2 currentPosition = transform.TransformPoint(localOffset);
        if (!pathInitialized)
        {
            pathInitialized = true;
            lastEmissionPosition = currentPosition;
            EmitSmoke(currentPosition);
            return;
        }

        // Fills the gap since the last puff, then always puffs at the exact current point and
        // restarts both path and timer from there.
        EmitProjectilePathSmoke(currentPosition);
        EmitSmoke(currentPosition);
        lastEmissionPosition = currentPosition;
        emissionTimer = 0f;
    }

    private void Awake()
    {
        attachedBody = GetComponentInParent<Rigidbody2D>();
    }

    private void FixedUpdate()
    {
        if (!emitWhileActive)
        {
            return;
        }

        Vector2 currentPosition = transform.TransformPoint(localOffset);
        if (!pathInitialized)
        {
            pathInitialized = true;
            lastEmissionPosition = currentPosition;
            EmitSmoke(currentPosition);
            return;
        }

        if (!useJetSmoke)
        {
            EmitProjectilePathSmoke(currentPosition);
            return;
        }

        // Surplus time is carried over, so a short interval can give several puffs in one step,
        // e.g. interval 0.01 with a 0.02 s step emits twice at the same point.
        emissionTimer += Time.fixedDeltaTime;
        float interval = Mathf.Max(0.01f, emissionInterval);
        while (emissionTimer >= interval)
        {
            emissionTimer -= interval;
            EmitSmoke(currentPosition);
        }
    }

    private void EmitProjectilePathSmoke(Vector2 currentPosition)
    {
        Vector2 previousPosition = lastEmissionPosition;
        Vector2 travel = currentPosition - previousPosition;
        float travelDistance = travel.magnitude;
        float size = useActiveSize ? activeSize : idleSize;
        // Puff spacing scales with size: 0.18 gives 0.135, while 0.05 gives 0.0375, raised to the
        // 0.055 floor.
        float spacing = Mathf.Max(0.055f, size * 0.75f);

        // Slow or stationary movement still puffs, but only once the timer reaches the interval,
        // at the current point.
        if (travelDistance < spacing)
        {
            emissionTimer += Time.fixedDeltaTime;
            if (emissionTimer < Mathf.Max(0.01f, emissionInterval))
            {
                return;
            }

            emissionTimer = 0f;
            EmitSmoke(currentPosition);
            lastEmissionPosition = currentPosition;
            return;
        }

        emissionTimer = 0f;

        Vector2 travelDirection = travel / travelDistance;
        // Caps puffs per step at 10. Trace: travel 0.3 with spacing 0.135 gives ceil(2.22) = 3
        // tries; puffs land at 0.135 and 0.27, and the third would reach 0.405, past 0.3, so it
        // breaks.
        int maxBetweenSmokes = Mathf.Clamp(Mathf.CeilToInt(travelDistance / spacing), 1, 10);
        float traveled = 0f;
        for (int i = 0; i < maxBetweenSmokes; i++)
        {
            if (traveled + spacing > travelDistance)
            {
                break;
            }

            traveled += spacing;
            EmitSmoke(previousPosition + travelDirection * traveled);
        }

        // Unless the last puff lands exactly on the current point, the path resumes from the last
        // puff, so the leftover (0.03 in the trace above) carries into the next step.
        lastEmissionPosition = traveled >= travelDistance ? currentPosition : previousPosition + travelDirection * traveled;
    }

    private void EmitSmoke(Vector2 position)
    {
        float size = useActiveSize ? activeSize : idleSize;
        int particleCount = useActiveSize ? activeParticleCount : idleParticleCount;

        if (useJetSmoke)
        {
            SmokeEffect2D.SpawnJetTrail(position, size, particleCount);
        }
        else
        {
            SmokeEffect2D.SpawnProjectileTrail(position, size, particleCount);
        }
    }
}
