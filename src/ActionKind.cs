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
        ManaScale, TraitLink, SpellCast, SpellImpact, Withdraw, Allegiance
    }
}
