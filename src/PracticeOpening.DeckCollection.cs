/*
 * Draws the collection screen in IMGUI: the card-back and battlefield picker, the owned-edition
 * gallery with its filter and sort facets, and the switch into the deck workshop. DrawCollection
 * runs each frame. When the account's deck book changes, it calls LoadCollection, which rebuilds
 * the facet option lists and then calls ApplyCollection to refilter `matches`. The `choices` array
 * holds one selected index per facet (expansion, ownership, finish, rarity, trait, type, cost,
 * sort) and stays valid across reloads. While a popup is open, the controls underneath are
 * disabled by toggling GUI.enabled, and every early return restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening
    {
        /// <summary>
        /// Lets the player choose either a battlefield (`fields` true) or a card back, scoped to
        /// the account or to one deck. `backScope` 0 means the account default and n means deck
        /// n-1. The sentinel "inherit" means a deck follows the account choice. `backChoice` holds
        /// the unsaved pick until SaveBack is called.
        /// </summary>
        void BackPicker(float x, float y, bool fields)
        {
            var state = account.Commander;
            var unlocked = fields ? state?.unlockedFields : state?.unlockedBacks;
            // Without a commander state there is nothing to pick, so the sheet closes.
            if (unlocked == null) { sheet = Sheet.None; return; }
            var choices = fields ? Battlefields.All.Select(f => (f.id, f.name)) : CardBack.All.Select(b => (b.id, b.name));
            var selected = fields ? state.battlefield : state.cardBack;
            var decks = account.Decks?.Choices;
            var count = decks?.Count ?? 0;
            // The deck list can shrink between frames, so a scope index past the end falls back to
            // the account default and clears the pending pick.
            if (backScope > count) { backScope = 0; backChoice = null; backScroll = Vector2.zero; }
            var deck = backScope == 0 ? null : decks[backScope - 1];
            Caption(Box(x + 56, y + 79, 111, 42), "Apply to", 18, Ivory, TextAnchor.MiddleRight);
            if (GalleryButton(Box(x + 180, y + 79, 504, 42), (deck == null ? "Account default" : "Deck   /   " + deck.Name) + "  ▾", !account.Busy))
                choosingScope = !choosingScope;
            if (choosingScope)
            {
                // While the scope dropdown is open, only the list is drawn. It has count+1 rows of
                // 48 units each, with the account default first.
                scopeScroll = GUI.BeginScrollView(Box(x + 153, y + 132, 558, 388), scopeScroll, Box(0, 0, 526, (count + 1) * 48));
                for (var i = 0; i <= count; i++)
                    if (GalleryButton(Box(0, i * 48, 522, 43), i == 0 ? "Account default" : decks[i - 1].Name + (Effective(decks[i - 1].Id) != null ? " · Custom" : " · Account default")))
                    {
                        // Picking a scope closes the list and resets the scroll position.
                        // `backChoice` is loaded from `shopStyle`.
                        backScope = i; backChoice = shopStyle; backScroll = Vector2.zero; choosingScope = false;
                    }
                GUI.EndScrollView();
                return;
            }
            // For a deck with no override, Effective gives null, so current becomes "inherit"
            // rather than the account's id. This keeps "follow the account" distinct from "same
            // value chosen explicitly".
            var current = deck == null ? selected : Effective(deck.Id) ?? "inherit";
            var accountName = Name(selected);
            // The pending pick is seeded only once per scope, so a selection survives across
            // frames until it is saved or the scope changes.
            if (backChoice == null) backChoice = current;
            Caption(Box(x + 40, y + 122, 784, 28), deck == null ? "Used by decks without an override" : current == "inherit" ? "Using account default · " + accountName : fields ? "This deck has its own battlefield" : "This deck has its own card back", 17, Ivory);
            if (fields)
            {
                // A pending battlefield that is no longer unlocked reverts to the equipped one.
                if (backChoice != "inherit" && !unlocked.Contains(backChoice)) backChoice = current;
                // "inherit" previews the account's battlefield.
                var preview = backChoice == "inherit" ? selected : backChoice;
                Battlefields.Draw(Box(x + 373, y + 162, 458, 222), preview);
                Caption(Box(x + 40, y + 187, 329, 54), Name(preview), 26, Honey, TextAnchor.MiddleCenter, true);
                var source = preview == "royal-citadel" ? "Season Rewards   ·   35" : preview == "classic" ? "Default battlefield" : "Owned";
                Caption(Box(x + 40, y + 248, 329, 33), source, 19, Ivory);
                Caption(Box(x + 40, y + 298, 329, 32), "Visible to both players on your half.", 16, Ivory);
                if (deck != null && GalleryButton(Box(x + 65, y + 345, 278, 35), "Use account default", !account.Busy)) backChoice = "inherit";
                var options = Battlefields.All.Where(f => unlocked.Contains(f.id)).ToArray();
                for (var i = 0; i < options.Length; i++)
                {
                    // The thumbnails are centred on x+432. With 3 options the strip is 3*161-8 =
                    // 475 wide and starts at x+194.5, so the cards sit at x+194.5, x+355.5 and
                    // x+516.5.
                    var f = options[i]; var cardX = x + 432 - (options.Length * 161 - 8) / 2f + i * 161; var cardRect = Box(cardX, y + 397, 153, 117);
                    Fill(cardRect, preview == f.id ? Honey : Brass); Fill(Box(cardX + 2, y + 399, 149, 113), Ink);
                    Battlefields.Draw(Box(cardX + 4, y + 402, 145, 74), f.id); Caption(Box(cardX, y + 479, 153, 26), f.name, 15, Ivory);
                    if (MenuHit(cardRect, !account.Busy)) backChoice = f.id;
                }
                // A non-empty CommanderNote replaces the equipped line.
                Caption(Box(x + 40, y + 526, 784, 28), string.IsNullOrEmpty(account.CommanderNote) ? "Equipped · " + Name(current == "inherit" ? selected : current) : account.CommanderNote, 16, Honey);
                var owned = backChoice == "inherit" || unlocked.Contains(backChoice);
                // The button is enabled only for an owned pick that differs from what is equipped.
                // Its label moves from Locked, to Equipped, to the scope-specific save.
                if (GoldAction(Box(x + 282, y + 564, 300, 50), !owned ? "Locked" : current == backChoice ? "Equipped" : deck == null ? "Set as Default" : "Equip for This Deck", owned && !account.Busy && current != backChoice))
                    account.SaveBack(backChoice, deck?.Id, Default, true);
                return;
            }
            // The rest draws card backs as a grid. When a deck is scoped, one extra tile for
            // "inherit" is counted.
            int total = choices.Count(c => unlocked.Contains(c.id)) + (deck == null ? 0 : 1), index = 0;
            // Up to three tiles use one column each, and more use four. With 6 tiles: 4 columns,
            // and rows = (6+3)/4 = 2, so the content is 370 tall.
            var columns = total <= 3 ? total : 4;
            var viewport = Box(x + 24, y + 154, 816, 370);
            var rows = (total + columns - 1) / columns;
            backScroll = GUI.BeginScrollView(viewport, backScroll, Box(0, 0, 790, rows * 185));
            // This local function places each tile from the shared `index` counter, which it
            // advances. Call order therefore sets grid position.
            void visibleChoice(string id, string label)
            {
                var column = index % columns;
                var row = index / columns;
                var choiceRect = Box(column * 193, 4 + row * 185, 169, 169);
                var locked = id != "inherit" && !unlocked.Contains(id);
                // The "inherit" tile is highlighted only when the pending pick is "inherit". Any
                // other tile is highlighted only when it is an unlocked id equal to the pick.
                var selectedRow = (backChoice != "inherit" && unlocked.Contains(backChoice) && backChoice == id)
                    || (backChoice == "inherit" && id == "inherit");
                var hover = !locked && choiceRect.Contains(MenuPointer);
                Fill(choiceRect, locked ? new Color(0.006f, 0.012f, 0.03f, 0.98f) : selectedRow ? new Color(0.7f, 0.38f, 0.04f, 0.95f) : hover ? new Color(0.028f, 0.042f, 0.09f, 0.97f) : new Color(0.01f, 0.018f, 0.04f, 0.92f));
                var border = locked ? Brass * 0.45f : selectedRow ? Honey : hover ? Honey * 0.63f : Brass * 0.85f;
                // These four fills outline the tile with 1-unit edges in the state colour.
                Fill(Box(choiceRect.x, choiceRect.y, choiceRect.width, 1), border);
                Fill(Box(choiceRect.x, choiceRect.yMax - 1, choiceRect.width, 1), border);
                Fill(Box(choiceRect.x, choiceRect.y, 1, choiceRect.height), border);
                Fill(Box(choiceRect.xMax - 1, choiceRect.y, 1, choiceRect.height), border);
                if (fields)
                {
                    Battlefields.Draw(Box(choiceRect.x + 4, choiceRect.y + 3, 161, 96), id == "inherit" ? Battlefields.Current : id);
                    Caption(Box(choiceRect.x + 6, choiceRect.y + 102, 157, 29), label, 15, locked ? Muted : Ivory);
                    Caption(Box(choiceRect.x + 6, choiceRect.y + 129, 157, 21), id == "inherit" ? "follow account choice" : locked ? "sign in to unlock" : "owned", 13, Muted);
                }
                else { Back(choiceRect, id); Caption(Box(choiceRect.x, choiceRect.y + 112, 169, 27), label, 15, locked ? Muted : Ivory); }
                if (locked) Status("Sign In to Download", Box(choiceRect.x, choiceRect.y + 58, 169, 36), fill: new Color(0.006f, 0.012f, 0.03f, 0.97f), @checked: false);
                if (MenuHit(choiceRect, !locked)) backChoice = id;
                index++;
            }
            // The inherit tile is drawn first so it always takes the top-left cell.
            if (deck != null) visibleChoice("inherit", "Default · " + accountName);
            foreach (var item in choices) if (unlocked.Contains(item.id)) visibleChoice(item.id, item.name);
            GUI.EndScrollView();
            // The rail is drawn outside the scroll view, using the full content height and the
            // current offset.
            DeckScrollRail(viewport, rows * 185, backScroll.y);
            var equipped = current == "inherit" ? accountName : Name(current);
            Caption(Box(x + 40, y + 526, 784, 28), string.IsNullOrEmpty(account.CommanderNote) ? "Equipped · " + equipped : account.CommanderNote, 16, Honey);
            // Saving is enabled only when the pick differs from the equipped value.
            if (GoldAction(Box(x + 292, y + 564, 280, 50), fields ? "Save Battlefield" : "Save Card Back", !account.Busy && backChoice != current))
                account.SaveBack(backChoice, deck?.Id, Default, fields);
        }
        /// <summary>
        /// Clears all gallery, editor and popup state. Setting `collectionBook` to null makes the
        /// next LoadCollection treat the book as a first load.
        /// </summary>
        void ResetCollection()
        {
            libraryList = false;
            deckStyleId = overviewMenu = null; filtersOpen = analysis = dragging = saveFailed = leaveAfterSave = false; pressed = null; previousCols = 0; saveAt = 0;
            deckPicker = deckOptions = false;
            renameText = null;
            workshop = null;
            deckNotice = "";
            discardPrompt = deletePrompt = false;
            pendingExpansion = null;
            // Zeroing `choices` puts every facet back on its first option.
            Array.Clear(choices, 0, choices.Length);
            collectionBook = null; query = ""; openFacet = -1; inspected = null; galleryScroll = Vector2.zero;
        }
        /// <summary>
        /// Builds a facet list: "All" followed by the distinct non-empty values, sorted. For
        /// example, {"B","A","","A"} gives All, A, B.
        /// </summary>
        static string[] Facet(IEnumerable<string> values) =>
            new[] { "All" }.Concat(values.Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x)).ToArray();
        /// <summary>
        /// Rebuilds the workshop, catalog and facet options from `book`, then refilters.
        /// </summary>
        void LoadCollection(SavedDecks book)
        {
            // Only on a first load does it leave the editor and read the gallery size from prefs,
            // clamped to 0..2 with a default of 1.
            if (collectionBook == null)
            {
                editing = false;
                gallerySize = Mathf.Clamp(PlayerPrefs.GetInt(GalleryPref + "size", 1), 0, 2);
            }
            collectionBook = book;
            workshop = new DeckWorkshop(book, book.Index);
            deckPicker = deckOptions = false;
            renameText = null;
            galleryCatalog = book.Editions.ToArray();
            // The option arrays line up with the `choices` indices 0..7. Traits drop "Spell" and
            // gain a "Traitless" entry.
            options = new[]{Facet(galleryCatalog.Select(e=>e.Expansion)), new[]{"Owned","Owned available"}, new[]{"All","Secret Rare","Full Art","Holographic","Standard","Promotional"},
                new[]{"All"}.Concat(rarities).ToArray(), Facet(galleryCatalog.SelectMany(e=>new[]{e.Card.trait,e.Card.secondaryTrait}).Where(x=>x!="Spell").Append("Traitless")), new[]{"All","Unit","Spell"}, new[]{"All","0–1","2–3","4–5","6–7","8–9","10"}, sortNames};
            // Earlier selections are clamped so they still index into option lists that may now be
            // shorter.
            for (var i = 0; i < choices.Length; i++) choices[i] = Mathf.Clamp(choices[i], 0, options[i].Length - 1);
            if (pendingExpansion != null)
            {
                editing = false;
                // IndexOf gives -1 for an unknown expansion, and Math.Max turns that into 0
                // ("All").
                choices[0] = Math.Max(0, Array.IndexOf(options[0], pendingExpansion));
                pendingExpansion = null;
            }
            ownedEditions = galleryCatalog.Count(e => e.Owned > 0);
            inspected = null;
            ApplyCollection();
        }
        /// <summary>
        /// Returns how many copies of the edition's variant the current deck holds, or 0 when none
        /// are present.
        /// </summary>
        int InDeck(SavedDecks.Edition e) => compared.TryGetValue(e.Card.variantId, out var count) ? count : 0;
        /// <summary>
        /// Returns a card's position in the "CardNumbers" text asset, which is loaded once into a
        /// static line-to-index map. Blank lines are dropped before numbering, and each line must
        /// be unique because ToDictionary throws on a repeated key.
        /// </summary>
        public static int CollectorOrder(Card card)
        {
            if (collectorOrder == null)
            {
                var rows = UnityEngine.Resources.Load<TextAsset>("CardNumbers")
                    .text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                collectorOrder = rows.Select((key, index) => (key, index))
                    .ToDictionary(x => x.key, x => x.index, StringComparer.Ordinal);
            }
            // The edition-art key ("Editions/"+art) is tried before the card name. Cards in
            // neither get int.MaxValue so they sort last.
            var art = EditionArtKey(card);
            return !string.IsNullOrEmpty(art)
                && collectorOrder.TryGetValue("Editions/" + art, out var exact)
                ? exact : collectorOrder.TryGetValue(card.name, out var indexed)
                    ? indexed : int.MaxValue;
        }
        /// <summary>
        /// Refilters `galleryCatalog` into `matches` using the search term and the `choices`
        /// facets, then sorts. An empty term matches every card because Contains("") is true.
        /// </summary>
        void ApplyCollection()
        {
            // `compared` feeds InDeck, so the ownership filter and the in-deck sort reflect the
            // current deck.
            compared = workshop.Current.cards;
            var term = query.Trim();
            var filtered = galleryCatalog.Where(e =>
                (e.Card.name.Contains(term, StringComparison.OrdinalIgnoreCase)
                 || e.Card.rulesText.Contains(term, StringComparison.OrdinalIgnoreCase)
                 || e.Card.keywordsText.Contains(term, StringComparison.OrdinalIgnoreCase)
                 || e.Card.sourceTermsText.Contains(term, StringComparison.OrdinalIgnoreCase))
                && (choices[0] == 0 || e.Expansion == options[0][choices[0]])
                && (choices[1] == 0 && e.Owned > 0 || choices[1] == 1 && InDeck(e) < Mathf.Min(e.Owned, Legalities.MaximumCopies))
                && (choices[3] == 0 || e.Rarity == rarities[choices[3] - 1])
                && (choices[2] == 0 || e.Finish == options[2][choices[2]])
                && (choices[4] == 0 || e.Card.trait == options[4][choices[4]] || e.Card.secondaryTrait == options[4][choices[4]]
                    || options[4][choices[4]] == "Traitless" && string.IsNullOrEmpty(e.Card.trait) && string.IsNullOrEmpty(e.Card.secondaryTrait))
                && (choices[5] == 0 || e.Card.type == options[5][choices[5]])
                && (choices[6] == 0 || choices[6] < 6 && e.Card.cost / 2 == choices[6] - 1 || choices[6] == 6 && e.Card.cost >= 10));
            IOrderedEnumerable<SavedDecks.Edition> ordered;
            switch (choices[7])
            {
                case 1: ordered = filtered.OrderByDescending(e => e.Card.cost); break;
                case 2: ordered = filtered.OrderBy(e => e.Card.cost); break;
                case 3: ordered = filtered.OrderByDescending(e => e.Owned); break;
                case 4: ordered = filtered.OrderByDescending(InDeck); break;
                case 5: ordered = filtered.OrderByDescending(e => e.Acquired); break;
                case 6: ordered = filtered.OrderBy(e => CollectorOrder(e.Card)); break;
                // The default sort follows the order of `rarities`. Unknown rarities get
                // rarities.Length and land after every known one.
                default: ordered = filtered.OrderBy(e => { var index = Array.IndexOf(rarities, e.Rarity); return index == -1 ? rarities.Length : index; }); break;
            }
            // Ties break by name (case-insensitive) and then by variant id (ordinal), so the order
            // is deterministic.
            matches = ordered.ThenBy(e => e.Card.name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Card.variantId, StringComparer.Ordinal).ToArray();
            galleryScroll = Vector2.zero;
        }
        /// <summary>
        /// The ternary binds after the concatenation. Outside review mode, keys are therefore
        /// scoped per deck owner as "Valrerex.Gallery.&lt;owner&gt;.".
        /// </summary>
        string GalleryPref => WarRoomCheck.Enabled ? "Review.Gallery." : "Valrerex.Gallery." + account.Decks?.Owner + ".";
        GUIStyle CollectionInput
        {
            get
            {
                // A new style is built on every access. Rich text is off so that typed angle
                // brackets show literally, and clipping keeps long input inside the field.
                var style = new GUIStyle(Letter(16, menuSerif, TextAnchor.MiddleLeft)) { wordWrap = false };
                style.padding = new RectOffset(10, 10, 0, 0); style.clipping = TextClipping.Clip;
                style.normal.textColor = style.focused.textColor = Ivory; style.richText = false;
                return style;
            }
        }
        void FieldFrame(Rect r, bool active = false)
        {
            // The outer rect is filled with the border colour and the inner rect with Ink, leaving
            // only the edge visible.
            Fill(r, active ? Honey : Brass * 0.78f);
            Fill(InsideBorder(r), Ink);
        }
        bool GalleryButton(Rect r, string label, bool enabled = true, bool border = true, int size = 16)
        {
            // Hover is ignored while disabled, so a disabled button never highlights.
            var hover = enabled && r.Contains(Event.current.mousePosition);
            if (border) FieldFrame(r, hover);
            if (hover) Fill(r, new Color(0.9f, 0.6f, 0.15f, 0.13f));
            Caption(Box(r.x + 4, r.y, r.width - 8, r.height), label, size, enabled ? hover ? Honey : Ivory : Muted);
            return MenuHit(r, enabled);
        }
        /// <summary>
        /// Toggles between the gallery and the deck editor and stores the mode in prefs.
        /// </summary>
        void SwitchGallery()
        {
            // ApplyCollection resets the scroll, so the offset is saved and restored to keep the
            // view in place across the toggle.
            var scroll = galleryScroll;
            editing = !editing;
            ApplyCollection();
            galleryScroll = scroll;
            deckPicker = deckOptions = false;
            PlayerPrefs.SetInt(GalleryPref + "editor", editing ? 1 : 0);
            // Clearing focus stops a text field from keeping keyboard input after the layout
            // changes.
            GUI.FocusControl(null);
        }
        void DrawCollection()
        {
            // The serif font is created once. If no listed OS font exists, it falls back to
            // `reading`.
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            DrawModeArt(0, pageW, pageH);
            Fill(Box(0, 0, pageW, pageH), new Color(0.01f, 0.02f, 0.05f, 0.44f));
            foot = pageH - 68;
            var book = account.Decks;
            var starterSetup = book?.Starters is { Length: > 0 };
            // The collection is reloaded only when the book changed, no draft is pending and no
            // starter setup is shown. This keeps unsaved workshop edits from being replaced.
            if (book != null && collectionBook != book && !DraftPending && !starterSetup) LoadCollection(book);
            if (inboxVisible) { MenuPopup(); return; }
            var collectionPopup = deckStyleId != null || filtersOpen || openFacet >= 0
                || renameText != null || discardPrompt || deletePrompt || analysis;
            var wasEnabled = GUI.enabled;
            // The page is drawn disabled under any open popup. The previous GUI.enabled value is
            // restored before every return.
            GUI.enabled = wasEnabled && !collectionPopup;
            var right = pageW - left;
            MenuHeader(left - 8, right);
            MenuFooter(left - 8, right);
            if (section != Section.Collection || !account.Ready) { GUI.enabled = wasEnabled; return; }
            if (BackLink(Box(left, 94, 308, 46), editing ? "Back To My Decks" : "Back To Main Menu", !saving))
            {
                if (editing) { SwitchGallery(); libraryList = true; GUI.enabled = wasEnabled; return; }
                // Leaving with a pending draft either asks to discard (after a failed save) or
                // starts a save and leaves once it completes.
                if (DraftPending) { if (saveFailed) discardPrompt = true; else { leaveAfterSave = true; saveAt = 0; SaveDraft(); } }
                else section = Section.Home;
                GUI.enabled = wasEnabled; return;
            }
            if (GalleryButton(Box(right - 195, 97, 195, 40), editing ? "List My Deck" : "Trades", !DraftPending && workshop != null))
            {
                if (editing)
                {
                    Share(account.Decks.Library.decks.FirstOrDefault(d => d.id == workshop.Current.id), "");
                }
                else Hub(Hall.Tab.Trade, 0);
                GUI.enabled = wasEnabled;
                return;
            }
            if (account.SetupNeeded || (book?.Starters?.Length ?? 0) > 0) { DrawStarterSetup(186); GUI.enabled = wasEnabled; return; }
            if (book == null)
            {
                Caption(Box(left, 200, 420, 44), account.Status ?? "Loading collection…", 19, Ivory, TextAnchor.MiddleLeft);
                if (GalleryButton(Box(left, 260, 138, 35), "Retry", !account.Busy)) account.ReloadDecks();
                GUI.enabled = wasEnabled; return;
            }
            StoreHeading("My Collection");
            LibraryTabs(editing || libraryList ? 1 : 0);
            // LibraryTabs can switch the section, so it is checked again before drawing the body.
            if (section != Section.Collection) { GUI.enabled = wasEnabled; return; }
            var editorWidth = 326f;
            var editor = Box(right - editorWidth, 201, editorWidth, foot - 215);
            // In edit mode the gallery gives up 344 units: the 326-wide editor plus an 18-unit
            // gap.
            var gallery = Box(left, 201, right - left - (editing ? 344 : 0), foot - 215);
            if (editing) DrawWorkshop(editor);
            if (libraryList && !editing) DeckOverview(gallery);
            else DrawGallery(gallery, editor);
            GUI.enabled = wasEnabled;
            // Popups are drawn after GUI.enabled is restored, over a dark overlay. Only the first
            // matching popup in this priority order is shown.
            if (collectionPopup)
            {
                Fill(Box(0, 0, pageW, pageH), new Color(0.005f, 0.012f, 0.03f, 0.81f));
                if (deckStyleId != null) DeckStyles();
                else if (renameText != null) DrawRenamePopup();
                else if (filtersOpen || openFacet >= 0) DrawFilters();
                else if (analysis) AnalysisPopup();
                else ConfirmWorkshop();
            }
        }
        /// <summary>
        /// Draws a 1.6-thick line of `length` from (x, y), rotated by `angle` degrees around that
        /// point.
        /// </summary>
        void ToolbarStroke(float x, float y, float length, float angle)
        {
            var oldMatrix = GUI.matrix;
            // The translate-then-rotate product is applied on top of the current matrix, so the
            // stroke respects any outer GUI scaling.
            GUI.matrix = oldMatrix * Matrix4x4.Translate(new Vector3(x, y)) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle));
            Fill(Box(0, 0, length, 1.6f), Honey);
            // Restoring the matrix keeps later drawing unrotated.
            GUI.matrix = oldMatrix;
        }
    }
}
