/*
 * Answers client requests with canned JSON instead of a live server, picking each reply from the
 * request path, the command-line switches and static fields that tests set beforehand. Reply
 * checks its cases in a fixed order. First comes the intro step, then the gallery branch, held
 * tasks, payment replies and the shop fixture branch. The journal branch, the replies needed
 * before sign-in and the replies that require the fixture bearer token follow. Claim requests set
 * static flags, so later wallet and daily replies reflect earlier claims within the same run. A
 * path that no branch matches throws, so the test fails loudly instead of getting an empty reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace Valrerex
{
    internal static class WarRoomCheck
    {
        /// <summary>
        /// Set by tests: regularProfile makes the profile reply report a user role instead of
        /// admin, and paymentTest routes every /api/payments/ path to paymentReply.
        /// </summary>
        internal static bool
            regularProfile,
            paymentTest;

        /// <summary>
        /// Serialized for payment paths while paymentTest is set; a cancel request rewrites its
        /// checkout status in place, so later payment replies also show it as canceled.
        /// </summary>
        internal static ShopReply
            paymentReply;

        /// <summary>
        /// Account id that replaces a fixed player name in the gallery collection fixture, so the
        /// loaded collection belongs to the same account id that the hard-coded replies below use.
        /// </summary>
        internal const string Owner = "946f386d-d572-46b5-8256-906bed45bc39";

        /// <summary>
        /// Set by daily-claim requests; each one adds gold to the default collection state's wallet
        /// and marks the matching daily item as claimed.
        /// </summary>
        private static bool
            loginClaimed,
            challengeClaimed;

        /// <summary>
        /// When a test assigns one of these, the token, collection state or daily request gets its
        /// pending Task, so the client waits until the test completes it with a reply or a fault.
        /// </summary>
        internal static TaskCompletionSource<string>
            delayedLogin, delayedLibrary, delayedDaily;

        /// <summary>
        /// Counts deck saves in gallery mode; the first save fails, and from the second save on the
        /// collection state comes from saved.json.
        /// </summary>
        internal static int gallerySaves;

        internal static bool Enabled => false;
        /// <summary>
        /// Returns the canned body for path; json is the request body and bearer is the token the
        /// client sent. Every reply is an already completed task except the held ones.
        /// </summary>
        internal static Task<string> Reply(string path, string json, string bearer, CancellationToken cancel)
        {
            var arguments = Environment.GetCommandLineArgs();
            // Answered before any mode check, so every mode gets the same intro step of -1.
            if (path == "/rest/v1/rpc/valrerex_my_intro")
                return Task.FromResult("{\"ok\":true,\"step\":-1}");
            // Gallery mode: the folder after -warRoomCheck holds the collection fixtures and
            // receives the submitted deck JSON.
            if (Array.IndexOf(arguments, "-galleryScreens") >= 0)
            {
                string output = arguments[
                    Array.IndexOf(arguments, "-warRoomCheck") + 1];
                // State reads gallery.json until gallerySaves reaches 2 and saved.json after that,
                // so the screen after the sync shows the saved decks.
                if (path == "/api/collection/state")
                    return Task.FromResult(File.ReadAllText(
                        Path.Combine(output,
                            gallerySaves >= 2 ? "saved.json" : "gallery.json"))
                            .Replace("Alice", Owner));
                if (path == "/api/collection/decks")
                {
                    // Exercise the failed save as well as the eventual account sync.
                    if (++gallerySaves == 1)
                        throw new AccountError(503, "Temporary save failure");
                    File.WriteAllText(Path.Combine(output, "submitted.json"), json);
                    return Task.FromResult("{}");
                }
            }
            // Held replies take priority over all later defaults but not over the gallery branch
            // above.
            if (path.StartsWith("/auth/v1/token") && delayedLogin != null)
                return delayedLogin.Task;
            if (path == "/api/collection/state" && delayedLibrary != null)
                return delayedLibrary.Task;
            if (path == "/api/collection/daily" && delayedDaily != null)
                return delayedDaily.Task;
            // Index of -shopCheck, or -1 when the switch is absent; the argument after it is the
            // shop fixture folder.
            int mode = Array.IndexOf(arguments, "-shopCheck");
            // Checked before the shop fixtures, so with paymentTest set, /api/payments/wallet
            // comes from paymentReply rather than from wallet.json.
            if (paymentTest && path.StartsWith("/api/payments/"))
            {
                if (path == "/api/payments/cancel")
                    paymentReply.checkout.status = "canceled";
                return Task.FromResult(JsonUtility.ToJson(paymentReply));
            }
            if (mode >= 0)
            {
                string fixtures = arguments[mode + 1];
                if (path == "/api/collection/state")
                    return Task.FromResult(File.ReadAllText(
                        Path.Combine(fixtures, "state.json")));
                if (path == "/api/payments/wallet")
                    return Task.FromResult(File.ReadAllText(
                        Path.Combine(fixtures, "wallet.json")));
                // A pack order with tier age trims the inventory to its first age pack; any other
                // tier returns the whole inventory file.
                if (path == "/api/collection/pack")
                {
                    var order = JsonUtility.FromJson<ShopOrder>(json);
                    var inventory = JsonUtility.FromJson<ShopReply>(
                        File.ReadAllText(Path.Combine(fixtures, "inventory.json")));
                    if (order.tier == "age")
                        inventory.packs = inventory.packs
                            .Where(p => p.tier == "age")
                            .Take(1).ToArray();
                    return Task.FromResult(JsonUtility.ToJson(inventory));
                }
                if (path == "/api/collection/inventory")
                    return Task.FromResult(File.ReadAllText(
                        Path.Combine(fixtures, "inventory.json")));
                if (path == "/api/collection/collect-pack")
                    return Task.FromResult("{}");
                // The opened contents come from a fixture file named by the order id; for example,
                // id p1 reads p1.json from the fixture folder.
                if (path == "/api/collection/open-pack")
                    return Task.FromResult(File.ReadAllText(Path.Combine(fixtures,
                        JsonUtility.FromJson<ShopOrder>(json).id + ".json")));
                if (path == "/api/collection/pack-receipts")
                    return Task.FromResult(File.ReadAllText(
                        Path.Combine(fixtures, "inbox.json")));
            }
            // Journal mode gives fixed season, match history, career and account replies; paths
            // not matched here fall through to the defaults below.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-journalScreens") >= 0)
            {
                // Without collection.json the request falls through to the default collection
                // state, which requires the fixture bearer.
                if (path == "/api/collection/state")
                {
                    string output = arguments[Array.IndexOf(arguments, "-warRoomCheck") + 1];
                    string file = Path.Combine(output, "collection.json");
                    if (File.Exists(file)) return Task.FromResult(File.ReadAllText(file));
                }
                // Shadows the single-season default further down while journal mode is on.
                if (path == "/rest/v1/rpc/valrerex_my_seasons")
                    return Task.FromResult("{\"seasons\":[" +
                        "{\"name\":\"Beta Season 2\",\"current\":true,\"available\":true,\"wins\":0,\"losses\":0}," +
                        "{\"name\":\"Beta Season 1\",\"available\":true,\"wins\":71,\"losses\":21,\"honor\":120}]}");
                if (path.StartsWith("/api/leaderboard"))
                    return Task.FromResult("{\"self\":{\"tier\":\"Unranked\",\"position\":0},\"progress\":{\"honor\":0}}");
                if (path == "/auth/v1/recover" || path.StartsWith("/auth/v1/logout"))
                    return Task.FromResult("{}");
                if (path == "/auth/v1/verify")
                    return Task.FromResult("{\"access_token\":\"fixture\"}");
                if (path == "/api/players/access")
                    return Task.FromResult("{\"avatar\":\"siege\",\"revision\":1}");
                // Echoes the request body, so the client gets back the avatar it sent.
                if (path == "/api/players/avatar") return Task.FromResult(json);
                if (path == "/auth/v1/user")
                    return Task.FromResult(
                        "{\"id\":\"946f386d-d572-46b5-8256-906bed45bc39\",\"email\":\"fixture@example.invalid\"}");
                if (path.EndsWith("conquest/state"))
                    return Task.FromResult("{\"story\":{\"cleared\":6}}");
                if (path.StartsWith("/api/players/profile"))
                    return Task.FromResult("{\"player\":{\"joinedAt\":\"2026-10-24\",\"statistics\":" +
                        "{\"rankedWins\":71,\"rankedLosses\":21}}}");
                if (path.StartsWith("/api/collection/career"))
                    return Task.FromResult("{\"rows\":[{\"mode\":\"Ranked\",\"player_one_name\":\"Commander\",\"player_two_name\":\"FormerName\"," +
                        "\"started_at\":\"2026-12-02T15:39:18Z\",\"territory\":61,\"honor\":19," +
                        "\"totals\":[" +
                        "{\"deployed\":9,\"defeated\":7,\"damage\":182,\"healing\":60,\"best\":\"Hive Mind Nexus\"}," +
                        "{\"deployed\":8,\"defeated\":0,\"damage\":20,\"healing\":7,\"best\":\"Pip the Messenger\"}]," +
                        "\"deck\":[\"Recruit\",\"Recruit\",\"Soldier\"],\"won\":true}]}");
                if (path.StartsWith("/rest/v1/valrerex_matches"))
                    return Task.FromResult("[{\"mode\":\"friendly\"," +
                        "\"player_two\":\"946f386d-d572-46b5-8256-906bed45bc39\"," +
                        "\"player_one_name\":\"Riverstone\",\"player_two_name\":\"Commander\"," +
                        "\"winner_id\":\"946f386d-d572-46b5-8256-906bed45bc39\",\"rounds\":28," +
                        "\"finished_at\":\"2026-12-01T16:00:00Z\"}]");
                if (path.StartsWith("/rest/v1/valrerex_ranked_results"))
                    return Task.FromResult("[{\"player_one\":\"946f386d-d572-46b5-8256-906bed45bc39\"," +
                        "\"player_one_name\":\"Commander\",\"player_two_name\":\"SilverWarden\"," +
                        "\"winner\":0,\"player_one_delta\":2,\"rounds\":40,\"finish_reason\":\"territory\"," +
                        "\"started_at\":\"2026-12-02T15:39:18Z\"," +
                        "\"finished_at\":\"2026-12-02T16:00:00Z\"},{\"player_two\":" +
                        "\"946f386d-d572-46b5-8256-906bed45bc39\"," +
                        "\"player_one_name\":\"Ashfall\",\"player_two_name\":\"Commander\",\"winner\":0," +
                        "\"player_two_delta\":-1,\"rounds\":19," +
                        "\"finished_at\":\"2026-11-28T16:00:00Z\"}]");
            }
            // The seasons, health and token replies come before the bearer check, so they work
            // before sign-in.
            if (path == "/rest/v1/rpc/valrerex_my_seasons")
                return Task.FromResult("{\"seasons\":[{\"name\":\"Beta Season 2\",\"current\":true,\"available\":true,\"wins\":9,\"losses\":4}]}");
            if (path == "/health")
                return Task.FromResult("{\"ok\":true,\"supabaseReady\":true}");
            if (path.StartsWith("/auth/v1/token"))
                return Task.FromResult("{\"access_token\":\"fixture\",\"refresh_token\":\"fixture\",\"expires_in\":3600,\"user\":{\"id\":\"946f386d-d572-46b5-8256-906bed45bc39\",\"email_confirmed_at\":\"2026-01-01\"}}");
            // Every reply from here on requires the token that the login reply issues; any other
            // bearer throws.
            if (bearer != "fixture") throw new Exception("Expected authenticated home request");
            if (path.StartsWith("/rest/v1/player_profiles"))
                return Task.FromResult("[{\"id\":\"946f386d-d572-46b5-8256-906bed45bc39\",\"username\":\"Commander\",\"role\":\""
                    + (regularProfile ? "user" : "admin") + "\"}]");
            // Gold is 1250, plus 75 after the login claim and 30 after the challenge claim; with
            // both claimed it is 1355.
            if (path == "/api/collection/state")
                return Task.FromResult("{\"accountId\":\"946f386d-d572-46b5-8256-906bed45bc39\",\"wallet\":{\"gold\":" + (1250 + (loginClaimed ? 75 : 0) + (challengeClaimed ? 30 : 0)) + ",\"gems\":75},\"catalog\":{\"variants\":{\"Recruit\":{\"base\":\"Recruit\"},\"Healer\":{\"base\":\"Healer\"},\"Guardsman\":{\"base\":\"Guardsman\"},\"Pyromancer\":{\"base\":\"Pyromancer\"}}},\"decks\":{\"active\":\"b\",\"decks\":["
                    + "{\"id\":\"a\",\"name\":\"Iron Vanguard\",\"cards\":{\"Recruit\":40}},"
                    + "{\"id\":\"b\",\"name\":\"Citadel Watch\",\"cards\":{\"Recruit\":10,\"Healer\":8,\"Guardsman\":12,\"Pyromancer\":10}},"
                    + "{\"id\":\"c\",\"name\":\"Work in progress\",\"cards\":{\"Healer\":8}},"
                    + "{\"id\":\"d\",\"name\":\"Arcane Dominion\",\"cards\":{\"Recruit\":12,\"Healer\":12,\"Pyromancer\":16}},"
                    + "{\"id\":\"e\",\"name\":\"Palace Guard\",\"cards\":{\"Recruit\":20,\"Guardsman\":20}},"
                    + "{\"id\":\"f\",\"name\":\"Ember Watch\",\"cards\":{\"Guardsman\":15,\"Healer\":10,\"Pyromancer\":15}}]}}");
            if (path == "/api/leaderboard?rankedSummary=1&profiles=1")
            {
                // With -rankedScreens the player is at Gold, position 8, outside the top five and
                // with honor progress; otherwise the player is second in the top five.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rankedScreens") >= 0)
                    return Task.FromResult("{\"top\":[" +
                        "{\"username\":\"Winterspire\",\"tier\":\"Master\",\"position\":1,\"is_self\":false,\"ranked_games\":63}," +
                        "{\"username\":\"Northwind\",\"tier\":\"Master\",\"position\":2,\"is_self\":false,\"ranked_games\":63}," +
                        "{\"username\":\"AshenWolf\",\"tier\":\"Diamond\",\"position\":3,\"is_self\":false,\"ranked_games\":63}," +
                        "{\"username\":\"Ranger\",\"tier\":\"Diamond\",\"position\":4,\"is_self\":false,\"ranked_games\":63}," +
                        "{\"username\":\"Emberfall\",\"tier\":\"Platinum\",\"position\":5,\"is_self\":false,\"ranked_games\":63}],"
                        + "\"self\":{\"username\":\"Commander\",\"tier\":\"Gold\",\"position\":8,\"is_self\":true,\"ranked_games\":61},"
                        + "\"seasonName\":\"Beta Season 2\","
                        + "\"season\":{\"available\":true,\"wins\":9,\"losses\":4},"
                        + "\"progress\":{\"honor\":24,\"target\":30,\"nextRank\":\"Platinum\"}}");
                return Task.FromResult("{\"top\":[" +
                    "{\"username\":\"Winterspire\",\"tier\":\"Master\",\"position\":1,\"is_self\":false,\"ranked_games\":63}," +
                    "{\"username\":\"Commander\",\"tier\":\"Master\",\"position\":2,\"is_self\":true,\"ranked_games\":63}," +
                    "{\"username\":\"AshenWolf\",\"tier\":\"Diamond\",\"position\":3,\"is_self\":false,\"ranked_games\":63}," +
                    "{\"username\":\"Ranger\",\"tier\":\"Diamond\",\"position\":4,\"is_self\":false,\"ranked_games\":63}," +
                    "{\"username\":\"Emberfall\",\"tier\":\"Platinum\",\"position\":5,\"is_self\":false,\"ranked_games\":63}],"
                    + "\"self\":{\"username\":\"Commander\",\"tier\":\"Master\",\"position\":2,\"is_self\":true,\"ranked_games\":63}}");
            }
            if (path == "/api/players/profile?username=Commander")
                return Task.FromResult("{\"player\":{\"statistics\":{\"rankedWins\":71,\"rankedLosses\":21,\"rankedDraws\":2,\"rankedGames\":63}}}");
            // The claim body must carry the fixture day and then either the login kind or
            // challenge 0-2. The matching flag is set and control falls through to the daily reply
            // below, so the claim returns the updated state.
            if (path == "/api/collection/daily-claim")
            {
                if (!json.Contains("\"day\":\"fixture\"")) throw new Exception("Missing daily claim day");
                // A body holding both the login kind and the challenge id sets only loginClaimed,
                // because of the else.
                if (json.Contains("\"kind\":\"login\"")) loginClaimed = true;
                else if (json.Contains("\"challenge\":\"0-2\"")) challengeClaimed = true;
                else throw new Exception("Wrong daily claim");
            }
            // The claimed values are lower-cased because bool.ToString gives True or False, which
            // is not valid JSON.
            if (path == "/api/collection/daily" || path == "/api/collection/daily-claim")
                return Task.FromResult("{\"day\":\"fixture\",\"resetAt\":2100000000000,\"serverNow\":2099973000000,"
                    + "\"reward\":{\"cycleDay\":2,\"claimed\":" + loginClaimed.ToString().ToLowerInvariant() + ",\"value\":75},"
                    + "\"challenges\":[{\"id\":\"0-1\",\"name\":\"Card Collector\",\"description\":\"Play 10 cards\",\"progress\":8,\"target\":10,\"gold\":30},"
                    + "{\"id\":\"0-2\",\"name\":\"Spellcaster\",\"description\":\"Cast 5 spells\",\"progress\":5,\"target\":5,\"complete\":true,\"claimed\":"
                    + challengeClaimed.ToString().ToLowerInvariant() + ",\"gold\":30}]}");
            // A request that no branch handles fails the test instead of getting a default reply.
            throw new Exception("Unexpected UI test request");
        }
    }
}
