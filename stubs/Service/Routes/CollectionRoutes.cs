// Stand-in of the game's online service: collection setup, the starter pick, the collection state and deck saves.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class Snapshot
    {
        public string accountId, starter;
        public int revision, deckCapacity, unopenedPacks;
        public CatalogReply catalog;
        public Dictionary<string, int> inventory, available, reserved;
        public Dictionary<string, long> lastAcquired;
        public Entitlements entitlements = new Entitlements();
        public Wallet wallet;
        public Dictionary<string, Validity> deckValidity;
        public DeckList decks;
    }
    sealed class CatalogReply { public Dictionary<string, Variant> variants; public Dictionary<string, string> expansions; public Dictionary<string, Starter> starters; }
    sealed class Entitlements { public bool unlockAllCards; }
    sealed class Wallet { public long gold, gems; }
    sealed class Validity { public bool playable, needsCards; }
    sealed class DeckList { public string default_id, active; public DeckRow[] decks; }
    sealed class DeckRow { public string id, name; public Dictionary<string, int> cards; }
    sealed class SaveRequest { public string key; public int revision; public DeckList decks; }

    static class CollectionRoutes
    {
        internal const int StarterGold = 1000, DeckSize = 40, Copies = 3;

        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "GET", "/api/collection/state", c => State(c.State, c.Signed()));
            app.Route(state, "POST", "/api/collection/setup", Setup);
            app.Route(state, "POST", "/api/collection/starter", PickStarter);
            app.Route(state, "POST", "/api/collection/decks", Save);
        }

        /// <summary>The player's collection; 428 (the client's cue to offer setup) when there is none yet.</summary>
        internal static Collection Owned(Player p) => p.Collection ?? throw new Refusal(428, "Set up your collection to continue.");

        internal static Snapshot State(ServiceState state, Player p)
        {
            var col = Owned(p);
            var catalog = state.Catalog;
            var committed = new Dictionary<string, int>();
            foreach (var deck in col.Decks) foreach (var entry in deck.Cards) committed[entry.Key] = (committed.TryGetValue(entry.Key, out int n) ? n : 0) + entry.Value;
            return new Snapshot
            {
                accountId = p.Id, starter = col.Starter, revision = col.Revision, deckCapacity = col.Capacity,
                unopenedPacks = col.Packs.Count(k => !k.Opened),
                catalog = new CatalogReply { variants = catalog.Variants, expansions = catalog.Expansions, starters = catalog.Starters },
                inventory = col.Inventory, reserved = col.Reserved, lastAcquired = col.Acquired,
                available = col.Inventory.ToDictionary(e => e.Key, e => Math.Max(0, e.Value - (col.Reserved.TryGetValue(e.Key, out int r) ? r : 0) - (committed.TryGetValue(e.Key, out int d) ? d : 0))),
                wallet = new Wallet { gold = col.Gold, gems = col.Gems },
                deckValidity = col.Decks.ToDictionary(d => d.Id, d => Check(catalog, col, d)),
                decks = new DeckList { default_id = col.DefaultId, active = col.Active, decks = col.Decks.Select(d => new DeckRow { id = d.Id, name = d.Name, cards = d.Cards }).ToArray() }
            };
        }

        /// <summary>
        /// Playable: forty known cards, at most three of a name across its finishes, each copy
        /// owned. needsCards marks a deck that is right but for copies the player lacks.
        /// </summary>
        static Validity Check(CardCatalog catalog, Collection col, Deck deck)
        {
            bool known = deck.Cards.All(e => catalog.Variants.ContainsKey(e.Key) && e.Value >= 0);
            bool shaped = known && deck.Cards.Values.Sum() == DeckSize && deck.Cards.GroupBy(e => catalog.Name(e.Key)).All(g => g.Sum(e => e.Value) <= Copies);
            bool owned = deck.Cards.All(e => col.Owned(e.Key) >= e.Value);
            return new Validity { playable = shaped && owned, needsCards = shaped && !owned };
        }

        /// <summary>Creates an empty collection; a second setup leaves the first as it is.</summary>
        static object Setup(Call c)
        {
            var p = c.Signed();
            p.Collection ??= new Collection();
            return null;
        }

        /// <summary>
        /// The one free starter: its forty cards, saved as the default deck, and 1,000 gold. A
        /// player who already has a starter or any deck is refused with 409.
        /// </summary>
        static object PickStarter(Call c)
        {
            var col = Owned(c.Signed());
            string id = c.Text("starter");
            if (col.Starter != null || col.Decks.Count > 0) throw new Refusal(409, "Your starter deck has already been chosen.");
            if (id == null || !c.State.Catalog.Starters.TryGetValue(id, out var starter)) throw new Refusal(404, "That starter deck is not offered.");
            foreach (var entry in starter.cards) col.Add(entry.Key, entry.Value, c.State.Now);
            var deck = new Deck { Id = Guid.NewGuid().ToString("N"), Name = starter.name, Cards = new Dictionary<string, int>(starter.cards) };
            col.Decks.Add(deck);
            col.DefaultId = col.Active = deck.Id;
            col.Starter = id;
            col.Gold += StarterGold;
            col.Revision++;
            return null;
        }

        /// <summary>
        /// Replaces the deck list when the save names the revision the service holds (409
        /// otherwise: another save came first). The same key sent again is the same save and
        /// changes nothing.
        /// </summary>
        static object Save(Call c)
        {
            var col = Owned(c.Signed());
            var save = c.Read<SaveRequest>();
            if (save?.key != null && save.key == col.LastSaveKey) return null;
            if (save?.decks?.decks == null) throw new Refusal(400, "The deck list is missing.");
            if (save.revision != col.Revision) throw new Refusal(409, "Your decks changed since they were loaded. Reload them and try again.");
            var rows = save.decks.decks;
            if (rows.Length > col.Capacity) throw new Refusal(400, "All deck slots are in use.");
            if (rows.Any(r => string.IsNullOrEmpty(r?.id)) || rows.Select(r => r.id).Distinct().Count() != rows.Length) throw new Refusal(400, "Each deck needs its own ID.");
            col.Decks = rows.Select(r => new Deck { Id = r.id, Name = r.name, Cards = (r.cards ?? new Dictionary<string, int>()).Where(e => e.Value != 0).ToDictionary(e => e.Key, e => e.Value) }).ToList();
            col.DefaultId = rows.Any(r => r.id == save.decks.default_id) ? save.decks.default_id : rows.FirstOrDefault()?.id;
            col.Active = rows.Any(r => r.id == save.decks.active) ? save.decks.active : col.DefaultId;
            col.LastSaveKey = save.key;
            col.Revision++;
            return null;
        }
    }
}
