using UnityEngine;

namespace GravityGloves;

/// <summary>
/// Makes sure a spawn gun has its screen, spawning one far out of the way when there is none.
/// </summary>
internal static class SpawnGunScreen
{
    /// <summary>How long after a spawn gun comes along to wait before checking its screen.</summary>
    private const float LevelDelay = 1f;

    /// <summary>
    /// Far outside any level, so the spawned screen is never seen or hit.
    /// </summary>
    private static readonly Vector3 ScreenPosition = new(-9999, 9999, -9999);

    private static Il2CppSLZ.Bonelab.SpawnGun? _carried;
    /// <summary>
    /// A negative time means no check is pending.
    /// </summary>
    private static float _checkAt = -1;

    /// <summary>Arms a check that the spawn gun's screen works, once it's had a moment to settle.</summary>
    public static void CameAlong(GameObject root)
    {
        var gun = Find(root);

        if (gun == null)
        {
            return;
        }

        _carried  = gun;
        // A later gun replaces any pending one, so only the latest gun is checked.
        _checkAt  = Time.unscaledTime + LevelDelay;
    }

    /// <summary>Completes a pending check, if there is one now due.</summary>
    public static void Update()
    {
        if (_checkAt < 0 || Time.unscaledTime < _checkAt)
        {
            return;
        }

        // Cleared before Ensure runs, so a failing check isn't repeated every frame.
        _checkAt = -1;

        var gun = _carried;
        _carried = null;

        Ensure(gun);
    }

    /// <summary>Puts a screen on a spawn gun, if there isn't one.</summary>
    public static void Ensure(GameObject root)
        => Ensure(Find(root));

    private static void Ensure(Il2CppSLZ.Bonelab.SpawnGun? gun)
    {
        try
        {
            // The screen is a single shared instance; if one already exists, nothing is spawned.
            if (gun == null || Il2CppSLZ.Bonelab.SpawnGunUI.Instance != null)
            {
                return;
            }

            // The spawnable for the gun's screen
            var spawnable = gun._spawnGunUISpawnable;

            if (spawnable == null)
            {
                return;
            }

            // Spawn it far out of the way; it only needs to exist
            Il2CppSLZ.Marrow.Pool.AssetSpawner.Register(spawnable);
            Il2CppSLZ.Marrow.Pool.AssetSpawner.Spawn(spawnable,
                ScreenPosition, Quaternion.identity,
                new Il2CppSystem.Nullable<Vector3>(), null, false,
                new Il2CppSystem.Nullable<int>(), null, null);
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Couldn't spawn a screen for the spawn gun: " + e.Message);
        }
    }

    private static Il2CppSLZ.Bonelab.SpawnGun? Find(GameObject root)
        => root != null ? root.GetComponentInChildren<Il2CppSLZ.Bonelab.SpawnGun>(true) : null;
}
