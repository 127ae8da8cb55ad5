// Stand-in for UnityEngine.Rigidbody and its enums (ForceMode, CollisionDetectionMode,
// RigidbodyConstraints): a body whose pose is its transform's world pose, with a velocity, a spin,
// a mass and a sleep flag. Physics.Simulate moves it; there is no solver.
using System.Collections.Generic;

namespace UnityEngine;

public enum ForceMode
{
    Acceleration = 5,
}

public enum CollisionDetectionMode
{
    Discrete = 0,
    ContinuousSpeculative = 3,
}

[System.Flags]
public enum RigidbodyConstraints
{
    None = 0,
}

public sealed class Rigidbody : Component
{
    internal static readonly List<Rigidbody> All = [];

    private Vector3 _velocity;
    private Vector3 _angularVelocity;
    private Vector3 _pendingAcceleration;
    private bool _isKinematic;
    private bool _asleep;

    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }

    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }

    /// <summary>Setting a non-zero velocity wakes the body.</summary>
    public Vector3 velocity
    {
        get => _velocity;
        set
        {
            _velocity = value;
            if (value.sqrMagnitude > 0f) _asleep = false;
        }
    }

    /// <summary>Radians per second about the axis; setting a non-zero spin wakes the body.</summary>
    public Vector3 angularVelocity
    {
        get => _angularVelocity;
        set
        {
            _angularVelocity = value;
            if (value.sqrMagnitude > 0f) _asleep = false;
        }
    }

    public float mass { get; set; } = 1f;

    public bool useGravity { get; set; } = true;

    /// <summary>A kinematic body is not moved by Simulate; switching either way wakes it.</summary>
    public bool isKinematic
    {
        get => _isKinematic;
        set
        {
            if (value != _isKinematic) _asleep = false;
            _isKinematic = value;
        }
    }

    public RigidbodyConstraints constraints { get; set; }

    public CollisionDetectionMode collisionDetectionMode { get; set; }

    /// <summary>The transform's position: every body here has its centre of mass at its origin.</summary>
    public Vector3 worldCenterOfMass => transform.position;

    /// <summary>Kept until the next Simulate step, which adds it to the velocity; wakes the body.</summary>
    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (_isKinematic) return;
        _pendingAcceleration += force;
        _asleep = false;
    }

    public bool IsSleeping() => _asleep;

    /// <summary>Stops the body and puts it to sleep (the host's part, e.g. a prop resting on a table).</summary>
    public void Sleep()
    {
        _velocity = Vector3.zero;
        _angularVelocity = Vector3.zero;
        _pendingAcceleration = Vector3.zero;
        _asleep = true;
    }

    public void WakeUp() => _asleep = false;

    protected internal override void Awake() => All.Add(this);

    protected override void OnDestroy()
    {
        // By reference: a destroyed object equals null, and so every other destroyed one.
        All.RemoveAll(b => ReferenceEquals(b, this));
        base.OnDestroy();
    }

    /// <summary>One step of Physics.Simulate: gravity and kept forces into the velocity, then move and turn.</summary>
    internal void Step(float step, Vector3 gravity)
    {
        Vector3 acceleration = _pendingAcceleration;
        _pendingAcceleration = Vector3.zero;
        if (_isKinematic || _asleep || !gameObject.activeInHierarchy) return;
        _velocity += acceleration * step;
        if (useGravity) _velocity += gravity * step;
        position += _velocity * step;
        float speed = _angularVelocity.magnitude;
        if (speed > 0f) rotation = Quaternion.AngleAxis(speed * step * Mathf.Rad2Deg, _angularVelocity) * rotation;
    }
}
