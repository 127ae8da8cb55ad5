using Il2CppSLZ.Marrow;

namespace GravityGloves;

// Which kind a grip is: a cylinder grip is a handle; box, sphere and barrel grips are surfaces;
// a target grip is a fixed point; anything else counts as a surface.
internal static class GripKinds
{
    public static GripKind Of(Grip grip)
    {
        // Checked in order; a grip that matches none of these types counts as a surface.
        if (grip.TryCast<CylinderGrip>() != null) return GripKind.Handle;
        if (grip.TryCast<BoxGrip>() != null || grip.TryCast<SphereGrip>() != null || grip.TryCast<BarrelGrip>() != null)
            return GripKind.Surface;
        return grip.TryCast<TargetGrip>() != null ? GripKind.Fixed : GripKind.Surface;
    }

    /// <summary>
    /// The runtime type name is used because the managed type of a wrapped object is only its base
    /// wrapper.
    /// </summary>
    public static string TypeName(Grip grip) => grip.GetIl2CppType().Name;
}
