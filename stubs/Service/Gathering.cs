// Stand-in of the game's online service: what the community hub, the store and the match rooms keep, in memory beside the accounts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Service
{
    /// <summary>
    /// The hub's friendships, blocks, presence and notices; the deck hall and the trading post;
    /// the store's checkouts and answered orders; the match rooms, the ranked queue, friend
    /// lobbies and conquest stories. Reached from the service state with Gathering().
    /// </summary>
    sealed class Gathering
    {
        internal readonly Dictionary<string, Presence> Seen = new Dictionary<string, Presence>();
        internal readonly List<Bond> Bonds = new List<Bond>();
        /// <summary>(blocker, blocked) by player id.</summary>
        internal readonly HashSet<(string, string)> Blocks = new HashSet<(string, string)>();
        internal readonly List<Notice> Notices = new List<Notice>();
        internal readonly List<Listing> Listings = new List<Listing>();
        internal readonly List<Trade> Trades = new List<Trade>();
        /// <summary>Replies already given to a keyed request, so the same key sent again changes nothing.</summary>
        internal readonly Dictionary<(string player, string key), object> Answered = new Dictionary<(string, string), object>();
        internal readonly List<Checkout> Checkouts = new List<Checkout>();
        /// <summary>What each player bought that sells once: "starter:ID", "character:ID".</summary>
        internal readonly Dictionary<string, HashSet<string>> Bought = new Dictionary<string, HashSet<string>>();
        internal readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();
        internal readonly List<Seeker> Queue = new List<Seeker>();
        internal readonly Dictionary<string, Lobby> Lobbies = new Dictionary<string, Lobby>();
        internal readonly Dictionary<string, Story> Stories = new Dictionary<string, Story>();
        /// <summary>The conquest campaign's battles in order, from Resources/Conquest/Campaign.json.</summary>
        internal EncounterEntry[] Encounters = Array.Empty<EncounterEntry>();
        internal int NextNotice;
    }

    static class Gatherings
    {
        static readonly ConditionalWeakTable<ServiceState, Gathering> all = new ConditionalWeakTable<ServiceState, Gathering>();
        internal static Gathering Gathering(this ServiceState state) => all.GetValue(state, _ => new Gathering());

        /// <summary>Invite and room codes: six letters and digits that can't be mistaken for each other.</summary>
        const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        internal static string Code(ServiceState state)
        {
            var g = state.Gathering();
            while (true)
            {
                var code = new char[6];
                for (int i = 0; i < code.Length; i++) code[i] = Letters[state.Dice.Next(Letters.Length)];
                string text = new string(code);
                if (!g.Rooms.ContainsKey(text) && !g.Lobbies.ContainsKey(text)) return text;
            }
        }
    }

    /// <summary>A player's last pulse: what the menu was showing and when.</summary>
    sealed class Presence { internal string Activity; internal DateTimeOffset At; }

    /// <summary>A friend request from From to To, a friendship once accepted.</summary>
    sealed class Bond { internal string From, To; internal bool Accepted; }

    /// <summary>A notice in a player's requests tab until dismissed.</summary>
    sealed class Notice
    {
        internal string Id, To, Who, Text, Kind, Ref;
        internal EntryView Deck;
    }
}
