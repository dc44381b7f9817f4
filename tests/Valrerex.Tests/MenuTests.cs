/*
 * Drives the main menu end to end. Each test starts a service on loopback, boots a player run
 * against it, then signs in and clicks through pages, checking the result on screen and in the
 * account state or on the service. InitializeAsync clears the static hand-offs a previous test may
 * have left, points PlayerAccount at the new address and waits for the sign-in form. DisposeAsync
 * stops the service, resets the loop and clears those statics again. Until pumps frames until a
 * condition holds, Click and Fill locate controls in the last drawn frame and queue events, and
 * Post calls the service directly to set up other players or check what the menu sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Service;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Valrerex.Tests
{
    /// <summary>
    /// The main menu as the host runs it: the PracticeMenu scene built from the host's scene table
    /// and woken through the engine loop, clicks and keys queued through the GUI stand-in the way
    /// the host's typed commands queue them, and the service stand-in on a free loopback port.
    /// </summary>
    public class MenuTests : IAsyncLifetime
    {
        /// <summary>
        /// Every account made here shares this one password, so SignIn can log in any player that
        /// Player created.
        /// </summary>
        const string Password = "secret-pass-1";
        WebApplication service;
        string address;
        readonly HttpClient http = new HttpClient();

        public async Task InitializeAsync()
        {
            // The engine's loop context takes over this thread below, so nothing here may await
            // after it: the service is started first, and called from the pool afterwards.
            (service, address, _) = await ServiceHost.Start(Folder("Resources")).ConfigureAwait(false);
            // This is set before Boot so that the account code of this run talks to this test's
            // service.
            PlayerAccount.Address = address;
            // These statics carry choices from the menu into a battle across scenes; clearing them
            // stops an earlier test's practice or ranked state from steering this menu.
            PracticeOpening.PracticeStart = null;
            PracticeOpening.PracticeDeck = null;
            PracticeOpening.PlayAgain = PracticeOpening.ReturnToFriends = PracticeOpening.ReturnToRanked = false;
            PracticeOpening.CampaignReturn = null;
            RankedRoom.Current = null;
            // Started as the host starts a player's run: its scene table, hooks and first scene.
            Assert.True(global::Player.Program.Boot(new[] { "-persistentDataPath", Path.Combine(Path.GetTempPath(), "Valrerex-menu-" + Guid.NewGuid().ToString("N")) }));
            Until(() => Shows("Log In"), "the sign-in form");
        }

        public async Task DisposeAsync()
        {
            await service.StopAsync().ConfigureAwait(false);
            await service.DisposeAsync().ConfigureAwait(false);
            EngineLoop.Reset();
            // What a menu hands a battle outlives the menu: a room or a practice deck is left to
            // nobody else.
            RankedRoom.Current = null;
            PracticeOpening.PracticeStart = null;
            PracticeOpening.PracticeDeck = null;
            // Difficulty is put back to Normal so that a choice such as Hard, picked in the
            // practice test, does not carry over to the next test.
            PracticeOpening.Difficulty = PracticeDifficulty.Normal;
        }

        static string Folder(string name)
        {
            // Walks up from the test binary folder until it finds a folder with this name that
            // holds a Conquest subfolder; if it reaches the root without a match, it throws.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, name, "Conquest"))) return Path.Combine(dir.FullName, name);
            throw new DirectoryNotFoundException(name);
        }

        /// <summary>
        /// This is null until a session exists, which is why the timeout message reads it with ?.
        /// </summary>
        static AccountSession Account => AccountSession.ResultSession;

        /// <summary>
        /// Frames of 50 ms until done holds; the service answers on its own threads, so each frame
        /// also gives it a moment.
        /// </summary>
        static void Until(Func<bool> done, string what, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // The time check comes before each frame, so a condition that already holds
                // returns without running a frame; on timeout the message adds the account's busy
                // flag and status and every record of the last frame.
                if (clock.Elapsed.TotalSeconds > seconds)
                    throw new Xunit.Sdk.XunitException("Timed out waiting for " + what + " (account busy " + Account?.Busy + ", status " + Account?.Status
                        + "). Last frame:\n" + string.Join("\n", GUIFrame.LastFrame));
                EngineLoop.Frame(.05f);
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Only enabled records of the last drawn frame count, and a substring match is enough.
        /// </summary>
        static bool Shows(string text) => GUIFrame.LastFrame.Any(r => r.enabled && r.text.Contains(text));

        /// <summary>
        /// Like the host's "click TEXT": the first enabled control showing the text, or the first
        /// such label over an enabled button, once there is one; pressed in one frame and released
        /// in the next.
        /// </summary>
        static void Click(string text, Func<GUIRecord, bool> where = null)
        {
            GUIRecord target = null;
            // Target is searched again on every frame until a match appears; its rect's centre
            // then becomes the click point.
            Until(() => (target = Target(text, where)) != null, "\"" + text + "\" to click");
            Click(target.rect.center);
        }

        static GUIRecord Target(string text, Func<GUIRecord, bool> where)
        {
            foreach (var r in GUIFrame.LastFrame.Where(r => r.enabled && r.text.Contains(text) && (where == null || where(r))))
            {
                // Any control other than a label or a texture is clickable itself; a label or
                // texture counts only if its centre lies inside an enabled button, so clicking
                // text drawn over a button presses that button.
                if (r.kind != "label" && r.kind != "texture") return r;
                if (GUIFrame.LastFrame.Any(b => b.kind == "button" && b.enabled && b.rect.Contains(r.rect.center))) return r;
            }
            return null;
        }

        static void Click(Vector2 at)
        {
            // Press and release go out in separate frames, as an immediate-mode button acts on the
            // release after it has seen the press.
            GUIFrame.Queue(new Event { type = EventType.MouseDown, mousePosition = at, button = 0 });
            EngineLoop.Frame(.05f);
            GUIFrame.Queue(new Event { type = EventType.MouseUp, mousePosition = at, button = 0 });
            EngineLoop.Frame(.05f);
        }

        static void Type(string text)
        {
            // All the keys are queued first and delivered in one frame, to whichever field has
            // focus.
            foreach (char c in text) GUIFrame.Queue(new Event { type = EventType.KeyDown, character = c });
            EngineLoop.Frame(.05f);
        }

        /// <summary>
        /// Clicks into the text field drawn after the label and types into it.
        /// </summary>
        static void Fill(string label, string text)
        {
            var items = GUIFrame.LastFrame.ToList();
            // If the label is missing, FindIndex gives −1 and Skip(−1) skips nothing, so the first
            // field in the frame is used; First throws if no field follows.
            int at = items.FindIndex(r => r.kind == "label" && r.text == label);
            var field = items.Skip(at).First(r => r.kind == "textfield" || r.kind == "password");
            Click(field.rect.center);
            // End followed by one Backspace per existing character empties the field, so a
            // five-character value gets five Backspaces before the new text is typed.
            GUIFrame.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.End });
            for (int i = 0; i < field.text.Length; i++) GUIFrame.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.Backspace });
            Type(text);
        }

        JsonElement Post(string path, object body, string bearer = null)
        {
            // Every request carries the build header and, when given, the bearer token.
            using var message = new HttpRequestMessage(HttpMethod.Post, address + path) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
            message.Headers.Add("X-Valrerex-Build", "33");
            if (bearer != null) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            // Sending and reading run on the pool and are waited for synchronously, because the
            // engine loop's context owns this thread and an await here would not resume.
            using var reply = Task.Run(() => http.SendAsync(message)).GetAwaiter().GetResult();
            string text = Task.Run(() => reply.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
            // A failing status fails the test and shows the body; an empty body parses as {}, and
            // Clone keeps the element valid after its document is gone.
            Assert.True(reply.IsSuccessStatusCode, path + ": " + text);
            return JsonDocument.Parse(text == "" ? "{}" : text).RootElement.Clone();
        }

        /// <summary>
        /// A player made on the service: signed up, and with starter the iron deck taken and the
        /// introduction passed.
        /// </summary>
        string Player(string name, bool starter = true) => Player(name, out _, starter);

        string Player(string name, out string access, bool starter = true)
        {
            // The email is the lower-cased name, and the caller passes this same string to SignIn.
            string email = name.ToLowerInvariant() + "@example.invalid";
            Post("/auth/v1/signup", new { email, password = Password, data = new { username = name } });
            var grant = Post("/auth/v1/token?grant_type=password", new { email, password = Password });
            access = grant.GetProperty("access_token").GetString();
            if (starter)
            {
                Post("/api/collection/setup", new { }, access);
                Post("/api/collection/starter", new { starter = "iron" }, access);
                // With the introduction range 0 to 13 posted, SignIn's default landing of PLAY is
                // what the tests wait for.
                Post("/rest/v1/rpc/valrerex_my_intro", new { from = 0, to = 13 }, access);
            }
            return email;
        }

        /// <summary>A community hub request of another player, made on the service.</summary>
        JsonElement Hub(string access, object request) => Post("/api/social", request, access);

        /// <summary>The friends drawer's glyph in the footer of a 1280 by 720 page.</summary>
        static readonly Vector2 FriendsGlyph = new Vector2(872, 685);

        /// <summary>Signs in through the menu's form and waits for the page a signed-in player lands on.</summary>
        static void SignIn(string email, string landing = "PLAY")
        {
            // Fill finds each field by its label in the current frame, so the form must already be
            // drawn, which InitializeAsync ensures for the first sign-in.
            Fill("Email", email);
            Fill("Password", Password);
            Click("Log In");
            Until(() => Shows(landing), landing);
        }

        [Fact]
        public void SignUpThenSignInReachesHome()
        {
            Click("Create Account");
            Until(() => Shows("Username"), "the sign-up form");
            Fill("Email", "newcomer@example.invalid");
            Fill("Password", Password);
            Fill("Username", "Newcomer");
            // Last is used because the same button text can appear more than once in the frame.
            Click(GUIFrame.LastFrame.Last(r => r.text == "Create Account  ›").rect.center);
            Until(() => Shows("Check your email to confirm your account"), "the registration notice");
            // The newcomer was made without a starter, so the expected landing is the welcome page
            // rather than PLAY.
            SignIn("newcomer@example.invalid", "Welcome to Forty Sigils");
            Assert.True(Account.Ready);
            Assert.Equal("Newcomer", Account.Name);
        }

        [Fact]
        public void StarterPickGivesTheDeckAndGold()
        {
            SignIn(Player("Starter", starter: false), "Welcome to Forty Sigils");
            Click("Skip Tutorial");
            Click("View Starter Decks");
            Click("Choose Iron Vanguard");
            Click("Claim Free Deck");
            Until(() => Shows("Skip Tour"), "the menu tour");
            // Claiming the Iron Vanguard starter is expected to give a selected deck of 40 cards
            // and 1000 gold.
            Assert.Equal("Iron Vanguard", Account.Decks.Selected.Name);
            Assert.Equal(40, Account.Decks.Selected.Count);
            Assert.Equal(1000, Account.Decks.Gold);
        }

        [Fact]
        public void DailyClaimAddsTheRewardGold()
        {
            SignIn(Player("Daily"));
            Until(() => Account.Daily != null && Shows("Daily Challenges"), "the daily board");
            // The balance is read before the click; .Value throws if it has not been loaded.
            long gold = Account.Decks.Gold.Value;
            long reward = Convert.ToInt64(Account.Daily.reward.value);
            Click("Claim");
            // The wait requires both the claimed flag and a non-busy account, so the request has
            // finished before the balance is compared.
            Until(() => Account.Daily.reward.claimed && !Account.Busy, "the claimed reward");
            Assert.True(Account.Daily.reward.claimed);
            Assert.Equal(gold + reward, Account.Decks.Gold);
        }

        [Fact]
        public void PracticeStartsTheArenaWithTheChosenDeckAndTicketRival()
        {
            SignIn(Player("Tactician"));
            Click("PLAY");
            Click("Practice");
            Click("Choose Difficulty");
            Click("Hard");
            Click("Start Practice");
            // This waits up to 60 seconds, because loading the Arena takes longer than a page; the
            // battle director can be absent until the scene is built, hence the ?.
            Until(() => SceneManager.GetActiveScene().name == "Arena" && UnityEngine.Object.FindFirstObjectByType<BattleDirector>()?.Match != null, "the Arena", 60);
            var match = UnityEngine.Object.FindFirstObjectByType<BattleDirector>().Match;
            Assert.Equal(PracticeDifficulty.Hard, match.Difficulty);
            // The cards left in player 0's deck plus those in hand must add up to the 40-card
            // deck.
            Assert.Equal(40, match.DeckCount(0) + match.Hands[0].Count);
            // Choosing Hard is expected to give a rival of level 4.
            Assert.Equal(4, PracticeOpening.CurrentRival.level);
        }

        [Fact]
        public void NewDeckIsSavedToTheService()
        {
            SignIn(Player("Builder"));
            Click("My Collection");
            Click("My Decks");
            Click("+ New Deck");
            Until(() => Shows("Confirm rename"), "the rename box");
            Until(() => GUIFrame.LastFrame.Any(r => r.kind == "textfield" && r.state == "focused"), "the focused name");
            // One Backspace per character of the default name clears it, which relies on the
            // focused field holding exactly that name with the caret at its end.
            for (int i = 0; i < "New deck".Length; i++) GUIFrame.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.Backspace });
            Type("Castle Wall");
            Click("Confirm rename");
            Until(() => Account.Decks.Library.decks.Any(d => d.name == "Castle Wall"), "the saved deck");
            // Two choices are expected: the starter deck and the newly saved one.
            Assert.Equal(2, Account.Decks.Choices.Count);
        }

        [Fact]
        public void CostFilterShowsOnlyCardsOfThatRange()
        {
            SignIn(Player("Filter"));
            Click("My Collection");
            Click("Filters");
            Click("Mana cost");
            // The option rows, 39 apart from All, draw "2–3" in runs of digits and dash.
            Until(() => GUIFrame.LastFrame.Any(r => r.text == "All"), "the cost options");
            // The click lands two 39-pixel rows below the last All, on the option row that the
            // assertion then checks keeps only costs 2 to 3.
            Click(GUIFrame.LastFrame.Last(r => r.text == "All").rect.center + new Vector2(0, 2 * 39));
            Click("Done");
            // Card costs come from Roster.json, keyed by name; gallery textures are matched to
            // them by their text.
            var costs = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(Folder("Resources"), "Roster.json")))
                .GetProperty("cards").EnumerateArray().ToDictionary(c => c.GetProperty("name").GetString(), c => c.GetProperty("cost").GetInt32());
            Until(() => Shows("Filters ("), "the filtered gallery");
            // Only textures whose text is a known card name are counted, so other images on the
            // page are ignored.
            var shown = GUIFrame.LastFrame.Where(r => r.kind == "texture" && costs.ContainsKey(r.text)).Select(r => costs[r.text]).ToList();
            Assert.NotEmpty(shown);
            Assert.All(shown, cost => Assert.InRange(cost, 2, 3));
        }

        [Fact]
        public void RarityFilterShowsOnlyThatRarity()
        {
            SignIn(Player("Sorter"));
            Click("My Collection");
            Click("Filters");
            // The predicate picks the filter row whose text starts with this prefix, not any other
            // text that merely contains Rarity.
            Click("Rarity", r => r.text.StartsWith("Rarity   ·"));
            Click("Uncommon", r => r.text == "Uncommon");
            Click("Done");
            Until(() => Shows("Filters ("), "the filtered gallery");
            var rarity = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(Folder("Resources"), "Roster.json")))
                .GetProperty("cards").EnumerateArray().ToDictionary(c => c.GetProperty("name").GetString(), c => c.GetProperty("rarity").GetString());
            var shown = GUIFrame.LastFrame.Where(r => r.kind == "texture" && rarity.ContainsKey(r.text)).Select(r => rarity[r.text]).ToList();
            Assert.NotEmpty(shown);
            Assert.All(shown, r => Assert.Equal("Uncommon", r));
        }

        [Fact]
        public void JournalTabsShowTheirPanels()
        {
            SignIn(Player("Journal"));
            Click("My Account");
            Until(() => Shows("Commander Since"), "the profile tab");
            Click("Avatar", r => r.text == "Avatar");
            Click("Mage", r => r.text == "Mage");
            Click("Save Avatar");
            Until(() => !Account.Busy && Account.Team == "mage", "the saved avatar");
            // Each tab name is matched exactly and only within y 140 to 200, so the same word
            // elsewhere on the page is not clicked.
            foreach (var (tab, shows) in new[] { ("Commander", "Commander Level"), ("Match History", "Opponent"), ("Settings", "Account Details"), ("Season Rewards", "rewards earned") })
            {
                Click(tab, r => r.text == tab && r.rect.y > 140 && r.rect.y < 200);
                Until(() => Shows(shows), tab);
            }
        }

        [Fact]
        public void PurchaseWithGoldAddsAPack()
        {
            SignIn(Player("Buyer"));
            Click("Store");
            Until(() => Shows("Age of Conquest Pack") && Shows("You need"), "the store");
            long gold = Account.Decks.Gold.Value;
            // The exact text with its leading space is required, so longer texts that contain the
            // word Gold do not match.
            Click(" Gold", r => r.text == " Gold");
            Click("Confirm  ›");
            Until(() => Shows("Purchase Complete"), "the delivery");
            // The purchase must lower the balance by exactly 100 and leave one unopened pack.
            Until(() => !Account.Busy && Account.Decks.Gold == gold - 100, "the new balance");
            Assert.Equal(1, Account.Decks.UnopenedPacks);
        }

        [Fact]
        public void PackOpeningRevealsTenCardsAndCollectsThem()
        {
            SignIn(Player("Opener", out string access));
            // A cosmic pack is bought on the service directly, so the menu has one pack to open.
            Post("/api/collection/pack", new { tier = "cosmic", currency = "gold", key = "opener-1" }, access);
            Click("My Collection");
            Click("My Packs");
            Click("Open Pack");
            Click("Reveal All");
            Until(() => Shows("Go To My Cards"), "the revealed pack");
            // Card names from both lists are accepted, and exactly ten of them must be showing as
            // textures.
            var names = new[] { "Roster.json", "Cosmic.json" }.SelectMany(f => JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(Folder("Resources"), f)))
                .GetProperty("cards").EnumerateArray().Select(c => c.GetProperty("name").GetString())).ToHashSet();
            Assert.Equal(10, GUIFrame.LastFrame.Count(r => r.kind == "texture" && names.Contains(r.text)));
            Click("Go To My Cards");
            Until(() => !Account.Busy && Account.Decks.UnopenedPacks == 0 && Shows("Collected"), "the collected pack");
        }

        [Fact]
        public void FriendRequestFromTheDrawerReachesThePlayer()
        {
            Player("Ally", out string ally);
            SignIn(Player("Host"));
            Click(FriendsGlyph);
            Until(() => Shows("ADD FRIEND"), "the friends drawer");
            // The drawer's name box is taken to be the first text field in the frame.
            Click(GUIFrame.LastFrame.First(r => r.kind == "textfield").rect.center);
            Type("Ally");
            Click("Add", r => r.text == "Add");
            Until(() => Shows("Friend request sent."), "the sent request");
            // A pulse from the other player returns that player's friends list; Single requires
            // Host to appear exactly once, with the status received.
            var friends = Hub(ally, new { op = "pulse", activity = "Main Menu" }).GetProperty("friends");
            Assert.Equal("received", friends.EnumerateArray().Single(f => f.GetProperty("name").GetString() == "Host").GetProperty("status").GetString());
        }

        [Fact]
        public void DrawerBlockAndUnblockNameTheFriend()
        {
            Player("Rival", out string rival);
            SignIn(Player("Keeper", out string keeper));
            // Rival sends the request through the service, so it shows up under Requests in
            // Keeper's drawer.
            Hub(rival, new { op = "add", name = "Keeper" });
            Click(FriendsGlyph);
            Click("Requests");
            Click("Rival");
            Click("Block");
            Until(() => Shows("Blocked"), "the blocked entry");
            Assert.Equal("blocked", Status(keeper, "Rival"));
            Click("Rival");
            Click("Unblock");
            // After the unblock Rival disappears from the drawer, and the service lists no
            // relation, so Status returns null.
            Until(() => !Shows("Rival"), "the unblocked entry");
            Assert.Null(Status(keeper, "Rival"));
        }

        /// <summary>How the player with this access sees the named one, or null when not listed.</summary>
        string Status(string access, string name) => Hub(access, new { op = "pulse", activity = "Main Menu" }).GetProperty("friends").EnumerateArray()
            .Where(f => f.GetProperty("name").GetString() == name).Select(f => f.GetProperty("status").GetString()).SingleOrDefault();

        [Fact]
        public void TradeAcceptedFromTheTradingPostMovesCardsAndGold()
        {
            Player("Merchant", out string merchant);
            SignIn(Player("Customer"));
            // Both players were given the iron starter, so the merchant is expected to own this
            // common card too.
            var card = Account.Decks.Selected.Cards.First(c => c.rarity == "Common").variantId;
            // The merchant offers one copy for 20 gold and asks for no cards.
            Hub(merchant, new { op = "post", key = "trade-1", give = new[] { new { id = card, n = 1 } }, take = new object[0], giveGold = 0, takeGold = 20 });
            // Single requires exactly one edition with this variant; its owned count is the
            // baseline for the final check.
            int owned = Account.Decks.Editions.Single(e => e.Card.variantId == card).Owned;
            long gold = Account.Decks.Gold.Value;
            Click("Community");
            Click("You can complete this trade");
            Click("Accept Trade");
            Click("Confirm Exchange");
            Until(() => Shows("Trade complete."), "the completed trade");
            Until(() => !Account.Busy && Account.Decks.Gold == gold - 20, "the paid gold");
            // The customer gains exactly one copy and pays the 20 gold.
            Assert.Equal(owned + 1, Account.Decks.Editions.Single(e => e.Card.variantId == card).Owned);
        }

        [Fact]
        public void ConquestOverviewStartsTheStory()
        {
            SignIn(Player("Warlord"));
            Click("PLAY");
            Click("Conquest Story");
            Click("Start Conquest");
            Until(() => Shows("The road leads on"), "the story's first line");
        }

        [Fact]
        public void RankedQueueMatchesTwoPlayersAndOpensTheVersusPage()
        {
            SignIn(Player("Duelist"));
            Player("Challenger", out string challenger);
            Click("PLAY");
            Click("Play Ranked");
            Click("Choose Deck");
            Click("Find Match");
            Until(() => Shows("Searching for an opponent"), "the search");
            // The challenger joins the queue over HTTP with a deck payload built from the
            // signed-in player's selected cards, so the search has an opponent to pair.
            Post("/api/ranked/unity/join", JsonSerializer.Deserialize<JsonElement>(PracticeOpening.DeckPayload(Account.Decks.Selected.Cards)), challenger);
            Until(() => Shows("VS") && RankedRoom.Current != null, "the versus page");
            // The room's players must include the challenger by name.
            Assert.Contains("Challenger", RankedRoom.Current.players);
        }
    }
}
