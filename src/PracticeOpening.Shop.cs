/*
 * Draws the store screen with IMGUI, one frame at a time: DrawShop paints the backdrop, draws the
 * storefront under a GUI.enabled gate, then draws at most one modal overlay on top. DrawStorefront
 * draws the tabs and the shelf, keeps the selected product valid for the current tab, and calls
 * DrawProduct, which sets priceHint and offerGems for the purchase band drawn just after it.
 * Choosing a currency only stores a value in payment; the next frame sees it, disables the
 * storefront and opens the purchase overlay. The grouping, price and ownership helpers are shared
 * by the shelf rows, the product panel and the dialogs.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Ownership depends on the offer group: groups 4, 5 and 7 look up the commander's
        /// purchased, unlocked-back and unlocked-field lists, group 6 trusts the offer's own flag,
        /// and a missing commander or list counts as not owned.
        /// </summary>
        private bool VaultOwned(ShopOffer item)
        {
            switch (item.group)
            {
                case 7: return account.Commander?.unlockedFields?.Contains(item.id) == true;
                case 6: return item.owned;
                case 5: return account.Commander?.unlockedBacks?.Contains(item.id) == true;
                case 4: return account.Commander?.purchased?.Contains(item.id) == true;
                // Of all other groups, only the offer with id "vault" can read as owned, and only
                // once deck capacity has reached 10.
                default: return item.id == "vault" && account.Decks.Capacity >= 10;
            }
        }

        private string Price(ShopOffer item)
        {
            // A dollar price is checked first, so an offer with cents never shows "Owned" even
            // when VaultOwned would say so.
            if (item.cents > 0) return Dollars(item.cents);
            if (VaultOwned(item)) return "Owned";
            // An offer priced in both currencies shows as "1,500 Gold   /   " followed by the gem
            // amount; with no gold price only the gem amount is shown.
            return (item.gold > 0 ? item.gold.ToString("N0") + " Gold   /   " : "") + GemAmount(item.gems);
        }

        // Offers without artwork must still communicate what the price buys;
        // otherwise the item number is indistinguishable from a single card.
        private static string ShopDetail(ShopOffer item)
        {
            if (item.group == 6) return BundleCard(item) + " + avatar + card back + 5 " +
                (item.age > 0 ? "Age of Conquest" : "Elemental Shift") + " packs";
            if (item.group == 7) return "Permanent battlefield · Equip per deck";
            if (item.group == 5) return item.gold <= 0 ? "Premium Account Card Back" : "Permanent Account Card Back";
            if (item.group == 4) return item.id == "malachar-unbound" ? "Premium Account Avatar" : "Permanent Account Avatar";
            if (item.group == 0)
            {
                // The pack count sums all three set counts, so age 3 and element 3 give 6 packs,
                // shown as "3 Age of Conquest + 3 Elemental Shift   ·   60 cards   ·   Save
                // 33.3%".
                int amount = item.age + item.element + item.cosmic;
                // Any cosmic count together with any age count wins over the per-set wording; a
                // single pack reads "1 pack" and "10 cards" with no saving note.
                string makeup = item.cosmic > 0 && item.age > 0 ? "2 packs from each set" :
                    item.age > 0 && item.element > 0 ? item.age + " Age of Conquest + " + item.element + " Elemental Shift" :
                    amount + (amount == 1 ? " pack" : " packs");
                return makeup + "   ·   " + amount * 10 + " cards" +
                    (amount == 6 ? "   ·   Save 33.3%" : amount == 3 ? "   ·   Save 20%" : "");
            }
            if (item.group == 3)
            {
                // With cents 500 and gems 600, cents / 10 gives 50 and the remainder is 550; a
                // remainder of zero or less falls back to the plain "Add gems" line.
                int bonus = item.cents / 10, purchased = item.gems - bonus;
                return purchased <= 0 ? "Add gems to your account" : GemAmount(bonus) + " + " + purchased.ToString("N0") + " Bonus Gems";
            }
            return (item.group == 1 ? "40 cards   ·   " : "") + item.description;
        }

        private void DrawShop()
        {
            // The serif font is created once and kept; if none of the listed system fonts can be
            // made, the reading font is used.
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            // foot is reset every frame before DrawStorefront uses it to size the shelf and place
            // the purchase band.
            foot = pageH - 68f;
            DrawModeArt(0, pageW, pageH);
            Fill(Box(0, 0, pageW, pageH), new Color(0.008f, 0.017f, 0.038f, 0.55f));
            Emblem("conquestShade", Box(0, pageH * 0.31f, pageW, pageH * 0.69f), null);
            // Returning here skips both the storefront and every store overlay while the inbox is
            // open.
            if (inboxVisible) { MenuPopup(); return; } // Inbox opens above the active scene.
            // Every doorway that can still lead back must lock while modal state owns the view.
            bool storeReady = GUI.enabled;
            // The pending cancel order only lives while the payment wait overlay is showing.
            if (!account.ShowPayment) cancelOrder = null;
            // Any of these states means an overlay owns input, so the storefront is drawn but
            // cannot be clicked.
            bool modal = artPreview || account.ShowPayment || deliveredOffer != null || oddsPage >= 0 || contents || payment != null;
            GUI.enabled = storeReady && !modal;
            DrawStorefront();
            GUI.enabled = storeReady;
            // The storefront may have just left the shop section or found the account not ready;
            // overlays are then skipped for this frame.
            if (section != Section.Shop || !account.Ready) return;

            // The else-if chain sets priority: art preview, then delivery, odds, deck contents,
            // currency choice and finally the payment wait, so only one overlay draws per frame.
            if (artPreview)
            {
                Fill(Box(0, 0, pageW, pageH), new Color(0.01f, 0.02f, 0.04f, 0.96f));
                ShopArt(Box(pageW / 2 - 380, 34, 760, pageH - 145), product);
                // Escape also closes the preview, and the event is used so nothing behind the
                // preview reacts to it.
                if (GalleryButton(Box(pageW / 2 - 110, pageH - 85, 220, 44), "Back to Store", true, true) ||
                    (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)) { artPreview = false; Event.current.Use(); }
            }
            else if (deliveredOffer != null) DrawDelivery();
            else if (oddsPage >= 0) DrawPackOdds();
            else if (contents) DrawContents();
            else if (payment != null) DrawPurchase();
            else if (account.ShowPayment) DrawWaiting();
        }

        private void DrawStorefront()
        {
            float gutter = left, edge = pageW - left, innerW = edge - gutter;
            // Every storefront control is enabled only while the account is not busy.
            bool calendar = !account.Busy;

            MenuHeader(gutter - 8, edge);
            MenuFooter(gutter - 8, edge);
            if (section != Section.Shop || !account.Ready) return;

            // Returning right after switching section keeps the rest of the store from drawing or
            // taking clicks this frame.
            if (BackLink(Box(left, 92, 304, 48), "Back To Main Menu", calendar, false)) { section = Section.Home; return; }
            StoreHeading("Store");

            Rect collection = Box(edge - 185, 93, 185, 45);
            int packSupply = account.Decks?.UnopenedPacks ?? 0;
            if (GalleryButton(collection, "My Packs  (" + packSupply + ")  ›", calendar, true))
            { EnterInventory(); return; }

            // Until both the offers and the deck data have loaded, only a status line and, when
            // idle, a retry button are shown.
            if (account.Shop?.offers == null || account.Decks == null)
            {
                Caption(Box(left, pageH / 2 - 38, innerW, 44), calendar ? account.Status ?? "Store unavailable" : "Loading Store…", 22, Ivory, TextAnchor.MiddleCenter, controls: true);
                if (calendar && ClaimButton(Box(pageW / 2 - 104, pageH / 2 + 18, 208, 45), "Try Again", true)) account.VisitShop();
                return;
            }

            // Tabs are at most 227 wide and centred; with four tabs of 227, tab 0 starts at pageW
            // / 2 − 454.
            float tabWidth = Mathf.Min(227, innerW / ShopTabs.Length);
            for (int index = 0; index < ShopTabs.Length; index++)
            {
                Rect tab = Box(pageW / 2 + (index - ShopTabs.Length * 0.5f) * tabWidth, 154, tabWidth, 44);
                bool selected = index == shopTab;
                Fill(tab, selected ? new Color(0.21f, 0.14f, 0.06f, 0.96f) : Ink);
                Caption(tab, ShopTabs[index], 20, selected || tab.Contains(MenuPointer) ? Honey : Ivory, TextAnchor.MiddleCenter, controls: true);
                if (index > 0) Fill(Box(tab.x, tab.y + 9, 1, 26), Brass);
                if (selected) Fill(Box(tab.x, tab.yMax - 2, tab.width, 2), Honey);
                if (MenuHit(tab, calendar) && !selected)
                {
                    // The old tab's scroll and selected id are saved, and the new tab's saved
                    // values are restored, so each tab reopens where it was left.
                    shelfPositions[shopTab] = shopScroll;
                    shelfSelections[shopTab] = product?.id;
                    categoryOpen = false;
                    cosmeticGroup = null;
                    shopTab = index;
                    shopScroll = shelfPositions[index];
                    // If the remembered id is not on the new shelf, null is passed, and the shelf
                    // check below then falls back to the first offer.
                    SelectProduct(ShelfItems(index, account.Shop.offers).FirstOrDefault(o => o.id == shelfSelections[index]));
                    revealShelfItem = false;
                }
            }

            ShopOffer[] shelf = ShelfItems(shopTab, account.Shop.offers);
            if (shelf.Length == 0) { Caption(Box(left, pageH / 2, innerW, 40), shopTab == 0 ? "No featured offers right now. Browse Cards or Cosmetics." : "No offers available", 20, Ivory, TextAnchor.MiddleCenter, controls: true); return; }
            ShopReply.Checkout pending = account.Shop.pending;
            // On the gem tab an open checkout replaces the shelf with a single offer built from
            // the reservation.
            bool pendingTab = shopTab == 3 && pending?.Open == true;
            if (pendingTab)
            {
                // The offer is only rebuilt when id, gems or cents differ from the reservation, so
                // the same object stays selected across frames.
                if (product == null || product.id != pending.bundle || product.gems != pending.gems || product.cents != pending.cents)
                    SelectProduct(new ShopOffer { id = pending.bundle, group = 3, gems = pending.gems, cents = pending.cents });
            }
            else if (!shelf.Contains(product))
            {
                // After a reload the offers are new objects, so the old selection is matched by
                // id; a match keeps the scroll instead of revealing it.
                ShopOffer fresh = shelf.FirstOrDefault(o => o.id == product?.id);
                SelectProduct(fresh ?? shelf[0]);
                if (fresh != null) revealShelfItem = false;
            }
            // The shelf is capped at 610 high and centred in the space below the tabs; with pageH
            // 1080, foot is 1012, the space is 763 and shelfY is 289.5.
            float shelfHeight = Mathf.Min(610, foot - 249);
            float shelfY = 213 + (foot - 249 - shelfHeight) / 2;
            // The shelf column takes 41% of the inner width, at most 510; the product panel gets
            // the rest minus a 32 gap.
            float select = Mathf.Min(510, innerW * 0.41f);
            if (shopTab == 2)
            {
                // Categories come from the offers themselves, and a remembered category that no
                // longer exists resets to All.
                string[] groups = shelf.Select(ShelfGroup).Distinct().ToArray();
                if (!groups.Contains(cosmeticGroup)) cosmeticGroup = null;
                if (GalleryButton(Box(edge - select, shelfY, select, 38), "Category   ·   " + (cosmeticGroup ?? "All") + "   ▾", calendar, true))
                    categoryOpen = !categoryOpen;
                Rect lane = Box(edge - select, shelfY + 44, select, shelfHeight - 44);
                if (categoryOpen)
                {
                    Fill(lane, Ink);
                    int rowIndex = 0;
                    foreach (string option in new[] { "All" }.Concat(groups))
                        if (GalleryButton(Box(lane.x + 20, lane.y + 14 + rowIndex++ * 46, lane.width - 40, 40), option, calendar, true))
                        {
                            cosmeticGroup = option == "All" ? null : option;
                            categoryOpen = false;
                            shopScroll = Vector2.zero;
                            // option always comes from the shelf's own groups or is All, so First
                            // always finds an offer.
                            SelectProduct(shelf.First(o => cosmeticGroup == null || ShelfGroup(o) == cosmeticGroup));
                        }
                }
                else
                {
                    ShopOffer[] visible = shelf.Where(o => cosmeticGroup == null || ShelfGroup(o) == cosmeticGroup).ToArray();
                    // visible cannot be empty here, because cosmeticGroup is either null or one of
                    // the shelf's groups.
                    if (!visible.Contains(product)) SelectProduct(visible[0]);
                    DrawShelf(lane, visible, calendar);
                }
            }
            else DrawShelf(Box(edge - select, shelfY, select, shelfHeight), pendingTab ? new[] { product } : shelf, calendar && !pendingTab);

            // Both values are cleared every frame before DrawProduct sets them, so a hint from an
            // earlier product never lingers.
            priceHint = null; offerGems = false;
            DrawProduct(Box(left, shelfY, innerW - select - 32, shelfHeight), calendar);
            // A status message from the account takes the band ahead of any price hint or notice.
            bool wasted = !string.IsNullOrEmpty(account.Status);
            // The band is shortened by 150 to leave room for the button drawn at edge − 145.
            Rect purchaseBand = Box(left, foot - 36, innerW - (wasted || offerGems ? 150 : 0), 32);
            Caption(purchaseBand, calendar ? (wasted ? account.Status : priceHint ?? account.ShopNotice) : "Updating Store…", 16, wasted || priceHint != null ? Honey : Mint, TextAnchor.MiddleCenter, controls: true);
            if (!wasted && offerGems)
            {
                if (GalleryButton(Box(edge - 145, foot - 36, 145, 32), "Go to Gems", calendar, true))
                {
                    // Jumping to the gem tab saves the current tab's scroll and selection so
                    // coming back restores them.
                    shelfPositions[shopTab] = shopScroll; shelfSelections[shopTab] = product.id;
                    shopTab = 3; shopScroll = Vector2.zero; SelectProduct(null);
                }
            }
            if (wasted && GalleryButton(Box(edge - 145, foot - 36, 145, 32), "Reload  ›", calendar, true))
            { SelectProduct(null); account.VisitShop(); }
        }

        private void DrawShelf(Rect area, ShopOffer[] items, bool ready)
        {
            // Only tabs 1 and 2 draw category labels; every label adds 32 to the content height.
            bool grouped = shopTab == 1 || shopTab == 2;
            // Category labels must not consume a fixed slice of tall panels.
            bool StartsGroup(int index) => grouped && (index == 0 || ShelfGroup(items[index]) != ShelfGroup(items[index - 1]));
            float groupHeight = 0;
            for (int index = 0; index < items.Length; index++) if (StartsGroup(index)) groupHeight += 32;
            // Rows share the space left after the frame padding and labels, clamped to 48–101 when
            // grouped or 59–101 otherwise; 610 high with 5 ungrouped offers gives 102.6, clamped
            // to 101.
            float row = Mathf.Clamp((area.height - (grouped ? 48 : 97) - groupHeight) / items.Length, grouped ? 48 : 59, 101);
            // The last row's 5-pixel gap is dropped; 5 rows of 101 give 500, and the frame then
            // shrinks to 601 and is recentred.
            float contentHeight = groupHeight + items.Length * row - 5;
            float frameHeight = Mathf.Min(area.height, (grouped ? 48 : 101) + contentHeight);
            area.y += (area.height - frameHeight) / 2;
            area.height = frameHeight;
            Emblem("deckFrame", area, null);
            string heading = shopTab == 3 && account.Shop.pending?.Open == true ? "Pending Checkout" : ShopTabs[shopTab];
            if (!grouped)
            {
                Caption(Box(area.x + 30, area.y + 16, area.width - 60, 38), heading, 23, Honey, TextAnchor.MiddleCenter, wide: true, controls: true);
                Emblem("rule", Box(area.x + 25, area.y + 51, area.width - 50, 14), null);
            }
            Rect viewport = Box(area.x + 26, area.y + (grouped ? 22 : 72), area.width - 52, frameHeight - (grouped ? 44 : 96));
            // 21 pixels are kept for the scrollbar only when the content is taller than the
            // viewport.
            float wrap = viewport.width - (contentHeight > viewport.height ? 21 : 0);

            // Offset first, then let GUI.BeginScrollView clip.
            if (revealShelfItem)
            {
                float offset = 0;
                for (int index = 0; index < items.Length; index++)
                {
                    if (StartsGroup(index)) offset += 32;
                    if (items[index] == product)
                    {
                        // An offer already fully in view leaves the scroll alone; otherwise it
                        // scrolls to 32 above it, so the group label stays visible, clamped to the
                        // scrollable range.
                        if (offset >= shopScroll.y && offset + row - 5 <= shopScroll.y + viewport.height) break;
                        shopScroll.y = Mathf.Clamp(offset - 32, 0, Mathf.Max(0, contentHeight - viewport.height));
                        break;
                    }
                    offset += row;
                }
                // The reveal is a one-shot request and is cleared even when the product is not on
                // this shelf.
                revealShelfItem = false;
            }
            shopScroll = GUI.BeginScrollView(viewport, shopScroll, Box(0, 0, wrap, contentHeight));
            float yOffset = 0;
            for (int index = 0; index < items.Length; index++) {
                ShopOffer item = items[index];
                if (StartsGroup(index)) { Caption(Box(8, yOffset, wrap - 16, 30), ShelfGroup(item), 17, Honey, TextAnchor.LowerLeft, controls: true); yOffset += 32; }
                Rect card = Box(0, yOffset, wrap, row - 5);
                yOffset += row;
                bool chosen = item == product;
                PickerRow(card, chosen, card.Contains(Event.current.mousePosition));
                if (chosen) Fill(Box(card.x, card.y, 3, card.height), Honey);
                // Grouped tabs and short rows use the compact layout with small art and amounts;
                // other rows show the full price text.
                if (row < 59f || grouped)
                {
                    // Dense Cosmetics rows keep only the NAME and resource.
                    ShopArt(Box(13, card.y + 3, 54, card.height - 6), item);
                    Caption(Box(73, card.y, wrap - 205, card.height), OfferName(item), 18, chosen ? Honey : Ivory, TextAnchor.MiddleLeft, controls: true);
                    if (VaultOwned(item))
                        Caption(Box(wrap - 120, card.y, 105, card.height), "Owned", 16, Mint, TextAnchor.MiddleCenter, controls: true);
                    else
                    {
                        if (item.gold > 0)
                        {
                            Emblem("coins", Box(wrap - 125, card.center.y - 10, 20, 20), null);
                            Caption(Box(wrap - 103, card.y, 45, card.height), item.gold.ToString("N0"), 16, Ivory, TextAnchor.MiddleLeft, controls: true);
                        }
                        Emblem("gem", Box(wrap - 57, card.center.y - 10, 20, 20), null);
                        Caption(Box(wrap - 34, card.y, 30, card.height), item.gems.ToString("N0"), 16, Ivory, TextAnchor.MiddleLeft, controls: true);
                    }
                }
                else
                {
                    ShopArt(Box(7, card.y + 3, 68, card.height - 6), item);
                    Caption(Box(83, card.center.y - 25, wrap - 123, 27), OfferName(item), 19, chosen ? Honey : Ivory, TextAnchor.MiddleLeft, controls: true);
                    Caption(Box(83, card.center.y + 1, wrap - 100, 23), Price(item), 15, Ivory, TextAnchor.MiddleLeft, controls: true);
                    if (chosen) Emblem("check", Box(wrap - 32, card.center.y - 10, 20, 20), Honey);
                }
                // The already chosen row does not take clicks.
                if (MenuHit(card, ready && !chosen)) SelectProduct(item);
            }
            // Wheel scrolling is only handled while the GUI is enabled, so a modal overlay does
            // not scroll the shelf.
            GUI.EndScrollView(GUI.enabled);
            DeckScrollRail(viewport, contentHeight, shopScroll.y);
        }

        private void DrawProduct(Rect r, bool ready)
        {
            float midX = r.center.x, actionY = r.yMax - 62;
            ShopReply.Checkout reservation = account.Shop.pending;
            bool descriptionOnly = shopTab == 3 && reservation?.Open == true;
            bool rename = product.id == "rename";
            // titleOffset reserves room under the title for an extra button row: more for bundles
            // and the rename field, 42 for pending checkouts, starters and packs whose odds button
            // sits below.
            float titleOffset = product.group == 6 ? 76 : rename ? 79 : descriptionOnly || product.group == 1 ||
                (product.group == 0 && (!product.HasOdds || product.contents?.Length > 0)) ? 42 : 0;
            // mediaHeight is the y of the title line; the art fills the space above it.
            float mediaHeight = actionY - titleOffset - 95;
            Rect art = Box(r.x + 16, r.y + 4, r.width - 32, mediaHeight - r.y - 11);
            ShopArt(art, product);
            // Gem offers and renaming have no preview; a click anywhere on the art, not only on
            // the zoom badge, opens it.
            if (product.group != 3 && !rename)
            {
                Rect zoom = Box(art.xMax - 42, art.yMax - 40, 40, 38);
                FieldFrame(zoom, zoom.Contains(MenuPointer));
                MacInterface.DrawTexture(Box(zoom.x + 10, zoom.y + 8, 15, 15), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Honey, 2, 8);
                ToolbarStroke(zoom.x + 23, zoom.y + 21, 10, 45);
                if (MenuHit(art, ready)) artPreview = true;
            }
            Caption(Box(r.x, mediaHeight, r.width, 43), OfferName(product), 31, Ivory, TextAnchor.MiddleCenter, wide: true, controls: true);
            Emblem("rule", Box(midX - 190, mediaHeight + 40, 380, 15), null);
            // A pack with odds and no contents list has titleOffset 0, so its odds button goes
            // beside the detail line instead of in the row below.
            if (product.group == 0 && titleOffset == 0)
            {
                Caption(Box(r.x, mediaHeight + 55, r.width - 156, 31), ShopDetail(product), 16, Ivory, TextAnchor.MiddleCenter, controls: true);
                if (GalleryButton(Box(r.xMax - 153, mediaHeight + 53, 147, 35), "Pack Odds  ›", ready, true))
                    oddsPage = 0;
            }
            else Caption(Box(r.x, mediaHeight + 55, r.width, 31), ShopDetail(product), 18, Ivory, TextAnchor.MiddleCenter, controls: true);

            Rect lone = Box(midX - 145, actionY, 290, 59), band = Box(r.x, actionY, r.width, 56);
            // While a checkout is open the panel only reports its state and offers to reopen it.
            if (descriptionOnly)
            {
                Caption(Box(r.x, actionY - 41, r.width, 35), account.PaymentMessage ?? "Waiting for Square to confirm payment", 17, Honey, TextAnchor.MiddleCenter, controls: true);
                if (GoldAction(lone, "View Checkout", ready, 24)) account.ShowCheckout();
                return;
            }

            if (rename)
            {
                Caption(Box(r.x, actionY - 81, r.width, 28), "New username   ·   3–20 letters, numbers or underscores", 15, Ivory, TextAnchor.MiddleCenter, controls: true);
                Rect line = Box(midX - 181, actionY - 50, 362, 36);
                FieldFrame(line, true);
                // The name can only be edited while no payment has been chosen and the store is
                // idle.
                if (payment == null && ready)
                    newName = GridKeys.Field(line, newName, 20, CollectionInput);
                else Caption(line, newName, 17, Ivory, TextAnchor.MiddleCenter, controls: true);
            }
            if (product.group == 1)
            {
                if (GalleryButton(Box(midX - 111, actionY - 44, 222, 35), "View Deck  ›", ready, true))
                { contentsScroll = Vector2.zero; contents = true; }
                // A starter needs a free deck slot; when the library is full the buy buttons are
                // not drawn.
                if (account.Decks.Library.decks.Length >= account.Decks.Capacity)
                { Caption(band, "Free a deck slot before buying this starter.", 18, Ivory, TextAnchor.MiddleCenter, controls: true); return; }
            }
            if (product.group == 6)
                Caption(Box(r.x, actionY - 77, r.width, 29), BundleTerms(product), 16, Honey, TextAnchor.MiddleCenter, controls: true);
            if (product.group == 0 || product.group == 6)
            {
                // Packs and bundles cannot be bought until their odds have loaded; the only action
                // is a store reload.
                if (!product.HasOdds)
                {
                    Caption(Box(r.x, actionY - 41, r.width, 31), "Pack odds unavailable", 17, Ivory, TextAnchor.MiddleCenter, controls: true);
                    if (ClaimButton(lone, "Reload Store", ready)) account.VisitShop();
                    return;
                }

                // A bundle carries its promo cosmetic in `card`.
                bool promoCosmetic = product.group == 6 && product.card?.EndsWith("__promo") == true;
                if (promoCosmetic && GalleryButton(Box(midX - 214, actionY - 44, 208, 35), "View Promo  >", ready, true))
                {
                    Inspect(account.Decks.Editions.Find(e => e.Card.variantId == product.card), null);
                }
                // The odds button moves right to sit beside the promo button when both are shown.
                if (titleOffset > 0)
                    if (GalleryButton(Box(promoCosmetic ? midX + 6 : midX - 100, actionY - 44, 200, 35), "Pack Odds  ›", ready, true))
                    oddsPage = 0;
            }
            if (shopTab == 3)
            {
                if (!account.Shop.checkoutEnabled)
                { Caption(band, "Gem checkout unavailable", 18, Ivory, TextAnchor.MiddleCenter, controls: true); return; }
                // Gem offers are bought with dollars; setting payment opens the purchase overlay
                // on the next frame.
                if (ClaimButton(lone, "Continue to Square · " + Price(product), ready)) payment = "usd";
            }
            else if (VaultOwned(product))
            {
                bool avatar = product.group == 4;
                bool active = avatar && account.Commander?.avatar == product.id;
                // Owned offers from groups other than 4, 5 and 7 cannot be equipped, so only the
                // label is shown.
                if (!avatar && product.group != 5 && product.group != 7) { Caption(band, "Owned", 20, Mint, TextAnchor.MiddleCenter, controls: true); return; }
                Caption(Box(midX - 223, actionY, 148, 56), active ? "Equipped" : "Owned", 20, Mint, TextAnchor.MiddleCenter, controls: true);
                if (!active && GoldAction(Box(midX - 66, actionY, 237, 52), avatar ? "Equip Avatar" : "Choose Deck  ›", ready && !account.Busy, 24))
                {
                    if (avatar) account.SetAvatar(product.id, () => {});
                    else
                    {
                        // The product is copied first because OpenJournal may change the current
                        // selection.
                        ShopOffer purchased = product;
                        OpenJournal();
                        // Fields (group 7) open sheet 3 and card backs sheet 2, with the chooser
                        // preset to this offer.
                        sheet = (Sheet)(purchased.group == 7 ? 3 : 2);
                        backScope = 0;
                        choosingScope = true;
                        backChoice = shopStyle = purchased.id;
                        scopeScroll = Vector2.zero;
                    }
                }
            }
            else
            {
                // A new name must be 3–20 ASCII letters, digits or underscores and differ from the
                // current name.
                bool renameValid = !rename || (Regex.IsMatch(newName, "^[A-Za-z0-9_]{3,20}$") && newName != account.Name);
                bool hasGoldPrice = product.gold > 0;
                // A missing balance counts as zero; a 1,500 Gold price against 1,200 Gold leaves a
                // 300 shortfall.
                long goldShortfall = hasGoldPrice ? Math.Max(0, product.gold - (account.Decks.Gold ?? 0)) : 0;
                long gemShortfall = Math.Max(0, product.gems - (account.Decks.Gems ?? 0));
                // A gem shortfall makes the storefront show the "Go to Gems" button.
                offerGems = renameValid && gemShortfall > 0;
                if (!renameValid) priceHint = "Choose a different name using 3–20 letters, numbers or underscores.";
                else if (goldShortfall > 0 || gemShortfall > 0)
                    priceHint = "You need " + (goldShortfall > 0 ? goldShortfall.ToString("N0") + " more Gold" : "") +
                        (goldShortfall > 0 && gemShortfall > 0 ? " or " : "") + (gemShortfall > 0 ? gemShortfall.ToString("N0") + " more Gems" : "") + " for that price.";
                // A missing Gold balance makes the comparison false, so the button stays disabled.
                if (hasGoldPrice && CurrencyButton(Box(midX - 242, actionY + 4, 232, 51), "coins", product.gold.ToString("N0") + " Gold", ready && account.Decks.Gold >= product.gold)) payment = "gold";
                // Without a gold price the gem button takes the centred single-button slot.
                if (CurrencyButton(hasGoldPrice ? Box(midX + 10, actionY + 4, 232, 51) : lone, "gem", GemAmount(product.gems), ready && renameValid && account.Decks.Gems >= product.gems)) payment = "gems";
            }
        }

        private bool CurrencyButton(Rect r, string icon, string label, bool enabled)
        {
            bool hover = enabled && r.Contains(MenuPointer);
            Emblem(!enabled ? "claimInactive" : hover ? "claimHover" : "claim", r, null);

            // Centre the complete icon+label, not merely the label inside its
            // remaining half of the button.
            float textWidth = MixedWidth(label, menuSerif, 19) + 3, x = r.center.x - (textWidth + 39) / 2;
            Emblem(icon, Box(x, r.center.y - 15, 30, 30), enabled ? Color.white : Color.gray);
            Caption(Box(x + 39, r.y, textWidth, r.height), label, 19, enabled ? hover ? Ivory : Honey : Muted, TextAnchor.MiddleLeft, controls: true);
            if (!enabled)
                GUI.Label(r, new GUIContent("", account.Busy ? "Updating Store…" : priceHint ?? "Unavailable"), GUIStyle.none);
            return MenuHit(r, enabled);
        }

        // Shared modal envelope.
        private Rect MarketDialog(string heading, float w, float h)
        {
            // The dim layer covers the whole page, and the returned frame lets each dialog place
            // its content relative to it.
            Fill(Box(0, 0, pageW, pageH), new Color(0.005f, 0.011f, 0.025f, 0.87f));
            Rect frame = Box((pageW - w) / 2, (pageH - h) / 2, w, h);
            Emblem("deckFrame", frame, null);
            Caption(Box(frame.x + 68, frame.y + 20, w - 136, 42), heading, 25, Honey, TextAnchor.MiddleCenter, wide: true, controls: true);
            Emblem("rule", Box(frame.x + 36, frame.y + 63, w - 72, 15), null);
            return frame;
        }

        private void DrawDelivery()
        {
            Rect frame = MarketDialog("Purchase Complete", 624, 435);
            // Dismissing the dialog closes it the same way as Keep Shopping, without going to the
            // packs.
            if (Dismiss(frame))
            {
                CloseDelivery(false);
                return;
            }

            ShopArt(Box(frame.x + 44, frame.y + 89, frame.width - 88, 178), deliveredOffer);
            Caption(Box(frame.x + 32, frame.y + 274, frame.width - 64, 39), deliveryTitle, 24, Ivory, TextAnchor.MiddleCenter, controls: true);
            Caption(Box(frame.x + 32, frame.y + 315, frame.width - 64, 29), deliveryDetails, 17, Ivory, TextAnchor.MiddleCenter, controls: true);

            if (GalleryButton(Box(frame.x + 40, frame.yMax - 84, 217, 55), "Keep Shopping", true, true))
            {
                CloseDelivery(false);
                return;
            }

            // Only the packs shortcut waits for the account to be idle; both other exits are
            // always available.
            if (GoldAction(Box(frame.xMax - 326, frame.yMax - 85, 288, 57), "My Packs", !account.Busy, 24))
                CloseDelivery(true);
        }
    }
}
