// Stand-in for UnityEngine.Pool, whose namespace the mod imports; it uses none of its members.
namespace UnityEngine.Pool;

public static class ListPool<T>
{
}
