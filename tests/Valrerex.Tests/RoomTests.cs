using System;
using System.Collections.Generic;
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
    /// The service stand-in on a free loopback port, with the game's roster and a two-battle
    /// campaign, called the way the game's account client calls it: a read when there is no
    /// body, a post otherwise, the bearer on data routes.
    /// </summary>
    sealed class Stand
    {
        WebApplication app;
        readonly HttpClient http = new HttpClient();
        internal string Address;
        internal ServiceState State;

        static string Folder()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Resources", "Roster.json"))) dir = dir.Parent;
            string folder = Path.Combine(Path.GetTempPath(), "valrerex-service-rooms");
            Directory.CreateDirectory(Path.Combine(folder, "Conquest"));
            foreach (string file in new[] { "Roster.json", "Cosmic.json" }) File.Copy(Path.Combine(dir.FullName, "Resources", file), Path.Combine(folder, file), true);
            File.WriteAllText(Path.Combine(folder, "Conquest", "Campaign.json"),
                "{\"encounters\":[{\"id\":\"trial-1\",\"chapter\":\"Trial\",\"title\":\"First Trial\",\"opponent\":\"Bandit Chief\"},{\"id\":\"trial-2\",\"chapter\":\"Trial\",\"title\":\"Second Trial\",\"opponent\":\"Border Captain\"}]}");
            return folder;
        }

        internal static async Task<Stand> Start()
        {
            var stand = new Stand();
            (stand.app, stand.Address, stand.State) = await ServiceHost.Start(Folder());
            return stand;
        }

        internal async Task Stop() { await app.StopAsync(); await app.DisposeAsync(); }

        internal async Task<(int status, JsonElement reply)> Call(string path, object body = null, string bearer = null)
        {
            using var message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Address + path);
            message.Headers.Add("X-Valrerex-Build", "33");
            if (bearer != null) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            if (body != null) message.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var reply = await http.SendAsync(message);
            string text = await reply.Content.ReadAsStringAsync();
            return ((int)reply.StatusCode, JsonDocument.Parse(text == "" ? "{}" : text).RootElement.Clone());
        }

        internal async Task<JsonElement> Ok(string path, object body = null, string bearer = null)
        {
            var (status, reply) = await Call(path, body, bearer);
            Assert.True(status == 200, path + " answered " + status + ": " + reply);
            return reply;
        }

        /// <summary>Signs up and takes the iron starter: forty cards, one saved deck, 1,000 gold.</summary>
        internal async Task<string> Player(string name)
        {
            string email = name.ToLowerInvariant() + "@example.invalid";
            await Ok("/auth/v1/signup", new { email, password = "secret-1", data = new { username = name } });
            string access = (await Ok("/auth/v1/token?grant_type=password", new { email, password = "secret-1" })).GetProperty("access_token").GetString();
            await Ok("/api/collection/setup", "{}", access);
            await Ok("/api/collection/starter", new { starter = "iron" }, access);
            return access;
        }

        internal async Task<JsonElement> Deck(string access) => (await Ok("/api/collection/state", null, access)).GetProperty("decks").GetProperty("decks")[0];
    }

    public class RoomTests : IAsyncLifetime
    {
        const string Ranked = "/api/ranked/unity/";
        Stand s;

        public async Task InitializeAsync() { s = await Stand.Start(); }
        public async Task DisposeAsync() { await s.Stop(); }

        Task<JsonElement> Room(string code, string access) => s.Ok(Ranked + "rooms/" + code + "/state", null, access);
        Task<(int status, JsonElement reply)> Act(string code, string access, int revision, object move) => s.Call(Ranked + "rooms/" + code + "/action", new { revision, move }, access);
        static int Int(JsonElement e, string name) => e.GetProperty(name).GetInt32();

        /// <summary>Both players join the queue with their decks; the second is paired with the first.</summary>
        async Task<string> Pair(string a, string b)
        {
            Assert.Equal("searching", (await s.Ok(Ranked + "join", new { cards = (await s.Deck(a)).GetProperty("cards") }, a)).GetProperty("status").GetString());
            var matched = await s.Ok(Ranked + "join", new { cards = (await s.Deck(b)).GetProperty("cards") }, b);
            string code = matched.GetProperty("code").GetString();
            Assert.Equal(code, (await s.Ok(Ranked + "status", null, a)).GetProperty("code").GetString());
            return code;
        }

        /// <summary>The opening as the battle scene plays it: ready, keep the hand (locked), reveal seen.</summary>
        async Task Open(string code, params string[] players)
        {
            foreach (string kind in new[] { "openingReady", "openingPick", "openingSeen" })
                foreach (string p in players) Assert.Equal(200, (await Act(code, p, 0, new { kind, index = 0, choice = 1, ward = 1 })).status);
            Assert.Equal("", (await Room(code, players[0])).GetProperty("openingPhase").GetString());
        }

        /// <summary>Every seated player plays the new revision back.</summary>
        async Task Ready(string code, int revision, params string[] players)
        {
            foreach (string p in players) await s.Ok(Ranked + "rooms/" + code + "/action", new { revision, move = new { kind = "ready" } }, p);
        }

        /// <summary>Deploys the first affordable unit in hand on a free tile of the seat's own; null when none goes down.</summary>
        async Task<JsonElement?> Deploy(string code, string access, JsonElement view)
        {
            int seat = Int(view, "seat"), mana = view.GetProperty("mana")[seat].GetInt32();
            var taken = view.GetProperty("units").EnumerateArray().Select(u => Int(u, "tile")).ToHashSet();
            var tiles = Enumerable.Range(0, 98).Where(t => view.GetProperty("tiles")[t].GetInt32() == seat && !taken.Contains(t)).ToArray();
            var hand = view.GetProperty("hand").EnumerateArray().ToArray();
            for (int i = 0; i < hand.Length; i++)
            {
                if (s.State.Catalog.ByVariant[hand[i].GetProperty("variantId").GetString()].IsSpell || Int(hand[i], "effectiveCost") > mana) continue;
                foreach (int tile in tiles.Take(3))
                {
                    var (status, reply) = await Act(code, access, Int(view, "revision"), new { kind = "play", index = i, tile, choice = -1, destination = -1, ward = -1, discard = Array.Empty<int>() });
                    if (status == 200) return reply;
                }
            }
            return null;
        }

        /// <summary>The mover deploys what it can, then ends its turn (discarding down to eight); both players play each revision back.</summary>
        async Task Turn(string code, Dictionary<int, string> seats)
        {
            var view = await Room(code, seats[0]);
            string mover = seats[Int(view, "side")];
            view = await Room(code, mover);
            if (await Deploy(code, mover, view) is JsonElement played) { await Ready(code, Int(played, "revision"), seats.Values.ToArray()); view = await Room(code, mover); }
            if (Int(view, "winner") >= 0) return;
            int count = view.GetProperty("hand").GetArrayLength();
            var (status, ended) = await Act(code, mover, Int(view, "revision"), new { kind = "end", discard = Enumerable.Range(0, Math.Max(0, count - 8)).ToArray() });
            Assert.Equal(200, status);
            await Ready(code, Int(ended, "revision"), seats.Values.ToArray());
        }

        async Task<Dictionary<int, string>> Seats(string code, params string[] players)
        {
            var seats = new Dictionary<int, string>();
            foreach (string p in players) seats[Int(await Room(code, p), "seat")] = p;
            return seats;
        }

        [Fact]
        public async Task PairedPlayersEachMoveAndSeeTheSameBoard()
        {
            string a = await s.Player("Ada"), b = await s.Player("Bram");
            string code = await Pair(a, b);
            await Open(code, a, b);
            var seats = await Seats(code, a, b);
            await Turn(code, seats);
            await Turn(code, seats);
            var (one, two) = (await Room(code, a), await Room(code, b));
            var history = one.GetProperty("history").EnumerateArray().ToArray();
            Assert.All(new[] { 0, 1 }, seat => Assert.Contains(history, e => Int(e, "side") == seat && e.TryGetProperty("card", out _)));
            Assert.Equal(Int(one, "revision"), Int(two, "revision"));
            Assert.Equal(one.GetProperty("tiles").GetRawText(), two.GetProperty("tiles").GetRawText());
            Assert.Equal(one.GetProperty("units").GetRawText(), two.GetProperty("units").GetRawText());
            Assert.NotEqual(one.GetProperty("seat").GetInt32(), two.GetProperty("seat").GetInt32());
            // Each client reads its snapshot into its Battle as the battle scene does, seeing itself as side 0 on the left.
            var pool = s.State.Catalog.Cards.ToDictionary(c => c.name);
            Battle Board(JsonElement view)
            {
                var room = UnityEngine.JsonUtility.FromJson<RankedRoom>(view.GetRawText());
                var board = new Battle(s.State.Catalog.Cards, 0, false, room.first ^ room.seat);
                board.ReadRankedBoard(room, pool);
                return board;
            }
            var (mine, theirs) = (Board(one), Board(two));
            Assert.All(Enumerable.Range(0, 98), t => Assert.Equal(mine.Owner[t], 1 - theirs.Owner[t / 14 * 14 + 13 - t % 14]));
            Assert.Equal(1 - mine.Side, theirs.Side);
            Assert.Equal(one.GetProperty("hand").EnumerateArray().Select(c => c.GetProperty("name").GetString()), mine.Hands[0].Select(c => c.name));
        }

        [Fact]
        public async Task RankedMatchPlaysToItsEndAndIsRecorded()
        {
            string a = await s.Player("Cato"), b = await s.Player("Dara");
            string code = await Pair(a, b);
            await Open(code, a, b);
            var seats = await Seats(code, a, b);
            for (int turns = 0; Int(await Room(code, a), "winner") < 0; turns++)
            {
                Assert.True(turns < 200, "The match did not end.");
                await Turn(code, seats);
            }
            int winner = Int(await Room(code, a), "winner");
            foreach (var (seat, player) in seats)
            {
                var rewards = (await Room(code, player)).GetProperty("rewards");
                Assert.True(rewards.GetProperty("settled").GetBoolean());
                Assert.Equal(seat == winner ? RoomRoutes.WinHonor : -RoomRoutes.LossHonor, Int(rewards, "honorDelta"));
                var receipt = (await s.Ok("/rest/v1/valrerex_ranked_results?select=*&room_code=eq." + code, null, player)).EnumerateArray().Single();
                Assert.Equal(seat == winner ? RoomRoutes.WinHonor : -RoomRoutes.LossHonor, Int(receipt, seat == 0 ? "player_one_delta" : "player_two_delta"));
                Assert.Equal("idle", (await s.Ok(Ranked + "status", null, player)).GetProperty("status").GetString());
            }
        }

        [Fact]
        public async Task IllegalMoveIsRefusedWith422()
        {
            string a = await s.Player("Elin"), b = await s.Player("Fen");
            string code = await Pair(a, b);
            await Open(code, a, b);
            var seats = await Seats(code, a, b);
            var view = await Room(code, seats[0]);
            int mover = Int(view, "side"), revision = Int(view, "revision");
            var mine = await Room(code, seats[mover]);
            int unit = mine.GetProperty("hand").EnumerateArray().ToList().FindIndex(c => !s.State.Catalog.ByVariant[c.GetProperty("variantId").GetString()].IsSpell);
            int enemyTile = Enumerable.Range(0, 98).First(t => mine.GetProperty("tiles")[t].GetInt32() != mover);
            Assert.Equal(422, (await Act(code, seats[mover], revision, new { kind = "play", index = unit, tile = enemyTile, discard = Array.Empty<int>() })).status);
            Assert.Equal(422, (await Act(code, seats[1 - mover], revision, new { kind = "end", discard = Array.Empty<int>() })).status);
            var after = await Room(code, seats[mover]);
            Assert.Equal(revision, Int(after, "revision"));
            Assert.Equal(mine.GetProperty("hand").GetRawText(), after.GetProperty("hand").GetRawText());
        }

        [Fact]
        public async Task TurnsLeftToTheClockForfeitByInactivity()
        {
            string a = await s.Player("Gale"), b = await s.Player("Hale");
            string code = await Pair(a, b);
            await Open(code, a, b);
            var seats = await Seats(code, a, b);
            int first = Int(await Room(code, a), "first");
            var start = s.State.Now;
            for (int minute = 1; Int(await Room(code, a), "winner") < 0; minute++)
            {
                Assert.True(minute < 10, "No one was forfeited.");
                s.State.Clock = () => start.AddSeconds(minute * 90);
            }
            var end = await Room(code, seats[first]);
            Assert.Equal("inactivity", end.GetProperty("reason").GetString());
            Assert.Equal(1 - first, Int(end, "winner"));
            Assert.Equal(5, Int(end, "revision"));
            Assert.Equal(0, Int(end.GetProperty("rewards"), "gold"));
        }

        /// <summary>Starts the story and the next battle with the player's deck, and plays the opening.</summary>
        async Task<string> Conquer(string access, string encounter)
        {
            await s.Ok(Ranked + "conquest/story", "{\"expectedRun\":1}", access);
            var start = await s.Ok(Ranked + "conquest/start", new { deckId = (await s.Deck(access)).GetProperty("id").GetString(), encounter, expectedRun = 1 }, access);
            string code = start.GetProperty("code").GetString();
            var view = await s.Ok(Ranked + "rooms/" + code + "/state?phase=opening", null, access);
            Assert.Equal("Bandit Chief", view.GetProperty("players")[1].GetString());
            await Open(code, access);
            return code;
        }

        /// <summary>Plays each revision back and reads the room until it is the player's turn again or the match is over.</summary>
        async Task<JsonElement> RivalPlays(string code, string access, List<int> seen)
        {
            var view = await Room(code, access);
            while (Int(view, "side") != 0 && Int(view, "winner") < 0)
            {
                await Ready(code, Int(view, "revision"), access);
                var next = await Room(code, access);
                Assert.Equal(Int(view, "revision") + 1, Int(next, "revision"));
                seen.Add(Int(next, "revision"));
                view = next;
            }
            return view;
        }

        [Fact]
        public async Task ConquestRivalAnswersTheEndOfTurnWithItsMoves()
        {
            string access = await s.Player("Iona");
            string code = await Conquer(access, "trial-1");
            var seen = new List<int>();
            var view = await RivalPlays(code, access, seen);
            var (status, ended) = await Act(code, access, Int(view, "revision"), new { kind = "end", discard = Enumerable.Range(0, Math.Max(0, view.GetProperty("hand").GetArrayLength() - 8)).ToArray() });
            Assert.Equal(200, status);
            Assert.Equal(1, Int(ended, "side"));
            seen.Clear();
            view = await RivalPlays(code, access, seen);
            var history = view.GetProperty("history").EnumerateArray().ToArray();
            var rival = history.Where(e => seen.Contains(Int(e, "revision"))).ToArray();
            Assert.NotEmpty(rival);
            Assert.All(rival, e => Assert.Equal(1, Int(e, "side")));
            Assert.True(rival.Last().GetProperty("ended").GetBoolean());
            Assert.Equal(0, Int(view, "side"));
        }

        [Fact]
        public async Task ConquestBattlePlayedToItsEndAdvancesTheStoryOnlyOnAWin()
        {
            string access = await s.Player("Jory");
            string code = await Conquer(access, "trial-1");
            var view = await RivalPlays(code, access, new List<int>());
            for (int turns = 0; Int(view, "winner") < 0; turns++)
            {
                Assert.True(turns < 200, "The battle did not end.");
                if (await Deploy(code, access, view) is JsonElement played) await Ready(code, Int(played, "revision"), access);
                view = await Room(code, access);
                if (Int(view, "winner") >= 0) break;
                var (status, _) = await Act(code, access, Int(view, "revision"), new { kind = "end", discard = Enumerable.Range(0, Math.Max(0, view.GetProperty("hand").GetArrayLength() - 8)).ToArray() });
                Assert.Equal(200, status);
                view = await RivalPlays(code, access, new List<int>());
            }
            bool won = Int(view, "winner") == 0;
            var story = (await s.Ok(Ranked + "conquest/state", null, access)).GetProperty("story");
            Assert.Equal(won ? 1 : 0, Int(story, "cleared"));
            Assert.Equal(won ? Conquest.Gold(0) : 0, Int(view.GetProperty("rewards"), "gold"));
            var (again, _) = await s.Call(Ranked + "conquest/start", new { deckId = (await s.Deck(access)).GetProperty("id").GetString(), encounter = "trial-1", expectedRun = 1 }, access);
            Assert.Equal(won ? 409 : 200, again);
        }
    }
}
