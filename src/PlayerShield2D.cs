/*
 * Runs an energy-limited shield ring around a tank. Each frame, Update decides whether the shield
 * is held, either from the input router or from a remote visual state. SetShieldState then drains
 * energy and grows or shrinks the radius, UpdateInvulnerability switches shield invulnerability on
 * the health component, and UpdateVisual redraws a wavy LineRenderer ring. FixedUpdate pushes
 * nearby projectiles away while the ring is up. Energy is counted in seconds of holding, so the
 * default 3 allows three seconds, and public setters unlock, refill or set it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerShield2D : MonoBehaviour
{
    [SerializeField] private float maxShieldEnergy = 3f;
    [SerializeField] private bool shieldUnlocked = true;
    [SerializeField] private float maxRadius = 0.34f;
    [SerializeField] private float expandSpeed = 1.93f;
    [SerializeField] private float collapseSpeed = 7.5f;
    [SerializeField] private float waveAmplitude = 0.022f;
    [SerializeField] private int waveCount = 7;
    [SerializeField] private float waveSpeed = 7.5f;
    [SerializeField] private float shieldLineWidth = 0.03f;
    [SerializeField] private float repulsionStrength = 336f;
    [SerializeField] private float inwardVelocityDamping = 19.2f;
    [SerializeField] private float surfaceSlideStrength = 224f;
    [SerializeField] private float invulnerableDelay = 0.25f;
    [SerializeField] private AudioClip shieldStartSound;
    [SerializeField, Range(0f, 1f)] private float shieldStartSoundVolume = 0.8f;

    /// <summary>
    /// Number of points on the ring, which is also the LineRenderer position count, so UpdateVisual
    /// fills exactly this many positions.
    /// </summary>
    private const int ShieldSegments = 96;

    /// <summary>
    /// Static, so a clip loaded once by ResolveShieldStartSound is reused by every shield.
    /// </summary>
    private static AudioClip cachedShieldStartSound;
    private static Material shieldLineMaterial;
    /// <summary>
    /// Projectiles owned by this tank's health whose AliveTime is below this are not pushed by
    /// RepelProjectiles, letting fresh shots pass out through the ring.
    /// </summary>
    private const float OwnerProjectileGraceTime = 0.3f;
    /// <summary>
    /// Applied to both repulsion forces for objects whose name contains "Rolling Mine".
    /// </summary>
    private const float RollingMineRepulsionMultiplier = 5f;
    private TankHealth2D health;
    private PlayerInputAuthority2D inputAuthority;
    private LineRenderer lineRenderer;
    /// <summary>
    /// Remaining hold time in seconds, drained one-for-one by Time.deltaTime while held.
    /// </summary>
    private float shieldEnergy;
    private float currentRadius;
    /// <summary>
    /// Seconds the shield has been held without release; reset to zero on the first released frame.
    /// </summary>
    private float holdTime;
    /// <summary>
    /// Countdown that keeps invulnerability on for invulnerableDelay seconds after the shield is
    /// let go.
    /// </summary>
    private float releaseInvulnerableTime;
    private bool shieldHeld;
    /// <summary>
    /// Last value sent to the health component, so SetShieldInvulnerable is called only on a
    /// change.
    /// </summary>
    private bool invulnerableApplied;
    /// <summary>
    /// When set, Update reads remoteShieldVisualState instead of input, and counts it only while
    /// remoteShieldVisualTime stays positive.
    /// </summary>
    private bool remoteShieldVisualOverride;
    private bool remoteShieldVisualState;
    private float remoteShieldVisualTime;

    public float ShieldEnergy => shieldEnergy;
    public float MaxShieldEnergy => maxShieldEnergy;
    /// <summary>
    /// Returns 0 when maxShieldEnergy is not positive, avoiding a division by zero.
    /// </summary>
    public float ShieldEnergyNormalized => maxShieldEnergy > 0f
        ? Mathf.Clamp01(shieldEnergy / maxShieldEnergy)
        : 0f;
    public bool IsShieldHeld => shieldHeld;
    public bool IsShieldVisible => currentRadius > 0.03f;
    /// <summary>
    /// False while the ring collapses after release, even though IsShieldVisible may still be true.
    /// </summary>
    public bool BlocksProjectiles => shieldHeld && IsShieldVisible;

    /// <summary>
    /// With restoreEnergy, unlocking fills energy to max, floored at 0.01 so Update's energy &gt; 0
    /// test can pass even when max is 0; locking empties it. Locking always forces the shield off,
    /// drops invulnerability and redraws.
    /// </summary>
    public void SetShieldUnlocked(bool value, bool restoreEnergy = true)
    {
        shieldUnlocked = value;
        if (restoreEnergy)
            shieldEnergy = shieldUnlocked ? Mathf.Max(0.01f, maxShieldEnergy) : 0f;

        if (!shieldUnlocked)
        {
            SetShieldState(false);
            ApplyInvulnerable(false);
            UpdateVisual();
        }
    }

    public bool IsShieldUnlocked => shieldUnlocked;

    /// <summary>
    /// When locked, energy becomes zero and the shield and invulnerability are switched off; the
    /// ring is redrawn by the next Update.
    /// </summary>
    public void RestoreShieldEnergy()
    {
        shieldEnergy = shieldUnlocked ? Mathf.Max(0.01f, maxShieldEnergy) : 0f;
        if (!shieldUnlocked)
        {
            SetShieldState(false);
            ApplyInvulnerable(false);
        }
    }

    /// <summary>
    /// A locked shield ignores amount and stays at zero; otherwise amount is clamped, so 5 with max
    /// 3 stores 3 and -1 stores 0.
    /// </summary>
    public void SetShieldEnergy(float amount)
    {
        if (!shieldUnlocked)
        {
            shieldEnergy = 0f;
            SetShieldState(false);
            ApplyInvulnerable(false);
            UpdateVisual();
            return;
        }
        shieldEnergy = Mathf.Clamp(amount, 0f, maxShieldEnergy);
    }

    /// <summary>
    /// The override only takes effect on an object with an authority component that lacks local
    /// input; elsewhere the flag becomes false and input is read as usual. Each call grants 0.2
    /// seconds, so the sender must repeat it to keep the shield up.
    /// </summary>
    public void SetRemoteShieldVisual(bool active)
    {
        EnsureShieldLine();
        remoteShieldVisualOverride = inputAuthority != null
            && !inputAuthority.HasLocalInput;
        remoteShieldVisualState = active;
        remoteShieldVisualTime = 0.2f;
    }

    /// <summary>
    /// Starts with a full charge and builds the ring in advance; without a health component, Update
    /// keeps the shield off.
    /// </summary>
    private void Awake()
    {
        health = GetComponent<TankHealth2D>();
        inputAuthority = GetComponent<PlayerInputAuthority2D>();
        shieldEnergy = Mathf.Max(0.01f, maxShieldEnergy);
        CreateShieldLine();
    }

    private void Update()
    {
        // Without input authority, or when the tank is dead, the shield is forced off every frame
        // and the ring is redrawn as it collapses.
        if (!HasGameplayInput() || health == null || health.IsDead)
        {
            SetShieldState(false);
            ApplyInvulnerable(false);
            UpdateVisual();
            return;
        }

        bool held;
        if (remoteShieldVisualOverride)
        {
            // The timer only runs on frames that reach this branch, so it pauses while the tank is
            // dead or lacks input.
            remoteShieldVisualTime -= Time.deltaTime;
            held = shieldUnlocked
                && remoteShieldVisualState
                && remoteShieldVisualTime > 0f
                && shieldEnergy > 0f;
        }
        else
        {
            // inputAuthority may be null here, since HasGameplayInput accepts a missing component.
            held = shieldUnlocked
                && BattleInputRouter.IsPressed(
                    inputAuthority,
                    BattleInputAction.Shield)
                && shieldEnergy > 0f;
        }
        // Order matters: holdTime is updated before UpdateInvulnerability reads it, and the radius
        // before UpdateVisual draws it.
        SetShieldState(held);
        UpdateInvulnerability();
        UpdateVisual();
    }

    /// <summary>
    /// Clears the ring at once instead of letting it collapse, and drops invulnerability so a
    /// disabled tank does not keep it.
    /// </summary>
    private void OnDisable()
    {
        shieldHeld = false;
        currentRadius = 0f;
        ApplyInvulnerable(false);
        if (lineRenderer != null)
            lineRenderer.enabled = false;
    }

    private void FixedUpdate()
    {
        // Same condition as BlocksProjectiles.
        if (!shieldHeld || currentRadius <= 0.03f)
            return;

        RepelProjectiles();
    }

    /// <summary>
    /// Holding adds dt to holdTime, drains dt of energy and grows the radius at expandSpeed per
    /// second; releasing resets holdTime and shrinks it at collapseSpeed. With the defaults, the
    /// ring opens in about 0.34 / 1.93 ≈ 0.18 s and closes in about 0.045 s. The start sound plays
    /// only on the frame the state turns from released to held, and empty energy releases the
    /// shield on the next Update.
    /// </summary>
    private void SetShieldState(bool active)
    {
        bool wasHeld = shieldHeld;
        shieldHeld = active;
        float dt = Time.deltaTime;

        if (active)
        {
            if (!wasHeld)
                BattleSoundEffect2D.PlayOneShot(ResolveShieldStartSound(), transform.position, shieldStartSoundVolume, Random.Range(0.98f, 1.02f));
            holdTime += dt;
            shieldEnergy = Mathf.Max(0f, shieldEnergy - dt);
            currentRadius = Mathf.MoveTowards(currentRadius, maxRadius, expandSpeed * dt);
        }
        else
        {
            holdTime = 0f;
            currentRadius = Mathf.MoveTowards(currentRadius, 0f, collapseSpeed * dt);
        }
    }

    /// <summary>
    /// Uses the serialized clip if set, else the static cache, else loads the clip once through
    /// LoadResourceClip and stores it in both.
    /// </summary>
    private AudioClip ResolveShieldStartSound()
    {
        if (shieldStartSound != null)
            return shieldStartSound;
        if (cachedShieldStartSound != null)
        {
            shieldStartSound = cachedShieldStartSound;
            return shieldStartSound;
        }
        if (shieldStartSound == null)
        {
            cachedShieldStartSound = BattleSoundEffect2D.LoadResourceClip("SE/シールド");
            shieldStartSound = cachedShieldStartSound;
        }
        return shieldStartSound;
    }

    /// <summary>
    /// Invulnerability starts after invulnerableDelay seconds of holding (0.25 by default), and the
    /// release timer is reloaded each held frame. After release it counts down, so protection lasts
    /// that long again: hold for 1 s and the tank is invulnerable from 0.25 s to about 1.25 s.
    /// </summary>
    private void UpdateInvulnerability()
    {
        if (shieldHeld && holdTime >= invulnerableDelay)
        {
            releaseInvulnerableTime = invulnerableDelay;
            ApplyInvulnerable(true);
            return;
        }

        if (releaseInvulnerableTime > 0f)
        {
            releaseInvulnerableTime -= Time.deltaTime;
            ApplyInvulnerable(true);
            return;
        }

        ApplyInvulnerable(false);
    }

    /// <summary>
    /// Without a health component nothing is recorded or sent.
    /// </summary>
    private void ApplyInvulnerable(bool value)
    {
        if (invulnerableApplied == value || health == null)
            return;
        invulnerableApplied = value;
        health.SetShieldInvulnerable(value);
    }

    private void RepelProjectiles()
    {
        // Projectiles within 0.08 beyond the ring are affected too.
        float captureRadius = currentRadius + 0.08f;
        var hits = Physics2D.OverlapCircleAll(transform.position, captureRadius);
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            var projectile = hit.GetComponentInParent<TerrainProjectile2D>();
            // Skips a projectile found on this tank itself.
            if (projectile == null || projectile.transform == transform)
                continue;
            if (projectile.IsOwnedBy(health) && projectile.AliveTime < OwnerProjectileGraceTime)
                continue;

            var rb = projectile.GetComponent<Rigidbody2D>();
            if (rb == null)
                continue;

            Vector2 away = (Vector2)projectile.transform.position - (Vector2)transform.position;
            float distance = Mathf.Max(0.05f, away.magnitude);
            // Depth into the capture circle, 1 at the center and 0 at its edge. With currentRadius
            // 0.34, captureRadius is 0.42, so a projectile at 0.21 gets 0.5. Distance is floored
            // at 0.05 so dir stays finite.
            float remainingRadius = Mathf.Clamp01(1f - distance / Mathf.Max(0.05f, captureRadius));
            Vector2 dir = away / distance;
            // Only velocity heading toward the tank counts; a projectile moving outward adds no
            // damping.
            float inwardSpeed = Mathf.Max(0f, -Vector2.Dot(rb.linearVelocity, dir));
            Vector2 surfaceDir = SurfaceSlideDirection(dir, rb.linearVelocity);
            float mineMultiplier = IsRollingMine(projectile) ? RollingMineRepulsionMultiplier : 1f;

            // The first force pushes outward with a strength that grows with depth and with inward
            // speed; the second deflects along the surface. Both are scaled by the mine
            // multiplier.
            rb.AddForce(dir * (repulsionStrength * remainingRadius + inwardSpeed * inwardVelocityDamping) * mineMultiplier, ForceMode2D.Force);
            rb.AddForce(surfaceDir * (surfaceSlideStrength * remainingRadius + inwardSpeed * 0.75f) * mineMultiplier, ForceMode2D.Force);
            if (projectile.TryGetComponent<MissileProjectile2D>(out var missile))
            {
                // Missiles also get a direction nudge that blends outward (0.55) with the slide
                // direction, scaled by depth and by fixedDeltaTime so the amount per second does
                // not depend on the physics step.
                Vector2 nudgedDirection = (dir * 0.55f + surfaceDir).normalized;
                missile.ApplyShieldRepulsion(nudgedDirection, remainingRadius * Time.fixedDeltaTime * 144f);
            }
        }
    }

    private static bool IsRollingMine(TerrainProjectile2D projectile)
    {
        return projectile != null
               && projectile.gameObject.name.IndexOf(
                    "Rolling Mine",
                    System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the tangent of away, flipped toward the side the projectile already moves. Near-zero
    /// velocity gets the unflipped tangent. When motion is nearly radial, side (which works out
    /// equal to along) picks the sign once it exceeds 0.001, and purely radial motion falls back to
    /// the unflipped tangent.
    /// </summary>
    private Vector2 SurfaceSlideDirection(Vector2 away, Vector2 velocity)
    {
        Vector2 tangent = new Vector2(-away.y, away.x);
        if (velocity.sqrMagnitude <= 0.0001f)
            return tangent;

        float along = Vector2.Dot(velocity, tangent);
        if (Mathf.Abs(along) > 0.05f)
            return tangent * Mathf.Sign(along);

        float side = away.x * velocity.y - away.y * velocity.x;
        if (Mathf.Abs(side) > 0.001f)
            return tangent * Mathf.Sign(side);

        return tangent;
    }

    private void UpdateVisual()
    {
        EnsureShieldLine();
        bool visible = currentRadius > 0.03f;
        lineRenderer.enabled = visible;
        if (!visible)
            return;

        // Two sine waves ripple the radius: waveCount lobes moving one way, and waveCount + 3
        // lobes moving back at 0.73 speed and 0.45 amplitude. The radius is floored at 0.02, and
        // points sit 0.1 lower in z than the tank.
        float phase = Time.time * waveSpeed;
        for (int i = 0; i < ShieldSegments; i++)
        {
            float angle = i / (float)ShieldSegments * Mathf.PI * 2f;
            float wave = Mathf.Sin(angle * waveCount + phase) * waveAmplitude;
            wave += Mathf.Sin(angle * (waveCount + 3) - phase * 0.73f) * waveAmplitude * 0.45f;
            float radius = Mathf.Max(0.02f, currentRadius + wave);
            Vector3 pos = transform.position + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius;
            pos.z = transform.position.z - 0.1f;
            lineRenderer.SetPosition(i, pos);
        }
    }

    private void CreateShieldLine()
    {
        if (lineRenderer != null)
            return;
        // Child LineRenderer in world space, looped and hidden until UpdateVisual shows it.
        var go = new GameObject("Shield Wave");
        go.transform.SetParent(transform, false);
        lineRenderer = go.AddComponent<LineRenderer>();
        lineRenderer.useWorldSpace = true;
        lineRenderer.loop = true;
        lineRenderer.positionCount = ShieldSegments;
        lineRenderer.startWidth = shieldLineWidth;
        lineRenderer.endWidth = shieldLineWidth;
        lineRenderer.sortingOrder = 30;
        // One material is shared by every shield ring, so none is left behind with a destroyed tank.
        lineRenderer.material = shieldLineMaterial != null ? shieldLineMaterial : (shieldLineMaterial = new Material(Shader.Find("Sprites/Default")));
        lineRenderer.startColor = new Color(0.35f, 0.95f, 1f, 0.78f);
        lineRenderer.endColor = new Color(0.8f, 1f, 1f, 0.55f);
        lineRenderer.enabled = false;
    }

    private void EnsureShieldLine()
    {
        if (lineRenderer == null)
            CreateShieldLine();
    }

    /// <summary>
    /// True with no authority component, or with local or network input; otherwise Update holds the
    /// shield off.
    /// </summary>
    private bool HasGameplayInput()
    {
        return inputAuthority == null
               || inputAuthority.HasLocalInput
               || inputAuthority.AcceptsNetworkInput;
    }
}
