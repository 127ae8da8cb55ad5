using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;

namespace GravityGloves;

/// <summary>
/// One recording and the level it plays at.
/// </summary>
internal sealed class RecordedSound
{
    public string Name;
    public AudioClip Clip;
    /// <summary>
    /// Multiplies the recording's playback level; 1 plays it as recorded.
    /// </summary>
    public float Volume = 1f;
}
