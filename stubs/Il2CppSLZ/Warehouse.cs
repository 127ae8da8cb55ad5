// Stand-in for the game's asset warehouse (Il2CppSLZ.Marrow.Warehouse, .Data): crates named by
// barcode, each with the object it spawns; a crate's asset is loaded to spawn from it and the
// game unloads it between levels, which takes the meshes from what was spawned of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode(string id) : Il2CppSystem.Object
    {
        public string ID { get; } = id;
    }

    public class Crate : Il2CppSystem.Object
    {
        public Barcode Barcode { get; protected init; }

        internal bool IsLoaded { get; set; }
    }

    public class SpawnableCrate : Crate
    {
        /// <summary>The crate's object: made anew for each spawn (it stands in for the crate's prefab).</summary>
        internal readonly Func<GameObject> Make;

        public SpawnableCrate(string barcode, Func<GameObject> make)
        {
            Barcode = new Barcode(barcode);
            Make = make;
        }
    }

    public class AssetWarehouse
    {
        private readonly Dictionary<string, SpawnableCrate> _crates = new();

        public static AssetWarehouse Instance { get; } = new();

        public void AddCrate(SpawnableCrate crate) => _crates[crate.Barcode.ID] = crate;

        public SpawnableCrate GetCrate(string barcode) => _crates.GetValueOrDefault(barcode);

        /// <summary>Every crate whose asset is loaded now.</summary>
        public IEnumerable<Crate> LoadedCrates => _crates.Values.Where(c => c.IsLoaded).ToList();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UnloadCrateAsset(Crate crate, bool forceUnload)
        {
            if (crate == null || !crate.IsLoaded) return false;
            crate.IsLoaded = false;
            foreach (Poolee poolee in UnityEngine.Object.Live.OfType<Poolee>().ToList())
            {
                if (poolee.SpawnableCrate != crate) continue;
                foreach (MeshFilter filter in poolee.gameObject.GetComponentsInChildren<MeshFilter>(true)) filter.sharedMesh = null;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UnloadCrateAsset(Barcode barcode, bool forceUnload)
            => barcode != null && UnloadCrateAsset(GetCrate(barcode.ID), forceUnload);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    using Il2CppSLZ.Marrow.Warehouse;

    /// <summary>What to spawn: a crate.</summary>
    public class Spawnable(SpawnableCrate crate)
    {
        internal SpawnableCrate crate { get; } = crate;
    }
}
