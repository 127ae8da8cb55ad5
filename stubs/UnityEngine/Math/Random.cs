// Stand-in for UnityEngine's Random (the mod only picks a whole number in a range), written from the mod's calls.
namespace UnityEngine;

public static class Random
{
    /// <summary>A whole number from min up to but not including max; min when the range is empty.</summary>
    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive > minInclusive ? System.Random.Shared.Next(minInclusive, maxExclusive) : minInclusive;
}
