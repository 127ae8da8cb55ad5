// Stand-in for the game's spawner and pools (Il2CppSLZ.Marrow.Pool): one pool per crate, whose
// spawned objects carry a Poolee naming their crate. Spawning loads the crate and makes its object.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Pool;

public class Poolee : MonoBehaviour
{
    public SpawnableCrate SpawnableCrate { get; internal set; }

    internal bool IsDespawned { get; set; }
}

public class Pool : Il2CppSystem.Object
{
    public readonly Il2CppSystem.Collections.Generic.List<Poolee> _spawned = new();
    public readonly Il2CppSystem.Collections.Generic.List<Poolee> _despawned = new();
    public bool _hasTemplateObject;
    public bool _isTemplateLoading;

    internal Pool(SpawnableCrate crate) => Crate = crate;

    internal SpawnableCrate Crate { get; }

    internal GameObject Spawn(Vector3 position, Quaternion rotation)
    {
        Crate.IsLoaded = true;
        _hasTemplateObject = true;
        GameObject made = Crate.Make();
        made.transform.SetPositionAndRotation(position, rotation);
        Poolee poolee = made.AddComponent<Poolee>();
        poolee.SpawnableCrate = Crate;
        MarrowEntity entity = made.GetComponent<MarrowEntity>();
        if (entity != null) entity._poolee = poolee;
        _spawned.Add(poolee);
        return made;
    }
}

public class AssetSpawner : MonoBehaviour
{
    public static AssetSpawner _instance;

    public readonly Il2CppSystem.Collections.Generic.Dictionary<Barcode, Pool> _barcodeToPool = new();
    public readonly Il2CppSystem.Collections.Generic.List<Pool> _poolList = new();

    public static void Register(Spawnable spawnable) => Instance().PoolFor(spawnable.crate);

    public static void Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation,
        Il2CppSystem.Nullable<Vector3> scale, Transform parent, bool ignorePolicy, Il2CppSystem.Nullable<int> groupId,
        Il2CppSystem.Action<GameObject> spawnCallback, Il2CppSystem.Action<GameObject> despawnCallback)
    {
        GameObject made = Instance().PoolFor(spawnable.crate).Spawn(position, rotation);
        if (scale.HasValue) made.transform.localScale = scale.Value;
        if (parent != null) made.transform.SetParent(parent, true);
        // In this stub the callback runs before Spawn returns; in the game, spawning finishes
        // later, once the crate has loaded.
        spawnCallback?.Invoke(made);
    }

    private static AssetSpawner Instance()
    {
        if (_instance == null) _instance = new GameObject("Asset Spawner").AddComponent<AssetSpawner>();
        return _instance;
    }

    private Pool PoolFor(SpawnableCrate crate)
    {
        foreach (Pool pool in _poolList)
            if (pool.Crate == crate) return pool;
        Pool made = new(crate);
        _poolList.Add(made);
        _barcodeToPool[crate.Barcode] = made;
        return made;
    }
}
