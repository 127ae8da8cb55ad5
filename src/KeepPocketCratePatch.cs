/*
 * Two Harmony prefixes, one for each UnloadCrateAsset overload, read the crate's barcode ID and
 * ask WristPockets.KeepsCrate about it. On a match they report false and skip the game's unload;
 * otherwise they let it run.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Marrow.Warehouse;

namespace GravityGloves;

// Crates whose items sit in a wrist pocket are not unloaded.
[HarmonyPatch(typeof(AssetWarehouse), "UnloadCrateAsset", new[] { typeof(Crate), typeof(bool) })]
internal static class KeepPocketCratePatch
{
  static bool Prefix(Crate crate, ref bool __result)
  {
    string id;
    try
    {
      Barcode barcode = crate != null ? crate.Barcode : null;
      id = barcode != null ? barcode.ID : null;
    }
    catch (Exception)
    {
      // If reading the barcode throws, the unload goes ahead as usual.
      return true;
    }

    if (!WristPockets.KeepsCrate(id))
    {
      return true;
    }

    // A false return skips the original method, so the caller gets __result.
    __result = false;
    return false;
  }
}

[HarmonyPatch(typeof(AssetWarehouse), "UnloadCrateAsset", new[] { typeof(Barcode), typeof(bool) })]
internal static class KeepPocketCrateByBarcodePatch
{
  static bool Prefix(Barcode barcode, ref bool __result)
  {
    string id;
    try
    {
      id = barcode != null ? barcode.ID : null;
    }
    catch (Exception)
    {
      return true;
    }

    if (!WristPockets.KeepsCrate(id))
    {
      return true;
    }

    __result = false;
    return false;
  }
}
