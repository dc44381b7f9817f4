/*
 * Holds the practice hub's deck preview and the serializable field records it works with. The
 * preview condenses a deck's card list into grouped rows, three cover cards, a cost histogram and
 * a summary line. The plain classes are field layouts for friend lobbies, deck ids, card face text
 * and rival decks. A rival's parallel name and variant arrays are turned into full cards by
 * looking each name up in a card roster.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening
    {
        private sealed partial class DeckPreview
        {
            internal readonly int[] Curve = new int[8];
            internal DeckPreview(SavedDecks.Choice deck)
            {
                // Copies sharing a variantId collapse into one (first card, count) row, ordered by
                // cost, then name.
                Rows = deck.Cards.GroupBy(c => c.variantId).Select(g => (g.First(), g.Count()))
                    .OrderBy(row => row.Item1.cost).ThenBy(row => row.Item1.name).ToArray();
                // Secret cards lead the cover, then unique ones by cost, then the most-copied cards.
                Cover = Rows.OrderByDescending(row => row.Item1.IsSecret).ThenByDescending(row => row.Item1.unique)
                    .ThenByDescending(row => row.Item1.unique ? row.Item1.cost : row.Item2).ThenByDescending(row => row.Item1.cost)
                    .GroupBy(row => row.Item1.name).Take(3).Select(g => g.First().Item1).ToArray();
                // Costs are clamped into the eight buckets, so a 9-cost card counts in Curve[7]
                // and a negative cost in Curve[0].
                foreach (var card in deck.Cards) Curve[Mathf.Clamp(card.cost, 0, 7)]++;
                var units = deck.Cards.Count(c => !c.IsSpell);
                // Average throws on an empty sequence, so an empty deck leaves Summary unassigned.
                if (deck.Cards.Count > 0)
                    Summary = units + " units    ·    " + (deck.Cards.Count - units) + " spells    ·    "
                        + deck.Cards.Average(c => c.cost).ToString("0.0") + " avg. mana";
            }
        }

        [Serializable]
        private sealed class FriendLobby
        {
            public string code;
            public string host;
            public string guest;
            public bool isHost;
            public bool ready;
            public bool started;
            public bool left;
        }

        [Serializable]
        private sealed class FriendDeckId
        {
            public string deckId;
        }

        [Serializable]
        private sealed class FaceCopy
        {
            public bool flavor;
            public string name = "";
            public string text = "";
            public string rarity = "";
            public string expansion = "";
        }

        [Serializable]
        private sealed class FaceCatalog
        {
            public FaceCopy[] cards = Array.Empty<FaceCopy>();
        }

        [Serializable]
        internal sealed class Rival
        {
            public string id;
            public string name;
            public string opponent;
            public string team;
            public int level;
            public string[] names;
            public string[] variants;
            internal Card[] Expand(Card[] roster)
            {
                // ToDictionary throws on duplicate roster names, and a name missing from the
                // roster throws in the lookup below.
                var byName = roster.ToDictionary(c => c.name);
                // Names and variants are paired by index, so variants needs at least as many
                // entries as names.
                return names.Select((n, i) =>
                {
                    var copy = byName[n].Copy();
                    copy.variantId = variants[i];
                    return copy;
                }).ToArray();
            }
        }

        [Serializable]
        private sealed class RivalBook
        {
            public Rival[] items;
        }
    }
}
