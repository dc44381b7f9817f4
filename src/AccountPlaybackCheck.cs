/*
 * Runs a scripted account-service check when Unity is in batch mode with -checkAccounts, then
 * quits with code 0 on success or 2 on any failure. One request delegate stands in for the server.
 * It routes by URL, checks each request's token and body, and answers with set JSON, while shared
 * locals count profile reads, track refresh-token rotation and switch on outage or rejection
 * replies. Two PlayerAccount instances share one in-memory vault, so the second sees whatever the
 * first persisted. The steps must run in this order because later assertions depend on the
 * counters and vault contents left by earlier ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valrerex
{
	// Complete account-service integration. It exercises the production client
	// and its session vault against generated API data.
	static class AccountPlaybackCheck
	{
		/// <summary>
		/// Unity calls this automatically at runtime start, so the first line returns at once
		/// unless batch mode and the flag are both present.
		/// </summary>
		[RuntimeInitializeOnLoadMethod]
		static async void Verify()
		{
			if (!Application.isBatchMode || Array.IndexOf(Environment.GetCommandLineArgs(), "-checkAccounts") < 0) return;
			// Because the method is async void, no caller can observe its failures, so every
			// exception, assertion failures included, is caught below and turned into exit code 2.
			try
			{
				const string id = "946f386d-d572-46b5-8256-906bed45bc39";
				// rotation counts the token grants issued so far. Each grant returns refresh token
				// rotation-N, and a refresh must present the current one. reads counts profile
				// lookups.
				int rotation = 0, reads = 0;
				// These are switched on later to make only the profile and token routes fail with
				// 503 or 400.
				bool reject = false, outage = false;
				var vault = new Vault();
				PlayerAccount.Request request = (url, json, token, cancel) =>
				{
					if (url == "/api/collection/state")
					{
						if (token != "test-access" || json != null) throw new Exception("Deck read contract");
						return Task.FromResult("{\"accountId\":\"" + id + "\",\"catalog\":{\"variants\":{\"Temptation__holo\":{\"base\":\"Temptation\"}}},\"decks\":{\"default_id\":\"second\",\"decks\":[{\"id\":\"first\",\"name\":\"Draft\",\"cards\":{}},{\"id\":\"second\",\"name\":\"Holo draft\",\"cards\":{\"Temptation__holo\":2}}]}}");
					}
					if (url == "/health") return Task.FromResult("{\"ok\":true,\"supabaseReady\":true}");
					if (url == "/auth/v1/signup")
					{
						if (token != null || !json.Contains("\"username\":\"Example_42\"")) throw new Exception("Registration contract");
						return Task.FromResult("{}");
					}
					if (url == "/api/leaderboard?rankedSummary=1&profiles=1") return Task.FromResult("{\"self\":{\"tier\":\"Gold\"}}");
					if (url == "/rest/v1/rpc/valrerex_my_seasons")
					{
						if (token != "test-access" || json != "{}") throw new Exception("Season request contract");
						return Task.FromResult("{\"seasons\":[{\"name\":\"Beta Season 2\",\"current\":true}]}");
					}
					if (url.StartsWith("/api/collection/daily"))
					{
						bool claim = url.EndsWith("-claim", StringComparison.Ordinal);
						if (token != "test-access" || (claim && (!json.Contains("fixture-day") || !json.Contains("challenge"))) || (!claim && json != null))
							throw new Exception("Daily request contract");
						return Task.FromResult("{\"day\":\"fixture-day\",\"resetAt\":1900000000000,\"reward\":{\"cycleDay\":4,\"value\":\"common\",\"claimed\":true},\"challenges\":[{\"id\":\"1-2\",\"progress\":5,\"target\":5,\"complete\":true}]}");
					}
					// The routes above answer whatever these flags say, so an outage or rejection
					// only reaches profile reads and token grants.
					if (outage) throw new AccountError(503, "Temporary outage");
					if (reject) throw new AccountError(400, "Declined");
					if (url.StartsWith("/rest/v1/player_profiles?", StringComparison.Ordinal))
					{
						if (!url.EndsWith(id, StringComparison.Ordinal) || token != "test-access" || json != null) throw new Exception("Profile contract");
						reads++;
						return Task.FromResult("[{\"id\":\"" + id + "\",\"username\":\"Returning player\"}]");
					}
					if (url == "/auth/v1/token?grant_type=password")
					{
						if (!json.Contains("player@example.invalid") || !json.Contains("fixture-password"))
							throw new Exception("Password contract");
					}
					else if (url != "/auth/v1/token?grant_type=refresh_token" || !json.Contains("rotation-" + rotation))
						throw new Exception("Refresh contract");
					// For example, login moves rotation from 0 to 1 and returns rotation-1, and a
					// later refresh must send rotation-1 and receives rotation-2.
					rotation++;
					return Task.FromResult("{\"access_token\":\"test-access\",\"refresh_token\":\"rotation-" + rotation +
						"\",\"expires_in\":3600,\"user\":{\"id\":\"" + id + "\",\"email_confirmed_at\":\"2026-01-01\"}}");
				};
				var account = new PlayerAccount(vault, request);
				var token = CancellationToken.None;
				await account.Login(" player@example.invalid ", "fixture-password", true, token);
				// Login must read the profile exactly once. With remember set, it must persist a
				// session that holds neither the access token nor the password.
				Assert(account.SignedIn && account.Name == "Returning player" && reads == 1 && !vault.value.Contains("test-access") && !vault.value.Contains("password"));
				var roster = JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Roster").text).cards;
				await account.Register("Example_42", "player@example.invalid", "fixture-password", token);
				var standings = await account.ReadStandings(token);
				Assert(!account.IsDeveloper && await account.HealthStatus(token) == "Online" && standings?.self?.tier == "Gold" && standings.seasonName == "Beta Season 2");
				var daily = await account.ReadDaily(null, null, token);
				Assert(daily.reward.Label == "common pack" && daily.challenges[0].complete);
				// The second call passes the returned day and challenge id. The delegate accepts a
				// daily request only if a -claim URL carries both in its body, or if a plain URL
				// has no body.
				await account.ReadDaily(daily.day, daily.challenges[0].id, token);
				Debug.Log("Home services passed: registration payload, rank, role restriction, health, daily progress and claim contract.");
				var decks = await account.ReadDecks(roster, null, token);
				// Index 1 follows the reply's default_id, which names the second deck. Its two
				// Temptation__holo copies must resolve to two Greed cards, and this two-card deck
				// must report an Issue.
				Assert(decks.Index == 1 && decks.Selected.Count == 2 && decks.Selected.Issue != null && decks.Selected.Cards.All(c => c.name == "Greed" && c.variantId == "Temptation__holo"));
				var args = Environment.GetCommandLineArgs();
				int fixture = Array.IndexOf(args, "-deckFixture");
				// The deck fixture checks run only when a JSON file path follows -deckFixture.
				if (fixture >= 0)
				{
					string json = File.ReadAllText(args[fixture + 1]);
					bool wrongOwnerRejected = false;
					// Read must throw AccountError when the requested owner does not match the
					// fixture's owner.
					try { SavedDecks.Read(json, "wrong-owner", roster); } catch (AccountError) { wrongOwnerRejected = true; }
					if (!wrongOwnerRejected) throw new Exception("Accepted wrong-owner deck");
					var offline = SavedDecks.Read(json, "offline-collection", roster).Selected;
					var cardsOpen = new Regex("\"cards\"\\s*:\\s*\\{");
					// The count of 1 limits the replacement to the first cards object, adding a
					// zero-copy Temptation__holo entry that must leave the selected deck
					// unchanged.
					var zeroCopies = cardsOpen.Replace(json, "\"cards\":{\"Temptation__holo\":0,", 1);
					var withZero = SavedDecks.Read(zeroCopies, "offline-collection", roster).Selected;
					Assert(withZero.Issue == null && withZero.Count == 40 && withZero.Cards.Select(c => c.variantId).SequenceEqual(offline.Cards.Select(c => c.variantId)));
					// Inserts top-level entitlements and a deckValidity verdict for saved-existing
					// right after the first opening brace.
					Func<string, string> withAggregate = (result) => zeroCopies.Insert(zeroCopies.IndexOf('{') + 1, "\"entitlements\":{\"unlockAllCards\":true},\"deckValidity\":{\"saved-existing\":" + result + "},");
					var complete = SavedDecks.Read(withAggregate("{\"playable\":true,\"needsCards\":false}"), "offline-collection", roster).Selected;
					Assert(complete.Issue == null && complete.Cards.Count == 40);
					var stale = zeroCopies.Insert(zeroCopies.IndexOf('{') + 1, "\"deckValidity\":{\"saved-existing\":{\"playable\":false,\"needsCards\":true}},");
					// Without the unlock entitlement, a verdict that is not playable and needs
					// cards must surface exactly this issue.
					Assert(SavedDecks.Read(stale, "offline-collection", roster).Selected.Issue == "More owned copies needed");
					// A negative count and a count above forty must both produce an issue.
					foreach (int invalid in new[] { -1, 41 })
						Assert(SavedDecks.Read(cardsOpen.Replace(json, "\"cards\":{\"Temptation__holo\":" + invalid + ",", 1),
							"offline-collection", roster).Selected.Issue != null);
					Debug.Log("Zero-copy finish compatibility and invalid quantity checks passed.");
					Assert(offline.Name == "Original deck" && offline.Count == 40 && offline.Issue == null);
					var battle = new Battle(roster, 9, false, 0, offline.Cards.ToArray());
					// An opening hand of five leaves 35 of the 40 cards in the deck.
					Assert(battle.Hands[0].Count == 5 && battle.DeckCount(0) == 35);
					// Draw is non-public, so it is called through reflection. Thirty-five draws
					// empty the deck, and the hand must then match the whole saved deck by
					// variant.
					var draw = battle.GetType().GetMethod("Draw", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
					for (int i = 0; i < 35; i++) draw.Invoke(battle, new object[] { 0 });
					Assert(battle.DeckCount(0) == 0 && battle.Hands[0].OrderBy(c => c.variantId).SequenceEqual(offline.Cards.OrderBy(c => c.variantId)));
					Debug.Log("Worker deck fixture passed: owner, default deck, full forty-card draw and copy counts.");
				}

				// A stored session survives an outage, is restored afterwards and
				// its refresh token keeps rotating.
				var reopened = new PlayerAccount(vault, request);
				// The outage throws before the token route is reached, so rotation stays at 1 and
				// the stored rotation-1 session must survive.
				outage = true;
				try { await reopened.Restore(token); throw new Exception("Expected outage"); } catch (AccountError) { }
				Assert(!reopened.SignedIn && vault.value.Contains("rotation-1"));
				outage = false;
				// Restore presents rotation-1, receives rotation-2 and reads the profile a second
				// time. The refresh below then sends rotation-2 and stores rotation-3.
				Assert(await reopened.Restore(token) && reads == 2);
				await reopened.RefreshSession(token);
				Assert(vault.value.Contains("rotation-3"));

				// A definitive rejection clears the local session.
				reject = true;
				// Unlike the 503 above, a 400 reply must sign out and delete the stored session.
				try { await reopened.RefreshSession(token); throw new Exception("Expected rejection"); } catch (AccountError) { }
				Assert(!reopened.SignedIn && vault.value == null);
				// A rejected login must also leave the account signed out.
				try { await reopened.Login("player@example.invalid", "fixture-password", false, token); throw new Exception("Expected rejection"); } catch (AccountError) { }
				Assert(!reopened.SignedIn);

				// Session-only sign-in works as designed without opening platform
				// storage. Sign-out always forgets again.
				reject = false;
				await reopened.Login("player@example.invalid", "fixture-password", false, token);
				// With remember false, nothing is written, so the vault stays null after the
				// earlier delete.
				Assert(reopened.SignedIn && vault.value == null);
				reopened.SignOut();
				Assert(!reopened.SignedIn);
				Debug.Log("Account playback passed: login, owner-scoped profile, remembered session, rotation, outage retry, rejected login, session-only login and sign-out.");
				Application.Quit(0);
			}
			catch (Exception exception)
			{
				Debug.LogError("Account playback failed: " + exception.GetType().Name + " " + exception.Message);
				Application.Quit(2);
			}
		}

		/// <summary>
		/// In-memory session store whose value is null when nothing is saved, which lets the
		/// assertions inspect exactly what the account persists.
		/// </summary>
		sealed class Vault : ISessionVault
		{
			internal string value;
			public string Read() { return value; }
			public void Write(string next) { value = next; }
			public void Delete() { value = null; }
		}

		/// <summary>
		/// Any false condition throws, and the catch in Verify turns that into exit code 2.
		/// </summary>
		internal static void Assert(bool valid)
		{
			if (!valid) throw new Exception("Account integration assertion failed");
		}
	}
}
