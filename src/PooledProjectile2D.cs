/*
 * Keeps projectile GameObjects in static per-key stacks for reuse. Rent pops a live instance or
 * creates a bare one, then resets its name, tag, parent and pose and activates it. Return hands an
 * object to ReturnToPool, which stops physics, colliders and smoke, parks it inactive under a
 * hidden root and pushes it back. Prewarm fills a pool up to a count with configured inactive
 * objects, TrimPools destroys extras, and isPooled keeps an object from being pushed twice.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class PooledProjectile2D : MonoBehaviour
{
    /// <summary>
    /// Destroyed objects compare equal to null in Unity, so readers skip or prune such entries.
    /// </summary>
    private static readonly Dictionary<string, Stack<GameObject>> pools = new Dictionary<string, Stack<GameObject>>();
    private static Transform poolRoot;
    [SerializeField] private string poolKey = "";
    private bool isPooled;

    public static GameObject Rent(
        string key,
        string objectName,
        Vector2 position,
        Quaternion rotation)
    {
        GameObject instance = null;
        if (pools.TryGetValue(key, out var pool))
        {
            // Pops until a live object appears, discarding destroyed ones.
            while (pool.Count > 0 && instance == null)
                instance = pool.Pop();
        }

        if (instance == null)
        {
            // Carries only a Transform and this marker, unlike prewarmed objects, which pass
            // through configure.
            instance = new GameObject(objectName);
            instance.AddComponent<PooledProjectile2D>().poolKey = key;
        }

        var marker = instance.GetComponent<PooledProjectile2D>();
        marker.poolKey = key;
        // Clearing isPooled lets ReturnToPool accept this object again.
        marker.isPooled = false;
        instance.name = objectName;
        instance.tag = "Untagged";
        instance.transform.SetParent(null, false);
        instance.transform.position = position;
        instance.transform.rotation = rotation;
        instance.SetActive(true);
        return instance;
    }

    public static void Prewarm(
        string key,
        string objectName,
        int count,
        System.Action<GameObject> configure)
    {
        // Empty keys and non-positive counts do nothing. Only the shortfall is created: with 3
        // live entries and count 5, two are added.
        if (string.IsNullOrEmpty(key) || count <= 0)
            return;
        if (!pools.TryGetValue(key, out var pool))
        {
            pool = new Stack<GameObject>();
            pools[key] = pool;
        }
        else
        {
            RemoveDeadEntries(pool);
        }

        int missing = Mathf.Max(0, count - pool.Count);
        for (int i = 0; i < missing; i++)
        {
            var instance = new GameObject(objectName);
            instance.tag = "Untagged";
            var marker = instance.AddComponent<PooledProjectile2D>();
            marker.poolKey = key;
            marker.isPooled = true;
            configure?.Invoke(instance);
            // Parked under the inactive root and deactivated, so configured components stay idle
            // while waiting.
            instance.transform.SetParent(GetPoolRoot(), false);
            instance.SetActive(false);
            pool.Push(instance);
        }
    }

    public static bool Return(GameObject instance)
    {
        // false tells the caller the object was not pooled.
        if (instance == null
            || !instance.TryGetComponent<PooledProjectile2D>(out var marker)
            || string.IsNullOrEmpty(marker.poolKey))
            return false;

        marker.ReturnToPool();
        return true;
    }

    public static void TrimPools(int maxRetainedPerPool)
    {
        // Negative limits act as zero, which empties every pool; the surplus is popped from the
        // top and destroyed.
        int limit = Mathf.Max(0, maxRetainedPerPool);
        foreach (var pool in pools.Values)
        {
            RemoveDeadEntries(pool);
            while (pool.Count > limit)
            {
                var instance = pool.Pop();
                if (instance != null)
                    Destroy(instance);
            }
        }
    }

    /// <summary>
    /// A second return is ignored via isPooled; velocity is zeroed before simulation stops so none
    /// carries into the next rent.
    /// </summary>
    private void ReturnToPool()
    {
        if (isPooled)
            return;
        isPooled = true;

        var body = GetComponent<Rigidbody2D>();
        if (body != null)
        {
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;
            body.simulated = false;
        }

        var colliders = GetComponents<Collider2D>();
        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null)
                colliders[i].enabled = false;
        }

        var smoke = GetComponent<SmokeTrailEmitter2D>();
        if (smoke != null)
            smoke.SetEmissionState(false, false);

        transform.SetParent(GetPoolRoot(), false);
        gameObject.SetActive(false);
        // Created on demand, so a key that was never prewarmed still gets a stack.
        if (!pools.TryGetValue(poolKey, out var pool))
        {
            pool = new Stack<GameObject>();
            pools[poolKey] = pool;
        }
        pool.Push(gameObject);
    }

    private static void RemoveDeadEntries(Stack<GameObject> pool)
    {
        // ToArray lists entries top first, so pushing them back in that order reverses the stack.
        var entries = pool.ToArray();
        pool.Clear();
        for (int i = 0; i < entries.Length; i++)
        {
            if (entries[i] != null)
                pool.Push(entries[i]);
        }
    }

    private static Transform GetPoolRoot()
    {
        if (poolRoot != null)
            return poolRoot;

        // Created inactive, so its children stay hidden; a destroyed root compares equal to null
        // and is rebuilt.
        var go = new GameObject("Projectile Pool");
        go.SetActive(false);
        poolRoot = go.transform;
        return poolRoot;
    }
}
