// Stand-in for UnityEngine.LineRenderer: keeps everything it is given (points, widths, colours,
// gradient, width curve, loop, alignment, texture mode, space, caps; materials through Renderer),
// so a run can read the line the mod drew. Nothing is drawn.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum LineAlignment
{
    View = 0,
}

public enum LineTextureMode
{
    Stretch = 0,
    Tile = 1,
}

public sealed class LineRenderer : Renderer
{
    private Vector3[] _positions = [];
    private Gradient _colorGradient = new();

    /// <summary>Setting it keeps the points that still fit; new points are at zero.</summary>
    public int positionCount
    {
        get => _positions.Length;
        set => Array.Resize(ref _positions, Math.Max(value, 0));
    }

    /// <summary>Points outside positionCount are ignored, as Unity only logs them.</summary>
    public void SetPosition(int index, Vector3 position)
    {
        if (index >= 0 && index < _positions.Length) _positions[index] = position;
    }

    /// <summary>Copies in as many points as both the array and positionCount have.</summary>
    public void SetPositions(Il2CppStructArray<Vector3> positions)
    {
        for (int i = 0; i < Math.Min(positions.Length, _positions.Length); i++) _positions[i] = positions[i];
    }

    public Vector3 GetPosition(int index) => _positions[index];

    public float startWidth { get; set; } = 1f;

    public float endWidth { get; set; } = 1f;

    public float widthMultiplier { get; set; } = 1f;

    public AnimationCurve widthCurve { get; set; }

    public Color startColor { get; set; } = Color.white;

    public Color endColor { get; set; } = Color.white;

    /// <summary>A copy each way, so the caller may go on changing its own gradient.</summary>
    public Gradient colorGradient
    {
        get => Copy(_colorGradient);
        set => _colorGradient = Copy(value);
    }

    public bool loop { get; set; }

    public LineAlignment alignment { get; set; }

    public LineTextureMode textureMode { get; set; }

    public bool useWorldSpace { get; set; } = true;

    public int numCapVertices { get; set; }

    protected override bool HasSomethingToDraw => _positions.Length >= 2;

    private static Gradient Copy(Gradient source)
    {
        Gradient copy = new();
        if (source != null) copy.SetKeys(source.colorKeys, source.alphaKeys);
        return copy;
    }
}
