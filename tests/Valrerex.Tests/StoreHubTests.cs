using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Valrerex.Tests
{
    /// <summary>The community hub and the store of the service stand-in, called as the menu calls them.</summary>
    public class StoreHubTests : IAsyncLifetime
    {
        Stand s;

        public async Task InitializeAsync() { s = await Stand.Start(); }
        public async Task DisposeAsync() { await s.Stop(); }

        /// <summary>A hub request as the menu's Ask sends it: every field, strings left empty.</summary>
        Task<(int status, JsonElement reply)> Hub(string access, string op, string name = "", string id = "", string deck = "", bool value = false, bool listed = false,
            object give = null, object take = null, int giveGold = 0, int takeGold = 0, int version = 0, bool auto = false, string key = null)
            => s.Call("/api/social", new
            {
                op, key = key ?? Guid.NewGuid().ToString("N"), name, id, title = "Shared", notes = "", deck, cover = "", @ref = "", activity = "Community",
                value, listed, auto, seat = 0, page = 1, version, fee = 0, giveGold, takeGold, give = give ?? Array.Empty<object>(), take = take ?? Array.Empty<object>(), localDecks = Array.Empty<object>()
            }, access);

        async Task<JsonElement> HubOk(string access, string op, string name = "", string id = "", string deck = "", bool value = false, bool listed = false,
            object give = null, object take = null, int giveGold = 0, int takeGold = 0, int version = 0, bool auto = false)
        {
            var (status, reply) = await Hub(access, op, name, id, deck, value, listed, give, take, giveGold, takeGold, version, auto);
            Assert.True(status == 200, op + " answered " + status + ": " + reply);
            return reply;
        }

        static string Status(JsonElement hub, string name) => hub.GetProperty("friends").EnumerateArray().FirstOrDefault(f => f.GetProperty("name").GetString() == name) is var f && f.ValueKind == JsonValueKind.Object ? f.GetProperty("status").GetString() : null;

        async Task<JsonElement> Collection(string access) => await s.Ok("/api/collection/state", null, access);
        static int Owned(JsonElement state, string id) => state.GetProperty("inventory").TryGetProperty(id, out var n) ? n.GetInt32() : 0;
        static long Gold(JsonElement state) => state.GetProperty("wallet").GetProperty("gold").GetInt64();

        [Fact]
        public async Task FriendRequestOnceConfirmedShowsBothOnlineAsFriends()
        {
            string a = await s.Player("Kit"), b = await s.Player("Lux");
            Assert.Equal("sent", Status(await HubOk(a, "add", "lux"), "Lux"));
            Assert.Equal("received", Status(await HubOk(b, "pulse"), "Kit"));
            await HubOk(b, "confirm", "Kit");
            var friends = await HubOk(a, "pulse");
            var lux = friends.GetProperty("friends").EnumerateArray().Single();
            Assert.Equal("friends", lux.GetProperty("status").GetString());
            Assert.True(lux.GetProperty("online").GetBoolean());
            Assert.Equal("Community", lux.GetProperty("activity").GetString());
            await HubOk(b, "block", "Kit");
            Assert.Null(Status(await HubOk(a, "pulse"), "Lux"));
            Assert.Equal(403, (await Hub(a, "add", "Lux")).status);
        }

        [Fact]
        public async Task PrivateDeckIsReadByItsCodeOnly()
        {
            string a = await s.Player("Mira"), b = await s.Player("Nox");
            string deck = (await s.Deck(a)).GetProperty("id").GetString();
            string slug = (await HubOk(a, "share", deck: deck, listed: false)).GetProperty("slug").GetString();
            Assert.Empty((await HubOk(b, "decks")).GetProperty("items").EnumerateArray());
            var shared = (await HubOk(b, "read", id: slug)).GetProperty("result");
            Assert.Equal("Mira", shared.GetProperty("author").GetString());
            Assert.Equal(40, shared.GetProperty("cards").EnumerateArray().Sum(p => p.GetProperty("n").GetInt32()));
            Assert.Equal(1, (await HubOk(b, "liked", id: slug, value: true)).GetProperty("result").GetProperty("likes").GetInt32());
            Assert.Equal(404, (await Hub(b, "read", id: Guid.NewGuid().ToString())).status);
        }

        [Fact]
        public async Task TradeMovesItsCardsAndGold()
        {
            string a = await s.Player("Orla"), b = await s.Player("Pike");
            await HubOk(a, "add", "Pike");
            await HubOk(b, "confirm", "Orla");
            // Both start with the same starter: Pike opens an Elemental Shift pack for a card Orla lacks.
            string pack = (await s.Ok("/api/collection/pack", new { key = "p", tier = "element", currency = "gold", quote = "100-10" }, b)).GetProperty("packs")[0].GetProperty("id").GetString();
            await s.Ok("/api/collection/open-pack", new { id = pack }, b);
            await s.Ok("/api/collection/collect-pack", new { id = pack }, b);
            var (mine, theirs) = (await Collection(a), await Collection(b));
            string give = mine.GetProperty("inventory").EnumerateObject().First().Name;
            string take = theirs.GetProperty("inventory").EnumerateObject().First(e => Owned(mine, e.Name) == 0).Name;
            var pieces = new { give = new[] { new { id = give, n = 1, owned = 0 } }, take = new[] { new { id = take, n = 1, owned = 0 } } };
            var quote = await HubOk(a, "quote", "Pike", give: pieces.give, take: pieces.take, auto: true);
            var post = await HubOk(a, "post", "Pike", give: pieces.give, take: pieces.take, giveGold: quote.GetProperty("giveGold").GetInt32(), takeGold: quote.GetProperty("takeGold").GetInt32());
            var listing = post.GetProperty("result");
            Assert.Equal(1, (await Collection(a)).GetProperty("reserved").GetProperty(give).GetInt32());
            Assert.Equal("trade", (await HubOk(b, "pulse")).GetProperty("notices").EnumerateArray().Last().GetProperty("kind").GetString());
            await HubOk(b, "accept", id: listing.GetProperty("id").GetString(), version: listing.GetProperty("version").GetInt32());
            var (mineAfter, theirsAfter) = (await Collection(a), await Collection(b));
            int fee = listing.GetProperty("fee").GetInt32(), paid = listing.GetProperty("giveGold").GetInt32() - listing.GetProperty("takeGold").GetInt32();
            Assert.Equal(Owned(mine, give) - 1, Owned(mineAfter, give));
            Assert.Equal(1, Owned(mineAfter, take));
            Assert.Equal(Owned(theirs, give) + 1, Owned(theirsAfter, give));
            Assert.Equal(Owned(theirs, take) - 1, Owned(theirsAfter, take));
            Assert.Equal(Gold(mine) - fee - paid, Gold(mineAfter));
            Assert.Equal(Gold(theirs) + paid, Gold(theirsAfter));
            Assert.False(mineAfter.GetProperty("reserved").TryGetProperty(give, out _));
        }

        [Fact]
        public async Task PackBoughtWithTooLittleGoldIsRefused()
        {
            string a = await s.Player("Quin");
            var order = new { key = "", tier = "valrerex", starter = "valrerex", bundle = "valrerex", currency = "gold", name = "", id = "", quote = "400-40" };
            for (int i = 0; i < 2; i++) await s.Ok("/api/collection/pack", order with { key = "pack-" + i }, a);
            var (status, _) = await s.Call("/api/collection/pack", order with { key = "pack-2" }, a);
            Assert.Equal(402, status);
            var wallet = await s.Ok("/api/payments/wallet", null, a);
            Assert.Equal(1000 - 2 * 400, wallet.GetProperty("wallet").GetProperty("gold").GetInt64());
            Assert.Equal(12, (await s.Ok("/api/collection/inventory", null, a)).GetProperty("packs").GetArrayLength());
        }

        [Fact]
        public async Task OpenedPackAddsItsTenCardsWhenCollected()
        {
            string a = await s.Player("Rue");
            var bought = await s.Ok("/api/collection/pack", new { key = "one", tier = "element", currency = "gold", quote = "100-10" }, a);
            string pack = bought.GetProperty("packs")[0].GetProperty("id").GetString();
            int before = (await Collection(a)).GetProperty("inventory").EnumerateObject().Sum(e => e.Value.GetInt32());
            var cards = (await s.Ok("/api/collection/open-pack", new { id = pack }, a)).GetProperty("pack").GetProperty("cards").EnumerateArray().Select(c => c.GetString()).ToArray();
            Assert.Equal(10, cards.Length);
            Assert.All(cards, c => Assert.Equal("Elemental Shift", s.State.Catalog.ByVariant[c].setName));
            await s.Ok("/api/collection/collect-pack", new { id = pack }, a);
            var after = await Collection(a);
            Assert.Equal(before + 10, after.GetProperty("inventory").EnumerateObject().Sum(e => e.Value.GetInt32()));
            Assert.Empty((await s.Ok("/api/collection/inventory", null, a)).GetProperty("packs").EnumerateArray());
        }

        [Fact]
        public async Task GemCheckoutStaysUnpaid()
        {
            string a = await s.Player("Sly");
            var opened = (await s.Ok("/api/payments/checkout", new { key = "gems", bundle = "gems-650", currency = "usd" }, a)).GetProperty("checkout");
            string id = opened.GetProperty("id").GetString();
            var confirmed = await s.Ok("/api/payments/confirm", new { id }, a);
            Assert.Equal("pending", confirmed.GetProperty("checkout").GetProperty("status").GetString());
            Assert.False(confirmed.GetProperty("checkout").GetProperty("credited").GetBoolean());
            Assert.Equal(0, confirmed.GetProperty("wallet").GetProperty("gems").GetInt64());
            Assert.Equal(409, (await s.Call("/api/payments/checkout", new { key = "more", bundle = "gems-120", currency = "usd" }, a)).status);
            Assert.Equal("canceled", (await s.Ok("/api/payments/cancel", new { id }, a)).GetProperty("checkout").GetProperty("status").GetString());
            Assert.False((await s.Ok("/api/payments/wallet", null, a)).TryGetProperty("pending", out _));
        }
    }
}
