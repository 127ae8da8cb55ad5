// Stand-in for UnityEngine.Joint: the anchor point (in its own transform's space) and the body it
// connects to. There is no solver: after each physics step a joint puts its own body back where it
// was against the connected body when they were connected, unless its own body is kinematic.
using System.Collections.Generic;

namespace UnityEngine;

public class Joint : Component
{
    internal static readonly List<Joint> All = [];

    private Rigidbody _connectedBody;
    private Vector3 _offset;
    private Quaternion _turn = Quaternion.identity;

    public Vector3 anchor { get; set; }

    public Rigidbody connectedBody
    {
        get => _connectedBody;
        set
        {
            _connectedBody = value;
            if (value == null) return;
            Quaternion inverse = Quaternion.Inverse(value.rotation);
            _turn = inverse * transform.rotation;
            _offset = inverse * (transform.position - value.position);
        }
    }

    protected internal override void Awake() => All.Add(this);

    protected override void OnDestroy()
    {
        All.RemoveAll(j => ReferenceEquals(j, this));
        base.OnDestroy();
    }

    internal void Hold()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null || body.isKinematic || _connectedBody == null || !gameObject.activeInHierarchy) return;
        transform.SetPositionAndRotation(_connectedBody.position + _connectedBody.rotation * _offset, _connectedBody.rotation * _turn);
        body.velocity = _connectedBody.velocity;
    }
}
