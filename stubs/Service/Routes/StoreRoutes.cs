// Stand-in of the game's online service: the store (offers, wallet, purchases with gold or gems, My Packs) and a gem checkout that is never paid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    /// <summary>
    /// Purchase routes (packs, starters, Deck Vault, rename, cosmetics, character bundles, gem
    /// checkout) pass through Keyed, which signs the player in, makes sure a collection exists and
    /// hands the buy to HubRoutes.Once under "store:" plus the sent key, so a repeated key gets the
    /// first reply. Each buy then calls Charge, which checks the quote, picks gold or gems, refuses
    /// a zero price or a short wallet, and deducts before anything is granted. Starters and
    /// character bundles sell once per player, tracked in a per-player set held in the Gathering;
    /// cosmetics are tracked in the Commander's own sets. Bought packs land unopened in My Packs:
    /// open-pack draws their cards the first time, and collect-pack, which refuses an unopened
    /// pack, adds the cards and removes the pack. Gem checkouts are only stored and printed;
    /// confirm and cancel look an order up by id and owner, and only cancel changes it, from
    /// pending to canceled.
    /// </summary>
    sealed class ReceiptView { public string id, tier, name; public bool opened; public string[] cards; }
    sealed class CheckoutView { public string id, url, status, bundle; public int cents, gems; public bool credited, refunded; }
    sealed class StarterPurchase { public bool deckSaved; }
    sealed class ShopReply
    {
        public OfferView[] offers, characterBundles;
        public bool checkoutEnabled, canCancel;
        public Wallet wallet;
        public CheckoutView pending, checkout;
        public ReceiptView[] packs;
        public ReceiptView pack;
        public StarterPurchase purchase;
    }

    /// <summary>A gem order sent to checkout. The stand-in takes no payment: it stays pending until canceled.</summary>
    sealed class Checkout { internal string Id, Owner, Bundle, Status = "pending"; internal int Cents, Gems; }

    static class StoreRoutes
    {
        static readonly Regex Username = new Regex("^[A-Za-z0-9_]{3,20}$");

        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "GET", "/api/payments/wallet", Wallet);
            app.Route(state, "POST", "/api/payments/checkout", c => Keyed(c, OpenCheckout));
            app.Route(state, "POST", "/api/payments/confirm", c => Order(c, false));
            app.Route(state, "POST", "/api/payments/cancel", c => Order(c, true));
            app.Route(state, "POST", "/api/collection/pack", c => Keyed(c, BuyPacks));
            app.Route(state, "POST", "/api/collection/buy-starter", c => Keyed(c, BuyStarter));
            app.Route(state, "POST", "/api/collection/deck-upgrade", c => Keyed(c, BuyVault));
            app.Route(state, "POST", "/api/players/username", c => Keyed(c, BuyName));
            app.Route(state, "POST", "/api/collection/portrait", c => Keyed(c, (c2, p) => BuyCosmetic(c2, p, 4)));
            app.Route(state, "POST", "/api/collection/back", c => Keyed(c, (c2, p) => BuyCosmetic(c2, p, 5)));
            app.Route(state, "POST", "/api/collection/battlefield", c => Keyed(c, (c2, p) => BuyCosmetic(c2, p, 7)));
            app.Route(state, "POST", "/api/collection/character", c => Keyed(c, BuyCharacter));
            app.Route(state, "GET", "/api/collection/inventory", c => new ShopReply { packs = CollectionRoutes.Owned(c.Signed()).Packs.Select(Receipt).ToArray() });
            app.Route(state, "POST", "/api/collection/open-pack", OpenPack);
            app.Route(state, "POST", "/api/collection/collect-pack", CollectPack);
            // Receipts of packs bought before My Packs: this service delivers every pack to My Packs, so there are none.
            app.Route(state, "GET", "/api/collection/pack-receipts", c => { CollectionRoutes.Owned(c.Signed()); return new ShopReply { packs = Array.Empty<ReceiptView>() }; });
            app.Route(state, "POST", "/api/collection/pack-ack", c => { CollectionRoutes.Owned(c.Signed()); throw new Refusal(404, "That receipt was not found."); });
        }

        static ReceiptView Receipt(Pack p) => new ReceiptView { id = p.Id, tier = p.Tier, name = p.Name, opened = p.Opened, cards = p.Opened ? p.Cards : null };
        static Wallet Purse(Collection col) => new Wallet { gold = col.Gold, gems = col.Gems };
        static HashSet<string> Bought(ServiceState state, Player p)
        {
            var g = state.Gathering();
            if (!g.Bought.TryGetValue(p.Id, out var set)) g.Bought[p.Id] = set = new HashSet<string>();
            return set;
        }

        /// <summary>A purchase sent again with the same key is the same purchase: it is answered as before and charged once.</summary>
        static object Keyed(Call c, Func<Call, Player, ShopReply> buy)
        {
            var p = c.Signed();
            CollectionRoutes.Owned(p);
            string key = c.Text("key");
            return HubRoutes.Once(c.State, p, HubAsk.Given(key) ? "store:" + key : null, () => buy(c, p));
        }

        /// <summary>
        /// Takes the price in the currency chosen ("gold", anything else gems). A price the store
        /// no longer asks (the quote the offer carried) is refused with 409, too little in the
        /// wallet with 402.
        /// </summary>
        static void Charge(Call c, Collection col, Ware w, int gold, int gems)
        {
            string quote = c.Text("quote");
            if (HubAsk.Given(quote) && quote != w.Quote) throw new Refusal(409, "The price changed. Refresh the store.");
            bool inGold = c.Text("currency") == "gold";
            int price = inGold ? gold : gems;
            if (price <= 0) throw new Refusal(400, "That item is not sold for " + (inGold ? "gold." : "gems."));
            if ((inGold ? col.Gold : col.Gems) < price) throw new Refusal(402, inGold ? "Not enough gold." : "Not enough gems.");
            if (inGold) col.Gold -= price; else col.Gems -= price;
        }

        static ShopReply Wallet(Call c)
        {
            var p = c.Signed();
            var col = CollectionRoutes.Owned(p);
            var bought = Bought(c.State, p);
            var open = OpenOrder(c.State, p);
            var offers = Shelf.Packs.Select(Shelf.View).Concat(c.State.Catalog.Starters.Select(s => new OfferView
            {
                id = s.Key, name = s.Value.name, description = s.Value.theme, group = 1, gold = Shelf.StarterGold, gems = Shelf.StarterGems,
                quote = Shelf.StarterGold + "-" + Shelf.StarterGems, list = Shelf.StarterGold, price = Shelf.StarterGold, stock = bought.Contains("starter:" + s.Key) ? 0 : 1,
                card = s.Value.featured, contents = s.Value.cards.OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => new Contents { card = e.Key, count = e.Value }).ToArray()
            })).Concat(Shelf.Upgrades.Select(Shelf.View)).Concat(Shelf.Gems.Select(Shelf.View));
            return new ShopReply
            {
                offers = offers.ToArray(), characterBundles = Shelf.Characters.Where(w => c.State.Catalog.Variants.ContainsKey(w.Card)).Select(w => Bundle(c.State, p, w)).ToArray(),
                checkoutEnabled = true, canCancel = open != null, pending = View(open), wallet = Purse(col)
            };
        }

        /// <summary>A character bundle costs less by the gem price of the avatar or card back already owned.</summary>
        static OfferView Bundle(ServiceState state, Player p, Ware w)
        {
            var view = Shelf.View(w);
            view.owned = Bought(state, p).Contains("character:" + w.Id);
            view.ownsAvatar = p.Commander.Purchased.Contains(w.Avatar);
            view.ownsBack = p.Commander.Backs.Contains(w.Back);
            int off = (view.ownsAvatar ? Shelf.Find(4, w.Avatar).Gems : 0) + (view.ownsBack ? Shelf.Find(5, w.Back).Gems : 0);
            view.gems = Math.Max(0, w.Gems - off);
            view.gold = w.Gold == 0 ? 0 : Math.Max(0, w.Gold - off * 10);
            view.quote = view.gold + "-" + view.gems;
            return view;
        }

        static ShopReply BuyPacks(Call c, Player p)
        {
            var col = p.Collection;
            var w = Shelf.Find(0, c.Text("tier"));
            Charge(c, col, w, w.Gold, w.Gems);
            var packs = Shelf.Deliver(w);
            col.Packs.AddRange(packs);
            return new ShopReply { packs = packs.Select(Receipt).ToArray(), wallet = Purse(col) };
        }

        /// <summary>A starter's forty cards, saved as a new deck when a slot is free; each starter sells once.</summary>
        static ShopReply BuyStarter(Call c, Player p)
        {
            var col = p.Collection;
            string id = c.Text("starter");
            if (id == null || !c.State.Catalog.Starters.TryGetValue(id, out var starter)) throw new Refusal(404, "That starter deck is not sold.");
            var bought = Bought(c.State, p);
            if (bought.Contains("starter:" + id)) throw new Refusal(409, "You already bought this starter deck.");
            Charge(c, col, new Ware { Gold = Shelf.StarterGold, Gems = Shelf.StarterGems }, Shelf.StarterGold, Shelf.StarterGems);
            bought.Add("starter:" + id);
            foreach (var e in starter.cards) col.Add(e.Key, e.Value, c.State.Now);
            bool saved = col.Decks.Count < col.Capacity;
            if (saved)
            {
                col.Decks.Add(new Deck { Id = Guid.NewGuid().ToString("N"), Name = starter.name, Cards = new Dictionary<string, int>(starter.cards) });
                col.Revision++;
            }
            return new ShopReply { purchase = new StarterPurchase { deckSaved = saved }, wallet = Purse(col) };
        }

        /// <summary>The Deck Vault: ten deck slots instead of five.</summary>
        static ShopReply BuyVault(Call c, Player p)
        {
            var col = p.Collection;
            if (col.Capacity >= 10) throw new Refusal(409, "The Deck Vault is already yours.");
            var w = Shelf.Find(2, "vault");
            Charge(c, col, w, w.Gold, w.Gems);
            col.Capacity = 10;
            return new ShopReply { wallet = Purse(col) };
        }

        /// <summary>A new username: 3 to 20 letters, digits or underscores, not taken by another player.</summary>
        static ShopReply BuyName(Call c, Player p)
        {
            var col = p.Collection;
            string name = c.Text("name")?.Trim() ?? "";
            if (!Username.IsMatch(name)) throw new Refusal(400, "Use 3–20 letters, numbers or underscores.");
            if (name == p.Username) throw new Refusal(400, "That is already your username.");
            if (c.State.ByName(name) is Player other && other != p) throw new Refusal(409, "That username is taken.");
            var w = Shelf.Find(2, "rename");
            Charge(c, col, w, w.Gold, w.Gems);
            p.Username = name;
            return new ShopReply { wallet = Purse(col) };
        }

        /// <summary>An avatar (group 4), card back (5) or battlefield (7), kept for good.</summary>
        static ShopReply BuyCosmetic(Call c, Player p, int group)
        {
            var col = p.Collection;
            var w = Shelf.Find(group, c.Text("tier"));
            var owned = group == 4 ? p.Commander.Purchased : group == 5 ? p.Commander.Backs : p.Commander.Fields;
            if (owned.Contains(w.Id)) throw new Refusal(409, "You already own this.");
            Charge(c, col, w, w.Gold, w.Gems);
            owned.Add(w.Id);
            return new ShopReply { wallet = Purse(col) };
        }

        /// <summary>A character bundle, once: its holographic card, avatar, card back and five packs.</summary>
        static ShopReply BuyCharacter(Call c, Player p)
        {
            var col = p.Collection;
            var w = Shelf.Find(6, c.Text("tier"));
            if (!c.State.Catalog.Variants.ContainsKey(w.Card)) throw new Refusal(404, "That item is not sold.");
            var bought = Bought(c.State, p);
            if (bought.Contains("character:" + w.Id)) throw new Refusal(409, "You already own this bundle.");
            var offer = Bundle(c.State, p, w);
            Charge(c, col, new Ware { Gold = offer.gold, Gems = offer.gems }, offer.gold, offer.gems);
            bought.Add("character:" + w.Id);
            col.Add(w.Card, 1, c.State.Now);
            p.Commander.Purchased.Add(w.Avatar);
            p.Commander.Backs.Add(w.Back);
            var packs = Shelf.Deliver(w);
            col.Packs.AddRange(packs);
            return new ShopReply { packs = packs.Select(Receipt).ToArray(), wallet = Purse(col) };
        }

        static Pack MyPack(Call c, Player p)
            => CollectionRoutes.Owned(p).Packs.FirstOrDefault(k => k.Id == c.Text("id")) ?? throw new Refusal(404, "That pack is not in My Packs.");

        /// <summary>Draws the pack's ten cards the first time it is opened; they join the collection when it is collected.</summary>
        static object OpenPack(Call c)
        {
            var p = c.Signed();
            var pack = MyPack(c, p);
            if (!pack.Opened) { pack.Cards = Shelf.Draw(c.State, pack.Tier); pack.Opened = true; }
            return new ShopReply { pack = Receipt(pack) };
        }

        static object CollectPack(Call c)
        {
            var p = c.Signed();
            var pack = MyPack(c, p);
            if (!pack.Opened) throw new Refusal(409, "Open the pack first.");
            foreach (string card in pack.Cards) p.Collection.Add(card, 1, c.State.Now);
            p.Collection.Packs.Remove(pack);
            return null;
        }

        static Checkout OpenOrder(ServiceState state, Player p) => state.Gathering().Checkouts.LastOrDefault(o => o.Owner == p.Id && o.Status == "pending");
        static CheckoutView View(Checkout o) => o == null ? null : new CheckoutView { id = o.Id, status = o.Status, bundle = o.Bundle, cents = o.Cents, gems = o.Gems };

        /// <summary>
        /// The billing stand-in: a gem order becomes a checkout that stays pending, as no payment
        /// can be taken here, and has no payment page. Ordering the same bundle again returns the
        /// open checkout; another bundle waits until it is canceled.
        /// </summary>
        static ShopReply OpenCheckout(Call c, Player p)
        {
            var w = Shelf.Find(3, c.Text("bundle"));
            var open = OpenOrder(c.State, p);
            if (open != null && open.Bundle != w.Id) throw new Refusal(409, "Finish or cancel your open checkout first.");
            if (open == null)
            {
                open = new Checkout { Id = Guid.NewGuid().ToString("N"), Owner = p.Id, Bundle = w.Id, Cents = w.Cents, Gems = w.Gems };
                c.State.Gathering().Checkouts.Add(open);
                Console.WriteLine($"[service] checkout {open.Id} for {p.Username}: {w.Gems} gems at {w.Cents} cents, pending (this stand-in takes no payment)");
            }
            return new ShopReply { checkout = View(open), canCancel = true, wallet = Purse(p.Collection) };
        }

        /// <summary>confirm reads a checkout (still unpaid); cancel closes it while it is pending.</summary>
        static object Order(Call c, bool cancel)
        {
            var p = c.Signed();
            var order = c.State.Gathering().Checkouts.FirstOrDefault(o => o.Owner == p.Id && o.Id == c.Text("id")) ?? throw new Refusal(404, "That checkout was not found.");
            if (cancel && order.Status == "pending") order.Status = "canceled";
            return new ShopReply { checkout = View(order), canCancel = order.Status == "pending", wallet = Purse(CollectionRoutes.Owned(p)) };
        }
    }
}
