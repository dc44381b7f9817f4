// Stand-in of the game's online service: the community hub's request and reply, by the field names the menu's HubRequest and HubData use.
namespace Service
{
    /// <summary>A card and a count; owned is the reader's own copies of it.</summary>
    sealed class PieceView { public string id; public int n, owned; }
    sealed class MemberView { public string name, status, activity, avatar, tier; public bool online; }
    sealed class PingView { public string id, who, text, kind, @ref; public EntryView deck; }

    /// <summary>One shape for decks, listings, trades, ladder rows, profiles and seasons.</summary>
    sealed class EntryView
    {
        public string deck, id, slug, author, name, notes, cover, who, partner, status, username, tier;
        public string title, portrait, avatar;
        public bool featured;
        public long updated, at, expires;
        public int position, honor, wins, losses, level, likes, missing, version;
        public PieceView[] cards, give, take;
        public int giveGold, takeGold, fee;
        public bool pinned, mine, @private, listed, saved, liked;
    }

    sealed class HubReply
    {
        public EntryView result;
        public string avatar, reason, message, username, slug;
        public int gold, fee, giveGold, takeGold, pages;
        public bool less, more, @lock;
        public PieceView[] stock;
        public MemberView[] friends;
        public PingView[] notices;
        public EntryView[] items, mine, saved, prefs, seasons;
        public EntryView current, commander;
    }

    /// <summary>The menu's HubRequest: op names the operation, the other fields are its arguments.</summary>
    sealed class HubAsk
    {
        public string op, key, name, id, title, notes, deck, cover, @ref, activity;
        public bool value, listed, auto;
        public int seat, page, version, fee, giveGold, takeGold;
        public PieceView[] give, take;

        /// <summary>JsonUtility writes a missing string as ""; both read as absent.</summary>
        internal static bool Given(string text) => !string.IsNullOrEmpty(text);
    }
}
