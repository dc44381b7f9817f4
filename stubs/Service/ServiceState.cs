// Stand-in of the game's online service: everything it knows, kept in memory and changed only by calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Service
{
    public sealed class ServiceState
    {
        internal int RequiredBuild = Valrerex.GameRelease.Build;
        internal string GameVersion;
        internal readonly CardCatalog Catalog;
        internal readonly Sessions Sessions = new Sessions();
        internal readonly List<Player> Players = new List<Player>();
        internal readonly Dictionary<string, PracticeTicket> Tickets = new Dictionary<string, PracticeTicket>();
        internal readonly List<BugReport> Reports = new List<BugReport>();
        /// <summary>Finished matches, newest last: practice finishes add theirs, and match rooms theirs.</summary>
        internal readonly List<MatchRecord> Matches = new List<MatchRecord>();
        internal readonly Random Dice = new Random();
        /// <summary>The clock every day reset, season and expiry is read from; tests may move it.</summary>
        public Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;
        internal DateTimeOffset Now => Clock();

        internal ServiceState(CardCatalog catalog) { Catalog = catalog; }

        internal Player ByEmail(string email) => Players.FirstOrDefault(p => string.Equals(p.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
        internal Player ByName(string name) => Players.FirstOrDefault(p => string.Equals(p.Username, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        internal Player ById(string id) => Players.FirstOrDefault(p => p.Id == id);

        internal static string Token(int bytes = 24) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    }

    /// <summary>One account: its login, profile, onboarding step, collection and progress.</summary>
    sealed class Player
    {
        internal string Id, Email, Username, Role = "player", PendingEmail;
        internal byte[] Salt, Hash;
        internal DateTimeOffset Joined;
        internal int IntroStep;
        /// <summary>Set when the intro moves from a training chapter to step 6, so the tutorial award goes only to a played training.</summary>
        internal bool TrainingDone;
        internal Collection Collection;
        internal readonly Commander Commander = new Commander();
        internal readonly DailyRecord Daily = new DailyRecord();
        /// <summary>The trait avatar of the player's access, which the journal's avatar picker needs to open; a new player has the first trait's.</summary>
        internal string Team = Valrerex.TeamEmblems.Keys[0];
        internal int TeamRevision;
        /// <summary>Codes sent "by mail" (printed on the console): purpose, code, expiry, and the new email for a change.</summary>
        internal readonly List<MailCode> Codes = new List<MailCode>();

        internal void SetPassword(string password)
        {
            Salt = RandomNumberGenerator.GetBytes(16);
            Hash = Rfc2898DeriveBytes.Pbkdf2(password, Salt, 100_000, HashAlgorithmName.SHA256, 32);
        }
        internal bool Checks(string password) => password != null &&
            CryptographicOperations.FixedTimeEquals(Hash, Rfc2898DeriveBytes.Pbkdf2(password, Salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    sealed class MailCode { internal string Purpose, Code, Email; internal DateTimeOffset Expires; }

    /// <summary>The cards, decks, wallet and unopened packs of a player who has set up a collection.</summary>
    sealed class Collection
    {
        internal int Revision, Capacity = 5;
        internal long Gold, Gems;
        internal string Starter, DefaultId, Active, LastSaveKey;
        internal readonly Dictionary<string, int> Inventory = new Dictionary<string, int>();
        internal readonly Dictionary<string, long> Acquired = new Dictionary<string, long>();
        internal readonly Dictionary<string, int> Reserved = new Dictionary<string, int>();
        internal List<Deck> Decks = new List<Deck>();
        internal readonly List<Pack> Packs = new List<Pack>();

        internal void Add(string variant, int count, DateTimeOffset when)
        {
            Inventory[variant] = Owned(variant) + count;
            Acquired[variant] = Wire.Millis(when);
        }
        internal int Owned(string variant) => Inventory.TryGetValue(variant, out int n) ? n : 0;
    }

    sealed class Deck { internal string Id, Name; internal Dictionary<string, int> Cards; }

    /// <summary>A pack in My Packs; Cards are drawn when it is opened.</summary>
    sealed class Pack { internal string Id, Tier, Name; internal bool Opened; internal string[] Cards; }

    sealed class BugReport { internal string Key, Player, Category, Body, Context; internal DateTimeOffset When; }

    /// <summary>One finished match as the journal lists it; Seats name the players, Winner the seat that won (-1 none).</summary>
    sealed class MatchRecord
    {
        internal string Mode, Room, Reason;
        internal string[] Seats = new string[2], Names = new string[2];
        internal int Winner = -1, Rounds, Territory = -1;
        internal int[] Delta = new int[2];
        internal bool Ranked;
        internal DateTimeOffset Started, Finished;
        internal string[] Deck;
    }
}
