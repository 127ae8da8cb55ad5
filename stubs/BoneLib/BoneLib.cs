// Stand-in for BoneLib's helpers: the player's rig as the host built it, the level-loaded hook,
// spawning a crate by barcode, and playing a sound at a point.
using System;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using UnityEngine.Audio;

namespace BoneLib;

public static class Player
{
    public static RigManager RigManager => UnityEngine.Object.Live.OfType<RigManager>().FirstOrDefault(r => r != null);

    public static OpenControllerRig ControllerRig => RigManager?.controllerRig;

    public static PhysicsRig PhysicsRig => RigManager?.physicsRig;

    public static Il2CppSLZ.VRMK.Avatar Avatar => RigManager?.avatar;

    public static Transform Head => ControllerRig?.headset;

    public static Hand LeftHand => PhysicsRig?.leftHand;

    public static Hand RightHand => PhysicsRig?.rightHand;

    public static BaseController LeftController => ControllerRig?.leftController;

    public static BaseController RightController => ControllerRig?.rightController;

    /// <summary>The object the hand holds: the body its grip is on.</summary>
    public static GameObject GetObjectInHand(Hand hand)
    {
        HandReciever held = hand != null ? hand.AttachedReceiver : null;
        if (held == null) return null;
        Rigidbody body = held.GetComponentInParent<Rigidbody>();
        return body != null ? body.gameObject : held.gameObject;
    }
}

public static class Hooking
{
    /// <summary>Fired once a level has loaded, with its name.</summary>
    public static event Action<string> OnLevelLoaded;

    /// <summary>The host's: a level has loaded.</summary>
    public static void LevelLoaded(string level) => OnLevelLoaded?.Invoke(level);
}

public static class HelperMethods
{
    public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
        Action<GameObject> spawnAction, Action<GameObject> despawnAction)
    {
        var crate = Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance.GetCrate(barcode)
            ?? throw new ArgumentException("no crate has the barcode " + barcode);
        var spawnable = new Spawnable(crate);
        AssetSpawner.Register(spawnable);
        AssetSpawner.Spawn(spawnable, position, rotation, new Il2CppSystem.Nullable<Vector3>(scale), null, ignorePolicy,
            new Il2CppSystem.Nullable<int>(), spawnAction == null ? null : spawnAction.Invoke, null);
    }
}

public static class Audio
{
    private static AudioMixerGroup _softInteraction;

    public static AudioMixerGroup SoftInteraction => _softInteraction ??= new AudioMixerGroup { name = "SoftInteraction" };

    /// <summary>A one-off sound: a source at the point plays the clip once.</summary>
    public static void PlayAtPoint(AudioClip clip, Vector3 position, AudioMixerGroup mixer, float volume, float pitch, float minDistance)
    {
        AudioSource source = new GameObject("One-shot audio " + clip.name).AddComponent<AudioSource>();
        source.transform.position = position;
        source.outputAudioMixerGroup = mixer;
        source.clip = clip;
        source.volume = volume;
        source.pitch = pitch;
        source.minDistance = minDistance;
        source.Play();
    }
}
