// Stand-in for the game's entities and bodies (Il2CppSLZ.Marrow.Interaction): an entity is a whole
// object of the game with its bodies, its behaviour lists and its states (hidden, culled,
// hibernating, despawned). Culling is resolved by the game through OnCullResolve, which touches
// every listed behaviour and cullable, and switches the object off unless that is prevented.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using Il2CppList = Il2CppSystem.Collections.Generic.List<Il2CppSLZ.Marrow.Utilities.MarrowBehaviour>;

namespace Il2CppSLZ.Marrow.Interaction;

public class MarrowEntity : MonoBehaviour
{
    private Il2CppReferenceArray<MarrowBehaviour> _behaviourArray;
    private Il2CppSystem.Collections.Generic.List<IMarrowEntityCullable> _cullableList;

    public Il2CppList _hideables = new();
    public Il2CppList _despawnables = new();
    public Il2CppList _poseables = new();
    public Il2CppSystem.Collections.Generic.List<MarrowEntity> _parasites = new();
    public Poolee _poolee;
    public bool _isDisableOnCullPrevented;

    /// <summary>Every game behaviour of the entity, gathered from its children when first asked for.</summary>
    public Il2CppReferenceArray<MarrowBehaviour> _behaviours
    {
        get => _behaviourArray ??= new(gameObject.GetComponentsInChildren<MarrowBehaviour>(true).ToArray());
        set => _behaviourArray = value;
    }

    /// <summary>What the entity tells of its culling: its behaviours, as the game lists them.</summary>
    public Il2CppSystem.Collections.Generic.List<IMarrowEntityCullable> _cullables
    {
        get
        {
            if (_cullableList != null) return _cullableList;
            _cullableList = new();
            foreach (MarrowBehaviour behaviour in _behaviours) _cullableList.Add(new IMarrowEntityCullable(behaviour));
            return _cullableList;
        }
    }

    public Il2CppReferenceArray<MarrowBody> Bodies => new(gameObject.GetComponentsInChildren<MarrowBody>(true).ToArray());

    public bool IsHidden { get; private set; }

    public bool IsCulled { get; private set; }

    public bool IsHibernating { get; set; }

    public bool IsGhosting { get; set; }

    public bool IsDespawned => _poolee != null && _poolee.IsDespawned;

    public bool IsDestroyed => this == null;

    public bool IsCollidersEnabled => !IsHidden;

    /// <summary>Whether the entity's zone trackers are forced on.</summary>
    internal bool TrackersEnabled { get; private set; } = true;

    public void Hide(bool hide, bool includeColliders)
    {
        IsHidden = hide;
        foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(true)) renderer.enabled = !hide;
        if (includeColliders)
            foreach (Collider collider in gameObject.GetComponentsInChildren<Collider>(true)) collider.enabled = !hide;
    }

    public void Teleport(Vector3 position, Quaternion rotation, bool resetVelocity)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (!resetVelocity) return;
        foreach (Rigidbody body in gameObject.GetComponentsInChildren<Rigidbody>(true))
        {
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }

    public void PreventDisableOnCull(bool prevent) => _isDisableOnCullPrevented = prevent;

    public void ClearHibernation() => IsHibernating = false;

    public void ForceEnableTrackers(bool enable) => TrackersEnabled = enable;

    /// <summary>The game culls or unculls the entity: each behaviour and cullable is told, and a
    /// culled entity is switched off unless that is prevented.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCullResolve(bool isCulled)
    {
        foreach (MarrowBehaviour behaviour in _behaviours)
            if (behaviour == null) throw new NullReferenceException("a culled entity lists a destroyed behaviour");
        foreach (IMarrowEntityCullable cullable in _cullables)
            if (cullable.TryCast<UnityEngine.Object>() == null) throw new NullReferenceException("a culled entity lists a destroyed cullable");
        IsCulled = isCulled;
        if (isCulled && !_isDisableOnCullPrevented) gameObject.SetActive(false);
        if (!isCulled) gameObject.SetActive(true);
    }
}

/// <summary>The game's cullable interface, as the interop wraps it: a wrapper of the behaviour.</summary>
public class IMarrowEntityCullable : Il2CppSystem.Object
{
    public IMarrowEntityCullable(Il2CppObjectBase native) : base(native) { }
}

public class MarrowBody : MarrowBehaviour
{
    public Rigidbody _rigidbody => GetComponent<Rigidbody>();

    public MarrowEntity Entity => GetComponentInParent<MarrowEntity>();

    public bool HasRigidbody => _rigidbody != null;
}

public class InteractableHost : MarrowBehaviour
{
    /// <summary>The grips on the host's body, gathered when first asked for.</summary>
    public Il2CppSystem.Collections.Generic.List<Grip> _grips
    {
        get
        {
            if (_gripList != null) return _gripList;
            _gripList = new();
            foreach (Grip grip in gameObject.GetComponentsInChildren<Grip>(true)) _gripList.Add(grip);
            return _gripList;
        }
    }

    private Il2CppSystem.Collections.Generic.List<Grip> _gripList;

    public Grip GetGrip() => _grips.Count > 0 ? _grips[0] : null;

    public ForcePullGrip GetForcePullGrip() => gameObject.GetComponentInChildren<ForcePullGrip>(true);
}

public class Plug : MarrowBehaviour
{
}

public class AlignPlug : Plug
{
    public bool _isLocked;
}

public class Socket : MarrowBehaviour
{
    public Plug LockedPlug;
}
