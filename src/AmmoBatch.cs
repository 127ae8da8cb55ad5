using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using UnityEngine;

namespace GravityGloves;

// Ammo boxes lying near the one being pulled go with it: once any box of
// a batch is picked up, the rest of the batch is collected too.
internal static class AmmoBatch
{

  /// <summary>Objects per pull, primary included.</summary>
  const int MaxBatchSize = 8;

  // How long after the longest flight a batch is still watched for a pickup.
  const float CollectWindow = 3f;

  const int GatherMask = (1 << 10) | (1 << 15);

  static readonly Il2CppReferenceArray<Collider> Overlaps = new(64);

  static readonly HashSet<nint> Seen = new();

  // Every batch none of whose boxes has been picked up yet.
  static readonly List<Batch> Pending = new();

  public static void Find(Target primary, List<Target> batch)
  {
    batch.Clear();
    if (primary == null || !Settings.BatchAmmo.Value || primary.AmmoPickup == null)
    {
      return;
    }

    HeldObjects held = HeldObjects.Read();
    // Overlaps holds 64 colliders; any further hits are dropped.
    int found = Physics.OverlapSphereNonAlloc(primary.CenterOfMass, Settings.BatchRadius.Value,
      Overlaps, GatherMask, QueryTriggerInteraction.Ignore);

    // A body with several colliders turns up several times.
    Seen.Clear();
    // The primary is marked seen so it is never added as its own neighbour.
    Seen.Add(primary.Key);
    // Stops at MaxBatchSize - 1 neighbours so the batch plus the primary is at most 8.
    for (var i = 0; i < found && batch.Count < MaxBatchSize - 1; i++)
    {
      Collider collider = Overlaps[i];
      Rigidbody body = collider != null ? collider.attachedRigidbody : null;
      if (body == null || body.isKinematic)
      {
        continue;
      }

      Target neighbor = TargetCache.Get(body);
      if (!Seen.Add(neighbor.Key))
      {
        continue;
      }

      AmmoPickup box = neighbor.AmmoPickup;
      if (box == null || box._isCollected || held.Contains(neighbor) || !Flights.CanPull(neighbor)
        || neighbor.Mass > Settings.MaxMass.Value)
      {
        continue;
      }

      batch.Add(neighbor);
    }

  }

  public static void Track(List<Target> members, float longestFlight)
  {
    var batch = new Batch
    {
      Expires = Time.time + longestFlight + CollectWindow,
    };

    batch.Members.AddRange(members);
    Pending.Add(batch);
  }

  public static void FixedUpdate()
  {
    if (Pending.Count == 0)
    {
      return;
    }

    HeldObjects held = HeldObjects.Read();
    // Walks backward so RemoveAt does not skip the next batch.
    for (var i = Pending.Count - 1; i >= 0; i--)
    {
      Batch batch = Pending[i];
      if (IsAnyPickedUp(batch, held))
      {
        // Removed before collecting, so a batch is only collected once even if collecting fails.
        Pending.RemoveAt(i);
        CollectAll(batch);
      }
      else if (Time.time > batch.Expires)
      {
        Pending.RemoveAt(i);
      }
    }
  }

  public static void Clear()
  {
    Pending.Clear();
  }

  static bool IsAnyPickedUp(Batch batch, HeldObjects held)
  {
    foreach (Target member in batch.Members)
    {
      // Members destroyed since the pull are skipped rather than read.
      if (!member.IsAlive)
      {
        continue;
      }

      AmmoPickup box = member.AmmoPickup;
      if (box != null && (box._isCollected || held.Contains(member)))
      {
        return true;
      }
    }

    return false;
  }

  static int CollectAll(Batch batch)
  {
    var collected = 0;
    foreach (Target member in batch.Members)
    {
      if (!member.IsAlive)
      {
        continue;
      }

      AmmoPickup box = member.AmmoPickup;
      if (box == null || box._isCollected)
      {
        continue;
      }

      try
      {
        box.ForcePickup();
        collected++;
      }
      catch(Exception e)
      {
        Mod.Log.Error("Couldn't collect " + member.Name + " with its batch: " + e.Message);
      }
    }

    return collected;
  }


  /// <summary>One pull's members.</summary>
  sealed class Batch
  {
    public float Expires;
    public readonly List<Target> Members = [];
  }
}
