// Stand-in for MelonLoader's assembly attributes: MelonInfo names the mod class a host program
// loads, MelonGame the game it is for.
using System;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
    }

    public Type SystemType { get; }
    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer, string name)
    {
    }
}
