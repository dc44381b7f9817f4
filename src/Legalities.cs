/*
 * Holds the deck-building limit the collection's filters share with the workshop: a deck may hold
 * three copies of one card name, summed across its finishes.
 */
namespace Valrerex
{
    internal static class Legalities
    {
        internal const int MaximumCopies = 3;
    }
}
