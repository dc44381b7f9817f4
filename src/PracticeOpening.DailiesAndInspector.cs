/*
 * Draws the daily reward and daily challenge menus, the enlarged card inspector and the intro
 * screen pieces as immediate-mode GUI that runs on every OnGUI event. HomeDailies draws a compact
 * panel on the home page whose click areas switch to the full Dailies page through OpenDaily. Both
 * send claims to account and enable their buttons only while the account is idle and the daily has
 * not expired. Inspect and InspectVariants store the inspected edition, which DrawInspected reads
 * on each frame. DrawInspected and BattleDetails both finish in InspectorDetails, which compares
 * the live card with printed data cached from packaged JSON resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Draws the home page summary: the reward header, strip and claim button, then the single
        /// most advanced unclaimed challenge. The top 98 units open the Reward section and the
        /// lower block opens Challenges.
        /// </summary>
        void HomeDailies(Rect r)
        {
            var daily = CurrentDaily();
            // When setup is needed or there is no daily, a placeholder fills the same rect and
            // nothing else is drawn.
            if (NeedsDailySetup || daily == null) { DailyUnavailable(r); return; }
            Emblem("deckFrame", r);
            float x = r.x + 26, y = r.y + 16, width = r.width - 52, right = x + width;
            // Lock the whole panel rather than waiting for any one row. True UTC
            // rollover therefore cannot expose a stale button, even if no repaint or
            // row transition occurred at that exact boundary.
            bool live = !account.Busy && Time.realtimeSinceStartup < daily.expires;
            var reward = daily.reward;
            // A string value marks a card reward, which changes the button text to "Add to My
            // Packs". Any other value is treated as a plain reward and uses "Claim".
            string card = reward.value as string;

            // The hover outline is drawn with the same 104 height as the box so that its right and
            // left edges line up.
            var panel = Box(x - 4, y - 3, width + 8, 104);
            if (panel.Contains(MenuPointer))
            {
                Fill(panel, new Color(1, .7f, .2f, .07f)); Line(panel.x, panel.y, panel.width, Honey);
                Line(panel.x, panel.yMax, panel.width, Honey); Fill(Box(panel.x, panel.y, 1, 104), Honey);
                Fill(Box(panel.xMax, panel.y, 1, 104), Honey);
            }
            Caption(Box(x, y, width - 124, 33), "Daily Rewards", 20, Honey, TextAnchor.MiddleLeft, true);
            Caption(Box(right - 38, y, 38, 31), "\u203A", 27, Honey, TextAnchor.MiddleRight);
            Caption(Box(x, y + 32, width, 23), "Day " + reward.cycleDay + " / 7    \u00b7    " + ResetLabel(daily),
                15, Ivory, TextAnchor.MiddleCenter);
            DayStrip(Box(x, y + 57, width, 42), reward);
            // The return skips the rest of this event once the header area is hit. The section
            // change then takes effect on the next pass.
            if (MenuHit(Box(x, y, width, 98), true)) { OpenDaily(Section.Reward); return; }

            RewardLine(Box(x, y + 102, width - 135, 38), DailyName(reward), card);
            if (reward.claimed) Caption(Box(right - 130, y + 102, 130, 38), card == null ? "Claimed" : "Added to My Packs", 16, Mint, TextAnchor.MiddleCenter);
            else if (DailyClaim(Box(right - 129, y + 103, 128, 36), card == null ? "Claim" : "Add to My Packs", live)) account.ClaimDaily();

            Emblem("rule", Box(x, y + 143, width, 16));
            // Counts challenges that are complete but not yet claimed. This number only labels the
            // heading.
            int ready = Array.FindAll(daily.challenges, c => c.complete && !c.claimed).Length;
            Caption(Box(x, y + 160, width, 33), "Daily Challenges" + (ready > 0 ? " · " + ready + " ready" : ""), 22, Honey, TextAnchor.MiddleCenter, true);
            // Picks one challenge to show. Claimed challenges and those with a target of zero or
            // less are skipped, which also keeps the ratio free of division by zero. A complete
            // challenge beats an incomplete one; otherwise the higher progress-to-target ratio
            // wins. The comparison is a strict >, so on a tie the earlier challenge in the array
            // is kept.
            DailyBoard.Challenge focus = null;
            foreach (var candidate in daily.challenges)
            {
                if (candidate.claimed || candidate.target <= 0) continue;
                if (focus == null || candidate.complete && !focus.complete
                    || candidate.complete == focus.complete && candidate.progress / candidate.target > focus.progress / focus.target)
                    focus = candidate;
            }
            if (focus == null)
            {
                // Never fabricate a row here: if the signed snapshot is
                // genuinely empty, say so; otherwise all server challenges are claimed.
                bool complete = daily.challenges.Length > 0;
                Caption(Box(x, y + 207, width, 38), complete ? "All challenges completed" : "No challenges available",
                    18, complete ? Mint : Ivory, TextAnchor.MiddleCenter);
            }
            else
            {
                Caption(Box(x, y + 193, width - 104, 28), focus.name, 18, focus.complete ? Mint : Ivory, TextAnchor.MiddleLeft);
                Caption(Box(right - 102, y + 193, 102, 28), focus.progress.ToString("0.##") + " / " + focus.target, 17, Honey, TextAnchor.MiddleRight);
                DailyMeter(Box(x + 1, y + 223, width - 2, 10), focus);
                // The gold line sits beside the Claim button at y+239 when the challenge is
                // complete. Otherwise it drops to y+274, below the description.
                RewardLine(Box(x, focus.complete ? y + 239 : y + 274, 141, 38), focus.gold + " Gold");
                if (focus.complete)
                {
                    if (DailyClaim(Box(right - 129, y + 240, 128, 36), "Claim", live)) account.ClaimDaily(focus.id);
                }
                else
                {
                    // Fits the description into a 38-high box by lowering the font one point at a
                    // time, but never below 11. Text that still does not fit at 11 is clipped.
                    var prompt = Box(x, y + 235, width, 38);
                    var content = new GUIContent(focus.description ?? "");
                    var line = new GUIStyle(Letter(CourtSettings.MenuSize(15, 38), menuSerif, TextAnchor.MiddleLeft))
                    { wordWrap = true, clipping = TextClipping.Clip, stretchHeight = true, fixedHeight = 0 };
                    while (line.fontSize > 11 && line.CalcHeight(content, width) > prompt.height) line.fontSize--;
                    // The same style is drawn twice: first black, shifted by one unit, as a
                    // shadow, then Ivory on top.
                    line.normal.textColor = Color.black;
                    GUI.Label(Box(prompt.x + 1, prompt.y + 1, width, prompt.height), content, line);
                    line.normal.textColor = Ivory;
                    GUI.Label(prompt, content, line);
                }
            }
            Caption(Box(right - 38, y + 160, 38, 33), "\u203A", 27, Honey, TextAnchor.MiddleRight);
            // There are two hit zones. When the focused challenge is complete, the lower zone is
            // narrowed by 139 so that a click on its Claim button does not also open the page.
            if (MenuHit(Box(x, y + 160, width, 77), true)
                || MenuHit(Box(x, y + 237, focus != null && focus.complete ? width - 139 : width, 74), true))
                OpenDaily(Section.Challenges);
            // The status line is drawn 39 units above the panel, outside its rect.
            if (!string.IsNullOrEmpty(account.Status))
                Caption(Box(r.x, r.y - 39, r.width, 37), account.Status, 15, Ivory, TextAnchor.MiddleCenter);
        }

        void OpenDaily(Section destination)
        { section = destination; nextHomeDaily = 0; }

        /// <summary>
        /// Full page for the Reward and Challenges sections. The background, header and footer are
        /// always drawn, but the content stops early if the inbox popup is open, the account is not
        /// ready or another section is active.
        /// </summary>
        void Dailies()
        {
            // The serif font is built once from installed system fonts and falls back to reading.
            // Later calls skip this because menuSerif is then set.
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(
                new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            // foot marks the bottom of the content area and is used below to centre the panels and
            // place the status line.
            foot = pageH - 68;
            DrawModeArt(0, pageW, pageH);
            Fill(Box(0, 0, pageW, pageH), new Color(.008f, .017f, .038f, .55f));
            Emblem("conquestShade", Box(0, pageH * .35f, pageW, pageH * .65f));
            if (inboxVisible) { MenuPopup(); return; }
            MenuHeader(left - 8, pageW - left);
            MenuFooter(left - 8, pageW - left);
            if (!account.Ready || section != Section.Reward && section != Section.Challenges) return;
            if (BackLink(Box(left, 92, 304, 48), "Back To Main Menu")) { section = Section.Home; return; }
            var daily = CurrentDaily();
            if (NeedsDailySetup || daily == null) { DailyUnavailable(Box(pageW / 2 - 228, pageH / 2 - 140, 456, 280)); return; }
            StoreHeading("Daily Rewards");
            Caption(Box(pageW / 2 - 200, 151, 400, 30), ResetLabel(daily), 17, Ivory, TextAnchor.MiddleCenter);
            // Centres the 404-high panels between y=188 and foot. For example, with pageH 1080,
            // foot is 1012 and panelY = (1012 + 188 − 404) / 2 = 398.
            float panelY = (foot + 188 - 404) / 2f;
            bool live = !account.Busy && Time.realtimeSinceStartup < daily.expires;
            var reward = daily.reward;
            // The reward panel (426) and the challenge panel (572) are separated by a 24 gap, 1022
            // wide in total. Starting 511 left of centre centres the pair, and the later x += 450
            // moves past the first panel and the gap.
            float x = pageW / 2 - 511;

            Emblem("deckFrame", Box(x, panelY, 426, 404));
            Caption(Box(x + 26, panelY + 19, 374, 40), "Day " + reward.cycleDay + " / 7", 24, Honey, TextAnchor.MiddleCenter, true); Emblem("rule", Box(x + 28, panelY + 58, 370, 16));
            DayStrip(Box(x + 31, panelY + 83, 364, 42), reward);
            var art = Box(x + 100, panelY + 139, 226, 119);
            string card = reward.value as string;
            // A card reward shows pack art through a ShopOffer that carries only the id. A plain
            // reward shows the coin emblem.
            if (card != null) ShopArt(art, new ShopOffer { id = card });
            else Emblem("rewardCoins", art);
            Caption(Box(x + 25, panelY + 264, 376, 39), DailyName(reward), 22, Ivory, TextAnchor.MiddleCenter);
            var claim = Box(x + 83, panelY + 320, 260, 54);
            // There are three states. An unclaimed reward gets a claim button that depends on
            // live. A claimed card reward gets a link to the inventory that only needs the account
            // to be idle. A claimed plain reward gets a label.
            if (!reward.claimed)
            {
                if (GoldAction(claim, card != null ? "Add to My Packs" : "Claim Reward", live))
                    account.ClaimDaily();
            }
            else if (card != null)
            {
                // Returns right after the page changes so that the challenge panel is not drawn
                // for a page that is no longer shown.
                if (GalleryButton(claim, "View My Packs  ›", !account.Busy))
                { EnterInventory(); return; }
            }
            else Caption(claim, "Claimed", 22, Mint, TextAnchor.MiddleCenter);

            x += 450;
            Emblem("deckFrame", Box(x, panelY, 572, 404));
            // The unclaimed daily reward counts as one ready item. For example, an unclaimed
            // reward plus one complete challenge gives 2, which narrows the title from 520 to 330
            // and shows "Claim All (2)". A single ready item gets no bulk button.
            int ready = (reward.claimed ? 0 : 1) + Array.FindAll(daily.challenges, c => c.complete && !c.claimed).Length;
            Caption(Box(x + 26, panelY + 19, ready > 1 ? 330 : 520, 40), "Daily Challenges", 24, Honey, TextAnchor.MiddleCenter, true);
            if (ready > 1 && GalleryButton(Box(x + 367, panelY + 21, 173, 36), "Claim All (" + ready + ")", live))
                account.ClaimReadyDaily();
            Emblem("rule", Box(x + 28, panelY + 58, 516, 16));
            if (daily.challenges.Length == 0)
                Caption(Box(x + 30, panelY + 166, 512, 40), "No challenges available", 20, Ivory, TextAnchor.MiddleCenter);
            // Rows are 100 apart, starting 82 below the panel top, so the 404-high frame holds
            // three rows, at 82, 182 and 282.
            for (int i = 0; i < daily.challenges.Length; i++)
            {
                var c = daily.challenges[i];
                float row = panelY + 82 + i * 100;
                if (i > 0) Line(x + 33, row - 6, 506, Brass * .6f);
                Caption(Box(x + 34, row + 3, 344, 30), c.name, 20, c.claimed ? Mint : Ivory, TextAnchor.MiddleLeft);
                Caption(Box(x + 34, row + 34, 235, 26), c.description, 15, Ivory, TextAnchor.MiddleLeft);
                Caption(Box(x + 269, row + 34, 108, 26), c.progress.ToString("0.##") + " / " + c.target, 16, Honey, TextAnchor.MiddleRight);
                DailyMeter(Box(x + 34, row + 67, 343, 10), c);
                Caption(Box(x + 389, row + 4, 150, 28), c.gold + " Gold", 18, Honey);
                var action = Box(x + 400, row + 38, 128, 36);
                if (c.claimed) Caption(action, "Claimed", 17, Mint, TextAnchor.MiddleCenter);
                else if (c.complete) { if (DailyClaim(action, "Claim", live)) account.ClaimDaily(c.id); }
                else Caption(action, "In Progress", 16, Ivory, TextAnchor.MiddleCenter);
            }
            // A non-null status wins. Otherwise the line shows a busy message or stays empty.
            Caption(Box(left, foot - 39, pageW - left * 2, 32),
                account.Status ?? (account.Busy ? "Updating rewards…" : ""), 16, Honey, TextAnchor.MiddleCenter);
        }

        // Exact print text by card name, loaded once from the packaged resource and cached.
        static PracticeOpening.FaceCopy Printed(Card card)
        {
            // The lookup is keyed by card name, so all variants of a card share one entry.
            // ToDictionary throws if the resource lists the same name twice. A name with no entry
            // returns null.
            if (faceCopy == null)
            {
                var data = UnityEngine.JsonUtility.FromJson<FaceCatalog>(
                    UnityEngine.Resources.Load<TextAsset>("PrintedCards").text);
                faceCopy = data.cards.ToDictionary(row => row.name);
            }
            return faceCopy.TryGetValue(card.name, out var copy) ? copy : null;
        }

        internal static Card[] CosmicCards()
        {
            // This parses the resource again on every call and keeps no cache. BaseStats calls it
            // once, when it builds its own cache.
            return UnityEngine.JsonUtility.FromJson<Roster>(
                UnityEngine.Resources.Load<TextAsset>("Cosmic").text).cards;
        }

        // Cosmic Convergence variants keep their suffix on the card name; other cards use the variant id.
        internal static string EditionArtKey(Card card)
        {
            // Example: a Cosmic Convergence card named "Name" with variantId "x__fullart" gives
            // "Name__fullart". Without "__" it gives just "Name". Cards from other sets, and cards
            // with an empty variantId, get the variantId unchanged.
            if (card.setName != "Cosmic Convergence" || string.IsNullOrEmpty(card.variantId)) return card.variantId;
            int marker = card.variantId.IndexOf("__", StringComparison.Ordinal);
            return marker >= 0 ? card.name + card.variantId.Substring(marker) : card.name;
        }

        // Inspect one opened card, or every matching copy of it at once. The arrows
        // step through versions of the same card.
        void Inspect(SavedDecks.Edition edition, SavedDecks.Edition[] group)
        {
            // A null edition leaves any current inspection as it is. Clearing pressed and dragging
            // stops a press or drag that was in progress from carrying into the overlay.
            if (edition == null) return;
            inspected = edition; inspectionGroup = group; printBack = false;
            pressed = null; dragging = false;
        }

        void InspectVariants(string id, IEnumerable<string> ids)
        {
            // Looks up each id in the owned editions. Repeated ids are removed with Distinct and
            // ids with no owned edition are dropped. The order of ids is the order the arrows step
            // through. If the first id itself is not owned, Inspect ignores the call.
            var album = account.Decks.Editions;
            Inspect(album.Find(e => e.Card.variantId == id),
                ids.Distinct().Select(key => album.Find(e => e.Card.variantId == key)).Where(e => e != null).ToArray());
        }

        // Draws only the inspected card over the page already rendered. The wallpaper,
        // header and current view remain fixed; the black overlay is the backdrop.
        void DrawInspected()
        {
            // Layout: a 410-wide card face on the left and a 574-square detail frame starting 436
            // to its right. The group is 1010 wide and centred on the page.
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            Fill(Box(0, 0, pageW, pageH), new Color(.005f, .011f, .025f, .89f));
            float gap = 436, panelW = 574, panelH = 574, groupW = gap + panelW;
            float fx = pageW / 2 - groupW / 2, fy = pageH / 2 - panelH / 2;
            Rect left1 = Box(fx, fy, 410, 574), frame = Box(fx + gap, fy, panelW, panelH);
            Emblem("deckFrame", frame);

            var e = Event.current;
            // Dismiss is checked before the arrows and the face, so closing stops all further
            // drawing in this event.
            if (Dismiss(frame, Box(fx - 65, fy, groupW + 130, panelH + 48)))
            { inspected = null; return; }

            SavedDecks.Edition edition = null;
            if (inspectionGroup != null && inspectionGroup.Length > 1)
            {
                // Both arrows wrap around. With three versions and the current one at index 0, the
                // left arrow gives (0 − 1 + 3) % 3 = 2, the last version.
                int at = Array.IndexOf(inspectionGroup, inspected);
                for (int side = -1; side <= 1; side += 2)
                {
                    var arrow = Box(side < 0 ? fx - 58 : frame.xMax + 8, fy + frame.height / 2 - 36, 50, 72);
                    Emblem(side < 0 ? "backArrow" : "arrow", Box(arrow.x + 14, arrow.y + 16, 22, 40), arrow.Contains(e.mousePosition) ? Color.white : Honey);
                    // The left and right arrow keys do the same as the arrow buttons. The key
                    // event is used up so that it is not handled again later in this frame.
                    bool key = e.type == EventType.KeyDown && e.keyCode == (side < 0 ? KeyCode.LeftArrow : KeyCode.RightArrow);
                    if (MenuHit(arrow) || key)
                    {
                        inspected = inspectionGroup[(at + side + inspectionGroup.Length) % inspectionGroup.Length];
                        printBack = false;
                        if (key) e.Use();
                    }
                }
            }
            // edition is read after the arrows run, so a newly chosen version is drawn in the same
            // event.
            edition = inspected;
            var card = edition.Card;
            if (GalleryButton(Box(left1.center.x - 82, left1.yMax + 6, 164, 38), printBack ? "Show Front" : "Flip Card", true, true, 18))
                printBack = !printBack;
            if (printBack) CardBack.Draw(left1, CardBack.Resolve(account?.Commander), false);
            else BattleHud.DrawEditionFace(left1, card, DeckFace(card), ref galleryRibbon);

            // Ownership counts are left out on the pack views and on a shop reveal.
            string counts = null;
            // While the Collection section is open with a workshop, deck counts come from
            // workshop.Rows instead of the saved deck library. Example: 4 owned, 2 in decks and 1
            // reserved gives max(0, 4 − 2 − 1) = 1 available.
            if (section != Section.Packs && (section != Section.Shop || reveal == null))
            {
                int inDecks = (section == Section.Collection && workshop != null
                    ? workshop.Rows.AsEnumerable() : account.Decks.Library.decks.AsEnumerable())
                    .Sum(d => d.cards != null && d.cards.TryGetValue(card.variantId, out int n) ? n : 0);
                int available = Math.Max(0, edition.Owned - inDecks - edition.Reserved);
                counts = edition.Owned + " Owned     ·     " + available + " Available     ·     " + inDecks + " In My Decks";
                if (edition.Reserved > 0) counts += "     ·     " + edition.Reserved + " Reserved";
            }
            InspectorDetails(frame, card, edition, title, null, card.cost, counts, null);

            // Only shown in the Collection section and never for promo cards. It is disabled while
            // DraftPending, and a click closes the inspector, calls Hub(0, 0) and puts the card
            // name in hubSearch.
            if (section == Section.Collection && !card.IsPromo)
            {
                if (GalleryButton(Box(frame.xMax - 175, frame.yMax + 5, 174, 37), "Find Trades", !DraftPending))
                {
                    inspected = null;
                    Hub(Hall.Tab.Trade, 0);
                    hubSearch = card.name;
                }
            }
        }

        // The battle inspector shares the menu's column padding and scaled body.
        internal static void BattleDetails(Rect panel, Card card, Font heading, Fighter unit, int cost, Battle battle)
        {
            // The frame texture is loaded once into a static field and shared by every battle
            // inspection.
            if (!inspectionFrame) inspectionFrame = UnityEngine.Resources.Load<Texture2D>("MainMenu/dailyFrame");
            MacInterface.DrawTexture(panel, inspectionFrame);
            // The footer says whose card this is. For units it adds a note, because Stat shows the
            // printed values next to the live ones.
            string footer = unit == null ? "Your Hand"
                : unit.Side == 0 ? "Your Unit" : "Opponent’s Unit";
            if (unit != null) footer += "   ·   Printed values in parentheses";
            InspectorDetails(panel, card, AccountSession.BattleEdition(card), heading, unit, cost, footer, battle);
        }

        // Print values come from the packaged rosters; an unknown card falls back to itself.
        static Card BaseStats(Card card)
        {
            // Merges the base roster and the Cosmic roster into one map keyed by name, built on
            // first use. A name that appears in both would make ToDictionary throw. An unknown
            // card is compared against itself, so its live and printed values match.
            if (printedStats == null) printedStats =
                UnityEngine.JsonUtility.FromJson<Roster>(UnityEngine.Resources.Load<TextAsset>("Roster").text)
                .cards.Concat(CosmicCards()).ToDictionary(p => p.name);
            return printedStats.TryGetValue(card.name, out var printed) ? printed : card;
        }

        /// <summary>
        /// Hints for particular named cards are checked first and override the generic hint for
        /// their spellTarget. A null or unrecognised spellTarget falls to the default, an empty
        /// friendly tile.
        /// </summary>
        static string TargetGuide(Card c)
        {
            switch (c.name)
            {
                case "Assembly Protocol": return "Select a Titanforge card to draw it immediately, then shuffle your deck.";
                case "Temporal Replication": return "Choose another card in your hand, then confirm the cast.";
                case "Awakening Protocol": return "Choose an empty friendly tile. You cannot already control Hive Overmind.";
                case "Second Chance": return "No target. At least one unit must have died during the opponent’s last turn.";
                case "Phase Shift": return "Choose an ally, then an empty friendly destination.";
                case "Volcanic Evolution": return "Choose two different empty friendly tiles.";
                case "Perfect Replica": return "Choose a non-unique ally, then an empty friendly tile.";
                case "Dimensional Echo": return "Choose an ally, then an empty friendly tile.";
                case "Event Horizon": return "Choose two different units on either team. Each takes control of its new tile. Structures, immune units and Earth-locked tiles cannot be selected.";
                case "Forced Collision": case "Celestial Sacrifice": return "Choose a friendly unit first, then an enemy unit.";
                case "Cosmic Fortification": case "Cosmic Infusion": return "Choose two different friendly units.";
                case "Cosmic Execution": return "Choose an enemy with less than 30 Attack.";
            }
            switch (c.spellTarget)
            {
                case "enemy": return "Choose an enemy unit.";
                case "ally": return "Choose a friendly unit.";
                case "unit": return "Choose a unit on either side.";
                case "zero": return "Choose an enemy with zero Attack.";
                case "damaged": return "Choose a wounded friendly unit.";
                case "tile": return "Choose a tile as the center of the effect.";
                case "global": return "No target. Select Play Card to cast.";
                default: return "Choose an empty friendly tile.";
            }
        }

        /// <summary>
        /// The four blessings return their first word, so "Mage Blessing" gives "Mage". Any name
        /// not listed returns null.
        /// </summary>
        static string SpellTrait(string name)
        {
            switch (name)
            {
                case "Hive Curse": case "Awakening Protocol": return "Hive Mind";
                case "Assembly Protocol": return "Titanforge";
                case "Thunderstorm": return "Electric";
                case "Unbreakable Earth": return "Earth";
                case "Brawler Blessing": case "Vanguard Blessing": case "Mage Blessing": case "Marksman Blessing":
                    return name.Split(' ')[0];
                default: return null;
            }
        }

        // Expansion and rarity are the only edition-specific information required by
        // both menu Card Gallery and battle hover/deep inspection.
        static void InspectorDetails(Rect panel, Card c, SavedDecks.Edition edition, Font heading,
            Fighter unit, int cost, string footer, Battle battle)
        {
            // Draws only on Repaint, so it never takes input. Spells have no stat rows, so their
            // body starts at 141 instead of 197. A footer moves the bottom of the body up from 536
            // to 494.
            if (Event.current.type != EventType.Repaint) return;
            float fl = panel.x + 35, ft = panel.y, fw = panel.width - 70;
            float body = c.IsSpell ? 141 : 197, bottom = footer == null ? 536 : 494;
            var bounds = Box(fl, ft + body, fw, bottom - body);
            Font serif = MenuSerif;   // shared with the daily tab headings
            if (!inspectionRule) inspectionRule = UnityEngine.Resources.Load<Texture2D>("MainMenu/rule");
            var original = BaseStats(c);
            var copy = Printed(c);
            // The side is the unit's own side. With no unit in a battle, a card that is not in
            // Hands[0] takes battle.Side. Otherwise it is 0. online is the ranked-room entry
            // matching both this unit's id and that side.
            int side = unit != null ? unit.Side : battle != null && !battle.Hands[0].Contains(c) ? battle.Side : 0;
            var online = unit == null ? null : RankedRoom.Current?.units?.FirstOrDefault(o => o.id == unit.Id && o.side == side);
            // The expansion comes from the owned edition first, then the printed copy, then the
            // card's set name.
            string edition_ = edition?.Expansion ?? copy?.expansion ?? c.setName;
            // Rarity is chosen in this order: the edition's rarity (tagged holographic by finish);
            // promo; secret; the "__fullart" suffix; and finally the printed rarity, tagged if
            // HasFoil. With no printed copy, that last case gives an empty rarity or just the tag.
            string rarity = edition != null ? edition.Rarity + (edition.Finish == "Holographic" ? " (Holographic)" : "")
                : c.IsPromo ? "Promotional" : c.IsSecret ? "Secret Rare"
                : c.variantId?.EndsWith("__fullart") == true ? "Full Art" : copy?.rarity + (c.HasFoil ? " (Holographic)" : "");
            Caption(Box(fl, ft + 22, fw - 52, 27), edition_?.ToUpperInvariant(), 15, Honey);
            Caption(Box(fl, ft + 47, fw, 49), c.name, 32, Ivory, heading: heading);
            Caption(Box(fl, ft + 94, fw, 26), rarity + "   ·   " + (c.IsSpell ? "Spell" : c.unique ? "Unique Unit" : "Unit")
                + (c.IsSpell ? "   ·   " + cost + " Mana" : ""), 16, Honey);

            if (!c.IsSpell)
            {
                var s = new[] { 0f, .15f, .33f, .59f, .82f, 1f };
                // Each stat shows the live value next to its printed original. Health also gets
                // "HP / MaxHP" for a unit on the board. Movement uses the ranked-room value when
                // that entry has effects.
                Stat(0, "Mana", cost, original.cost, null, true);
                Stat(1, "Attack", unit?.Attack ?? c.attack, original.attack);
                Stat(2, "Health", unit?.MaxHP ?? c.hp, original.hp, unit == null ? null : unit.HP + " / " + unit.MaxHP);
                Stat(3, "Movement", online?.effects == null ? unit?.Movement ?? c.move : online.movement, original.move);
                Stat(4, "Range", unit?.Range ?? c.range, original.range);
                // One of five stat columns with edges at s across the frame: the label over the
                // live value, with the printed value in parentheses when they differ. extra
                // replaces the live figure, and mana colours a lower cost as the gain it is.
                void Stat(int slot, string label, int live, int printed, string extra = null, bool mana = false)
                {
                    float from = fl + s[slot] * fw, span = (s[slot + 1] - s[slot]) * fw;
                    Caption(Box(from, ft + 118, span, 22), label.ToUpperInvariant(), 13, soft, TextAnchor.MiddleCenter);
                    Color tone = live == printed ? mana ? new Color(.51f, .80f, 1) : Ivory : (live < printed) == mana ? Mint : reduced;
                    Caption(Box(from, ft + 140, span, 36), (extra ?? live.ToString()) + (live != printed ? " (" + printed + ")" : ""), 22, tone, TextAnchor.MiddleCenter);
                }
            }
            MacInterface.DrawTexture(Box(fl, bounds.y - 19, fw, 14), inspectionRule);
            float width = fw, left = 0; bool compact = false; detailScale = 1;
            // Body(false) measures the height without drawing. If it does not fit, the scale drops
            // by 5% per step until it fits within bounds.height − 2, and width grows inversely so
            // the scaled body still spans fw. Example: with body 420 and bounds 400, 0.95 gives
            // 399, which is over 398, so 0.9025 gives about 379, which fits.
            if (Body(false) > bounds.height)
            {
                // Shrink the whole unit and ability copy together only when it does not fit.
                compact = true;
                while (Body(false) * detailScale > bounds.height - 2f)
                { detailScale *= .95f; width = fw / detailScale; }
            }
            // The GUI matrix is restored and the group ended in finally, so an exception in Body
            // cannot leave the scale or clip applied to later drawing.
            var matrix = GUI.matrix;
            GUIUtility.ScaleAroundPivot(Vector2.one * detailScale, bounds.position);
            GUI.BeginGroup(Box(bounds.x, bounds.y, width, bounds.height / detailScale));
            try { Body(true); }
            finally { GUI.EndGroup(); GUI.matrix = matrix; }
            if (footer != null)
            {
                // The footer rule and text use the space freed by moving the body's bottom to 494.
                MacInterface.DrawTexture(Box(fl, ft + 514, fw, 14), inspectionRule);
                Caption(Box(fl, ft + 530, fw, 25), footer, 16, Honey, TextAnchor.MiddleCenter);
            }

            // The copy below the rule: the traits (a spell's trait), a spell's targeting hint and
            // the printed text, flavour in the softer tone. With draw false it only measures, so
            // the caller can shrink the copy to fit; compact then trims the gaps between blocks.
            float Body(bool draw)
            {
                float y = 0, gap = compact ? 6 : 12, span = width - left * 2;
                void Block(string text, int size, Color color, bool header)
                {
                    if (string.IsNullOrWhiteSpace(text)) return;
                    var key = (header ? heading ?? serif : serif, size, header);
                    if (!detailStyles.TryGetValue(key, out var style))
                        detailStyles[key] = style = new GUIStyle(GUI.skin.label) { font = key.Item1, fontSize = size, wordWrap = true, richText = false, alignment = TextAnchor.UpperLeft, padding = new RectOffset() };
                    var content = new GUIContent(text);
                    float height = style.CalcHeight(content, span);
                    if (draw) { style.normal.textColor = color; GUI.Label(Box(left, y, span, height), content, style); }
                    y += height + gap;
                }
                Block(c.IsSpell ? SpellTrait(c.name) : string.Join("   ·   ", new[] { c.trait, c.secondaryTrait }
                    .Concat(unit?.Blessings ?? Enumerable.Empty<string>()).Where(t => !string.IsNullOrEmpty(t)).Distinct()), 18, Honey, true);
                if (c.IsSpell) Block(TargetGuide(c), 16, soft, false);
                Block(copy?.text ?? c.rulesText, 19, copy?.flavor == true ? soft : Ivory, false);
                return y;
            }
        }

        /// <summary>
        /// Also creates menuSerif, which IntroText depends on, so this runs first on intro screens.
        /// The soundtrack is told the menu is ready only on Repaint, once per frame rather than on
        /// every GUI event.
        /// </summary>
        void IntroBackground()
        {
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            MacInterface.DrawTexture(Box(0, 0, pageW, pageH), room, UnityEngine.ScaleMode.ScaleAndCrop);
            Fill(Box(0, 0, pageW, pageH), new Color(.005f, .014f, .038f, .72f));
            if (Event.current.type == EventType.Repaint) Soundtrack.SetMenuReady(true);
        }

        void IntroText(float x, float y, float w, float h, string text, int size = 20)
        {
            var style = Letter(size, menuSerif, TextAnchor.MiddleCenter);
            style.wordWrap = true; style.normal.textColor = Ivory;
            GUI.Label(Box(x, y, w, h), text, style);
        }

        void IntroFrame(float x, float y, float w, float h, string label, string heading)
        {
            // The fill is inset by 7 and 8 so that the frame's own border covers its edges.
            Fill(Box(x + 7, y + 8, w - 14, h - 16), new Color(.028f, .059f, .1f, .98f));
            Emblem("deckFrame", Box(x, y, w, h));
            Caption(Box(x + 40, y + 33, w - 80, 29), label, 17, Honey, TextAnchor.MiddleCenter);
            Caption(Box(x + 32, y + 66, w - 64, 54), heading, 33, Ivory, TextAnchor.MiddleCenter, true);
            Emblem("rule", Box(x + 60, y + 124, w - 120, 17));
        }

        /// <summary>
        /// While the account is busy the wait message replaces any status text. The line is drawn
        /// only when one of the two applies.
        /// </summary>
        void IntroStatus(float y)
        {
            if (account.Busy || !string.IsNullOrEmpty(account.Status))
                Caption(Box(36, y, pageW - 72, 31), account.Busy ? "Please wait…" : account.Status,
                    16, Honey, TextAnchor.MiddleCenter);
        }
    }
}
