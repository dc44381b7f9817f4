/*
 * The owner a tile shows when a unit claims it where it stands: after a Mastermind win the whole
 * battlefield is the Mastermind's side; otherwise whoever the rules name as its owner.
 */
namespace Valrerex
{
    internal readonly struct Guard
    {
        readonly Battle battle;
        internal Guard(Battle battle) { this.battle = battle; }
        internal int Owner(int tile, int mastermind) => mastermind >= 0 ? mastermind : battle.Owner[tile];
    }
}
