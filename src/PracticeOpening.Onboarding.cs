/*
 * Draws the onboarding and account screens in immediate-mode IMGUI, so every method here both
 * draws and handles input on each GUI event. DrawIntro chooses a screen from account.IntroStep: a
 * reconnect page below zero, training chapters 0 to 5, the starter deck choice at 6, a five-step
 * menu tour at 7 to 11, and a "where next" page above that. Buttons advance the flow through
 * account.IntroNext, passing the next step and an optional action. StarterPage checks the selected
 * starter deck and moves through list, preview and confirm states kept in fields. OpenJournal
 * resets journal state before DrawJournal renders the tab bar and panels, and ChooseTitle opens
 * the sheet that TitlePicker fills.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Every branch is laid out inside a 680x450 frame centred on the page. All buttons are
        /// disabled while the account is busy, so a request can't be sent twice.
        /// </summary>
        void DrawIntro()
        {
            IntroBackground();
            int step = account.IntroStep;
            float x = pageW / 2 - 340, y = pageH / 2 - 225;
            bool ready = !account.Busy;
            // At step 6, once the starter list has loaded and no setup or load error is pending,
            // the full starter page replaces the small frame. Otherwise the step 6 branch below is
            // drawn.
            if (step == 6 && !account.SetupNeeded && !account.DeckLoadFailed && account.Decks?.Starters?.Length > 0)
            {
                StarterPage(true);
                return;
            }
            // Intro steps 7 to 11 map to tour pages 0 to 4.
            if (step >= 7 && step <= 11)
            {
                IntroTour(step - 7);
                return;
            }
            if (step < 0)
            {
                IntroFrame(x, y, 680, 450, "Forty Sigils", "Reconnect");
                IntroText(x + 65, y + 153, 550, 80, "We couldn't load your account progress. Check your connection and try again.", 20);
                if (GoldAction(Box(x + 165, y + 264, 350, 74), "Try Again", ready, 24)) account.RetryIntro();
            }
            else if (step <= 5)
            {
                IntroFrame(x, y, 680, 450, step == 0 ? "Your first battle" : "Chapter " + step + " of 5", step == 0 ? "Welcome to Forty Sigils" : FirstBattle.ChapterName(step));
                IntroText(x + 55, y + 149, 570, 93, step == 0
                    ? "Play cards to build an army and capture territory. Learn the basics in a guided battle, then choose a free deck to keep."
                    : "Continue from the start of this chapter. You can also skip ahead and replay training later under Play.", 20);
                // Step 0 begins at chapter 1 through Math.Max, and later steps resume at their own
                // chapter. The callback reads account.IntroStep when it runs, not when the button
                // is pressed.
                if (GoldAction(Box(x + 155, y + 247, 370, 75), step == 0 ? "Begin Training" : "Resume Training", ready, 24))
                    account.IntroNext(Math.Max(1, step), () => BattleDirector.StartTutorial(account.IntroStep));
                // Skipping training jumps straight to step 6, the starter deck choice.
                if (MenuLink(Box(x + 192, y + 330, 296, 43), "Skip Tutorial", ready)) account.IntroNext(6, null);
            }
            else if (step == 6)
            {
                bool owned = account.Decks != null && !account.SetupNeeded && !account.DeckLoadFailed;
                IntroFrame(x, y, 680, 450, "Your collection", owned ? "Your Army Is Ready" : "Choose Your Army");
                IntroText(x + 65, y + 150, 550, 95, owned ? "Your collection is already set up. Let's look around the main menu." :
                    "Compare three Age of Conquest decks, then pick one to keep. You\u2019ll get all 40 cards and 1,000 Gold.", 20);
                if (GoldAction(Box(x + 160, y + 260, 360, 76), owned ? "Continue" : "View Starter Decks", ready, 24))
                    account.PrepareStarter();
            }
            else
            {
                IntroFrame(x, y, 680, 450, "Ready to play", "Where Next?");
                // Each destination advances the intro to step 13 and passes the navigation as the
                // callback.
                if (GoldAction(Box(x + 152, y + 153, 376, 78), "Play Conquest", ready, 24))
                    account.IntroNext(13, OpenCampaign);
                if (GoldAction(Box(x + 152, y + 236, 376, 78), "Play Practice", ready, 24))
                    account.IntroNext(13, () => { pickerMode = null; rankedPick = false; section = Section.Decks; });
                if (GalleryButton(Box(x + 177, y + 320, 326, 42), "Explore My Cards", ready, true, 16))
                    account.IntroNext(13, EnterCollection);
                if (MenuLink(Box(x + 177, y + 368, 326, 40), "Main Menu", ready))
                    account.IntroNext(13, () => section = Section.Home);
            }
            // Sign Out appears on every frame except step 12. It returns to Home before signing
            // out.
            if (step != 12 && MenuLink(Box(x + 230, y + 385, 220, 35), "Sign Out", ready)) { section = Section.Home; account.SignOut(); }
            IntroStatus(y + 458);
        }

        /// <summary>
        /// Draws the Home menu as a disabled backdrop, then darkens everything except one focus
        /// rectangle. The tour dialog is placed beside that rectangle.
        /// </summary>
        void IntroTour(int step)
        {
            section = Section.Home;
            // Home is drawn only on Repaint, with GUI disabled and grid navigation turned off. Its
            // controls therefore never receive clicks or key events during the tour. Both settings
            // are restored afterwards.
            if (Event.current.type == EventType.Repaint)
            {
                bool enabled = GUI.enabled;
                GUI.enabled = false;
                GridKeys.Navigation(false);
                Home();
                GUI.enabled = enabled;
                GridKeys.Navigation(true);
            }
            // Assumes the Home layout is 720 tall and centred vertically. The left-column
            // highlights are offset from that top.
            float top = (pageH - 720) * 0.5f + 116;
            // Tour pages 1 and 2 highlight panels on the right side. The other pages highlight
            // rows in the left column.
            bool right = step == 1 || step == 2;
            Rect focus = right
                ? Box(pageW - left - 406, pageH - 466 + (step == 2 ? 170 : 0), 406, step == 2 ? 166 : 164)
                : Box(left - 8, top + (step == 4 ? 103 : step == 3 ? 264 : 204), 400, step == 4 ? 100 : 60);
            Color shade = new Color(0.002f, 0.008f, 0.02f, 0.74f);
            // Four fills cover the areas above, below, left and right of the focus rectangle,
            // leaving it undimmed.
            Fill(Box(0, 0, pageW, focus.y), shade);
            Fill(Box(0, focus.yMax, pageW, pageH - focus.yMax), shade);
            Fill(Box(0, focus.y, focus.x, focus.height), shade);
            Fill(Box(focus.xMax, focus.y, pageW - focus.xMax, focus.height), shade);
            Line(focus.x, focus.y, focus.width, Honey);
            Line(focus.x, focus.yMax, focus.width, Honey);
            // The dialog goes on the side opposite the highlight: 620 px to its left, or 50 px to
            // its right.
            float x = right ? focus.x - 620 : focus.xMax + 50, y = pageH / 2 - 202;
            IntroFrame(x, y, 570, 404, "Main menu   \u00b7   " + (step + 1) + " of 5", tourNames[step]);
            IntroText(x + 50, y + 148, 470, 98, tourText[step], 20);
            // Next sends step 8+step. Tour page 0 (intro step 7) goes to 8, and page 4 (intro step
            // 11) goes to 12, the "where next" page.
            if (GoldAction(Box(x + 123, y + 251, 324, 72), step == 4 ? "Finish Tour" : "Next", !account.Busy, 24)) account.IntroNext(8 + step, null);
            if (MenuLink(Box(x + 165, y + 331, 240, 39), "Skip Tour", !account.Busy)) account.IntroNext(12, null);
            IntroStatus(y + 410);
        }

        /// <summary>
        /// Returns null for any id other than the three starter ids.
        /// </summary>
        static string Hero(string id) => id switch
        {
            "iron" => "Aurelius the Warden",
            "crimson" => "Kaelen the Conqueror",
            "arcane" => "Aldous the Archmage",
            _ => null
        };

        void StarterPortrait(string id, Rect area)
        {
            // Finds the edition whose variantId matches. Nothing is drawn if no edition or card is
            // found.
            var e = account.Decks.Editions.Find(v => v.Card.variantId == id);
            if (e?.Card != null) BattleHud.DrawEditionFace(area, e.Card, DeckFace(e.Card), ref galleryRibbon);
        }

        /// <summary>
        /// The onboarding flag picks ClaimIntro or PickStarter on claim, and Sign Out or Main Menu
        /// on the bottom link. Expects at least one starter, which DrawIntro checks before calling.
        /// </summary>
        void StarterPage(bool onboarding)
        {
            SavedDecks data = account.Decks;
            var items = data.Starters;
            // When the deck owner changes, all selection and page state resets, so indexes from
            // another account are not reused.
            if (previewOwner != data.Owner) { previewOwner = data.Owner; starterIndex = previewIndex = previewPage = 0; starterConfirm = starterPreview = false; }
            starterIndex = Mathf.Clamp(starterIndex, 0, items.Length - 1);
            var e = items[starterIndex];
            SavedDecks.Starter deck = e.Value;
            string id = e.Key;
            // Keeps only editions listed in the deck, sorted by cost and then by name. This sorted
            // order is the preview list order.
            SavedDecks.Edition[] cards = data.Editions.Where(v => deck.cards.ContainsKey(v.Card.variantId))
                .OrderBy(v => v.Card.cost).ThenBy(v => v.Card.name).ToArray();
            int count = cards.Sum(v => deck.cards[v.Card.variantId]);
            // Uses the holographic variant of the featured card as leader when the deck contains
            // it.
            string leader = deck.cards?.ContainsKey(deck.featured + "__holo") == true ? deck.featured + "__holo" : deck.featured;
            int Rarity(string rarity) => cards.Where(v => v.Card.rarity == rarity).Sum(v => deck.cards[v.Card.variantId]);
            // A deck counts as legal only with 40 copies, at most 3 Rare copies, and an edition
            // for every deck entry. All cards must also be Age of Conquest, and the leader must be
            // present. For example, 18 entries but only 17 editions loaded gives 18 != 17, so the
            // deck shows "Unable to verify" and a Reload link.
            bool legal = count == 40 && Rarity("Rare") <= 3 && deck.cards.Count == cards.Length && cards.All(v => v.Expansion == "Age of Conquest")
                && cards.Any(v => v.Card.variantId == leader);
            bool ready = !account.Busy;
            float x = pageW / 2 - 530, y = pageH / 2 - 320;
            IntroFrame(x, y, 1060, 640, "Age of Conquest   \u00b7   " + (starterIndex + 1) + " of " + items.Length,
                starterConfirm ? "Keep " + deck.name + "?" : starterPreview ? deck.name : "Choose Your Army");
            // Math.Max keeps the upper bound at 0 when no cards matched, so the clamp range never
            // inverts.
            previewIndex = Mathf.Clamp(previewIndex, 0, Math.Max(0, cards.Length - 1));
            // While previewing, the portrait follows the selected card; otherwise it shows the
            // leader.
            string shown = starterPreview && cards.Length > 0 ? cards[previewIndex].Card.variantId : leader;
            StarterPortrait(shown, Box(x + 53, y + 148, 310, 447));
            if (shown?.EndsWith("__holo") == true) Caption(Box(x + 53, y + 597, 310, 28), "Holographic", 17, Honey, TextAnchor.MiddleCenter, false, true);
            float hx = x + 398;
            if (starterConfirm)
            {
                IntroText(hx + 25, y + 176, 550, 108, "You get all 40 cards and 1,000 Gold. This is your one free starter choice. You can edit the deck later.", 20);
                // Claiming also needs the deck to be legal, not just the account to be idle.
                if (GoldAction(Box(hx + 103, y + 324, 395, 80), "Claim Free Deck", ready && legal, 24))
                    if (onboarding) account.ClaimIntro(id); else account.PickStarter(id);
                if (GalleryButton(Box(hx + 150, y + 425, 300, 44), "Back to Decks", ready, true, 16)) starterConfirm = false;
            }
            else if (starterPreview)
            {
                // Counts pages of 16, rounding up: 17 cards gives (17+15)/16 = 2 pages.
                int pages = Math.Max(1, (cards.Length + 15) / 16);
                Caption(Box(hx, y + 149, 600, 32), "40 cards   \u00b7   Select a card to inspect it", 19, Honey, TextAnchor.MiddleCenter, false, true);
                for (int n = 0; n < 16 && previewPage * 16 + n < cards.Length; n++)
                {
                    int absolute = previewPage * 16 + n;
                    Card card = cards[absolute].Card;
                    // Two columns of eight rows: n/8 picks the column and n%8 the row. For
                    // example, n = 9 lands in column 1, row 1.
                    Rect row = Box(hx + n / 8 * 302, y + 193 + n % 8 * 38, 292, 35);
                    if (absolute == previewIndex || row.Contains(MenuPointer)) Fill(row, Slate);
                    Caption(row, "  " + deck.cards[card.variantId] + " \u00d7 " + card.name + (card.HasFoil ? " (Holo)" : ""), 17,
                        absolute == previewIndex ? Honey : Ivory, TextAnchor.MiddleLeft, false, true);
                    if (MenuHit(row, true)) previewIndex = absolute;
                }
                // Changing page also moves the selection to the first card of the new page. With
                // 16 per page, page 1 selects index 16.
                if (pages > 1 && GalleryButton(Box(hx, y + 506, 150, 40), "\u2039 Previous", previewPage > 0, true, 16)) previewIndex = 16 * --previewPage;
                if (pages > 1) Caption(Box(hx + 220, y + 506, 160, 40), (previewPage + 1) + " / " + pages, 17, Honey, TextAnchor.MiddleCenter, false, true);
                if (pages > 1 && GalleryButton(Box(hx + 450, y + 506, 150, 40), "Next \u203a", previewPage + 1 < pages, true, 16)) previewIndex = 16 * ++previewPage;
                // This Back button stays enabled while busy, unlike the other controls.
                if (GalleryButton(Box(hx + 150, y + 555, 300, 44), "Back to Decks", true, true, 16)) starterPreview = false;
            }
            else
            {
                const float gap = 10f;
                // Splits 600 px among the decks with 10 px gaps. Three decks give (600-20)/3 ≈
                // 193.3 px each.
                float w = (600 - gap * (items.Length - 1)) / items.Length;
                Caption(Box(hx, y + 141, 600, 25), "Select a deck to preview it", 16, Ivory, TextAnchor.MiddleCenter, false, true);
                for (int n = 0; n < items.Length; n++)
                {
                    Rect r = Box(hx + n * (w + gap), y + 174, w, 48);
                    bool on = n == starterIndex, hot = ready && r.Contains(MenuPointer);
                    Fill(r, on ? Honey : hot ? Ivory : Brass);
                    Fill(Box(r.x + 2, r.y + 2, w - 4, 44), on ? Honey : hot ? Slate : Ink);
                    Caption(r, items[n].Value.name, 17, on ? Ink : hot ? Honey : Ivory, TextAnchor.MiddleCenter, false, on == false);
                    // Picking another deck resets the preview page and selection to its first
                    // card.
                    if (MenuHit(r, ready)) { starterIndex = n; previewPage = previewIndex = 0; }
                }
                // Any id other than iron or crimson gets the Mage description.
                string kind = id == "iron" ? "Vanguard   \u00b7   Beginner" : id == "crimson" ? "Brawler   \u00b7   Beginner" : "Mage   \u00b7   Intermediate";
                string story = id == "iron"
                    ? "Hold the front with sturdy defenders. Use health potions to keep them in play as you claim territory."
                    : id == "crimson"
                        ? "Send Brawlers forward early. Boost their attacks and weaken enemy defenders."
                        : "Combine differently named Mages to cast twice. Protect them while you build up your team.";
                Caption(Box(hx, y + 225, 600, 44), kind, 23, Honey, TextAnchor.MiddleCenter, false, true);
                IntroText(hx + 26, y + 267, 548, 83, story, 20);
                // The rarity breakdown is shown only for a legal deck. Otherwise a reload prompt
                // appears.
                Caption(Box(hx, y + 355, 600, 36), legal ? string.Format("40 cards   \u00b7   {0} Common   \u00b7   {1} Uncommon   \u00b7   {2} Rare", Rarity("Common"), Rarity("Uncommon"), Rarity("Rare")) : "Unable to verify this deck. Reload your collection.", 17, Ivory, TextAnchor.MiddleCenter, false, true);
                if (GalleryButton(Box(hx + 145, y + 398, 310, 46), "View This Deck", ready && legal, true, 18)) starterPreview = true;
                // A legal deck offers Choose, which opens the confirm state. An illegal deck
                // offers Reload instead.
                if (legal && GoldAction(Box(hx + 95, y + 454, 410, 80), "Choose " + deck.name, ready, 24)) starterConfirm = true;
                if (!legal && MenuLink(Box(hx + 140, y + 465, 320, 38), "Reload", ready)) account.ReloadDecks();
                if (MenuLink(Box(hx + 140, y + 552, 320, 40), onboarding ? "Sign Out" : "Main Menu", ready)) { section = Section.Home; if (onboarding) account.SignOut(); }
            }
            IntroStatus(y + 644);
        }

        /// <summary>
        /// An empty key shows an em dash, and hivemind has its own label. Other keys get a
        /// capitalised first letter, so "iron" becomes "Team Iron".
        /// </summary>
        static string Team(string key) => string.IsNullOrEmpty(key) ? "\u2014" :
            key == "hivemind" ? "Team Hive Mind" : "Team " + char.ToUpperInvariant(key[0]) + key.Substring(1);
        void Portrait(Rect r, string key) => TeamEmblems.Draw(r, key);
        /// <summary>
        /// Only the displayed text changes; the stored title value stays "Sun Marshal".
        /// </summary>
        static string TitleLabel(string value) => value == "Sun Marshal" ? "Kaelen the Conqueror" : value;

        void BrowseSet(string name)
        {
            EnterCollection();
            // A null name becomes an empty string. It is set after EnterCollection runs.
            pendingExpansion = name ?? "";
        }
        /// <summary>
        /// Blanks the credential fields and private note, and clears the others flag. It also drops
        /// keyboard focus so a focused text field doesn't keep its old text. The focus call runs
        /// only while a GUI event exists.
        /// </summary>
        void ClearPrivate()
        {
            currentSecret = replacement = repeat = privateNote = "";
            others = false;
            if (Event.current != null) GUI.FocusControl(null);
        }
        void ChooseTitle()
        {
            // Starts from the current title, so Save stays disabled until a different title is
            // picked.
            titleChoice = account.AccountTitle;
            titleScroll = Vector2.zero;
            account.CommanderNote = "";
            sheet = Sheet.Titles;
            ClearPrivate();
        }
        /// <summary>
        /// Resets the tab, pages, filters and history state so the journal always opens on its
        /// first tab. Then it asks the account to refresh journal data.
        /// </summary>
        void OpenJournal()
        {
            shopStyle = null;
            commanderPanel.Reset();
            section = Section.Journal;
            journalTab = historyPage = seasonPage = historyPicker = 0;
            modeFilter = "All Modes"; resultFilter = "All Results";
            historyAnchor = null;
            historyStarted = false;
            sheet = Sheet.None;
            ClearPrivate();
            account.VisitJournal();
            // The campaign is loaded from Resources only once and reused afterwards.
            if (campaign == null)
                campaign = JsonUtility.FromJson<Campaign>(Resources.Load<TextAsset>("Conquest/Campaign").text);
        }

        void JournalHeading(Rect r, string title)
        {
            Caption(Box(r.x + 24, r.y + 18, r.width - 48, 37), title, 24, Honey, TextAnchor.MiddleCenter, true, true);
            Emblem("rule", Box(r.x + 32, r.y + 55, r.width - 64, 16));
        }

        void Track(Rect r, float fraction)
        {
            Fill(r, new Color32(65, 55, 43, 255));
            // The fill width is the clamped fraction of the track. For example, 0.5 on a 200 px
            // track fills 100 px with brass and a honey top edge.
            float w = r.width * Mathf.Clamp01(fraction);
            if (w > 0) { Fill(Box(r.x, r.y, w, r.height), Brass); Fill(Box(r.x, r.y, w, 2), Honey); }
        }

        void DrawJournal()
        {
            foot = pageH - 68;
            DrawModeArt(0, pageW, pageH);
            Fill(Box(0, 0, pageW, pageH), new Color(0.010f, 0.020f, 0.040f, 0.48f));
            Emblem("conquestShade", Box(0, pageH * 0.35f, pageW, pageH * 0.65f));
            // While the inbox is visible, the popup replaces the whole journal.
            if (inboxVisible) { MenuPopup(); return; }
            // Escape first closes an open sheet, and leaves the journal only when no sheet is
            // open. The key is consumed even while busy, but nothing changes then.
            if (inspected == null && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
                if (!account.Busy) { if (sheet == Sheet.None) section = Section.Home; sheet = Sheet.None; ClearPrivate(); }
                return;
            }
            bool enabled = GUI.enabled;
            // Controls under an open sheet are disabled. Every return below restores the saved
            // GUI.enabled first.
            GUI.enabled = enabled && sheet == Sheet.None;
            MenuHeader(left - 8, pageW - left);
            MenuFooter(left - 8, pageW - left);
            // Nothing more is drawn unless this section is active and the account is ready.
            if (section != Section.Journal || !account.Ready) { GUI.enabled = enabled; return; }
            if (BackLink(Box(left, 92, 304, 48), "Back To Main Menu", true, false))
            {
                section = Section.Home;
                ClearPrivate();
                return;
            }
            StoreHeading("My Account");
            // The public profile button appears only on tab 0.
            if (journalTab == 0 && GalleryButton(Box(pageW - left - 212, 96, 210, 39), "View Public Profile", true, true, 16))
            {
                ProfileOf(Who);
                GUI.enabled = enabled;
                return;
            }
            float x = pageW / 2 - 528, y = 209 + (pageH - 720) * 0.38f;
            // Maps display position to tab id, so tab 4 is shown third. Tab 4 opens the season
            // view instead of setting journalTab.
            int[] tabMap = { 0, 1, 4, 2, 3 };
            for (int n = 0; n < 5; n++)
            {
                int actual = tabMap[n];
                Rect r = Box(pageW / 2 - 480 + n * 192, 151, 192, 42);
                bool on = actual == journalTab;
                Fill(r, on ? new Color(0.21f, 0.14f, 0.06f, 0.96f) : Ink);
                if (on) Line(r.x, r.yMax - 2, r.width, Honey);
                Caption(r, journalTabs[actual], 19, on || r.Contains(MenuPointer) ? Honey : Ivory, TextAnchor.MiddleCenter, false, true);
                if (actual > 0) Fill(Box(r.x, r.y + 10, 1, 22), Brass);
                // The current tab can't be clicked again, and switching tabs clears any private
                // input.
                if (MenuHit(r, !account.Busy && !on))
                {
                    if (actual == 4) { OpenSeason(0); seasonFromJournal = true; }
                    else { historyPicker = 0; journalTab = actual; }
                    ClearPrivate();
                }
            }
            PlayerAccount.Career p = account.Journal;
            if (p != null)
            {
                if (journalTab == 1) commanderPanel.Draw(Box(x + 28, y, 1000, 408), account, account.Commander);
                if (journalTab == 0) CareerPanel(x, y, p);
                if (journalTab == 2) HistoryPanel(x, y, p);
                if (journalTab == 3) SettingsPanel(y, p);
            }
            // Shows "Updating…" while busy, then the private note if one is set, and otherwise the
            // account status.
            string note = account.Busy ? "Updating\u2026" : privateNote == "" ? account.Status ?? "" : privateNote;
            Caption(Box(x + 85, y + 410, 886, 30), note, 15, Ivory, TextAnchor.MiddleCenter, false, true);
            // Retry appears when any journal part is missing or cleared is negative. It resets
            // historyStarted so history loads again.
            if (p == null || p.record == null || p.access == null || p.email == null || account.Standings == null || p.cleared < 0)
                if (MenuLink(Box(x + 971, y + 410, 85, 30), "Retry", !account.Busy))
                {
                    historyStarted = false;
                    account.VisitJournal();
                }
            GUI.enabled = enabled;
            // The sheet is drawn after GUI.enabled is restored, so it stays interactive above the
            // disabled page.
            if (sheet != Sheet.None) { JournalSheet(p, note); return; }
            // The inactivity bar is drawn only on the profile tab, and only when no sheet is open.
            if (p != null && journalTab == 0) RankInactivity(Box(x + 530, y + 100, 480, 23));
        }

        void TitlePicker(float x, float y)
        {
            // Draws nothing when the commander has no title options.
            CommanderTitleOption[] titles = account.Commander?.titleOptions;
            if (titles == null) return;
            Caption(Box(x + 36, y + 72, 792, 30), "Your title appears beneath your name and can be paired with any avatar.", 17, Ivory, TextAnchor.MiddleCenter, false, true);
            var groups = titles.GroupBy(o => o.group).ToArray();
            Rect viewport = Box(x + 38, y + 118, 788, 398);
            // Each group needs 44 px plus 52 px per row of three, rounding up. A group of 7 gives
            // 44 + 3×52 = 200. The loop below advances yy by the same 34 + rows×52 + 10.
            int content = groups.Sum(g => 44 + ((g.Count() + 2) / 3) * 52);
            titleScroll = GUI.BeginScrollView(viewport, titleScroll, Box(0, 0, 756, content));
            int yy = 0;
            foreach (var group in groups)
            {
                Caption(Box(0, yy, 756, 32), group.Key, 18, Honey, TextAnchor.MiddleCenter, true, true);
                yy += 34;
                int count = 0;
                foreach (var option in group)
                {
                    // Tiles sit three per row at 252 px spacing, in scroll-content coordinates.
                    Rect tile = Box((count % 3) * 252 + 3, yy + (count / 3) * 52, 246, 45);
                    bool on = titleChoice == option.name;
                    // Inside the scroll view the mouse position is in content coordinates,
                    // matching the tile rects.
                    Fill(tile, on ? Honey : tile.Contains(Event.current.mousePosition) ? Brass : Muted);
                    Fill(Box(tile.x + 2, tile.y + 2, 242, 41), on ? new Color(.19f, .13f, .06f) : Ink);
                    Caption(tile, TitleLabel(option.name), 16, on ? Honey : Ivory, TextAnchor.MiddleCenter, false, true);
                    if (MenuHit(tile, !account.Busy)) titleChoice = option.name;
                    count++;
                }
                yy += ((count + 2) / 3) * 52 + 10;
            }
            GUI.EndScrollView();
            DeckScrollRail(viewport, content, titleScroll.y);
            string preview = account.CommanderNote;
            // A commander note, when present, replaces the name and title preview.
            Caption(Box(x + 32, y + 525, 800, 32), string.IsNullOrEmpty(preview) ? account.Name + "   \u00b7   " + TitleLabel(titleChoice) : preview, 18, Honey, TextAnchor.MiddleCenter, false, true);
            // Save is enabled only when the choice differs from the saved title. On success it
            // closes the sheet and sets a private confirmation note.
            if (GoldAction(Box(x + 292, y + 564, 280, 50), "Save Title", !account.Busy && titleChoice != account.AccountTitle, 24))
                account.SaveCommanderTitle(titleChoice, () => { sheet = Sheet.None; privateNote = "Commander Title saved."; });
        }
    }
}
