// Stand-in for the game's physics hand (Il2CppSLZ.Marrow.Hand): what it hovers (never a receiver that
// is switched off), what it holds and its hover lock. Holding is a joint from the held body to the
// hand's body; the game's let go removes it.
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class Hand : MonoBehaviour
{
    public Transform palmPositionTransform;
    public Rigidbody rb;
    public BaseController Controller;
    public float HoverSphereRadius = 0.1f;
    public bool GrabLock;
    public HandReciever _mHoveringReceiver;

    private Joint _hold;

    /// <summary>What the hand hovers; a receiver switched off (or destroyed) is no longer hovered.</summary>
    public HandReciever HoveringReceiver
        => _mHoveringReceiver != null && _mHoveringReceiver.gameObject.activeInHierarchy ? _mHoveringReceiver : null;

    public HandReciever AttachedReceiver { get; private set; }

    /// <summary>How many hover locks are held on the hand; it hovers nothing new while any is.</summary>
    internal int HoverLocks { get; private set; }

    public bool HasAttachedObject() => AttachedReceiver != null;

    public void HoverLock() => HoverLocks++;

    public void HoverUnlock()
    {
        if (HoverLocks > 0) HoverLocks--;
    }

    /// <summary>Holds by the grip; holding by the same grip again only rebuilds the joint, keeping the grip's hold.</summary>
    internal void Attach(Grip grip, Rigidbody host)
    {
        if (AttachedReceiver != grip) DetachObject();
        else if (_hold != null) Object.Destroy(_hold);
        AttachedReceiver = grip;
        if (host == null || rb == null) return;
        _hold = host.gameObject.AddComponent<Joint>();
        _hold.connectedBody = rb;
    }

    /// <summary>The game's let go: the joint to the held object goes, and it keeps the hand's motion.</summary>
    public void DetachObject()
    {
        if (AttachedReceiver is Grip grip) grip.OnHandDetached(this);
        AttachedReceiver = null;
        if (_hold != null) Object.Destroy(_hold);
        _hold = null;
    }
}
