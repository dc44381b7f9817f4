// Stand-in of the game's online service: what the store sells and for how much, and how a pack's ten cards are drawn from the roster.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service
{
    sealed class OddsSlot { public string name; public int count; public double percent; }
    sealed class PackOdds { public string name; public int packs; public OddsSlot[] guaranteed, chances; }
    sealed class Contents { public string card; public int count; }
    sealed class OfferView
    {
        public string id, name, description, quote, avatar, back, card;
        public bool owned, ownsAvatar, ownsBack;
        public PackOdds[] odds;
        public int group, age, element, cosmic, gold, gems, cents, stock, list, price;
        public Contents[] contents;
    }

    /// <summary>One thing for sale: its shelf group, its price in gold and in gems (0: not sold for it) or in cents, and what it holds.</summary>
    sealed class Ware
    {
        internal string Id, Name, Avatar, Back, Card;
        internal int Group, Age, Element, Cosmic, Gold, Gems, Cents;
        internal string Quote => Gold + "-" + Gems;
    }

    static class Shelf
    {
        internal const int PackSize = 10, RarePercent = 80, HoloPercent = 10;
        static readonly (string tier, string set)[] Sets = { ("age", "Age of Conquest"), ("element", "Elemental Shift"), ("cosmic", "Cosmic Convergence") };

        /// <summary>Packs: one of a set for 100 gold, three for 240, the bundle of two from each set for 400; a tenth of that in gems.</summary>
        internal static readonly Ware[] Packs =
        {
            new Ware { Id = "age", Name = "Age of Conquest Pack", Age = 1, Gold = 100, Gems = 10 },
            new Ware { Id = "element", Name = "Elemental Shift Pack", Element = 1, Gold = 100, Gems = 10 },
            new Ware { Id = "cosmic", Name = "Cosmic Convergence Pack", Cosmic = 1, Gold = 100, Gems = 10 },
            new Ware { Id = "age-3", Name = "Age of Conquest ×3", Age = 3, Gold = 240, Gems = 24 },
            new Ware { Id = "element-3", Name = "Elemental Shift ×3", Element = 3, Gold = 240, Gems = 24 },
            new Ware { Id = "cosmic-3", Name = "Cosmic Convergence ×3", Cosmic = 3, Gold = 240, Gems = 24 },
            new Ware { Id = "valrerex", Name = "Forty Sigils Bundle", Age = 2, Element = 2, Cosmic = 2, Gold = 400, Gems = 40 }
        };
        internal const int StarterGold = 1200, StarterGems = 120;
        internal static readonly Ware[] Upgrades =
        {
            new Ware { Id = "vault", Name = "Deck Vault", Group = 2, Gold = 1000, Gems = 100 },
            new Ware { Id = "rename", Name = "Username Change", Group = 2, Gold = 500, Gems = 50 }
        };
        internal static readonly Ware[] Gems =
        {
            new Ware { Id = "gems-120", Group = 3, Cents = 100, Gems = 120 },
            new Ware { Id = "gems-650", Group = 3, Cents = 500, Gems = 650 },
            new Ware { Id = "gems-1400", Group = 3, Cents = 1000, Gems = 1400 }
        };
        /// <summary>The cosmetics the menu's own store lists (PortraitGift.Store, CardBack.Store, Battlefields.Store), at the prices it shows.</summary>
        internal static readonly Ware[] Cosmetics =
        {
            new Ware { Id = "king-muddle", Group = 4, Gold = 500, Gems = 50 }, new Ware { Id = "payday", Group = 4, Gold = 500, Gems = 50 },
            new Ware { Id = "behind-the-wall", Group = 4, Gold = 500, Gems = 50 }, new Ware { Id = "miscast", Group = 4, Gold = 500, Gems = 50 },
            new Ware { Id = "malachar-unbound", Group = 4, Gems = 75 },
            new Ware { Id = "muddles-hoard", Group = 5, Gold = 750, Gems = 75 }, new Ware { Id = "malachars-grimoire", Group = 5, Gems = 125 },
            new Ware { Id = "infernal-keep", Group = 7, Gems = 250 }, new Ware { Id = "arcane-sanctum", Group = 7, Gems = 250 }, new Ware { Id = "tidal-dominion", Group = 7, Gems = 250 }
        };
        /// <summary>Character bundles: a holographic card, its avatar and card back, and five packs of its set.</summary>
        internal static readonly Ware[] Characters =
        {
            new Ware { Id = "malachar", Name = "Malachar Bundle", Group = 6, Card = "MalachartheMastermind__holo", Avatar = "malachar-unbound", Back = "malachars-grimoire", Age = 5, Gems = 300 },
            new Ware { Id = "muddle", Name = "Muddle Bundle", Group = 6, Card = "Muddle__holo", Avatar = "king-muddle", Back = "muddles-hoard", Element = 5, Gold = 2500, Gems = 250 }
        };

        internal static Ware Find(int group, string id) => (group == 0 ? Packs : group == 2 ? Upgrades : group == 3 ? Gems : group == 6 ? Characters : Cosmetics)
            .FirstOrDefault(w => w.Id == id && (w.Group == group || group == 0)) ?? throw new Refusal(404, "That item is not sold.");

        internal static string SetOf(string tier) => Sets.FirstOrDefault(s => s.tier == tier).set;

        /// <summary>Slots of every pack: six Commons, three Uncommons and one more that is Rare four times in five; one card in ten packs is holographic.</summary>
        static PackOdds Odds(string set, int packs) => new PackOdds
        {
            name = set, packs = packs,
            guaranteed = new[] { new OddsSlot { name = "Common", count = 6, percent = 100 }, new OddsSlot { name = "Uncommon", count = 3, percent = 100 }, new OddsSlot { name = "Uncommon or Rare", count = 1, percent = 100 } },
            chances = new[] { new OddsSlot { name = "Rare", count = 1, percent = RarePercent }, new OddsSlot { name = "Holographic", count = 1, percent = HoloPercent } }
        };

        static IEnumerable<(string tier, int count)> Contains(Ware w) => new[] { ("age", w.Age), ("element", w.Element), ("cosmic", w.Cosmic) }.Where(x => x.Item2 > 0);

        internal static OfferView View(Ware w) => new OfferView
        {
            id = w.Id, name = w.Name, group = w.Group, age = w.Age, element = w.Element, cosmic = w.Cosmic, gold = w.Gold, gems = w.Gems, cents = w.Cents,
            quote = w.Group == 3 ? null : w.Quote, card = w.Card, avatar = w.Avatar, back = w.Back,
            odds = w.Group == 0 || w.Group == 6 ? Contains(w).Select(x => Odds(SetOf(x.tier), x.count)).ToArray() : null
        };

        /// <summary>New unopened packs for a bought offer, one per pack it holds.</summary>
        internal static Pack[] Deliver(Ware w) => Contains(w).SelectMany(x => Enumerable.Range(0, x.count)
            .Select(_ => new Pack { Id = Guid.NewGuid().ToString("N"), Tier = x.tier, Name = DailyRoutes.PackName(x.tier) })).ToArray();

        /// <summary>
        /// Ten cards of the pack's set, drawn by its slots (a rarity the set lacks is drawn from
        /// the whole set); a tenth of the packs turn one card holographic.
        /// </summary>
        internal static string[] Draw(ServiceState state, string tier)
        {
            var dice = state.Dice;
            string set = SetOf(tier);
            var cards = state.Catalog.Cards.Where(c => set == null || c.setName == set).ToArray();
            if (cards.Length == 0) cards = state.Catalog.Cards;
            string One(string rarity)
            {
                var pool = cards.Where(c => string.Equals(c.rarity, rarity, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (pool.Length == 0) pool = cards;
                return CardCatalog.Base(pool[dice.Next(pool.Length)].name);
            }
            var drawn = Enumerable.Range(0, 6).Select(_ => One("Common")).Concat(Enumerable.Range(0, 3).Select(_ => One("Uncommon")))
                .Append(One(dice.Next(100) < RarePercent ? "Rare" : "Uncommon")).ToArray();
            if (dice.Next(100) < HoloPercent) { int slot = dice.Next(drawn.Length); drawn[slot] += "__" + CardCatalog.Holo; }
            return drawn;
        }
    }
}
