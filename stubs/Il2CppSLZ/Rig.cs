// Stand-in for the game's player rig (Il2CppSLZ.Marrow): the rig manager with its controller rig
// (headset, vrRoot, controllers with their buttons and haptics) and physics rig (hands, elbows).
// A host builds it for each level; the buttons and the pose are the host's to set.
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class RigManager : MonoBehaviour
{
    public OpenControllerRig controllerRig;
    public PhysicsRig physicsRig;
    public Il2CppSLZ.VRMK.Avatar avatar;
}

public class ControllerRig : MonoBehaviour
{
    public Transform headset;
    public Transform vrRoot;
    public BaseController leftController;
    public BaseController rightController;
}

public class OpenControllerRig : ControllerRig
{
}

public class PhysicsRig : MonoBehaviour
{
    public Hand leftHand;
    public Hand rightHand;
    public Transform m_elbowLf;
    public Transform m_elbowRt;
}

/// <summary>One controller: how far the index finger (trigger) and middle finger (grip) are curled.</summary>
public class BaseController : MonoBehaviour
{
    public Haptor haptor = new();

    /// <summary>The player's trigger and grip, 0 to 1 (the host's to set).</summary>
    public float TriggerAxis { get; set; }

    public float GripAxis { get; set; }

    public float GetIndexCurlAxis() => TriggerAxis;

    public float GetMiddleCurlAxis() => GripAxis;
}

/// <summary>A controller's vibration: its presets, and the last pulse sent.</summary>
public class Haptor
{
    public float hap_tap_duration = 0.03f;
    public float hap_tap_frequency = 150f;
    public float hap_tap_amplitude = 0.5f;
    public float hap_subtle_amplitude = 0.15f;
    public float hap_knock_duration = 0.08f;
    public float hap_knock_frequency = 60f;
    public float hap_knock_amplitude = 1f;

    /// <summary>The last pulse: when it was sent, how long, how fast and how strong.</summary>
    public (float time, float duration, float frequency, float amplitude)? LastPulse { get; private set; }

    public void SENDHAPTIC(float delay, float duration, float frequency, float amplitude)
        => LastPulse = (Time.time + delay, duration, frequency, amplitude);
}

public class InventoryHand : MonoBehaviour
{
    /// <summary>How many unlocks the inventory was told to let through.</summary>
    internal int IgnoredUnlocks { get; private set; }

    public void IgnoreUnlock() => IgnoredUnlocks++;
}
