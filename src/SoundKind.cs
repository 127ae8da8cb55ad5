/*
 * Names each distinct feedback sound as one enum value.
 */
namespace GravityGloves;

/// <summary>The feedback's sounds.</summary>
internal enum SoundKind
{
    Select,
    Lock,
    Hum,
    Release,
    Flick,
    Catch,
    Whoosh,
}
