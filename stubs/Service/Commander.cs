// Stand-in of the game's online service: commander levels, the level track, cosmetics and the season track.
using System;
using System.Collections.Generic;
using System.Linq;
using Valrerex;

namespace Service
{
    /// <summary>
    /// Keeps each player's commander record and turns it into the reply shapes declared above.
    /// Seasons are UTC calendar quarters, and SeasonOf creates a player's record for the current
    /// quarter on first use. Grant adds match experience to both the lifetime total and that
    /// record, then pays out each reward from the last granted number up to season XP / 400 (capped
    /// at 50), storing the new high mark so a later grant starts after it. For example, a grant
    /// that lifts season XP from 390 to 1,250 pays rewards 1 to 3 when none were granted before,
    /// since 1,250 / 400 = 3. A choice reward is only marked as granted there, and gold and pack
    /// rewards reach the player only when a collection exists. Reply reads the same state, apart
    /// from SeasonOf possibly adding an empty season record, and works out the open level-track
    /// backs, titles and five-level claims from the current level.
    /// </summary>
    sealed class TitleOption { public string group, name; }
    sealed class DeckField { public string deckId, field; }
    sealed class DeckBack { public string deckId, back; }
    sealed class Claim { public int level; public string pack; }
    sealed class SeasonItem { public int number; public string kind, id, name; internal int Gold; }
    sealed class SeasonState { public string id, name; public long now, end; public int xp, earned; public bool active; public SeasonItem[] rewards; public Claim[] claimed; }
    sealed class SeasonGrant { public string name; public int before, xp, earned, total, gold; public SeasonItem[] unlocked; }
    sealed class Award { public SeasonGrant season; public int before, amount, gold, choices; public bool first, won; public string mode; public CommanderProgress after; }
    sealed class CommanderReply
    {
        public int xp, level, current, needed, legacyThrough, available;
        public TitleOption[] titleOptions;
        public string battlefield, title, avatar, cardBack;
        public string[] unlockedFields, purchased, unlocked, unlockedBacks;
        public DeckField[] fieldOverrides;
        public DeckBack[] backOverrides;
        public SeasonState season;
        public Claim[] claimed;
        public Award award, tutorial;
    }

    sealed class SeasonRecord { internal int Xp, Granted; internal readonly List<Claim> Claims = new List<Claim>(); }

    /// <summary>A player's commander: lifetime experience, what is equipped and unlocked, season progress and match awards.</summary>
    sealed class Commander
    {
        internal int Xp;
        internal string Title, Avatar, CardBack, Battlefield;
        internal readonly Dictionary<string, string> BackByDeck = new Dictionary<string, string>(), FieldByDeck = new Dictionary<string, string>();
        internal readonly List<Claim> Claims = new List<Claim>();
        /// <summary>Bought portraits; season avatars, backs, fields and titles earned.</summary>
        internal readonly HashSet<string> Purchased = new HashSet<string>(), Unlocked = new HashSet<string>(), Backs = new HashSet<string>(), Fields = new HashSet<string>(), Titles = new HashSet<string>();
        internal readonly Dictionary<string, SeasonRecord> Seasons = new Dictionary<string, SeasonRecord>();
        internal Award Tutorial;
        internal readonly Dictionary<string, Award> Practice = new Dictionary<string, Award>();
    }

    static class CommanderBook
    {
        internal const int SeasonStep = 400, SeasonRewards = 50, TutorialXp = 100;
        internal static readonly string[] PackSets = { "age", "element", "cosmic" };
        internal static readonly string[] FreeFields = { "classic", "royal-citadel" };
        /// <summary>Card backs of the level track: the client's own CardBack.All with a level.</summary>
        static readonly CardBack[] LevelBacks = CardBack.All.Where(b => b.level > 0).ToArray();
        /// <summary>Avatars of the level track (the client's PortraitGift.All levels, with warden at 20 and mastermind at 60).</summary>
        static readonly (string id, int level)[] LevelAvatars = { ("current-rank", 1), ("special-delivery", 2), ("pebble-pup", 4), ("commander-5", 5), ("tide-otter", 7),
            ("bounty-hunter", 9), ("commander-10", 10), ("cinder-fox", 12), ("bastion", 15), ("chain-lightning", 18), ("warden", 20), ("storm-prowler", 22), ("commander-25", 25),
            ("meteor-barrage", 30), ("crystal-stag", 35), ("resurrection", 40), ("seraphine", 45), ("commander-50", 50), ("quantum-wraith", 55), ("mastermind", 60),
            ("hive-overmind", 65), ("ash-phoenix", 70), ("astral-oracle", 75), ("solara", 80), ("nebula-leviathan", 85), ("event-horizon", 90), ("titanforge-titan", 95), ("commander-100", 100) };
        static readonly (string name, int level)[] LevelTitles = { ("Field Commander", 10), ("High Commander", 50), ("Eternal Commander", 100) };
        /// <summary>Season cosmetics by reward number (the season art the client holds).</summary>
        static readonly (int number, string kind, string id, string name)[] SeasonCosmetics =
        {
            (3, "avatar", "s1-guard", "Soldier"), (8, "back", "s1-first", "First Standard"), (13, "avatar", "s1-phoenix", "Ash Phoenix (Season)"),
            (18, "back", "s1-elements", "Elemental Confluence"), (22, "title", "season-vanguard", "Season Vanguard"), (24, "avatar", "s1-queen", "Celestial Luminary"),
            (28, "back", "s1-stars", "Celestial Orbit"), (33, "avatar", "s1-oracle", "Astral Weaver"), (38, "back", "s1-realms", "Three Realms"),
            (42, "field", "arcane-sanctum", "Arcane Sanctum"), (44, "title", "season-champion", "Season Champion"), (48, "avatar", "s1-serpent", "The Abyssal Leviathan")
        };

        /// <summary>The season is the calendar quarter (UTC): it ends when the next one starts.</summary>
        internal static (string id, string name, DateTimeOffset end) Season(DateTimeOffset now)
        {
            var d = now.UtcDateTime;
            int quarter = (d.Month - 1) / 3 + 1;
            var end = new DateTimeOffset(new DateTime(d.Year, quarter * 3 - 2, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(3));
            return (d.Year + "-q" + quarter, d.Year + " Season " + quarter, end);
        }

        /// <summary>Fifty rewards, one per 400 season XP: a pack choice every tenth, a pack every fifth, cosmetics, gold otherwise.</summary>
        internal static readonly SeasonItem[] Rewards = Enumerable.Range(1, SeasonRewards).Select(n =>
        {
            var cosmetic = Array.Find(SeasonCosmetics, c => c.number == n);
            if (cosmetic.kind != null) return new SeasonItem { number = n, kind = cosmetic.kind, id = cosmetic.id, name = cosmetic.name };
            if (n % 10 == 0) return new SeasonItem { number = n, kind = "choice", id = "choice", name = "Pack of your choice" };
            if (n % 5 == 0) { string set = PackSets[n / 5 % 3]; return new SeasonItem { number = n, kind = "pack", id = set, name = DailyRoutes.PackName(set) }; }
            int gold = 50 + 10 * (n / 10);
            return new SeasonItem { number = n, kind = "gold", id = "gold", name = gold + " Gold", Gold = gold };
        }).ToArray();

        internal static SeasonRecord SeasonOf(Player p, string id)
        {
            if (!p.Commander.Seasons.TryGetValue(id, out var s)) p.Commander.Seasons[id] = s = new SeasonRecord();
            return s;
        }

        internal static string[] UnlockedBacks(Commander c, int level) => new[] { "classic" }.Concat(LevelBacks.Where(b => b.level <= level).Select(b => b.id)).Concat(c.Backs).Distinct().ToArray();
        internal static string[] UnlockedFields(Commander c) => FreeFields.Concat(c.Fields).Distinct().ToArray();
        internal static TitleOption[] Titles(Commander c, int level, string season) => LevelTitles.Where(t => t.level <= level).Select(t => new TitleOption { group = "Commander Levels", name = t.name })
            .Concat(c.Titles.Select(t => new TitleOption { group = season, name = t })).ToArray();
        internal static bool OwnsAvatar(Commander c, int level, string id) => id == "" || c.Unlocked.Contains(id) || c.Purchased.Contains(id) || LevelAvatars.Any(a => a.id == id && a.level <= level);

        /// <summary>
        /// Adds match experience and gold: the commander level may rise (a pack choice every fifth
        /// level), and the same experience moves the season track, whose newly earned rewards are
        /// given at once (a pack choice waits for its claim).
        /// </summary>
        internal static Award Grant(ServiceState state, Player p, int xp, int gold, bool won, string mode)
        {
            var c = p.Commander;
            var before = CommanderProgress.At(c.Xp);
            c.Xp += xp;
            var after = CommanderProgress.At(c.Xp);
            var col = p.Collection;
            if (col != null) col.Gold += gold;
            var (id, name, _) = Season(state.Now);
            var season = SeasonOf(p, id);
            var grant = new SeasonGrant { name = name, before = season.Xp, xp = season.Xp + xp };
            season.Xp += xp;
            var unlocked = new List<SeasonItem>();
            for (int n = season.Granted + 1; n <= Math.Min(SeasonRewards, season.Xp / SeasonStep); n++)
            {
                var item = Rewards[n - 1];
                unlocked.Add(item);
                if (item.kind == "gold" && col != null) { col.Gold += item.Gold; grant.gold += item.Gold; }
                else if (item.kind == "pack" && col != null) col.Packs.Add(new Pack { Id = Guid.NewGuid().ToString("N"), Tier = item.id, Name = item.name });
                else if (item.kind == "avatar") c.Unlocked.Add(item.id);
                else if (item.kind == "back") c.Backs.Add(item.id);
                else if (item.kind == "field") c.Fields.Add(item.id);
                else if (item.kind == "title") c.Titles.Add(item.name);
                season.Granted = n;
            }
            grant.earned = season.Granted; grant.total = season.Xp; grant.unlocked = unlocked.ToArray();
            return new Award { before = before.xp, amount = xp, gold = gold, won = won, mode = mode, after = after, choices = after.level / 5 - before.level / 5, season = grant };
        }

        internal static CommanderReply Reply(ServiceState state, Player p, Award award = null)
        {
            var c = p.Commander;
            var progress = CommanderProgress.At(c.Xp);
            var (id, name, end) = Season(state.Now);
            var season = SeasonOf(p, id);
            int through = progress.level / 5 * 5;
            return new CommanderReply
            {
                xp = progress.xp, level = progress.level, current = progress.current, needed = progress.needed,
                legacyThrough = through, available = Enumerable.Range(1, through / 5).Count(k => !c.Claims.Any(x => x.level == k * 5)),
                claimed = c.Claims.ToArray(),
                titleOptions = Titles(c, progress.level, name), title = c.Title, avatar = c.Avatar, cardBack = c.CardBack, battlefield = c.Battlefield,
                unlockedBacks = UnlockedBacks(c, progress.level), unlockedFields = UnlockedFields(c), unlocked = c.Unlocked.ToArray(), purchased = c.Purchased.ToArray(),
                backOverrides = c.BackByDeck.Select(e => new DeckBack { deckId = e.Key, back = e.Value }).ToArray(),
                fieldOverrides = c.FieldByDeck.Select(e => new DeckField { deckId = e.Key, field = e.Value }).ToArray(),
                season = new SeasonState { id = id, name = name, now = Wire.Millis(state.Now), end = Wire.Millis(end), xp = season.Xp, earned = season.Granted,
                    active = state.Now < end, rewards = Rewards, claimed = season.Claims.ToArray() },
                award = award, tutorial = c.Tutorial
            };
        }
    }
}
