/*
 * Tests of PlayerAccount. Three of them give it a scripted PlayerAccount.Request that answers by
 * path and records the bearer or body it is sent. One runs the built-in HTTP transport against a
 * local HttpListener. One starts the Player.dll host in its own dotnet process with
 * -checkAccounts. Vault holds the stored session string in memory, so each test can look at what
 * was kept or deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valrerex;
using Xunit;

namespace Valrerex.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Every scripted login or refresh returns this grant, so access-1 and refresh-1 mark a
        /// fresh grant and refresh-0 marks a session stored earlier.
        /// </summary>
        const string Grant = "{\"access_token\":\"access-1\",\"refresh_token\":\"refresh-1\",\"expires_in\":3600,\"user\":{\"id\":\"owner-1\"}}";
        const string Profile = "[{\"id\":\"owner-1\",\"username\":\"Tester\"}]";
        /// <summary>
        /// One deck holding 40 copies of Recruit, so the 40 asserted below counts copies, not
        /// distinct cards.
        /// </summary>
        const string State = "{\"accountId\":\"owner-1\",\"catalog\":{\"variants\":{\"Recruit\":{\"base\":\"Recruit\"}}},\"decks\":{\"decks\":[{\"id\":\"a\",\"name\":\"Line\",\"cards\":{\"Recruit\":40}}]}}";

        sealed class Vault : ISessionVault
        {
            internal string value;
            public string Read() { return value; }
            public void Write(string next) { value = next; }
            /// <summary>
            /// Delete sets null, so a test can check that the stored session was forgotten with
            /// Assert.Null.
            /// </summary>
            public void Delete() { value = null; }
        }

        /// <summary>
        /// The game's own account check (AccountPlaybackCheck) under the host, as a player would
        /// start it: it quits with 0 only when every step of its scripted service passed.
        /// </summary>
        [Fact]
        public async Task CheckAccountsPassesUnderTheHost()
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            // A fresh temporary data folder means the check starts without any stored session from
            // earlier runs.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "-batchmode", "-checkAccounts",
                "-persistentDataPath", Directory.CreateTempSubdirectory("valrerex-accounts").FullName })
                start.ArgumentList.Add(arg);
            using (Process host = Process.Start(start))
            using (var limit = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                // Both streams are read before the wait, because a redirected pipe that fills up
                // unread would block the host and it would never exit.
                Task<string> output = host.StandardOutput.ReadToEndAsync(), errors = host.StandardError.ReadToEndAsync();
                try { await host.WaitForExitAsync(limit.Token); }
                catch (OperationCanceledException) { host.Kill(true); throw; }
                // Any exit code other than 0 fails the test and shows the host's standard error as
                // the message.
                Assert.True(host.ExitCode == 0, await errors);
            }
        }

        [Fact]
        public async Task LoginThenDeckReadSendsTheAccessToken()
        {
            var bearers = new Dictionary<string, string>();
            PlayerAccount.Request request = (path, json, bearer, cancel) =>
            {
                // Keys drop the query string, and the bearer is recorded before the path is
                // matched, so refused paths are recorded too.
                bearers[path.Split('?')[0]] = bearer;
                if (path == "/auth/v1/token?grant_type=password") return Task.FromResult(Grant);
                if (path.StartsWith("/rest/v1/player_profiles?")) return Task.FromResult(Profile);
                if (path == "/api/collection/state") return Task.FromResult(State);
                // Any other path is refused with 404, so an unexpected call surfaces as an
                // AccountError.
                throw new AccountError(404, path);
            };
            var account = new PlayerAccount(null, request);
            await account.Login("tester@example.invalid", "secret", false, CancellationToken.None);
            SavedDecks decks = await account.ReadDecks(new[] { new Card { name = "Recruit" } }, null, CancellationToken.None);
            // The password grant is sent with no bearer. Later calls carry the access token from
            // Grant.
            Assert.Null(bearers["/auth/v1/token"]);
            Assert.Equal("access-1", bearers["/rest/v1/player_profiles"]);
            Assert.Equal("access-1", bearers["/api/collection/state"]);
            Assert.Equal("Tester", account.Name);
            Assert.Equal(40, decks.Selected.Cards.Count);
        }

        [Fact]
        public async Task RefusedRefreshSignsOutAndForgetsTheStoredSession()
        {
            var vault = new Vault();
            bool refuse = false;
            PlayerAccount.Request request = (path, json, bearer, cancel) =>
            {
                // Profile reads are still answered while refusing, so only token requests are
                // refused.
                if (path.StartsWith("/rest/v1/player_profiles?")) return Task.FromResult(Profile);
                if (refuse) throw new AccountError(400, "Invalid Refresh Token");
                return Task.FromResult(Grant);
            };
            var account = new PlayerAccount(vault, request);
            await account.Login("tester@example.invalid", "secret", true, CancellationToken.None);
            Assert.Contains("refresh-1", vault.value);
            // Only the refresh token is kept in the vault, never the access token.
            Assert.DoesNotContain("access-1", vault.value);
            refuse = true;
            // After a 400 refusal, RefreshSession throws, and the account is then signed out and
            // the vault is cleared.
            await Assert.ThrowsAsync<AccountError>(() => account.RefreshSession(CancellationToken.None));
            Assert.False(account.SignedIn);
            Assert.Null(vault.value);
        }

        [Fact]
        public async Task OutageKeepsTheStoredSessionAndALaterRestoreRotatesIt()
        {
            // A session stored before start, holding only the refresh token and the user id.
            var vault = new Vault { value = "{\"refresh_token\":\"refresh-0\",\"user\":\"owner-1\"}" };
            bool outage = true;
            string presented = null;
            PlayerAccount.Request request = (path, json, bearer, cancel) =>
            {
                if (outage) throw new AccountError(503, "Temporary outage");
                if (path.StartsWith("/rest/v1/player_profiles?")) return Task.FromResult(Profile);
                // Records the body of the token request, to show which refresh token Restore
                // presented.
                presented = json;
                return Task.FromResult(Grant);
            };
            var account = new PlayerAccount(vault, request);
            // During a 503 outage Restore throws instead of returning false. Unlike the 400
            // refusal above, the vault keeps refresh-0.
            await Assert.ThrowsAsync<AccountError>(() => account.Restore(CancellationToken.None));
            Assert.False(account.SignedIn);
            Assert.Contains("refresh-0", vault.value);
            outage = false;
            // Once the service is back, Restore presents the stored refresh-0 and stores the
            // rotated refresh-1.
            Assert.True(await account.Restore(CancellationToken.None));
            Assert.Contains("refresh-0", presented);
            Assert.Contains("refresh-1", vault.value);
        }

        [Fact]
        public async Task HttpTransportSendsTheTokenAndTurnsARefusalIntoAccountError()
        {
            // Binding to port 0 lets the system pick a free port. The probe is then stopped so
            // that HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                string stateBearer = null;
                Task serve = Task.Run(async () =>
                {
                    // Serves three requests: the token, the profile and the deck state. If fewer
                    // arrive, the wait at the end times out.
                    for (int i = 0; i < 3; i++)
                    {
                        HttpListenerContext context = await listener.GetContextAsync();
                        string path = context.Request.Url.PathAndQuery;
                        int status = 200;
                        string body = path.StartsWith("/auth/v1/token") ? Grant : path.StartsWith("/rest/v1/player_profiles") ? Profile : null;
                        if (path == "/api/collection/state")
                        {
                            stateBearer = context.Request.Headers["Authorization"];
                            // A 428 with a JSON message field, which the test expects to come back
                            // as AccountError.Status and AccountError.Message.
                            status = 428;
                            body = "{\"message\":\"Set up your collection first.\"}";
                        }
                        // Paths with no scripted body get an empty JSON object.
                        byte[] bytes = Encoding.UTF8.GetBytes(body ?? "{}");
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
                // Address is static, so it is restored in finally to keep other tests on the
                // default.
                string address = PlayerAccount.Address;
                PlayerAccount.Address = "http://127.0.0.1:" + port;
                try
                {
                    // With no Request given, calls go over HTTP to Address, as the listener's
                    // answers show.
                    var account = new PlayerAccount(null, null);
                    await account.Login("tester@example.invalid", "secret", false, CancellationToken.None);
                    AccountError refusal = await Assert.ThrowsAsync<AccountError>(() =>
                        account.ReadDecks(new[] { new Card { name = "Recruit" } }, null, CancellationToken.None));
                    Assert.Equal(428, refusal.Status);
                    Assert.Equal("Set up your collection first.", refusal.Message);
                    Assert.Equal("Bearer access-1", stateBearer);
                }
                finally { PlayerAccount.Address = address; }
                // Throws TimeoutException if the server loop has not finished within 10 s.
                await serve.WaitAsync(TimeSpan.FromSeconds(10));
            }
        }
    }
}
