/*
 * Draws the deck and pack menus of the practice screen with Unity IMGUI: a battlefield or
 * card-back picker for one deck, the deck list with per-deck actions, a compact deck picker, a
 * rename popup, the pack inventory that starts pack reveals, and text that draws digit runs in
 * their own typeface. Every draw method runs once per IMGUI event, so a button press only changes
 * fields such as deckStyleId, stylePick, renameText, overviewMenu or opening, and the next pass
 * draws the new state. Deck edits go through workshop: select a row with SelectWorkshopDeck,
 * change it, call Changed, then ScheduleSave. Most controls are disabled while account.Busy or a
 * save is under way.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Popup that equips a battlefield (pickingField) or card back on the deck named by
        /// deckStyleId. It expects deckStyleId to match a row in workshop.Rows, because First has
        /// no fallback. stylePick holds the pending choice and current holds the equipped one, so
        /// nothing is saved until Equip is pressed.
        /// </summary>
        private void DeckStyles()
        {
            var state = account.Commander;
            float w = 840f, h = 394f, x = (pageW - w) / 2f, y = (foot - h) / 2f + 30f;
            Emblem("deckFrame", Box(x, y, w, h));
            Caption(Box(x + 28f, y + 18f, w - 56f, 40f), pickingField ? "Choose Battlefield" : "Choose Card Back",
                25, Honey, TextAnchor.MiddleCenter, true);
            Caption(Box(x + 28f, y + 59f, w - 56f, 28f),
                workshop.Rows.First(v => v.id == deckStyleId).name, 18, Ivory, TextAnchor.MiddleCenter);
            // Only ids the account has unlocked are offered. A null commander or null unlock list
            // makes the == true test fail, which leaves the grid empty.
            var rows = (pickingField
                ? Battlefields.All.Where(v => state?.unlockedFields?.Contains(v.id) == true).Select(v => (v.id, v.name))
                : CardBack.All.Where(v => state?.unlockedBacks?.Contains(v.id) == true).Select(v => (v.id, v.name))).ToArray();
            string current = pickingField
                ? state?.fieldOverrides?.FirstOrDefault(v => v.deckId == deckStyleId)?.field
                : state?.backOverrides?.FirstOrDefault(v => v.deckId == deckStyleId)?.back;
            // A deck with no override for this kind uses the sentinel "inherit", the same value
            // the account-default button stores in stylePick.
            current ??= "inherit";
            var list = Box(x + 30f, y + 93f, w - 60f, 174f);
            // Content height rounds the tile count up to whole rows of three: 7 tiles give (7+2)/3
            // = 3 rows, so 3 × 169 = 507 px.
            styleScroll = GUI.BeginScrollView(list, styleScroll, Box(0f, 0f, w - 86f, ((rows.Length + 2) / 3) * 169f));
            for (int i = 0; i < rows.Length; i++)
            {
                // The grid has three columns on a 251 px by 169 px pitch, so tile 4 sits in column
                // 1, row 1, at (251, 169).
                var tile = Box((i % 3) * 251f, (i / 3) * 169f, 244f, 162f);
                // The frame and caption highlight the pending pick, while the check mark on the
                // next lines marks the value equipped now.
                FieldFrame(tile, rows[i].id == stylePick);
                var preview = Box(tile.x + 6f, tile.y + 6f, 232f, 119f);
                if (pickingField) Battlefields.Draw(preview, rows[i].id);
                else CardBack.Draw(preview, rows[i].id);
                Caption(Box(tile.x, tile.y + 127f, tile.width, 30f), rows[i].name, 17,
                    rows[i].id == stylePick ? Honey : Ivory, TextAnchor.MiddleCenter);
                if (current == rows[i].id) Emblem("check", Box(tile.x + 9f, tile.y + 10f, 26f, 26f), Mint);
                // A click only changes the pending choice.
                if (MenuHit(tile, !account.Busy)) stylePick = rows[i].id;
            }
            GUI.EndScrollView();
            if (GalleryButton(Box(x + 35f, y + 276f, 240f, 35f),
                    stylePick == "inherit" ? "✓  Use account default" : "Use account default", !account.Busy)) stylePick = "inherit";
            Caption(Box(x + 281f, y + 276f, w - 328f, 35f), account.CommanderNote ?? "", 15, Honey, TextAnchor.MiddleRight);
            // Clearing deckStyleId ends the selection and also keeps Equip disabled.
            if (GalleryButton(Box(x + 399f, y + 324f, 150f, 43f), "Cancel", !account.Busy)) deckStyleId = null;
            // Equip is enabled only when the pick differs from what is equipped, so choosing
            // "inherit" on a deck that already inherits does nothing. The callback clears
            // deckStyleId once SaveBack completes.
            if (GoldAction(Box(x + 563f, y + 324f, 241f, 43f), pickingField ? "Equip Battlefield" : "Equip Card Back",
                    !account.Busy && deckStyleId != null && stylePick != current && state != null))
                account.SaveBack(stylePick, deckStyleId, () => deckStyleId = null, pickingField);
        }

        /// <summary>
        /// Draws the deck list as 106 px rows. Each row shows its top cards, name, card count,
        /// style tiles and action buttons. A row whose id equals overviewMenu is drawn as a strip
        /// of menu actions instead.
        /// </summary>
        private void DeckOverview(Rect area)
        {
            Fill(area, Ink);
            float x = area.x + 22f, y = area.y + 16f;
            // All deck actions are blocked while a save runs, the account is busy, or a draft is
            // waiting to be saved.
            bool interactive = !saving && !account.Busy && !DraftPending;
            Caption(Box(x, y, 240f, 42f), "My Decks", 24, Honey, TextAnchor.MiddleLeft);
            // After a failed save, the Retry button takes the space where the notice is normally
            // shown.
            if (!saveFailed)
                Caption(Box(x + 216f, y, area.width - 461f, 40f),
                    DraftPending ? "Saving…" : deckNotice, 16, Honey, TextAnchor.MiddleCenter);
            if (saveFailed && GalleryButton(Box(x + 245f, y, 230f, 38f), "Retry Save", true))
                RetrySave();
            // Creating a deck is disabled once Rows.Count reaches Book.Capacity, and the label
            // says so.
            if (GoldAction(Box(area.xMax - 210f, y, 184f, 41f),
                    workshop.Rows.Count >= workshop.Book.Capacity ? "Deck slots full" : "+ New Deck",
                    interactive && workshop.Rows.Count < workshop.Book.Capacity))
            {
                workshop.New(false);
                SwitchGallery();
                SyncWorkshop();
                ScheduleSave();
                renameText = workshop.Current.name;
                focusRename = true;
                // Rows and the screen have just changed, so drawing stops for this pass. The
                // rename popup opens on the new deck with its current name.
                return;
            }
            var viewport = Box(x, y + 58f, area.width - 44f, area.height - 91f);
            // 23 px are left free for the scroll rail drawn after the view.
            float rowWidth = viewport.width - 23f;
            overviewScroll = GUI.BeginScrollView(viewport, overviewScroll, Box(0f, 0f, rowWidth, workshop.Rows.Count * 106));
            for (int i = 0; i < workshop.Rows.Count; i++)
            {
                var row = workshop.Rows[i];
                float ry = i * 106f;
                Line(0f, ry, rowWidth, Brass);
                // Menu mode for this row. The continue skips the normal row content.
                if (overviewMenu == row.id)
                {
                    Caption(Box(5f, ry + 30f, rowWidth - 700f, 40f), row.name, 19, Honey, TextAnchor.MiddleLeft);
                    if (GalleryButton(Box(rowWidth - 690f, ry + 30f, 125f, 40f), "Rename", interactive))
                    {
                        // The row is selected first because ConfirmDeckRename renames
                        // workshop.Current.
                        SelectWorkshopDeck(i);
                        renameText = row.name;
                        focusRename = true;
                        overviewMenu = null;
                    }
                    if (GalleryButton(Box(rowWidth - 555f, ry + 30f, 130f, 40f), "Duplicate",
                            interactive && workshop.Rows.Count < workshop.Book.Capacity))
                    {
                        SelectWorkshopDeck(i);
                        // The row is selected before New(true) is called. A non-null return is a
                        // warning: it goes into the notice and nothing is saved. On success the
                        // view scrolls to the new Index.
                        var warning = workshop.New(true);
                        overviewMenu = null;
                        if (warning == null) { SyncWorkshop(); ScheduleSave(); overviewScroll.y = workshop.Index * 106f; }
                        else deckNotice = warning;
                    }
                    if (GalleryButton(Box(rowWidth - 415f, ry + 30f, 165f, 40f), "Set as Default",
                            interactive && workshop.Default != row.id))
                    {
                        workshop.Default = row.id; workshop.Changed(); ScheduleSave(); overviewMenu = null;
                    }
                    // Delete is offered only while more than one deck exists. It selects the row
                    // and raises deletePrompt, and the confirmation is handled elsewhere.
                    if (GalleryButton(Box(rowWidth - 240f, ry + 30f, 120f, 40f), "Delete…",
                            interactive && workshop.Rows.Count > 1))
                    {
                        SelectWorkshopDeck(i);
                        deletePrompt = true;
                        overviewMenu = null;
                    }
                    if (GalleryButton(Box(rowWidth - 109f, ry + 30f, 104f, 40f), "Close", true)) overviewMenu = null;
                    continue;
                }
                // Up to three cards with a positive count and a known edition are shown, highest
                // cost first. A deck with none of these shows its resolved battlefield instead.
                var faces = row.cards.Where(p => p.Value > 0 && workshop.Editions.ContainsKey(p.Key))
                    .Select(p => workshop.Editions[p.Key]).OrderByDescending(e => e.Card.cost).Take(3).ToArray();
                if (faces.Length == 0) Battlefields.Draw(Box(5f, ry + 10f, 168f, 85f), Battlefields.Resolve(account.Commander, row.id));
                for (int f = 0; f < faces.Length; f++)
                    BattleHud.DrawEditionFace(Box(6 + f * 53, ry + 9f, 61f, 86f), faces[f].Card, DeckFace(faces[f].Card), ref galleryRibbon);
                Caption(Box(194f, ry + 13f, rowWidth - 735f, 37f), row.name, 21, Ivory, TextAnchor.MiddleLeft);
                Caption(Box(194f, ry + 52f, rowWidth - 630f, 30f),
                    row.cards.Values.Sum() + " / 40 cards" + (row.id == workshop.Default ? "    ·    Default" : ""), 16, Honey, TextAnchor.MiddleLeft);
                StyleTile(Box(rowWidth - 432f, ry + 9f, 92f, 88f), row.id, false, interactive);
                StyleTile(Box(rowWidth - 328f, ry + 9f, 120f, 88f), row.id, true, interactive);
                // opened records whether the "…" button fired in this pass. It also feeds
                // deckOptions if Edit Deck is pressed.
                bool opened = GalleryButton(Box(rowWidth - 49f, ry + 31f, 46f, 40f), "…", interactive);
                if (opened) overviewMenu = row.id;
                // Sharing needs exactly 40 cards and no pending draft. The deck is looked up by id
                // in the account's library, not taken from the workshop row.
                if (GalleryButton(Box(rowWidth - 536f, ry + 31f, 92f, 40f), "Share",
                        interactive && !DraftPending && row.cards.Values.Sum() == 40))
                    Share(account.Decks.Library.decks.FirstOrDefault(d => d.id == row.id), "");
                if (GalleryButton(Box(rowWidth - 184f, ry + 31f, 124f, 40f), "Edit Deck", interactive))
                {
                    SwitchGallery();
                    SelectWorkshopDeck(i);
                    deckOptions = opened;
                }
            }
            GUI.EndScrollView();
            // The rail is given the same content height and offset as the scroll view, so the two
            // stay in step.
            DeckScrollRail(viewport, workshop.Rows.Count * 106f, overviewScroll.y);
        }

        /// <summary>
        /// Resets collection state before switching sections, and reloads decks only when no
        /// account request is running.
        /// </summary>
        private void EnterCollection()
        {
            ResetCollection();
            section = Section.Collection;
            if (!account.Busy) account.ReloadDecks();
        }

        /// <summary>
        /// Index must be set before SyncWorkshop so the sync works on the newly selected deck. It
        /// also turns analysis off.
        /// </summary>
        private void SelectWorkshopDeck(int index)
        {
            workshop.Index = index; SyncWorkshop(); analysis = false;
        }

        /// <summary>
        /// Compact list of deck names in 34 px rows. The selected deck is prefixed with a check
        /// mark, and rows are disabled while busy or saving.
        /// </summary>
        private void DrawDeckPicker(Rect area)
        {
            float w = area.width - 18f;
            pickerScroll = GUI.BeginScrollView(area, pickerScroll, Box(0f, 0f, w, workshop.Rows.Count * 34f));
            for (int i = 0; i < workshop.Rows.Count; i++)
            {
                var row = workshop.Rows[i];
                if (DeckControl(Box(0f, i * 34f, w, 32f), (i == workshop.Index ? "✓  " : "") + row.name,
                        !account.Busy && !saving)) SelectWorkshopDeck(i);
            }
            GUI.EndScrollView();
            DeckScrollRail(area, workshop.Rows.Count * 34f, pickerScroll.y);
        }

        /// <summary>
        /// The name is trimmed. A blank result returns early and leaves the popup open. An
        /// unchanged name clears renameText without marking the workshop changed or scheduling a
        /// save.
        /// </summary>
        private void ConfirmDeckRename()
        {
            string name = renameText.Trim();
            if (name.Length == 0) return;
            if (workshop.Current.name != name) { workshop.Current.name = name; workshop.Changed(); ScheduleSave(); }
            renameText = null;
            // Drops keyboard focus so the text field is released.
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Centred 380 × 166 rename panel. Escape and Cancel clear renameText, while Return and
        /// Confirm go through ConfirmDeckRename.
        /// </summary>
        private void DrawRenamePopup()
        {
            var panel = Box((pageW - 380f) / 2f, (foot - 166f) / 2f, 380f, 166f);
            Emblem("deckFrame", panel);
            FieldFrame(Box(panel.x + 16f, panel.y + 54f, panel.width - 32f, 32f));
            Caption(Box(panel.x + 16f, panel.y + 9f, panel.width - 32f, 36f), "Rename deck", 22, Honey,
                TextAnchor.MiddleCenter, true);
            // The control name must be set just before the field so that FocusControl on the line
            // below can find it. focusRename is a one-shot flag cleared after use.
            GUI.SetNextControlName("renameDeck");
            renameText = GridKeys.Field(Box(panel.x + 16f, panel.y + 54f, panel.width - 32f, 32f), renameText, 42,
                CollectionInput, "renameDeck");
            if (focusRename) { GUI.FocusControl("renameDeck"); focusRename = false; }
            // Keys are checked after the field is drawn. Use() consumes the event so no other
            // control reacts to the same key.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { renameText = null; Event.current.Use(); return; }
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return)
            { ConfirmDeckRename(); Event.current.Use(); return; }
            if (GalleryButton(Box(panel.x + 16f, panel.y + 106f, 144f, 38f), "Cancel", true)) { renameText = null; return; }
            if (ClaimButton(Box(panel.x + 172f, panel.y + 106f, 192f, 38f), "Confirm rename", !string.IsNullOrWhiteSpace(renameText)))
                ConfirmDeckRename();
        }
        /// <summary>
        /// The Back link returns to the Shop only when the inventory was entered from the Shop; any
        /// other section returns to Home.
        /// </summary>
        private void EnterInventory()
        {
            inventoryReturn = section == Section.Shop ? Section.Shop : Section.Home;
            section = Section.Packs;
            opening = null;
            ShowPacks(null);
            account.VisitInventory();
        }

        private void Unseal(ShopReply.Receipt item)
        {
            // item.opened is passed as the resume flag, so a pack that was already opened
            // continues its reveal instead of starting over.
            account.OpenPack(item, packReceipt => BeginReveal(packReceipt, item.opened));
        }

        private void BeginReveal(ShopReply.Receipt pack, bool resume)
        {
            opening = pack;
            // A resumed reveal backdates openedAt by 15 s and treats flips up to index 9 as
            // already played. The riffle sound is played only for a fresh opening.
            openedAt = Time.unscaledTime - (resume ? 15f : 0f);
            lastFlip = resume ? 9 : -1;
            if (!resume && riffle) audioSource.PlayOneShot(riffle, 0.45f);
        }

        private void StoreHeading(string label)
        {
            // Width is capped at 480 px and shrinks with the page: with pageW 1920 and left 60 the
            // limit is 1920 − 120 − 620 = 1180, so 480 is used.
            float width = Mathf.Min(480f, pageW - left * 2f - 620f);
            Caption(Box((pageW - width) / 2f, 86f, width, 49f), label, 34, Ivory, TextAnchor.MiddleCenter, true);
            Emblem("rule", Box(pageW / 2f - 155f, 132f, 310f, 16f));
        }

        /// <summary>
        /// Returns true if the text contains any ASCII digit 0–9. Null returns false.
        /// </summary>
        private static bool HasMenuNumber(string text) { if (text != null) foreach (char character in text) if (character >= '0' && character <= '9') return true; return false; }
        /// <summary>
        /// Created lazily from the first installed serif in the list at size 24. If none is
        /// created, it falls back to a bundled font.
        /// </summary>
        internal static Font MenuSerif { get {
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? Resources.Load<Font>("Typography/BarlowSemiCondensed-Regular");
            return menuSerif; } }
        /// <summary>
        /// Loads the bold numeral face and falls back to the regular one. It is loaded once and
        /// then cached in numberFont.
        /// </summary>
        private static Font MenuNumbers { get { if (!numberFont) { numberFont = Resources.Load<Font>("Typography/Cinzel-Bold") ?? Resources.Load<Font>("Typography/Cinzel"); return numberFont; } return numberFont; } }
        /// <summary>
        /// Splits text into runs with numberRuns and measures each run in the numeral font if it
        /// starts with a digit, or in the given font otherwise. Results are cached by (text, font,
        /// size), and the whole cache is cleared once it holds 2048 entries.
        /// </summary>
        private static (GUIContent text, bool shared, float width)[] MeasureRuns(string value, Font font, int size)
        {
            var key = (value, font, size);
            if (measuredRuns.TryGetValue(key, out var runs)) return runs;
            var matches = numberRuns.Matches(value);
            runs = new (GUIContent, bool, float)[matches.Count];
            for (int index = 0; index < matches.Count; index++)
            {
                var text = new GUIContent(matches[index].Value);
                bool numeral = char.IsDigit(text.text[0]);
                GUIStyle measure = Letter(size, numeral ? MenuNumbers : font, TextAnchor.MiddleLeft);
                runs[index] = (text, numeral, measure.CalcSize(text).x);
            }
            if (measuredRuns.Count >= 2048) measuredRuns.Clear();
            return measuredRuns[key] = runs;
        }
        /// <summary>
        /// The sum of the run widths, so mixed-font text measures as one line.
        /// </summary>
        internal static float MixedWidth(string value, Font font, int size) { float width = 0f; foreach (var run in MeasureRuns(value, font, size)) width += run.width; return width; }
        /// <summary>
        /// Draws only on Repaint. The size is reduced one step at a time, down to 12, until the
        /// text fits: for example, a 300 px line at size 20 in a 250 px box shrinks until it fits
        /// or reaches 12.
        /// </summary>
        internal static void NumberedCaption(Rect r, string value, int size, Color color, TextAnchor align, Font font, bool shadow = true)
        {
            if (Event.current.type != EventType.Repaint) return;
            float width = MixedWidth(value, font, size);
            while (size > 12 && width > r.width) width = MixedWidth(value, font, --size);
            // MiddleRight and MiddleCenter shift the start point, and any other anchor draws from
            // the left edge.
            float x = r.x + (align == TextAnchor.MiddleRight ? r.width - width : align == TextAnchor.MiddleCenter ? (r.width - width) / 2f : 0f);
            foreach (var run in MeasureRuns(value, font, size))
            {
                GUIStyle style = Letter(size, run.shared ? MenuNumbers : font, TextAnchor.MiddleLeft);
                // Numeral runs beside the menu serif are lowered by 4% of the size, for example
                // 0.8 px at size 20.
                float lift = run.shared && font == menuSerif ? size * 0.04f : 0f;
                // Each label is 2 px wider than its measured run, but x advances only by the
                // measured width, so runs stay contiguous.
                var rect = Box(x, r.y + lift, run.width + 2f, r.height);
                // The shadow is the same run in black, offset 1 px right and down, drawn before
                // the coloured text.
                if (shadow) { style.normal.textColor = Color.black; GUI.Label(Box(rect.x + 1f, rect.y + 1f, rect.width, rect.height), run.text, style); }
                style.normal.textColor = color; GUI.Label(rect, run.text, style); x += run.width;
            }
        }

        /// <summary>
        /// Word-wraps text into the area and draws each line with NumberedCaption. The layout is
        /// kept in static fields and rebuilt only when the text, width or height changes.
        /// </summary>
        private static void InspectorParagraph(Rect area, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (value != paragraphText || area.width != paragraphWidth || area.height != paragraphHeight)
            {
                paragraphText = value; paragraphWidth = area.width; paragraphHeight = area.height;
                // Tries sizes from 21 down to 12 and keeps the first whose lines fit at 1.34 ×
                // size each. For example, 5 lines at 21 need 140.7 px, so an area 120 px high
                // moves on to smaller sizes. Size 12 is used even if it overflows.
                for (paragraphSize = 21; paragraphSize >= 12; paragraphSize--)
                {
                    paragraphLines.Clear();
                    foreach (string source in value.Replace("\r", "").Split('\n'))
                    {
                        string line = "";
                        foreach (string word in source.Split(' '))
                        {
                            string candidate = line.Length == 0 ? word : line + " " + word;
                            // A line breaks only when it already holds a word, so a word wider
                            // than the area sits alone on its own line. Empty source lines are
                            // kept as blank lines.
                            if (line.Length > 0 && MixedWidth(candidate, menuSerif, paragraphSize) > area.width)
                            { paragraphLines.Add(line); line = word; }
                            else line = candidate;
                        }
                        paragraphLines.Add(line);
                    }
                    if (paragraphLines.Count * paragraphSize * 1.34f <= area.height || paragraphSize == 12) break;
                }
            }
            float lineHeight = paragraphSize * 1.34f;
            for (int index = 0; index < paragraphLines.Count; ++index)
                NumberedCaption(Box(area.x, area.y + index * lineHeight, area.width, lineHeight), paragraphLines[index], paragraphSize, Ivory, TextAnchor.MiddleLeft, menuSerif);
        }

        /// <summary>
        /// Draws the pack screen: backdrop and shading first, then header and footer, then either
        /// the reveal view or one panel per pack tier. The backdrop is darker (0.82 alpha) during a
        /// reveal.
        /// </summary>
        private void DrawInventory()
        {
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            foot = pageH - 68f;
            float rightLimit = pageW - left;
            DrawModeArt(0, pageW, pageH);
            Fill(Box(0f, 0f, pageW, pageH), new Color(0.008f, 0.017f, 0.038f, opening != null || reveal != null ? 0.82f : 0.46f));
            Emblem("conquestShade", Box(0f, pageH * 0.35f, pageW, pageH * 0.65f));
            // The inbox popup replaces everything drawn after the backdrop.
            if (inboxVisible) { MenuPopup(); return; }
            MenuHeader(left - 8f, rightLimit);
            MenuFooter(left - 8f, rightLimit);
            if (section != Section.Packs || !account.Ready) return;
            bool idle = !account.Busy;
            // Reveal mode: opening shows the unsealing view and reveal shows the receipt. Back
            // clears opening and returns to the pack list.
            if (opening != null || reveal != null)
            {
                if (BackLink(Box(left, 92f, 264f, 48f), "Back To My Packs", idle))
                {
                    opening = null;
                    ShowPacks(null);
                    return;
                }
                if (opening != null) { DrawUnsealing(rightLimit - left); return; }
                DrawPackReceipt(rightLimit - left);
                return;
            }
            if (BackLink(Box(left, 92f, 304f, 48f),
                inventoryReturn == Section.Shop ? "Back To Store" : "Back To Main Menu", idle))
            {
                if (inventoryReturn == Section.Shop) { section = Section.Shop; account.VisitShop(); }
                else section = Section.Home;
                return;
            }
            StoreHeading("My Collection");
            LibraryTabs(2);
            // LibraryTabs can switch sections, so the section is checked again before packs are
            // drawn.
            if (section != Section.Packs) return;
            if (account.LegacyReceipts.Length > 0 && GalleryButton(Box(rightLimit - 245f, 94f, 245f, 43f), "Legacy Pack History", idle))
            { ShowPacks(account.LegacyReceipts[0]); return; }
            // One panel per tier. top is the midpoint between 193 px and foot.
            var groups = account.Inventory.GroupBy(p => p.tier).ToArray();
            string error = account.Status;
            float top = (foot + 193f) / 2f;
            if (groups.Length == 0)
            {
                // With no packs, a loading line is shown while busy. Otherwise a panel shows
                // either the load error with Try Again, or an empty message with a link to the
                // store.
                if (!idle) { Caption(Box(left, top - 22f, rightLimit - left, 44f), "Loading packs…", 23, Ivory, TextAnchor.MiddleCenter); return; }
                var panel = Box(pageW / 2f - 252f, top - 144f, 504f, 288f);
                Emblem("deckFrame", panel);
                Emblem("packs", Box(pageW / 2f - 32f, panel.y + 26f, 64f, 60f));
                bool failed = account.InventoryLoadFailed;
                Caption(Box(panel.x + 28f, panel.y + 91f, panel.width - 56f, 42f), failed ? "Unable to Load Packs" : "No Packs Waiting",
                    26, Honey, TextAnchor.MiddleCenter, true);
                Caption(Box(panel.x + 30f, panel.y + 139f, panel.width - 60f, 35f),
                    failed ? error : account.ShopNotice ?? "New packs will appear here.", 18, Ivory, TextAnchor.MiddleCenter);
                if (GoldAction(Box(pageW / 2f - 150f, panel.y + 197f, 300f, 60f), failed ? "Try Again" : "Visit Store", true))
                {
                    if (failed) account.VisitInventory();
                    else EnterShop();
                }
                return;
            }
            // Example: with foot 1012 and 1800 px of usable width for 3 tiers, height = 554,
            // spacing = min(490.28, 600) = 490.28 and width = min(410, 462.28) = 410.
            float height = Mathf.Min(554f, foot - 218f);
            float spacing = Mathf.Min(height * 0.82f + 36f, (rightLimit - left) / groups.Length);
            float width = Mathf.Min(410f, spacing - 28f);
            for (int stack = 0; stack < groups.Length; ++stack)
            {
                var group = groups[stack];
                // A pack already opened is chosen before unopened ones, so an interrupted reveal
                // is offered as Resume Opening.
                var newest = group.FirstOrDefault(p => p.opened) ?? group.First();
                int unopenedCount = group.Count(p => !p.opened);
                // Panels are centred around the page middle: with 3 groups the offsets are −1, 0
                // and +1 times spacing.
                float center = pageW / 2f + spacing * (stack - (groups.Length - 1) * 0.5f);
                var panel = Box(center - width / 2f, top - height / 2f, width, height);
                Emblem("deckFrame", panel);
                Caption(Box(panel.x + 25f, panel.y + 17f, panel.width - 50f, 40f), newest.name, 25, Honey, TextAnchor.MiddleCenter, true);
                Emblem("rule", Box(panel.x + 25f, panel.y + 54f, panel.width - 50f, 16f));
                var image = Box(panel.x + 22f, panel.y + 79f, panel.width - 44f, height - 215f);
                ShopArt(image, new ShopOffer { id = newest.tier });
                string state = unopenedCount + (unopenedCount == 1 ? " Unopened Pack" : " Unopened Packs");
                if (newest.opened) state = unopenedCount > 0 ? "Awaiting Collection   ·   " + unopenedCount + " Unopened" : "Awaiting Collection";
                Caption(Box(panel.x + 20f, panel.yMax - 125f, panel.width - 40f, 37f),
                    state, 18, newest.opened ? Mint : Ivory, TextAnchor.MiddleCenter);
                float actionWidth = Mathf.Min(294f, panel.width - 52f);
                if (GoldAction(Box(center - actionWidth / 2f, panel.yMax - 80f, actionWidth, 59f),
                    newest.opened ? "Resume Opening" : "Open Pack", idle))
                { Unseal(newest); return; }
            }
            // The error line with Refresh appears only when idle. Otherwise the footer shows the
            // shop notice, or a progress note while busy.
            if (idle && !string.IsNullOrEmpty(error))
            {
                Caption(Box(left, foot - 39f, rightLimit - left - 150f, 32f), error, 16, Honey, TextAnchor.MiddleCenter);
                if (GalleryButton(Box(rightLimit - 146f, foot - 42f, 146f, 37f), "Refresh  ›", true))
                    account.VisitInventory();
            }
            else
                Caption(Box(left, foot - 39f, rightLimit - left, 32f),
                    idle ? account.ShopNotice : "Updating packs…", 16, Mint, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Clamps v to 0..1, then applies a smooth S-curve: 0.25 maps to 0.15625, 0.5 to 0.5, and
        /// values past 1 stay at 1.
        /// </summary>
        private static float EasePack(float v) { return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v)); }
    }
}
