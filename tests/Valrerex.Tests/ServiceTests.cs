/*
 * Runs the game's PlayerAccount client against the account service host, started on a new loopback
 * port before each test through xunit's IAsyncLifetime and stopped afterwards. The static
 * PlayerAccount.Address is pointed at that host, so every account a test creates talks to it. The
 * tests cover signing in, saving a deck library with a stale owner value, and a full practice
 * match whose moves are replayed and judged by the service. Card data is written to temp folders
 * that the host reads at start-up.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Service;
using UnityEngine;
using Xunit;

namespace Valrerex.Tests
{
    /// <summary>
    /// The game's account client (PlayerAccount) on its own HTTP transport, with the service
    /// stand-in underneath, started on a free loopback port for each test.
    /// </summary>
    public class ServiceTests : IAsyncLifetime
    {
        /// <summary>
        /// Replaced whenever Restart starts a new host, so DisposeAsync always stops the most
        /// recent one.
        /// </summary>
        WebApplication app;
        string address;

        public async Task InitializeAsync() { await Restart(Roster()); }

        /// <summary>
        /// PlayerAccount.Address is static, so it has to be reset to each newly started host before
        /// any account is made.
        /// </summary>
        async Task Restart(string folder) { (app, address, _) = await ServiceHost.Start(folder); PlayerAccount.Address = address; }
        public async Task DisposeAsync() { await app.StopAsync(); await app.DisposeAsync(); }

        /// <summary>
        /// A fixed temp folder shared by every run, whose roster file is rewritten each time
        /// InitializeAsync runs.
        /// </summary>
        static readonly string Basic = Path.Combine(Path.GetTempPath(), "valrerex-service-tests");

        /// <summary>A roster of 22 base-set cards: six units each of Vanguard, Brawler and Mage, and four spells.</summary>
        static string Roster()
        {
            string folder = Basic;
            Directory.CreateDirectory(folder);
            // Names are the trait plus a letter A to F with costs 1 to 6, and the spells "Spell 0"
            // to "Spell 3" with costs 1 to 4: 18 units and 4 spells.
            var cards = new[] { "Vanguard", "Brawler", "Mage" }.SelectMany(t => Enumerable.Range(0, 6).Select(i => new { name = t + " " + (char)('A' + i), trait = t, cost = i + 1, setName = "Age of Conquest" }))
                .Concat(Enumerable.Range(0, 4).Select(i => new { name = "Spell " + i, trait = "Spell", cost = i + 1, setName = "Age of Conquest" }));
            File.WriteAllText(Path.Combine(folder, "Roster.json"), JsonSerializer.Serialize(new { cards }));
            return folder;
        }

        /// <summary>
        /// IncludeFields is needed because System.Text.Json skips public fields by default, and the
        /// roster is read through Card's fields.
        /// </summary>
        static Card[] Cards(string folder) => JsonSerializer.Deserialize<Roster>(File.ReadAllText(Path.Combine(folder, "Roster.json")), new JsonSerializerOptions { IncludeFields = true }).cards;

        /// <summary>The game's account client on its own HTTP transport: signs up, signs in, and with a starter sets up the collection and takes the iron starter.</summary>
        static async Task<PlayerAccount> Player(string name, bool starter = true)
        {
            var account = new PlayerAccount(null, null);
            // The e-mail is the lower-cased name at example.invalid with a fixed password, so
            // Login below and the tests can rebuild it from the name.
            await account.Register(name, name.ToLowerInvariant() + "@example.invalid", "secret-1", default);
            await account.Login(name.ToLowerInvariant() + "@example.invalid", "secret-1", false, default);
            // Without a starter, the account is left signed up and signed in with no collection.
            if (starter) { await account.SetupCollection(default); await account.PickStarter("iron", default); }
            return account;
        }

        [Fact]
        public async Task AccountWrongPasswordIsRefused()
        {
            var account = await Player("Careful", false);
            var refused = await Assert.ThrowsAsync<AccountError>(() => account.Login("careful@example.invalid", "wrong", false, default));
            // A wrong password gives status 400, and the account also reports that it is not
            // signed in.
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
            // Removing one copy of a card takes the 40-card deck down to 39, which the read-back
            // then reports as an issue.
            Assert.True(workshop.Adjust(workshop.Current.cards.Keys.First(), -1));
            await account.SaveLibrary(book.Owner, workshop.Payload(), default);
            var saved = (await account.ReadDecks(roster, workshop.Current.id, default)).Selected;
            Assert.Equal(39, saved.Count);
            Assert.Equal("Practice requires 40 cards", saved.Issue);
            Assert.True(workshop.Adjust(workshop.Current.cards.Keys.First(), -1));
            // This save reuses book.Owner from the first read, taken before the first save, and
            // the service answers 409.
            Assert.Equal(409, (await Assert.ThrowsAsync<AccountError>(() => account.SaveLibrary(book.Owner, workshop.Payload(), default))).Status);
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
            // Each variant id is the card name with everything but letters and digits removed, so
            // "Stone Wall" would become "StoneWall".
            File.WriteAllText(Path.Combine(folder, "Opponents28.json"), JsonSerializer.Serialize(new { items = new[] { new { id = "sparring", name = "Sparring Partner", level = 2, names = units, variants = units.Select(n => new string(n.Where(char.IsLetterOrDigit).ToArray())).ToArray() } } }));
            return folder;
        }

        [Fact]
        public async Task AccountPracticeFinishAwardsTheReplayedResult()
        {
            // The host started by InitializeAsync is stopped and a new one started on the game's
            // own cards; xunit's closing DisposeAsync then stops the new one.
            await DisposeAsync();
            string folder = GameCards();
            await Restart(folder);
            var account = await Player("Practitioner");
            Card[] roster = Cards(folder);
            var book = await account.ReadDecks(roster, null, default);
            // Inserting at index 1 puts the extra fields just after the payload's opening brace.
            string json = PracticeOpening.DeckPayload(book.Selected.Cards).Insert(1, "\"mulligan\":true,\"clearsTerrain\":true,\"difficulty\":\"" + PracticeDifficulty.Normal + "\",");
            var ticket = JsonUtility.FromJson<PracticeTicket>(await account.PracticeDaily("start", json, default));
            Assert.Equal("sparring", ticket.opponentId);
            // The client's side, as the battle scene builds and plays it: the player deploys what the Tactician picks, the rival likewise.
            var byName = roster.ToDictionary(c => c.name);
            // Sorted by variantId with ordinal comparison, so the deck order does not depend on
            // culture settings.
            var deck = book.Selected.Cards.OrderBy(c => c.variantId, StringComparer.Ordinal).ToArray();
            var rival = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "Opponents28.json"))).RootElement.GetProperty("items")[0];
            // Each rival card is a copy of the roster card given the variant id at the same index
            // in the opponent file.
            var rivalDeck = rival.GetProperty("names").EnumerateArray().Select((n, i) => { var c = byName[n.GetString()].Copy(); c.variantId = rival.GetProperty("variants")[i].GetString(); return c; }).ToArray();
            var match = new Battle(roster, ticket.seed, false, ticket.first, deck, PracticeDifficulty.Normal, rivalDeck) { StrategyLevel = 3, LegacyTerrain = false };
            // The player exchanges no cards, and the computer side's choice comes from
            // ComputerExchange.
            match.ExchangeOpening(0, match.ComputerExchange(1));
            var played = new PracticeSubmission { id = ticket.id };
            for (int turn = 0; match.Winner < 0 && turn < 400; turn++)
            {
                int side = match.Side;
                // Side is captured before playing, and only the player's plays and turn ends are
                // recorded; the player never plays a spell, since spell discards are not part of
                // the recorded moves.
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
            // A submission with only the first half of the moves does not finish the match and is
            // refused with 422.
            Assert.Equal(422, (await Assert.ThrowsAsync<AccountError>(() => account.PracticeDaily("finish", JsonUtility.ToJson(half), default))).Status);
            var award = JsonUtility.FromJson<PracticeReceipt>(await account.PracticeDaily("finish", JsonUtility.ToJson(played), default)).award;
            Assert.Equal(match.Winner == 0, award.won);
            // A win is worth 120 and a loss 60; the gold check then uses award.gold, added to the
            // balance read before the match.
            Assert.Equal(match.Winner == 0 ? 120 : 60, award.amount);
            Assert.Equal(gold + award.gold, (await account.ReadDecks(roster, null, default)).Gold);
        }
    }
}
