using UnityEngine;

/// <summary>
/// The carried time bomb: counts down while its carrier fights (cannon enabled) and, when it runs
/// out, blows the carrier up. Only the side with damage enabled deals the damage.
/// </summary>
[DisallowMultipleComponent]
public sealed class TimeBombMySelf2D : MonoBehaviour
{
    [SerializeField] private float durationSeconds = 30f;
    [SerializeField] private int explosionDamage = 999;
    [SerializeField] private float explosionRadius = 0.9f;

    private bool active;
    private float remainingSeconds;
    private bool damageEnabled = true;
    private TankHealth2D health;
    private PlayerCannon2D cannon;

    public bool IsActive => active;
    public float RemainingSeconds => remainingSeconds;

    private void Awake()
    {
        health = GetComponent<TankHealth2D>();
        cannon = GetComponent<PlayerCannon2D>();
    }

    private void Update()
    {
        if (!active || health == null || health.IsDead || (cannon != null && !cannon.enabled))
        {
            return;
        }

        remainingSeconds = Mathf.Max(0f, remainingSeconds - Time.deltaTime);
        if (remainingSeconds <= 0f)
        {
            Explode();
        }
    }

    public void Restart()
    {
        active = true;
        remainingSeconds = durationSeconds;
    }

    public void Clear()
    {
        active = false;
        remainingSeconds = 0f;
    }

    public void SetDamageEnabled(bool value)
    {
        damageEnabled = value;
    }

    public void SetSyncedState(bool active, float remainingSeconds)
    {
        this.active = active;
        this.remainingSeconds = active ? Mathf.Max(0f, remainingSeconds) : 0f;
    }

    private void Explode()
    {
        Clear();
        TankExplosionEffect2D.Spawn(transform.position, explosionRadius);
        // The carrier is its own killer, so the kill counts as a self-destruct.
        if (damageEnabled)
        {
            health.TakeDamage(explosionDamage, health);
        }
    }
}
