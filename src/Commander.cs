/*
 * Serializable commander profile data: experience progress, cosmetic choices and purchases, season
 * state, level rewards already claimed, and the award from a finished battle. CommanderProgress.At
 * turns total experience into a level and the progress toward the next one.
 */
using System;

namespace Valrerex
{
    [Serializable]internal class CommanderProgress
    {
        public int xp,level,current,needed;
        internal static CommanderProgress At(int xp)
        {
            int level=1,amount=xp;
            while(level<19&&amount>=50*(level+1))amount-=50*++level;
            int required=Math.Min(1000,(level+1)*50);
            // Past level 19 each level costs 1000, then 1005, then 1010, and so on. This loop only
            // runs when the first loop stopped at level 19.
            while(amount>=required){amount-=required;level++;required=1000+5*(level-19);}
            return new(){xp=xp,level=level,current=amount,needed=required};
        }
    }
    [Serializable]internal sealed class CommanderState:CommanderProgress
    {
        public CommanderTitleOption[]titleOptions;
        public string battlefield;
        public string[] unlockedFields;
        public DeckField[]fieldOverrides;
        public string title, avatar, cardBack;
        public string[] purchased,unlocked,unlockedBacks;
        public DeckBack[] backOverrides;
        public SeasonState season;
        public int legacyThrough,historical;
        public int available;
        public CommanderClaim[]claimed;
        public CommanderAward award, tutorial;
        internal bool Taken(int n)=>claimed!=null&&Array.Exists(claimed,c=>c.level==n);
        /// <summary>
        /// Returns the lowest multiple of 5, up to legacyThrough, that has no claim, or 0 when all
        /// are taken.
        /// </summary>
        internal int FirstChoice(){for(int n=5;n<=legacyThrough;n+=5)if(!Taken(n))return n;return 0;}
    }
    [Serializable]internal sealed class CommanderAward
    {
        public SeasonGrant season;
        public int before,amount,gold,choices;public bool first,won;public string mode;public CommanderProgress after;
    }
    [Serializable]internal sealed class CommanderClaim
    {
        public int level;
        public string pack;
    }
    [Serializable]internal sealed class CommanderTitleOption
    {
        public string group,name;
    }
    [Serializable]internal sealed class CommanderTitleChoice
    {
        public string title;
    }
}
