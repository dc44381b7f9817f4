/*
 * Draws the main menu's friends drawer and Conquest story screens with IMGUI, and calls an online
 * service for social and story state. OpenRoster resets the drawer, DrawerPanel redraws it on
 * every GUI pass, and FriendActions shows a popup menu for the selected friend. OpenCampaign and
 * ReadCampaign load the campaign and the player's progress. Dialogue pages use BeginLine,
 * RevealLetters and AdvanceDialogue to type each line out and step between pages. The async story
 * calls share the storyBusy flag, so only one request runs at a time, and each clears the flag in
 * finally even when it fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Sends a "pulse" op with the activity "In Match" through session.Social. It returns
        /// FreshAlert's text only when the reply parses and carries no error; otherwise it returns
        /// an empty string.
        /// </summary>
        internal static async Task<string> MatchPresence(AccountSession session)
        {
            HubData hub = JsonUtility.FromJson<HubData>(await session.Social(JsonUtility.ToJson(new HubRequest
            {
                op = "pulse", activity = "In Match"
            })));
            return hub != null && string.IsNullOrEmpty(hub.error) ? FreshAlert(hub, session.Name) : "";
        }

        void SocialBanner()
        {
            // Anchors a 448×44 bar 478 px from the right edge and 121 px from the bottom of the
            // page, with a brass rule along its top.
            Rect r = Box(pageW - 478, pageH - 121, 448, 44);
            Fill(r, Ink);
            Line(r.x, r.y, r.width, Brass);
            FriendsGlyph(Box(r.x + 12, r.y + 10, 27, 23), false);
            Caption(Box(r.x + 48, r.y, 392, 44), socialAlert, 17, Honey, TextAnchor.MiddleLeft, false, true);
        }

        void OpenRoster(bool inbox)
        {
            drawer = true;
            requests = inbox;
            // The inbox flag picks the Requests tab and also turns on showUpdates, so opening from
            // a notification lands on pending items.
            showUpdates = inbox;
            inboxVisible = false;
            // The footer shows socialAlert only while Time.unscaledTime < socialUntil, so zero
            // hides any old alert.
            socialUntil = 0;
            selectedFriend = confirmFriend = friendSearch = hubMessage = "";
            friendScroll = Vector2.zero;
            nextPulse = 0;
            // Drops keyboard focus so the search field doesn't keep a stale caret when the drawer
            // opens.
            GUI.FocusControl(null);
        }

        void FriendsGlyph(Rect r, bool hot)
        {
            // Builds the icon once and caches it in rosterIcon; later calls only draw it.
            if (!rosterIcon)
            {
                rosterIcon = new Texture2D(160, 136, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                Color[] pixels = new Color[160 * 136];
                // Signed distance to one bust shape, negative inside. The head is a circle of
                // radius 7 at (0, 24). The shoulders are a circle of radius 12.4 at (0, 2), cut
                // flat below v = 2 by the max. The min joins the two shapes.
                float Bust(float u, float v)
                {
                    float left = Mathf.Sqrt(u * u + (v - 24) * (v - 24)) - 7;
                    float shoulders = Mathf.Max(2 - v, Mathf.Sqrt(u * u + (v - 2) * (v - 2)) - 12.4f);
                    return Mathf.Min(left, shoulders);
                }
                for (int yy = 0; yy < 136; yy++)
                for (int x = 0; x < 160; x++)
                {
                    // Each unit spans 4 pixels, so the texture covers 40×34 units. The front bust
                    // is centred at u = 12 and the back bust at u = 28, slightly scaled and
                    // raised. Where the front distance is under 1.4, d uses the front bust, so the
                    // back bust is cut away around it. For example, at f = 1.0 the alpha is
                    // clamp(.5 − 4) = 0, which leaves a transparent gap between the figures.
                    float ux = (x + .5f) / 4, v = (yy + .5f) / 4, f = Bust((ux - 12) * 1.1f, v * .99f), b = Bust((ux - 28) * 1.13f, (v - 1) * 1.09f), d = f < 1.4f ? f : b;
                    // Texture row 0 is the bottom, so the gradient runs from orange at the base to
                    // pale yellow at v = 32.
                    Color c = Color.Lerp(new Color32(230, 143, 25, 255), new Color32(255, 238, 158, 255), Mathf.Clamp01(v / 32));
                    // Pixels more than 0.8 units inside the edge stay on the gradient; those
                    // nearer the edge get a flat Honey rim.
                    if (d > -.8f) c = Honey;
                    // Antialiases the edge: d = −.125 gives alpha 1 and d = .125 gives alpha 0,
                    // about one pixel wide.
                    c.a = Mathf.Clamp01(.5f - 4 * d);
                    pixels[yy * 160 + x] = c;
                }
                rosterIcon.SetPixels(pixels);
                // Rebuilds the mipmaps and makes the texture no longer readable, so SetPixels
                // can't be called on it again.
                rosterIcon.Apply(true, true);
            }
            // Channels above 1 brighten the icon on hover; the tint is reset to white right after
            // the draw.
            if (hot) GUI.color = new Color(1.3f, 1.23f, 1.2f);
            MacInterface.DrawTexture(r, rosterIcon, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;
        }

        bool RosterLink(Rect r, string text, bool enabled = true, TextAnchor align = TextAnchor.MiddleCenter)
        {
            // Hover highlighting applies only to enabled links; the return value is MenuHit's
            // click result.
            bool hot = enabled && r.Contains(Event.current.mousePosition);
            FieldFrame(r, hot);
            if (hot) Fill(r, new Color(1, .75f, .32f, .09f));
            Caption(Box(r.x + 6, r.y, r.width - 12, r.height), text, 17, enabled ? hot ? Honey : Ivory : Muted, align, false, true);
            return MenuHit(r, enabled);
        }

        void OpenNotice(Ping n)
        {
            // Closes the drawer at once with slide 0, so it vanishes without the slide-out
            // animation.
            drawer = false;
            slide = 0;
            // Routes by notice kind: a duel joins the invite, a trade opens the Community hub on
            // tab 2 with the offer pending, and a deck shows that shared deck. Any other kind
            // opens the sender's profile.
            if (n.kind == "duel")
            {
                OpenFriends();
                invite = n.@ref;
                FriendRequest("join");
            }
            else if (n.kind == "trade")
            {
                pendingOffer = n.@ref;
                Hub(Hall.Tab.Community, 2);
            }
            else if (n.kind == "deck")
            {
                section = Section.Community;
                hubTab = 1;
                subTab = 0;
                ShowDeck(n.deck);
            }
            else ProfileOf(n.who);
        }

        void DrawerPanel()
        {
            // SmoothStep eases the 0–1 slide value. The 412 px panel moves in from the right edge,
            // and the page behind it darkens up to 19% black.
            float progress = Mathf.SmoothStep(0, 1, slide);
            float w = 412, x = pageW - w * progress, inner = w - 44, top = 76, bottom = pageH - 68;
            Fill(Box(0, top, pageW, bottom - top), new Color(0, 0, 0, .19f * progress));
            Fill(Box(x, top, w, bottom - top), new Color(.024f, .047f, .075f, 1));
            Fill(Box(x, top, 2, bottom - top), Brass);
            // The panel is still drawn while closing so the slide-out is visible, but its controls
            // run only while the drawer is open.
            if (!drawer) return;
            x += 22;
            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                // Escape works in two steps: the first press clears a selected friend, the second
                // closes the drawer. ev.Use stops other handlers from also reacting.
                if (selectedFriend != "") selectedFriend = confirmFriend = "";
                else drawer = false;
                ev.Use();
                return;
            }
            Caption(Box(x, top + 8, inner - 50, 44), "FRIENDS", 28, Honey, TextAnchor.MiddleLeft, false, true);
            Rect close = Box(x + inner - 42, top + 8, 42, 44);
            Caption(close, "×", 36, close.Contains(ev.mousePosition) ? Ivory : Honey, TextAnchor.MiddleCenter, false, true);
            if (MenuHit(close, true)) drawer = false;
            friendSearch = InputBox(Box(x, top + 60, inner - 100, 39), friendSearch, 20);
            if (friendSearch == "") Caption(Box(x + 11, top + 61, inner - 124, 36), "ADD FRIEND", 16, Muted, TextAnchor.MiddleLeft, false, true);
            // Adding needs an idle hub and a search text that isn't blank after trimming; the
            // trimmed text is what gets sent.
            bool canAdd = !hubBusy && friendSearch.Trim().Length > 0;
            Rect add = Box(x + inner - 92, top + 60, 92, 39);
            if (canAdd) MacInterface.DrawTexture(add, Resources.Load<Texture2D>("MainMenu/continueStory"), ScaleMode.StretchToFill, true);
            else Fill(add, new Color(.17f, .19f, .21f));
            Caption(add, "Add", 19, canAdd ? Ink : Muted, TextAnchor.MiddleCenter, false, false);
            if (MenuHit(add, canAdd)) Relation("add", friendSearch.Trim());
            float listTop = top + 111;
            for (int i = 0; i < 2; i++)
            {
                Rect tab = Box(x + i * inner / 2, listTop, inner / 2, 42);
                // Tab 0 is Friends and tab 1 is Requests; a tab is active when its index matches
                // the requests flag.
                bool active = requests == (i == 1);
                if (active) MacInterface.DrawTexture(tab, Resources.Load<Texture2D>("MainMenu/continueStory"), ScaleMode.StretchToFill, true);
                else Emblem("panel", tab);
                Caption(tab, i == 0 ? "Friends" : "Requests" + (SocialCount > 0 ? " (" + SocialCount + ")" : ""), 20, active ? Ink : Ivory, TextAnchor.MiddleCenter, false, !active);
                // Switching tabs drops the selected friend and scrolls back to the top.
                if (MenuHit(tab, true) && !active) { requests = i == 1; selectedFriend = confirmFriend = ""; friendScroll = Vector2.zero; }
            }
            listTop += 56;
            Member[] list = Buddies.OrderBy(f => f.name).ToArray();
            // OrderByDescending on a bool puts duel notices first; the sort is stable, so the
            // other notices keep their order.
            Ping[] notes = (contacts.notices ?? Array.Empty<Ping>()).OrderByDescending(n => n.kind == "duel").ToArray();
            float viewH = bottom - listTop - 43, inset = inner - 21, y = 0, anchor = 0;
            Member chosen = null;
            // Runs twice. The first pass only measures, so the scroll content height is known
            // before BeginScrollView. The second pass draws. For the selected friend, the callback
            // records the member and, as the menu anchor, the row's page position 8 below its top.
            void Entries(bool draw)
            {
                y = 0;
                foreach (Ping n in notes) FriendRow(true, n, ref y, inset, ev, draw);
                foreach (Member f in list) FriendRow(false, f, ref y, inset, ev, draw, f.name == selectedFriend ? () => { chosen = f; anchor = listTop + y + 8 - friendScroll.y; } : null);
            }
            Entries(false);
            friendScroll = GUI.BeginScrollView(Box(x, listTop, inner, viewH), friendScroll, Box(0, 0, inset, Mathf.Max(viewH, y)));
            Entries(true);
            GUI.EndScrollView();
            // The footer shows one message, in priority order: busy text, then the hub message,
            // then the timed alert, which appears only on the Friends tab.
            Caption(Box(x, bottom - 42, inner, 40), hubBusy ? "Updating…" : hubMessage != "" ? hubMessage : !requests && Time.unscaledTime < socialUntil ? socialAlert : "", 16, Honey, TextAnchor.MiddleLeft, false, true);
            Rect menu = default(Rect);
            // The action menu opens 263 px left of the panel content, and only while the anchor
            // lies inside the visible list band.
            if (chosen != null && anchor + 60 > listTop && anchor < listTop + viewH) menu = FriendActions(chosen, x - 263, anchor);
            // A click outside the panel that doesn't land on the menu first clears the selection.
            // It closes the drawer when nothing is selected or when the click is below the panel.
            if (ev.type == EventType.MouseDown && (ev.mousePosition.x < x - 22 || ev.mousePosition.y < top || ev.mousePosition.y > bottom) && !menu.Contains(ev.mousePosition))
            {
                if (selectedFriend != "" && ev.mousePosition.y < bottom) selectedFriend = confirmFriend = "";
                else drawer = false;
                ev.Use();
            }
        }

        Rect FriendActions(Member f, float x, float anchor)
        {
            // Each entry is a label, an icon name and an action. Entries added through Action have
            // an empty icon, which marks them as command rows for the separator and glyph below.
            var actions = new List<(string, string, System.Action)>();
            void Action(string command, string label)
            {
                actions.Add((label, "", () => Relation(command, f.name)));
            }
            // A blocked member gets only Unblock. Friends get profile, challenge, deck, trade,
            // remove and block. A sent request gets profile, withdraw and block, and any other
            // status gets profile and block.
            if (f.status == "blocked") Action("unblock", "Unblock");
            else
            {
                actions.Add(("View Profile", "person", () => ProfileOf(f.name)));
                if (f.status == "friends")
                {
                    actions.Add(("Challenge", "swords", () => Hub(Hall.Tab.Challenge)));
                    actions.Add(("List My Deck", "cards", () => Share(null, f.name)));
                    actions.Add(("Propose Trade", "coins", () => Hub(Hall.Tab.Trade)));
                    Action("remove", "Remove Friend");
                }
                else if (f.status == "sent") Action("remove", "Withdraw");
                Action("block", "Block");
            }
            // For example, six friend actions give a height of 6 × 41 + 16 = 262. The top is
            // clamped so the menu stays at least 12 px inside the page.
            float height = actions.Count * 41 + 16, top = Mathf.Clamp(anchor, 12, pageH - height - 12);
            Rect menu = Box(x, top, 232, height);
            Emblem("deckFrame", menu);
            top += 8;
            foreach ((string label, string icon, System.Action act) in actions)
            {
                Rect row = Box(x + 8, top, 216, 40);
                if (row.Contains(Event.current.mousePosition)) Fill(row, Slate);
                // Draws a brass divider above the first command row (Remove or Withdraw), or above
                // Block when the menu has only two rows.
                if (icon == "" && ((label.Contains("Remove") || label.Contains("Withdraw")) || actions.Count == 2)) Line(x + 16, top, 200, Brass);
                if (icon == "") Caption(Box(x + 16, top, 24, 40), label.Contains("Block") ? "⊘" : "−", 22, Honey, TextAnchor.MiddleCenter, false, true);
                if (icon != "") Emblem(icon, Box(x + 17, top + 9, 22, 22));
                Caption(Box(x + 48, top, 180, 40), label, 18, act == null ? Muted : Ivory, TextAnchor.MiddleLeft, false, true);
                // Every row is disabled while a hub request is running, so no second social
                // command can start.
                if (MenuHit(row, act != null && !hubBusy)) act();
                top += 41;
            }
            return menu;
        }

        void OpenCampaign()
        {
            // Parses the campaign JSON from Resources only on first entry and keeps it for later
            // visits.
            if (campaign == null) campaign = JsonUtility.FromJson<Campaign>(Resources.Load<TextAsset>("Conquest/Campaign").text);
            section = Section.Conquest;
            campaignPage = CampaignPage.Overview;
            story = null;
            storyError = null;
            // Clears the old story and error before fetching, so the overview never shows another
            // run's state.
            ReadCampaign();
        }

        async void ReadCampaign()
        {
            // Ignores the call while a story request is in flight.
            if (storyBusy) return;
            storyBusy = true;
            storyError = null;
            try
            {
                string data = await account.RankedRequest("conquest/state", null, destroyCancellationToken);
                story = JsonUtility.FromJson<StoryReply>(data).story;
                // CampaignReturn is cleared before it is used, so a returning battle is handled
                // only once. A won encounter shows its After page. Otherwise, if an encounter is
                // still open, the player goes straight back to deck choice.
                if (CampaignReturn != null)
                {
                    Encounter outcome = Array.Find(campaign.encounters, e => e.id == CampaignReturn);
                    CampaignReturn = null;
                    if (outcome != null && CampaignWon)
                    {
                        encounter = outcome;
                        ShowCampaignPage(CampaignPage.After);
                        return;
                    }
                    if (CurrentEncounter != null)
                    {
                        encounter = CurrentEncounter;
                        ChooseArmy();
                    }
                }
            }
            catch (Exception e)
            {
                // Failures, including cancellation when the behaviour is destroyed, become
                // storyError text instead of escaping the async void.
                storyError = e.Message;
            }
            finally
            {
                storyBusy = false;
            }
        }

        /// <summary>
        /// story.cleared indexes the next battle. For example, cleared 3 gives encounters[3], the
        /// fourth battle. A negative value, a value past the end, or no story at all gives null.
        /// </summary>
        Encounter CurrentEncounter => story == null || story.cleared < 0 || story.cleared >= campaign.encounters.Length
            ? null
            : campaign.encounters[story.cleared];

        void ShowCampaignPage(CampaignPage page)
        {
            campaignPage = page;
            lineIndex = 0;
            // Clearing typingLine makes DrawDialogue restart the typewriter on the new page's
            // first line.
            typingLine = null;
            storyError = null;
        }

        /// <summary>
        /// Counts this chapter's encounters up to and including the battle. For example, with [A1,
        /// A2, B1, B2], B2 is "Battle 2".
        /// </summary>
        string BattleTitle(Encounter battle)
        {
            int number = 0;
            foreach (Encounter e in campaign.encounters)
            {
                if (e.chapter == battle.chapter) number++;
                if (e == battle) break;
            }
            return $"Battle {number}: {battle.title}";
        }

        void BeginLine(StoryLine line)
        {
            typingLine = line;
            revealStart = Time.unscaledTime;
            visibleLetters = 0;
            typedText = null;
            // revealTimes[i] is the number of seconds after revealStart at which letter i appears.
            revealTimes = new float[line.text.Length];
            float clock = 0;
            for (int i = 0; i < line.text.Length; i++)
            {
                char c = line.text[i];
                revealTimes[i] = clock;
                // Spaces take .006 s and other letters .021 s; commas add .055 s and sentence ends
                // add .11 s. For "Hi, you" the letters appear at 0, .021, .042, .118 (space) and
                // .124.
                clock += char.IsWhiteSpace(c) ? .006f : .021f;
                if (",;:".IndexOf(c) >= 0) clock += .055f;
                else if (".!?…".IndexOf(c) >= 0) clock += .11f;
            }
        }

        void RevealLetters(float elapsed)
        {
            int before = visibleLetters;
            while (visibleLetters < revealTimes.Length && revealTimes[visibleLetters] <= elapsed) visibleLetters++;
            // Rebuilds the string only when the count changed, or when no text has been built yet
            // for this line.
            if (before == visibleLetters && typedText != null) return;
            const string hidden = "<color=#00000000>";
            string line = typingLine.text;
            // The unrevealed tail stays in the string but is fully transparent, so the line wraps
            // to its final layout from the first letter. Passing infinity reveals every letter.
            typedText = visibleLetters == line.Length ? line : line[..visibleLetters] + hidden + line[visibleLetters..] + "</color>";
        }

        void AdvanceDialogue(bool last)
        {
            // The first press finishes the typing; only a further press moves on.
            if (visibleLetters < typingLine.text.Length)
            {
                RevealLetters(float.PositiveInfinity);
                return;
            }
            if (!last)
            {
                lineIndex++;
                return;
            }
            // Intro pages after the first battle are recorded on the server first; UpdateStory
            // then picks the next page.
            if (campaignPage == CampaignPage.Intro && story.cleared > 0)
            {
                UpdateStory("introduce");
                return;
            }
            if (campaignPage == CampaignPage.Intro) ShowCampaignPage(CampaignPage.Before);
            else if (campaignPage == CampaignPage.Before) ChooseArmy();
            else if (Array.IndexOf(campaign.encounters, encounter) % 4 == 3) ShowCampaignPage(CampaignPage.Complete);
            else ContinueCampaign();
        }

        void DrawDialogue(StoryLine[] lines, float y, float width)
        {
            StoryLine line = lines[lineIndex];
            // Starts the typewriter whenever the shown line changes.
            if (typingLine != line) BeginLine(line);
            RevealLetters(Time.unscaledTime - revealStart);
            bool hidden = visibleLetters < line.text.Length, last = lineIndex == lines.Length - 1;
            Caption(Box(left, y, width, 25), encounter.chapter, 18, Honey, TextAnchor.MiddleLeft, false, true);
            Emblem("rule", Box(left, y + 23, 370, 17));
            Caption(Box(left, y + 41, width, 45), line.speaker, 33, Ivory, TextAnchor.MiddleLeft, true, true);
            // Created once with rich text on, so the transparent color tag hides the untyped
            // letters.
            dialogueStyle ??= new GUIStyle(Letter(23, menuSerif, TextAnchor.UpperLeft)) { richText = true };
            Rect r = Box(left, y + 98, width, 86);
            dialogueStyle.normal.textColor = Color.black;
            // A black copy offset by 1 px is drawn first and the ivory text on top of it, giving a
            // drop shadow.
            GUI.Label(Box(r.x + 1, r.y + 1, width, 86), typedText, dialogueStyle);
            dialogueStyle.normal.textColor = Ivory;
            GUI.Label(r, typedText, dialogueStyle);
            // Going back shows the earlier line in full at once.
            if (lineIndex > 0 && BackLink(Box(left, pageH - 79, 224, 48), "Previous", !storyBusy))
            {
                lineIndex--;
                BeginLine(lines[lineIndex]);
                RevealLetters(float.PositiveInfinity);
                return;
            }
            string label = hidden ? "Show All" : !last ? "Next" : campaignPage == CampaignPage.Before ? "Choose Deck" : "Continue";
            bool advance = CampaignAction(Box(pageW - left - 260, pageH - 85, 260, 58), label);
            Event ev = Event.current;
            // Space and Enter advance like the button, but only while no story request is running.
            if (!storyBusy && ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Space || ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                ev.Use();
                advance = true;
            }
            // Clicking the text while it is still typing reveals it.
            if (hidden && !storyBusy && MenuHit(Box(left, y, width, 184), true)) advance = true;
            if (advance) AdvanceDialogue(last);
        }

        /// <summary>
        /// An introduction is needed at cleared 4 until the watchers are introduced, and at 8, 12,
        /// 16 and so on until introducedChapter matches. For example, cleared 8 with
        /// introducedChapter 4 gives true.
        /// </summary>
        bool NeedsIntroduction => story != null && (story.cleared == 4 && !story.watchersIntroduced ||
            story.cleared >= 8 && story.cleared % 4 == 0 && story.introducedChapter != story.cleared);

        void ContinueCampaign(bool newRun = false)
        {
            encounter = CurrentEncounter;
            if (encounter == null)
            {
                ShowCampaignPage(CampaignPage.Overview);
                return;
            }
            // A new run always starts on the Intro page; otherwise the Intro shows only when
            // NeedsIntroduction asks for it.
            ShowCampaignPage((newRun || NeedsIntroduction) ? CampaignPage.Intro : CampaignPage.Before);
        }

        async void UpdateStory(string change)
        {
            if (storyBusy) return;
            storyBusy = true;
            storyError = null;
            try
            {
                // The body is built by hand. For example, run 2 introducing at cleared 8 gives
                // {"expectedRun":2,"introduceChapter":8}. A "start" change adds no field.
                string import = change == "restart" ? ",\"restart\":true"
                    : change != "introduce" ? ""
                    : story.cleared == 4 ? ",\"introduceWatchers\":true" : ",\"introduceChapter\":" + story.cleared;
                string data = await account.RankedRequest("conquest/story", "{\"expectedRun\":" + story.run + import + "}", destroyCancellationToken);
                story = JsonUtility.FromJson<StoryReply>(data).story;
                // Start and restart pass true, forcing the Intro; an introduction passes false, so
                // the refreshed story decides the page.
                ContinueCampaign(change != "introduce");
            }
            catch (Exception e)
            {
                storyError = e.Message;
            }
            finally
            {
                storyBusy = false;
            }
        }

        void ChooseArmy()
        {
            pickerMode = null;
            ShowCampaignPage(CampaignPage.Army);
            // Reloads the decks so the picker shows the current list and its issues.
            account.ReloadDecks();
        }

        async void StartCampaignBattle()
        {
            if (storyBusy) return;
            SavedDecks.Choice deck = account.Decks?.Selected;
            // A missing deck or one with an Issue makes the call do nothing.
            if (deck == null || deck.Issue != null) return;
            storyBusy = true;
            storyError = null;
            try
            {
                var token = destroyCancellationToken;
                string data = await account.RankedRequest("conquest/start",
                    JsonUtility.ToJson(new BattleRequest { expectedRun = story.run, encounter = encounter.id, deckId = deck.Id }), token);
                // The reply's code names the room whose opening state is fetched next; the
                // encounter id is then stamped onto it.
                string code = JsonUtility.FromJson<StoryReply>(data).code;
                RankedRoom.Current = RankedRoom.Parse(await account.RankedRequest("rooms/" + code + "/state?phase=opening", null, token));
                RankedRoom.Current.encounter = encounter.id;
                PrepareMatchup(deck);
                // Play runs only after both requests succeed; any failure leaves the page in place
                // and shows storyError.
                PracticeDeck = null;
                Play();
            }
            catch (Exception e)
            {
                storyError = e.Message;
            }
            finally
            {
                storyBusy = false;
            }
        }

        bool CampaignAction(Rect r, string label)
        {
            // While a request runs, the button is grayed out, shows no hover and takes no clicks.
            bool hot = !storyBusy && r.Contains(MenuPointer);
            Emblem(hot ? "continueHover" : "continueStory", r, storyBusy ? Color.gray : Color.white);
            GUIStyle style = Letter(25, menuSerif, TextAnchor.MiddleCenter);
            style.normal.textColor = new Color32(37, 20, 4, 255);
            GUI.Label(r, label + "  ›", style);
            return MenuHit(r, !storyBusy);
        }

        void CampaignOverview(Encounter current)
        {
            // Tries the serif OS fonts once; if none is created, it falls back to the reading
            // font.
            menuSerif = menuSerif != null ? menuSerif : Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            float right = pageW - left, bottom = pageH - 256, copy = right - left - 385;
            Emblem("conquestShade", Box(0, pageH - 370, pageW, 370));
            // While the inbox popup is open, it replaces the overview controls.
            if (inboxVisible)
            {
                MenuPopup();
                return;
            }
            MenuHeader(left - 8, right);
            if (BackLink(Box(left, 92, 328, 50), "Back To Play Menu", !storyBusy)) { section = Section.Modes; playEntryPointer = MenuPointer; return; }
            bool restart = campaignPage == CampaignPage.Restart;
            Caption(Box(left, bottom, 225, 27), "CONQUEST", 18, Honey, TextAnchor.MiddleLeft, false, true);
            Emblem("rule", Box(left, bottom + 23, 370, 18));
            // A null encounter means every battle is cleared, so the heading reads "Chapter V
            // Complete" and no begin button is drawn.
            Caption(Box(left, bottom + 38, copy, 58), restart ? "Start Story Over?" : current?.chapter ?? "Chapter V Complete", 42, Ivory, TextAnchor.MiddleLeft, true, true);
            Emblem("rule", Box(left, bottom + 94, Mathf.Min(copy, 650), 18));
            Caption(Box(left, bottom + 111, copy, 42), restart ? "Story progress resets. You keep your collected cards and gold." : current == null ? "Coming soon  —  Chapter VI, The Elemental Awakening" : "Next Battle  —  " + current.title, 23, Ivory, TextAnchor.MiddleLeft, false, true);
            Rect begin = Box(right - 344, bottom + 150, 344, 74), cancel = Box(left, bottom + 165, 192, 46);
            if (restart)
            {
                if (ClaimButton(cancel, "Cancel", !storyBusy)) ShowCampaignPage(CampaignPage.Overview);
                if (CampaignAction(begin, "Confirm Restart")) UpdateStory("restart");
            }
            else
            {
                if ((story?.started ?? false) && ClaimButton(cancel, "Start Story Over", !storyBusy)) ShowCampaignPage(CampaignPage.Restart);
                // current is non-null only when story exists, so story.started can't be null here.
                if (current != null && CampaignAction(begin, story.started ? "Continue Conquest" : "Start Conquest"))
                {
                    if (story.started) ContinueCampaign();
                    else UpdateStory("start");
                }
            }
            if (!string.IsNullOrEmpty(storyError)) Words(Box(left, pageH - 42, right - left, 40), storyError, 16, Gold, false, TextAnchor.MiddleLeft);
        }

        void PrepareMatchup(SavedDecks.Choice deck)
        {
            versusDeck = deck.Name;
            // Keeps the deck's name and cover cards for the versus screen.
            versusCards = new DeckPreview(deck).Cover;
        }

        Texture2D DrawEncounterBackdrop(float w, float h)
        {
            float horizon = h / 2;
            Rect full = Box(0, 0, w, h);
            // Uses the encounter art when set, otherwise the menu background, and returns
            // whichever was drawn.
            Texture2D art = sceneArt ? sceneArt : background;
            MacInterface.DrawTexture(full, art, ScaleMode.ScaleAndCrop, true);
            // A 64% dark overlay and a shade over the lower half plus 145 px darken the art behind
            // the text.
            Fill(full, new Color(.012f, .024f, .055f, .64f));
            Emblem("conquestShade", Box(0, horizon - 145, w, h - horizon + 145));
            return art;
        }
    }
}
