/*
 * Both properties call Refresh, which runs Read only after CheckInterval seconds of unscaled time
 * have passed since the last check. Value returns 1 whenever the scale-with-avatar setting is off,
 * while Avatar always returns the cached scale.
 */
using System;
using UnityEngine;

namespace GravityGloves;

// The player's avatar height relative to a reference height, read at most
// once a second.
internal static class BodyScale
{
  const float ReferenceHeight = 1.76f;
  const float CheckInterval = 1f;

  static float _loggedHeight;
  static float _nextCheck;
  static float _scale = 1f;

  public static float Value
  {
    get
    {
      Refresh();
      if (!Settings.ScaleWithAvatar.Value)
      {
        return 1f;
      }

      return _scale;
    }
  }

  public static float Avatar
  {
    get
    {
      Refresh();
      return _scale;
    }
  }

  static void Refresh()
  {
    float now = Time.unscaledTime;
    if (now < _nextCheck)
    {
      return;
    }

    _nextCheck = now + CheckInterval;
    Read();
  }

  static void Read()
  {
    float height;
    try
    {
      Il2CppSLZ.VRMK.Avatar avatar = BoneLib.Player.Avatar;
      if (avatar == null)
      {
        return;
      }

      height = avatar.height;
    }
    catch (Exception)
    {
      return;
    }

    // A missing avatar, a read that throws, NaN, or a height below 0.1 leaves the previous scale
    // in use, which is 1 at start.
    if (float.IsNaN(height) || height < 0.1f)
    {
      return;
    }

    // An avatar 0.88 tall gives 0.88 / 1.76 = 0.5.
    _scale = Mathf.Clamp(height / ReferenceHeight, 0.1f, 20f);
    if (Mathf.Abs(height - _loggedHeight) > 0.01f)
    {
      _loggedHeight = height;
    }
  }
}
