/*
 * Draws the store and trading dialogs with immediate-mode GUI, so each method runs every frame and
 * acts on clicks in the same pass that draws. The checkout, receipt, purchase, odds and contents
 * dialogs read account and product state, and they close by clearing fields such as cancelOrder,
 * payment, oddsPage or contents. The trade editor starts in NewDeal, which builds the shared trade
 * request and fetches market data. ChangeCard and SetAmount edit that request and call Quote.
 * Quote overwrites the gold amounts and fee from the server reply. Composer, Basket and Amount
 * draw the editor and only allow posting once a current quote matches what the fields show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Has two modes for the pending order: a waiting view and a cancel confirmation, chosen by
        /// whether cancelOrder holds this order's id. With no pending order it clears cancelOrder,
        /// so a later checkout never opens in cancel mode.
        /// </summary>
        private void DrawWaiting()
        {
            ShopReply.Checkout order = account.PendingPayment;
            if (order == null)
            {
                cancelOrder = null;
                return;
            }
            // Compares against the id rather than a flag, so a leftover cancelOrder from an
            // earlier order does not put a new order into cancel mode.
            bool cancel = cancelOrder == order.id;
            // While the account is busy, every button and the dismiss control is inert and the
            // status line shows a wait message.
            bool available = !account.Busy;
            Rect dialog = MarketDialog(cancel ? "Cancel Checkout?" : "Waiting for Payment", 626, 438);
            // Dismissing the confirmation only returns to the waiting view. Dismissing the waiting
            // view hides the dialog without cancelling the order.
            if (available && Dismiss(dialog))
            {
                if (cancel) cancelOrder = null;
                else account.ShowPayment = false;
                return;
            }

            Emblem("gem", Box(dialog.center.x - 49, dialog.y + 86, 98, 82));
            Caption(Box(dialog.x + 34, dialog.y + 173, 558, 40), GemAmount(order.gems) + "   ·   " + Dollars(order.cents), 24, Honey, TextAnchor.MiddleCenter, false, true);
            Caption(Box(dialog.x + 34, dialog.y + 220, 558, 30), cancel ? "This closes the unpaid Square checkout." : "Complete your purchase in the browser.", 18, Ivory, TextAnchor.MiddleCenter, false, true);
            Caption(Box(dialog.x + 34, dialog.y + 250, 558, 30), cancel ? "Completed payments will still be credited." : "Your gems will appear automatically once payment is confirmed.", 17, Ivory, TextAnchor.MiddleCenter, false, true);
            // Prefers the account's current status and falls back to the payment message when the
            // status is null.
            Caption(Box(dialog.x + 28, dialog.y + 283, 570, 29), available ? account.Status ?? account.PaymentMessage : "Please wait…", 15, Honey, TextAnchor.MiddleCenter, false, true);

            // The confirmation offers only Keep or Cancel. The return skips the waiting-view
            // buttons below, so they are not drawn on the same frame.
            if (cancel)
            {
                if (MenuLink(Box(dialog.x + 43, dialog.y + 326, 204, 50), "Keep Checkout", available)) cancelOrder = null;
                if (ClaimButton(Box(dialog.x + 294, dialog.y + 326, 283, 50), "Cancel Checkout", available)) account.CancelPayment(order.id);
                return;
            }

            if (GalleryButton(Box(dialog.x + 36, dialog.y + 312, 228, 52), "Continue Browsing", available)) account.ShowPayment = false;
            // The offer must match the bundle id, price and gem count exactly. If the store has
            // changed that offer, nothing matches and resuming depends on the stored checkout URL.
            ShopOffer resume = account.Shop?.offers?.FirstOrDefault(o => o.id == order.bundle && o.cents == order.cents && o.gems == order.gems);
            // Enabled when either route exists. The stored URL is tried first; otherwise the
            // matched offer is bought again with empty payment and name arguments.
            if (GoldAction(Box(dialog.x + 287, dialog.y + 310, 300, 60), "Resume Checkout", available && (!string.IsNullOrEmpty(order.url) || resume != null), 24))
            {
                if (!string.IsNullOrEmpty(order.url)) account.ResumeCheckout(order);
                else account.Buy(resume, "", "", PurchaseComplete);
            }
            // Clicking only stores the order id; the confirmation is drawn on the next frame by
            // the cancel check above.
            if (account.CanCancelPayment && MenuLink(Box(dialog.center.x - 104, dialog.y + 374, 208, 36), "Cancel Checkout", available)) cancelOrder = order.id;
        }

        /// <summary>
        /// Reads account.PaymentReceipt without a null check, so it must only be drawn while a
        /// receipt exists. A missing gem balance shows a dash. Unlike the other dialogs, dismissing
        /// is not gated on the account being idle.
        /// </summary>
        private void DrawGemReceipt()
        {
            Rect dialog = MarketDialog("Purchase Complete", 512, 371);
            Emblem("gem", Box(dialog.center.x - 62, dialog.y + 89, 124, 93));
            Caption(Box(dialog.x + 30, dialog.y + 187, 452, 45), GemAmount(account.PaymentReceipt.gems) + " Added", 27, Honey, TextAnchor.MiddleCenter, false, true);
            Caption(Box(dialog.x + 30, dialog.y + 232, 452, 36), "New Balance   ·   " + (account.Decks.Gems?.ToString("N0") ?? "—") + " Gems", 18, Ivory, TextAnchor.MiddleCenter, false, true);
            if (Dismiss(dialog) || GoldAction(Box(dialog.center.x - 143, dialog.y + 283, 286, 58), "Continue", true, 24)) account.DismissPaymentReceipt();
        }

        /// <summary>
        /// Confirms buying product with the payment mode in payment: "usd" sends the player to an
        /// external checkout, "gold" charges gold, and any other value charges gems. Setting
        /// payment to null closes the dialog.
        /// </summary>
        private void DrawPurchase()
        {
            Rect dialog = MarketDialog("Confirm Purchase", 600, 450);
            bool available = !account.Busy;
            if (available && Dismiss(dialog)) { payment = null; return; }
            ShopArt(Box(dialog.x + 38, dialog.y + 88, 524, 136), product);
            Caption(Box(dialog.x + 35, dialog.y + 231, 530, 37), OfferName(product), 23, Ivory, TextAnchor.MiddleCenter, true, true);
            // Picks the detail line in order: the external checkout notice, then the chosen
            // username for the "rename" product, then the offer's own detail. Group 6 offers get a
            // smaller font.
            Caption(Box(dialog.x + 34, dialog.y + 270, 532, 30), payment == "usd" ? "Continue to Square to complete payment." : product.id == "rename" ? "New username   ·   " + newName : ShopDetail(product), product.group == 6 ? 14 : 17, Ivory, TextAnchor.MiddleCenter, false, true);
            Caption(Box(dialog.x + 35, dialog.y + 303, 530, 39), payment == "usd" ? Dollars(product.cents) : payment == "gold" ? product.gold.ToString("N0") + " Gold" : GemAmount(product.gems), 24, Honey, TextAnchor.MiddleCenter, false, true);
            // When idle, group 6 offers show their bundle terms unless the account has a status to
            // report. Otherwise the status is shown, or an updating message while busy.
            Caption(Box(dialog.x + 32, dialog.y + 343, 536, 26), available ? product.group == 6 && string.IsNullOrEmpty(account.Status) ? BundleTerms(product) : account.Status : "Updating Store…", 15, Honey, TextAnchor.MiddleCenter, false, true);
            if (MenuLink(Box(dialog.x + 54, dialog.yMax - 80, 164, 54), "Cancel", available)) { payment = null; return; }
            // Passes newName along with the payment mode; only the rename product shows it to the
            // player before confirming.
            if (GoldAction(Box(dialog.xMax - 336, dialog.yMax - 82, 292, 58), payment == "usd" ? "Continue" : "Confirm", available, 24)) account.Buy(product, payment, newName, PurchaseComplete);
        }

        /// <summary>
        /// Splits the content width evenly into one tab per odds choice. For example, a 716-wide
        /// dialog gives 636 px, so three choices get 212 px slots and 206 px tabs. oddsPage must
        /// already be a valid index when drawing starts. Dismiss sets it to -1 and returns before
        /// it is used.
        /// </summary>
        private void DrawPackOdds()
        {
            Rect dialog = MarketDialog("Pack Odds", 716, 474);
            if (Dismiss(dialog)) { oddsPage = -1; return; }
            ShopOffer.PackOdds[] choices = product.odds;
            float x = dialog.x + 40, width = dialog.width - 80, segment = width / choices.Length;
            for (int index = 0; index < choices.Length; index++)
            {
                Rect tab = Box(x + index * segment + 3, dialog.y + 89, segment - 6, 38);
                // A single choice draws as a plain label with no highlight or click handling.
                if (choices.Length > 1) PickerRow(tab, index == oddsPage, tab.Contains(MenuPointer));
                Caption(tab, choices[index].name + "   ×" + choices[index].packs, choices.Length > 2 ? 15 : 18, index == oddsPage ? Honey : Ivory, TextAnchor.MiddleCenter, false, true);
                if (choices.Length > 1 && MenuHit(tab)) oddsPage = index;
            }
            ShopOffer.PackOdds chosen = choices[oddsPage];
            float y = dialog.y + 145;
            // The per-pack card total is the sum of the guaranteed slot counts. Guaranteed slots
            // fill the left column and chance slots the right, one row every 32 px.
            Caption(Box(x, y, 293, 32), "Per Pack   ·   " + chosen.guaranteed.Sum(s => s.count) + " Cards", 19, Ivory, TextAnchor.MiddleLeft, false, true);
            Caption(Box(x + 338, y, 298, 32), "Holographic Slot", 19, Ivory, TextAnchor.MiddleLeft, false, true);
            Line(x, y + 36, 293, Brass);
            Line(x + 338, y + 36, 298, Brass);
            for (int index = 0; index < chosen.guaranteed.Length; index++)
            {
                ShopOffer.Slot slot = chosen.guaranteed[index];
                Caption(Box(x, y + 46 + index * 32, 235, 29), slot.name, 17, Ivory, TextAnchor.MiddleLeft, false, true);
                Caption(Box(x + 235, y + 46 + index * 32, 58, 29), "×" + slot.count, 17, Honey, TextAnchor.MiddleRight, false, true);
            }
            for (int index = 0; index < chosen.chances.Length; index++)
            {
                ShopOffer.Slot slot = chosen.chances[index];
                Caption(Box(x + 338, y + 46 + index * 32, 176, 29), slot.name, 17, Ivory, TextAnchor.MiddleLeft, false, true);
                // Prints up to eight decimals and drops trailing zeros, so 2.5 shows as "2.5" and
                // 10 as "10". The invariant culture keeps the decimal point a period in every
                // locale.
                Caption(Box(x + 514, y + 46 + index * 32, 122, 29), slot.percent.ToString("0.########", CultureInfo.InvariantCulture) + "%", 17, Honey, TextAnchor.MiddleRight, false, true);
            }
            Emblem("rule", Box(x, y + 217, width, 14));
            Caption(Box(x, y + 240, width, 25), "These odds apply to the guaranteed holographic card in each pack.", 16, Ivory, TextAnchor.MiddleCenter, false, true);
            Caption(Box(x, y + 266, width, 25), "Each pack in a bundle has its own draw.", 16, Ivory, TextAnchor.MiddleCenter, false, true);
        }

        /// <summary>
        /// Lists the bundle's cards in a scroll view and draws only the rows in view. Null contents
        /// are treated as an empty list, so the total reads 0.
        /// </summary>
        private void DrawContents()
        {
            Rect panel = MarketDialog(OfferName(product), 566, 552);
            if (GUI.enabled && Dismiss(panel)) { contents = false; return; }
            ShopOffer.Contents[] cards = product.contents ?? Array.Empty<ShopOffer.Contents>();
            int cardCount = cards.Sum(entry => entry.count);
            Caption(Box(panel.x + 30, panel.y + 84, panel.width - 60, 29), cardCount + " cards   ·   Select a card to inspect", 16, Ivory, TextAnchor.MiddleCenter, false, true);
            Rect viewport = Box(panel.x + 34, panel.y + 123, panel.width - 68, panel.height - 162);
            float rowHeight = 36, bodyHeight = cards.Length * rowHeight;
            // Reserves 21 px for the scrollbar only when the rows are taller than the viewport.
            float contentWidth = viewport.width - (bodyHeight > viewport.height ? 21 : 0);
            contentsScroll = GUI.BeginScrollView(viewport, contentsScroll, Box(0, 0, contentWidth, bodyHeight));
            for (int index = 0; index < cards.Length; index++)
            {
                ShopOffer.Contents entry = cards[index];
                float y = index * rowHeight;
                // Skips rows wholly outside the viewport. With scroll 100 and 36 px rows, row 1
                // (36 to 72) is skipped and row 2 (72 to 108) is drawn.
                if (y + rowHeight < contentsScroll.y || y > contentsScroll.y + viewport.height) continue;
                // Finds the card among the player's editions by variant id. A miss shows the raw
                // id with no cost, and the row cannot be clicked.
                Card card = account.Decks.Editions.Find(edition => edition.Card.variantId == entry.card)?.Card;
                Rect row = Box(0, y, contentWidth, 35);
                // Hover highlights the row, and even rows get a faint stripe.
                bool selected = row.Contains(Event.current.mousePosition);
                if (selected || index % 2 == 0) Fill(row, selected ? Slate : new Color(1, 1, 1, 0.035f));
                if (card != null) Caption(Box(2, y, 40, 35), card.cost.ToString(), 17, new Color(0.25f, 0.7f, 1f), TextAnchor.MiddleCenter, false, true);
                Caption(Box(49, y, contentWidth - 113, 35), (card?.name ?? entry.card) + (card?.HasFoil == true ? " (Holographic)" : ""), 17, selected ? Honey : Ivory, TextAnchor.MiddleLeft, false, true);
                Caption(Box(contentWidth - 60, y, 48, 35), "×" + entry.count, 17, Honey, TextAnchor.MiddleRight, false, true);
                // Opens the inspector at the clicked card, passing every listed id so the
                // inspector can step through the bundle.
                if (card != null && MenuHit(row)) InspectVariants(entry.card, cards.Select(item => item.card));
            }
            // The argument turns on scroll-wheel handling only while the GUI is enabled.
            GUI.EndScrollView(GUI.enabled);
            DeckScrollRail(viewport, bodyHeight, contentsScroll.y);
        }

        /// <summary>
        /// Sets one transient notice for one side of the trade. Amount shows it above that side's
        /// gold control for 1.7 seconds of unscaled time, so pausing the game's time scale does not
        /// hold it.
        /// </summary>
        private void GoldHint(bool offer, string message)
        {
            noticeOffer = offer;
            goldNotice = message;
            noticeUntil = Time.unscaledTime + 1.7f;
        }

        /// <summary>
        /// Opens the trade editor, either empty, aimed at a named player, or prefilled from an
        /// existing listing. Id and version are kept so the post updates that listing. Ignored
        /// while a hub request is in flight.
        /// </summary>
        private void NewDeal(string target = "", Entry old = null)
        {
            if (hubBusy) return;
            tradeSortOpen = false;
            drawer = false;
            slide = 0;
            inboxVisible = false;
            section = Section.Community;
            hubTab = Hall.Tab.Trade;
            hubView = "edit";
            hubSearch = hubMessage = "";
            hubScroll = basketScroll = Vector2.zero;
            requestCards = false;
            // When editing, the existing gold amounts count as manual, so the first quote does not
            // replace them with a suggestion.
            manualGold = old != null;
            noticeUntil = 0;
            trade = new HubRequest
            {
                name = target,
                id = old?.id,
                version = old?.version ?? 0,
                give = old?.give ?? Array.Empty<Piece>(),
                take = old?.take ?? Array.Empty<Piece>(),
                giveGold = old?.giveGold ?? 0,
                takeGold = old?.takeGold ?? 0
            };
            // The text fields mirror the numbers. Composer refuses to post while either field
            // differs from its number.
            giveText = trade.giveGold.ToString();
            takeText = trade.takeGold.ToString();
            // Starts with an empty estimate, so the "+" buttons stay disabled until a quote
            // returns its flags.
            estimate = new HubData();
            confirmTrade = false;
            // Requests market data first and quotes only after it arrives. FreeFor and Composer
            // read market.
            SendHub(new HubRequest { op = "market" }, v => { market = v; Quote(); });
        }

        /// <summary>
        /// Requests a server quote for the current trade. quoteEpoch drops stale replies: if quote
        /// 5 is sent while quote 4 is pending, reply 4 is ignored and quoting stays true until
        /// reply 5 is handled.
        /// </summary>
        private async void Quote(bool added = false)
        {
            // Net gold before the quote, used to report whether the server's suggestion moved.
            int before = trade.takeGold - trade.giveGold;
            int serial = ++quoteEpoch;
            quoting = true;
            confirmTrade = false;
            trade.op = "quote";
            // Asks the server to suggest gold only when the player has not set it by hand.
            // Clearing key marks this as a quote rather than a post.
            trade.auto = !manualGold;
            trade.key = null;
            try
            {
                HubData next = await Ask(trade);
                if (serial != quoteEpoch) return;
                estimate = next;
                // The server reply replaces both gold amounts and the fee, even in manual mode, so
                // a value below the minimum is raised here.
                trade.fee = next.fee;
                trade.giveGold = next.giveGold;
                trade.takeGold = next.takeGold;
                giveText = next.giveGold.ToString();
                takeText = next.takeGold.ToString();
                hubMessage = "";
                // In manual mode a locked reply reports the minimum as the sum of both sides.
                // After adding cards in auto mode, a change in net gold shows a suggestion notice.
                // Either notice goes on the offer side when the player is giving gold.
                if (next.@lock && manualGold) GoldHint(next.giveGold > 0, (next.giveGold + next.takeGold) + " Gold is the market minimum");
                else if (added && !manualGold && before != next.takeGold - next.giveGold) GoldHint(next.giveGold > 0, "Suggested Value Updated");
            }
            catch (Exception error) { if (serial == quoteEpoch) { trade.fee = 0; hubMessage = error.Message; } }
            finally { if (serial == quoteEpoch) quoting = false; }
        }

        /// <summary>
        /// Copies of id in rows, or 0 when the array is null or has no such row.
        /// </summary>
        private int Qty(Piece[] rows, string id) { return rows?.FirstOrDefault(row => row.id == id)?.n ?? 0; }

        /// <summary>
        /// Counts the copies the player may offer: unreserved stock plus copies this listing
        /// already holds when it is being edited. For example, stock 1 plus 2 held by the listing
        /// gives 3.
        /// </summary>
        private int FreeFor(string id)
        {
            return Qty(market.stock, id) + Qty(market.items?.FirstOrDefault(item => item.id == trade.id)?.give, id);
        }

        /// <summary>
        /// Works on a copy of the side's pieces, so the current arrays, including those taken from
        /// an edited listing, change only when the result is assigned.
        /// </summary>
        private void ChangeCard(bool offer, string id, int delta)
        {
            List<Piece> side = (offer ? trade.give : trade.take).Select(piece => new Piece { id = piece.id, n = piece.n }).ToList();
            Piece row = side.Find(slot => slot.id == id);
            if (row == null)
            {
                // The ten-row limit applies only to adding a new card id; existing rows can still
                // change.
                if (side.Count >= 10) { hubMessage = "Up to 10 different cards per side."; return; }
                side.Add(row = new Piece { id = id });
            }
            row.n += delta;
            // Going above three copies discards the copy, leaving the trade unchanged and sending
            // no quote.
            if (row.n > 3) return;
            if (row.n <= 0) side.Remove(row);
            if (offer) trade.give = side.ToArray();
            else trade.take = side.ToArray();
            // An empty trade returns to automatic gold suggestions.
            if (trade.give.Length + trade.take.Length == 0) manualGold = false;
            // Passing true on additions lets Quote report a changed suggested value.
            Quote(delta > 0);
        }

        /// <summary>
        /// Gold goes on one side only, clamped to 0 to 99999. Setting one side zeroes the other,
        /// and the amount becomes manual.
        /// </summary>
        private void SetAmount(bool offer, int n)
        {
            n = Mathf.Clamp(n, 0, 99999);
            trade.giveGold = offer ? n : 0;
            trade.takeGold = offer ? 0 : n;
            manualGold = true;
            Quote();
        }

        /// <summary>
        /// Draws one side's gold editor. Editing needs a successful quote (fee above 0), no gold on
        /// the opposite side and no hub request in flight. For example, with give 0 and take 50,
        /// only the request side can be edited.
        /// </summary>
        private void Amount(float x, float y, bool offer)
        {
            int current = offer ? trade.giveGold : trade.takeGold, opposite = offer ? trade.takeGold : trade.giveGold;
            bool zero = trade.fee > 0 && opposite == 0 && !hubBusy;
            Caption(Box(x, y, 80, 36), "Gold", 19, Honey, TextAnchor.MiddleLeft, false, true);
            Rect minus = Box(x + 88, y, 43, 36);
            if (HB(minus, "−", zero && !quoting && current > 0)) SetAmount(offer, current - 1);
            if (offer == noticeOffer && Time.unscaledTime < noticeUntil)
            {
                Rect bubble = Box(x + 37, y - 25, 314, 24);
                Fill(bubble, Ink);
                Caption(bubble, goldNotice, 15, Honey, TextAnchor.MiddleCenter, false, true);
            }
            string controlName = offer ? "OfferGold" : "RequestGold", text = offer ? giveText : takeText;
            bool old = GUI.enabled;
            GUI.enabled = old && zero;
            GUI.SetNextControlName(controlName);
            // Keeps only digits from the field, which accepts up to 5 characters, matching the
            // 99999 cap.
            string typed = new string(InputBox(Box(x + 138, y, 110, 36), text, 5).Where(character => char.IsDigit(character)).ToArray());
            GUI.enabled = old;
            if (offer) giveText = typed;
            else takeText = typed;
            bool enterPressed = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter), submitted = enterPressed && GUI.GetNameOfFocusedControl() == controlName;
            // Commits a changed value when Enter is pressed in this field or when focus has left
            // it. An empty field fails to parse and commits 0. Consuming the Enter event stops
            // other controls from acting on it.
            if (zero && typed != current.ToString() && (submitted || GUI.GetNameOfFocusedControl() != controlName) && !quoting)
            {
                int.TryParse(typed, out int parsed);
                SetAmount(offer, parsed);
                if (submitted) { GUI.FocusControl(null); Event.current.Use(); }
            }
            Rect plus = Box(x + 256, y, 43, 36);
            // "+" also needs the quote's less or more flag for this side, so the server decides
            // whether the amount can rise.
            if (HB(plus, "+", zero && current < 99999 && (offer ? estimate.less : estimate.more))) SetAmount(offer, current + 1);
            // Reset returns to the server's suggested amounts.
            if (HB(Box(x + 307, y, 74, 36), "Reset", trade.fee > 0)) { manualGold = false; Quote(); }
        }

        /// <summary>
        /// Shows one side's cards in a five-column grid with its own scroll position. Rows are 96
        /// px, so 6 pieces give (6+4)/5 = 2 rows, 192 px. Clicking a tile removes one copy.
        /// </summary>
        private void Basket(Rect r, bool offer)
        {
            Piece[] side = offer ? trade.give : trade.take;
            Fill(r, Slate);
            Caption(Box(r.x + 10, r.y, 360, 32), offer ? "Your Offer" : "Your Request", 21, Honey, TextAnchor.MiddleLeft, false, true);
            Rect y_port = Box(r.x + 10, r.y + 34, r.width - 20, r.height - 78);
            if (side.Length == 0) Caption(y_port, offer ? "Choose Add to Offer and select a card." : "Choose Add to Request and select a card.", 16, Muted, TextAnchor.MiddleCenter, false, true);
            Vector2 scroll = GUI.BeginScrollView(y_port, offer ? basketA : basketB, Box(0, 0, 365, Mathf.Max(y_port.height, ((side.Length + 4) / 5) * 96)));
            if (offer) basketA = scroll;
            else basketB = scroll;
            for (int index = 0; index < side.Length; index++)
            {
                Piece row = side[index];
                Rect cell = Box((index % 5) * 72, (index / 5) * 96, 62, 86);
                TileArt(cell, row.id);
                Fill(Box(cell.x, cell.yMax - 21, 62, 21), Ink);
                Caption(Box(cell.x, cell.yMax - 21, 62, 21), "×" + row.n + "   −", 15, Honey, TextAnchor.MiddleCenter, false, true);
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none) && !hubBusy) ChangeCard(offer, row.id, -1);
            }
            GUI.EndScrollView();
            Amount(r.x + 12, r.yMax - 41, offer);
        }

        /// <summary>
        /// Lays out the editor: baskets in a 416 px right column, and search, mode tabs and the
        /// card picker on the left. old is the listing being edited, if any.
        /// </summary>
        private void Composer(Rect r)
        {
            float x = r.xMax - 416, width = x - r.x - 18;
            Entry old = market.items?.FirstOrDefault(listing => listing.id == trade.id);
            Caption(Box(x, r.y, 410, 27), string.IsNullOrEmpty(trade.name) ? old == null ? "New Listing:" : "Edit Listing:" : "Private offer to " + trade.name, 18, Honey, TextAnchor.MiddleLeft, false, true);
            float half = (r.height - 113) / 2;
            Basket(Box(x, r.y + 31, 416, half), true);
            Basket(Box(x, r.y + 37 + half, 416, half), false);
            Caption(Box(x, r.yMax - 73, 390, 26), "Listing Fee: " + trade.fee + " Gold", 16, Ivory, TextAnchor.MiddleLeft, false, true);
            // Gold held by the edited listing, its fee and offered gold, counts as available. For
            // example, 100 gold plus an old fee of 10 and 50 given covers a new fee of 12 with 140
            // given.
            bool sufficient = trade.fee + trade.giveGold <= market.gold + (old?.fee ?? 0) + (old?.giveGold ?? 0);
            // Posting needs a current successful quote, an idle hub, enough gold, no market block,
            // and both gold fields committed.
            bool post = trade.fee > 0 && !quoting && !hubBusy && sufficient && string.IsNullOrEmpty(market.reason) && giveText == trade.giveGold.ToString() && takeText == trade.takeGold.ToString();
            if (GoldAction(Box(x, r.yMax - 45, 416, 45), old == null ? string.IsNullOrEmpty(trade.name) ? "Create Trade" : "Send Offer" : "Update Trade", post, 20))
            {
                trade.op = "post";
                trade.auto = false;
                // Each post gets a fresh key, and auto is off so the quoted amounts are posted
                // exactly.
                trade.key = Guid.NewGuid().ToString("N");
                SendHub(trade, v => { RefreshInventory(); Hub(Hall.Tab.Trade, 1); hubMessage = "Offer reserved. Cancel it to recover your items and fee."; });
            }
            string text = InputBox(Box(r.x, r.y, width, 36), hubSearch, 70);
            // A new search jumps the picker back to the top.
            if (text != hubSearch) { hubSearch = text; hubScroll.y = 0; }
            if (hubSearch == "") Caption(Box(r.x + 9, r.y, width - 20, 36), "Search cards, traits or sets", 16, Muted, TextAnchor.MiddleLeft, false, true);
            // Promo cards are never listed. Offer mode lists only cards with under three offered,
            // more free copies than offered and none requested. Request mode lists any card that
            // matches the search.
            SavedDecks.Edition[] available = account.Decks.Editions.Where(entry =>
            {
                if (entry.Card.IsPromo) return false;
                if (!requestCards && !(Qty(trade.give, entry.Card.variantId) < 3 && FreeFor(entry.Card.variantId) > Qty(trade.give, entry.Card.variantId) && Qty(trade.take, entry.Card.variantId) == 0)) return false;
                return MatchText(entry.Card.name + " " + entry.Card.trait + " " + entry.Card.secondaryTrait + " " + entry.Expansion + " " + entry.Rarity, hubSearch);
            }).OrderBy(entry => Array.IndexOf(rarities, entry.Rarity)).ThenByDescending(entry => entry.Finish == "Holographic").ThenBy(entry => entry.Card.name).ToArray();
            // At least three columns of at least 164 px. A 700 px width gives 680 / 164 = 4
            // columns of 170 px.
            int columns = Math.Max(3, (int)((width - 20) / 164)); float column = (width - 20) / columns, rowHeight = 196;
            for (int tab = 0; tab < 2; tab++)
            {
                Rect button = Box(r.x + tab * width / 2, r.y + 44, width / 2, 36);
                bool selected = requestCards == (tab == 1);
                Caption(button, tab == 0 ? "Add to Offer" : "Add to Request", 19, selected ? Honey : Ivory, TextAnchor.MiddleCenter, false, true);
                if (selected) Emblem("rule", Box(button.x + 28, button.yMax - 6, button.width - 56, 11));
                if (MenuHit(button, !hubBusy) && !selected) { requestCards = tab == 1; hubScroll = Vector2.zero; }
            }
            Rect viewport = Box(r.x, r.y + 87, width, r.height - 118);
            hubScroll = GUI.BeginScrollView(viewport, hubScroll, Box(0, 0, width - 21, ((available.Length + columns - 1) / columns) * rowHeight));
            if (available.Length == 0) Caption(Box(0, 10, width - 24, 48), "No matching cards available.", 18, Muted, TextAnchor.MiddleCenter, false, true);
            for (int index = 0; index < available.Length; index++)
            {
                float x_c = (index % columns) * column, y_c = (index / columns) * rowHeight;
                // Skips tiles outside the viewport, as in DrawContents.
                if (y_c + rowHeight < hubScroll.y || y_c > hubScroll.y + viewport.height) continue;
                string id = available[index].Card.variantId;
                int free = FreeFor(id);
                Rect tile = Box(x_c + column / 2 - 56, y_c, 112, 156);
                TileArt(tile, id);
                // A card can never sit on both sides. Offer mode also caps copies at the free
                // count.
                bool allowed = requestCards ? Qty(trade.take, id) < 3 && Qty(trade.give, id) == 0 : Qty(trade.give, id) < Math.Min(3, free) && Qty(trade.take, id) == 0;
                bool hover = tile.Contains(Event.current.mousePosition);
                if (hover && allowed) Emblem("rim", Box(tile.x, tile.yMax, tile.width, 4));
                if (MenuHit(tile, allowed && !hubBusy)) ChangeCard(!requestCards, id, 1);
                // Hovering an allowed tile shows its action. Otherwise request mode shows rarity
                // and offer mode shows the copies still free.
                Caption(Box(x_c, y_c + 155, column, 24), hover && allowed ? requestCards ? "+ Request" : "+ Offer" : requestCards ? available[index].Rarity : (free - Qty(trade.give, id)) + " available", 16, hover && allowed ? Honey : free > 0 ? Ivory : Muted, TextAnchor.MiddleCenter, false, true);
            }
            GUI.EndScrollView();
            // Shows the market's block reason first, then a gold shortage, then the holding
            // notice.
            Caption(Box(r.x, r.yMax - 28, width, 28), !string.IsNullOrEmpty(market.reason) ? market.reason : !sufficient ? "You need more available Gold." : "Offered items and fee are held until completion. Cancel for a refund.", 16, Muted, TextAnchor.MiddleLeft, false, true);
        }

        /// <summary>
        /// Skips the reload while the account is busy.
        /// </summary>
        private void RefreshInventory() { if (!account.Busy) { account.ReloadDecks(); account.ReloadCommander(); } }

        /// <summary>
        /// True when the player's gold covers the listing's requested gold and their unreserved
        /// stock covers every requested card.
        /// </summary>
        private bool Fillable(Entry listing) { return market.gold >= listing.takeGold && listing.take.All(item => Qty(market.stock, item.id) >= item.n); }
    }
}
