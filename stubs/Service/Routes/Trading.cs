// Stand-in of the game's online service: the trading post, where a listing holds its creator's cards, gold and fee until another player completes it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service
{
    /// <summary>
    /// A listing: what the creator gives and asks, public or offered to one partner. Its give
    /// side and gold and its fee are held from the creator's collection while it is active.
    /// </summary>
    sealed class Trade
    {
        internal string Id, Creator, Partner, Taker, Status = "active";
        internal Dictionary<string, int> Give, Take;
        internal int GiveGold, TakeGold, Fee, Version;
        internal long At, Expires;
    }

    static class Trading
    {
        internal const int MaxKinds = 10, MaxCopies = 3, MaxGold = 99999, MinFee = 10;
        static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);

        /// <summary>Market value in gold: by rarity, three times over for a holographic print.</summary>
        static int Value(ServiceState state, Dictionary<string, int> cards) => cards.Sum(e =>
        {
            string rarity = state.Catalog.Variants.TryGetValue(e.Key, out var v) ? v.rarity : null;
            int each = rarity == "rare" ? 200 : rarity == "uncommon" ? 60 : 20;
            return each * e.Value * (v?.finish == CardCatalog.Holo ? 3 : 1);
        });

        /// <summary>The fee for listing: a twentieth of everything moved, at least ten gold.</summary>
        static int Fee(ServiceState state, Dictionary<string, int> give, Dictionary<string, int> take, int giveGold, int takeGold)
            => Math.Max(MinFee, (Value(state, give) + Value(state, take) + giveGold + takeGold) / 20);

        /// <summary>Copies a player may offer: owned and not held by another listing.</summary>
        internal static int Free(Collection col, string variant) => col.Owned(variant) - (col.Reserved.TryGetValue(variant, out int held) ? held : 0);

        static void Hold(Collection col, Dictionary<string, int> cards, int sign)
        {
            foreach (var e in cards)
            {
                int held = (col.Reserved.TryGetValue(e.Key, out int n) ? n : 0) + sign * e.Value;
                if (held > 0) col.Reserved[e.Key] = held; else col.Reserved.Remove(e.Key);
            }
        }

        static void Move(Collection from, Collection to, Dictionary<string, int> cards, DateTimeOffset when)
        {
            foreach (var e in cards)
            {
                int left = from.Owned(e.Key) - e.Value;
                if (left > 0) from.Inventory[e.Key] = left; else from.Inventory.Remove(e.Key);
                to.Add(e.Key, e.Value, when);
            }
        }

        /// <summary>A side's cards as counts: known prints, one to three copies, at most ten kinds.</summary>
        static Dictionary<string, int> Side(ServiceState state, PieceView[] pieces)
        {
            var cards = new Dictionary<string, int>();
            foreach (var p in pieces ?? Array.Empty<PieceView>())
            {
                if (p == null || !HubAsk.Given(p.id) || !state.Catalog.Variants.ContainsKey(p.id)) throw new Refusal(400, "That card can't be traded.");
                cards[p.id] = (cards.TryGetValue(p.id, out int n) ? n : 0) + p.n;
            }
            if (cards.Count > MaxKinds) throw new Refusal(400, "Up to 10 different cards per side.");
            if (cards.Values.Any(n => n < 1 || n > MaxCopies)) throw new Refusal(400, "Between 1 and 3 copies of a card per side.");
            return cards;
        }

        /// <summary>Closes listings whose week has run out, returning what they held.</summary>
        static void Expire(ServiceState state)
        {
            long now = Wire.Millis(state.Now);
            foreach (var t in state.Gathering().Trades.Where(t => t.Status == "active" && t.Expires <= now)) Release(state, t, "expired");
        }

        static void Release(ServiceState state, Trade t, string status)
        {
            var col = state.ById(t.Creator)?.Collection;
            if (col != null) { Hold(col, t.Give, -1); col.Gold += t.Fee + t.GiveGold; }
            t.Status = status;
        }

        static EntryView View(ServiceState state, Player reader, Trade t) => new EntryView
        {
            id = t.Id, who = state.ById(t.Creator)?.Username, partner = t.Partner == null ? null : state.ById(t.Partner)?.Username, status = t.Status,
            mine = t.Creator == reader.Id, @private = t.Partner != null, give = DeckHall.Pieces(t.Give, reader), take = DeckHall.Pieces(t.Take, reader),
            giveGold = t.GiveGold, takeGold = t.TakeGold, fee = t.Fee, at = t.At, expires = t.Expires, version = t.Version
        };

        /// <summary>
        /// The listings this player can see (active public ones from players neither side has
        /// blocked, offers made to them, and every listing they made or completed), their gold
        /// and their cards free to offer.
        /// </summary>
        internal static HubReply Market(ServiceState state, Player me)
        {
            var col = CollectionRoutes.Owned(me);
            var g = state.Gathering();
            Expire(state);
            var seen = g.Trades.Where(t => t.Creator == me.Id || t.Partner == me.Id || t.Taker == me.Id ||
                t.Status == "active" && t.Partner == null && !HubRoutes.Blocked(g, me, state.ById(t.Creator)));
            return new HubReply
            {
                items = seen.OrderByDescending(t => t.At).Select(t => View(state, me, t)).ToArray(), gold = (int)Math.Min(int.MaxValue, col.Gold),
                stock = col.Inventory.Keys.Where(k => Free(col, k) > 0).OrderBy(k => k, StringComparer.Ordinal).Select(k => new PieceView { id = k, n = Free(col, k), owned = col.Owned(k) }).ToArray()
            };
        }

        /// <summary>
        /// Prices a listing. When the creator asks more card value than they give, they must offer
        /// at least half the difference in gold and can ask none; auto suggests the whole
        /// difference, on whichever side it falls. Amounts below the minimum are raised and marked
        /// lock. less and more tell whether the offered and the requested gold may rise.
        /// </summary>
        internal static HubReply Quote(ServiceState state, Player me, HubAsk ask)
        {
            var col = CollectionRoutes.Owned(me);
            var (give, take) = (Side(state, ask.give), Side(state, ask.take));
            int net = Value(state, take) - Value(state, give), floor = Math.Max(0, (net + 1) / 2);
            int giveGold = Math.Clamp(ask.giveGold, 0, MaxGold), takeGold = Math.Clamp(ask.takeGold, 0, MaxGold);
            bool locked = false;
            if (ask.auto) { giveGold = Math.Max(0, net); takeGold = Math.Max(0, -net); }
            else if (floor > 0 && (takeGold > 0 || giveGold < floor)) { giveGold = Math.Max(giveGold, floor); takeGold = 0; locked = true; }
            int fee = Fee(state, give, take, giveGold, takeGold);
            return new HubReply
            {
                fee = fee, giveGold = giveGold, takeGold = takeGold, @lock = locked,
                less = takeGold == 0 && giveGold < MaxGold && giveGold + fee < col.Gold, more = giveGold == 0 && floor == 0 && takeGold < MaxGold
            };
        }

        /// <summary>
        /// Creates a listing, or replaces the creator's own (id and version must match): the
        /// cards offered must be free, and the fee and the gold offered are taken at once. A
        /// private offer goes to a player neither side has blocked, who gets a notice.
        /// </summary>
        internal static HubReply Post(ServiceState state, Player me, HubAsk ask)
        {
            var g = state.Gathering();
            var col = CollectionRoutes.Owned(me);
            Expire(state);
            var (give, take) = (Side(state, ask.give), Side(state, ask.take));
            if (give.Count + take.Count == 0) throw new Refusal(400, "Add a card to the offer or the request.");
            if (give.Keys.Intersect(take.Keys).Any()) throw new Refusal(400, "A card can't be on both sides.");
            if (ask.giveGold > 0 && ask.takeGold > 0) throw new Refusal(400, "Gold goes on one side only.");
            var price = Quote(state, me, new HubAsk { give = ask.give, take = ask.take, giveGold = ask.giveGold, takeGold = ask.takeGold });
            if (price.@lock || price.giveGold != ask.giveGold || price.takeGold != ask.takeGold) throw new Refusal(409, price.giveGold + price.takeGold + " Gold is the market minimum.");
            Player partner = null;
            if (HubAsk.Given(ask.name))
            {
                partner = HubRoutes.Named(state, ask.name);
                if (partner == me) throw new Refusal(400, "That is your own name.");
                if (HubRoutes.Blocked(g, me, partner)) throw new Refusal(403, partner.Username + " is not taking offers.");
                if (partner.Collection == null) throw new Refusal(409, partner.Username + " has no collection yet.");
            }
            Trade old = null;
            if (HubAsk.Given(ask.id))
            {
                old = g.Trades.FirstOrDefault(t => t.Id == ask.id && t.Creator == me.Id && t.Status == "active") ?? throw new Refusal(404, "That listing is no longer active.");
                if (old.Version != ask.version) throw new Refusal(409, "That listing changed. Open it again.");
                Release(state, old, "active");
            }
            bool covered = give.All(e => Free(col, e.Key) >= e.Value) && col.Gold >= price.fee + ask.giveGold;
            if (!covered)
            {
                if (old != null) { Hold(col, old.Give, 1); col.Gold -= old.Fee + old.GiveGold; }
                throw new Refusal(409, give.All(e => Free(col, e.Key) >= e.Value) ? "You need more available Gold." : "You need more available cards.");
            }
            var trade = old ?? new Trade { Id = Guid.NewGuid().ToString("N"), Creator = me.Id };
            if (old == null) g.Trades.Add(trade);
            trade.Partner = partner?.Id; trade.Give = give; trade.Take = take; trade.GiveGold = ask.giveGold; trade.TakeGold = ask.takeGold; trade.Fee = price.fee;
            trade.Version++; trade.At = Wire.Millis(state.Now); trade.Expires = Wire.Millis(state.Now + Lifetime);
            Hold(col, give, 1);
            col.Gold -= trade.Fee + trade.GiveGold;
            if (partner != null) HubRoutes.Notify(state, partner, me, "trade", old == null ? "New trade offer" : "Updated trade offer", trade.Id);
            return new HubReply { result = View(state, me, trade), gold = (int)Math.Min(int.MaxValue, col.Gold) };
        }

        static Trade Active(ServiceState state, HubAsk ask)
        {
            Expire(state);
            var trade = state.Gathering().Trades.FirstOrDefault(t => t.Id == ask.id) ?? throw new Refusal(404, "That listing was not found.");
            if (trade.Status != "active") throw new Refusal(409, "That listing is " + trade.Status + ".");
            if (trade.Version != ask.version) throw new Refusal(409, "That listing changed. Open it again.");
            return trade;
        }

        /// <summary>
        /// Completes another player's listing: the taker's requested cards and gold go to the
        /// creator, the held cards and gold to the taker; the creator's fee is spent.
        /// </summary>
        internal static HubReply Accept(ServiceState state, Player me, HubAsk ask)
        {
            var trade = Active(state, ask);
            var creator = state.ById(trade.Creator);
            if (trade.Creator == me.Id) throw new Refusal(409, "That is your own listing.");
            if (trade.Partner != null && trade.Partner != me.Id) throw new Refusal(403, "That offer was made to another player.");
            if (HubRoutes.Blocked(state.Gathering(), me, creator)) throw new Refusal(403, "That listing is not open to you.");
            var col = CollectionRoutes.Owned(me);
            if (!trade.Take.All(e => Free(col, e.Key) >= e.Value) || col.Gold < trade.TakeGold) throw new Refusal(409, "You need more available cards or Gold.");
            var theirs = creator.Collection;
            Hold(theirs, trade.Give, -1);
            Move(theirs, col, trade.Give, state.Now);
            Move(col, theirs, trade.Take, state.Now);
            col.Gold += trade.GiveGold - trade.TakeGold;
            theirs.Gold += trade.TakeGold;
            trade.Status = "completed"; trade.Taker = me.Id;
            HubRoutes.Notify(state, creator, me, "update", "Completed your trade", trade.Id);
            return new HubReply { result = View(state, me, trade), gold = (int)Math.Min(int.MaxValue, col.Gold) };
        }

        /// <summary>decline: the partner turns a private offer down; cancel: the creator withdraws. Either returns the held cards, gold and fee.</summary>
        internal static HubReply Close(ServiceState state, Player me, HubAsk ask)
        {
            var trade = Active(state, ask);
            var creator = state.ById(trade.Creator);
            if (ask.op == "cancel" && trade.Creator != me.Id) throw new Refusal(403, "Only its creator can cancel a listing.");
            if (ask.op == "decline" && trade.Partner != me.Id) throw new Refusal(403, "Only private offers made to you can be declined.");
            Release(state, trade, ask.op == "cancel" ? "canceled" : "declined");
            if (ask.op == "decline") HubRoutes.Notify(state, creator, me, "update", "Declined your trade offer", trade.Id);
            else state.Gathering().Notices.RemoveAll(n => n.Kind == "trade" && n.Ref == trade.Id);
            return new HubReply { result = View(state, me, trade) };
        }
    }
}
