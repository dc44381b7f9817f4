/*
 * Declares two enums: practice difficulty levels and match ending kinds.
 */
namespace Valrerex
{
    public enum PracticeDifficulty { Easy, Normal, Hard, Hardcore, Veteran = Normal }

    enum Ending { Conquest, Reckoning, Overtime, Mastermind, Forfeit, Domination = Conquest, Exhaustion = Conquest }
}
