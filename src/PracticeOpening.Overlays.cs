/*
 * Draws the main menu's IMGUI overlays and the helpers they share. JournalSheet is a modal whose
 * content is chosen by the shared `sheet` field: cosmetic pickers, a match recap, the match deck
 * list, or email and password change forms. RecoveryForm runs the two-step password reset, keyed
 * on `codeSent`. MenuKeys turns the open menu state into a named GridKeys plane, then closes one
 * layer per Escape press. Drawing helpers share the `menuArt` texture cache and the lazily created
 * `menuSerif` font, and DrawStartup decides when a loading screen replaces the whole menu.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening
    {
        /// <summary>
        /// Dims the page, then centres a frame sized by sheet kind. Pickers are 864×664. The recap
        /// is 590 wide and 388 tall with no detail, 458 with detail, or 644 when detail has two or
        /// more totals. Every other sheet is 590×478. For example, a 1280-wide page gives x = (1280
        /// − 590) / 2 = 345.
        /// </summary>
        private void JournalSheet(PlayerAccount.Career c, string note)
        {
            Fill(Box(0, 0, pageW, pageH), new Color(0, 0, 0, .82f));
            bool picker = sheet == Sheet.Avatar || sheet == Sheet.Fields || sheet == Sheet.Backs ||
                sheet == Sheet.Titles, recap = sheet == Sheet.Match, mail = sheet == Sheet.Mail;
            float x, width = picker ? 864 : 590,
                height = picker ? 664 : recap ? (detail != null && detail.totals?.Length >= 2 ? 644 : detail == null ? 388 : 458) : 478;
            x = (pageW - width) / 2;
            float top = (pageH - height) / 2;
            Rect window = Box(x, top, width, height);
            Emblem("deckFrame", window);
            JournalHeading(window, sheet == Sheet.Titles ? "Choose Your Commander Title" :
                sheet == Sheet.Fields ? "Choose Your Battlefield" : sheet == Sheet.Backs ? "Choose Your Card Back" :
                picker ? "Choose Your Avatar" : recap ? "Match Details" : sheet == Sheet.Deck ? "Your Match Deck" : mail ? "Change Email" : "Change Password");
            // The close button is disabled while the account is busy. Closing wipes the typed
            // secrets and stops drawing for this frame.
            if (MenuLink(Box(window.xMax - 73, top + 14, 49, 48), "\u00d7", !account.Busy))
            {
                sheet = Sheet.None; ClearPrivate();
                return;
            }
            // Title, back and battlefield pickers draw their own bodies inside the frame and
            // heading already drawn above.
            if (sheet == Sheet.Titles)
            {
                TitlePicker(x, top);
                return;
            }
            if (sheet == Sheet.Backs || sheet == Sheet.Fields)
            {
                BackPicker(x, top, sheet == Sheet.Fields);
                return;
            }
            if (sheet == Sheet.Deck)
            {
                // The recap only offers this sheet when detail.deck has entries and account.Decks
                // is set, and this block relies on that.
                var played = detail; string[] list = played.deck;
                // Collapses duplicate ids into one row with a count, so ["a","b","a"] becomes
                // (a,2),(b,1). The edition is null when the card is not among the player's picks,
                // and rows with a null name sort first.
                var groups = list.GroupBy(id => id).Select(g =>
                 {
                     var edition = account.Decks?.Editions.FirstOrDefault(p => p.Card.variantId == g.Key);
                     return (id: g.Key, n: g.Count(), e: edition);
                 }).OrderBy(g => g.e?.Card.name).ToArray();
                Rect listBox = Box(x + 36, top + 79, width - 72, 301);
                // Rows are 44 apart and 40 tall, leaving a 4-pixel gap. The content is 28 narrower
                // than the box, leaving room for the rail drawn by DeckScrollRail.
                archiveScroll = GUI.BeginScrollView(listBox, archiveScroll, Box(0, 0, listBox.width - 28, groups.Length * 44));
                foreach (var group in groups.Select((item, i) => (item, i)))
                {
                    var item = group.item; Rect row = Box(0, group.i * 44, listBox.width - 30, 40);
                    // Falls back to the raw id when no edition is known. Such rows are disabled;
                    // the others open InspectVariants with the whole deck list.
                    if (GalleryButton(row, (item.e?.Card.name ?? item.id) + "   ·   " + item.e?.Finish + "   ×" + item.n,
                        item.e != null)) InspectVariants(item.id, list);
                }
                GUI.EndScrollView();
                DeckScrollRail(listBox, groups.Length * 44, archiveScroll.y);
                // Returns to the recap instead of closing, as Escape does.
                if (MenuLink(Box(x + 145, top + 394, 300, 42), "‹  Back to Match", true)) sheet = Sheet.Match;
                return;
            }
            string Best(string id) => string.IsNullOrWhiteSpace(id) ? "—" : id;
            // Lays choices out five per row, 109 each, under a 36-pixel heading. Count 6 gives 36
            // + (10 / 5) × 109 = 254. Count 0 gives 0, so empty sections take no space.
            int Height(int count) => count == 0 ? 0 : 36 + (count + 4) / 5 * 109;
            if (recap)
            {
                // selectedMatch supplies the summary lines. detail may be null and only adds
                // territory, totals and the deck.
                var match = selectedMatch;
                Caption(Box(x + 35, top + 80, width - 70, 39), match.Result + (match.ByForfeit ? " by Forfeit" : ""), 27,
                    ResultColor(match), TextAnchor.MiddleCenter, true);
                Caption(Box(x + 27, top + 132, 228, 34), match.Self ?? account.Name, 22, new Color32(100, 188, 255, 255), TextAnchor.MiddleCenter);
                Caption(Box(x + 255, top + 132, 80, 34), "vs", 17, Ivory, TextAnchor.MiddleCenter);
                Caption(Box(x + 335, top + 132, 228, 34), match.Opponent, 22,
                    new Color32(255, 135, 118, 255), TextAnchor.MiddleCenter);
                // Turns underscores into spaces and capitalises the first letter, so "time_out"
                // shows as "Time out". A null or empty reason leaves just the mode.
                string reason = (match.finish_reason ?? "").Replace('_', ' ');
                Caption(Box(x + 24, top + 178, width - 48, 30),
                    match.Mode + (reason.Length > 0 ? "  ·  " + char.ToUpperInvariant(reason[0]) + reason.Substring(1) : ""), 19, Honey, TextAnchor.MiddleCenter);
                string duration = "";
                // Duration appears only when started_at parses and End is not earlier. 125 seconds
                // shows as "2m 5s", with minutes truncated by the int cast.
                if (DateTimeOffset.TryParse(match.started_at, out var started) && match.End >= started)
                {
                    var span = match.End - started; duration = "  ·  " + (int)span.TotalMinutes + "m " + span.Seconds + "s";
                }
                Caption(Box(x + 24, top + 216, width - 48, 30),
                    match.rounds + (match.rounds == 1 ? " Turn" : " Turns") + duration +
                    (match.Delta.HasValue ? "  ·  " + match.Honor + " Honor" : ""), 18, Ivory, TextAnchor.MiddleCenter);
                // An End of MinValue is treated as unknown and leaves this line blank.
                Caption(Box(x + 24, top + 251, width - 48, 30),
                    match.End == DateTimeOffset.MinValue ? "" : match.End.LocalDateTime.ToString("MMMM d, yyyy  ·  h:mm tt"), 16, Ivory, TextAnchor.MiddleCenter);
                // A negative territory means none was recorded. The value is the player's share:
                // 62 prints "62% … 38%" and paints 494 × 0.62 ≈ 306 pixels blue over the red bar.
                if (detail?.territory >= 0)
                {
                    int mine = Mathf.Clamp(detail.territory, 0, 100);
                    Caption(Box(x + 48, top + 295, 494, 26), mine + "%     ·     Final Territory     ·     " + (100 - mine) + "%", 18, Ivory, TextAnchor.MiddleCenter);
                    Fill(Box(x + 48, top + 327, 494, 7), new Color32(243, 139, 114, 255));
                    if (mine > 0) Fill(Box(x + 48, top + 327, 494 * mine / 100f, 7), new Color32(100, 188, 255, 255));
                }
                // totals[0] fills the player's column and totals[1] the opponent's. The 644-pixel
                // height was reserved for these five rows.
                if (detail?.totals?.Length >= 2)
                {
                    var mine = detail.totals[0]; var theirs = detail.totals[1];
                    if (mine != null && theirs != null)
                    {
                        Row(0, "Units deployed", mine.deployed + "", theirs.deployed + "");
                        Row(1, "Units defeated", mine.defeated + "", theirs.defeated + "");
                        Row(2, "Damage dealt", mine.damage + "", theirs.damage + "");
                        Row(3, "Healing", mine.healing + "", theirs.healing + "");
                        Row(4, "MVP", Best(mine.best), Best(theirs.best));
                    }
                }
                // The button sits relative to the chosen height so it tracks each recap size. It
                // opens the deck list only when there is one to show.
                bool saved = detail?.deck?.Length > 0 && account.Decks != null;
                if (GoldAction(Box(x + 155, top + height - 86, 280, 49), saved ? "View My Deck" : "Done", true))
                    sheet = saved ? Sheet.Deck : Sheet.None;
                return;
            }
            if (picker)
            {
                Rect area = Box(x + 36, top + 76, width - 72, 474);
                // avatarCount starts at 1 for the always-present Current Rank entry. Owned gifts
                // with a nonzero level count as unlocked, and level 0 counts as purchased.
                int avatarCount = 1, backCount = 0;
                foreach (var gift in pickerGifts)
                    if (gift.Owned(account.Commander)) { if (gift.level != 0) avatarCount++; else backCount++; }
                int teamHeight = Height(teams.Length), avatarHeight = Height(avatarCount), backHeight = Height(backCount);
                // The scroll content height is the sum of the three section heights, and each of
                // the five columns is a fifth of the inner width.
                float height2 = teamHeight + avatarHeight + backHeight, width2 = area.width - 28, cell = width2 / 5;
                portraitScroll = GUI.BeginScrollView(area, portraitScroll, Box(0, 0, width2, height2));
                int y = 0;
                Caption(Box(0, 0, width2, 32), "Traits", 19, Honey, TextAnchor.MiddleCenter);
                for (int i = 0; i < teams.Length; i++)
                    GiftChoice(i, teams[i], Team(teams[i]).Substring(5), true, ref y, cell);
                // GiftChoice advances y by ref within a section. After each section y jumps by the
                // precomputed height, so the layout matches height2.
                y += teamHeight;
                for (int pass = 0; pass < 2; pass++)
                {
                    // Pass 0 always runs because avatarCount is at least 1. Pass 1 is skipped when
                    // no purchased gifts are owned.
                    if (pass == 0 ? avatarCount != 0 : backCount != 0)
                    {
                        Caption(Box(0, y, width2, 32), pass == 0 ? "Unlocked" : "Purchased", 19, Honey, TextAnchor.MiddleCenter);
                        int i = 0;
                        if (pass == 0) GiftChoice(i++, "current-rank", "Current Rank", false, ref y, cell);
                        foreach (var gift in pickerGifts)
                            if ((gift.level == 0 == (pass == 1)) && gift.Owned(account.Commander))
                                GiftChoice(i++, gift.id, gift.name, false, ref y, cell);
                        y += Height(i);
                    }
                }
                GUI.EndScrollView();
                DeckScrollRail(area, height2, portraitScroll.y);
                // The commander's avatar wins when set; otherwise the career's avatar is used.
                // Save is enabled only for a different choice, and success closes the sheet.
                string currentAvatar = string.IsNullOrEmpty(account.Commander?.avatar) ? c.access.avatar : account.Commander.avatar;
                if (GoldAction(Box(x + 307, top + 564, 250, 50), "Save Avatar", !account.Busy && chosen != currentAvatar, 24))
                    account.SetAvatar(chosen, () => sheet = Sheet.None);
            }
            else
            {
                float infoX = x + 117;
                // currentSecret, replacement and repeat are the same fields RecoveryForm uses, so
                // ClearPrivate wipes both forms. Only password entries are masked.
                PrivateField(infoX, top + 88, "Current Password", ref currentSecret, true);
                PrivateField(infoX, top + 163, mail ? "New Email" : "New Password", ref replacement, !mail);
                PrivateField(infoX, top + 238, mail ? "Confirm Email" : "Confirm Password", ref repeat, !mail);
                if (mail)
                {
                    Caption(Box(x + 25, top + 311, width - 50, 30), "Check both inboxes for confirmation instructions.", 16, Ivory, TextAnchor.MiddleCenter);
                }
                else
                {
                    Rect check = Box(infoX, top + 311, 356, 31);
                    // The toggle is locked while busy. Its value is sent with the password change.
                    if (MenuHit(check, !account.Busy)) others = !others;
                    Caption(check, (others ? "[×]   " : "[  ]   ") + "Sign out of other devices", 17, others ? Honey : Ivory);
                }
                if (GoldAction(Box(x + 145, top + 357, 300, 53), mail ? "Change Email" : "Change Password", !account.Busy, 24))
                {
                    // Clears the old message first so a stale note does not survive a new attempt.
                    privateNote = "";
                    // Checks run in order: empty current password or blank new value, then an
                    // exact mismatch, then for email a missing "@" or a match with c.email
                    // ignoring case and outer spaces. Only input that passes all of them goes to
                    // UpdateLogin, whose result string becomes the note.
                    if (currentSecret == "" || replacement.Trim() == "") privateNote = "Complete all fields.";
                    else if (replacement != repeat) privateNote = "The entries do not match.";
                    else if (mail && (!replacement.Contains("@") || replacement.Trim().Equals(c.email,
                        StringComparison.OrdinalIgnoreCase))) privateNote = "Enter a different valid email address.";
                    else account.UpdateLogin(mail, currentSecret, replacement, others, result => privateNote = result);
                }
            }
            // Only the picker and login forms reach this footer; every other sheet returned
            // earlier.
            Caption(Box(x + 26, top + height - 47, width - 52, 28), note, 15, Honey, TextAnchor.MiddleCenter);

            // One totals row of the recap, in the 644-unit window below the territory bar: the
            // player's figure in blue, the measure, and the opponent's figure in red.
            void Row(int i, string label, string mine, string theirs)
            {
                float at = top + 345 + i * 40;
                Caption(Box(x + 48, at, 120, 36), mine, 19, new Color32(100, 188, 255, 255), TextAnchor.MiddleCenter);
                Caption(Box(x + 168, at, 254, 36), label, 17, Honey, TextAnchor.MiddleCenter);
                Caption(Box(x + 422, at, 120, 36), theirs, 19, new Color32(255, 135, 118, 255), TextAnchor.MiddleCenter);
            }
            // One picker tile, five to a row of 109 under the section's 36-unit heading. Tiles
            // place themselves by index from the section top y, which the caller moves on by the
            // section's height; a click only sets the pending choice.
            void GiftChoice(int index, string id, string label, bool team, ref int y, float cell)
            {
                Rect tile = Box(index % 5 * cell + 3, y + 36 + index / 5 * 109, cell - 6, 103);
                bool on = chosen == id;
                Fill(tile, on ? Honey : tile.Contains(Event.current.mousePosition) ? Brass : Faint);
                Fill(InsideBorder(tile), on ? new Color(.19f, .13f, .06f) : Ink);
                Rect picture = Box(tile.center.x - 31, tile.y + 6, 62, 62);
                if (team) TeamEmblems.Draw(picture, id); else CommanderPanel.Portrait(picture, id);
                Caption(Box(tile.x + 3, tile.y + 70, tile.width - 6, 28), label, 14, on ? Honey : Ivory, TextAnchor.MiddleCenter);
                if (MenuHit(tile, !account.Busy)) chosen = id;
            }
        }
        private void PrivateField(float x, float y, string label, ref string value, bool secret)
        {
            Caption(Box(x, y, 356, 25), label, 17, Ivory);
            Rect fieldRect = Box(x, y + 28, 356, 39);
            Fill(fieldRect, Slate);
            Line(x, fieldRect.yMax - 1, 356, Brass);
            var style = new GUIStyle(CollectionInput) { padding = new RectOffset(12, 12, 0, 0) };
            // Password fields allow 200 characters and email fields 254.
            value = GridKeys.Field(fieldRect, value, secret ? 200 : 254, style, null, secret);
        }
        /// <summary>
        /// Has two steps keyed on codeSent: first the email, then the emailed code, which goes into
        /// currentSecret, plus the new password twice.
        /// </summary>
        private void RecoveryForm(float x, float y, bool submit)
        {
            if (!codeSent)
            {
                var message = Letter(19, MenuSerif, TextAnchor.MiddleCenter);
                message.normal.textColor = Ivory;
                GUI.Label(Box(x, y + 112, 400, 65), "Enter your account email to receive a one-time recovery code.", message);
                Input(x, y + 192, "Email", ref email, false);
            }
            else
            {
                Input(x, y + 99, "Recovery code from your email", ref currentSecret, false);
                Input(x, y + 176, "New password", ref replacement, true);
                Input(x, y + 253, "Confirm password", ref repeat, true);
            }
            // The action button moves down in the second step to clear the extra field.
            float action = y + (codeSent ? 326 : 280);
            if (SubmitLogin(Box(x + 45, action, 310, 56), codeSent ? "Reset Password" : "Send Code", submit))
            {
                validation = "";
                // The email only needs to contain "@". The request's callback moves the form to
                // step two.
                if (!codeSent && email.Contains("@")) account.Recover(email, () =>
                {
                    codeSent = true; validation = "Check your inbox for the recovery code.";
                });
                else if (!codeSent) validation = "Enter your email address.";
                else if (currentSecret.Trim() == "" || replacement == "" || replacement != repeat)
                    validation = "Enter the code and matching passwords.";
                else account.ResetLogin(email, currentSecret, replacement, () =>
                {
                    // A successful reset leaves recovery and wipes every secret field before
                    // showing the login prompt.
                    recovering = false; ClearPrivate(); validation = "Password changed. Log in with your new password.";
                });
            }
            if (AuthLink(Box(x, action + 56, 400, 31), "‹  Back to Login"))
            {
                recovering = false; ClearPrivate(); validation = "";
            }
        }
        /// <summary>
        /// Passed to the exit confirmation from Home so unsaved deck drafts are mentioned.
        /// </summary>
        internal string ExitWarning => DraftPending ? "Unsaved deck changes will be lost." : "";
        /// <summary>
        /// Returns true when GridKeys.Begin reports true or a key is consumed here. Returns false
        /// to leave the key to normal drawing.
        /// </summary>
        private bool MenuKeys()
        {
            string layer;
            // The intro and starter-deck flow takes over keys first. Its plane name includes the
            // step and both flags, so each state is its own plane.
            if (account.ShowIntro || account.Ready && account.Decks?.Starters?.Length > 0 &&
                (section == Section.Collection || section == Section.Decks || section == Section.Ranked || section == Section.Friends))
            {
                if (GridKeys.Begin("intro." + account.IntroStep + "." + starterConfirm + "." + starterPreview, account.Ready, false))
                    return true;
                if (!GridKeys.Down(KeyCode.Escape)) return false;
                // Escape backs out one level at a time: confirm, then preview, then the exit
                // prompt during the intro, otherwise Home.
                if (starterConfirm) starterConfirm = false;
                else if (starterPreview) starterPreview = false;
                else if (account.ShowIntro) CourtSettings.ConfirmExit("");
                else section = Section.Home;
                GridKeys.Consume();
                return true;
            }
            // Picks the innermost open layer, so opening any overlay changes the plane name. A
            // journal showing the Deck sheet on tab 0 gives "journalDeck0", and a collection with
            // the rename box open gives "rename".
            if (inspected != null) layer = "inspect";
            else if (inboxVisible) layer = "inbox";
            else if (ReceiptVisible) layer = "receipt";
            else if (!account.Ready) layer = "login";
            else layer = section switch
            {
                Section.Collection => deckStyleId != null ? "style" : libraryList && renameText == null && !deletePrompt
                    ? "library" : renameText != null ? "rename" : deletePrompt || discardPrompt ? "confirm"
                    : analysis ? "analysis" : openFacet >= 0 ? "facet" + openFacet : filtersOpen ? "filters" : deckPicker ? "picker"
                    : deckOptions ? "options" : editing ? "editor" : "cards",
                Section.Shop => payment != null ? "purchase" : contents ? "contents" : oddsPage >= 0 ? "odds"
                    : deliveredOffer != null ? "delivery" : account.ShowPayment ? "checkout" : "shop" + shopTab,
                Section.Journal => "journal" + sheet + journalTab,
                Section.Conquest => "story" + campaignPage,
                Section.Packs => opening != null ? "opening" : reveal != null ? "receiptPack" : "packs",
                _ => section.ToString(),
            };
            string plane = "menu." + layer;
            if (GridKeys.Begin(plane, account.Ready, inspected == null && section != Section.Journal && section != Section.Packs &&
                section != Section.Decks && section != Section.Ranked && !account.SetupNeeded))
                return true;
            // With an inspected card, the inbox or a receipt open, this method stops after Begin
            // and handles neither search nor Escape.
            if (inspected != null || inboxVisible || ReceiptVisible) return false;
            // The search shortcut focuses FindCards only on the plain card grid. It consumes the
            // key but returns false so the frame still draws.
            if (GridKeys.Search && !libraryList && deckStyleId == null && section == Section.Collection && account.Ready &&
                !filtersOpen && openFacet < 0 && renameText == null && !analysis && !deletePrompt && !discardPrompt)
            { GridKeys.Focus("FindCards"); GridKeys.Consume(); return false; }
            // Each Escape closes exactly one layer, innermost first. Branches that end up changing
            // nothing, such as a queue already matched, still consume the key.
            if (!GridKeys.Down(KeyCode.Escape)) return false;
            if (section == Section.Shop && artPreview) artPreview = false;
            else if (section == Section.Journal && (sheet == Sheet.Backs || sheet == Sheet.Fields) && choosingScope)
                choosingScope = false;
            else if (section == Section.Journal && sheet == Sheet.None && journalTab == 1 && commanderPanel.Back())
            { GridKeys.Consume(); return true; }
            else if (section == Section.Journal && sheet == Sheet.None && historyPicker != 0) historyPicker = 0;
            else if (!account.Ready)
            {
                // Leaving recovery or signup resets every login-form flag, including codeSent, and
                // drops keyboard focus. On the plain login screen Escape asks to exit.
                if (recovering || signup)
                {
                    showPassword = recovering = signup = codeSent = false; ClearPrivate();
                    validation = password = "";
                    GUI.FocusControl(null);
                }
                else CourtSettings.ConfirmExit("");
            }
            else if (section == Section.Home) CourtSettings.ConfirmExit(ExitWarning);
            else if (section == Section.Queue && !queueFailed)
            { if (matchedCode == null && !cancelPending) CancelRankedSearch(); }
            else if (section == Section.Collection)
            {
                // Follows the same innermost-first order as the layer names above, and the rename
                // box also releases focus.
                if (renameText != null) { renameText = null; GUI.FocusControl(null); }
                else if (deletePrompt || discardPrompt) deletePrompt = discardPrompt = false;
                else if (analysis) analysis = false;
                else if (openFacet >= 0) openFacet = -1;
                else if (filtersOpen) filtersOpen = false;
                else if (deckPicker || deckOptions) deckPicker = deckOptions = false;
                else if (deckStyleId != null) { if (!account.Busy) deckStyleId = null; }
                else if (overviewMenu != null) overviewMenu = null;
                else if (editing) { SwitchGallery(); libraryList = true; }
                else return false;
            }
            else if ((section == Section.Decks || section == Section.Difficulty ||
                section == Section.Conquest && campaignPage == CampaignPage.Army) && inspecting) inspecting = false;
            else if (section == Section.Conquest && campaignPage != CampaignPage.Army && campaignPage != CampaignPage.Overview)
            { if (!storyBusy) ShowCampaignPage(CampaignPage.Overview); }
            else if (section == Section.Journal && sheet == Sheet.Deck) sheet = Sheet.Match;
            else return false;
            GridKeys.Consume();
            return true;
        }
        /// <summary>
        /// Arrow paging is ignored when the caller says no page exists, when the GUI is disabled,
        /// or while a text field has focus.
        /// </summary>
        private static bool PageKey(bool next, bool available)
        {
            if (!available || !GUI.enabled || GridKeys.Typing || !GridKeys.Down(next ? KeyCode.RightArrow : KeyCode.LeftArrow)) return false;
            GridKeys.Consume();
            return true;
        }
        private void Emblem(string id, Rect r, Color? tint = null)
        {
            // Loads each image once and caches even a missing one, so a failed lookup is not
            // retried every frame. "gem" maps to Shop/gems and "deckFrame" to MainMenu/dailyFrame.
            if (!menuArt.TryGetValue(id, out var picture)) menuArt[id] = picture = Resources.Load<Texture2D>(
                id == "gem" ? "Shop/gems" : "MainMenu/" + (id == "deckFrame" ? "dailyFrame" : id));
            GUI.color = tint ?? Color.white;
            // Frames, rules and button plates stretch to the rect, while other images keep their
            // aspect ratio.
            if (picture) MacInterface.DrawTexture(r, picture, id == "deckFrame" || id == "conquestShade" || id == "claim" || id == "claimHover" ||
                id == "claimInactive" || id == "divider" || id == "sideLine" || id == "rowFade" || id == "panel" || id == "rim" || id == "rule" ? ScaleMode.StretchToFill : ScaleMode.ScaleToFit, true);
            // Resets the tint so later GUI drawing is not coloured.
            GUI.color = Color.white;
        }
        /// <summary>
        /// Static, so the card inspector can caption from the battle as well. The colour defaults
        /// to Ivory; caps and wide headings take the display face, unless a heading font is given.
        /// Controls text follows the player's menu text step, and fit shrinks it to the width.
        /// </summary>
        private static void Caption(Rect r, string value, int size, Color? color = null, TextAnchor align = TextAnchor.MiddleLeft, bool caps = false, bool shadow = true,
            bool controls = true, bool wide = false, bool fit = true, Font heading = null)
        {
            Font face = heading ?? (caps || wide ? title : menuSerif);
            // Single-line text containing menu numbers goes to NumberedCaption. Other text drops
            // one point at a time until it fits the width, stopping at 12.
            if (controls) size = CourtSettings.MenuSize(size, r.height);
            if (HasMenuNumber(value) && !value.Contains("\n"))
            {
                NumberedCaption(r, value, size, color ?? Ivory, align, face, true); return;
            }
            var style = Letter(size, face, align);
            var measure = new GUIContent(value ?? "");
            while (fit && size > 12 && style.CalcSize(measure).x > r.width) style = Letter(--size, face, align);
            style.normal.textColor = Color.black;
            // A black copy offset one pixel down and right forms the shadow under the coloured
            // text.
            if (shadow) GUI.Label(Box(r.x + 1, r.y + 1, r.width, r.height), measure, style);
            style.normal.textColor = color ?? Ivory;
            GUI.Label(r, measure, style);
        }
        /// <summary>
        /// An invisible GridKeys button. When disabled it returns false without creating the
        /// button.
        /// </summary>
        private bool MenuHit(Rect r, bool enabled = true) => enabled && GridKeys.Button(r, GUIContent.none, GUIStyle.none);
        private bool ClaimButton(Rect r, string label, bool enabled)
        {
            // Ensures the serif font exists even when this is the first menu text drawn.
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            bool hover = enabled && r.Contains(MenuPointer);
            // The plate image and text colour follow three states: disabled, hovered under
            // MenuPointer, or idle.
            Emblem(!enabled ? "claimInactive" : hover ? "claimHover" : "claim", r);
            Caption(Box(r.x + 17, r.y, r.width - 34, r.height), label, 17,
                !enabled ? Muted : hover ? Ivory : Honey, TextAnchor.MiddleCenter);
            return MenuHit(r, enabled);
        }
        private void MenuBadge(float x, float y, int count, bool dot = false)
        {
            if (count <= 0) return;
            // A single count drawn as a dot is 11 pixels and shows no number. Counts over 99 use a
            // 32-pixel badge reading "99+", and others use 24 pixels.
            float size = dot && count == 1 ? 11 : count > 99 ? 32 : 24;
            // A dark disc 4 pixels larger sits behind the badge as an outline.
            Emblem("dot", Box(x - size / 2 - 2, y - size / 2 - 2, size + 4, size + 4), Ink);
            Rect badge = Box(x - size / 2, y - size / 2, size, size);
            Emblem("dot", badge, Honey);
            if (size > 11) NumberedCaption(badge, count > 99 ? "99+" : count + "", 15, Ink, TextAnchor.MiddleCenter, MenuNumbers, false);
        }
        /// <summary>
        /// Returns true when it drew a full-screen loading view, meaning the menu should not draw
        /// this frame.
        /// </summary>
        private bool DrawStartup()
        {
            string message;
            if (account.OpeningMenu) message = account.Ready ? "Loading your collection…" : "Connecting…";
            else
            {
                // Logging out drops any deferred store visit and the rewards wait.
                if (!account.Ready) { pendingStore = null; waitingForRewards = false; return false; }
                if (section != Section.Home || inboxVisible || pendingStore != null) return false;
                // Starts loading the daily rewards once, when decks are loaded and nothing else is
                // running. waitingForRewards records whether that made the account busy.
                if (account.Decks != null && !NeedsDailySetup && account.Daily == null && nextHomeDaily == 0 && !account.Busy)
                {
                    CurrentDaily();
                    waitingForRewards = account.Busy;
                }
                // The loading screen stays up only while that request keeps the account busy.
                // After that the flag clears and the menu returns.
                if (waitingForRewards && account.Busy) message = "Loading daily rewards…";
                else { waitingForRewards = false; return false; }
            }
            MacInterface.DrawTexture(Box(-8, -4, pageW + 16, pageH + 8), room, ScaleMode.ScaleAndCrop, true);
            MenuLoading(message);
            return true;
        }
        private void MenuLoading(string message)
        {
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            Fill(Box(0, 0, pageW, pageH), new Color(0.015f, 0.032f, 0.06f, 0.82f));
            float centerX = pageW * 0.5f, centerY = pageH * 0.5f;
            MacInterface.DrawTexture(Box(centerX - 210, centerY - 128, 420, 154), logo,
                ScaleMode.ScaleToFit, true);
            Caption(Box(centerX - 240, centerY + 39, 480, 36), message, 21, Ivory, TextAnchor.MiddleCenter);
            Fill(Box(centerX - 160, centerY + 91, 320, 4), Brass);
            // The highlight swings ±120 on unscaled time, about every 2.4 seconds, so it keeps
            // moving when the game is paused. Its 80-pixel width keeps it inside the 320-pixel
            // track, since 120 + 40 = 160.
            float offset = 120 * Mathf.Sin(Time.unscaledTime * 2.6f);
            Fill(Box(centerX + offset - 40, centerY + 91, 80, 4), Honey);
            Fill(Box(centerX + offset - 16, centerY + 92, 32, 2), Ivory);
        }
        private void OpenStorePage(Section destination)
        {
            // While a request is running, the destination is remembered in pendingStore instead of
            // opening, and DrawStartup stays out of the way meanwhile.
            if (account.Busy)
            { pendingStore = destination; return; }
            // Packs open the inventory view, and every other destination opens the shop.
            if (destination == Section.Packs) { EnterInventory(); return; }
            EnterShop();
        }
    }
}
