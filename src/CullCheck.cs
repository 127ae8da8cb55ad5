/*
 * A Harmony prefix on MarrowEntity.OnCullResolve runs Clean before the game's method. Clean
 * rebuilds the entity's behaviour array without entries that compare equal to null, and removes
 * dead cullables from its list in place, collecting a type name for each one removed. Report
 * counts each entity once by pointer, notes those with a wrist-pocket history, and adds up every
 * removed entry. Clear resets those counts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;

namespace GravityGloves;

[HarmonyPatch(typeof(MarrowEntity), "OnCullResolve")]
internal static class CullResolvePatch
{
  static void Prefix(MarrowEntity __instance)
  {
    CullCheck.Clean(__instance);
  }
}

// Removes destroyed behaviours and cullables from an object before the
// game culls it, and counts what was removed.
internal static class CullCheck
{
  static int _objects;
  static int _entries;
  static int _pocketObjects;
  static bool _loggedError;

  static readonly HashSet<nint> Named = new();

  public static void Clean(MarrowEntity entity)
  {
    try
    {
      if (entity == null)
      {
        return;
      }

      var dead = new List<string>();
      Il2CppReferenceArray<MarrowBehaviour> behaviours = entity._behaviours;
      if (behaviours is not null)
      {
        // kept stays null until the first null entry is found, and is then filled with every entry
        // before it, so the array is only replaced when something was removed. For [a, null, b],
        // kept becomes [a] at index 1 and [a, b] at the end.
        List<MarrowBehaviour> kept = null;
        for (int i = 0; i < behaviours.Length; i++)
        {
          MarrowBehaviour behaviour = behaviours[i];
          if (behaviour != null)
          {
            kept?.Add(behaviour);
            continue;
          }

          if (kept == null)
          {
            kept = new List<MarrowBehaviour>();
            for (int j = 0; j < i; j++)
            {
              kept.Add(behaviours[j]);
            }
          }

          dead.Add(TypeOf(behaviour));
        }

        if (kept != null)
        {
          entity._behaviours = new Il2CppReferenceArray<MarrowBehaviour>(kept.ToArray());
        }
      }

      Il2CppSystem.Collections.Generic.List<IMarrowEntityCullable> cullables = entity._cullables;
      if (cullables is not null)
      {
        // Walking backwards lets RemoveAt drop an entry without shifting the ones still to be
        // checked.
        for (int i = cullables.Count - 1; i >= 0; i--)
        {
          Il2CppObjectBase cullable = cullables[i];
          if (IsDead(cullable))
          {
            dead.Add(TypeOf(cullable));
            cullables.RemoveAt(i);
          }
        }
      }

      if (dead.Count > 0)
      {
        Report(entity, dead);
      }
    }
    catch (Exception e)
    {
      // Only the first failure is logged, so a repeating error doesn't flood the log.
      if (!_loggedError)
      {
        _loggedError = true;
        Mod.Log.Warning("Couldn't check an object before the game culled it: " + e.Message);
      }
    }
  }

  public static void Clear()
  {
    Named.Clear();
    _objects = 0;
    _entries = 0;
    _pocketObjects = 0;
  }

  static void Report(MarrowEntity entity, List<string> dead)
  {
    string history = WristPockets.HistoryOf(entity);
    if (Named.Add(entity.Pointer))
    {
      _objects++;
      if (history != null)
      {
        _pocketObjects++;
      }
    }

    _entries += dead.Count;
  }

  static bool IsDead(Il2CppObjectBase entry)
  {
    if (entry is null)
    {
      return true;
    }

    UnityEngine.Object unityObject = entry.TryCast<UnityEngine.Object>();
    // An entry counts as dead when it is null, or when it is a Unity object that Unity reports as
    // destroyed; entries that aren't Unity objects are kept.
    return unityObject is not null && unityObject == null;
  }

  static string TypeOf(Il2CppObjectBase entry)
  {
    if (entry is null)
    {
      return "empty slot";
    }

    try
    {
      Il2CppSystem.Object managed = entry.TryCast<Il2CppSystem.Object>();
      return managed is null ? "unknown" : managed.GetIl2CppType().Name;
    }
    catch (Exception)
    {
      return "unknown";
    }
  }
}
