/*
 * Draws the deck-selection screen shared by practice, ranked, conquest and friend duels, runs the
 * friend-duel lobby flow, and provides helpers for the daily rewards panel. DrawLoadout and
 * DrawFriends are immediate-mode draw calls that run every GUI event; they read and change shared
 * fields such as section, inspecting, friendLobby and friendAction, and a click usually returns
 * early so the rest of the frame draws nothing. FriendRequest is the only code here that talks to
 * the lobby service. It sets friendAction while a user action is in flight, and a request counter
 * plus a cancellation token make late replies do nothing. OpenFriends must run before
 * FriendRequest, because it creates the token source the requests use. The daily helpers throttle
 * polling through nextHomeDaily and turn the board's raw values into labels, day strips and
 * progress meters.
 */
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        private void DrawLoadout()
        {
            // The serif font is created once and then reused; if no listed OS font can be loaded,
            // the code falls back to reading.
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(
                new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            bool conquest = section == Section.Conquest, friends = section == Section.Friends,
                picking = section == Section.Difficulty;
            string modeTitle = conquest ? "Conquest"
                : friends ? "Play A Friend"
                    : rankedPick ? "Play Ranked" : "Practice";
            FriendLobby lobby = friendLobby;
            SavedDecks decks = account.Decks;
            BindPicker(modeTitle, decks);
            // Difficulty choice needs a selected deck, so without one the screen drops back to the
            // deck list and skips the rest of this frame.
            if (picking && decks?.Selected == null) { section = Section.Decks; return; }
            // When set, this freezes deck choice: an account call is running, a campaign action is
            // in flight, a friend request is pending, the duel has started, or the local guest has
            // already readied with the current deck.
            bool lock_ = account.Busy || (conquest && storyBusy) ||
                (friends && (friendBusy || lobby.started || (!lobby.isHost && lobby.ready)));
            bool collectionPick = section == Section.Decks && rankedPick;
            // This flag is false for conquest, friend lobbies and the ranked collection view, so
            // only the remaining screens show the XP/Gold line further down.
            bool purchases = !conquest && !friends && !collectionPick;
            // Non-conquest screens are 68 units shorter, and the footer drawn below uses this
            // reduced height as its top.
            float page = conquest ? pageH : pageH - 68f;
            float rightWidth = pageW - left;
            float eyebrowY = page - 245f;
            float panelW = rightWidth - left - 465f;

            Emblem("conquestShade", Box(0f, page - 390f, pageW, 390f), null);
            if (inboxVisible)
            {
                MenuPopup();
                return;
            }
            MenuHeader(left - 8f, rightWidth);
            if (!conquest)
            {
                Section drawn = section;
                foot = page;
                // The footer can navigate away or wait for the account. If the section changed
                // while it was drawing, or the account is not ready, the rest of this layout would
                // be stale, so drawing stops here.
                MenuFooter(left - 8f, rightWidth);
                if (section != drawn || !account.Ready) return;
            }

            Rect leave = Box(left, 92f, friends ? 244 : picking ? 256 : 328, 50f);
            bool interactive = friends ? !friendBusy : !storyBusy && !account.Busy;
            if (BackLink(leave, friends ? "Leave Lobby" : conquest ? "Back To Conquest"
                : picking ? "Back To Decks" : rankedPick ? "Back To Ranked" : "Back To Play Menu", interactive))
            {
                // Leaving always ends deck inspection, so the next screen does not open in inspect
                // mode.
                inspecting = false;
                if (friends) FriendRequest("leave");
                else if (conquest) ShowCampaignPage(CampaignPage.Overview);
                else { section = picking ? Section.Decks : rankedPick ? Section.Ranked : Section.Modes; }
                return;
            }

            // The card fan only appears when a deck is selected, no card is being inspected, and
            // that deck's preview has cover cards.
            if (!friends && !conquest && decks?.Selected != null && inspected == null
                && previews[decks.Index].Cover.Length > 0)
            {
                Card[] cover = previews[decks.Index].Cover;
                float coverHeight = Mathf.Min(290f, eyebrowY - 170f);
                // Each card is 1.4 times as tall as it is wide, after 8 units of padding. For
                // example, a height of 290 gives a card width of (290 - 8) / 1.4 ≈ 201.4.
                float third = (coverHeight - 8f) / 1.4f;
                // Overlap is the share of a card width each further card moves right, capped at
                // 0.84 so the fan fits panelW. Max(1, …) stops a division by zero when there is
                // one card. With width 201.4, three cards and panelW 600: (600 - 20 - 201.4) /
                // 402.8 ≈ 0.94, which is capped to 0.84.
                float overlap = Mathf.Min(0.84f, (panelW - 20f - third) / (third * Mathf.Max(1, cover.Length - 1)));
                // The total width is one card plus the offset of each extra card. For the example
                // above, 201.4 × (1 + 0.84 × 2) ≈ 539.8, and the next line centres this width in
                // the panel.
                float coverWidth = third * (1f + overlap * (cover.Length - 1));
                Rect spread = Box(left + (panelW - coverWidth) * 0.5f, 148f + (eyebrowY - 148f - coverHeight) * 0.5f, coverWidth, coverHeight);
                Fan(spread, cover, overlap);
                // Clicking the fan opens inspect mode with the list scrolled to the top, just like
                // the View Deck buttons do.
                if (!inspecting && !lock_ && MenuHit(spread, true))
                { inspecting = true; listScroll = Vector2.zero; }
            }

            if (friends)
            {
                // The last argument is true only for a selected deck with no issue and exactly 40
                // cards. The same test decides canStart below.
                FriendLobbyDetails(left + 14f, page, panelW - 14f,
                    decks?.Selected != null && decks.Selected.Issue == null && decks.Selected.Cards.Count == 40);
            }
            else
            {
                Caption(Box(left, eyebrowY, panelW, 25f), picking ? "PRACTICE" : "CHOOSE YOUR DECK",
                    18, Honey, TextAnchor.MiddleLeft, false, true);
                Emblem("rule", Box(left, eyebrowY + 24f, 345f, 16f), null);
                Caption(Box(left, eyebrowY + 38f, panelW, 58f), conquest ? encounter.chapter
                    : picking ? "Choose Difficulty" : modeTitle, 38, Ivory, TextAnchor.MiddleLeft, true, true);
                Emblem("rule", Box(left, eyebrowY + 94f, Mathf.Min(panelW, 610f), 17f), null);
                Caption(Box(left, eyebrowY + 111f, panelW - (conquest ? 0 : 165), 34f),
                    conquest ? BattleTitle(encounter) : decks?.Selected?.Name ?? "No deck selected",
                    23, Ivory, TextAnchor.MiddleLeft, false, true);
                if (!conquest && !inspecting && decks?.Selected != null && GalleryButton(Box(left + panelW - 158f,
                    eyebrowY + 110f, 148f, 36f), "View Deck", true, true))
                { inspecting = true; listScroll = Vector2.zero; }
                if (conquest)
                    Caption(Box(left, eyebrowY + 148f, panelW, 27f),
                        account.Name + " vs " + encounter.opponent, 18, Honey, TextAnchor.MiddleLeft, false, true);
                if (purchases)
                    Caption(Box(left, eyebrowY + 148f, panelW, 27f), picking ?
                        account.Name + " · " + Difficulty : "Earn XP and Gold. Honor stays unchanged.",
                        18, Honey, TextAnchor.MiddleLeft, false, true);
                if (collectionPick)
                    Caption(Box(left, eyebrowY + 148f, panelW, 27f), RankSummary(),
                        18, Honey, TextAnchor.MiddleLeft, false, true);
            }

            // The connection notice appears only on the difficulty screen, and only once the
            // account is no longer busy retrying.
            if (picking && practiceUnavailable && !account.Busy)
                Caption(Box(left, eyebrowY + 189f, panelW, 35f),
                    "Couldn’t connect to Practice. Check your connection and try again.",
                    16, Ivory, TextAnchor.MiddleLeft, false, true);

            // The deck list grows by 68 units per deck for at most four decks, minus 5, and is
            // never shorter than 98. For example, 2 decks give 131, 6 decks give 267, and 0 decks
            // give 98.
            float listHeight = inspecting ? 324 : picking ? 248 : Mathf.Max(98, Mathf.Min(4,
                decks != null ? decks.Choices.Count : 0) * 68 - 5);
            // The panel is anchored to the bottom of the page, so a taller list moves its top edge
            // upward. Inspect mode adds a further 16 units and uses a thicker bezel.
            float panelX = rightWidth - 428f, panelY = page - listHeight - 228f - (inspecting ? 16 : 0),
                bezel = inspecting ? 16 : 10;
            Emblem("deckFrame", Box(panelX - 22f, panelY - (inspecting ? 0 : bezel), 450f,
                listHeight + 194f + bezel), null);
            // In inspect mode the frame starts at panelY, and the contents move down by the bezel.
            // In list mode the frame starts one bezel above the contents instead.
            if (inspecting) panelY += bezel;
            if (!inspecting)
                Caption(Box(panelX, panelY + 10f, 405f, 33f), picking ? "Difficulty" : "Saved Decks",
                    23, Honey, TextAnchor.LowerCenter, true, true);
            if (inspecting)
            {
                DeckHeading(Box(panelX + 14f, panelY + 3f, 274f, 46f), decks.Selected.Name);
                if (BackLink(Box(panelX + 297f, panelY + 7f, 102f, 38f), "Back", true, true))
                { inspecting = false; return; }
            }
            else if (!picking && account.DeckLoadFailed
                && MenuLink(Box(panelX + 317f, panelY + 8f, 82f, 38f), "Retry", !lock_))
                account.ReloadDecks();
            Emblem("rule", Box(panelX, panelY + 44f, 405f, 13f), null);
            Rect listArea = Box(panelX, panelY + 63f, 405f, listHeight);
            // Inspect mode reads decks.Selected and previews[decks.Index] without a null check. It
            // depends on inspecting only being set while a deck is selected.
            if (inspecting) InspectDeck(listArea, previews[decks.Index]);
            else if (picking) DifficultyList(listArea);
            else PickerList(listArea, decks, lock_);

            SavedDecks.Choice choice = decks?.Selected;
            float controlTop = listArea.yMax;
            if ((friends || conquest) && !inspecting && choice != null &&
                GalleryButton(Box(panelX, controlTop + 4f, 142f, 32f), "View Deck  ›", true))
                { inspecting = true; listScroll = Vector2.zero; }
            // The status line shows the first message that applies: a deck load failure, then the
            // mode's own error or message, then the account status. Only if all of these are empty
            // does it fall back to the selected deck's issue, with the 40-card practice issue
            // shown in shorter words.
            string selected = account.DeckLoadFailed ? "Couldn’t update decks."
                : conquest ? storyError : friends ? friendMessage : account.Status;
            if (string.IsNullOrEmpty(selected))
                selected = choice?.Issue == "Practice requires 40 cards"
                    ? "A deck needs 40 cards." : choice?.Issue;
            // In a friend lobby the lobby message gets its own caption under the lobby details.
            // The right-hand status then shows only the deck's issue, so the message is not shown
            // twice.
            if (friends && !string.IsNullOrEmpty(friendMessage))
            {
                Caption(Box(left + 14f, page - 34f, panelW - 14f, 27f),
                    friendMessage, 16, Honey, TextAnchor.MiddleLeft, false, true);
                selected = choice?.Issue;
            }
            if (!string.IsNullOrEmpty(selected))
                Caption(Box(panelX + 145f, controlTop, 259f, 40f), selected, 15, Honey, TextAnchor.MiddleRight, false, true);
            else if (choice != null)
                Caption(Box(panelX + 162f, controlTop, 242f, 40f), inspecting || picking ?
                    choice.Count + " / 40 cards" : "Deck " + (decks.Index + 1) + " of " + decks.Choices.Count,
                    15, inspecting ? Ivory : Muted, TextAnchor.MiddleRight, false, true);

            // A run can start only with a selected deck that has no issue, has exactly 40 cards,
            // and the account is not busy.
            bool canStart = choice != null && choice.Issue == null && choice.Cards.Count == 40 && !account.Busy;
            // Friend lobby: the host may start only once the guest is ready and the host's own
            // deck can start. The guest may press the button to cancel Ready at any time, or to
            // become ready with a deck that can start. Other modes also need the lock to be clear.
            bool canContinue = friends ? !friendBusy && !lobby.started
                && (lobby.isHost ? lobby.ready && canStart
                    : lobby.ready || canStart)
                : canStart && !lock_;
            string label = conquest ? "Start Battle" : friends ? friendLobby.isHost
                ? friendAction == "start" ? "Starting…" : "Start Duel" : friendLobby.ready
                ? "Cancel Ready" : "Ready"
                : picking ? account.Busy ? "Preparing…"
                    : practiceUnavailable ? "Try Again" : "Start Practice"
                    : rankedPick ? "Find Match" : "Choose Difficulty";
            Rect button = Box(panelX + 31f, controlTop + 39f, 344f, 74f);
            // Conquest, difficulty and the host's Start Duel button use the battle plate with
            // crossed swords. The other buttons use the continue plate. The label is moved 17
            // units right to make room for the swords.
            bool battle = conquest || picking || (friends && friendLobby.isHost);
            string plate = (battle ?
                "battle" : "continue") + (canContinue && button.Contains(MenuPointer) ? "Hover" : "Story");
            Emblem(plate, button, canContinue ? Color.white : Color.gray);
            if (battle) Emblem("swords", Box(button.x + (picking ? 44 : 65), button.y + 19f, 36f, 36f), null);

            GUIStyle epic = Letter(23, menuSerif, TextAnchor.MiddleCenter);
            epic.normal.textColor = new Color32(37, 20, 4, 255);
            GUI.Label(battle ? Box(button.x + 17f, button.y, button.width, button.height) : button,
                label + "  ›", epic);
            // The click handling below runs only when the main button is pressed while it is
            // enabled.
            if (!MenuHit(button, canContinue)) return;
            inspecting = false;

            // The chosen deck id is saved under a key for each mode title, so each mode remembers
            // its own deck. It is not saved when a guest presses Cancel Ready, because nothing new
            // was chosen.
            if (!conquest && choice != null && (!friends || friendLobby.isHost || !friendLobby.ready))
            { PlayerPrefs.SetString(DeckPreference(modeTitle), choice.Id); PlayerPrefs.Save(); }

            // The same button runs a different action for each screen. A plain practice click
            // opens the difficulty screen, and the actual practice run starts only from that
            // screen.
            if (conquest) StartCampaignBattle();
            else if (friends) FriendRequest(friendLobby.isHost ? "start"
                : friendLobby.ready ? "unready" : "ready");
            else if (picking) StartWithDeck(choice);
            else if (rankedPick) BeginRanked(choice);
            else OpenDifficulty();
        }

        /// <summary>
        /// A user action is in flight while friendAction is not empty. Status polls never set it,
        /// so they do not count as busy.
        /// </summary>
        private bool friendBusy { get { return friendAction != ""; } }

        private bool FriendSessionActive
        {
            get {
                // A friend session counts as active only on the Friends section, and only while a
                // request is pending or a lobby exists.
                return section == Section.Friends && (friendBusy || friendLobby != null);
            }
        }

        private void OpenFriends()
        {
            // Cancelling and replacing the token source, and bumping the request id, makes every
            // earlier friend request ignore its reply. The reset then clears all lobby state, so
            // the screen starts at Host/Join.
            friendLifetime?.Cancel();
            friendLifetime?.Dispose();
            friendLifetime = new System.Threading.CancellationTokenSource();
            friendRequestId++;
            friendAction = "";
            friendLobby = null;
            invite = friendMessage = "";
            copiedUntil = 0;
            rankedPick = false;
            pickerMode = null;
            section = Section.Friends;
            // Decks are reloaded here because the lobby screen needs a playable deck for Ready and
            // Start.
            account.ReloadDecks();
        }

        private async void FriendRequest(string action)
        {
            // Only one user action runs at a time, and polls are also skipped during one. Each new
            // call increments the counter, which makes any earlier in-flight call stale.
            if (friendBusy) return;
            int requestId = ++friendRequestId;
            bool polling = action == "status";
            // Polling stops while this request is running. The finally block schedules the next
            // poll two seconds later, but only if this request is still the current one.
            friendPoll = float.MaxValue;
            if (!polling) { friendAction = action; friendMessage = ""; }
            var token = friendLifetime.Token;
            try
            {
                // The route uses the live lobby's code when there is one; otherwise it uses the
                // typed invite, which is the join case.
                string code = friendLobby?.code ?? invite;
                string body = polling ? null : "{}";
                if (action == "ready" || action == "start")
                {
                    var deck = account.Decks?.Selected;
                    if (deck == null || deck.Issue != null)
                    { friendMessage = "Select a playable deck."; return; }
                    // The deck id object and the deck payload are joined into one JSON object. The
                    // first object loses its closing brace, and the payload loses its first
                    // character, so both field lists share one pair of braces.
                    body = JsonUtility.ToJson(new FriendDeckId { deckId = deck.Id })
                        .TrimEnd('}') + "," + DeckPayload(deck.Cards).Substring(1);
                }
                string json = await account.RankedRequest(action == "host" ? "friends/host"
                    : "friends/" + code + "/" + action, body, token);
                var lobby = JsonUtility.FromJson<FriendLobby>(json);
                // The check runs again after the await. A reply that arrives after OpenFriends or
                // after a newer request must not overwrite newer state.
                if (token.IsCancellationRequested || requestId != friendRequestId) return;
                // When the server reports that the player has left, the local lobby state is
                // cleared and the screen goes back to Host/Join.
                if (lobby.left)
                {
                    friendLobby = null;
                    invite = friendMessage = "";
                    copiedUntil = 0;
                    pickerMode = null;
                    return;
                }
                // A poll keeps any message already shown, except the offline notice, which is
                // removed once a poll gets through again.
                if (!polling || friendMessage == LobbyOffline) friendMessage = "";
                if (lobby.started)
                {
                    // The "opening" action keeps the lobby busy while the room snapshot loads. The
                    // room is marked friendly, and the practice deck is cleared before play
                    // begins.
                    friendAction = "opening";
                    string snapshot = await account.RankedRequest("rooms/" + lobby.code + "/state?phase=opening", null, token);
                    if (token.IsCancellationRequested || requestId != friendRequestId) return;
                    RankedRoom.Current = RankedRoom.Parse(snapshot, null);
                    RankedRoom.Current.friendly = true;
                    PracticeDeck = null;
                    Play();
                }
                else friendLobby = lobby;
            }
            catch (System.OperationCanceledException)
            { return; }
            catch (System.Exception error)
            {
                if (token.IsCancellationRequested || requestId != friendRequestId) return;
                AccountError accountError = error as AccountError;
                if (accountError != null)
                {
                    // A 404 on any action except join means the lobby is gone, so local lobby
                    // state is dropped. A failed join keeps the typed code so the player can fix
                    // it.
                    if (accountError.Status == 404 && action != "join")
                    {
                        friendLobby = null;
                        pickerMode = null;
                        copiedUntil = 0;
                    }
                    friendMessage = accountError.Status == 404 ? action == "join"
                        ? "Lobby not found. Check the invite code." : "This lobby is no longer open."
                        : accountError.Message;
                }
                else
                {
                    friendMessage = polling ? LobbyOffline : "Couldn’t reach the lobby. Try again.";
                }
            }
            finally
            {
                // Stale or cancelled requests leave friendAction and friendPoll alone, because
                // they now belong to the newer request or session.
                if (!token.IsCancellationRequested && requestId == friendRequestId)
                {
                    friendAction = "";
                    friendPoll = Time.unscaledTime + 2f;
                }
            }
        }

        private static string CleanInvite(string text)
        {
            // Invite text is made uppercase, and all whitespace and hyphens are removed. For
            // example, "ab c-12" becomes "ABC12".
            return System.Text.RegularExpressions.Regex.Replace(text.ToUpperInvariant(), @"[\s-]", "");
        }

        private static bool ValidInvite(string text)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(text, "^[A-HJ-NP-Z2-9]{6}$");
        }

        private void DrawFriends()
        {
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(
                new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            float rightWidth = pageW - left;
            foot = pageH - 68f;
            DrawModeArt(3, pageW, pageH);
            // Once a lobby exists, the Friends section is drawn by the shared loadout screen
            // instead of the Host/Join form.
            if (friendLobby != null) { DrawLoadout(); return; }
            Emblem("conquestShade", Box(0f, foot - 310f, pageW, 378f), null);
            float heading = (pageH - 720f) * 0.5f + 201f;
            float column = left + 14f;
            Emblem("rowFade", Box(column - 210f, heading - 94f, 810f, 525f), new Color(0.01f, 0.024f, 0.055f, 0.48f));
            if (inboxVisible) { MenuPopup(); return; }
            MenuHeader(left - 8f, rightWidth);
            MenuFooter(left - 8f, rightWidth);
            // The footer can change section during this call, and the rest of the form belongs
            // only to the Friends section.
            if (section != Section.Friends) return;

            // Escape acts like the back link, but only when no friend action is running. It is
            // consumed so no other control reacts to it.
            bool escape = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
            if (BackLink(Box(left, 92f, 328f, 50f), "Back To Play Menu", !friendBusy) || (escape && !friendBusy))
            {
                if (escape) Event.current.Use();
                GUI.FocusControl(null);
                section = Section.Modes;
                playEntryPointer = MenuPointer;
                return;
            }
            if (account.SetupNeeded || account.Decks?.Starters?.Length > 0)
            {
                DrawStarterSetup(heading);
                return;
            }
            MenuHeading(left - 8f, heading, "PLAY A FRIEND", 405f);
            Caption(Box(column, heading + 94f, 405f, 32f), "Invite a friend to a private duel.",
                21, Ivory, TextAnchor.MiddleLeft, false, true);
            Caption(Box(column, heading + 131f, 405f, 27f), "Friendly duels do not affect Honor.",
                16, Honey, TextAnchor.MiddleLeft, false, true);
            if (GoldAction(Box(column - 12f, heading + 175f, 400f, 84f),
                friendAction == "host" ? "Creating Lobby…" : "Host Game", !friendBusy, 24))
            {
                GUI.FocusControl(null);
                FriendRequest("host");
                return;
            }
            Caption(Box(column, heading + 286f, 370f, 30f), "Have an invite code?",
                21, Ivory, TextAnchor.MiddleLeft, false, true);

            Rect field = Box(column, heading + 328f, 209f, 49f);
            bool inviteFocused = GUI.GetNameOfFocusedControl() == "FriendInvite";
            Event current = Event.current;
            // Enter counts as submit only while the invite field has focus. It is consumed before
            // the text field draws, so the field never receives that keypress.
            bool submitted = inviteFocused && current.type == EventType.KeyDown &&
                (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter);
            if (submitted) current.Use();
            Fill(field, inviteFocused || field.Contains(MenuPointer) ? Honey : Brass);
            Fill(Box(field.x + 1f, field.y + 1f, field.width - 2f, field.height - 2f), Ink);
            if (inviteStyle == null)
                inviteStyle = new GUIStyle(GUIStyle.none) { font = MenuNumbers, fontSize = 23,
                    alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip,
                    padding = new RectOffset(8, 8, 0, 0) };
            inviteStyle.normal.textColor = inviteStyle.focused.textColor = Ivory;
            GUI.SetNextControlName("FriendInvite");
            bool guiEnabled = GUI.enabled;
            // The field is disabled during a friend action, and the caller's GUI.enabled value is
            // put back right after the field is drawn.
            GUI.enabled = guiEnabled && !friendBusy;
            // The field accepts up to 32 characters. Every change is cleaned the same way as
            // pasted codes, so what is stored in invite is always normalised.
            string edited = CleanInvite(GridKeys.Field(field, invite, 32,
                inviteStyle, "FriendInvite", false));
            GUI.enabled = guiEnabled;
            // Editing the code removes any earlier error message.
            if (edited != invite) { invite = edited; friendMessage = ""; }
            if (invite.Length == 0 && !inviteFocused)
                Caption(field, "Invite Code", 18, new Color32(184, 179, 171, 255),
                    TextAnchor.MiddleCenter, false, true);
            bool validInvite = ValidInvite(invite);
            if (ClaimButton(Box(column + 222f, heading + 326f, 151f, 53f),
                friendAction == "join" ? "Joining…" : "Join Game", validInvite && !friendBusy) || (submitted && !friendBusy))
            {
                // Enter with an invalid code does not send a request; it only shows a prompt.
                if (validInvite) { GUI.FocusControl(null); FriendRequest("join"); }
                else friendMessage = "Enter the six-character invite code.";
            }
            // A server message takes priority. Otherwise a hint appears only once six or more
            // characters have been typed and the code still does not match.
            Caption(Box(column, heading + 387f, 425f, 35f), friendMessage != "" ? friendMessage
                : (invite.Length >= 6 && !validInvite ? "Check the six characters in your invite code." : ""),
                16, Honey, TextAnchor.MiddleLeft, false, true);
        }

        private void FriendLobbyDetails(float x, float bottom, float width, bool playable)
        {
            FriendLobby lobby = friendLobby;
            // The guest counts as joined once the lobby reports a guest name. This decides the dot
            // colour and the status text.
            bool joined = !string.IsNullOrEmpty(lobby.guest);
            float top = bottom - 315f, w = Mathf.Min(418f, width);
            void PlayerRow(float rowTop, bool local, string name, string role)
            {
                // The local player's dot is always blue. The other player's dot is red once a
                // guest has joined, and muted before that.
                Emblem("dot", Box(x, rowTop + 13f, 13f, 13f), local
                    ? new Color(.30f, .72f, 1f) : joined ? new Color(1f, .36f, .26f)
                    : Muted);
                Caption(Box(x + 24f, rowTop, w - 177f, 40f), name, 21, Ivory, TextAnchor.MiddleLeft, false, true);
                Caption(Box(x + w - 150f, rowTop, 150f, 40f), role, 16, Honey, TextAnchor.MiddleRight, false, true);
            }
            Caption(Box(x, top, w, 28f), "FRIENDLY DUEL", 18, Honey, TextAnchor.MiddleLeft, true, true);
            Emblem("rule", Box(x, top + 29f, w, 15f), null);
            Caption(Box(x, top + 55f, w, 24f), "Invite Code", 17, Ivory, TextAnchor.MiddleLeft, false, true);
            Caption(Box(x, top + 77f, w - 150f, 56f), lobby.code, 38, Honey, TextAnchor.MiddleLeft, false, true);
            // For two seconds after copying, the button reads "Copied!", using the same unscaled
            // clock that sets copiedUntil.
            if (ClaimButton(Box(x + w - 139f, top + 83f, 139f, 44f),
                Time.unscaledTime < copiedUntil ? "Copied!" : "Copy Code", true))
            { GUIUtility.systemCopyBuffer = lobby.code; copiedUntil = Time.unscaledTime + 2f; }
            Emblem("divider", Box(x, top + 144f, w, 1f), Brass);
            PlayerRow(top + 156f, true, account.Name, lobby.isHost ? "Host · You" : "Guest · You");
            PlayerRow(top + 198f, false, lobby.isHost ? (joined ? lobby.guest : "Waiting for a friend…") : lobby.host,
                lobby.isHost ? "Guest" : "Host");
            // Pending actions come first in the status text, then a missing guest, then an
            // unplayable deck (except for a guest who is already ready), and finally host or guest
            // waiting text.
            string status = friendAction == "opening" ? "Opening your duel…"
                : friendAction == "leave" ? "Leaving lobby…"
                : !joined ? "Share the invite code with your friend."
                : !playable && (lobby.isHost || !lobby.ready) ? "Choose a playable deck."
                : lobby.isHost ? (lobby.ready ? "Your friend is ready. Start the duel when you’re ready."
                    : "Your friend is choosing a deck.") : (lobby.ready
                    ? "You’re ready. Waiting for the host to start." : "Choose a deck, then select Ready.");
            Caption(Box(x, top + 253f, w, 35f), status, 17, lobby.ready ? Mint : Ivory, TextAnchor.MiddleLeft, false, true);
        }

        private static string ResetLabel(DailyBoard board)
        {
            // Time left is board.expires minus realtimeSinceStartup, so expires must be on the
            // same clock.
            float seconds = board.expires - Time.realtimeSinceStartup;
            if (seconds <= 0f) return "Resetting…";
            if (seconds >= 3600f)
            {
                // Hours round down and minutes round up. For example, 5400 s gives "1 Hour", 3599
                // s gives "60 Minutes", and 61 s gives "2 Minutes".
                int hours = Mathf.FloorToInt(seconds / 3600f);
                return hours == 1 ? "Resets In 1 Hour" : "Resets In " + hours + " Hours";
            }
            int minutes = Mathf.CeilToInt(seconds / 60f);
            return minutes == 1 ? "Resets In 1 Minute" : "Resets In " + minutes + " Minutes";
        }

        private bool DailyClaim(Rect r, string label, bool enabled)
        {
            bool hover = enabled && r.Contains(MenuPointer);
            Emblem(hover ? "rewardBright" : "rewardClaim", r, enabled ? Color.white : Color.gray);
            // The plain "Claim" label uses a larger font than other labels, which are longer.
            GUIStyle text = Letter(label == "Claim" ? 19 : 15, menuSerif, TextAnchor.MiddleCenter);
            text.normal.textColor = new Color32(39, 21, 4, 255);
            GUI.Label(r, label, text);
            return MenuHit(r, enabled);
        }

        private bool NeedsDailySetup
        {
            get { return account.SetupNeeded || account.Decks?.Starters?.Length > 0; }
        }

        private DailyBoard CurrentDaily()
        {
            float now = Time.realtimeSinceStartup;
            // The daily board is polled at most once every 60 seconds, and never while setup is
            // needed or the account is busy.
            if (!NeedsDailySetup && !account.Busy && now >= nextHomeDaily)
            {
                nextHomeDaily = now + 60f;
                account.PollDaily();
            }
            DailyBoard board = account.Daily;
            // If the board expires before the next planned poll, the poll moves to the expiry
            // time. For example, at now = 100 with expires = 130, the next poll happens at 130
            // instead of 160.
            if (board != null && board.expires > now) nextHomeDaily = Mathf.Min(nextHomeDaily, board.expires);
            return board;
        }

        private void DailyUnavailable(Rect r)
        {
            Emblem("deckFrame", r, null);
            float contentX = r.x + 28f, contentW = r.width - 56f, y = r.center.y;
            Caption(Box(contentX, y - 104f, contentW, 39f), "Daily Rewards", 23, Honey,
                TextAnchor.MiddleCenter, true, true);
            Emblem("rule", Box(contentX, y - 63f, contentW, 16f), null);
            if (NeedsDailySetup)
            {
                Caption(Box(contentX, y - 31f, contentW, 30f), "Set up your collection to unlock",
                    18, Ivory, TextAnchor.MiddleCenter, false, true);
                Caption(Box(contentX, y - 2f, contentW, 30f), "daily rewards and challenges.",
                    18, Ivory, TextAnchor.MiddleCenter, false, true);
                // Setup is done on the Decks section, so the button only switches section.
                if (ClaimButton(Box(r.center.x - 110f, y + 48f, 220f, 47f), "Set Up Collection", !account.Busy))
                    section = Section.Decks;
            }
            else
            {
                Caption(Box(contentX, y - 26f, contentW, 42f), account.Busy ? "Loading rewards…"
                    : account.Status ?? "Daily progress is unavailable.",
                    18, Ivory, TextAnchor.MiddleCenter, false, true);
                if (!account.Busy && ClaimButton(Box(r.center.x - 95f, y + 48f, 190f, 47f), "Try Again", true))
                    nextHomeDaily = 0;
            }
        }

        private static string DailyName(DailyBoard.DailyReward reward)
        {
            // A reward whose value is not a string is treated as a gold amount. A string value is
            // a pack key, and known keys get a display name while other keys are shown as they
            // are.
            string pack = reward.value as string;
            if (pack == null) return reward.value + " Gold";
            string name = pack == "age" ? "Age of Conquest" : pack == "element"
                ? "Elemental Shift" : pack == "cosmic" ? "Cosmic Convergence" : pack;
            return name + " Pack";
        }

        private void DayStrip(Rect r, DailyBoard.DailyReward reward)
        {
            // The strip has seven equal slots, with each number centred in its slot.
            float step = r.width / 7f;
            for (int day = 1; day <= 7; day++)
            {
                bool current = day == reward.cycleDay;
                // Days before the current cycle day are complete, and so is the current day once
                // claimed. For example, cycleDay 3 unclaimed shows days 1–2 as taken and day 3 as
                // today, and claiming it adds day 3 to the taken days.
                bool completed = day < reward.cycleDay || (current && reward.claimed);
                float cx = r.x + (day - 0.5f) * step, cy = r.center.y;
                Emblem(completed ? "taken" : current ? "today" : "later",
                    Box(cx - 26f, cy - 21f, 52f, 42f), null);
                if (completed)
                {
                    Emblem("check", Box(cx - 12f, cy - 12f, 24f, 24f), Honey);
                    continue;
                }
                NumberedCaption(Box(cx - 21f, cy - 21f, 42f, 42f), day.ToString(), 22,
                    current ? Honey : new Color32(174, 192, 208, 255),
                    TextAnchor.MiddleCenter, MenuNumbers, true);
            }
        }

        private void DailyMeter(Rect track, DailyBoard.Challenge c)
        {
            // A complete challenge always shows a full meter. A target of zero or less shows an
            // empty meter. Otherwise progress is divided by target and clamped, so 3 of 4 gives
            // 0.75.
            float ratio = c.complete ? 1f : c.target > 0 ? Mathf.Clamp01((float)c.progress / c.target) : 0f;
            Emblem("meter", track, null);
            if (ratio <= 0f) return;
            // The fill is drawn at full width inside a group only ratio wide, so the fill image is
            // cropped rather than squashed.
            GUI.BeginGroup(Box(track.x, track.y, track.width * ratio, track.height));
            Emblem("meterFill", Box(0f, 0f, track.width, track.height), null);
            GUI.EndGroup();
        }

        private void RewardLine(Rect r, string label, string pack = null)
        {
            Rect icon = Box(r.x, r.center.y - 16f, 36f, 32f);
            // A reward with no pack key shows the coin emblem, and any other reward shows that
            // pack's shop art.
            if (pack == null) Emblem("rewardCoins", icon, null);
            else ShopArt(icon, new ShopOffer { id = pack });
            Caption(Box(r.x + 43f, r.y, r.width - 43f, r.height), label,
                18, Ivory, TextAnchor.MiddleLeft, false, true);
        }
    }
}
