/*
 * Small pieces the menu screens share: the flat fills every panel is painted with, a one-press
 * key check, the card-back and battlefield helpers of the style picker (which read the open sheet
 * to know which of the two they serve), the workshop's deck analysis, and the two layout records
 * the friend groups and the journal rows pass by reference.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// GUI.color is reset to white afterwards so later draws are not tinted.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            GUI.color = c;
            MacInterface.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;
        }

        /// <summary>
        /// A filled box with a one-unit edge in the second colour.
        /// </summary>
        private static void Fill(Rect r, Color c, Color edge)
        {
            Fill(r, edge);
            Fill(Box(r.x + 1, r.y + 1, r.width - 2, r.height - 2), c);
        }

        /// <summary>
        /// True once for a press of key, which is then consumed.
        /// </summary>
        private static bool MenuKey(KeyCode key)
        {
            if (!GridKeys.Down(key)) return false;
            GridKeys.Consume();
            return true;
        }

        /// <summary>
        /// The deck's own battlefield or card back, by the open sheet, or null when it follows the
        /// account.
        /// </summary>
        private string Effective(string deck) => sheet == Sheet.Fields
            ? account.Commander?.fieldOverrides?.FirstOrDefault(v => v.deckId == deck)?.field
            : account.Commander?.backOverrides?.FirstOrDefault(v => v.deckId == deck)?.back;

        /// <summary>
        /// Display name of a battlefield or card back id, by the open sheet; an unknown back keeps
        /// its id.
        /// </summary>
        private string Name(string id) => sheet == Sheet.Fields ? Battlefields.Name(id) : CardBack.All.FirstOrDefault(b => b.id == id)?.name ?? id;

        /// <summary>
        /// After a save the pending pick is seeded again from what is now equipped.
        /// </summary>
        private void Default()
        {
            backChoice = null;
            shopStyle = null;
        }

        /// <summary>
        /// A card back in the top of a picker tile; "inherit" shows the account's own back.
        /// </summary>
        private void Back(Rect tile, string id) =>
            CardBack.Draw(Box(tile.x + 8, tile.y + 6, tile.width - 16, 104), id == "inherit" ? CardBack.Resolve(account.Commander) : id, false);

        /// <summary>
        /// A banner across a tile: the fill, a check mark when checked, and the text.
        /// </summary>
        private void Status(string text, Rect r, Color fill, bool @checked)
        {
            Fill(r, fill);
            if (@checked) Emblem("check", Box(r.x + 8, r.center.y - 9, 18, 18), Mint);
            Caption(Box(r.x + (@checked ? 30 : 6), r.y, r.width - (@checked ? 36 : 12), r.height), text, 14, Honey, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// The mana curve, summary and card list of the deck in the workshop, drawn as the deck
        /// inspector draws a saved deck, with the analysis keeping its own scroll position.
        /// </summary>
        private void DrawWorkshopAnalysis(Rect r)
        {
            var deck = new SavedDecks.Choice();
            foreach (var entry in workshop.Current.cards)
                if (workshop.Editions.TryGetValue(entry.Key, out var edition)) deck.Cards.AddRange(Enumerable.Repeat(edition.Card, entry.Value));
            var list = listScroll;
            listScroll = analysisScroll;
            InspectDeck(r, new DeckPreview(deck));
            analysisScroll = listScroll;
            listScroll = list;
        }

        /// <summary>
        /// The friend groups' shared layout: running height, row width, the event, the list top,
        /// and the member whose action menu opens at anchor.
        /// </summary>
        private struct FriendGroupLayout
        {
            public float y, rw, anchor, top;
            public Event ev;
            public Member chosen;
            public IEnumerable<Member> list;
            public IEnumerable<Ping> notes;
        }

        /// <summary>
        /// The journal rows' shared layout: the panel's left edge and the account's editions.
        /// </summary>
        private struct JournalRowLayout
        {
            public float x;
            public IEnumerable<SavedDecks.Edition> cards;
        }
    }
}
