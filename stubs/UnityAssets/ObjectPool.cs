// Stand-in for the community "ObjectPool" script (with the viewer's additions: MySpawn, Recycle's
// detachFromParent, RelocateInstancesToGlobalTransformIfTheyInThePassedParent): instances of a prefab are made
// once and handed out again after they are recycled.
using System.Collections.Generic;
using UnityEngine;

public sealed class ObjectPool : MonoBehaviour
{
    static ObjectPool instance;
    readonly Dictionary<GameObject, List<GameObject>> pooled = new Dictionary<GameObject, List<GameObject>>();
    readonly Dictionary<GameObject, GameObject> spawned = new Dictionary<GameObject, GameObject>();

    static ObjectPool Instance
    {
        get
        {
            if (instance == null)
                instance = new GameObject("ObjectPool").AddComponent<ObjectPool>();
            return instance;
        }
    }

    /// <summary>Makes the pool of a prefab with initialPoolSize inactive instances (once per prefab).</summary>
    public static void CreatePool(GameObject prefab, int initialPoolSize = 0)
    {
        if (prefab == null || Instance.pooled.ContainsKey(prefab))
            return;
        var list = new List<GameObject>();
        Instance.pooled.Add(prefab, list);
        for (int i = 0; i < initialPoolSize; i++)
        {
            var obj = Instantiate(prefab, Instance.transform);
            obj.SetActive(false);
            list.Add(obj);
        }
    }

    public static void CreatePool<T>(T prefab, int initialPoolSize = 0) where T : Component
    {
        CreatePool(prefab.gameObject, initialPoolSize);
    }

    public static GameObject Spawn(GameObject prefab, Transform parent = null)
    {
        bool isNew;
        return MySpawn(prefab, parent, out isNew);
    }

    public static T Spawn<T>(T prefab, Transform parent = null) where T : Component
    {
        return Spawn(prefab.gameObject, parent).GetComponent<T>();
    }

    /// <summary>An active instance of prefab under parent: a recycled one (isNew false) or a new one.</summary>
    public static GameObject MySpawn(GameObject prefab, Transform parent, out bool isNew)
    {
        List<GameObject> list;
        if (!Instance.pooled.TryGetValue(prefab, out list))
        {
            // A prefab without a pool is simply instantiated; recycling it destroys it.
            isNew = true;
            return Instantiate(prefab, parent);
        }
        GameObject obj = null;
        while (list.Count > 0 && obj == null)
        {
            obj = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
        }
        isNew = obj == null;
        if (isNew)
            obj = Instantiate(prefab, parent);
        else if (obj.transform.parent != parent)
            obj.transform.SetParent(parent, false);
        obj.SetActive(true);
        Instance.spawned[obj] = prefab;
        return obj;
    }

    /// <summary>Returns a spawned instance to its pool (inactive; under the pool when detachFromParent); others are destroyed.</summary>
    public static void Recycle(GameObject obj, bool detachFromParent = false)
    {
        GameObject prefab;
        if (obj == null)
            return;
        if (!Instance.spawned.TryGetValue(obj, out prefab))
        {
            Destroy(obj);
            return;
        }
        Instance.spawned.Remove(obj);
        Instance.pooled[prefab].Add(obj);
        if (detachFromParent)
            obj.transform.SetParent(Instance.transform, false);
        obj.SetActive(false);
    }

    public static void Recycle<T>(T obj, bool detachFromParent = false) where T : Component
    {
        if (obj != null)
            Recycle(obj.gameObject, detachFromParent);
    }

    /// <summary>Recycles every instance of prefab that is out.</summary>
    public static void RecycleAll(GameObject prefab, bool detachFromParent = false)
    {
        var outNow = new List<GameObject>();
        foreach (var pair in Instance.spawned)
            if (pair.Value == prefab)
                outNow.Add(pair.Key);
        foreach (var obj in outNow)
            Recycle(obj, detachFromParent);
    }

    public static void RecycleAll<T>(T prefab, bool detachFromParent = false) where T : Component
    {
        RecycleAll(prefab.gameObject, detachFromParent);
    }

    /// <summary>
    /// Of the recycled instances of prefab still under parent, the first keepCount stay there (ready for the
    /// next spawns under it) and the rest move under the pool.
    /// </summary>
    public static void RelocateInstancesToGlobalTransformIfTheyInThePassedParent(Transform parent, GameObject prefab, int keepCount)
    {
        List<GameObject> list;
        if (!Instance.pooled.TryGetValue(prefab, out list))
            return;
        int kept = 0;
        foreach (var obj in list)
        {
            if (obj == null || obj.transform.parent != parent)
                continue;
            if (kept++ >= keepCount)
                obj.transform.SetParent(Instance.transform, false);
        }
    }
}

public static class ObjectPoolExtensions
{
    public static void CreatePool(this GameObject prefab, int initialPoolSize = 0) { ObjectPool.CreatePool(prefab, initialPoolSize); }
    public static void CreatePool<T>(this T prefab, int initialPoolSize = 0) where T : Component { ObjectPool.CreatePool(prefab, initialPoolSize); }
    public static GameObject Spawn(this GameObject prefab, Transform parent = null) { return ObjectPool.Spawn(prefab, parent); }
    public static T Spawn<T>(this T prefab, Transform parent = null) where T : Component { return ObjectPool.Spawn(prefab, parent); }
    public static void Recycle(this GameObject obj, bool detachFromParent = false) { ObjectPool.Recycle(obj, detachFromParent); }
    public static void Recycle<T>(this T obj, bool detachFromParent = false) where T : Component { ObjectPool.Recycle(obj, detachFromParent); }
    public static void RecycleAll(this GameObject prefab, bool detachFromParent = false) { ObjectPool.RecycleAll(prefab, detachFromParent); }
    public static void RecycleAll<T>(this T prefab, bool detachFromParent = false) where T : Component { ObjectPool.RecycleAll(prefab, detachFromParent); }
}
