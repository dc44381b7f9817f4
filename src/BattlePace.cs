/*
 * Holds fixed timing values for battle animations and pauses, plus helpers that pick a duration
 * from the kind of attack or decision.
 */
namespace Valrerex
{
    internal static class BattlePace
    {
        public const float Walk=.5f,Charge=.32f,Reaction=.32f,Deploy=.4f,Defeat=.5f,
            MoveGap=.3f,WaveGap=.2f,Significant=.45f,Handoff=.85f,Finish=1.25f;
        // The blow visibly reaches a solid target; recovery follows the contact.
        public const float Contact=.052f,Recovery=.348f;

        public static float Windup(bool ram,bool ranged)
            => !ranged ? (!ram?.22f:.31f) : .36f;
        public static float Travel(bool ram,bool ranged)
            => !ranged ? (!ram?.13f:.14f) : .24f;
        /// <summary>
        /// Example: a simple play not yet made, with fraction .5, gives 1.5+.5=2. A complex play
        /// ignores played. For a ranged attack, ram makes no difference.
        /// </summary>
        public static float Decision(bool played,bool play,bool complex,float fraction)
            => !play ? (!played?1+.5f*fraction:1.5f+fraction)
                     : complex ? 2.5f+1.5f*fraction
                               : (played?1:1.5f)+fraction;
    }
}
