/*
 * Spawns short-lived, non-looping 2D smoke puffs from a shared static pool of components, each
 * owning its own ParticleSystem. A static spawn method rents an instance, popping a live pooled
 * one or building a fresh GameObject when none is left, writes that kind's settings into the
 * instance's fields, and calls Play to copy them into the particle modules and fire one burst.
 * Update ages the live instance and, half a second after its particle lifetime, ReturnToPool stops
 * it, parks it under an inactive root and pushes it back. The pool is filled to 96 before the
 * first scene loads, and TrimPool cuts it back to that count.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class SmokeEffect2D : MonoBehaviour
{
    [SerializeField] private float lifetime = 10f;
    [SerializeField] private int particleCount = 3;
    [SerializeField] private float minSize = 0.08f;
    [SerializeField] private float maxSize = 0.16f;
    [SerializeField] private float shapeRadius = 0.02f;
    [SerializeField] private Color startColor = new Color(0.82f, 0.82f, 0.85f, 0.28f);
    [SerializeField] private Color endColor = new Color(0.82f, 0.82f, 0.85f, 0f);
    [SerializeField] private int sortingOrder = 40;

    /// <summary>
    /// Serves as both the fill target of PrewarmPool and the ceiling kept by TrimPool; returns of
    /// instances built on demand in Rent can push the pool above it between trims.
    /// </summary>
    private const int PrewarmCount = 96;
    /// <summary>
    /// Entries whose objects were destroyed elsewhere compare equal to null under Unity's
    /// overloaded equality, so every reader of the pool skips or purges them.
    /// </summary>
    private static readonly Stack<SmokeEffect2D> pool = new Stack<SmokeEffect2D>();

    private ParticleSystem smokeSystem;
    private float age;
    /// <summary>
    /// Guards against double returns: ReturnToPool does nothing while this is true, so the same
    /// instance is never pushed onto the pool twice.
    /// </summary>
    private bool isPooled;

    private static Material smokeMaterial;
    private static Transform poolRoot;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void PrewarmPool()
    {
        // Dead entries are purged first so only live instances count toward the target, e.g. 90
        // live entries lead to 6 new ones.
        int aliveCount = RemoveDeadPoolEntries();
        while (aliveCount < PrewarmCount)
        {
            CreatePooledInstance();
            aliveCount++;
        }
    }

    public static void SpawnJetTrail(Vector2 position, float size, int particleCount)
    {
        SmokeEffect2D effect = Rent("Jet Smoke Trail", position);
        // Sizes below 0.03 are raised to it, so a size of 0.01 still gives 0.03-wide puffs and a
        // shape radius of 0.0024.
        float safeSize = Mathf.Max(0.03f, size);

        // Every tunable field is rewritten because a rented instance still holds whatever its
        // previous spawn set.
        effect.lifetime = 10f;
        effect.particleCount = Mathf.Max(1, particleCount);
        effect.minSize = safeSize;
        effect.maxSize = safeSize;
        effect.shapeRadius = safeSize * 0.08f;
        effect.startColor = new Color(0.82f, 0.82f, 0.85f, 0.18f);
        effect.endColor = new Color(0.82f, 0.82f, 0.85f, 0f);
        effect.sortingOrder = 40;
        effect.Play();
    }

    public static void SpawnProjectileTrail(Vector2 position, float size)
    {
        SpawnProjectileTrail(position, size, 4);
    }

    public static void SpawnProjectileTrail(Vector2 position, float size, int particleCount)
    {
        SmokeEffect2D effect = Rent("Projectile Smoke Trail", position);
        float safeSize = Mathf.Max(0.03f, size);

        effect.lifetime = 6f;
        // Adds one and clamps to 3..8: the two-argument overload passes 4 and gets 5, a count of 1
        // gets 3, a count of 10 gets 8.
        effect.particleCount = Mathf.Clamp(particleCount + 1, 3, 8);
        effect.minSize = safeSize * 0.85f;
        effect.maxSize = safeSize * 1.35f;
        effect.shapeRadius = safeSize * 0.14f;
        effect.startColor = new Color(0.88f, 0.88f, 0.84f, 0.34f);
        effect.endColor = new Color(0.82f, 0.82f, 0.85f, 0f);
        effect.sortingOrder = 18;
        effect.Play();
    }

    public static void SpawnImpact(Vector2 position, float radius)
    {
        SmokeEffect2D effect = Rent("Impact Smoke", position);
        float safeRadius = Mathf.Max(0.12f, radius);

        effect.lifetime = 10f;
        // Count grows with radius: 0.5 gives ceil(16) = 16 particles, while any radius under 0.12
        // is raised to 0.12, giving ceil(3.84) = 4, which the clamp lifts to 10.
        effect.particleCount = Mathf.Clamp(Mathf.CeilToInt(safeRadius * 32f), 10, 48);
        effect.minSize = safeRadius * 1.5f;
        effect.maxSize = safeRadius * 1.5f;
        effect.shapeRadius = safeRadius * 0.25f;
        effect.startColor = new Color(0.82f, 0.82f, 0.85f, 0.34f);
        effect.endColor = new Color(0.82f, 0.82f, 0.85f, 0f);
        effect.sortingOrder = 42;
        effect.Play();
    }

    /// <summary>
    /// Returns the effect early; it does nothing if the instance is already in the pool.
    /// </summary>
    public void DespawnImmediate()
    {
        ReturnToPool();
    }

    public static void TrimPool()
    {
        RemoveDeadPoolEntries();
        // Count drops with each Pop even though Destroy itself completes later in the frame, so
        // the loop ends at exactly 96 entries.
        while (pool.Count > PrewarmCount)
        {
            SmokeEffect2D effect = pool.Pop();
            if (effect != null)
            {
                Destroy(effect.gameObject);
            }
        }
    }

    private static SmokeEffect2D Rent(string objectName, Vector2 position)
    {
        SmokeEffect2D effect = null;
        // Skips destroyed entries and stops at the first live one; an empty or all-dead pool falls
        // through to building a new object.
        while (pool.Count > 0 && effect == null)
        {
            effect = pool.Pop();
        }

        if (effect == null)
        {
            GameObject effectObject = new GameObject(objectName);
            // AddComponent runs Awake at once, so the new instance already has its particle system
            // before Play.
            effect = effectObject.AddComponent<SmokeEffect2D>();
        }

        effect.isPooled = false;
        effect.gameObject.name = objectName;
        // Detaching from the inactive pool root is needed, otherwise SetActive(true) would leave
        // the object inactive in the hierarchy and Update would never age it.
        effect.transform.SetParent(null, false);
        effect.transform.position = position;
        effect.gameObject.SetActive(true);
        return effect;
    }

    private static void CreatePooledInstance()
    {
        GameObject effectObject = new GameObject("Pooled Smoke Effect");
        // Awake runs here while the object is still active, creating the particle system before
        // the object is parented and switched off.
        SmokeEffect2D effect = effectObject.AddComponent<SmokeEffect2D>();
        effect.isPooled = true;
        effectObject.transform.SetParent(GetPoolRoot(), false);
        effectObject.SetActive(false);
        pool.Push(effect);
    }

    private static int RemoveDeadPoolEntries()
    {
        // Rebuilds the stack from a copy without null entries; pushing the top-first array back
        // reverses the order, which only changes which idle instance is rented next.
        SmokeEffect2D[] entries = pool.ToArray();
        pool.Clear();

        int aliveCount = 0;
        for (int i = 0; i < entries.Length; i++)
        {
            if (entries[i] == null)
            {
                continue;
            }

            pool.Push(entries[i]);
            aliveCount++;
        }

        return aliveCount;
    }

    private static Transform GetPoolRoot()
    {
        if (poolRoot != null)
        {
            return poolRoot;
        }

        GameObject rootObject = new GameObject("Smoke Effect Pool");
        // An inactive root keeps every pooled child inactive in the hierarchy regardless of its
        // own active flag.
        rootObject.SetActive(false);
        poolRoot = rootObject.transform;
        return poolRoot;
    }

    private void Awake()
    {
        CreateParticleSystem();
    }

    private void Update()
    {
        age += Time.deltaTime;
        // The extra half second lets the last particles finish their fade before the clearing Stop
        // in ReturnToPool, e.g. lifetime 10 returns at 10.5 s.
        if (age >= lifetime + 0.5f)
        {
            ReturnToPool();
        }
    }

    private void Play()
    {
        // Rebuilds the particle system if it was destroyed while the component survived.
        if (smokeSystem == null)
        {
            CreateParticleSystem();
        }

        age = 0f;
        ApplyParticleSettings();
        // Clearing drops any leftover particles so the new burst starts empty at the freshly set
        // position.
        smokeSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        smokeSystem.Play();
    }

    private void ReturnToPool()
    {
        if (isPooled)
        {
            return;
        }

        isPooled = true;
        if (smokeSystem != null)
        {
            smokeSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        transform.SetParent(GetPoolRoot(), false);
        gameObject.SetActive(false);
        pool.Push(this);
    }

    private void CreateParticleSystem()
    {
        // Adding a ParticleSystem also brings its ParticleSystemRenderer, which
        // ApplyParticleSettings later fetches with GetComponent.
        smokeSystem = gameObject.AddComponent<ParticleSystem>();
        smokeSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ApplyParticleSettings();
    }

    private void ApplyParticleSettings()
    {
        ParticleSystem.MainModule main = smokeSystem.main;
        main.loop = false;
        main.playOnAwake = false;
        // One burst at time 0 in a 0.1 s non-looping run, with zero speed and gravity, leaves the
        // particles hanging where they were emitted for the full lifetime.
        main.duration = 0.1f;
        main.startLifetime = lifetime;
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = startColor;
        // maxParticles equals the burst size, so one burst fills the system exactly; both are
        // floored at 1.
        main.maxParticles = Mathf.Max(1, particleCount);
        main.gravityModifier = 0f;
        // World space keeps emitted puffs in place while the object itself is reparented or moved.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        ParticleSystem.EmissionModule emission = smokeSystem.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[]
        {
            new ParticleSystem.Burst(0f, (short)Mathf.Max(1, particleCount))
        });

        ParticleSystem.ShapeModule shape = smokeSystem.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = shapeRadius;

        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = smokeSystem.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        // Colour over lifetime multiplies the start colour, so effective alpha at birth is
        // startColor.a squared, e.g. 0.34 × 0.34 ≈ 0.116, then 0.7 of that key at 20% of life,
        // then endColor.a (0 for every spawn kind here) at the end.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            },
            new[]
            {
                new GradientAlphaKey(startColor.a, 0f),
                new GradientAlphaKey(startColor.a * 0.7f, 0.2f),
                new GradientAlphaKey(endColor.a, 1f)
            });
        colorOverLifetime.color = gradient;

        ParticleSystemRenderer renderer = GetComponent<ParticleSystemRenderer>();
        renderer.sortingOrder = sortingOrder;
        renderer.material = GetSmokeMaterial();
    }

    private static Material GetSmokeMaterial()
    {
        if (smokeMaterial != null)
        {
            return smokeMaterial;
        }

        // Builds a soft white disc once and shares it across all instances: alpha is 1 within 13.5
        // pixels of the centre (15.5, 15.5) and falls linearly to 0 at 15.5, e.g. a pixel 14.5
        // away gets 0.5.
        Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        for (int y = 0; y < texture.height; y++)
        {
            for (int x = 0; x < texture.width; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f));
                float alpha = Mathf.Clamp01((15.5f - distance) / 2f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        texture.Apply();
        // The shader is looked up by name at runtime, and the single material is assigned to every
        // instance's renderer.
        smokeMaterial = new Material(Shader.Find("Sprites/Default"));
        smokeMaterial.mainTexture = texture;
        return smokeMaterial;
    }
}
