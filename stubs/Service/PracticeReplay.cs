// Stand-in of the game's online service: replays a practice match with the game's own Battle rules to learn how it ended.
using System;
using System.Collections.Generic;
using System.Linq;
using Valrerex;

namespace Service
{
    static class PracticeReplay
    {
        /// <summary>The rival's strategy level by difficulty (PracticeOpening.PracticeLevel).</summary>
        static readonly int[] Levels = { 0, 3, 5, 6 };

        /// <summary>
        /// Builds the match the client built from the ticket (the deck in variant order, the seat
        /// that moves first, the rival's deck and strategy, the opening exchange), then plays the
        /// submitted moves, each rival turn played by the game's Tactician as the battle scene
        /// plays it. Null when a move is refused or comes after the match ended.
        /// </summary>
        internal static Outcome Judge(ServiceState state, PracticeTicket ticket, Submission sub)
        {
            var catalog = state.Catalog;
            var byBase = catalog.Cards.GroupBy(c => CardCatalog.Base(c.name)).ToDictionary(g => g.Key, g => g.First());
            var deck = new List<Card>();
            foreach (var entry in ticket.Deck.Where(e => e.Value > 0).OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                if (!catalog.Variants.TryGetValue(entry.Key, out var variant) || !byBase.TryGetValue(variant.@base, out var card)) return null;
                var edition = card.Copy(); edition.variantId = entry.Key;
                deck.AddRange(Enumerable.Repeat(edition, entry.Value));
            }
            if (deck.Count != CollectionRoutes.DeckSize || !Enum.TryParse(ticket.Difficulty, out PracticeDifficulty difficulty)) return null;
            var pool = deck.Any(c => c.setName == "Cosmic Convergence") ? catalog.Cards : catalog.Roster;
            var rival = catalog.Rivals.FirstOrDefault(r => r.id == ticket.Opponent);
            Card[] rivalDeck = null;
            if (rival != null)
            {
                var byName = pool.ToDictionary(c => c.name);
                rivalDeck = rival.names.Select((n, i) => { var copy = byName[n].Copy(); copy.variantId = rival.variants[i]; return copy; }).ToArray();
            }
            var match = new Battle(pool, ticket.Seed, false, ticket.First, deck.ToArray(), difficulty, rivalDeck);
            if (rival != null) match.StrategyLevel = Levels[(int)difficulty];
            match.LegacyTerrain = !ticket.ClearsTerrain;
            if (ticket.Mulligan && match.CanExchange) match.ExchangeOpening(sub.openingMask, match.ComputerExchange(1));
            if (match.Side == 1) RivalTurn(match);
            foreach (var move in sub.moves ?? new List<PracticeMove>())
            {
                if (match.Winner >= 0 || match.Side != 0 || !Apply(match, move)) return null;
                if (move.kind == "end" && match.Winner < 0) RivalTurn(match);
            }
            return new Outcome { Winner = match.Winner, Rounds = match.Turn, Territory = (int)Math.Round(100.0 * match.BlueTiles / Battle.Area) };
        }

        static bool Apply(Battle match, PracticeMove move)
        {
            var payments = move.discard ?? Array.Empty<int>();
            switch (move.kind)
            {
                case "play":
                    if (move.index < 0 || move.index >= match.Hands[0].Count) return false;
                    if (move.choice >= 0)
                    {
                        var choices = match.ChoicesFor(move.index);
                        if (move.choice >= choices.Length) return false;
                        match.selection = choices[move.choice];
                    }
                    bool played = match.Hands[0][move.index].IsSpell ? match.Cast(move.index, move.tile, move.destination, payments)
                        : match.Play(move.index, move.tile, move.ward >= 0 ? match.At(move.ward) : null);
                    match.selection = null;
                    return played;
                case "shift": return match.Shift(match.At(move.tile), move.destination);
                case "end": return match.EndTurn(payments);
                default: return false;
            }
        }

        /// <summary>The rival plays what the Tactician chooses until it chooses nothing, then ends its turn discarding its overflow.</summary>
        internal static void RivalTurn(Battle match)
        {
            while (match.Winner < 0 && Tactician.Choose(match, out int index, out int tile) && match.Play(index, tile)) { }
            if (match.Winner < 0) match.EndTurn(match.Overflow());
        }
    }
}
