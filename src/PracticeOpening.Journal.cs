/*
 * Draws the commander journal's three panels with Unity IMGUI, once per frame: the career and
 * ranked summary, the paged match history, and the account settings. Buttons in these panels do
 * not open anything directly. They set `sheet`, reset the scroll and selection fields that sheet
 * reads, and call `ClearPrivate`. The history panel rebuilds its list on every frame. It merges
 * rows from the first two match logs with saved records from the third, then filters, sorts and
 * pages the result. An anchor key keeps the same page in view after `account.MoreMatches` loads
 * more rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening
    {
        private void CareerPanel(float x, float y, PlayerAccount.Career c)
        {
            Rect r = Box(x, y, 366f, 410f);
            Emblem("deckFrame", r);
            string portrait = c.access?.avatar;
            // When `CommanderPanel.Portrait` returns false, the career's access avatar is drawn in
            // the same box instead.
            if (!CommanderPanel.Portrait(Box(x + 123f, y + 16f, 120f, 120f), account.Commander?.avatar)) Portrait(Box(x + 123f, y + 16f, 120f, 120f), portrait);
            Caption(Box(x + 24f, y + 140f, 318f, 38f), account.Name, 28, Ivory, TextAnchor.MiddleCenter, false, true);
            // A missing or whitespace title is shown as "Commander".
            Caption(Box(x + 22f, y + 178f, 322f, 27f), TitleLabel(string.IsNullOrWhiteSpace(account.Commander?.title) ? "Commander" : account.Commander.title) + "  ›", 20, Honey, TextAnchor.MiddleCenter, false, true);
            // If the join date cannot be parsed, no "Commander Since" line is drawn.
            if (DateTimeOffset.TryParse(c.joined, out DateTimeOffset joined)) Caption(Box(x + 20f, y + 207f, 326f, 26f), "Commander Since " + joined.ToString("MMMM yyyy"), 16, Ivory, TextAnchor.MiddleCenter, false, true);
            Emblem("rule", Box(x + 34f, y + 234f, 298f, 16f));
            // The picker starts on the commander's current avatar and falls back to the career
            // avatar. The button is only enabled when the career has an avatar.
            if (GalleryButton(Box(x + 19f, y + 255f, 150f, 53f), "Avatar", portrait != null && !account.Busy)) { chosen = account.Commander?.avatar ?? portrait; portraitScroll = Vector2.zero; sheet = Sheet.Avatar; ClearPrivate(); }
            if (GalleryButton(Box(x + 176f, y + 255f, 175f, 53f), "Commander Title", account.Commander?.titleOptions?.Length > 0 && !account.Busy)) ChooseTitle();

            // The card back and battlefield sheets reset the same shop, scope, choice and scroll
            // fields, so each opens with no earlier selection.
            if (GalleryButton(Box(x + 19f, y + 321f, 150f, 53f), "Card Back", account.Commander != null && !account.Busy)) { shopStyle = null; choosingScope = false; backScope = 0; backChoice = null; backScroll = Vector2.zero; sheet = Sheet.Backs; ClearPrivate(); }
            if (GalleryButton(Box(x + 176f, y + 321f, 175f, 53f), "Battlefield", account.Commander != null && !account.Busy)) { shopStyle = null; choosingScope = false; backScope = 0; backChoice = null; backScroll = Vector2.zero; sheet = Sheet.Fields; ClearPrivate(); }
            // The ranked panel starts 384 px to the right, which is the 366 px career panel plus
            // an 18 px gap.
            x += 384f;
            Rect rank = Box(x, y, 672f, 410f);
            Emblem("deckFrame", rank);
            PlayerAccount.Rankings ranks = account.Standings;
            PlayerAccount.Standing me = ranks?.self;
            PlayerAccount.HonorProgress honor = ranks?.progress;
            BadgeArt(Box(x + 38f, y + 19f, 91f, 99f), account.Rank);
            Caption(Box(x + 146f, y + 24f, 245f, 35f), (account.Rank ?? "—") + "  ›", 26, Ivory, TextAnchor.MiddleLeft, true, true);
            // The leaderboard position is shown only when it is positive; otherwise the caption is
            // empty.
            Caption(Box(x + 378f, y + 27f, 255f, 30f), me != null && me.position > 0 ? "Leaderboard #" + me.position.ToString("N0") : "", 18, Honey, TextAnchor.MiddleRight, false, true);
            if (honor != null && me != null && me.position > 0 && !string.IsNullOrEmpty(ranks.seasonName))
            {
                // A Master tier counts as capped, and both the label and the fill receive that
                // flag.
                bool cap = me.tier == "Master";
                string line = HonorLabel(honor.honor, honor.target, honor.nextRank, cap);
                // When `HasInactivity` is set, the honor text moves up 6 px and the bar moves up 8
                // px.
                Caption(Box(x + 146f, y + (HasInactivity ? 57 : 63), 485f, 26f), line, 18, Ivory, TextAnchor.MiddleLeft, false, true);
                Track(Box(x + 146f, y + (HasInactivity ? 88 : 96), 486f, 5f), HonorFill(honor.honor, honor.target, cap));
            }
            else Caption(Box(x + 146f, y + 61f, 480f, 28f), me == null ? "Rank unavailable" : "0 Honor  ·  Play Ranked to earn your place", 17, Ivory, TextAnchor.MiddleLeft, false, true);
            Emblem("rule", Box(x + 33f, y + 122f, 606f, 15f));
            Rect rankedTab = Box(x + 30f, y + 20f, 602f, 86f);
            // The whole header area is a shortcut. Returning right after `OpenRanked` skips
            // drawing the rest of the panel for this frame.
            if (!account.Busy && !(ranks?.seasons?.Length > 3 && Box(x + 489f, y + 61f, 141f, 30f).Contains(MenuPointer)) && Shortcut(rankedTab)) { OpenRanked(); return; }

            string[] heads = { "Ranked Record", "Played", "Wins", "Losses", "Win Rate", "Honor" };
            // Column 0 is 177 px wide at x+39, and the others are 83 px wide from x+218. For
            // example, column 3 (Losses) starts at x+218+2*83 = x+384.
            for (int head = 0; head < 6; head++) Caption(head == 0 ? Box(x + 39f, y + 137f, 177f, 24f) : Box(x + 218f + (head - 1) * 83, y + 137f, 83f, 24f), heads[head], 15, Honey, head == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter, true, true);
            float row = y + 163f;
            PlayerAccount.SeasonRecord[] seasonHistory = ranks?.seasons;
            if (seasonHistory != null && seasonHistory.Length > 0)
            {
                // Seasons are paged three at a time. With 7 seasons the page is clamped to 0..2,
                // since (7-1)/3 = 2.
                seasonPage = Mathf.Clamp(seasonPage, 0, (seasonHistory.Length - 1) / 3);
                // With 7 seasons, pages 0 and 1 show "Older Seasons" because 3<7 and 6<7. On page
                // 2, 9<7 is false, so the label reads "Latest Seasons" and the next press wraps to
                // page 0. Without a season list, one row is built from the current season and
                // marked current.
                if (seasonHistory.Length > 3 && GalleryButton(Box(x + 489f, y + 61f, 141f, 30f), (seasonPage * 3 + 3 < seasonHistory.Length ? "Older Seasons" : "Latest Seasons"))) seasonPage = seasonPage * 3 + 3 < seasonHistory.Length ? seasonPage + 1 : 0;
                foreach (PlayerAccount.SeasonRecord season in seasonHistory.Skip(seasonPage * 3).Take(3)) { Line(row, season.name, season.available, season.wins, season.losses, season.draws, season.current, season.honor); row += 25f; }
            }
            else { PlayerAccount.SeasonRecord season = ranks?.season; Line(row, ranks?.seasonName ?? "Season", season?.available ?? false, season?.wins ?? 0, season?.losses ?? 0, season?.draws ?? 0, true, honor?.honor); row += 25f; }
            // The career row is marked available only when a record exists. It is never marked
            // current and has no honor value.
            Line(row, "Career", c.record != null, c.record?.rankedWins ?? 0, c.record?.rankedLosses ?? 0, c.record?.rankedDraws ?? 0, false, null);

            // The divider follows the last drawn row, so the collection block moves down as the
            // table grows from two to four rows.
            float ownerY = row + 29f;
            Emblem("rule", Box(x + 33f, ownerY, 606f, 15f));
            // Promo editions are left out of both counts. `owned` is the number of editions and
            // `possessed` is the number held at least once.
            List<SavedDecks.Edition> cards = account.Decks?.Editions.Where(e => !e.Card.IsPromo).ToList();
            int owned = cards?.Count ?? 0, possessed = cards?.Count(e => e.Owned > 0) ?? 0;
            // `half` is half the gap between `body` and y+348, which places the three progress
            // rows at even spacing.
            float body = ownerY + 21f, half = (y + 348f - body) / 2f;
            // The percentage is integer-floored and computed in long. For example, 123 of 400
            // gives 30%. It is left out when there are no editions, which avoids dividing by zero.
            JournalProgress(x + 39f, body, "Collection" + (owned > 0 ? "  ·  " + (100L * possessed / owned) + "%" : ""), possessed, owned);
            Caption(Box(x + 39f, body + 30f, 286f, 20f), "Promotional cards are optional", 14, Ivory, TextAnchor.MiddleLeft, false, true);
            JournalProgress(x + 39f, y + 348f, "Conquest Campaign", c.cleared, campaign.encounters.Length);

            Progress(body, "Age of Conquest");
            Progress(body + half, "Elemental Shift");
            Progress(y + 348f, "Cosmic Convergence");

            // The record and progress rows share the ranked panel's left edge, and the progress
            // rows the edition list, through JournalRowLayout.
            void Line(float top, string label, bool known, int wins, int losses, int draws, bool active, int? honor)
            { var a = new JournalRowLayout { x = x }; DrawRecordRow(top, label, known, wins, losses, draws, active, honor, ref a); }
            void JournalProgress(float left, float top, string label, int count, int total)
            { var a = new JournalRowLayout { x = x, cards = cards }; DrawCollectionRow(left, top, label, count, total, ref a); }
            void Progress(float top, string name) { var a = new JournalRowLayout { x = x, cards = cards }; DrawExpansionRow(top, name, ref a); }
        }

        private void HistoryPanel(float x, float y, PlayerAccount.Career c)
        {
            // The flag makes the first visit request matches only once, not on every frame.
            if (!historyStarted && !account.Busy)
            {
                historyStarted = true;
                account.MoreMatches();
            }
            // Rows are keyed by mode plus start time in milliseconds. Rows with an unparseable
            // start get a null key and are never paired.
            static string Start(PlayerAccount.Played m) => DateTimeOffset.TryParse(m.started_at, out DateTimeOffset at) ? m.Mode + "|" + at.ToUnixTimeMilliseconds() : null;
            ILookup<string, PlayerAccount.Played> relays = c.logs[2].rows.ToLookup(Start);
            // Rows in ranked mode stay only when their `ranked` flag is set; rows in any other
            // mode always stay.
            PlayerAccount.Played[] matchRows = c.logs.Take(2).SelectMany(l => l.rows).Where(m => m.ranked || !string.Equals(m.mode, "ranked", StringComparison.OrdinalIgnoreCase)).ToArray();
            ILookup<string, PlayerAccount.Played> visible = matchRows.ToLookup(Start);
            // Maps a row from the first two logs to its single matching record in the third log.
            var alias = new Dictionary<PlayerAccount.Played, PlayerAccount.Played>();
            foreach (PlayerAccount.Played row in matchRows)
            {
                // Cleared on every pass so honor is only shown when the row is paired in this
                // frame.
                row.recordedHonor = null;
                string key = Start(row);
                if (key == null) continue;
                // A zero round count, a "—" result on the visible row, or an empty room code acts
                // as a wildcard. Any other value must match exactly.
                PlayerAccount.Played[] candidates = relays[key].Where(s => (s.rounds == 0 || row.rounds == 0 || s.rounds == row.rounds)
                    && (row.Result == "—" || s.Result == row.Result)
                    && (string.IsNullOrEmpty(s.room_code) || string.IsNullOrEmpty(row.room_code) || s.room_code == row.room_code)).ToArray();
                // Rows with no candidate or with several candidates stay unpaired.
                if (candidates.Length != 1) continue;
                PlayerAccount.Played saved = candidates[0];
                // A pair is accepted when the key is unique among visible rows. Otherwise the
                // saved record's room code must single out exactly one visible row, and that row
                // must be this one.
                if (visible[key].Count() == 1 || !string.IsNullOrEmpty(saved.room_code) && visible[key].Count(r => r.room_code == saved.room_code) == 1 && row.room_code == saved.room_code)
                {
                    alias[row] = saved;
                    if (row.ranked) row.recordedHonor = saved.honor;
                }
            }
            HashSet<PlayerAccount.Played> merged = alias.Values.ToHashSet();
            // Third-log records that were already paired are dropped so each match is listed once.
            // The ranked filter is applied again, and rows are sorted newest first by `End`.
            PlayerAccount.Played[] rows = matchRows.Concat(c.logs[2].rows.Where(m => !merged.Contains(m) && (m.ranked || !string.Equals(m.mode, "ranked", StringComparison.OrdinalIgnoreCase)))).OrderByDescending(m => m.End).ToArray();
            // Mode options come from the loaded rows, sorted, with "All Modes" first.
            string[] modes = new[] { "All Modes" }.Concat(rows.Select(m => m.Mode).Distinct().OrderBy(m => m)).ToArray();
            string[] results = { "All Results", "Victory", "Defeat" };
            Emblem("deckFrame", Box(x, y, 1056f, 410f));
            if (GalleryButton(Box(x + 36f, y + 25f, 173f, 37f), modeFilter + "  ▾")) historyPicker = historyPicker == 1 ? 0 : 1;
            if (GalleryButton(Box(x + 220f, y + 25f, 173f, 37f), resultFilter + "  ▾")) historyPicker = historyPicker == 2 ? 0 : 2;
            bool enabled = GUI.enabled;
            // While a dropdown is open, the controls behind it are disabled. The prior state is
            // restored before the overlay is drawn, so the overlay itself stays clickable.
            if (historyPicker != 0) GUI.enabled = false;
            Caption(Box(x + 411f, y + 25f, 595f, 37f), c.logs.Any(l => l.failed) ? "Some matches could not load. Retry below." : "Filters apply to loaded matches.", 16, Ivory, TextAnchor.MiddleLeft, false, true);

            PlayerAccount.Played[] rows2 = rows.Where(Visible).ToArray();
            if (historyAnchor != null && !account.Busy)
            {
                // After a load, the list returns to the page holding the anchored row. An index of
                // 12 gives page 2; a missing row gives -1, which is clamped to page 0.
                historyPage = Math.Max(0, Array.FindIndex(rows2, m => Start(m) == historyAnchor)) / 5;
                historyAnchor = null;
            }
            // Ceiling division with a minimum of one page: 11 rows give (11+4)/5 = 3 pages, and 0
            // rows give 1.
            int rowPages = Math.Max(1, (rows2.Length + 4) / 5);
            historyPage = Mathf.Clamp(historyPage, 0, rowPages - 1);

            if (c.logs.Any(l => l.more) && GalleryButton(Box(x + 778f, y + 347f, 240f, 37f), c.logs.Any(l => l.failed) ? "Retry Missing History" : "Load Older Matches  ›", !account.Busy))
            {
                // Remembers the first row of the current page so the view can return to it once
                // the older matches arrive.
                historyAnchor = rows2.Length > 0 ? Start(rows2[historyPage * 5]) : null;
                account.MoreMatches();
            }

            Ledger(y + 70f, null);
            Line(x + 36f, y + 109f, 984f, Brass);
            // Empty-list messages are checked in order: loading, failed logs, no matches at all,
            // then everything filtered out.
            if (rows2.Length == 0) Caption(Box(x + 60f, y + 182f, 936f, 44f), account.Busy ? "Loading matches…" : c.logs.Any(l => l.failed) ? "Some match history is unavailable." : rows.Length == 0 ? "Your Ranked, Friendly and Conquest matches will appear here." : "No matching battles in the loaded history.", 19, Ivory, TextAnchor.MiddleCenter, false, true);
            for (int i = 0; i < 5 && historyPage * 5 + i < rows2.Length; i++)
            {
                PlayerAccount.Played m = rows2[historyPage * 5 + i];
                Rect line = Box(x + 36f, y + 115f + i * 45, 984f, 41f);
                // The hovered row is highlighted; other rows alternate between stronger and
                // fainter stripes.
                Fill(line, line.Contains(MenuPointer) ? new Color(.28f, .19f, .07f) : new Color(.08f, .12f, .16f, i % 2 == 0 ? .8f : .35f));
                Ledger(line.y + 1f, m);
                Rect view = Box(line.xMax - 122f, line.y + 3f, 115f, 35f);
                FieldFrame(view, line.Contains(MenuPointer));
                Caption(view, "View Match", 16, Honey, TextAnchor.MiddleCenter, false, true);
                if (MenuHit(line, true))
                {
                    selectedMatch = m;
                    // A snapshot row is its own detail. Otherwise the paired third-log record is
                    // used, and an unpaired row gets null.
                    detail = m.snapshot ? m : alias.TryGetValue(m, out PlayerAccount.Played saved) ? saved : null;
                    archiveScroll = Vector2.zero;
                    sheet = Sheet.Match;
                    ClearPrivate();
                }
            }
            Rect returnPage = Box(x + 350f, y + 347f, 121f, 37f), more = Box(x + 585f, y + 347f, 121f, 37f);
            // Page keys only respond while no dropdown is open, and they obey the same bounds as
            // the buttons.
            if (GalleryButton(returnPage, "‹  Previous", historyPage > 0) || PageKey(false, historyPicker == 0 && historyPage > 0)) historyPage--;
            Caption(Box(x + 472f, y + 347f, 112f, 37f), (historyPage + 1) + " / " + rowPages, 18, Ivory, TextAnchor.MiddleCenter, false, true);
            if (GalleryButton(more, "Next  ›", historyPage + 1 < rowPages) || PageKey(true, historyPicker == 0 && historyPage + 1 < rowPages)) historyPage++;
            GUI.enabled = enabled;
            if (historyPicker != 0)
            {
                // Each dropdown has 36 px per option plus 4 px of padding, placed under its button
                // at x+36 or x+220.
                Rect[] filters = { new(x + 36f, y + 62f, 395f, 36 * modes.Length + 4f), new(x + 220f, y + 62f, 395f, 36 * results.Length + 4f) };
                // The oversized rectangle dims everything behind the open dropdown.
                Fill(new(-1200f, -900f, 4000f, 2640f), new Color(0, 0, 0, .62f));
                Fill(filters[historyPicker - 1], new Color(.026f, .034f, .052f, .96f), Brass);
                for (int i = 0; i < (historyPicker == 1 ? modes.Length : results.Length); i++)
                {
                    Rect option = Box(filters[historyPicker - 1].x + 2f, filters[historyPicker - 1].y + 2f + i * 36, filters[historyPicker - 1].width - 4f, 36f);
                    bool chosen = (historyPicker == 1 ? modes : results)[i] == (historyPicker == 1 ? modeFilter : resultFilter);
                    Fill(option, option.Contains(MenuPointer) || chosen ? new Color(.28f, .19f, .07f) : new Color(0, 0, 0, 0));
                    Caption(Box(option.x + 10f, option.y, option.width - 20f, 36f), (historyPicker == 1 ? modes : results)[i], 16, Ivory, TextAnchor.MiddleLeft, false, true);
                    // Picking a different value returns to page 0. Any pick closes the dropdown.
                    if (MenuHit(option)) { if (historyPicker == 1 && modeFilter != modes[i]) { modeFilter = modes[i]; historyPage = 0; } if (historyPicker == 2 && resultFilter != results[i]) { resultFilter = results[i]; historyPage = 0; } historyPicker = 0; break; }
                }
                if (MenuKey(KeyCode.Escape)) historyPicker = 0;
            }

            // One history line, or the column headings when m is null: date, mode, opponent,
            // result, turns and the Honor change, left of the View Match button.
            void Ledger(float top, PlayerAccount.Played m)
            {
                float[] at = { 48f, 200f, 335f, 570f, 695f, 780f }, span = { 148f, 130f, 230f, 120f, 80f, 75f };
                string[] cells = m == null ? new[] { "Date", "Mode", "Opponent", "Result", "Turns", "Honor" } : new[] {
                    m.End == DateTimeOffset.MinValue ? "—" : m.End.LocalDateTime.ToString("MMM d, yyyy"), m.Mode, m.Opponent, m.Result,
                    m.rounds.ToString(), m.recordedHonor?.ToString("+0;-0;0") ?? m.Honor ?? "—" };
                for (int i = 0; i < cells.Length; i++)
                    Caption(Box(x + at[i], top, span[i], 38f), cells[i], m == null ? 15 : 17, m == null ? Honey : i == 3 ? ResultColor(m) : Ivory, TextAnchor.MiddleLeft, m == null, true);
            }
            // The mode and result filters; the "All" entries let every row through.
            bool Visible(PlayerAccount.Played m) => (modeFilter == modes[0] || m.Mode == modeFilter) && (resultFilter == results[0] || m.Result == resultFilter);
        }
        /// <summary>
        /// "Victory" is drawn in mint, "Defeat" in red, and any other result in ivory.
        /// </summary>
        private Color ResultColor(PlayerAccount.Played m) => m.Result == "Victory" ? Mint : m.Result == "Defeat" ? new Color32(255, 135, 118, 255) : Ivory;
        /// <summary>
        /// Keeps the first character, four bullets, and the text from the last '@' onward. A null
        /// value, a value with no '@', or a value with '@' as its first character gives "—".
        /// </summary>
        private static string MaskMail(string value) => value?.LastIndexOf('@') is int at && at > 0 ? value[..1] + "••••" + value[at..] : "—";
        private void SettingsPanel(float y, PlayerAccount.Career c)
        {
            // Centres the 726 px panel by subtracting half its width from the page midpoint.
            float x = pageW / 2f - 363f;
            Rect panel = Box(x, y, 726f, 410f);
            Emblem("deckFrame", panel);
            JournalHeading(panel, "Account Details");
            string[] labels = { "Username", "Email Address", "Password", "Account Created" };
            string[] values = { account.Name, MaskMail(c.email), "••••••••", DateTimeOffset.TryParse(c.joined, out DateTimeOffset joined) ? joined.ToString("MMMM d, yyyy") : "—" };
            for (int i = 0; i < 4; i++)
            {
                // Rows are spaced 69 px apart. The fourth row (creation date) has no divider and
                // no button.
                float at = y + 85f + i * 69;
                Caption(Box(x + 42f, at, 388f, 23f), labels[i], 16, Honey, TextAnchor.MiddleLeft, true, true);
                Caption(Box(x + 42f, at + 23f, 388f, 30f), values[i], 19, Ivory, TextAnchor.MiddleLeft, false, true);
                if (i < 3) Line(x + 42f, at + 60f, 642f, Brass * .6f);
                // Changing the email or password requires an email on file; changing the username
                // does not. The email label is shortened to "Email".
                if (i < 3 && GalleryButton(Box(x + 450f, at + 5f, 232f, 42f), "Change " + (i == 1 ? "Email" : labels[i]) + "  ›", !account.Busy && (i == 0 || !string.IsNullOrEmpty(c.email))))
                {
                    if (i == 0)
                    {
                        // A username change opens the shop on the rename product. Returning stops
                        // drawing the panel for this frame.
                        EnterShop();
                        shopTab = 2;
                        SelectProduct(new ShopOffer { id = "rename", group = 2 });
                        return;
                    }
                    else { ClearPrivate(); sheet = i == 1 ? Sheet.Mail : Sheet.Password; }
                }
            }
            // A pending address is shown masked in the same way as the current one.
            if (!string.IsNullOrEmpty(c.pending)) Caption(Box(x + 36f, y + 352f, 654f, 29f), "Awaiting email confirmation  ·  " + MaskMail(c.pending), 16, Honey, TextAnchor.MiddleCenter, false, true);
        }
    }
}
