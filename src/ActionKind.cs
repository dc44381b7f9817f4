/*
 * Names the kinds of round action; the values count from zero in declaration order, so inserting
 * one shifts every later value.
 */
namespace Valrerex
{
    public enum ActionKind
    {
        Deploy, Move, Attack, Heal, Defeat, Capture, Stats, Impact, Push, Eject,
        Growth, Conquest, Reload, CannonShot, Bond, Rescue, RuneRestore, Freeze,
        Burn, Thaw, Ignite, Fork, Amplify, Income, Dominion, ElementPulse, ArmorBlock,
        ManaScale, TraitLink, SpellCast, SpellImpact, Withdraw, Allegiance,
        // Other names the rules and the battle scene use for the kinds above.
        Fall = Defeat, Play = Deploy, Rally = RuneRestore, Shoot = Impact, SideChange = Allegiance,
        Spawn = Deploy, Strike = Impact, Swing = Attack, Tile = Capture, UnitHeal = Heal, Uprising = Conquest
    }
}
