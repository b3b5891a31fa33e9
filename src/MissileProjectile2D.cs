/*
 * Flies a 2D missile in two phases. While powered, each physics step sets its velocity to a fixed
 * speed along a heading that the owner's left/right axis can turn. Once the powered time runs out,
 * gravity takes over and it coasts ballistically. When the terrain component reports remote
 * control, the script does no local simulation at all. After the maximum lifetime, the missile is
 * despawned, returned to its pool or destroyed. Configure resets all flight state for a new
 * launch.
 */
using Unity.Netcode;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
public class MissileProjectile2D : MonoBehaviour
{
    [SerializeField] private float poweredSpeed = 9f;
    [SerializeField] private float turnSpeed = 160f;
    [SerializeField] private float poweredDuration = 5f;
    [SerializeField] private float ballisticGravityScale = 1f;
    [SerializeField] private float maxLifetime = 30f;

    private Rigidbody2D body;
    private bool powered = true;
    private float poweredTime;
    private float aliveTime;
    private Vector2 direction = Vector2.right;
    private PlayerInputAuthority2D inputAuthority;
    private TerrainProjectile2D terrainProjectile;
    public bool IsPowered => powered;

    public void ApplyShieldRepulsion(Vector2 awayDirection, float strength)
    {
        // Near-zero or non-positive pushes are ignored, because normalizing a near-zero vector
        // gives no usable direction.
        if (awayDirection.sqrMagnitude <= 0.0001f || strength <= 0f)
        {
            return;
        }

        EnsureBody();
        Vector2 push = awayDirection.normalized;
        // The heading is bent as well as the velocity, so a powered FixedUpdate keeps the
        // deflection instead of resetting velocity to the old heading. For example, heading (1,0)
        // with push (0,1) and strength 1 becomes about (0.707,0.707).
        direction = (direction + push * strength).normalized;
        body.linearVelocity += push * strength;
        RotateToVelocity();
    }

    public void Configure(
        Vector2 launchDirection,
        float poweredSpeed,
        float turnSpeed,
        float poweredDuration,
        float ballisticGravityScale)
    {
        // A near-zero launch vector falls back to flying right.
        direction = launchDirection.sqrMagnitude > 0.0001f ? launchDirection.normalized : Vector2.right;
        this.poweredSpeed = poweredSpeed;
        this.turnSpeed = turnSpeed;
        this.poweredDuration = poweredDuration;
        this.ballisticGravityScale = ballisticGravityScale;
        // The timers and powered flag are reset so that a reused instance starts a fresh flight.
        poweredTime = 0f;
        aliveTime = 0f;
        powered = true;

        EnsureBody();
        terrainProjectile = GetComponent<TerrainProjectile2D>();
        // Gravity stays off during powered flight, because FixedUpdate writes the velocity
        // directly each step.
        body.gravityScale = 0f;
        body.simulated = true;
        body.linearVelocity = direction * poweredSpeed;
        RotateToVelocity();
    }

    public void SetInputAuthority(PlayerInputAuthority2D authority)
    {
        inputAuthority = authority;
    }

    private void Awake()
    {
        EnsureBody();
        terrainProjectile = GetComponent<TerrainProjectile2D>();
    }

    private void FixedUpdate()
    {
        // The component is looked up again on each step while it is still missing.
        if (terrainProjectile == null)
        {
            terrainProjectile = GetComponent<TerrainProjectile2D>();
        }

        // A remotely controlled missile skips everything, including its lifetime countdown.
        if (terrainProjectile != null && terrainProjectile.IsOnlineRemoteControlled)
        {
            return;
        }

        aliveTime += Time.fixedDeltaTime;
        if (aliveTime >= maxLifetime)
        {
            if (terrainProjectile != null)
            {
                terrainProjectile.Despawn();
                return;
            }

            // Falls back to Destroy when the pool does not take the object back.
            if (!PooledProjectile2D.Return(gameObject))
            {
                Destroy(gameObject);
            }

            return;
        }

        if (!powered)
        {
            RotateToVelocity();
            return;
        }

        poweredTime += Time.fixedDeltaTime;
        // This switch happens once. Velocity is left as it is, so the missile coasts from its last
        // powered velocity with gravity applied.
        if (poweredTime >= poweredDuration)
        {
            powered = false;
            body.gravityScale = ballisticGravityScale;
            RotateToVelocity();
            return;
        }

        float turnInput = ReadTurnInput();
        if (Mathf.Abs(turnInput) > 0.01f)
        {
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            // Positive input lowers the angle. With turnSpeed 160, a step of 0.02 and input 1, the
            // heading turns 3.2 degrees clockwise.
            float targetAngle = angle + (-turnInput * turnSpeed * Time.fixedDeltaTime);
            float radians = targetAngle * Mathf.Deg2Rad;
            direction = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)).normalized;
        }

        // Gravity and speed are set again every step, so collisions or repulsion cannot change the
        // powered speed for long.
        body.gravityScale = 0f;
        body.linearVelocity = direction * poweredSpeed;
        RotateToVelocity();
    }

    private void EnsureBody()
    {
        if (body == null)
        {
            body = GetComponent<Rigidbody2D>();
        }
    }

    private float ReadTurnInput()
    {
        return BattleInputRouter.ReadAxis(inputAuthority, BattleInputAction.CannonLeft, BattleInputAction.CannonRight);
    }

    private void RotateToVelocity()
    {
        // Skipped when the missile is almost stopped, since the angle of a zero vector is
        // meaningless.
        if (body.linearVelocity.sqrMagnitude <= 0.0001f)
        {
            return;
        }

        Vector2 velocityDirection = body.linearVelocity.normalized;
        body.MoveRotation(Mathf.Atan2(velocityDirection.y, velocityDirection.x) * Mathf.Rad2Deg);
    }
}
