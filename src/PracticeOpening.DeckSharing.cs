/*
 * Draws the deck-sharing and deck-browsing screens with Unity IMGUI and turns button clicks into
 * hub requests and saved-deck changes. DeckHall lists shared decks, filters them by search text, a
 * friends-only toggle and a pasted code, and opens a chosen deck through ShowDeck. Share switches
 * the screen into the share view, and SharePanel then walks through choosing a complete deck, a
 * title, notes and a cover before it publishes the deck, makes a private code or sends it to a
 * friend. The panel's state lives in shared fields such as sharing, shareMode, shareOverlay,
 * deckTitle and deckCover, which persist between frames. ImportShared copies a shared deck's cards
 * into a new saved deck, using the player's own editions.
 */
namespace Valrerex
{
    using System;
    using System.Linq;
    using UnityEngine;

    public sealed partial class PracticeOpening : MonoBehaviour
    {
        private void DeckRow(Rect r, Entry deck)
        {
            // Draws one deck row: a frame, cover art on the left half and the name with a "View
            // Deck" button on the right; the button is disabled while a hub request is busy.
            Emblem("deckFrame", r, null);
            var art = Box(r.x + 10, r.y + 9, r.width * .47f, r.height - 18);
            DeckLandscape(art, Cover(deck));
            float left = r.x + r.width * .5f;
            Caption(Box(left, r.y + 10, r.width * .45f, 37), deck.name, 23, Ivory, TextAnchor.MiddleLeft, false, true);
            if (GoldAction(Box(left, r.yMax - 58, 192, 40), "View Deck", !hubBusy, 18))
            {
                ShowDeck(deck);
            }
        }

        // An existing poster may name any card the picker offered; otherwise the strongest card
        // already assembled is the honest default.
        private string Cover(Entry e)
        {
            if (!string.IsNullOrEmpty(e.cover))
            {
                return e.cover;
            }
            // Falls back to the piece with the highest cost, or 0 when no face is found; ties keep
            // list order, and a null card list gives a null cover.
            Piece strongest = e.cards?.OrderByDescending(p => Face(p.id)?.Card.cost ?? 0).FirstOrDefault();
            return strongest?.id;
        }

        private void Share(SavedDecks.Row row, string target = "")
        {
            // Closes the drawer and inbox and jumps to the Community section's share view, so the
            // panel opens in a known state.
            drawer = false; slide = 0; inboxVisible = false;
            section = Section.Community; hubTab = 1; subTab = 2; hubView = "share";
            // Clears the previous draft so a new share never inherits the old notes, cover or
            // message; the title starts from the deck name, or empty when row is null, as with
            // "List My Deck".
            sharing = row; shareTarget = target; deckNote = deckCover = hubMessage = ""; deckTitle = row?.name ?? "";
            // Mode 0 publishes, 1 makes a private code and 2 sends to a friend, matching the
            // labels in SharePanel; passing a target preselects the friend mode.
            shareMode = target == "" ? 0 : 2;
            shareOverlay = ""; hubScroll = Vector2.zero; 
        }

        // Strongest assembled card is a sensible poster, but users can choose any owned card.
        private string SuggestedCover(SavedDecks.Row row) => row.cards.Where(p => p.Value > 0)
            .OrderBy(p => Array.IndexOf(rarities, Face(p.Key)?.Rarity)).ThenByDescending(p => Face(p.Key)?.Finish == "Holographic")
            .ThenByDescending(p => !string.IsNullOrEmpty(Face(p.Key)?.Card.secondaryTrait))
            .ThenByDescending(p => Face(p.Key)?.Card.cost ?? 0).ThenBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key).FirstOrDefault();

        private void CoverPicker(Rect r)
        {
            // Only cards with a positive count in the deck being shared are offered as covers.
            string[] owned = sharing.cards.Where(p => p.Value > 0).Select(p => p.Key).ToArray();
            // An empty deckCover means the suggested cover is used wherever the cover is resolved.
            if (GalleryButton(Box(r.x, r.y, 310, 40), "Use Default Cover", true, true, 16)) { deckCover = ""; shareOverlay = ""; return; }
            // Uses at least three columns of roughly 160 px; for example, a width of 700 gives
            // (700 - 24) / 160 = 4 columns, each 169 px wide.
            int columns = Math.Max(3, (int)((r.width - 24) / 160));
            float tileWidth = (r.width - 24) / columns;
            // The content height rounds the card count up to whole rows of 218 px, so 9 cards in 4
            // columns need 3 rows, or 654 px.
            listingScroll = GUI.BeginScrollView(Box(r.x, r.y + 52, r.width, r.height - 52), listingScroll, Box(0, 0, r.width - 24, ((owned.Length + columns - 1) / columns) * 218));
            for (int i = 0; i < owned.Length; i++)
            {
                // Each 142 px tile is centred in its column; with 169 px columns it is inset by
                // 13.5 px.
                var cell = Box(i % columns * tileWidth + (tileWidth - 142) / 2, i / columns * 218, 142, 198);
                TileArt(cell, owned[i]);
                // Picking a tile stores that card id and closes the picker in the same click.
                if (MenuHit(cell, true)) { deckCover = owned[i]; shareOverlay = ""; }
            }
            GUI.EndScrollView();
        }

        private void SharePanel(Rect r)
        {
            // The cover picker and the friend list replace the whole panel while open, and each
            // returns early so the form is not drawn beneath it.
            if (shareOverlay == "cover") { CoverPicker(r); return; }
            if (shareOverlay == "friends")
            {
                // Only entries with status "friends" can receive a deck, and they are listed by
                // name.
                var friends = Buddies.Where(f => f.status == "friends").OrderBy(f => f.name).ToArray();
                var panel = Box(r.center.x - 230, r.y + 16, 460, r.height - 32);
                FieldFrame(panel, false);
                Caption(Box(panel.x + 16, panel.y + 10, 320, 40), "Send To A Friend", 22, Honey, TextAnchor.MiddleLeft, false, true);
                if (GalleryButton(Box(panel.xMax - 98, panel.y + 10, 85, 38), "Close", true, true, 16)) shareOverlay = "";
                listingScroll = GUI.BeginScrollView(Box(panel.x + 18, panel.y + 60, 424, panel.height - 75), listingScroll, Box(0, 0, 396, friends.Length * 54));
                for (int i = 0; i < friends.Length; i++)
                {
                    var friend = friends[i];
                    if (GalleryButton(Box(0, i * 54, 394, 47), friend.name, !hubBusy, true, 16))
                    {
                        // The cover falls back to the suggested cover, and only the text before
                        // the first "__" is sent; an id without that separator is sent whole.
                        var send = new HubRequest { op = "sendDeck", name = friend.name, deck = sharing.id, title = deckTitle, notes = deckNote, cover = (deckCover != "" ? deckCover : SuggestedCover(sharing)).Split(new[] { "__" }, StringSplitOptions.None)[0] };
                        // On success the friend list closes and a confirmation replaces the hub
                        // message.
                        SendHub(send, v => { shareOverlay = ""; hubMessage = "Deck sent."; }, false);
                    }
                }
                GUI.EndScrollView();
                return;
            }
            float x = r.x, y = r.y, width = r.width * 0.41f;
            Caption(Box(x, y, width, 34), "Choose a complete deck", 22, Honey, TextAnchor.MiddleLeft, false, true);
            // A deck counts as complete, and so as shareable, only when its card counts sum to
            // exactly 40.
            var decks = account.Decks.Library.decks.Where(d => d.cards.Values.Sum() == 40).ToArray();
            hubScroll = GUI.BeginScrollView(Box(x, y + 47, width, r.height - 53), hubScroll, Box(0, 0, width - 24, decks.Length * 82));
            for (int i = 0; i < decks.Length; i++)
            {
                var deck = decks[i]; var thumb = Box(3, i * 82, 120, 64);
                DeckLandscape(thumb, SuggestedCover(deck));
                var name = Box(139, i * 82 + 10, width - 171, 42);
                // A check mark shows the deck currently being shared; choosing another deck resets
                // the title to its name and clears the notes and cover.
                if (RosterLink(name, (deck == sharing ? "✓  " : "") + deck.name, !hubBusy, TextAnchor.MiddleLeft))
                { sharing = deck; deckTitle = deck.name; deckNote = deckCover = ""; }
            }
            GUI.EndScrollView();
            // The right-hand form is drawn only for a selected complete deck, so sharing starts
            // empty after Share(null).
            if (sharing == null || sharing.cards.Values.Sum() != 40) return;
            x += width + 42; width = r.xMax - x;
            DeckLandscape(Box(x, y, width, 46), deckCover != "" ? deckCover : SuggestedCover(sharing));
            Fill(Box(x, y, width, 46), new Color(0, 0, 0, .47f));
            Caption(Box(x + 14, y, width - 28, 46), sharing.name, 23, Ivory, TextAnchor.MiddleLeft, false, true);
            var menuBox = Box(x, y + 54, width, 41); FieldFrame(menuBox, true);
            Caption(Box(x + 14, y + 54, width - 60, 41), shareOptions[shareMode], 20, Honey, TextAnchor.MiddleLeft, false, true);
            Caption(Box(x + width - 46, y + 54, 36, 41), "▼", 16, Honey, TextAnchor.MiddleCenter, false, true);
            // Clicking the mode box toggles the menu; while it is open, the rest of the form is
            // hidden until a mode is picked.
            if (MenuHit(menuBox, !hubBusy)) shareOverlay = shareOverlay == "menu" ? "" : "menu";
            if (shareOverlay == "menu")
            {
                for (int i = 0; i < 3; i++) if (GalleryButton(Box(x, y + 101 + i * 50, width, 46), shareOptions[i], true, true, 16)) { shareMode = i; shareOverlay = ""; }
                return;
            }
            Caption(Box(x, y + 99, width, 25), "Deck Title", 16, Honey, TextAnchor.MiddleLeft, false, true);
            deckTitle = InputBox(Box(x, y + 126, width, 38), deckTitle, 42);
            Caption(Box(x, y + 166, width, 25), "Strategy notes (optional)", 16, Honey, TextAnchor.MiddleLeft, false, true);
            // The notes box is at most 88 px tall and shrinks on short panels to leave room for
            // the cover and action buttons.
            var notes = Box(x, y + 194, width, Math.Min(88, r.height - 310)); FieldFrame(notes, false);
            deckNote = GUI.TextArea(notes, deckNote, 900, CollectionInput);
            string cover = deckCover != "" ? deckCover : SuggestedCover(sharing);
            if (GalleryButton(Box(x, r.yMax - 106, width, 41), "Cover · " + CardLabel(cover) + "  ›", true, true, 16))
            { listingScroll = Vector2.zero; shareOverlay = "cover"; }
            // In friend mode, having no friends replaces the button label and disables the button.
            bool noFriends = shareMode == 2 && !Buddies.Any(f => f.status == "friends");
            string label = noFriends ? "You Have 0 Friends" : shareMode == 2 ? "Send To A Friend" : shareMode == 1 ? "Create Private Code" : "Publish Deck";
            // The action also needs a non-blank title and no request in flight.
            if (GoldAction(Box(x, r.yMax - 54, width, 48), label, !noFriends && !hubBusy && deckTitle.Trim() != "", 19))
            {
                // Friend mode sends nothing here; it opens the friend list, and the request is
                // made when a friend is chosen.
                if (shareMode == 2) { shareOverlay = "friends"; listingScroll = Vector2.zero; return; }
                // Publishing sets listed to true, while a private code shares the same deck
                // unlisted.
                var request = new HubRequest { op = "share", deck = sharing.id, title = deckTitle, notes = deckNote, cover = cover.Split(new[] { "__" }, StringSplitOptions.None)[0], listed = shareMode == 0 };
                // The callback reads shareMode when the reply arrives: a private code copies just
                // the returned slug, and publishing copies a full link built from it.
                SendHub(request, v => { GUIUtility.systemCopyBuffer = shareMode == 1 ? v.slug : "https://decks.example/shared/" + v.slug; hubMessage = shareMode == 1 ? "Private code copied." : "Deck published. Link copied."; }, false);
            }
        }

        private void ImportShared(Entry deck)
        {
            var saved = account.Decks;
            var builder = new DeckWorkshop(saved, 0);
            // When decks already exist, builder.New(false) is asked for a fresh slot, and a
            // non-null result stops the import with the slots-full message.
            if (saved.Library.decks.Length > 0 && builder.New(false) != null) { hubMessage = "All deck slots are in use."; return; }
            builder.Current.name = deck.name;
            foreach (var part in deck.cards)
            {
                int needed = part.n;
                // Tries every owned edition with the same card name, with the exact variant first
                // because true sorts ahead of false in descending order.
                foreach (var candidate in saved.Editions.Where(e => e.Card.name == CardLabel(part.id)).OrderByDescending(e => e.Card.variantId == part.id))
                {
                    while (needed > 0 && builder.Adjust(candidate.Card.variantId, 1)) needed--;
                    // Adds copies one at a time until the count is met or Adjust refuses; any
                    // shortfall just leaves the deck with fewer than 40 cards.
                    if (needed == 0) break;
                }
            }
            hubMessage = "Importing…";
            // Saves the built payload under the new deck's id, and the success message reports how
            // many of the 40 cards were actually placed.
            account.SaveLibrary(saved, builder.Payload(), builder.Current.id,
                _ => hubMessage = $"Imported {builder.Total}/40 cards to My Decks.",
                () => hubMessage = "Import failed. Refresh your collection and try again.");
        }

        /// <summary>
        /// Opens the single-deck view at the top and clears any earlier hub message.
        /// </summary>
        private void ShowDeck(Entry e) { focusDeck = e; hubView = "deck"; hubScroll = Vector2.zero; hubMessage = ""; }

        private void DeckHall(Rect r)
        {
            string[] tabs = { "Browse", "Saved", "My Published" };
            // Switching sub-tabs hands off to Hub and returns, so this frame draws nothing more
            // from the old tab.
            for (int i = 0; i < 3; i++) if (SubLink(Box(r.x + i * 145, r.y, 139, 38), tabs[i], i)) { Hub(1, i); return; }
            // Opens the share screen with no deck selected, so the player must pick one first.
            if (GoldAction(Box(r.xMax - 196, r.y, 196, 40), "List My Deck", !hubBusy, 19)) { Share(null, ""); return; }
            hubSearch = InputBox(Box(r.x, r.y + 49, 270, 34), hubSearch, 70);
            if (hubSearch == "") Caption(Box(r.x + 9, r.y + 49, 245, 34), "Deck, author, trait or card", 15, Muted, TextAnchor.MiddleLeft, false, true);
            var friendsToggle = Box(r.x + 284, r.y + 46, 170, 36);
            FieldFrame(Box(friendsToggle.x, friendsToggle.y + 9, 19, 19), false);
            if (friendsOnly) Emblem("dot", Box(friendsToggle.x + 4, friendsToggle.y + 13, 11, 11), Honey);
            Caption(Box(friendsToggle.x + 28, friendsToggle.y, 140, 36), "Friends only", 18, friendsOnly ? Honey : Ivory, TextAnchor.MiddleLeft, false, true);
            // The filter changes the list, so scrolling goes back to the top.
            if (MenuHit(friendsToggle, true)) { friendsOnly = !friendsOnly; hubScroll.y = 0; }
            var codeBox = Box(r.x + 460, r.y + 46, r.width - 460, 36);
            string typedCode = InputBox(codeBox, deckLink, 240);
            if (typedCode != deckLink)
            {
                deckLink = typedCode;
                hubScroll.y = 0;
                // Keeps only the last path segment of a pasted link or code, after dropping any
                // query or fragment and a trailing slash; for example, "a/b/CODE/#top" becomes
                // "CODE".
                string[] piece = typedCode.Trim().Split('?', '#')[0].TrimEnd('/').Split('/');
                pendingDeckCode = piece[piece.Length - 1];
            }
            // A read is sent only for a hyphenated GUID and only when the hub is idle;
            // pendingDeckCode is cleared first so the code is requested once.
            if (!hubBusy && Guid.TryParseExact(pendingDeckCode, "D", out Guid requested))
            {
                pendingDeckCode = "";
                // The reply opens the deck only if the box still holds the text that triggered the
                // request, so an edited box ignores late replies.
                SendHub(new HubRequest { op = "read", id = requested.ToString() }, v => { if (deckLink == typedCode && v.result != null) { deckLink = ""; ShowDeck(v.result); } }, false);
            }
            if (deckLink == "") Caption(Box(codeBox.x + 10, codeBox.y, codeBox.width - 15, 36), "Import Deck Code", 16, Muted, TextAnchor.MiddleLeft, false, true);
            // The same last-segment rule turns the box text into a query that filters listings by
            // slug; an empty box leaves the query empty, which matches every listing.
            string query = deckLink.Trim().Split('?', '#')[0].TrimEnd('/').Split('/')[deckLink.Trim().Split('?', '#')[0].TrimEnd('/').Split('/').Length - 1];

            // Sub-tab 1 shows saved decks, 2 the player's own and any other value the public
            // listing; a missing array counts as empty.
            var rows = subTab == 1 ? hubList.saved : subTab == 2 ? hubList.mine : hubList.items;
            // Keeps decks with a card list that match the code query, pass the friends-only check
            // by author, and match the search text on name and author or on any card's label and
            // trait.
            var items = (rows ?? new Entry[0])
                .Where(e => e.cards != null && (query == "" || MatchText(e.slug ?? "", query)) && (!friendsOnly || Buddies.Any(f => f.status == "friends" && f.name == e.author)) && (MatchText(e.name + " " + e.author, hubSearch) || e.cards.Any(p => MatchText(CardLabel(p.id) + " " + Face(p.id)?.Card.trait, hubSearch))))
                .OrderByDescending(e => e.featured).ThenByDescending(e => e.likes).ThenByDescending(e => e.updated).ToArray();

            float column = (r.width - 25) / 3;
            var viewport = Box(r.x, r.y + 86, r.width, r.height - 86);
            if (items.Length == 0) Caption(viewport, "No decks here yet.", 20, Muted, TextAnchor.MiddleCenter, false, true);
            // Rows take half the viewport height, clamped to 145–188 px; a viewport of 400 px
            // gives 188 px rows.
            float rowHeight = Mathf.Clamp(viewport.height / 2, 145, 188);
            // Rounds the count up to rows of three, so 7 decks need 3 rows.
            hubScroll = GUI.BeginScrollView(viewport, hubScroll, Box(0, 0, r.width - 22, ((items.Length + 2) / 3) * rowHeight));
            for (int i = 0; i < items.Length; i++)
            {
                float left = (i % 3) * column, top = (i / 3) * rowHeight;
                // Skips cells whose row lies wholly outside the visible scroll range, so only
                // on-screen posters are drawn.
                if (top + rowHeight < hubScroll.y || top > hubScroll.y + viewport.height) continue;
                Entry cat = items[i];
                var poster = Box(left, top, column - 14, rowHeight - 8);
                Emblem("deckFrame", poster, null);
                var art = Box(left + 10, top + 9, column - 34, rowHeight - 82);
                DeckLandscape(art, Cover(cat));
                Line(art.x, art.yMax, art.width, Brass);
                if (poster.Contains(Event.current.mousePosition)) Emblem("rim", Box(left + 10, art.yMax - 2, column - 34, 4), null);
                FittedName(Box(left + 18, art.yMax + 1, column - 48, 31), cat.name, 21);
                Caption(Box(left + 18, art.yMax + 32, column - 164, 25), cat.author ?? "Deck plan", 16, Honey, TextAnchor.MiddleLeft, false, true);
                if (cat.likes > 0) Fill(Box(left + column - 119, top + 12, 91, 25), Ink);
                if (cat.likes > 0) Caption(Box(left + column - 130, top + 12, 102, 25), cat.likes + " likes", 15, Ivory, TextAnchor.MiddleRight, false, true);
                // Counts, for each piece, the smaller of the copies the deck needs and the first
                // value from DeckCopies, so extra copies never push the total past what the deck
                // uses.
                int owned = cat.cards.Sum(p => Math.Min(p.n, DeckCopies(p.id).Item1));
                // The count turns Mint only when the player owns all 40 cards.
                Caption(Box(left + column - 146, art.yMax + 32, 113, 25), owned + "/40 owned", 16, owned == 40 ? Mint : Muted, TextAnchor.MiddleRight, false, true);
                // An invisible button over the whole poster opens the deck; it is drawn last so it
                // sits above the poster's art and text.
                if (GUI.Button(poster, GUIContent.none, GUIStyle.none)) ShowDeck(cat);
            }
            GUI.EndScrollView();
        }
    }
}
