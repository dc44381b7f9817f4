/*
 * Who keeps a tile that a unit claims where it stands: after a Mastermind win the whole
 * battlefield is the Mastermind's side; otherwise the tile stays with the side whose half of the
 * board it lies in, columns 0 to 6 blue and 7 to 13 red, as the battle starts.
 */
namespace Valrerex
{
    internal static class Guard
    {
        internal static int Owner(int tile, int mastermind) => mastermind >= 0 ? mastermind : tile % 14 < 7 ? 0 : 1;
    }
}
