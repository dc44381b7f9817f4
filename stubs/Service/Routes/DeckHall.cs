// Stand-in of the game's online service: the deck hall, where players publish decks, share them by private code, like, save, pin and send them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service
{
    /// <summary>A shared copy of a saved deck: listed in the hall, or reachable only by its code (the slug).</summary>
    sealed class Listing
    {
        internal string Slug, Owner, DeckId, Title, Notes, Cover;
        internal Dictionary<string, int> Cards;
        internal bool Listed, Pinned;
        internal long Updated;
        internal int Version;
        internal readonly HashSet<string> Likes = new HashSet<string>(), Saves = new HashSet<string>();
    }

    static class DeckHall
    {
        internal const int PageSize = 24;

        internal static PieceView[] Pieces(Dictionary<string, int> cards, Player reader)
            => cards.Where(e => e.Value > 0).OrderBy(e => e.Key, StringComparer.Ordinal)
                .Select(e => new PieceView { id = e.Key, n = e.Value, owned = reader.Collection?.Owned(e.Key) ?? 0 }).ToArray();

        internal static EntryView View(ServiceState state, Player reader, Listing l) => new EntryView
        {
            deck = l.DeckId, id = l.Slug, slug = l.Slug, author = state.ById(l.Owner)?.Username, name = l.Title, notes = l.Notes, cover = l.Cover,
            cards = Pieces(l.Cards, reader), listed = l.Listed, pinned = l.Pinned, featured = l.Pinned, likes = l.Likes.Count, updated = l.Updated,
            version = l.Version, mine = l.Owner == reader.Id, liked = l.Likes.Contains(reader.Id), saved = l.Saves.Contains(reader.Id),
            missing = l.Cards.Sum(e => Math.Max(0, e.Value - (reader.Collection?.Owned(e.Key) ?? 0)))
        };

        /// <summary>The listed decks a reader may see: none from a player either side has blocked.</summary>
        internal static IEnumerable<Listing> Listed(ServiceState state, Player reader)
        {
            var g = state.Gathering();
            return g.Listings.Where(l => l.Listed && !g.Blocks.Contains((l.Owner, reader.Id)) && !g.Blocks.Contains((reader.Id, l.Owner)));
        }

        static Deck SavedDeck(Player me, string id)
            => CollectionRoutes.Owned(me).Decks.FirstOrDefault(d => d.Id == id) ?? throw new Refusal(404, "That deck was not found.");

        /// <summary>
        /// Shares one of the player's complete decks as it stands: listed publishes it in the hall,
        /// otherwise only its code reaches it. Sharing the same deck again updates its listing and
        /// keeps the code, the likes and the saves.
        /// </summary>
        internal static HubReply Share(ServiceState state, Player me, HubAsk ask)
        {
            var g = state.Gathering();
            var deck = SavedDeck(me, ask.deck);
            if (deck.Cards.Values.Sum() != CollectionRoutes.DeckSize) throw new Refusal(422, "Only a complete 40-card deck can be shared.");
            if (!HubAsk.Given(ask.title?.Trim())) throw new Refusal(400, "Give the deck a title.");
            var listing = g.Listings.FirstOrDefault(l => l.Owner == me.Id && l.DeckId == deck.Id);
            if (listing == null) g.Listings.Add(listing = new Listing { Slug = Guid.NewGuid().ToString("D"), Owner = me.Id, DeckId = deck.Id });
            listing.Title = ask.title.Trim();
            listing.Notes = ask.notes ?? "";
            listing.Cover = HubAsk.Given(ask.cover) ? ask.cover : null;
            listing.Cards = new Dictionary<string, int>(deck.Cards);
            listing.Listed = ask.listed;
            if (!listing.Listed) listing.Pinned = false;
            listing.Updated = Wire.Millis(state.Now);
            listing.Version++;
            return new HubReply { slug = listing.Slug, result = View(state, me, listing) };
        }

        /// <summary>One page of listed decks (pinned, then most liked, then newest), the player's own listings, the decks they saved and their like and save marks.</summary>
        internal static HubReply Page(ServiceState state, Player me, int page)
        {
            var g = state.Gathering();
            var listed = Listed(state, me).OrderByDescending(l => l.Pinned).ThenByDescending(l => l.Likes.Count).ThenByDescending(l => l.Updated).ToArray();
            int pages = Math.Max(1, (listed.Length + PageSize - 1) / PageSize);
            page = Math.Clamp(page, 1, pages);
            return new HubReply
            {
                items = listed.Skip((page - 1) * PageSize).Take(PageSize).Select(l => View(state, me, l)).ToArray(), pages = pages,
                mine = g.Listings.Where(l => l.Owner == me.Id).OrderByDescending(l => l.Updated).Select(l => View(state, me, l)).ToArray(),
                saved = g.Listings.Where(l => l.Saves.Contains(me.Id)).Select(l => View(state, me, l)).ToArray(),
                prefs = g.Listings.Where(l => l.Likes.Contains(me.Id) || l.Saves.Contains(me.Id))
                    .Select(l => new EntryView { slug = l.Slug, liked = l.Likes.Contains(me.Id), saved = l.Saves.Contains(me.Id) }).ToArray()
            };
        }

        static Listing BySlug(ServiceState state, string slug)
            => state.Gathering().Listings.FirstOrDefault(l => HubAsk.Given(slug) && string.Equals(l.Slug, slug.Trim(), StringComparison.OrdinalIgnoreCase))
               ?? throw new Refusal(404, "No shared deck has that code.");

        /// <summary>A shared deck by its code, listed or not.</summary>
        internal static HubReply Read(ServiceState state, Player me, string slug) => new HubReply { result = View(state, me, BySlug(state, slug)) };

        /// <summary>Sets or clears the player's like ("liked") or save ("saved") on a shared deck.</summary>
        internal static HubReply Mark(ServiceState state, Player me, string op, string slug, bool value)
        {
            var listing = BySlug(state, slug);
            var marks = op == "liked" ? listing.Likes : listing.Saves;
            if (value) marks.Add(me.Id); else marks.Remove(me.Id);
            return new HubReply { result = View(state, me, listing) };
        }

        static Listing Mine(ServiceState state, Player me, string deck)
            => state.Gathering().Listings.FirstOrDefault(l => l.Owner == me.Id && l.DeckId == deck) ?? throw new Refusal(404, "That listing was not found.");

        /// <summary>Features one listed deck on the player's profile; pinning one unpins the rest.</summary>
        internal static HubReply Pin(ServiceState state, Player me, string deck, bool value)
        {
            var listing = Mine(state, me, deck);
            if (value && !listing.Listed) throw new Refusal(409, "Publish the deck before pinning it.");
            if (value) foreach (var other in state.Gathering().Listings.Where(l => l.Owner == me.Id)) other.Pinned = false;
            listing.Pinned = value;
            return new HubReply { result = View(state, me, listing) };
        }

        internal static HubReply Remove(ServiceState state, Player me, string deck)
        {
            state.Gathering().Listings.Remove(Mine(state, me, deck));
            return new HubReply();
        }

        /// <summary>Sends a copy of one of the player's decks to a friend, who finds it among their notices.</summary>
        internal static HubReply Send(ServiceState state, Player me, HubAsk ask)
        {
            var g = state.Gathering();
            var friend = HubRoutes.Named(state, ask.name);
            if (!HubRoutes.Friends(g, me, friend)) throw new Refusal(403, "Decks can be sent to friends only.");
            var deck = SavedDeck(me, ask.deck);
            var copy = new EntryView
            {
                deck = deck.Id, author = me.Username, name = HubAsk.Given(ask.title?.Trim()) ? ask.title.Trim() : deck.Name, notes = ask.notes,
                cover = HubAsk.Given(ask.cover) ? ask.cover : null, cards = Pieces(deck.Cards, friend), updated = Wire.Millis(state.Now)
            };
            HubRoutes.Notify(state, friend, me, "deck", "Sent you a deck: " + copy.name, null, copy);
            return new HubReply { message = "Deck sent." };
        }
    }
}
