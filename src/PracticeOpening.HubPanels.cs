/*
 * Draws the shared-deck detail view, the ranked ladder and a public profile panel, plus store
 * helpers that sort offers onto shelves, reset shop state, word purchase notices, draw product art
 * and format prices. The drawing methods run on every IMGUI pass and share state: they read
 * focusDeck, hubList, hubTab, profileTab and hubBusy, and write back hubScroll, hubSearch and
 * hubPage. Clicks act at once: SendHub requests carry callbacks that reload the hub, and a return
 * right after ProfileOf stops drawing a panel whose data is about to change. EnterShop and
 * SelectProduct reset shop state as a group, and PurchaseComplete fills deliveredOffer,
 * deliveryTitle and deliveryDetails, which CloseDelivery clears.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Valrerex
{
public sealed partial class PracticeOpening : MonoBehaviour
{
    void DeckDetail(Rect r)
    {
        Entry d = focusDeck;
        // Nothing is drawn when no deck is focused or it has no card list, so the sums below never
        // see a null list.
        if (d?.cards == null) return;
        float left = r.width * 0.44f, x = r.x, y = r.y;
        // Art height is 48% of the panel, clamped to 145–300; a 400-high panel gives 192, and an
        // 800-high one gives 384, capped at 300.
        float arH = Mathf.Clamp(r.height * 0.48f, 145f, 300f);
        Rect art = Box(x, y, left - 24f, arH);
        DeckLandscape(art, Cover(d));
        // A dark translucent strip over the bottom 54 pixels of the art keeps the deck name
        // readable over the picture.
        Fill(Box(x, art.yMax - 54f, art.width, 54f), new Color(0.015f, 0.025f, 0.045f, .86f));
        FittedName(Box(x + 14f, art.yMax - 52f, left - 50f, 47f), d.name, 28);
        Line(x, art.yMax, art.width, Brass);
        float author = art.yMax + 4f;
        // The return ends this pass once ProfileOf has switched the view, so nothing else is drawn
        // from stale deck data.
        if (!string.IsNullOrEmpty(d.author) && GalleryButton(Box(x, author, left * .49f, 0x25), d.author, !hubBusy, true, 16))
        { ProfileOf(d.author); return; }

        // Each card counts at most the copies the deck needs, so extra copies of one card never
        // cover another: needing 3 A and 2 B while owning 5 A and 0 B gives total 5 and held 3.
        int total = d.cards.Sum(p => p.n), held = d.cards.Sum(p => System.Math.Min(p.n, DeckCopies(p.id).Item1));
        // This is held minus the same per-card minimum taken with Item2; needing 3 with Item1 of 5
        // and Item2 of 1 adds 3 − 1 = 2.
        int inUse = held - d.cards.Sum(p => System.Math.Min(p.n, DeckCopies(p.id).Item2));
        // Capacity defaults to 5 when unknown; when Library or decks is null the lifted comparison
        // is false, so slots count as not full.
        bool full = account.Decks?.Library?.decks?.Length >= (account.Decks?.Capacity ?? 5);
        // Mint only when every copy is held; the missing, in-use and slots-full parts are appended
        // only when they apply.
        Caption(Box(x, r.yMax - 91, left - 32, 0x22), held + " of " + total + " owned" +
            (held < total ? "   ·   " + (total - held) + " missing" : "") + (inUse > 0 ? "   ·   " + inUse + " in use" : "") +
            (full ? "   ·   Deck slots full" : ""), 17, held == total ? Mint : Honey,
            TextAnchor.MiddleLeft, false, true);
        // Like, Save and Copy Link are keyed by the slug, so a deck without one skips them all.
        bool visible = !string.IsNullOrEmpty(d.slug);
        if (visible)
        {
            // With no saved preference for this slug, both flags read as off.
            Entry pref = hubList.prefs?.FirstOrDefault(v => v.slug == d.slug);
            // The loop value is also the request op, and it places the Like button at x and the
            // Save button 140 pixels to the right.
            foreach (string player in new[] { "liked", "saved" })
            {
                bool on = player == "liked" ? pref?.liked == true : pref?.saved == true;
                if (GalleryButton(Box(x + (player == "liked" ? 0 : 140), author + 37, 130, 38),
                    player == "liked" ? (on ? "Unlike" : "Like") : (on ? "Unsave" : "Save"), true, true, 16))
                {
                    // value is the inverse of the current flag, so each click toggles it.
                    HubRequest q = new HubRequest { op = player, id = d.slug, value = !on };
                    // The list is reloaded only on hub tab 1, where the like and save flags are
                    // shown.
                    SendHub(q, v => { hubMessage = "Updated."; if (hubTab == 1) LoadHub(true); }, false);
                }
            }
            if (GalleryButton(Box(x + 280, author + 37, 120, 38), "Copy Link", true, true, 16))
                { GUIUtility.systemCopyBuffer = "https://shared-decks.example/shared/" + d.slug; hubMessage = "Copied."; }
        }
        GUIStyle note = new GUIStyle(CollectionInput) { wordWrap = true, alignment = TextAnchor.UpperLeft };
        // The notes box fills the space from below the buttons down to the ownership summary, and
        // is never less than 28 pixels high.
        if (!string.IsNullOrWhiteSpace(d.notes))
            GUI.TextArea(Box(x, author + 82f, left - 24f, Mathf.Max(28f, r.yMax - 91f - author - 82f)), d.notes, note);

        // Import is disabled while slots are full or any hub or account request is pending.
        if (GoldAction(Box(x, r.yMax - 50, left - 230, 48), "Import To My Decks", !full && !hubBusy && !account.Busy, 17))
            ImportShared(d);
        // Owner actions appear only on hub tab 1, and only when the slug matches one of the
        // player's own listings.
        Entry mineD = visible && hubTab == 1 ? hubList.mine?.FirstOrDefault(item => item.slug == d.slug) : null;
        if (mineD != null && mineD.listed)
        {
            // Pinning is offered only for listed decks and sits on the author row's right half; on
            // success it switches with Hub(1, 2).
            if (GalleryButton(Box(x + left * .5f, author, left * .49f - 21, 0x25), mineD.pinned ? "Unpin from Profile" : "Pin to Profile", true, true, 16))
            { HubRequest q = new HubRequest { op = "pin", deck = mineD.deck, value = !mineD.pinned }; SendHub(q, v => Hub(1, 2), false); }
        }
        // Removal is offered for any matching listing, listed or not.
        if (mineD != null && GalleryButton(Box(x + left - 222, r.yMax - 49, 199, 43), "Remove My Listing", !hubBusy, true, 16))
        { HubRequest q = new HubRequest { op = "remove", deck = mineD.deck }; SendHub(q, v => Hub(1, 2), false); }

        // Content width of the card list: the right column less 25 pixels for the scrollbar.
        float lx = r.width - left - 25f;
        // Cards with no Face have a null cost key, which Nullable ordering places before every
        // known cost.
        Piece[] cards = d.cards.OrderBy(p => Face(p.id)?.Card.cost).ToArray();
        // Each row takes 68 pixels, so the list scrolls once rows outrun the panel height.
        hubScroll = GUI.BeginScrollView(Box(x + left, y, r.width - left, r.height), hubScroll,
            Box(0, 0, lx, cards.Length * 68));
        for (int i = 0; i < cards.Length; i++)
        {
            Piece piece = cards[i]; var edition = Face(piece.id);
            // missing is the shortfall against Item1 copies, clamped so owning surplus copies
            // gives 0, not a negative.
            float rowY = i * 68; int missing = System.Math.Max(0, piece.n - DeckCopies(piece.id).Item1);
            // Inside the scroll view IMGUI reports the mouse in scrolled, local coordinates, so
            // row rectangles can be tested directly.
            bool hover = Box(0, rowY, lx, 64).Contains(Event.current.mousePosition);
            if (hover) Fill(Box(0, rowY, lx, 60), new Color(1f, .70f, .20f, .09f));
            Caption(Box(0, rowY, 36, 58), edition?.Card.cost.ToString() ?? "", 19, Honey, TextAnchor.MiddleCenter, false, true);
            DeckLandscape(Box(42, rowY, 112, 56), piece.id);
            Caption(Box(167, rowY, lx - 326, 58), CardLabel(piece.id) + "   ×" + piece.n,
                18, Ivory, TextAnchor.MiddleLeft, false, true);
            // The click area stops short of the button column; rows without an edition cannot be
            // inspected.
            if (MenuHit(Box(0, rowY, lx - 158, 58), edition != null && !hubBusy)) Inspect(edition, new[] { edition });
            // Find Trades stays visible for cards with copies missing; it switches with Hub(0, 0)
            // and seeds the search with the card's label.
            if ((hover || missing > 0) && GalleryButton(Box(lx - 155, rowY + 7, 152, 42), "Find Trades", !hubBusy, true, 16))
            { Hub(Hall.Tab.Trade, 0); hubSearch = CardLabel(piece.id); }
        }
        GUI.EndScrollView();
    }

    void Ladder(Rect r)
    {
        hubSearch = InputBox(Box(r.x, r.y, 260, 38), hubSearch, 20);
        // Placeholder text is drawn over the box only while it is empty.
        if (hubSearch == "") Caption(Box(r.x + 9, r.y, 230, 38), "Commander name", 16, Muted, TextAnchor.MiddleLeft, false, true);
        // The name is trimmed, and the return stops drawing a ladder that is being replaced.
        if (HB(Box(r.x + 270, r.y, 126, 38), "Find Player", hubSearch != "")) { ProfileOf(hubSearch.Trim()); return; }
        // Each page change reloads with LoadHub(false); the buttons appear only while a previous
        // or next page exists within 1..pages.
        if (hubPage > 1 && HB(Box(r.xMax - 240, r.y, 110, 38), "Previous", hubPage > 1)) { hubPage--; LoadHub(false); }
        if (hubPage < hubList.pages && HB(Box(r.xMax - 120, r.y, 110, 38), "Next", hubPage < hubList.pages)) { hubPage++; LoadHub(false); }
        // A null item list draws as an empty ladder.
        Entry[] rows = hubList.items ?? System.Array.Empty<Entry>();
        float width = r.width - 25f;
        hubScroll = GUI.BeginScrollView(Box(r.x, r.y + 55, r.width, r.height - 56),
            hubScroll, Box(0, 0, width, rows.Length * 59));
        for (int i = 0; i < rows.Length; i++)
        {
            Entry v = rows[i]; float rowY = i * 59;
            if (Box(0, rowY, width, 55f).Contains(Event.current.mousePosition)) Fill(Box(0, rowY, width, 55f), new Color(1, .7f, .2f, .1f));
            Caption(Box(6, rowY, 80, 55), "#" + v.position, 20, Honey, TextAnchor.MiddleLeft, false, true);
            // Portrait returns false when it drew nothing, and then a generic person emblem stands
            // in.
            if (!CommanderPanel.Portrait(Box(85, rowY + 4, 46, 46), v.portrait)) Emblem("person", Box(95, rowY + 12, 29, 29));
            Caption(Box(146, rowY, 300, 55), v.username, 21, Ivory, TextAnchor.MiddleLeft, false, true);
            BadgeArt(Box(width * 0.46f - 52, rowY + 6, 42, 42), v.tier);
            Caption(Box(width * 0.46f, rowY, 300, 55), v.tier + "   ·   " + v.honor + " Honor", 18, Honey, TextAnchor.MiddleLeft, false, true);
            Emblem("arrow", Box(width - 37, rowY + 18, 15, 19));
            // The whole row is the hit area, so clicking anywhere opens that player's profile.
            if (MenuHit(Box(0, rowY, width, 55f), !hubBusy)) ProfileOf(v.username);
        }
        GUI.EndScrollView();
    }

    void PublicPanel(Rect r)
    {
        HubData profile = hubList;
        // A profile without a username draws nothing.
        if (string.IsNullOrEmpty(profile.username)) return;
        float x = r.x, y = r.y, w = r.width;
        // Friendship status comes from an exact name match in Buddies; no match means the Add
        // Friend button.
        Member buddy = Buddies.FirstOrDefault(z => z.name == profile.username);
        Entry current = profile.current;
        Emblem("deckFrame", Box(x, y, 337, r.height));
        // When no commander portrait is drawn, the team emblem is used, falling back to
        // "vanguard".
        if (!CommanderPanel.Portrait(Box(x + 91, y + 9, 154, 154), profile.commander?.avatar))
            TeamEmblems.Draw(Box(x + 91, y + 9, 154, 154), profile.avatar ?? "vanguard");
        Caption(Box(x, y + 163, 337, 39), profile.username, 26, Ivory, TextAnchor.MiddleCenter, false, true);
        Caption(Box(x, y + 202, 337, 30), profile.commander?.title, 19, Honey, TextAnchor.MiddleCenter, false, true);
        Caption(Box(x, y + 234, 337, 30), "Commander Level " + (profile.commander?.level ?? 0),
            17, Muted, TextAnchor.MiddleCenter, false, true);
        // Social actions appear only on other players' profiles; "received", "sent" and "friends"
        // each show their own controls.
        if (profile.username != Who)
        {
            if (buddy == null && GoldAction(Box(x + 37, y + 279, 263, 46), "Add Friend", !hubBusy, 20)) Relation("add", profile.username);
            if (buddy?.status == "received" && HB(Box(x + 37, y + 279, 263, 42), "Accept Friend Request", true)) Relation("confirm", profile.username);
            if (buddy?.status == "sent") Caption(Box(x, y + 280, 337, 40), "Request sent", 18, Muted, TextAnchor.MiddleCenter, false, true);
            if (buddy?.status == "friends")
            {
                if (GoldAction(Box(x + 37, y + 271, 263, 42), "Challenge", !hubBusy, 19)) Challenge(profile.username);
                if (HB(Box(x + 37, y + 316, 263, 38), "Propose Trade", true)) NewDeal(profile.username, null);
                if (HB(Box(x + 37, y + 361, 263, 38), "List My Deck", true)) Share(null, profile.username);
            }
        }

        // The tab area starts 365 pixels in, past the 337-wide profile card plus a gap.
        x += 365f; w -= 365f;
        string[] labels = { "Overview", "Shared Decks", "Season History" };
        // Switching tabs resets the scroll, since each tab's content has a different height.
        for (int i = 0; i < labels.Length; i++) if (SectionLink(Box(x + i * w / 3, y, w / 3, 41), labels[i], profileTab == i)) { profileTab = i; hubScroll = Vector2.zero; }
        y += 54f;
        Entry[] decks = profile.items ?? System.Array.Empty<Entry>();
        Entry[] seasons = profile.seasons ?? System.Array.Empty<Entry>();
        if (profileTab == 0)
        {
            Emblem("deckFrame", Box(x, y, w, 190));
            BadgeArt(Box(x + 23, y + 13, 83, 83), current?.tier);
            Caption(Box(x + 124, y + 15, w - 300, 40), current?.tier ?? "Unranked", 26,
                Honey, TextAnchor.MiddleLeft, false, true);
            if (current != null)
            {
                Caption(Box(x + 124, y + 53, w - 300, 33), current.honor + " Honor", 20,
                    Ivory, TextAnchor.MiddleLeft, false, true);
                if (current.position > 0)
                    Caption(Box(x + w - 235, y + 24, 205, 38), "Leaderboard  #" + current.position,
                        21, Honey, TextAnchor.MiddleRight, false, true);
            }
            Emblem("rule", Box(x + 24, y + 97, w - 48, 12));
            // Win rate rounds 100·wins/matches with banker's rounding: 7 of 10 gives 70%, 1 of 8
            // gives 12.5, shown as 12%; zero matches shows a dash instead of dividing by zero.
            int won = current?.wins ?? 0, lost = current?.losses ?? 0, matches = won + lost;
            string[] measureLabels = { "PLAYED", "WINS", "LOSSES", "WIN RATE" };
            string[] measureValues = { matches.ToString(), won.ToString(), lost.ToString(),
                matches == 0 ? "—" : System.Math.Round(100d * won / matches) + "%" };
            for (int i = 0; i < 4; i++)
            {
                // Four equal columns fit inside an 18-pixel margin on each side.
                float colW = (w - 36f) / 4f, colX = x + 18f + i * colW;
                Caption(Box(colX, y + 111, colW, 27), measureLabels[i], 15, Honey, TextAnchor.MiddleCenter, false, true);
                Caption(Box(colX, y + 138, colW, 33), measureValues[i], 22, Ivory, TextAnchor.MiddleCenter, false, true);
                if (i > 0) Fill(Box(colX, y + 118, 1, 47), Brass);
            }
            // A pinned deck is featured first; otherwise the first shared deck is shown.
            Entry primary = decks.FirstOrDefault(d => d.pinned) ?? decks.FirstOrDefault();
            if (primary != null)
            {
                Caption(Box(x, y + 199, w, 34), primary.pinned ? "FEATURED DECK" : "SHARED DECK", 18, Honey, TextAnchor.MiddleLeft, false, true);
                // Row height is capped at 154 and at whatever space remains below.
                DeckRow(Box(x, y + 238, w, Mathf.Min(154, r.yMax - y - 238)), primary);
            }
            else Caption(Box(x, y + 212, w, 35), "No shared decks yet.", 18, Muted, TextAnchor.MiddleCenter, false, true);
            // The overview tab uses no scroll view, so it returns before the list code below.
            return;
        }
        Rect v = Box(x, y, w, r.yMax - y);
        // Content height is 128 pixels per deck row or 54 per season row; zero means the tab is
        // empty.
        float height = profileTab == 1 ? decks.Length * 128f : seasons.Length * 54f;
        if (height == 0) Caption(Box(x, y + 30, w, 40), profileTab == 1 ? "No shared decks yet." : "No completed seasons yet.", 19, Muted, TextAnchor.MiddleCenter, false, true);
        // The content is never shorter than the viewport.
        hubScroll = GUI.BeginScrollView(v, hubScroll, Box(0, 0, w - 23, Mathf.Max(r.yMax - y, height)));
        if (profileTab == 1)
            for (int i = 0; i < decks.Length; i++) DeckRow(Box(0, i * 128f, w - 25, 118), decks[i]);
        else for (int i = 0; i < seasons.Length; i++)
        {
            var s = seasons[i];
            Caption(Box(12, i * 54f, w - 46, 50), s.name + "    ·    " + s.honor + " Honor    ·    " + s.wins + " wins    ·    " + s.losses + " losses", 18, Ivory, TextAnchor.MiddleLeft, false, true);
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Group 6 is always a bundle; a group 0 offer is one when age + element + cosmic exceeds 1, so
    /// age 1 and element 1 gives 2 and a bundle.
    /// </summary>
    static bool IsBundle(ShopOffer o) => o.group == 6 || (o.group == 0 && o.age + o.element + o.cosmic > 1);

    /// <summary>
    /// Group 0 splits into Bundles and Packs by IsBundle, and any group not named here, group 3
    /// included, falls through to Gems.
    /// </summary>
    static string ShelfGroup(ShopOffer o) => o.group == 0 ? (IsBundle(o) ? "Bundles" : "Packs") : o.group == 1 ? "Starter Decks" :
        o.group == 2 ? "Account Upgrades" : o.group == 6 ? "Featured" : o.group == 4 ? "Avatars" : o.group == 5 ? "Card Backs" : o.group == 7 ? "Battlefields" : "Gems";

    /// <summary>
    /// Tab 1 puts in-stock starters first, then those whose list price is at most the price, then
    /// the rest, with ties kept in order; tab 2 joins the cosmetic stores with group 2; any tab
    /// above 2 shows groups 3 and 6.
    /// </summary>
    static ShopOffer[] ShelfItems(int tab, ShopOffer[] offers) => tab == 0 ? offers.Where(o => o.group == 0 && !IsBundle(o)).ToArray() :
        tab == 1 ? offers.Where(o => o.group == 1).OrderBy(o => o.stock > 0 ? 0 : o.list <= o.price ? 1 : 2).ToArray() :
        tab == 2 ? Battlefields.Store.Concat(PortraitGift.Store).Concat(CardBack.Store).Concat(offers.Where(o => o.group == 2)).ToArray() :
                   offers.Where(o => o.group == 3 || o.group == 6).ToArray();

    /// <summary>
    /// Clears every shop overlay, selection and pack reveal before account.VisitShop, so
    /// re-entering always starts on shelf 0.
    /// </summary>
    void EnterShop()
    {
        cosmeticGroup = null; categoryOpen = false; cancelOrder = null; account.ShowPayment = false; shopScroll = Vector2.zero;
        deliveredOffer = null; section = Section.Shop; shopTab = 0; SelectProduct(null); ShowPacks(null);
        account.VisitShop();
    }

    /// <summary>
    /// Resets all per-product view state; a null item clears the selection and the reveal flag, and
    /// FocusControl(null) drops keyboard focus from any text field.
    /// </summary>
    void SelectProduct(ShopOffer item)
    {
        artPreview = false;
        revealShelfItem = item != null; product = item; oddsPage = -1; payment = null; contents = false; newName = ""; contentsScroll = Vector2.zero; GUI.FocusControl(null);
    }

    /// <summary>
    /// A null receipt closes the pack reveal; any open payment is cleared either way.
    /// </summary>
    void ShowPacks(ShopReply.Receipt receipt)
    {
        reveal = receipt; packPage = 0; payment = null;
    }

    /// <summary>
    /// Only groups 0 and 6 with at least one delivered pack raise a delivery notice; other
    /// purchases just clear the payment.
    /// </summary>
    void PurchaseComplete(ShopOffer offer, ShopReply.Receipt[] packs)
    {
        payment = null;
        if ((offer.group != 0 && offer.group != 6) || packs == null || packs.Length == 0) return;
        deliveredOffer = offer;
        deliveryTitle = packs.Length == 1 ? "1 pack added to My Packs" : packs.Length + " packs added to My Packs";
        if (offer.group == 6)
        {
            deliveryDetails = BundleCard(offer) + " and profile cosmetics added to your account.";
            return;
        }
        // Packs are grouped by name: one kind shows its name alone, while several show counts such
        // as "2 A    ·    1 B".
        var groups = packs.GroupBy(p => p.name).ToArray();
        deliveryDetails = groups.Length == 1 ? groups[0].Key :
            string.Join("    ·    ", groups.Select(g => g.Count() + " " + g.Key));
    }

    void CloseDelivery(bool visit)
    {
        deliveredOffer = null;
        // Closing with visit set also opens the inventory.
        if (visit) EnterInventory();
    }

    /// <summary>
    /// The "__promo" suffix on the offer's card picks the prefix, and age &gt; 0 picks the name.
    /// </summary>
    static string BundleCard(ShopOffer o) => (o.card?.EndsWith("__promo") == true ? "Promotional " : "Holographic ") +
        (o.age > 0 ? "Malachar" : "Muddle");
    static string BundleTerms(ShopOffer o) => !o.owned ?
        (o.ownsAvatar || o.ownsBack ? "Ownership discount applied   |   One purchase per account" : "One purchase per account") : "Purchased";

    /// <summary>
    /// Picks art by offer group: cosmetics draw their own asset, bundles compose several pieces,
    /// starters pair two portraits, and packs draw currency sigils sized to fit r.
    /// </summary>
    void ShopArt(Rect r, ShopOffer item)
    {
        if (item?.group == 7) { Battlefields.Draw(r, item.id); return; }
        if (item?.group == 5) { CardBack.Draw(r, item.id, false); return; }
        if (item?.group == 4) { CommanderPanel.Portrait(r, item.id); return; }
        if (item.group == 6)
        {
            // Below 100 pixels wide a bundle shows only its avatar.
            if (r.width < 100f) { CommanderPanel.Portrait(r, item.avatar); return; }
            bool promo = item.card?.EndsWith("__promo") == true;
            // A promo bundle is wider because a holographic card face sits between the sigil and
            // the back; for a 490×200 rect without promo, size = min(200, 490/1.88 ≈ 260.6) = 200.
            float aspect = promo ? 2.45f : 1.88f;
            // ox centres the composition, whose width is about aspect − 0.09 times size: 1.79 ×
            // 200 / 2 = 179 pixels left of centre.
            float size = Mathf.Min(r.height, r.width / aspect), ox = r.center.x - size * (aspect - 0.09f) / 2, oy = r.center.y - size / 2;
            Electrum.Currency.Art(Box(ox, oy + .09f * size, .6f * size, .82f * size), item.age > 0 ? "age" : "element");
            // The back moves right in promo layouts to clear the card face drawn at 0.51·size.
            float bx2 = promo ? 1.17f : .6f;
            CardBack.Draw(Box(ox + bx2 * size, oy + .06f * size, .63f * size, .88f * size), item.back, false);
            if (promo)
            {
                var holo = Resources.Load<Texture2D>("Cards/Editions/" + item.card);
                Card hero = account.Decks.Editions.Find(e => e.Card.variantId == item.card)?.Card;
                // The face is drawn only when both the texture and the matching card exist;
                // galleryRibbon is passed by ref so its state carries across frames.
                if (holo && hero != null) BattleHud.DrawEditionFace(Box(ox + .51f * size, oy, .71f * size, size), hero, holo, ref galleryRibbon);
                CommanderPanel.Portrait(Box(ox + (bx2 + .54f) * size, oy + .18f * size, .65f * size, .65f * size), item.avatar);
            }
            else CommanderPanel.Portrait(Box(ox + (bx2 + .54f) * size, oy + .18f * size, .65f * size, .65f * size), item.avatar);
            return;
        }
        if (item.group == 1 && Hero(item.id) != null)
        {
            // Below 180 pixels wide a starter shows only its main art.
            if (r.width < 180f) { Electrum.Currency.Art(r, item.id); return; }
            // The two portraits sit side by side: the main one ends at the centre and the
            // alternate starts there, each at most half the width or 0.76 of the height.
            var portraitWidth = Mathf.Min(r.width / 2, r.height * 0.76f); var portrait = Box(r.center.x - portraitWidth, r.y, portraitWidth, r.height);
            Electrum.Currency.Art(portrait, item.id);
            // The alternate art is the first "__holo" card in the contents, or else the featured
            // card of the starter whose product matches this offer's card.
            string alt = item.contents?.FirstOrDefault(p => p.card.EndsWith("__holo"))?.card
                ?? account.Decks.Starters.FirstOrDefault(v => v.Value.product == item.card).Value?.featured;
            StarterPortrait(alt, Box(r.center.x, r.y, portraitWidth, r.height));
            return;
        }
        else if (item.group == 3) { Electrum.Currency.Art(r, "gems"); return; }
        // A pack drawing on one source or none shows the art for its own id.
        if (item.age + item.element + item.cosmic <= 1) { Electrum.Currency.Art(r, item.id); return; }
        bool dual = item.age > 0 && item.element > 0;
        // A 2:3 sigil fits the height and width; a dual pack stacks the element sigil 0.66·h below
        // the age sigil.
        float h = Mathf.Min(r.height / (dual ? 1.74f : 1.08f), r.width / 1.42f), w = h * 2 / 3, bx = r.center.x - w / 2, by = r.center.y - h * (dual ? 0.87f : 0.54f);
        void Sigil(string source, float sy) => Electrum.Currency.Art(Box(bx, sy, w, h), source);
        if (dual && item.cosmic > 0)
        {
            // Three sigils sit 1.4·pw apart, with pw fitted to width/4.06 and height/1.75.
            float pw = Mathf.Min(r.width / 4.06f, r.height / 1.75f), ph = 1.5f * pw, top = r.center.y - .875f * pw;
            void Cluster(string source, float cx)
            {
                Electrum.Currency.Art(Box(cx - pw / 2f, top, pw, ph), source);
            }
            Cluster("age", r.center.x - 1.4f * pw); Cluster("element", r.center.x);
            Cluster("cosmic", r.center.x + 1.4f * pw);
            return;
        }
        Sigil(item.age > 0 ? "age" : item.cosmic > 0 ? "cosmic" : "element", by);
        if (dual) Sigil("element", by + h * 0.66f);
    }

    /// <summary>
    /// N0 groups digits by the current culture, e.g. 1200 becomes "1,200 Gems" in English.
    /// </summary>
    static string GemAmount(int count) => count.ToString("N0") + " Gems";

    /// <summary>
    /// Whole amounts drop the cents: 500 gives "$5 USD" and 499 gives "$4.99 USD", with invariant
    /// culture.
    /// </summary>
    static string Dollars(int cents) => (cents / 100m).ToString(cents % 100 == 0 ? "$0" : "$0.00", System.Globalization.CultureInfo.InvariantCulture) + " USD";

    /// <summary>
    /// Gem offers are named from their count; one pack id gets a fixed bundle name.
    /// </summary>
    static string OfferName(ShopOffer item) => item.group == 3 ? GemAmount(item.gems) :
        item.group == 0 && item.id == "valrerex" ? "Forty Sigils Bundle" : item.name;
}
}
