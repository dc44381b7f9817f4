// Stand-in of the game's online service: the card catalog, read from the same Resources/Roster.json as the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Valrerex;

namespace Service
{
    /// <summary>A practice rival from Resources/Opponents28.json, when the game has it.</summary>
    sealed class RivalEntry { public string id, name; public int level; public string[] names, variants; }
    sealed class RivalFile { public RivalEntry[] items; }

    /// <summary>One collectible print of a card: the standard print or its holographic finish.</summary>
    sealed class Variant { public string @base, finish, rarity; }

    /// <summary>A premade deck offered to a player who owns nothing yet.</summary>
    sealed class Starter { public string name, theme, featured; public Dictionary<string, int> cards; }

    static class ResourceFolder
    {
        /// <summary>The folder named by the switch, else the nearest Resources folder holding Roster.json above the working or program folder.</summary>
        internal static string Find(string given)
        {
            if (!string.IsNullOrEmpty(given)) return given;
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "Resources", "Roster.json"))) return Path.Combine(dir.FullName, "Resources");
            return null;
        }
    }

    sealed class CardCatalog
    {
        internal const string Standard = "standard", Holo = "holo", AgeOfConquest = "Age of Conquest";
        /// <summary>The roster's cards, the Cosmic Convergence cards, and both together.</summary>
        internal readonly Card[] Roster, Cosmic, Cards;
        internal readonly Dictionary<string, Variant> Variants = new Dictionary<string, Variant>();
        /// <summary>Expansion slug by base name, as the client's catalog reader keys it.</summary>
        internal readonly Dictionary<string, string> Expansions = new Dictionary<string, string>();
        internal readonly Dictionary<string, Starter> Starters = new Dictionary<string, Starter>();
        /// <summary>Card by variant id.</summary>
        internal readonly Dictionary<string, Card> ByVariant = new Dictionary<string, Card>();
        internal RivalEntry[] Rivals = Array.Empty<RivalEntry>();

        static readonly (string id, string name, string trait, string theme)[] Themes =
        {
            ("iron", "Iron Vanguard", "Vanguard", "Sturdy Vanguards that hold the front line"),
            ("crimson", "Crimson Onslaught", "Brawler", "Brawlers that strike early and hard"),
            ("arcane", "Arcane Circle", "Mage", "Mages that cast together from behind the line")
        };

        internal static CardCatalog Load(string folder)
        {
            string roster = folder == null ? null : Path.Combine(folder, "Roster.json");
            if (roster == null || !File.Exists(roster))
            {
                Console.Error.WriteLine("[service] Resources/Roster.json not found: the card catalog is empty (pass --resources DIR).");
                return new CardCatalog(Array.Empty<Card>(), Array.Empty<Card>());
            }
            Card[] Cards(string file) => File.Exists(file) ? (JsonSerializer.Deserialize<Roster>(File.ReadAllText(file), Wire.Options)?.cards ?? Array.Empty<Card>()).Where(c => !string.IsNullOrEmpty(c?.name)).ToArray() : Array.Empty<Card>();
            string rivals = Path.Combine(folder, "Opponents28.json");
            // The Cosmic Convergence cards lie beside the roster, as the game loads them.
            return new CardCatalog(Cards(roster), Cards(Path.Combine(folder, "Cosmic.json")))
            {
                Rivals = File.Exists(rivals) ? JsonSerializer.Deserialize<RivalFile>(File.ReadAllText(rivals), Wire.Options)?.items ?? Array.Empty<RivalEntry>() : Array.Empty<RivalEntry>()
            };
        }

        CardCatalog(Card[] roster, Card[] cosmic)
        {
            Roster = roster; Cosmic = cosmic;
            var cards = Cards = roster.Concat(cosmic).ToArray();
            foreach (var card in cards)
            {
                string b = Base(card.name);
                string r = string.IsNullOrEmpty(card.rarity) ? null : card.rarity.ToLowerInvariant();
                Variants[b] = new Variant { @base = b, finish = Standard, rarity = r };
                Variants[b + "__" + Holo] = new Variant { @base = b, finish = Holo, rarity = r };
                ByVariant[b] = ByVariant[b + "__" + Holo] = card;
                if (!string.IsNullOrEmpty(card.setName)) Expansions[b] = Slug(card.setName);
            }
            // Starters are built from the base set; a roster that names no sets lends all its cards.
            var pool = cards.Where(c => c.setName == AgeOfConquest).ToArray();
            if (pool.Length == 0) pool = cards.Where(c => string.IsNullOrEmpty(c.setName)).ToArray();
            foreach (var theme in Themes)
            {
                var starter = Build(pool, theme.trait);
                if (starter == null) continue;
                starter.name = theme.name; starter.theme = theme.theme;
                Starters[theme.id] = starter;
            }
        }

        /// <summary>The base name the client keys variants by: the card name's letters and digits.</summary>
        internal static string Base(string name) => new string(name.Where(char.IsLetterOrDigit).ToArray());
        static string Slug(string set) => string.Join("-", set.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        internal string Name(string variant) => ByVariant.TryGetValue(variant, out var card) ? card.name : null;

        /// <summary>
        /// Forty cards around one trait: up to 24 of the trait's units (cheapest first), eight
        /// spells, then other units, at most three copies of a name (one of a unique card) and
        /// three Rare copies in all. The dearest trait unit leads, one copy of it in its
        /// holographic finish. Null when the pool can't fill forty.
        /// </summary>
        static Starter Build(Card[] pool, string trait)
        {
            string Rarity(Card c) => c.rarity?.ToLowerInvariant();
            var usable = pool.Where(c => Rarity(c) is null or "common" or "uncommon" or "rare").OrderBy(c => c.cost).ThenBy(c => c.name, StringComparer.Ordinal).ToArray();
            var core = usable.Where(c => !c.IsSpell && c.HasTrait(trait)).ToArray();
            if (core.Length == 0) return null;
            var counts = new Dictionary<Card, int>();
            int total = 0, rares = 0;
            void Fill(IEnumerable<Card> from, int upTo, int copies)
            {
                foreach (var card in from)
                {
                    int have = counts.TryGetValue(card, out int n) ? n : 0;
                    int room = Math.Min(card.unique ? 1 : copies, upTo - total) - have;
                    if (Rarity(card) == "rare") room = Math.Min(room, 3 - rares);
                    if (room <= 0) continue;
                    counts[card] = have + room; total += room;
                    if (Rarity(card) == "rare") rares += room;
                }
            }
            Fill(core, 24, 3);
            Fill(usable.Where(c => c.IsSpell), total + 8, 2);
            Fill(usable.Where(c => !c.IsSpell && !c.HasTrait(trait)), 40, 2);
            Fill(usable, 40, 3);
            if (total != 40) return null;
            var leader = core.Where(counts.ContainsKey).OrderByDescending(c => c.cost).ThenBy(c => c.name, StringComparer.Ordinal).First();
            var cards = counts.ToDictionary(p => Base(p.Key.name), p => p.Value);
            string featured = Base(leader.name);
            if (cards[featured] > 1) { cards[featured]--; cards[featured + "__" + Holo] = 1; }
            return new Starter { featured = featured, cards = cards };
        }
    }
}
