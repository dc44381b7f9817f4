/*
 * Lists the portrait rewards and decides whether a commander state owns each one, using the sign
 * of its level to choose the rule. Entries at level zero are turned once into shop offers when the
 * class loads. The serializable classes carry offline practice data. A ticket describes a match,
 * actions are collected into a submission, pending holds a list of submissions, and a receipt
 * wraps one award.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    internal sealed class PortraitGift
    {
        /// <summary>
        /// Level decides how a portrait is granted: negative means a season unlock, zero means a
        /// gold and gem purchase, and positive means a player level. The positive levels here are
        /// all different, so At finds at most one entry for each level.
        /// </summary>
        internal static readonly PortraitGift[] All =
        {
            new PortraitGift("s1-guard", "Soldier", -1, 0, 0),
            new PortraitGift("s1-phoenix", "Ash Phoenix (Season)", -1, 0, 0),
            new PortraitGift("s1-queen", "Celestial Luminary", -1, 0, 0),
            new PortraitGift("s1-oracle", "Astral Weaver", -1, 0, 0),
            new PortraitGift("s1-serpent", "The Abyssal Leviathan", -1, 0, 0),
            new PortraitGift("special-delivery", "Special Delivery", 2, 0, 0),
            new PortraitGift("pebble-pup", "Pebble Pup", 4, 0, 0),
            new PortraitGift("commander-5", "Commander 5", 5, 0, 0),
            new PortraitGift("tide-otter", "Tide Otter", 7, 0, 0),
            new PortraitGift("bounty-hunter", "Bounty Hunter", 9, 0, 0),
            new PortraitGift("commander-10", "Commander 10", 10, 0, 0),
            new PortraitGift("cinder-fox", "Cinder Fox", 12, 0, 0),
            new PortraitGift("bastion", "Bastion", 15, 0, 0),
            new PortraitGift("chain-lightning", "Chain Lightning", 18, 0, 0),
            new PortraitGift("storm-prowler", "Storm Prowler", 22, 0, 0),
            new PortraitGift("commander-25", "Commander 25", 25, 0, 0),
            new PortraitGift("meteor-barrage", "Meteor Barrage", 30, 0, 0),
            new PortraitGift("crystal-stag", "Crystal Stag", 35, 0, 0),
            new PortraitGift("resurrection", "Resurrection", 40, 0, 0),
            new PortraitGift("seraphine", "Seraphine", 45, 0, 0),
            new PortraitGift("commander-50", "Commander 50", 50, 0, 0),
            new PortraitGift("quantum-wraith", "Quantum Wraith", 55, 0, 0),
            new PortraitGift("hive-overmind", "Hive Overmind", 65, 0, 0),
            new PortraitGift("ash-phoenix", "Ash Phoenix", 70, 0, 0),
            new PortraitGift("astral-oracle", "Astral Oracle", 75, 0, 0),
            new PortraitGift("solara", "Solara", 80, 0, 0),
            new PortraitGift("nebula-leviathan", "Nebula Leviathan", 85, 0, 0),
            new PortraitGift("event-horizon", "Event Horizon", 90, 0, 0),
            new PortraitGift("titanforge-titan", "Titanforge Titan", 95, 0, 0),
            new PortraitGift("commander-100", "Commander 100", 100, 0, 0),
            new PortraitGift("king-muddle", "King Muddle", 0, 500, 50),
            new PortraitGift("payday", "Payday", 0, 500, 50),
            new PortraitGift("behind-the-wall", "Behind the Wall", 0, 500, 50),
            new PortraitGift("miscast", "Miscast", 0, 500, 50),
            new PortraitGift("malachar-unbound", "Malachar Unbound", 0, 0, 75),
        };

        /// <summary>
        /// Built from the level-zero entries, with group fixed at 4. The quote joins gold and gems
        /// with a dash, so King Muddle becomes "500-50" and Malachar Unbound becomes "0-75".
        /// </summary>
        internal static readonly ShopOffer[] Store = All.Where(x => x.level == 0)
            .Select(x => new ShopOffer { id = x.id, name = x.name, group = 4, gold = x.gold, gems = x.gems, quote = $"{x.gold}-{x.gems}" })
            .ToArray();

        internal string id;
        internal string name;
        internal int level;
        internal int gold;
        internal int gems;

        internal PortraitGift(string id, string name, int level, int gold, int gems)
        {
            this.id = id;
            this.name = name;
            this.level = level;
            this.gold = gold;
            this.gems = gems;
        }

        /// <summary>
        /// Because of the n &gt; 0 check, zero or negative n returns null, so season and shop
        /// portraits are never returned by level. A level with no entry, such as 3, also gives
        /// null.
        /// </summary>
        internal static PortraitGift At(int n) => All.FirstOrDefault(x => x.level == n && n > 0);

        /// <summary>
        /// A null state owns nothing. Season and shop portraits need their id in the unlocked or
        /// purchased collection, and a null collection counts as not owned. Level portraits ignore
        /// both lists, so for Bastion at 15 a state at level 18 owns it and one at level 14 does
        /// not.
        /// </summary>
        internal bool Owned(CommanderState s) => s != null && (level < 0 ? s.unlocked != null && s.unlocked.Contains(id)
            : level == 0 ? s.purchased != null && s.purchased.Contains(id)
            : s.level >= level);
    }

    [Serializable]
    internal sealed class PracticeTicket
    {
        public string id;
        public int seed, first;
        public string opponentId;
        public string field;
        public bool canForfeit;
        public bool clearsTerrain, mulligan;
    }

    [Serializable]
    internal sealed class PracticeAction
    {
        public string kind;
        /// <summary>
        /// These fields start at -1, so an action that never sets one carries -1 instead of 0.
        /// </summary>
        public int seat, choice = -1, index = -1, tile = -1, destination = -1, ward = -1;
        /// <summary>
        /// Starts empty rather than null, as do the moves and matches lists, so new objects can be
        /// read or added to without a null check.
        /// </summary>
        public int[] discard = Array.Empty<int>();
    }

    [Serializable]
    internal sealed class PracticeSubmission
    {
        public bool forfeit;
        public int openingMask;
        public string id;
        public List<PracticeAction> moves = new List<PracticeAction>();
    }

    [Serializable]
    internal sealed class PracticeReceipt
    {
        public CommanderAward award;
    }

    [Serializable]
    internal sealed class PendingPractice
    {
        public List<PracticeSubmission> matches = new List<PracticeSubmission>();
    }
}
