/*
 * Checks whether a hand choice includes a given side; Both includes either.
 */
namespace GravityGloves;

internal static class HandChoices
{
    public static bool Has(this HandChoice choice, bool right)
    {
        return choice == HandChoice.Both || choice == (right ? HandChoice.Right : HandChoice.Left);
    }
}
