/*
 * Draws the trading post and the deck workshop with Unity IMGUI, rebuilding every element on each
 * GUI pass from fields the partial class shares. TradingPost filters and sorts market entries by
 * sub-tab, search text and sort choice, then draws a culled scroll list of TradeStrip summaries.
 * Choosing a row sets focusTrade and hubView "detail" so Deal draws that trade with its actions.
 * Deck edits go through ChangeCopies or a deck option, then ScheduleSave sets a delay that
 * SaveDraft checks before sending the draft and restoring view state on reply.
 */
#pragma warning disable CS0169, CS0649
using System;
using System.Linq;
using UnityEngine;
#pragma warning restore CS0169, CS0649

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Draws one side of a trade row: the first card's art and name on top, its count with a
        /// "+N more" suffix below, and the gold at the right when gold is positive. With no cards
        /// only a larger gold line is drawn, and with no cards and no gold nothing is drawn.
        /// </summary>
        void TradeStrip(float x, float y, float w, Piece[] items, int gold)
        {
            if (items.Length == 0)
            {
                if (gold <= 0) return;
                Emblem("coins", Box(x, y + 20, 32, 32));
                Caption(Box(x + 40, y + 16, w - 40, 40), $"× {gold:N0}", 21, Honey,
                    TextAnchor.MiddleLeft, fit: true);
                return;
            }
            var first = items[0];
            TileArt(Box(x, y, 58, 81), first.id);
            var textX = x + 70f;
            FittedName(Box(textX, y + 2, w - 74, 34), CardLabel(first.id), 21);
            // For three items extra is "   +2 more"; for a single item it is empty.
            var extra = items.Length > 1 ? $"   +{items.Length - 1} more" : "";
            var quantity = $"×{first.n}{extra}";
            if (gold > 0)
            {
                // The coin icon and amount take the rightmost 113 px of the second line.
                var coinsX = x + w - 113f;
                Emblem("coins", Box(coinsX, y + 39, 30, 30));
                Caption(Box(coinsX + 33, y + 38, 84, 32), $"× {gold:N0}", 16,
                    Honey, TextAnchor.MiddleLeft, fit: true);
            }
            Caption(Box(textX, y + 38, w - 74, 32), quantity,
                17, Honey, TextAnchor.MiddleLeft, fit: true);
        }
        /// <summary>
        /// Draws the sub-tabs (0 Browse, 1 My Trades, 2 Offers, 3 History), the create button, the
        /// search field and the sort dropdown, then the matching trades.
        /// </summary>
        void TradingPost(Rect r)
        {
            var labels = new[] { "Browse", "My Trades", "Offers", "History" };
            for (var i = 0; i < 4; i++)
                if (SubLink(Box(r.x + i * 124, r.y, 118, 37), labels[i], i))
                {
                    // Switching tabs closes the dropdown, scrolls to the top and calls
                    // LoadHub(false) for that tab.
                    subTab = i;
                    tradeSortOpen = false;
                    hubScroll.y = 0;
                    LoadHub(false);
                }
            if (GoldAction(Box(r.xMax - 210, r.y, 210, 40), "Create Trade", !hubBusy))
            {
                // Returns at once, so no list is drawn in the pass that opens the trade editor.
                NewDeal("");
                return;
            }

            hubSearch = InputBox(Box(r.x, r.y + 48, 320, 34), hubSearch, 70);
            // The placeholder is drawn over the input only while the search text is empty.
            if (hubSearch == "") Caption(Box(r.x + 8, r.y + 48, 280, 34),
                "Search cards or Commanders", 16, Muted,
                TextAnchor.MiddleLeft, fit: true);
            var sort = Box(r.x + 336, r.y + 46, 242, 38);
            FieldFrame(sort, tradeSortOpen || sort.Contains(Event.current.mousePosition));
            Caption(Box(sort.x + 12, sort.y, 202, 38),
                "Sort By: " + tradeSortOptions[tradeSort], 17, Ivory,
                TextAnchor.MiddleLeft, fit: true);
            Caption(Box(sort.xMax - 36, sort.y, 32, 38), "▼", 15, Honey,
                TextAnchor.MiddleCenter, fit: true);
            // The dropdown cannot be toggled while hubBusy.
            if (MenuHit(sort, !hubBusy)) tradeSortOpen = !tradeSortOpen;
            // Tab 3 keeps every entry whose status is not "active". The other tabs keep only
            // active entries: public ones on tab 0, the player's own on tab 1, and private ones
            // from others on tab 2. Search matches the creator and partner names joined by a
            // space, or any card label on either side. Null items count as empty.
            var lists = (market.items ?? Array.Empty<Entry>()).Where(l => (subTab == 3 ? l.status != "active" :
                l.status == "active" && (subTab == 0 ? !l.@private : subTab == 1 ? l.mine : l.@private && !l.mine)) &&
                (MatchText(l.who + " " + l.partner, hubSearch) ||
                    l.give.Concat(l.take).Any(p => MatchText(CardLabel(p.id), hubSearch)))); IOrderedEnumerable<Entry> ordered;
            // Sort 0 puts the newest first. Sort 1 puts the oldest first. Sort 2 orders by total
            // gold, high to low, and sort 3 low to high, both breaking ties newest first. For
            // example, under sort 2 an entry with 100+0 gold comes before one with 20+50.
            switch(tradeSort)
            {
                case 1: ordered = lists.OrderBy(l => l.at); break;
                case 2: ordered = lists.OrderByDescending(l =>
                    l.giveGold + l.takeGold).ThenByDescending(l => l.at); break;
                case 3: ordered = lists.OrderBy(l =>
                    l.giveGold + l.takeGold).ThenByDescending(l => l.at); break;
                default: ordered = lists.OrderByDescending(l => l.at); break;
            }
            var all = ordered.ToArray();
            // A mouse-down outside the 242 by 202 area under the sort box closes the open
            // dropdown. The event is consumed so the same click cannot also open a trade row drawn
            // below.
            if (tradeSortOpen && Event.current.type == EventType.MouseDown &&
                !Box(sort.x, sort.y, 242, 202)
                    .Contains(Event.current.mousePosition))
            {
                tradeSortOpen = false;
                Event.current.Use();
            }
            var width = r.width - 24f;
            var viewport=Box(r.x,r.y+94,r.width,r.height-94);
            if(all.Length==0)Caption(viewport,"No matching trades.",21,Muted,
                TextAnchor.MiddleCenter,fit:true);
            // Each entry takes 143 px, and the content is 24 px narrower than the viewport to
            // leave room for the scrollbar.
            hubScroll = GUI.BeginScrollView(viewport, hubScroll,
                Box(0,0,width,all.Length*143));
            for(var i2=0;i2<all.Length;i2++)
            {
                float y=i2*143;
                // Only rows overlapping the visible range are drawn. With scroll 300 and a 400 px
                // viewport, rows 2 to 4 (y 286, 429, 572) are drawn; row 1 ends at 286 and row 5
                // starts at 715.
                if(y+143<hubScroll.y||y>hubScroll.y+viewport.height)
                    continue;
                var l=all[i2];
                var card=Box(0,y,width,137);
                if(card.Contains(Event.current.mousePosition)) Fill(card,new Color(1,.7f,.2f,.1f));
                Line(0,y+133,width, Brass);
                // The scroll view is ended before leaving, so Begin and End stay paired when the
                // profile opens mid-loop.
                if (GalleryButton(Box(6, y + 4, width * .25f - 6, 38), l.who,
                    !hubBusy && !tradeSortOpen, true))
                {
                    GUI.EndScrollView();
                    ProfileOf(l.who);
                    return;
                }
                if (l.@private)
                    Caption(Box(8, y + 78, width * .25f, 32), $"To {l.partner}",
                        16, Honey, TextAnchor.MiddleLeft, fit: true);
                Caption(Box(width*.27f,y+6,240,30),"Offering",17,Honey,
                    TextAnchor.MiddleLeft, fit: true);
                Caption(Box(width*.63f,y+6,240,30),"Requesting",17,Honey,
                    TextAnchor.MiddleLeft, fit: true);
                // Non-active entries show their status, the player's own show "Your listing", and
                // others show whether Fillable holds. The colour is Mint whenever Fillable holds.
                Caption(Box(6,y+42,width*.25f,33),l.status!="active"?
                    l.status:l.mine?"Your listing":Fillable(l)?
                    "You can complete this trade":
                    "Missing cards or Gold",16,Fillable(l)?Mint:Muted,
                    TextAnchor.MiddleLeft, fit: true);
                TradeStrip(width*.27f,y+40,width*.34f,l.give,l.giveGold);
                TradeStrip(width*.63f,y+40,width*.32f,l.take,l.takeGold);
                Emblem("arrow",Box(width-40,y+49,18,25));
                // Clicking elsewhere on the row opens the detail view, clears any pending
                // confirmation and resets the scroll that Deal reuses.
                if(MenuHit(card,!hubBusy&&!tradeSortOpen))
                {
                    focusTrade=l;
                    confirmTrade=false;
                    hubView="detail";
                    hubScroll=Vector2.zero;
                }
            }
            GUI.EndScrollView();
            // The dropdown rows are drawn after the scroll view ends, so they use panel
            // coordinates and sit on top of the list. A new choice takes effect in the next pass's
            // sort.
            if (tradeSortOpen)
                for (var i2 = 0; i2 < tradeSortOptions.Length; i2++)
                {
                    var row = Box(sort.x, sort.yMax + i2 * 40, 242, 40);
                    Fill(row, Color.black);
                    if (GalleryButton(row, "Sort By: " + tradeSortOptions[i2],
                        true, true))
                    {
                        tradeSort = i2;
                        tradeSortOpen = false;
                        hubScroll = Vector2.zero;
                    }
                }
        }
        /// <summary>
        /// Draws focusTrade in detail: a header, a scroll area with both sides, and a footer whose
        /// actions depend on status and ownership. With no focused trade nothing is drawn.
        /// </summary>
        void Deal(Rect r)
        {
            var l = focusTrade;
            if (l == null) return;
            // When this HB call returns true for the creator's name, the profile opens and the
            // rest is skipped.
            if (HB(Box(r.x, r.y, 240, 35), l.who + "  ›"))
            {
                ProfileOf(l.who);
                return;
            }
            Caption(Box(r.x + 255, r.y, r.width - 265, 35),
                l.@private ? $"Private offer to {l.partner}" : "Public trade",
                18, Honey, TextAnchor.MiddleLeft, fit: true);
            var center = (r.width - 38) / 2f;
            // The content height is 68 plus 80 per row of the longer side, with gold counting as a
            // row. For 2 cards plus gold against 1 card, that is 68 + 3 × 80 = 308.
            hubScroll=GUI.BeginScrollView(Box(r.x,r.y+48,r.width,r.height-112),hubScroll,Box(0,0,r.width-23,68+Mathf.Max(l.give.Length+(l.giveGold>0?1:0),l.take.Length+(l.takeGold>0?1:0))*80));
            for (var side = 0; side < 2; side++)
            {
                var x = side * (center + 12f);
                var give = side == 0 ? l.give : l.take;
                var gold = side == 0 ? l.giveGold : l.takeGold;
                Caption(Box(x, 0, center, 38), side == 0 ? "Offering" : "Requesting",
                    21, Honey, TextAnchor.MiddleLeft, fit: true);
                Line(x, 38, center - 14, Brass);
                if (gold > 0)
                {
                    // Gold sits after the last card row. With 2 cards at y 46 and 126, the gold
                    // goes at 206.
                    var y = 46f + give.Length * 80f;
                    Emblem("coins", Box(x, y + 10, 50, 50));
                    Caption(Box(x + 68, y + 10, center - 80, 50), $"× {gold:N0}",
                        23, Honey, TextAnchor.MiddleLeft, fit: true);
                }
                for (var i = 0; i < give.Length; i++)
                {
                    var p = give[i];
                    var y = 46f + i * 80f;
                    TileArt(Box(x, y, 50, 70), p.id);
                    // The label joins name, Finish and count. Inspect opens only when Face returns
                    // a card, and shows that card alone.
                    if (HB(Box(x + 62, y + 10, center - 76, 43), CardLabel(p.id) +
                        "  ·  " + Face(p.id)?.Finish + "  ×" + p.n) && Face(p.id) != null)
                        Inspect(Face(p.id), new[] { Face(p.id) });
                }
            }
            GUI.EndScrollView();
            // Trades that are no longer active show only their status, with no actions.
            if (l.status != "active")
            {
                Caption(Box(r.x, r.yMax - 44, 500, 40), l.status, 19, Honey,
                    TextAnchor.MiddleLeft, fit: true);
                return;
            }
            // For the player's own trade, "Edit Trade" reopens NewDeal with the entry. It passes
            // the partner for a private offer and an empty string for a public one.
            if (l.mine)
            {
                Caption(Box(r.x,r.yMax-44,340,40),$"{l.fee} Gold fee reserved",17,
                    Honey, TextAnchor.MiddleLeft, fit: true);
                if (HB(Box(r.xMax - 405, r.yMax - 44, 188, 42), "Cancel Trade")) TradeAction(l,"cancel");
                if(HB(Box(r.xMax - 200, r.yMax - 44, 190, 42), "Edit Trade"))
                {
                    NewDeal(l.@private ? l.partner : "", l);
                    return;
                }
            }else
            {
                // A non-empty market.reason replaces the hint and also disables accepting.
                Caption(Box(r.x, r.yMax - 46, 500, 42),
                    !string.IsNullOrEmpty(market.reason) ? market.reason :
                    Fillable(l) ? "You give the requested items. The creator pays the fee." : "You need more available cards or Gold.",
                    16, Ivory, TextAnchor.MiddleLeft, fit: true);
                // Only private offers can be declined.
                if (l.@private && HB(Box(r.xMax-392,r.yMax-44,160,42),"Decline"))
                    TradeAction(l,"decline");
                // Accepting takes two clicks. The first sets confirmTrade so the label turns into
                // "Confirm Exchange", and the second sends "accept". Opening a row from the list
                // clears confirmTrade again.
                if (GoldAction(Box(r.xMax - 222, r.yMax - 46, 220, 45),
                    confirmTrade ? "Confirm Exchange" : "Accept Trade", !hubBusy &&
                    Fillable(l) && string.IsNullOrEmpty(market.reason), 18))
                {
                    if(confirmTrade)TradeAction(l,"accept");
                    else confirmTrade=true;
                }
            }
        }
        /// <summary>
        /// Resets all workshop view state after the current deck is replaced by a new, duplicated
        /// or deleted one, then calls ApplyCollection. It clears renameText, so callers that want
        /// rename open must set it afterwards.
        /// </summary>
        void SyncWorkshop()
        {
            deckPicker = deckOptions = false;
            renameText = null;
            deletePrompt = discardPrompt = false;
            workshopScroll = Vector2.zero;
            openFacet = -1;
            deckNotice = "";
            inspected = null;
            ApplyCollection();
        }
        /// <summary>
        /// When Adjust rejects the change, no save is scheduled. The gallery scroll is kept across
        /// ApplyCollection so the gallery stays where the player was.
        /// </summary>
        void ChangeCopies(string id, int delta)
        {
            if (!workshop.Adjust(id, delta)) return;
            ScheduleSave();
            var scroll = galleryScroll;
            ApplyCollection();
            galleryScroll = scroll;
        }
        /// <summary>
        /// True only in the Collection section, with no starter decks in the account, and with a
        /// workshop that is Dirty. A null workshop or null deck list counts as no pending draft.
        /// </summary>
        bool DraftPending => section == Section.Collection &&
            (account.Decks?.Starters?.Length ?? 0) == 0 && (workshop?.Dirty ?? false);
        void ScheduleSave()
        {
            // Each edit moves the save 0.65 s past now, so a burst of clicks yields one save 0.65
            // s after the last. It also clears a failure, so a new edit resumes autosaving.
            saveAt = Time.unscaledTime + .65f;
            saveFailed = false;
            deckNotice = "";
        }
        /// <summary>
        /// Clears the failure and the delay so SaveDraft's guard passes at once, then calls it
        /// directly.
        /// </summary>
        void RetrySave()
        {
            saveFailed = false;
            saveAt = 0;
            SaveDraft();
        }
        void SaveDraft()
        {
            // Nothing is sent while setup is needed, nothing is pending, a save is running or has
            // failed, the account is busy, a prompt or rename is open, or the delay has not run
            // out.
            if (account.SetupNeeded || !DraftPending || saving || saveFailed ||
                account.Busy || discardPrompt || deletePrompt || renameText != null ||
                Time.unscaledTime < saveAt) return;
            // The draft is captured so the reply can tell whether the workshop was replaced
            // meanwhile.
            var draft = workshop;
            saving = true;
            account.SaveLibrary(draft.Book, draft.Payload(), draft.Current.id,
                book =>
                {
                    saving = false;
                    // saving is cleared first in every case. The result is then dropped if the
                    // component has been destroyed or another workshop took over.
                    if (!this || workshop != draft) return;
                    // LoadCollection rebuilds the view. Scroll, open menus and the inspected card
                    // are restored around it so a background save does not disturb the player.
                    var scroll = galleryScroll;
                    var optionsOpen = deckOptions;
                    var pickerOpen = deckPicker;
                    var selected = inspected;
                    LoadCollection(book);
                    galleryScroll = scroll;
                    deckOptions = optionsOpen;
                    deckPicker = pickerOpen;
                    inspected = selected;
                    // A pending exit completes only after a successful save, going Home.
                    if (leaveAfterSave)
                    {
                        leaveAfterSave = false;
                        inspected = null;
                        section = Section.Home;
                    }
                },
                () =>
                {
                    // saveFailed blocks further autosaves until RetrySave or a new edit's
                    // ScheduleSave, and a pending exit is cancelled.
                    saving = false;
                    saveFailed = true;
                    leaveAfterSave = false;
                });
        }
        bool DeckControl(Rect area, string label, bool enabled = true) =>
            GalleryButton(area, label, enabled, true);
        /// <summary>
        /// Splits the row into thirds: minus, count, plus. Each button is widened by pad, the
        /// lesser of 5 px and 16% of a third, so it overlaps the count. For a width of 68, a third
        /// is about 22.7 and pad is about 3.6. Plus also needs a known edition and no issue from
        /// AddIssue.
        /// </summary>
        void CopyControls(Rect r, string id, SavedDecks.Edition e, int count)
        {
            var ready = !account.Busy && !saving && !leaveAfterSave;
            var w = r.width / 3f;
            var pad = Mathf.Min(5f, w * .16f);
            Fill(r, new Color(.084f, .115f, .150f));
            if (GalleryButton(Box(r.x, r.y - 2, w + pad, r.height + 4), "−",
                ready && count > 0, false, 19)) ChangeCopies(id, -1);
            Caption(Box(r.x + w, r.y, w, r.height), count.ToString(), 16,
                Ivory, TextAnchor.MiddleCenter, fit: true);
            if (GalleryButton(Box(r.x + w * 2 - pad, r.y - 2, w + pad, r.height + 4), "+",
                ready && e != null && workshop.AddIssue(e) == null, false, 19))
                ChangeCopies(id, 1);
        }
        /// <summary>
        /// Draws the deck panel: the title and options toggle, then the deck picker, the options
        /// menu or the card list with its status, style tiles and analysis button.
        /// </summary>
        void DrawWorkshop(Rect panel)
        {
            Emblem("deckFrame",panel);
            var draft = workshop;
            var d = draft.Current;
            var editable = !account.Busy && !saving && !leaveAfterSave;
            var x = panel.x + 22;
            var y = panel.y + 17;
            var w = panel.width - 44;
            var bottom = panel.yMax - 22;
            Caption(Box(x + 4, y, w - 58, 38), d.name, 20, Honey,
                TextAnchor.MiddleCenter, true, true);
            if (GalleryButton(Box(x + w - 45, y, 45, 36), "…", editable, true, 16))
                deckOptions = !deckOptions;
            Emblem("rule", Box(x, y + 37, w, 14));
            if (saveFailed)
            {
                if (deckPicker || deckOptions)
                {
                    // While the picker or options are open, the retry button sits under the title
                    // and pushes the rest down 40 px; otherwise retry lives in the status area.
                    if (GalleryButton(Box(x, y + 51, w, 34),
                        "Unsaved changes · Retry Save", editable, true, 16)) RetrySave();
                    y += 40;
                }
            }
            if (deckPicker)
            {
                DrawDeckPicker(Box(x, y + 60, w, bottom - y - 60));
                return;
            }
            if (deckOptions)
            {
                // New and Duplicate need free deck slots, meaning fewer decks than Book.Capacity.
                var enoughRoom = draft.Rows.Count < draft.Book.Capacity;
                if (DeckControl(Box(x, y + 159, w, 39), "New Deck",
                    editable && enoughRoom))
                {
                    // SyncWorkshop runs before renameText is set, because it clears renameText;
                    // this order leaves rename open on the new deck.
                    draft.New(false);
                    SyncWorkshop();
                    ScheduleSave();
                    renameText = draft.Current.name;
                    focusRename = true;

                }
                if (DeckControl(Box(x, y + 65, w, 39), "Rename Deck", editable))
                {
                    deckOptions = false;
                    renameText = d.name;
                    focusRename = true;
                }
                if (DeckControl(Box(x, y + 206, w, 39), "Duplicate Deck",
                    editable && enoughRoom))
                {
                    // A non-null result from New(true) is an error message, shown as deckNotice,
                    // and nothing is saved.
                    var error = draft.New(true);
                    if (error == null)
                    {
                        SyncWorkshop();
                        ScheduleSave();
                    }
                    else deckNotice = error;
                }
                var isDefault = d.id == draft.Default;
                if (DeckControl(Box(x, y + 112, w, 39),
                    isDefault ? "Default Deck" : "Set As Default", editable && !isDefault))
                {
                    // Changed marks the draft so the scheduled save sees it as dirty.
                    draft.Default = d.id;
                    draft.Changed();
                    ScheduleSave();
                }
                // The last remaining deck cannot be deleted. The prompt opens ConfirmWorkshop.
                if (DeckControl(Box(x, y + 261, w, 35), "Delete Deck…",
                    editable && draft.Rows.Count > 1)) deletePrompt = true;
                // The notice line is hidden while saveFailed, since the retry button takes its
                // place.
                if (!saveFailed) Caption(Box(x, y + 298, w, 34), deckNotice != "" ? deckNotice :
                    !enoughRoom ? "All deck slots are in use." : "", 14, Honey,
                    TextAnchor.MiddleCenter, fit: true);
                if (GalleryButton(Box(x, bottom - 40, w, 40), "‹  Back To Deck", true))
                    deckOptions = false;
                return;
            }
            var total = draft.Total;
            Caption(Box(x, y+53, 128, 34), total + " / 40 Cards", 18, Ivory,
                TextAnchor.MiddleLeft, fit: true);
            // Dirty shows "Saving…" during the 0.65 s delay as well as while the request runs.
            var status = saveFailed ? "Unsaved · Retry Save" : draft.Dirty ? "Saving…" : "Saved";
            var saveArea = Box(x + w - 146, y + 53, 146, 34);
            if (!draft.Dirty) Emblem("check", Box(saveArea.xMax - 64, saveArea.y + 10, 15, 15), Mint);
            if (!saveFailed) Caption(saveArea, status, 14,
                saveFailed ? Honey : draft.Dirty ? Ivory : Mint,
                TextAnchor.MiddleRight, fit: true);
            if (saveFailed && GalleryButton(saveArea, status, editable, true, 15)) RetrySave();
            Fill(Box(x, y + 89, w, 4), Faint);
            // The bar fills total/40, clamped. For example, 30 cards fill it to 75%.
            Fill(Box(x, y + 89, w * Mathf.Clamp01(total / 40f), 4), Honey);
            // tilesY marks the top of the lower area. The local-draft note and the failure message
            // each raise it, which shrinks the card list.
            var tilesY = bottom - 137;
            StyleTile(Box(x, bottom - 129, w / 2 - 4, 79), d.id, false, editable);
            StyleTile(Box(x + w / 2 + 4, bottom - 129, w / 2 - 4, 79), d.id, true, editable);
            // "Ready" shows when the deck is saved, has exactly 40 cards, and its Choices entry
            // has no Issue or is absent.
            if (!draft.Dirty && total == 40) Caption(Box(x + 115, y + 53, 86, 34),
                draft.Book.Choices.FirstOrDefault(v => v.Id == d.id)?.Issue == null ? "Ready" :
                "Check deck", 13, Honey, TextAnchor.MiddleCenter, fit: true);
            // The note appears when PlayerPrefs holds a key from DraftKey for the book's owner.
            if (!saveFailed && PlayerPrefs.HasKey(AccountSession.DraftKey(draft.Book.Owner)))
            {
                tilesY -= 43;
                Caption(Box(x, tilesY, w, 20), "An earlier draft is saved locally.",
                    13, Honey, TextAnchor.MiddleCenter, fit: true);
                Caption(Box(x, tilesY + 18, w, 20), "It could not be synced.",
                    13, Honey, TextAnchor.MiddleCenter, fit: true);
            }
            if (saveFailed)
            {
                tilesY -= 35;
                Caption(Box(x, tilesY, w, 34), account.Status ?? "Changes are still on this device.", 13, Honey,
                    TextAnchor.MiddleCenter, fit: true);
            }
            var listArea = Box(x, y + 106, w, tilesY - y - 108);
            // Lists cards with a positive count, ordered by cost (unknown editions as 99, so
            // last), then by name or raw key using ordinal comparison.
            var cardRows = d.cards.Where(p => p.Value > 0).OrderBy(p =>
                draft.Editions.TryGetValue(p.Key, out var e) ? e.Card.cost : 99)
                .ThenBy(p => draft.Editions.TryGetValue(p.Key, out var n) ? n.Card.name : p.Key,
                    StringComparer.Ordinal).ToArray();
            var width = w - 19f;
            workshopScroll = GUI.BeginScrollView(listArea, workshopScroll,
                Box(0, 0, width, cardRows.Length * 36));
            for (var i = 0; i < cardRows.Length; i++)
            {
                var row = cardRows[i];
                var rowY = i * 36f;
                // Uses the same culling as the trade list, with 36 px rows.
                if (rowY + 36 < workshopScroll.y ||
                    rowY > workshopScroll.y + listArea.height) continue;
                draft.Editions.TryGetValue(row.Key, out var e);
                Line(0, rowY + 35, width, Faint);
                Caption(Box(0, rowY, 24, 35), e?.Card.cost.ToString() ?? "?", 17,
                    new Color(.39f, .76f, 1), TextAnchor.MiddleCenter, fit: true);
                var nameArea = Box(29, rowY, width - 103, 35);
                // Standard or unknown editions get no suffix, Holographic gets " · H", Full Art
                // gets " · FA", and any other finish gets " · SR".
                var finish = e == null || e.Finish == "Standard" ? "" :
                    e.Finish == "Holographic" ? " · H" :
                    e.Finish == "Full Art" ? " · FA" : " · SR";
                var name = e?.Card.name ?? row.Key;
                var nameStyle = Letter(14, menuSerif, TextAnchor.MiddleLeft);
                // Measured in the 14 pt style, the name loses one character at a time until name,
                // ellipsis and suffix fit. At least one character is always kept, and the suffix
                // is never cut.
                if (nameStyle.CalcSize(new GUIContent(name + finish)).x > nameArea.width)
                {
                    while (name.Length > 1 && nameStyle.CalcSize(
                        new GUIContent(name + "…" + finish)).x > nameArea.width)
                        name = name[..^1];
                    name += "…";
                }
                Caption(nameArea, name + finish, 15,
                    nameArea.Contains(Event.current.mousePosition) ? Honey : Ivory,
                    TextAnchor.MiddleLeft, fit: true);
                // Inspect receives every known edition in list order, so browsing follows the
                // deck's order.
                if (e != null && MenuHit(nameArea))
                    Inspect(e, cardRows.Where(p => draft.Editions.ContainsKey(p.Key))
                        .Select(p => draft.Editions[p.Key]).ToArray());
                CopyControls(Box(width - 68, rowY + 4, 68, 27), row.Key, e, row.Value);
            }
            // Scroll-wheel handling is passed GUI.enabled, so the wheel is handled only while the
            // GUI is enabled.
            GUI.EndScrollView(GUI.enabled);
            DeckScrollRail(listArea, cardRows.Length * 36, workshopScroll.y);
            if (cardRows.Length == 0) Caption(listArea, "Drag cards here or use + to add them.",
                15, Muted, TextAnchor.MiddleCenter, fit: true);
            Emblem("rule", Box(x, bottom - 51, w, 14));
            // Opens the analysis popup scrolled to the top.
            if (GalleryButton(Box(x, bottom - 34, w, 34), "Deck Analysis", true, true, 16))
            {
                analysisScroll = Vector2.zero;
                analysis = true;
            }
        }
        /// <summary>
        /// One dialog serves both discard and delete; discardPrompt takes precedence. "Keep
        /// Editing" clears both flags.
        /// </summary>
        void ConfirmWorkshop()
        {
            var r = Box(pageW / 2 - 225, pageH / 2 - 110, 450, 220);
            Emblem("deckFrame",r);
            Caption(Box(r.x + 28, r.y + 38, 394, 43),
                discardPrompt ? "Discard Unsaved Changes?" : "Delete Deck?",
                23, Honey, TextAnchor.MiddleCenter, true, true);
            Caption(Box(r.x + 28, r.y + 88, 394, 34),
                discardPrompt ? "Your latest changes could not be saved." : workshop.Current.name,
                18, Ivory, TextAnchor.MiddleCenter, fit: true);
            if (GalleryButton(Box(r.x + 36, r.y + 143, 178, 43),
                "Keep Editing", true)) deletePrompt = discardPrompt = false;
            if (ClaimButton(Box(r.x + 234, r.y + 143, 180, 43),
                discardPrompt ? "Discard" : "Delete", !account.Busy))
            {
                if (discardPrompt)
                {
                    // Discarding resets the collection and leaves for Home without saving.
                    ResetCollection();
                    section = Section.Home;
                    return;
                }
                workshop.Delete();
                // SyncWorkshop clears deletePrompt, which closes the dialog; the deletion is then
                // saved.
                SyncWorkshop();
                ScheduleSave();
            }
        }
        /// <summary>
        /// Shows analysis of the current deck in a centred 520 by 480 box. Dismiss is checked
        /// first, and when it returns true the popup closes before anything else is drawn.
        /// </summary>
        void AnalysisPopup()
        {
            var r = Box(pageW / 2 - 260, pageH / 2 - 240, 520, 480);
            Emblem("deckFrame", r);
            if (Dismiss(r)) { analysis = false; return; }
            Caption(Box(r.x + 60, r.y + 22, 400, 42), "Deck Analysis",
                25, Honey, TextAnchor.MiddleCenter, true, true);
            Caption(Box(r.x + 36, r.y + 65, 448, 35), workshop.Current.name,
                19, Ivory, TextAnchor.MiddleCenter, fit: true);
            Emblem("rule", Box(r.x + 35, r.y + 101, 450, 16));
            DrawWorkshopAnalysis(Box(r.x + 38, r.y + 130, 444, 305));
        }
    }
}
