/*
 * Draws the collection gallery and its filter popup, and runs the community hub: server requests,
 * a periodic presence pulse, navigation between hub views and new-alert detection. The gallery
 * reads the shared `choices` array: entries 0–6 are filter facets and entry 7 is the sort order.
 * Card presses are recorded on mouse-down and resolved on mouse-up, as either a drag into the deck
 * side panel or an inspection. Hub replies are applied only while `hubEpoch` is unchanged, and
 * `ResetHub` bumps it whenever the account changes. `TickHub` drives the timed work: pulses, quiet
 * market refreshes, deferred profile opens and pending duel invites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Lays out three bands: a toolbar at top, counters at top + 42, and a virtualised card
        /// grid from top + 82. The press state (`pressed`, `pressPoint`, `dragging`) survives
        /// across IMGUI events, so the release in a later event decides the outcome.
        /// </summary>
        private void DrawGallery(Rect panel, Rect side)
        {
            // A single always-visible toolbar, with search in the field itself
            // (identifiable magnifier + interior placeholder) and a filter popup on demand.
            float bx = panel.x + 16;
            float top = panel.y + 15;
            float panelContent = panel.width - 32;
            float axis = bx + panelContent;
            Fill(panel, new Color(0.024f, 0.048f, 0.082f, 0.96f));
            Line(panel.x, panel.y, panel.width, Brass);
            // The width stops at axis − 317, which leaves a 10 px gap before the filter button at
            // axis − 307, the sort button at axis − 211 and the three size icons from axis − 93.
            Rect searchRect = Box(bx, top, panelContent - 211 - 106, 38);
            FieldFrame(searchRect, GUI.GetNameOfFocusedControl() == "collectionSearch");
            GUIStyle typeNarrow = CollectionInput;
            // A left padding of 38 keeps typed text clear of the magnifier drawn at bx + 12, and
            // it matches the placeholder offset below.
            typeNarrow.padding.left = 38;
            string typedQuery = GridKeys.Field(searchRect, query, 80, typeNarrow, "FindCards", false);
            MacInterface.DrawTexture(Box(bx + 12, top + 10, 13, 13), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Honey, 1.4f, 7);
            ToolbarStroke(bx + 23, top + 21, 7, 45);
            // Filtering reruns only when the text actually changed, so idle frames never refilter.
            if (typedQuery != query)
            {
                query = typedQuery;
                ApplyCollection();
            }
            if (query.Length == 0 && GUI.GetNameOfFocusedControl() != "collectionSearch")
                Caption(Box(bx + 38, top, searchRect.width - 46, 38), "Search cards, traits or text", 16, new Color(0.690f, 0.750f, 0.80f), TextAnchor.MiddleLeft);

            // A facet value of 0 means "no filter". For example, choices {0,2,0,1,0,0,0,sort}
            // gives "Filters (2)". Index 7 is excluded because it holds the sort choice used on
            // the sort button.
            int activeFilters = choices.Take(7).Count(i => i != 0);
            if (GalleryButton(Box(axis - 307, top, 86, 38), activeFilters > 0 ? "Filters (" + activeFilters + ")" : "     Filters"))
            {
                filtersOpen = true;
                GUI.FocusControl(null);
            }
            // With no active filters the label leaves room for a funnel mark on its left.
            if (activeFilters == 0)
            {
                float funnel = axis - 296;
                ToolbarStroke(funnel, top + 12, 15, 0);
                ToolbarStroke(funnel, top + 12, 10, 51);
                ToolbarStroke(funnel + 15, top + 12, 10, 129);
                ToolbarStroke(funnel + 7, top + 20, 6, 90);
            }
            if (GalleryButton(Box(axis - 211, top, 110, 38), sortNames[choices[7]] + "  ▾")) OpenFacet(7);

            // The icons show 4×4, 3×3 and 2×2 grids for sizes 0, 1 and 2. Each cell is 18 / grid
            // px, so every icon covers 18 px. The choice persists under GalleryPref + "size".
            for (int i = 0; i < 3; i++)
            {
                Rect iconRect = Box(axis - 93 + i * 32, top + 3, 30, 32);
                if (i == gallerySize) FieldFrame(iconRect, true);
                int grid = 4 - i;
                float cell = 18 / (float)grid;
                Color iconColor = i == gallerySize || iconRect.Contains(MenuPointer) ? Honey : Muted;
                for (int y = 0; y < grid; y++) for (int x = 0; x < grid; x++) Fill(Box(iconRect.x + 6 + x * cell, iconRect.y + 7 + y * cell, cell - 1, cell - 1), iconColor);
                if (MenuHit(iconRect))
                {
                    gallerySize = i;
                    PlayerPrefs.SetInt(GalleryPref + "size", i);
                }
            }

            // Two calm counters: ownership folded into one number, and the shown count in prose.
            string counter = ownedEditions + " / " + collectionBook.Editions.Count + " Collected";
            Caption(Box(bx, top + 42, 151, 37), counter, 15, Honey, TextAnchor.MiddleLeft);
            bool narrowed = activeFilters > 0 || query.Length > 0;
            Caption(Box(bx + 158, top + 42, 145, 37), narrowed || account.Developer ? "·   " + matches.Length + " shown" : "·   Owned Cards", 15, Ivory, TextAnchor.MiddleLeft);
            if (narrowed && GalleryButton(Box(axis - 110, top + 43, 110, 32), "Clear Filters", true, false)) ClearGallery();

// A lost collection snapshot must be visible and retryable, never a silent empty state.
            if (account.DeckLoadFailed && GalleryButton(Box(bx + 315, top + 43, 138, 32), "Retry Refresh", !account.Busy && !DraftPending, false)) account.ReloadDecks();
            // The save status shows only outside the deck editor while a draft is pending. It
            // becomes clickable only after a failed save, and only when neither the account nor a
            // save is busy.
            if (!editing && DraftPending)
            {
                if (GalleryButton(Box(axis - 119 - 210, top + 43, 209, 34), saveFailed ? "Unsaved changes · Retry Save" : "Saving…", saveFailed && !account.Busy && !saving))
                    RetrySave();
            }

            Rect viewRect = Box(bx, top + 82, panelContent + 8, panel.yMax - top - 82 - 8);
            // Browsing gives 9, 7 or 5 columns and editing gives 7, 5 or 3, with size 2 adding one
            // more. So editing at size 2 gives 7 − 4 + 1 = 4 columns.
            int cols = editing ? 7 - gallerySize * 2 : 9 - gallerySize * 2;
            if (gallerySize == 2) cols++;
            // `gap` is the column pitch, and each card is 12 px narrower to leave spacing. For
            // example, a 909 px view with 9 columns gives a gap of 100, a card width of 88 and a
            // face height of 123.2.
            float gap = (viewRect.width - 9) / cols;
            float cardWidth = gap - 12;
            // Narrow editor cards stack their ownership line above the copy controls.
            bool cramped = editing && cardWidth < 135;
            // The row holds the face at 1.4× its width plus a caption band. The band is 47 px
            // normally, or 71 px when cramped: a 29 px ownership line, then controls at yMax + 27.
            float rowHeight = cardWidth * 1.4f + (cramped ? 71 : 47);
            // Keeps the first visible card in view when columns or row height change. For example,
            // with previousHeight 200, 9 columns and scroll 450, the top row is 2 and topIndex is
            // 18. With 7 columns it becomes row 18 / 7 = 2, so scroll = 2 × rowHeight.
            if (previousCols > 0 && (cols != previousCols || !Mathf.Approximately(previousHeight, rowHeight)))
            {
                int topIndex = Mathf.FloorToInt(galleryScroll.y / previousHeight) * previousCols;
                galleryScroll.y = (topIndex / cols) * rowHeight;
            }
            previousCols = cols;
            previousHeight = rowHeight;

            // Partial rows round up. The clamp pulls the scroll back when a narrower result list
            // leaves it past the end.
            float contentHeight = Mathf.CeilToInt(matches.Length / (float)cols) * rowHeight;
            galleryScroll.y = Mathf.Clamp(galleryScroll.y, 0, Mathf.Max(0, contentHeight - viewRect.height));
            Event current = Event.current;
            // The pointer is captured before BeginScrollView, which switches mousePosition to
            // content coordinates. A card counts as hovered only when the outer pointer is inside
            // the view, so cards clipped past the view edge ignore the mouse.
            Vector2 pointer = current.mousePosition;
            galleryScroll = GUI.BeginScrollView(viewRect, galleryScroll, Box(0, 0, viewRect.width - 21, contentHeight));
            // Only visible rows are drawn. The loop starts at the first card of the first visible
            // row and stops at the first row starting below the view's bottom.
            for (int index = Mathf.Max(0, Mathf.FloorToInt(galleryScroll.y / rowHeight) * cols); index < matches.Length; index++)
            {
                float rowY = (index / cols) * rowHeight;
                if (rowY > galleryScroll.y + viewRect.height) break;
                SavedDecks.Edition entry = matches[index];
                string variant = entry.Card.variantId;
                float x = (index % cols) * gap;
                Rect card = Box(x, rowY, cardWidth, cardWidth * 1.4f);
                bool hovered = viewRect.Contains(pointer) && card.Contains(current.mousePosition);
                if (hovered && GUI.enabled) Fill(Box(card.x, card.yMax - 1, card.width, 2), Honey);
                BattleHud.DrawEditionFace(card, entry.Card, DeckFace(entry.Card), ref galleryRibbon);
                // Inspection and presses wait while a save-and-leave is pending.
                if (!leaveAfterSave && GridKeys.Inspectable(card)) Inspect(entry, matches);
                // A left press only records the card and its screen position, then consumes the
                // event. Whether it becomes a drag or an inspection is decided on release.
                if (hovered && GUI.enabled && !leaveAfterSave && current.type == EventType.MouseDown && current.button == 0)
                {
                    GUI.FocusControl(null);
                    pressed = entry;
                    pressPoint = pointer;
                    dragging = false;
                    current.Use();
                }
                // Outside the editor each card shows only its owned count. Inside it, free copies
                // (or ∞ for an unlimited collection) sit with the copy controls.
                if (!editing)
                {
                    Caption(Box(x, card.yMax, cardWidth, 28), "×" + entry.Owned + " Owned", 15, Ivory);
                }
                else
                {
                    // Non-cramped: ownership sits beside the copy controls.
                    // Cramped: full-width ownership line + centred controls below.
                    float copyWidth = cramped ? cardWidth : Mathf.Min(68, cardWidth * 0.46f);
                    Caption(Box(x, card.yMax, cramped ? cardWidth : cardWidth - copyWidth - 2f, 29), "Available: " + (collectionBook.Unlimited ? "∞" : workshop.FreeOwned(variant) + ""), 14, Ivory, cramped ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft);
                    CopyControls(Box(card.xMax - copyWidth, card.yMax + (cramped ? 27 : 2), copyWidth, 26), variant, entry, InDeck(entry));
                }
            }
            GUI.EndScrollView(GUI.enabled);
            DeckScrollRail(viewRect, contentHeight, galleryScroll.y);
            if (matches.Length == 0) Caption(viewRect, "No cards match these filters.", 20, Ivory);
            // Movement of more than 6 px from the press point (squared distance 36) turns the
            // press into a drag. Both points are in outer coordinates.
            if (pressed != null && GUI.enabled)
            {
                if ((pointer - pressPoint).sqrMagnitude > 36) dragging = true;
                if (dragging && editing)
                {
                    if (side.Contains(pointer)) Line(side.x + 18, side.y + 10, side.width - 36, Honey);
                    MacInterface.DrawTexture(Box(pointer.x + 8, pointer.y - 55, 72, 101), DeckFace(pressed.Card), ScaleMode.ScaleToFit, true);
                }
                // Checks `rawType` so the release is still seen when the event's `type` no longer
                // reports it.
                if (current.rawType == EventType.MouseUp)
                {
                    SavedDecks.Edition entry = pressed;
                    pressed = null;
                    // A drop adds one copy only under all of these conditions: it lands over the
                    // side panel, no deck picker or options popup is open, no leave is pending,
                    // the account is idle and AddIssue raises nothing. A release without dragging
                    // inside the grid inspects the card instead. Any other release just ends the
                    // press.
                    if (dragging && editing && !deckPicker && !deckOptions && side.Contains(pointer) &&
                        !leaveAfterSave && !account.Busy && workshop.AddIssue(entry) == null) ChangeCopies(entry.Card.variantId, 1);
                    else if (!dragging && viewRect.Contains(pointer)) Inspect(entry, matches);
                    dragging = false;
                }
            }
        }

        /// <summary>
        /// Resets only the seven filter facets and the search text, so the sort order in
        /// `choices[7]` survives.
        /// </summary>
        private void ClearGallery()
        {
            Array.Clear(choices, 0, 7); query = ""; ApplyCollection();
        }
        /// <summary>
        /// Each newly opened facet starts its option list at the top and drops text focus.
        /// </summary>
        private void OpenFacet(int f) { openFacet = f; optionScroll = Vector2.zero; GUI.FocusControl(null); }
        // Tap outside — or Esc — closes a popup; the in-flow ×/Close remains its separate job.
        private bool Dismiss(Rect r, Rect? bounds = null)
        {
            Event current = Event.current;
            if ((current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape) ||
                (current.type == EventType.MouseDown && !(bounds ?? r).Contains(current.mousePosition)))
            {
                current.Use();
                return true;
            }
            return GalleryButton(Box(r.xMax - 63, r.y + 15, 43, 42), "×", true, false, 29);
        }

        private void DrawFilters()
        {
            // When `openFacet` is −1 the popup lists the seven facets. Otherwise it lists that
            // facet's options at 39 px each. The list is capped at 306 px inside the filter flow,
            // leaving room for Back, or at 343 px when opened directly, as the sort button does.
            float listHeight = openFacet < 0 ? 0 : options[openFacet].Length * 39;
            // A long option list scrolls inside its frame, so the popup caps to the viewport.
            float optionsHeight = Mathf.Min(listHeight, filtersOpen ? 306 : 343);
            // For example, 12 options in the filter flow need 468 px, which caps to 306, so the
            // frame is 92 + 306 + 81 = 479 px and the list scrolls.
            float frameHeight = openFacet < 0 ? 472 : 92 + optionsHeight + (filtersOpen ? 81 : 35);
            Rect panel = Box(pageW / 2 - 211, (pageH - frameHeight) / 2, 422, frameHeight);
            Emblem("deckFrame", panel);
            // Dismissing closes the facet view and the filter flow together, then stops drawing
            // this frame.
            if (Dismiss(panel)) { openFacet = -1; filtersOpen = false; return; }
            float x = panel.center.x - 176, y = panel.y + 27;
            Caption(Box(x, y, 352, 34), openFacet < 0 ? "Collection Filters" : facets[openFacet], 23, Honey, TextAnchor.MiddleCenter, true);
            Emblem("rule", Box(x, y + 39, 352, 14));
            y += 65;
            if (openFacet < 0)
            {
                for (int i = 0; i < 7; i++)
                {
                    Rect facet = Box(x, y + i * 44, 352, 37);
                    if (GalleryButton(facet, facets[i] + "   ·   " + options[i][choices[i]])) OpenFacet(i);
                    Emblem("arrow", Box(facet.xMax - 25, facet.y + 11, 10, 15), Honey);
                }
                if (GalleryButton(Box(x, y + 313, 161, 39), "Clear Filters", true, false)) ClearGallery();
                if (ClaimButton(Box(x + 180, y + 313, 172, 39), "Done", true)) { filtersOpen = false; }
            }
            else
            {
                int facetIndex = openFacet;
                bool scrollable = listHeight > optionsHeight;
                // A scrolling list gets 21 px of extra width for the rail.
                Rect listRect = Box(x, y, 352 + (scrollable ? 21 : 0), optionsHeight);
                optionScroll = GUI.BeginScrollView(listRect, optionScroll, Box(0, 0, 352, listHeight));
                for (int i = 0; i < options[facetIndex].Length; i++)
                {
                    Rect row = Box(0, i * 39, 352, 35);
                    PickerRow(row, i == choices[facetIndex], row.Contains(Event.current.mousePosition));
                    Caption(row, options[facetIndex][i], 16, i == choices[facetIndex] ? Honey : Ivory);
                    // Choosing an option stores it, refilters the collection and returns
                    // `openFacet` to −1.
                    if (MenuHit(row)) { choices[facetIndex] = i; openFacet = -1; ApplyCollection(); }
                }
                GUI.EndScrollView(GUI.enabled);
                DeckScrollRail(listRect, listHeight, optionScroll.y);
                // Back appears only when the facet was reached through the filter list.
                if (filtersOpen && GalleryButton(Box(x, listRect.yMax + 7, 352, 39), "‹  Back To Filters", true, false)) openFacet = -1;
            }
        }

        private string Who => account.Name;

        /// <summary>
        /// Treats a missing friends list as empty, so counts and alerts never see null.
        /// </summary>
        private IEnumerable<Member> Buddies => contacts.friends ?? Array.Empty<Member>();

        // Plain updates that do not count towards the social badge.
        private static bool UpdateOnly(Ping n) =>
            n.kind != "duel" && n.kind != "deck" && n.text != "New trade offer" && n.text != "Updated trade offer";

        /// <summary>
        /// Sums received friend requests and badge-worthy notices. For example, two received
        /// requests plus notices [duel, plain update] gives 3.
        /// </summary>
        private int SocialCount =>
            Buddies.Count(f => f.status == "received") + (contacts.notices?.Count(n => !UpdateOnly(n)) ?? 0);

        /// <summary>
        /// Looks a card up by variant id in the loaded decks. It returns null when decks aren't
        /// loaded or the id is unknown, and CardLabel then falls back to the raw id.
        /// </summary>
        private SavedDecks.Edition Face(string id) => account.Decks?.Editions.Find(e => e.Card.variantId == id);

        private string CardLabel(string id) => Face(id)?.Card.name ?? id;

        /// <summary>
        /// Drops entries with counts of zero or below, so only held cards are sent.
        /// </summary>
        private static Piece[] Parts(Dictionary<string, int> cards) =>
            cards.Where(x => x.Value > 0).Select(x => new Piece { id = x.Key, n = x.Value }).ToArray();

        /// <summary>
        /// Stamps the seat and a fresh key, unless the caller supplied one, then sends the request
        /// as JSON. A null reply or a reply with an error throws, so every caller handles failure
        /// in a single catch.
        /// </summary>
        private async Task<HubData> Ask(HubRequest d)
        {
            d.seat = seat;
            if (d.key == null) d.key = Guid.NewGuid().ToString("N");
            string body = JsonUtility.ToJson(d);
            HubData data = JsonUtility.FromJson<HubData>(await account.Social(body));
            if (data == null || !string.IsNullOrEmpty(data.error))
                throw new Exception(data?.error ?? "Community unavailable.");
            return data;
        }

        private string Activity()
        {
            switch (section)
            {
                case Section.Friends: return "In Lobby";
                case Section.Collection: return "My Collection";
                case Section.Shop: return "Store";
                case Section.Community: return "Community";
                default: return "Main Menu";
            }
        }

        /// <summary>
        /// The `pulsing` flag prevents overlapping pulses. The next pulse is scheduled 10 s ahead
        /// before awaiting, so TickHub won't fire again meanwhile. The captured epoch detects a
        /// ResetHub during the wait. Errors surface only while the drawer is open.
        /// </summary>
        private async void Pulse()
        {
            if (pulsing || !account.Ready || account.Decks?.Library == null) return;
            pulsing = true;
            stalePulse = false;
            nextPulse = Time.unscaledTime + 10f;
            int epoch = hubEpoch;
            try
            {
                HubData data = await Ask(new HubRequest { op = "pulse", activity = Activity() });
                // A reset or a newer snapshot while waiting makes this one stale.
                if (epoch == hubEpoch && !stalePulse)
                {
                    CheckAlerts(data);
                    contacts = data;
                }
            }
            catch (Exception e)
            {
                if (drawer) hubMessage = e.Message;
            }
            finally
            {
                pulsing = false;
            }
        }

        private void TickHub()
        {
            // The drawer slides at 4.7 units per second, so it opens fully in about 0.21 s. This
            // runs even before the account is ready.
            slide = Mathf.MoveTowards(slide, drawer ? 1 : 0, Time.unscaledDeltaTime * 4.7f);
            if (!account.Ready) return;
            // A different account name wipes all hub state, so nothing from the previous user
            // lingers.
            if (lastOwner != account.Name)
            {
                lastOwner = account.Name;
                ResetHub();
            }
            // A deferred profile opens once the hub is idle and the library is loaded. It is
            // cleared first, so it opens only once.
            if (!hubBusy && !string.IsNullOrEmpty(pendingProfile) && account.Decks?.Library != null)
            {
                string name = pendingProfile;
                pendingProfile = null;
                ProfileOf(name);
            }
            if (Time.unscaledTime >= nextPulse) Pulse();
            // The Trades tab root quietly refreshes the market whenever `nextMarket` passes.
            // LoadHub sets that time 22 s ahead.
            if (section == Section.Community && hubTab == 0 && hubView == "" && !hubBusy && Time.unscaledTime > nextMarket)
                LoadHub(true);
            // A queued duel invite is sent only once this player hosts a friend lobby, passing the
            // lobby code as the reference. The target is cleared before sending so it goes once.
            if (!string.IsNullOrEmpty(inviteTarget) && !hubBusy && (friendLobby?.isHost ?? false))
            {
                string name = inviteTarget;
                inviteTarget = "";
                SendHub(new HubRequest { op = "duel", name = name, @ref = friendLobby.code }, _ => hubMessage = "Invitation sent.");
            }
        }

        /// <summary>
        /// Incrementing `hubEpoch` and `quoteEpoch` makes replies still in flight be ignored.
        /// Zeroing `nextPulse` makes the next tick pulse immediately for the new account.
        /// </summary>
        private void ResetHub()
        {
            pendingDeckCode = deckLink = "";
            hubEpoch++;
            quoteEpoch++;
            contacts = new HubData();
            market = new HubData();
            friendsOnly = false;
            friendScroll = Vector2.zero;
            requests = false;
            friendSearch = confirmFriend = socialAlert = "";
            socialUntil = 0;
            hubList = new HubData();
            hubBusy = quoting = drawer = false;
            slide = nextPulse = 0;
            pendingOffer = hubView = selectedFriend = hubMessage = inviteTarget = shareTarget = "";
            focusTrade = null;
            focusDeck = null;
            sharing = null;
        }

        /// <summary>
        /// Ignored while a request runs. Otherwise it closes the drawer and inbox, resets paging,
        /// search and deal focus, then loads the chosen tab.
        /// </summary>
        private void Hub(int tab, int sub = 0)
        {
            if (hubBusy) return;
            drawer = false;
            slide = 0;
            inboxVisible = false;
            inspected = null;
            section = Section.Community;
            hubTab = tab;
            subTab = sub;
            hubPage = 1;
            pendingDeckCode = deckLink = "";
            hubView = hubSearch = hubFilter = hubMessage = "";
            hubScroll = Vector2.zero;
            focusDealReset();
            LoadHub();
        }

        /// <summary>
        /// Bumping `quoteEpoch` invalidates any quote still being computed for the deal being left.
        /// </summary>
        private void focusDealReset()
        {
            tradeSortOpen = false;
            focusTrade = null;
            focusDeck = null;
            confirmTrade = false;
            quoteEpoch++;
            quoting = false;
        }

        /// <summary>
        /// Every load, on any tab, pushes the next quiet market refresh 22 s out.
        /// </summary>
        private void LoadHub(bool quiet = false)
        {
            nextMarket = Time.unscaledTime + 22f;
            if (hubTab == 0)
            {
                SendHub(new HubRequest { op = "market" }, v =>
                {
                    market = v;
                    // A queued offer id opens its detail view if the fresh market still lists it.
                    // The id is cleared either way, so it is tried once.
                    if (pendingOffer != "")
                    {
                        Entry offer = v.items?.FirstOrDefault(a => a.id == pendingOffer);
                        pendingOffer = "";
                        if (offer != null)
                        {
                            focusTrade = offer;
                            hubView = "detail";
                            confirmTrade = false;
                            hubScroll = Vector2.zero;
                        }
                    }
                }, quiet);
                return;
            }
            // Tab 2 fetches the leaderboard and tab 1 the shared decks, both for the current page.
            SendHub(new HubRequest { op = hubTab == 2 ? "ranked" : "decks", page = hubPage }, v => hubList = v, quiet);
        }

        private void ProfileOf(string name)
        {
            if (hubBusy) return;
            drawer = false;
            slide = 0;
            inboxVisible = false;
            section = Section.Community;
            hubTab = Hall.Tab.Challenge;
            profileTab = 0;
            hubView = "profile";
            hubScroll = Vector2.zero;
            // Clearing the list first stops the previous profile or leaderboard from showing while
            // this one loads.
            hubList = new HubData();
            SendHub(new HubRequest { op = "profile", name = name }, v => hubList = v);
        }

        private void Relation(string op, string who)
        {
            SendHub(new HubRequest { op = op, name = who }, v =>
            {
                selectedFriend = "";
                confirmFriend = "";
                if (op == "add") friendSearch = "";
                hubMessage = op == "add" ? "Friend request sent." : "";
                // Zeroing `nextPulse` forces a pulse on the next tick, so the friend list reflects
                // the change at once.
                nextPulse = 0;
            });
        }

        /// <summary>
        /// Only opens friends and asks to host. The stored target is invited later by TickHub, once
        /// hosting succeeds.
        /// </summary>
        private void Challenge(string name)
        {
            drawer = false;
            slide = 0;
            OpenFriends();
            inviteTarget = name;
            FriendRequest("host");
        }

        /// <summary>
        /// Back steps out in order: the share overlay closes first, a shared deck opened from a
        /// profile returns to that profile, any other sub-view returns to its tab root, and only
        /// the root returns to the main menu.
        /// </summary>
        private void HubBack()
        {
            if (hubView == "share" && shareOverlay != "")
            {
                shareOverlay = "";
                return;
            }
            if (hubView == "deck" && hubTab == 2 && !string.IsNullOrEmpty(hubList.username))
            {
                hubView = "profile";
                hubScroll = Vector2.zero;
                return;
            }
            if (hubView != "")
            {
                Hub(hubTab, subTab);
                return;
            }
            section = Section.Home;
        }

        private void TileArt(Rect r, string id)
        {
            SavedDecks.Edition face = Face(id);
            if (face == null)
            {
                Caption(r, id ?? "Unavailable", 12, Muted);
                return;
            }
            BattleHud.DrawEditionFace(r, face.Card, DeckFace(face.Card), ref galleryRibbon);
            Event current = Event.current;
            // A right-click on a known card inspects that card alone.
            if (current.type == EventType.MouseDown && current.button == 1 && r.Contains(current.mousePosition))
            {
                Inspect(face, new[] { face });
                current.Use();
            }
        }

        private bool HB(Rect r, string text, bool ready = true) => RosterLink(r, text, ready && !hubBusy, TextAnchor.MiddleCenter);

        private string InputBox(Rect r, string s, int max = 70)
        {
            FieldFrame(r, r.Contains(Event.current.mousePosition));
            return GUI.TextField(r, s ?? "", max, CollectionInput);
        }

        /// <summary>
        /// An empty or blank query matches everything. Otherwise it is a trimmed, case-insensitive
        /// substring test, so " fire " matches "Wildfire Drake".
        /// </summary>
        private bool MatchText(string s, string q) =>
            string.IsNullOrWhiteSpace(q) || (s ?? "").IndexOf(q.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        private void HubScreen()
        {
            MacInterface.DrawTexture(Box(0, 0, pageW, pageH), room, ScaleMode.ScaleAndCrop, true);
            Fill(Box(0, 0, pageW, pageH), new Color(0, 0.02f, 0.06f, 0.48f));
            foot = pageH - 68;
            float right = pageW - left;
            float width = right - left;
            // The open inbox replaces the whole hub screen, including its header and back link.
            if (inboxVisible)
            {
                MenuPopup();
                return;
            }
            MenuHeader(left, right);
            MenuFooter(left, right);
            if (BackLink(Box(left, 90, 235, 48), hubView == "" ? "Back To Main Menu" : "Back", !hubBusy, false))
            {
                HubBack();
                return;
            }
            string heading;
            switch (hubView)
            {
                case "edit": heading = "Create Trade"; break;
                case "detail": heading = "Review Trade"; break;
                case "profile": heading = "Commander Profile"; break;
                case "share": heading = "List My Deck"; break;
                case "deck": heading = "Shared Deck"; break;
                default: heading = "Community"; break;
            }
            StoreHeading(heading);
            if (hubView == "")
            {
                string[] tabs = { "Trades", "Community Decks", "Leaderboard" };
                string[] icons = { "coins", "cards", "swords" };
                for (int i = 0; i < 3; i++)
                {
                    // The three 228 px tabs span 684 px, so starting at centre − 342 centres them.
                    Rect tab = Box(pageW / 2f - 342 + i * 228, 144, 228, 40);
                    Fill(tab, i == hubTab ? new Color(0.22f, 0.14f, 0.06f) : Ink);
                    Line(tab.x, tab.y, tab.width, Brass);
                    Line(tab.x, tab.yMax - 1, tab.width, Brass);
                    Emblem(icons[i], Box(tab.x + 10, tab.y + 8, 24, 24));
                    Caption(Box(tab.x + 27, tab.y, tab.width - 27, tab.height), tabs[i], 20, i == hubTab ? Honey : Ivory);
                    if (i == hubTab) Line(tab.x, tab.yMax - 2, tab.width, Honey);
                    else if (MenuHit(tab, !hubBusy))
                    {
                        Hub(i);
                        return;
                    }
                }
            }
            // Without the tab row, sub-views start the panel higher, at 148 instead of 195.
            float top = hubView == "" ? 195 : 148;
            Rect panel = Box(left, top, width, foot - top - 36);
            Fill(panel, new Color(0.012f, 0.026f, 0.047f, 0.82f));
            Emblem("rim", Box(left, top, width, 3));
            Rect inner = Box(left + 18, top + 12, width - 36, panel.height - 24);
            if (hubView == "edit") Composer(inner);
            else if (hubView == "detail") Deal(inner);
            else if (hubView == "share") SharePanel(inner);
            else if (hubView == "deck") DeckDetail(inner);
            else if (hubView == "profile") PublicPanel(inner);
            else if (hubTab == 0) TradingPost(inner);
            else if (hubTab == 1) DeckHall(inner);
            else Ladder(inner);
            // The status line shows, in priority order: loading, then the last hub message, then
            // the market's reason on the Trades tab.
            Caption(Box(left, foot - 35, width, 32), hubBusy ? "Loading…" : !string.IsNullOrEmpty(hubMessage) ? hubMessage : hubTab == 0 ? market.reason : "", 16, Honey);
        }

        private bool SubLink(Rect r, string label, int index) => SectionLink(r, label, index == subTab);

        /// <summary>
        /// The active section, or any section while busy, is drawn but never reports a click.
        /// </summary>
        private bool SectionLink(Rect r, string label, bool active)
        {
            FieldFrame(Box(r.x + 1, r.y, r.width - 2, r.height), active || r.Contains(Event.current.mousePosition));
            Caption(r, label, 17, active ? Honey : Ivory);
            if (active) Emblem("rule", Box(r.x + 6, r.yMax - 7, r.width - 12, 10));
            return MenuHit(r, !hubBusy && !active);
        }

        // Only requests and invites not seen in the previous snapshot raise an alert.
        private static string FreshAlert(HubData v, string owner)
        {
            if (alertOwner != owner)
            {
                seenSocial.Clear();
                alertOwner = owner;
            }
            (string key, string text)[] live = (v.friends ?? Array.Empty<Member>())
                .Where(f => f.status == "received")
                .Select(f => ("friend:" + f.name, f.name + " sent a friend request"))
                .Concat((v.notices ?? Array.Empty<Ping>())
                    .Where(n => n.kind == "duel")
                    .Select(n => ("duel:" + n.id, n.who + " invited you to duel")))
                .ToArray();
            (string key, string text)[] fresh = live.Where(a => !seenSocial.Contains(a.key)).ToArray();
            seenSocial = new HashSet<string>(live.Select(a => a.key));
            if (fresh.Length == 0) return "";
            return fresh.Length == 1 ? fresh[0].text : fresh.Length + " new friend requests or duel invites";
        }

        /// <summary>
        /// A new alert replaces any current one and shows for 7 seconds.
        /// </summary>
        private void CheckAlerts(HubData v)
        {
            string alert = FreshAlert(v, Who);
            if (alert == "") return;
            socialAlert = alert;
            socialUntil = Time.unscaledTime + 7f;
        }
    }
}
