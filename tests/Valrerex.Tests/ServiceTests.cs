using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Service;
using UnityEngine;
using Xunit;

namespace Valrerex.Tests
{
    /// <summary>
    /// The service stand-in, started on a free loopback port for each test and called the way the
    /// game's account client calls it: a read when there is no body, a post otherwise, the bearer
    /// on data routes, the build in X-Valrerex-Build.
    /// </summary>
    public class ServiceTests : IAsyncLifetime
    {
        WebApplication app;
        ServiceState state;
        readonly HttpClient http = new HttpClient();
        string address;

        public async Task InitializeAsync() { await Restart(Roster()); }

        async Task Restart(string folder) { (app, address, state) = await ServiceHost.Start(folder); PlayerAccount.Address = address; }
        public async Task DisposeAsync() { await app.StopAsync(); await app.DisposeAsync(); }

        static readonly string Basic = Path.Combine(Path.GetTempPath(), "valrerex-service-tests");

        /// <summary>A roster of 22 base-set cards: six units each of Vanguard, Brawler and Mage, and four spells.</summary>
        static string Roster()
        {
            string folder = Basic;
            Directory.CreateDirectory(folder);
            var cards = new[] { "Vanguard", "Brawler", "Mage" }.SelectMany(t => Enumerable.Range(0, 6).Select(i => new { name = t + " " + (char)('A' + i), trait = t, cost = i + 1, setName = "Age of Conquest" }))
                .Concat(Enumerable.Range(0, 4).Select(i => new { name = "Spell " + i, trait = "Spell", cost = i + 1, setName = "Age of Conquest" }));
            File.WriteAllText(Path.Combine(folder, "Roster.json"), JsonSerializer.Serialize(new { cards }));
            return folder;
        }

        async Task<(int status, JsonElement reply)> Call(string path, string json = null, string bearer = null, string build = "33")
        {
            using var message = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, address + path);
            message.Headers.Add("X-Valrerex-Build", build);
            if (bearer != null) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            if (json != null) message.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var reply = await http.SendAsync(message);
            string text = await reply.Content.ReadAsStringAsync();
            return ((int)reply.StatusCode, JsonDocument.Parse(text == "" ? "{}" : text).RootElement);
        }

        async Task<JsonElement> Ok(string path, string json = null, string bearer = null)
        {
            var (status, reply) = await Call(path, json, bearer);
            Assert.True(status == 200, path + " answered " + status + ": " + reply);
            return reply;
        }

        static string Body(object value) => JsonSerializer.Serialize(value);

        async Task<(string access, string refresh, string id)> SignUp(string name, string email = null, string password = "secret-1")
        {
            email ??= name.ToLowerInvariant() + "@example.invalid";
            await Ok("/auth/v1/signup", Body(new { email, password, data = new { username = name } }));
            var grant = await Ok("/auth/v1/token?grant_type=password", Body(new { email, password }));
            return (grant.GetProperty("access_token").GetString(), grant.GetProperty("refresh_token").GetString(), grant.GetProperty("user").GetProperty("id").GetString());
        }

        /// <summary>Signs up, sets up the collection and takes the iron starter.</summary>
        async Task<string> Starter(string name)
        {
            var (access, _, _) = await SignUp(name);
            await Ok("/api/collection/setup", "{}", access);
            await Ok("/api/collection/starter", Body(new { starter = "iron" }), access);
            return access;
        }

        static long Gold(JsonElement snapshot) => snapshot.GetProperty("wallet").GetProperty("gold").GetInt64();

        static Card[] Cards(string folder) => JsonSerializer.Deserialize<Roster>(File.ReadAllText(Path.Combine(folder, "Roster.json")), new JsonSerializerOptions { IncludeFields = true }).cards;

        /// <summary>The game's account client on its own HTTP transport: signs up, signs in, and with a starter sets up the collection and takes the iron starter.</summary>
        static async Task<PlayerAccount> Player(string name, bool starter = true)
        {
            var account = new PlayerAccount(null, null);
            await account.Register(name, name.ToLowerInvariant() + "@example.invalid", "secret-1", default);
            await account.Login(name.ToLowerInvariant() + "@example.invalid", "secret-1", false, default);
            if (starter) { await account.SetupCollection(default); await account.PickStarter("iron", default); }
            return account;
        }

        [Fact]
        public async Task AccountSignsUpSignsInAndReadsTheProfile()
        {
            var account = await Player("Commander_1", false);
            Assert.True(account.SignedIn);
            Assert.Equal("Commander_1", account.Name);
            Assert.False(account.IsDeveloper);
        }

        [Fact]
        public async Task AccountWrongPasswordIsRefused()
        {
            var account = await Player("Careful", false);
            var refused = await Assert.ThrowsAsync<AccountError>(() => account.Login("careful@example.invalid", "wrong", false, default));
            Assert.Equal(400, refused.Status);
            Assert.False(account.SignedIn);
        }

        [Fact]
        public async Task AccountSavedDeckIsReadBackAndAStaleSaveRefused()
        {
            var account = await Player("Builder");
            Card[] roster = Cards(Basic);
            var book = await account.ReadDecks(roster, null, default);
            var workshop = new DeckWorkshop(book, book.Index);
            Assert.True(workshop.Adjust(workshop.Current.cards.Keys.First(), -1));
            await account.SaveLibrary(book.Owner, workshop.Payload(), default);
            var saved = (await account.ReadDecks(roster, workshop.Current.id, default)).Selected;
            Assert.Equal(39, saved.Count);
            Assert.Equal("Practice requires 40 cards", saved.Issue);
            Assert.True(workshop.Adjust(workshop.Current.cards.Keys.First(), -1));
            Assert.Equal(409, (await Assert.ThrowsAsync<AccountError>(() => account.SaveLibrary(book.Owner, workshop.Payload(), default))).Status);
        }

        [Fact]
        public async Task AccountDailyClaimChangesTheWalletOnce()
        {
            var account = await Player("Daily");
            Card[] roster = Cards(Basic);
            long gold = (await account.ReadDecks(roster, null, default)).Gold.Value;
            var board = await account.ReadDaily(null, null, default);
            Assert.False(board.reward.claimed);
            Assert.True((await account.ReadDaily(board.day, null, default)).reward.claimed);
            Assert.Equal(409, (await Assert.ThrowsAsync<AccountError>(() => account.ReadDaily(board.day, null, default))).Status);
            Assert.Equal(gold + Convert.ToInt64(board.reward.value), (await account.ReadDecks(roster, null, default)).Gold);
        }

        [Fact]
        public async Task ReleaseOpensTheGateForThisBuild()
        {
            var release = await Ok("/api/release");
            Assert.Equal("valrerex-unity", release.GetProperty("service").GetString());
            Assert.Equal(33, release.GetProperty("requiredBuild").GetInt32());
            Assert.NotEqual("", release.GetProperty("gameVersion").GetString());
            var (status, refused) = await Call("/api/collection/state", build: "32");
            Assert.Equal(426, status);
            Assert.Equal("UPDATE_REQUIRED", refused.GetProperty("code").GetString());
        }

        [Fact]
        public async Task TakenEmailOrNameIsRefused()
        {
            await SignUp("Taken");
            Assert.Equal(422, (await Call("/auth/v1/signup", Body(new { email = "TAKEN@example.invalid", password = "x", data = new { username = "Other" } }))).status);
            Assert.Equal(422, (await Call("/auth/v1/signup", Body(new { email = "new@example.invalid", password = "x", data = new { username = "taken" } }))).status);
        }

        [Fact]
        public async Task RefreshTokenWorksOnce()
        {
            var (_, refresh, _) = await SignUp("Rotator");
            var next = await Ok("/auth/v1/token?grant_type=refresh_token", Body(new { refresh_token = refresh }));
            Assert.NotEqual(refresh, next.GetProperty("refresh_token").GetString());
            Assert.Equal(400, (await Call("/auth/v1/token?grant_type=refresh_token", Body(new { refresh_token = refresh }))).status);
        }

        [Fact]
        public async Task RecoveryCodeFromTheConsoleSetsANewPassword()
        {
            await SignUp("Forgetful");
            var console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try { await Ok("/auth/v1/recover", Body(new { email = "forgetful@example.invalid" })); }
            finally { Console.SetOut(console); }
            string code = printed.ToString().Trim().Split(' ').Last();
            var verified = await Ok("/auth/v1/verify", Body(new { type = "recovery", email = "forgetful@example.invalid", token = code }));
            await Ok("/auth/v1/user", Body(new { password = "new-secret" }), verified.GetProperty("access_token").GetString());
            await Ok("/auth/v1/token?grant_type=password", Body(new { email = "forgetful@example.invalid", password = "new-secret" }));
            Assert.Equal(403, (await Call("/auth/v1/verify", Body(new { type = "recovery", email = "forgetful@example.invalid", token = code }))).status);
        }

        [Fact]
        public async Task StarterPickGivesItsDeckAndGoldOnce()
        {
            string access = await Starter("Recruit");
            var snapshot = await Ok("/api/collection/state", null, access);
            var deck = snapshot.GetProperty("decks").GetProperty("decks")[0];
            Assert.Equal(40, deck.GetProperty("cards").EnumerateObject().Sum(e => e.Value.GetInt32()));
            Assert.True(snapshot.GetProperty("deckValidity").GetProperty(deck.GetProperty("id").GetString()).GetProperty("playable").GetBoolean());
            Assert.Equal(1000, Gold(snapshot));
            Assert.Equal(409, (await Call("/api/collection/starter", Body(new { starter = "arcane" }), access)).status);
        }

        [Fact]
        public async Task CollectionStateWaitsForSetup()
        {
            var (access, _, _) = await SignUp("Newcomer");
            Assert.Equal(428, (await Call("/api/collection/state", null, access)).status);
        }

        [Fact]
        public async Task DailyBoardResetsAtMidnight()
        {
            string access = await Starter("Nightly");
            var today = new DateTimeOffset(2026, 12, 10, 23, 0, 0, TimeSpan.Zero);
            state.Clock = () => today;
            var board = await Ok("/api/collection/daily", null, access);
            Assert.Equal(new DateTimeOffset(2026, 12, 11, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), board.GetProperty("resetAt").GetInt64());
            await Ok("/api/collection/daily-claim", Body(new { day = "2026-12-10", kind = "login" }), access);
            state.Clock = () => today.AddHours(2);
            var next = await Ok("/api/collection/daily", null, access);
            Assert.Equal("2026-12-11", next.GetProperty("day").GetString());
            Assert.False(next.GetProperty("reward").GetProperty("claimed").GetBoolean());
            Assert.Equal(2, next.GetProperty("reward").GetProperty("cycleDay").GetInt32());
            Assert.Equal(409, (await Call("/api/collection/daily-claim", Body(new { day = "2026-12-10", kind = "login" }), access)).status);
        }

        [Fact]
        public async Task FinishedTrainingAwardsOnceAndUnlocksByLevel()
        {
            string access = await Starter("Cadet");
            foreach (var (from, to) in new[] { (0, 1), (1, 5), (5, 6) }) await Ok("/rest/v1/rpc/valrerex_my_intro", Body(new { from, to }), access);
            var first = await Ok("/api/players/commander", "{\"training\":true}", access);
            Assert.Equal(100, first.GetProperty("tutorial").GetProperty("amount").GetInt32());
            var again = await Ok("/api/players/commander", "{\"training\":true}", access);
            Assert.Equal(100, again.GetProperty("xp").GetInt32());
            Assert.Equal(2, again.GetProperty("level").GetInt32());
            Assert.Equal("special-delivery", (await Ok("/api/players/commander", "{\"avatar\":\"special-delivery\"}", access)).GetProperty("avatar").GetString());
            Assert.Equal(403, (await Call("/api/players/commander", "{\"avatar\":\"pebble-pup\"}", access)).status);
        }

        [Fact]
        public async Task BugReportIsKeptOncePerKey()
        {
            string access = await Starter("Reporter");
            string report = Body(new { key = "r1", category = "Gameplay", body = "A card did not move.", context = "Practice · round 3" });
            await Ok("/api/staff/report", report, access);
            await Ok("/api/staff/report", report, access);
            Assert.Equal("A card did not move.", state.Reports.Single().Body);
        }

        /// <summary>
        /// The game's roster beside a rival of the Normal level, so a practice match can be played
        /// and replayed with the game's own rules.
        /// </summary>
        static string GameCards()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Resources", "Roster.json"))) dir = dir.Parent;
            string folder = Path.Combine(Path.GetTempPath(), "valrerex-service-practice");
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "Roster.json", "Cosmic.json" }) File.Copy(Path.Combine(dir.FullName, "Resources", file), Path.Combine(folder, file), true);
            var units = JsonSerializer.Deserialize<Roster>(File.ReadAllText(Path.Combine(folder, "Roster.json")), new JsonSerializerOptions { IncludeFields = true }).cards
                .Where(c => c.setName == "Age of Conquest" && !c.IsSpell && !c.unique).Take(14).SelectMany(c => Enumerable.Repeat(c.name, 3)).Take(40).ToArray();
            File.WriteAllText(Path.Combine(folder, "Opponents28.json"), JsonSerializer.Serialize(new { items = new[] { new { id = "sparring", name = "Sparring Partner", level = 2, names = units, variants = units.Select(n => new string(n.Where(char.IsLetterOrDigit).ToArray())).ToArray() } } }));
            return folder;
        }

        [Fact]
        public async Task AccountPracticeFinishAwardsTheReplayedResult()
        {
            await DisposeAsync();
            string folder = GameCards();
            await Restart(folder);
            var account = await Player("Practitioner");
            Card[] roster = Cards(folder);
            var book = await account.ReadDecks(roster, null, default);
            string json = PracticeOpening.DeckPayload(book.Selected.Cards).Insert(1, "\"mulligan\":true,\"clearsTerrain\":true,\"difficulty\":\"" + PracticeDifficulty.Normal + "\",");
            var ticket = JsonUtility.FromJson<PracticeTicket>(await account.PracticeDaily("start", json, default));
            Assert.Equal("sparring", ticket.opponentId);
            // The client's side, as the battle scene builds and plays it: the player deploys what the Tactician picks, the rival likewise.
            var byName = roster.ToDictionary(c => c.name);
            var deck = book.Selected.Cards.OrderBy(c => c.variantId, StringComparer.Ordinal).ToArray();
            var rival = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "Opponents28.json"))).RootElement.GetProperty("items")[0];
            var rivalDeck = rival.GetProperty("names").EnumerateArray().Select((n, i) => { var c = byName[n.GetString()].Copy(); c.variantId = rival.GetProperty("variants")[i].GetString(); return c; }).ToArray();
            var match = new Battle(roster, ticket.seed, false, ticket.first, deck, PracticeDifficulty.Normal, rivalDeck) { StrategyLevel = 3, LegacyTerrain = false };
            match.ExchangeOpening(0, match.ComputerExchange(1));
            var played = new PracticeSubmission { id = ticket.id };
            for (int turn = 0; match.Winner < 0 && turn < 400; turn++)
            {
                int side = match.Side;
                while (match.Winner < 0 && Tactician.Choose(match, out int index, out int tile) && (side == 1 || !match.Hands[0][index].IsSpell) && match.Play(index, tile))
                    if (side == 0) played.moves.Add(new PracticeAction { kind = "play", index = index, tile = tile });
                if (match.Winner >= 0) break;
                int[] overflow = match.Overflow();
                Assert.True(match.EndTurn(overflow));
                if (side == 0) played.moves.Add(new PracticeAction { kind = "end", discard = overflow });
            }
            Assert.True(match.Winner >= 0);
            long gold = book.Gold.Value;
            var half = new PracticeSubmission { id = ticket.id, moves = played.moves.Take(played.moves.Count / 2).ToList() };
            Assert.Equal(422, (await Assert.ThrowsAsync<AccountError>(() => account.PracticeDaily("finish", JsonUtility.ToJson(half), default))).Status);
            var award = JsonUtility.FromJson<PracticeReceipt>(await account.PracticeDaily("finish", JsonUtility.ToJson(played), default)).award;
            Assert.Equal(match.Winner == 0, award.won);
            Assert.Equal(match.Winner == 0 ? 120 : 60, award.amount);
            Assert.Equal(gold + award.gold, (await account.ReadDecks(roster, null, default)).Gold);
        }

        [Fact]
        public async Task PracticeTicketAndForfeitAreRecorded()
        {
            string access = await Starter("Trainee");
            var ticket = await Ok("/api/collection/practice-start", "{\"mulligan\":true,\"clearsTerrain\":true,\"difficulty\":\"Normal\",\"cards\":{\"VanguardA\":3}}", access);
            string id = ticket.GetProperty("id").GetString();
            Assert.True(ticket.GetProperty("mulligan").GetBoolean() && ticket.GetProperty("canForfeit").GetBoolean());
            string finish = Body(new { forfeit = true, openingMask = 0, id, moves = new[] { new { kind = "play", index = 0, tile = 8 }, new { kind = "end", index = -1, tile = -1 } } });
            var receipt = await Ok("/api/collection/practice-finish", finish, access);
            Assert.False(receipt.TryGetProperty("award", out _));
            var rows = (await Ok("/api/collection/career?offset=0&limit=11", null, access)).GetProperty("rows");
            Assert.Equal("forfeit", rows[0].GetProperty("finish_reason").GetString());
            Assert.False(rows[0].GetProperty("won").GetBoolean());
            await Ok("/api/collection/practice-finish", finish, access);
            Assert.Single((await Ok("/api/collection/career?offset=0&limit=11", null, access)).GetProperty("rows").EnumerateArray());
            Assert.Equal(404, (await Call("/api/collection/practice-finish", Body(new { forfeit = true, id = "unknown" }), access)).status);
        }
    }
}
