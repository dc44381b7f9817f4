using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Service;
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

        public async Task InitializeAsync() { (app, address, state) = await ServiceHost.Start(Roster()); }
        public async Task DisposeAsync() { await app.StopAsync(); await app.DisposeAsync(); }

        /// <summary>A roster of 22 base-set cards: six units each of Vanguard, Brawler and Mage, and four spells.</summary>
        static string Roster()
        {
            string folder = Path.Combine(Path.GetTempPath(), "valrerex-service-tests");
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
        public async Task SignUpThenSignInReadsTheProfile()
        {
            var (access, _, id) = await SignUp("Commander_1");
            var rows = await Ok("/rest/v1/player_profiles?select=id,username,role&id=eq." + id, null, access);
            Assert.Equal("Commander_1", rows[0].GetProperty("username").GetString());
            Assert.Equal("player", rows[0].GetProperty("role").GetString());
        }

        [Fact]
        public async Task TakenEmailOrNameIsRefused()
        {
            await SignUp("Taken");
            Assert.Equal(422, (await Call("/auth/v1/signup", Body(new { email = "TAKEN@example.invalid", password = "x", data = new { username = "Other" } }))).status);
            Assert.Equal(422, (await Call("/auth/v1/signup", Body(new { email = "new@example.invalid", password = "x", data = new { username = "taken" } }))).status);
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            await SignUp("Careful");
            var (status, reply) = await Call("/auth/v1/token?grant_type=password", Body(new { email = "careful@example.invalid", password = "wrong" }));
            Assert.Equal(400, status);
            Assert.False(reply.TryGetProperty("access_token", out _));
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
        public async Task SavedDeckIsReadBackAndAStaleSaveRefused()
        {
            string access = await Starter("Builder");
            var before = await Ok("/api/collection/state", null, access);
            int revision = before.GetProperty("revision").GetInt32();
            string save(int rev, string key, string name) => Body(new { key, revision = rev, decks = new { default_id = "d1", active = "d1",
                decks = new[] { new { id = "d1", name, cards = new System.Collections.Generic.Dictionary<string, int> { ["VanguardA"] = 3, ["MageA"] = 2 } } } } });
            await Ok("/api/collection/decks", save(revision, "k1", "Front line"), access);
            var after = await Ok("/api/collection/state", null, access);
            var row = after.GetProperty("decks").GetProperty("decks").EnumerateArray().Single();
            Assert.Equal("Front line", row.GetProperty("name").GetString());
            Assert.Equal(3, row.GetProperty("cards").GetProperty("VanguardA").GetInt32());
            Assert.Equal(409, (await Call("/api/collection/decks", save(revision, "k2", "Stale"), access)).status);
        }

        [Fact]
        public async Task DailyClaimChangesTheWalletOnce()
        {
            string access = await Starter("Daily");
            var board = await Ok("/api/collection/daily", null, access);
            string day = board.GetProperty("day").GetString();
            int value = board.GetProperty("reward").GetProperty("value").GetInt32();
            var claimed = await Ok("/api/collection/daily-claim", Body(new { day, kind = "login" }), access);
            Assert.True(claimed.GetProperty("reward").GetProperty("claimed").GetBoolean());
            Assert.Equal(409, (await Call("/api/collection/daily-claim", Body(new { day, kind = "login" }), access)).status);
            Assert.Equal(1000 + value, Gold(await Ok("/api/collection/state", null, access)));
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
        public async Task PracticeFinishAwardsTheReplayedResult()
        {
            await DisposeAsync();
            string folder = GameCards();
            (app, address, state) = await ServiceHost.Start(folder);
            string access = await Starter("Practitioner");
            var cards = (await Ok("/api/collection/state", null, access)).GetProperty("decks").GetProperty("decks")[0].GetProperty("cards");
            var ticket = await Ok("/api/collection/practice-start", "{\"mulligan\":true,\"clearsTerrain\":true,\"difficulty\":\"Normal\",\"cards\":" + cards.GetRawText() + "}", access);
            Assert.Equal("sparring", ticket.GetProperty("opponentId").GetString());
            // The client's side, as the battle scene builds and plays it: the player deploys what the Tactician picks, the rival likewise.
            var options = new JsonSerializerOptions { IncludeFields = true };
            var roster = JsonSerializer.Deserialize<Roster>(File.ReadAllText(Path.Combine(folder, "Roster.json")), options).cards;
            var byName = roster.ToDictionary(c => c.name);
            var deck = cards.EnumerateObject().OrderBy(e => e.Name, StringComparer.Ordinal).SelectMany(e =>
            {
                var edition = byName.Values.First(c => new string(c.name.Where(char.IsLetterOrDigit).ToArray()) == e.Name.Split("__")[0]).Copy();
                edition.variantId = e.Name;
                return Enumerable.Repeat(edition, e.Value.GetInt32());
            }).ToArray();
            var rival = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "Opponents28.json"))).RootElement.GetProperty("items")[0];
            var rivalDeck = rival.GetProperty("names").EnumerateArray().Select((n, i) => { var c = byName[n.GetString()].Copy(); c.variantId = rival.GetProperty("variants")[i].GetString(); return c; }).ToArray();
            var match = new Battle(roster, ticket.GetProperty("seed").GetInt32(), false, ticket.GetProperty("first").GetInt32(), deck, PracticeDifficulty.Normal, rivalDeck) { StrategyLevel = 3, LegacyTerrain = false };
            match.ExchangeOpening(0, match.ComputerExchange(1));
            var moves = new System.Collections.Generic.List<object>();
            for (int turn = 0; match.Winner < 0 && turn < 400; turn++)
            {
                int side = match.Side;
                while (match.Winner < 0 && Tactician.Choose(match, out int index, out int tile) && (side == 1 || !match.Hands[0][index].IsSpell) && match.Play(index, tile))
                    if (side == 0) moves.Add(new { kind = "play", index, tile, choice = -1, destination = -1, ward = -1 });
                if (match.Winner >= 0) break;
                int[] overflow = match.Overflow();
                Assert.True(match.EndTurn(overflow));
                if (side == 0) moves.Add(new { kind = "end", discard = overflow, index = -1, tile = -1, choice = -1, destination = -1, ward = -1 });
            }
            Assert.True(match.Winner >= 0);
            long gold = Gold(await Ok("/api/collection/state", null, access));
            string finish(object played) => Body(new { forfeit = false, openingMask = 0, id = ticket.GetProperty("id").GetString(), moves = played });
            Assert.Equal(422, (await Call("/api/collection/practice-finish", finish(moves.Take(moves.Count / 2)), access)).status);
            var award = (await Ok("/api/collection/practice-finish", finish(moves), access)).GetProperty("award");
            Assert.Equal(match.Winner == 0, award.GetProperty("won").GetBoolean());
            Assert.Equal(match.Winner == 0 ? 120 : 60, award.GetProperty("amount").GetInt32());
            Assert.Equal(gold + award.GetProperty("gold").GetInt32(), Gold(await Ok("/api/collection/state", null, access)));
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
