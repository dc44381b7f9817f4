/*
 * Draws the game's main menu as immediate-mode GUI, redrawn on every event, with Home as the entry
 * point. Home draws a notifications popup when the inbox is open. Otherwise it draws the header,
 * then either the home body or the play menu, then the footer. Shared fields carry state between
 * frames: the current section, inbox and report flags, scroll positions and a pending store
 * request. Notices count as unread by comparing a version string with the value stored in
 * PlayerPrefs under a per-owner key, so opening the inbox marks everything read.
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
        /// Runs once per IMGUI event, so each early return below skips the header, body and footer
        /// for that event only.
        /// </summary>
        void Home()
        {
            // The serif font is built on first use from the listed OS fonts, with `reading` as the
            // fallback when the call yields null; DrawRankTitle repeats this so either method may
            // run first.
            if (!menuSerif)
                menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            // While the inbox is open only the popup is drawn, so no header or footer link
            // underneath can take a click.
            if (inboxVisible)
            {
                MenuPopup();
                return;
            }
            // `foot` is the top of the 68-pixel footer band; HomeBody anchors its right-hand
            // panels to it, so it must be set before HomeBody runs.
            foot = pageH - 68f;
            float menuLeft = left - 8f;
            float right = pageW - left;
            // Centres a 720-pixel-tall layout and moves 116 pixels down; for example pageH 1080
            // gives (1080 - 720) * 0.5 + 116 = 296.
            float rowY = (pageH - 720f) * 0.5f + 116f;
            // A store or packs request waits here across frames. While the account is busy only a
            // loading message shows. Once idle, the request is cleared and the page opens only if
            // deck data has arrived; otherwise the normal menu draws and the request is dropped.
            if (pendingStore is Section waiting)
            {
                if (account.Busy)
                {
                    MenuLoading(waiting == Section.Packs ? "Opening My Packs…" : "Opening Store…");
                    return;
                }
                pendingStore = null;
                if (account.Decks != null)
                {
                    OpenStorePage(waiting);
                    return;
                }
            }
            // Set on Repaint only, so the music flag changes once per drawn frame rather than on
            // every input event.
            if (Event.current.type == EventType.Repaint)
                Soundtrack.SetMenuReady(true);
            // Store and Community stay disabled until deck data has loaded.
            var available = account.Decks != null;
            MenuHeader(menuLeft, right);
            if (section == Section.Modes)
                PlayMenu(menuLeft, rowY);
            else
                HomeBody(menuLeft, right, rowY, available);
            MenuFooter(menuLeft, right);
        }

        /// <summary>
        /// Lays rank, optional level and title out left to right as 25-pixel captions, each
        /// measured with CalcSize plus 2 pixels and separated by 18-pixel dot cells.
        /// </summary>
        void DrawRankTitle(Rect area)
        {
            if (!menuSerif)
                menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            string rankText = (account.Rank ?? "Unranked").ToUpperInvariant();
            // A missing or blank commander title falls back to "Commander" before TitleLabel and
            // upper-casing.
            string titleText = TitleLabel(string.IsNullOrWhiteSpace(account.Commander?.title) ? "Commander" : account.Commander.title).ToUpperInvariant();
            // With no commander the level text is empty, so its cell and dot are skipped and the
            // title starts right after the rank's dot.
            string levelText = account.Commander == null ? "" : "LV " + account.Commander.level;
            float rankWidth = Letter(15, menuSerif, TextAnchor.MiddleLeft).CalcSize(new GUIContent(rankText)).x + 2f;
            Rect rank = Box(area.x, area.y - 2f, rankWidth, 25f);
            // The comparison runs on upper-cased text, so a rank of "Master" in any casing gets
            // the violet colour; every other rank uses Honey.
            Caption(rank, rankText, 15, rankText == "MASTER" ? new Color(0.85f, 0.58f, 1f) : Honey, TextAnchor.MiddleLeft, false, true);
            Caption(Box(rank.xMax, rank.y, 18f, 25f), "·", 18, Honey, TextAnchor.MiddleCenter, false, true);
            // levelX marks where the title begins. For example, a 100-wide rank at x 0 puts the
            // level at 118, and a 50-wide level moves the title to 186.
            float levelX = rank.xMax + 18f;
            Rect level = Box(levelX, rank.y, Letter(15, menuSerif, TextAnchor.MiddleLeft).CalcSize(new GUIContent(levelText)).x + 2f, 25f);
            if (levelText != "")
            {
                Caption(level, levelText, 15, Honey, TextAnchor.MiddleLeft, false, true);
                Caption(Box(level.xMax, rank.y, 18f, 25f), "·", 18, Honey, TextAnchor.MiddleCenter, false, true);
                levelX = level.xMax + 18f;
            }
            // The title takes all remaining width up to the area's right edge, and that whole
            // rectangle is clickable.
            Rect titleRect = Box(levelX, rank.y, area.xMax - levelX, 25f);
            Caption(titleRect, titleText, 15, Honey, TextAnchor.MiddleLeft, false, true);
            // All three links react only when HeaderReady holds, so in other states they are plain
            // text; the level link opens the journal on tab 1.
            if (HeaderReady && MenuBarLink(titleRect))
            {
                OpenJournal();
                ChooseTitle();
            }
            if (HeaderReady && MenuBarLink(rank))
                OpenRanked();
            if (HeaderReady && levelText != "" && MenuBarLink(level))
            {
                OpenJournal();
                journalTab = 1;
            }
        }

        /// <summary>
        /// Underlines on hover; MenuHit alone decides whether a click counts.
        /// </summary>
        bool MenuBarLink(Rect r)
        {
            if (r.Contains(MenuPointer))
                Line(r.x, r.yMax - 1f, r.width, Honey);
            return MenuHit(r);
        }

        bool FooterLink(Rect r, string label, bool enabled = true)
        {
            // Disabled links are Muted; enabled ones turn Ivory under the pointer and are Honey
            // otherwise.
            Caption(r, label, 18, enabled ? r.Contains(MenuPointer) ? Ivory : Honey : Muted, TextAnchor.MiddleCenter, false, true);
            return MenuHit(r, enabled);
        }

        bool Shortcut(Rect r)
        {
            // Draws a one-pixel frame from four lines, full Honey on hover and Brass at 0.63 alpha
            // otherwise.
            var color = r.Contains(MenuPointer) ? Honey : new Color(Brass.r, Brass.g, Brass.b, 0.63f);
            Line(r.x, r.y, r.width, color);
            Line(r.x, r.yMax - 1f, r.width, color);
            Fill(Box(r.x, r.y, 1f, r.height), color);
            Fill(Box(r.xMax - 1f, r.y, 1f, r.height), color);
            return MenuHit(r);
        }

        /// <summary>
        /// Gates every header click: the GUI must be enabled, the account ready and idle, with no
        /// pending deck draft, friend session, daily setup or inspected item, and the section must
        /// be one of those listed.
        /// </summary>
        bool HeaderReady => GUI.enabled && account.Ready && !account.Busy && !DraftPending &&
            !FriendSessionActive && !NeedsDailySetup && inspected == null &&
            (section is Section.Home or Section.Modes or Section.Ranked or Section.Journal or Section.Collection or Section.Shop or Section.Reward or Section.Challenges);

        /// <summary>
        /// The 76-pixel Ink band has its rim drawn from y 68, so the rim overlaps the band's lower
        /// edge.
        /// </summary>
        void MenuHeader(float x, float right)
        {
            Fill(Box(0f, 0f, pageW, 76f), Ink);
            Emblem("rim", Box(0, 68f, pageW, 10f));
            MacInterface.DrawTexture(Box(x, 5f, 200f, 65f), logo, ScaleMode.ScaleToFit, true);
            // When Portrait returns false, the team emblem is drawn into the same 67-pixel square.
            if (!CommanderPanel.Portrait(Box(x + 216f, 4f, 67f, 67f), account.Commander?.avatar))
                TeamEmblems.Draw(Box(x + 216f, 4f, 67f, 67f), account.Team);
            Fill(Box(x + 309f, 22f, 1f, 33f), Brass);
            Caption(Box(x + 329f, 10f, 355f, 33f), account.Name, 24, Ivory, TextAnchor.MiddleLeft, false, true);
            DrawRankTitle(Box(x + 329f, 43f, 355f, 21f));
            // The gem text is formatted and measured first, because the gem block is right-aligned
            // and the whole currency layout hangs off its width; the em dash appears while deck
            // data is absent.
            string gems = account.Decks?.Gems is long earned ? earned.ToString("N0") : "—";
            float gemWidth = Mathf.Max(16f, MixedWidth(gems, menuSerif, 22));
            // currencyRight is the divider between gold and gems. For example, right 1800 and
            // gemWidth 60 give 1662, putting the coin icon at 1505 and the gold text at 1555 to
            // 1656.
            float currencyRight = right - gemWidth - 78f;
            Emblem("coins", Box(currencyRight - 157f, 18f, 40f, 40f));
            Caption(Box(currencyRight - 107f, 15f, 101f, 46f), account.Decks?.Gold is long purse ? purse.ToString("N0") : "—",
                23, Honey, TextAnchor.MiddleLeft, false, true);
            Fill(Box(currencyRight, 23f, 1f, 30f), Brass);
            Emblem("gem", Box(currencyRight + 25f, 20f, 36f, 36f));
            Caption(Box(right - gemWidth - 2f, 15f, gemWidth + 2f, 46f), gems, 22, Ivory, TextAnchor.MiddleRight, false, true);
            if (HeaderReady)
            {
                // The portrait area and the name area both open the journal; their hit boxes are
                // slightly larger than the drawn content.
                if (MenuBarLink(Box(x + 212f, 3f, 77f, 69f)) || MenuBarLink(Box(x + 324f, 6f, 360f, 32f)))
                    OpenJournal();
                // Gold opens shop tab 1 and gems open tab 3. shopTab is assigned after EnterShop
                // so it overrides any tab that call sets, and SelectProduct(null) clears the
                // selection.
                if (MenuBarLink(Box(currencyRight - 162f, 10f, 159f, 54f)))
                {
                    EnterShop();
                    shopTab = 1;
                    SelectProduct(null);
                }
                if (MenuBarLink(Box(currencyRight + 2f, 10f, right - currencyRight, 54f)))
                {
                    EnterShop();
                    shopTab = 3;
                    SelectProduct(null);
                }
            }
        }

        /// <summary>
        /// Draws each character as its own 42-point caption with 3 pixels of tracking, and spaces
        /// advance 15 pixels; `width` only sizes the rule underneath.
        /// </summary>
        void MenuHeading(float x, float y, string heading, float width = 328f)
        {
            float cursor = x + 22f;
            foreach (char symbol in heading)
            {
                if (symbol == ' ')
                {
                    cursor += 15f;
                    continue;
                }
                string glyph = symbol.ToString();
                Caption(Box(cursor, y, 62f, 62f), glyph, 42, Honey, TextAnchor.MiddleLeft, true, true);
                // The advance is measured per glyph with the `title` font, so each letter keeps
                // its natural width.
                cursor += Letter(42, title, TextAnchor.MiddleLeft).CalcSize(new GUIContent(glyph)).x + 3f;
            }
            Emblem("rule", Box(x + 6f, y + 65f, width, 17f));
        }

        /// <summary>
        /// Draws the Play tile and four rows 60 pixels apart on the left, with season and daily
        /// panels on the right anchored to the footer.
        /// </summary>
        void HomeBody(float x, float right, float y, bool available)
        {
            MenuHeading(x, y, "MAIN MENU");
            Rect play = Box(x, y + 103f, 400f, 100f);
            Emblem(play.Contains(MenuPointer) ? "playHover" : "play", play);
            Emblem("swords", Box(x + 48f, play.y + 23f, 53f, 53f));
            Words(Box(x + 126f, play.y + 12f, 190f, 72f), "PLAY", 42, new Color(0.13f, 0.065f, 0.01f), true, TextAnchor.MiddleLeft);
            // Clicking Play records the pointer, switches to Modes and zeroes nextHomeDaily; the
            // return stops this event from drawing the rest of the body.
            if (MenuHit(play))
            {
                playEntryPointer = MenuPointer;
                section = Section.Modes;
                nextHomeDaily = 0f;
                return;
            }
            float stack = play.yMax + 1f;
            Emblem("sideLine", Box(x - 2f, stack + 12f, 1f, 220f), new Color(0.83f, 0.55f, 0.23f, 0.6f));
            // Collection is always enabled and badges unopened packs. Every row returns after its
            // click except My Account, which falls through so the panels still draw.
            if (MenuRow(x, stack, "cards", "My Collection", true, account.Decks?.UnopenedPacks ?? 0))
            { EnterCollection(); return; }
            if (MenuRow(x, stack + 60f, "shop", "Store", available)) { OpenStorePage(Section.Shop); return; }
            if (MenuRow(x, stack + 120f, "person", "Community", available)) { Hub(Hall.Tab.Community, 0); return; }
            if (MenuRow(x, stack + 180f, "person", "My Account", true)) OpenJournal();
            // The season panel starts 570 pixels above the footer; the 350-tall daily panel starts
            // 398 above it, ending 48 pixels above.
            HomeSeason(Box(right - 406f, foot - 570f, 406f, 164f));
            HomeDailies(Box(right - 406f, foot - 398f, 406f, 350f));
        }

        void MenuFooter(float x, float right)
        {
            Fill(Box(0f, foot, pageW, 68f), Ink);
            Line(0f, foot, pageW, Brass);
            Emblem("rim", Box(0f, foot - 3f, pageW, 5f));
            // The status dot and text are Mint only when Network equals exactly "Online".
            Color serviceColor = account.Network == "Online" ? Mint : Honey;
            Emblem("dot", Box(x + 13f, foot + 26f, 16f, 16f), serviceColor);
            Caption(Box(x + 39f, foot, 112f, 67f), "Server Status:", 17, Ivory, TextAnchor.MiddleLeft, false, true);
            Caption(Box(x + 151f, foot, 170f, 67f), account.Network + " " + Application.version, 18, serviceColor,
                TextAnchor.MiddleLeft, false, true);
            // The whole status block is one link to Site("status").
            if (MenuBarLink(Box(x, foot + 12f, 283f, 43f)))
                Site("status");
            // These fixed offsets from the right edge fall in the gaps between gear, friends,
            // bell, Sign Out and Exit, whose rectangles use the same right-relative coordinates.
            foreach (float divider in new[] { 402f, 326f, 235f, 108f })
                Fill(Box(right - divider, foot + 19f, 1f, 30f), Brass);
            // Friends is hidden in the Queue section and before the account is ready; its badge is
            // drawn after the hit test, over the glyph.
            if (section != Section.Queue && account.Ready)
            {
                Rect friends = Box(right - 401f, foot + 5f, 74f, 57f);
                bool friendHot = friends.Contains(MenuPointer);
                FriendsGlyph(Box(friends.center.x - 20f, foot + 17f, 40f, 34f), friendHot);
                if (friendHot)
                    Caption(Box(friends.x - 40f, foot - 29f, 154f, 27f), "Friends", 16, Honey, TextAnchor.MiddleCenter, false, true);
                // Friends is clickable only with no pending draft, no friend session and an idle
                // account.
                if (MenuHit(friends, !DraftPending && !FriendSessionActive && !account.Busy))
                    OpenRoster(false);
                MenuBadge(friends.center.x + 22f, foot + 15f, SocialCount, false);
            }
            Rect controls = Box(right - 478f, foot + 5f, 75f, 57f);
            Rect notifications = Box(right - 322f, foot + 5f, 82f, 57f);
            Emblem(controls.Contains(MenuPointer) ? "gearHover" : "gear", Box(right - 456f, foot + 18f, 31f, 31f));
            // The gear stays clickable in every section, including Queue.
            if (MenuHit(controls))
                CourtSettings.Open();
            if (controls.Contains(MenuPointer))
                Caption(Box(controls.center.x - 80f, controls.y - 30f, 160f, 26f), "Controls   F1", 15, Honey, TextAnchor.MiddleCenter, false, true);
            bool bellHot = section != Section.Queue && notifications.Contains(MenuPointer);
            Emblem(bellHot ? "bellHover" : "bell", Box(right - 299f, foot + 17f, 34f, 34f), section == Section.Queue ? Muted : Color.white);
            // Bulletins are checked on every footer draw, before the notice list is built from
            // them.
            account.CheckBulletins();
            var notices = MenuNotices();
            // A notice is unread when the stored string under its key differs from its version. A
            // key that was never stored reads as the GetString default and so counts, and a daily
            // notice stored under a previous day counts again.
            MenuBadge(right - 268f, foot + 19f, notices.Count(n => PlayerPrefs.GetString(n.Key) != n.Version), true);
            // Opening the inbox writes every current version and saves at once, so the badge reads
            // zero from the next frame.
            if (section != Section.Queue && MenuHit(notifications))
            {
                inboxVisible = true;
                foreach (var notice in notices)
                    PlayerPrefs.SetString(notice.Key, notice.Version);
                PlayerPrefs.Save();
            }
            bool signOutReady = section != Section.Queue && !FriendSessionActive && !DraftPending && !account.Busy;
            if (FooterLink(Box(right - 232f, foot, 120f, 67f), "Sign Out", signOutReady))
            {
                // Signing out returns to Home and clears the password, validation text,
                // registration flag and daily timer, so the next sign-in starts from empty fields.
                account.SignOut();
                section = Section.Home;
                password = validation = "";
                account.registrationSent = false;
                nextHomeDaily = 0;
            }
            // Exit is always enabled; the warning text is passed only while a deck draft is
            // pending.
            if (FooterLink(Box(right - 106f, foot, 126f, 67f), "Exit Game"))
                CourtSettings.ConfirmExit(DraftPending ? "Unsaved deck changes will be lost." : "");
        }

        /// <summary>
        /// Draws one menu row and reports a click; with previewOnly the row is drawn but never
        /// reports one.
        /// </summary>
        bool MenuRow(float x, float y, string art, string label, bool enabled, int count = 0,
            bool previewOnly = false)
        {
            Rect row = Box(x + 14f, y, 365f, 60f);
            // While the section is Modes and playEntryPointer is still set, rows show no hover
            // highlight.
            bool hovered = enabled && (section != Section.Modes || playEntryPointer == null) && row.Contains(MenuPointer);
            Emblem("rowFade", row, hovered ? new Color(0.37f, 0.23f, 0.06f, 0.54f) : new Color(0.02f, 0.04f, 0.07f, 0.26f));
            Emblem("divider", Box(row.x, y + 59f, row.width, 1f), new Color(0.85f, 0.56f, 0.23f, 0.56f));
            // Community draws its art twice at two offsets and sizes to form a pair of figures.
            if (label == "Community")
            {
                Emblem(art, Box(x + 51f, y + 8f, 31f, 31f));
                Emblem(art, Box(x + 29f, y + 16f, 34f, 34f));
            }
            else
                Emblem(art, Box(x + 37f, y + 9f, 42f, 42f));
            Caption(Box(x + 100f, y, 190f, 60f), label, 24, enabled ? hovered ? Honey : Ivory : Muted, TextAnchor.MiddleLeft, false, true);
            // The badge sits 26 pixels past the measured label width, centred on the row at y +
            // 30.
            if (count > 0)
                MenuBadge(x + 100f + Letter(24, menuSerif, TextAnchor.MiddleLeft).CalcSize(new GUIContent(label)).x + 26f, y + 30f, count, false);
            Emblem("arrow", Box(x + 337f, y + 17f, 18f, 27f));
            return !previewOnly && MenuHit(row, enabled);
        }

        bool MenuLink(Rect r, string label, bool enabled = true)
        {
            // Fits the button inside r, capping height at 42 or 96% of r and centring it; for
            // example r height 43 gives 41.28, top at center.y - 20.64.
            return GalleryButton(Box(r.x + 2f, r.center.y - Mathf.Min(21f, r.height * 0.48f), r.width - 4f, Mathf.Min(42f, r.height * 0.96f)), label, enabled, true, 17);
        }

        /// <summary>
        /// Rebuilt on every call; the key identifies a notice and the version decides whether it is
        /// unread.
        /// </summary>
        List<(string Key, string Version, string Label, Section Open)> MenuNotices()
        {
            var notices = new List<(string, string, string, Section)>();
            string prefix = "Valrerex.Menu." + account.Decks?.Owner + ".";
            if (account.Bulletins?.articles != null)
                foreach (var item in account.Bulletins.articles)
                    notices.Add((prefix + "news." + item.id, item.revision.ToString(),
                        item.title.Length > 45 ? item.title.Substring(0, 42) + "…" : item.title, Section.Home));
            var quests = account.Daily;
            if (quests != null)
            {
                // The daily reward and completed, unclaimed challenges use the quest day as their
                // version, so the same key turns unread on a new day.
                if (!quests.reward.claimed)
                    notices.Add((prefix + "daily", quests.day, "Daily reward · " + quests.reward.Label, Section.Reward));
                foreach (var quest in quests.challenges)
                    if (quest.complete && !quest.claimed)
                        notices.Add((prefix + quest.id, quests.day, quest.name + " · Claim " + quest.gold + " gold", Section.Challenges));
            }
            // The order id is the version, so a new pending order raises the badge again.
            if (account.PendingPayment is { } order)
                notices.Add((prefix + "checkout", order.id, "Payment pending · " + GemAmount(order.gems), Section.Shop));
            int packs = account.Decks?.UnopenedPacks ?? 0;
            // Deleting the stored key once packs reach zero makes a later pack show as unread even
            // if the count equals the old one. For example, a seen "1" is cleared after opening,
            // and a new single pack compares unequal again.
            if (packs == 0 && account.Decks != null && PlayerPrefs.HasKey(prefix + "packs"))
                PlayerPrefs.DeleteKey(prefix + "packs");
            // The pack count is the version, so any change in count marks the notice unread.
            if (packs > 0)
                notices.Add((prefix + "packs", packs.ToString(), packs == 1 ? "1 unopened pack" : packs + " unopened packs", Section.Packs));
            // The hub's plain updates show only in the drawer that this entry opens; the newest
            // update's id is the version.
            var updates = contacts.notices?.Where(UpdateOnly).ToArray() ?? Array.Empty<Ping>();
            if (updates.Length > 0)
                notices.Add((prefix + "updates", updates[^1].id, updates.Length == 1 ? "1 friend update" : updates.Length + " friend updates", Section.Community));
            return notices;
        }

        /// <summary>
        /// A modal over the dimmed page with three views: the list, an article and the bug report.
        /// Back or Escape goes from the last two to the list, and from the list closes the inbox.
        /// </summary>
        void MenuPopup()
        {
            Fill(Box(0f, 0f, pageW, pageH), new Color(0.01f, 0.02f, 0.05f, 0.72f));
            float x = pageW / 2f - 236f;
            float y = pageH / 2f - 160f;
            Emblem("panel", Box(x - 24f, y - 18f, 520f, 356f));
            Caption(Box(x, y, 320f, 43f), "Notifications", 25, Honey, TextAnchor.MiddleLeft, true, true);
            // Escape is read from the raw event, and Event.Use consumes it so other handlers skip
            // the same keypress.
            bool escapePressed = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
            bool closePopup = MenuLink(Box(x + 370f, y, 102f, 43f), composingReport || readingNotice != "" ? "Back" : "Close") || escapePressed;
            if (closePopup)
            {
                if (composingReport || readingNotice != "")
                {
                    composingReport = false;
                    readingNotice = "";
                    if (escapePressed)
                        Event.current.Use();
                }
                else
                {
                    if (escapePressed)
                        Event.current.Use();
                    inboxVisible = false;
                }
                return;
            }
            if (composingReport)
            {
                DrawSupport(x + 16f, y + 48f);
                return;
            }
            if (readingNotice != "")
            {
                // Copies CollectionInput with wrapping on and rich text off, so any markup in the
                // article shows as literal text.
                var body = new GUIStyle(CollectionInput) { wordWrap = true, alignment = TextAnchor.UpperLeft, richText = false };
                // Height is measured at the label's 426-pixel width and kept at least 245, so
                // short articles still fill the 250-pixel view.
                float height = Mathf.Max(245f, body.CalcHeight(new GUIContent(readingNotice), 426f) + 20f);
                articleScroll = GUI.BeginScrollView(Box(x, y + 52f, 472f, 250f), articleScroll, Box(0, 0, 432f, height));
                GUI.Label(Box(0, 0, 426f, height), readingNotice, body);
                GUI.EndScrollView();
                return;
            }
            // The report button exists only on the list view.
            if (MenuLink(Box(x + 195f, y, 170f, 43f), "Report a bug"))
            {
                composingReport = true;
                return;
            }
            var entries = MenuNotices();
            if (entries.Count == 0)
                Caption(Box(x, y + 98f, 472f, 70f), "You’re all caught up.", 21, Ivory, TextAnchor.MiddleCenter, false, true);
            // Each entry takes 51 pixels, a 44-pixel button plus a 7-pixel gap, so the content
            // height is count * 51.
            noticeScroll = GUI.BeginScrollView(Box(x, y + 56f, 472f, 252f), noticeScroll, Box(0f, 0f, 446f, entries.Count * 51));
            // The chosen section is held until after EndScrollView, so the scroll view is closed
            // before any navigation runs.
            Section? destination = null;
            for (int index = 0; index < entries.Count; index++)
            {
                // Entries are disabled while the account is busy, a friend session is active or a
                // deck draft is pending.
                if (GalleryButton(Box(0f, index * 51, 446f, 44f), entries[index].Label, !account.Busy && !FriendSessionActive && !DraftPending, true, 16))
                {
                    // Maps the clicked entry back to a news article by key suffix; entries that
                    // are not news find none and fall through to their Open section.
                    var item = account.Bulletins?.articles?.FirstOrDefault(article => entries[index].Key.EndsWith(".news." + article.id));
                    // An article with a usable id opens through Application.OpenURL with the id
                    // escaped. An article without one is read inline, with the scroll position
                    // reset.
                    if (item != null && !string.IsNullOrWhiteSpace(item.id) && item.id != "." && item.id != "..")
                        Application.OpenURL("https://news.example/news/" + Uri.EscapeDataString(item.id));
                    else if (item != null)
                    {
                        readingNotice = item.title + "\n\n" + item.body;
                        articleScroll = Vector2.zero;
                    }
                    else
                        destination = entries[index].Open;
                }
            }
            GUI.EndScrollView();
            DeckScrollRail(Box(x, y + 56f, 472f, 252f), entries.Count * 51, noticeScroll.y);
            // Navigation closes the inbox first. Packs opens the inventory, and Shop opens tab 3
            // with the pending checkout; other sections go through OpenDaily.
            if (destination != null)
            {
                inboxVisible = false;
                if (destination == Section.Community) OpenRoster(true);
                else if (destination == Section.Packs) EnterInventory();
                else if (destination == Section.Shop) { EnterShop(); shopTab = 3; account.ShowCheckout(); }
                else OpenDaily(destination.Value);
            }
        }

        /// <summary>
        /// The draft, key and status are reset whenever the deck owner changes, so one account's
        /// report text never carries to another.
        /// </summary>
        void DrawSupport(float x, float y)
        {
            if (reportOwner != account.Decks?.Owner)
            {
                reportOwner = account.Decks?.Owner;
                reportBody = reportKey = reportStatus = "";
            }
            Caption(Box(x, y, 440f, 30f), "What happened? Please leave out private information.", 16, Ivory, TextAnchor.MiddleCenter, false, true);
            // The report text is capped at 2000 characters.
            reportBody = GUI.TextArea(Box(x, y + 34f, 440f, 104f), reportBody, 2000, CollectionInput);
            // Match context is offered only if it was recorded for the same owner; the preview
            // shows 60 characters plus an ellipsis once the text exceeds 63.
            string snapshot = SupportOwner == reportOwner ? LastSupportContext : "";
            if (!string.IsNullOrEmpty(snapshot))
            {
                attachContext = GUI.Toggle(Box(x, y + 142f, 440f, 25f), attachContext, "Include recent match details");
                Caption(Box(x, y + 166f, 440f, 24f), snapshot.Length > 63 ? snapshot.Substring(0, 60) + "…" : snapshot,
                    14, Muted, TextAnchor.MiddleCenter, false, true);
            }
            Caption(Box(x, y + 192f, 440f, 24f), reportStatus, 15, Honey, TextAnchor.MiddleCenter, false, true);
            // Sending needs an idle sender and at least 5 non-space-trimmed characters, and the
            // context goes out only when the toggle is on.
            if (GalleryButton(Box(x + 100f, y + 220f, 240f, 40f), "Send report", !sendingReport && reportBody.Trim().Length >= 5, true, 16))
                SendSupport(attachContext ? snapshot : "");
        }

        /// <summary>
        /// Fired from the button without awaiting. sendingReport disables the button until
        /// completion, and every exception is caught so none escape the async void.
        /// </summary>
        async void SendSupport(string context)
        {
            sendingReport = true;
            reportStatus = "Sending…";
            // The key is generated only when empty and cleared only on success, so a retry after a
            // failure reuses the same key.
            if (reportKey.Length == 0) reportKey = Guid.NewGuid().ToString("N");
            try
            {
                await account.SubmitReport(new SupportReport
                {
                    key = reportKey,
                    category = "Gameplay",
                    body = reportBody.Trim(),
                    context = "Build 33 · " + Application.platform + " · " + context
                });
                // Success clears the body and key, so the next report gets a fresh key.
                reportBody = reportKey = "";
                reportStatus = "Report received. Thank you.";
            }
            catch (Exception) { reportStatus = "Could not send. Please try again later."; }
            finally { sendingReport = false; }
        }

        /// <summary>
        /// Three 170-pixel tabs starting 255 pixels left of centre. The active tab is clickable
        /// only while editing, and My Packs is disabled while a draft is pending.
        /// </summary>
        void LibraryTabs(int active)
        {
            string[] tabs = { "My Cards", "My Decks", "My Packs" };
            for (int index = 0; index < 3; index++)
            {
                Rect tab = Box(pageW / 2f - 255f + index * 170, 149f, 170f, 40f);
                Fill(tab, Ink);
                Caption(tab, tabs[index], 19, index == active ? Honey : Ivory, TextAnchor.MiddleCenter, false, true);
                if (index == active) Line(tab.x, tab.yMax - 2f, tab.width, Honey);
                if (MenuHit(tab, (index != active || editing) && (index != 2 || !DraftPending)))
                {
                    overviewMenu = null;
                    if (index == 2)
                    {
                        // The notice branch is reached when saving is in progress or a draft is
                        // pending.
                        if (!DraftPending && !saving)
                            EnterInventory();
                        else
                            deckNotice = "Save changes before opening packs.";
                    }
                    else
                    {
                        // Leaving My Packs returns to Collection, resets it and sets list mode for
                        // My Decks; otherwise editing is exited through SwitchGallery before the
                        // mode changes.
                        if (active == 2) { section = Section.Collection; ResetCollection(); libraryList = index == 1; return; }
                        else { if (editing) SwitchGallery(); libraryList = index == 1; }
                    }
                }
            }
        }

        /// <summary>
        /// The picture is inset 5 by 4 pixels and leaves a 22-pixel caption strip. A click selects
        /// this deck for picking, resets the scroll and preselects the deck's current override, or
        /// "inherit" when it has none.
        /// </summary>
        void StyleTile(Rect r, string id, bool fields, bool ready)
        {
            FieldFrame(r, r.Contains(MenuPointer));
            Rect picture = Box(r.x + 5f, r.y + 4f, r.width - 10f, r.height - 26f);
            if (fields)
                Battlefields.Draw(picture, Battlefields.Resolve(account.Commander, id));
            else
                CardBack.Draw(picture, CardBack.Resolve(account.Commander, id), false);
            Caption(Box(r.x, r.yMax - 23f, r.width, 22f), fields ? "Battlefield" : "Card Back", 14, Honey,
                TextAnchor.MiddleCenter, false, true);
            if (MenuHit(r, ready && !DraftPending))
            {
                deckStyleId = id;
                pickingField = fields;
                styleScroll = Vector2.zero;
                stylePick = fields
                    ? account.Commander?.fieldOverrides?.FirstOrDefault(value => value.deckId == id)?.field ?? "inherit"
                    : account.Commander?.backOverrides?.FirstOrDefault(value => value.deckId == id)?.back ?? "inherit";
            }
        }
    }
}
