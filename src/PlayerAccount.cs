/*
 * The game's client of the account service. Every call names a path on the service, the
 * Supabase-style /auth/v1 and /rest/v1 routes or the game's own /api routes, and goes either
 * through a Request delegate that a self-check hands in or through HttpClient to the address after
 * -service (http://127.0.0.1:5080 by default): a read when the body is null and a post otherwise.
 * A reply outside 2xx becomes AccountError with its status and the service's own message. A login
 * is a password grant followed by one profile read. The access token lives in memory only; with
 * remember set, the vault keeps just the refresh token and user id, and every later grant writes
 * the rotated token there. A 400 or 401 on a refresh ends the session and deletes the stored one,
 * while any other failure, an outage included, leaves it for a later try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valrerex
{
    internal sealed class PlayerAccount
    {
        /// <summary>
        /// One service call: path with its query, the JSON body or null for a read, and the access
        /// token or null. The reply text comes back; a refusal throws AccountError.
        /// </summary>
        internal delegate Task<string> Request(string path, string json, string bearer, CancellationToken cancel);

        /// <summary>
        /// Rows shown per match-history page. One more is asked for, so a full extra row tells
        /// that older matches remain.
        /// </summary>
        const int Page = 10;
        static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Base address of the service: the -service switch, else port 5080 on this machine. It is
        /// read once, and a trailing slash is dropped so that paths can start with one.
        /// </summary>
        internal static string Address = Service();
        readonly ISessionVault vault;
        readonly Request request;
        /// <summary>
        /// user is the account id from the last grant. remembered says whether rotated refresh
        /// tokens go back to the vault.
        /// </summary>
        string access, refresh, user, notice;
        bool remembered;
        /// <summary>
        /// Realtime clock value after which the access token should be renewed, one minute before
        /// it expires.
        /// </summary>
        float renewAt;

        /// <summary>
        /// With no delegate, requests go to the service over HTTP. A null vault means no session
        /// is ever remembered.
        /// </summary>
        internal PlayerAccount(ISessionVault vault, Request request)
        {
            this.vault = vault;
            this.request = request ?? Send;
        }

        internal bool SignedIn => access != null;
        internal bool NeedsRefresh => SignedIn && Time.realtimeSinceStartup >= renewAt;
        internal bool IsDeveloper { get; private set; }
        internal string Name { get; private set; }
        /// <summary>
        /// A message for the player left by the last session change, such as a vault that could
        /// not be opened. Reading it clears it, so it is shown once.
        /// </summary>
        internal string Notice { get { string text = notice; notice = null; return text; } }

        static string Service()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-service");
            return (at >= 0 && at + 1 < args.Length ? args[at + 1] : "http://127.0.0.1:5080").TrimEnd('/');
        }

        /// <summary>
        /// The HTTP transport. The build goes along in a header so the service can answer
        /// UPDATE_REQUIRED, which GameRelease.Rejected then records before the error is thrown.
        /// </summary>
        static async Task<string> Send(string path, string json, string bearer, CancellationToken cancel)
        {
            using (var message = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, Address + path))
            {
                message.Headers.Add("X-Valrerex-Build", GameRelease.Build.ToString());
                if (bearer != null) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                if (json != null) message.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (HttpResponseMessage reply = await http.SendAsync(message, cancel))
                {
                    string text = await reply.Content.ReadAsStringAsync(cancel);
                    if (reply.IsSuccessStatusCode) return text;
                    if (GameRelease.Rejected(text)) throw new AccountError((long)reply.StatusCode, "Please update Forty Sigils to continue playing.");
                    Problem problem = null;
                    try { problem = Read<Problem>(text); } catch (Exception) { }
                    throw new AccountError((long)reply.StatusCode, problem?.msg ?? problem?.message ?? problem?.error_description ?? problem?.error
                        ?? "The service could not complete the request (" + (int)reply.StatusCode + ").");
                }
            }
        }

        /// <summary>
        /// Parses with the same simple dictionary setting as SavedDecks.Read. Empty text gives null.
        /// </summary>
        static T Read<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) return (T)serializer.ReadObject(stream);
        }

        static string Write<T>(T body)
        {
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream()) { serializer.WriteObject(stream, body); return Encoding.UTF8.GetString(stream.ToArray()); }
        }

        /// <summary>
        /// Every call goes through here, so a delegate that throws at once still hands back a
        /// faulted task, as the HTTP transport does.
        /// </summary>
        async Task<string> Call(string path, string json, string bearer, CancellationToken cancel) => await request(path, json, bearer, cancel);

        /// <summary>A data route, carrying the access token.</summary>
        Task<string> Data(string path, string json, CancellationToken cancel) => Call(path, json, access, cancel);

        async Task<Session> Grant(string kind, string json, CancellationToken cancel)
            => Read<Session>(await Call("/auth/v1/token?grant_type=" + kind, json, null, cancel));

        /// <summary>
        /// Takes the granted tokens. Only the refresh token and user id are written, and only when
        /// remembering; a vault that refuses leaves a session-only sign-in and says so in Notice.
        /// </summary>
        void Adopt(Session session, bool remember)
        {
            access = session.access_token;
            refresh = session.refresh_token;
            user = session.user?.id ?? user;
            renewAt = Time.realtimeSinceStartup + Math.Max(0, session.expires_in - 60);
            remembered = remember && vault != null;
            if (!remembered) return;
            try { vault.Write(Write(new Stored { refresh_token = refresh, user = user })); }
            catch (InvalidOperationException e) { remembered = false; notice = e.Message; }
        }

        /// <summary>Drops the session in memory only; the vault is left alone.</summary>
        void Forget()
        {
            access = refresh = user = Name = null;
            IsDeveloper = remembered = false;
        }

        /// <summary>
        /// A failed grant leaves the account signed out. A failed profile read leaves it signed in
        /// without a name, which the menu offers to retry.
        /// </summary>
        internal async Task Login(string email, string password, bool remember, CancellationToken cancel)
        {
            Forget();
            Adopt(await Grant("password", Write(new Credentials { email = email.Trim(), password = password }), cancel), remember);
            await LoadProfile(cancel);
        }

        /// <summary>
        /// False when nothing is stored. Otherwise the stored refresh token is granted a new
        /// session and the profile is read; any failure is thrown, and only a rejection of the
        /// token forgets the stored session.
        /// </summary>
        internal async Task<bool> Restore(CancellationToken cancel)
        {
            Forget();
            Stored stored;
            try { stored = Read<Stored>(vault?.Read()); }
            catch (InvalidOperationException e) { notice = e.Message; return false; }
            if (string.IsNullOrEmpty(stored?.refresh_token)) return false;
            refresh = stored.refresh_token;
            user = stored.user;
            remembered = true;
            await RefreshSession(cancel);
            await LoadProfile(cancel);
            return true;
        }

        internal async Task RefreshSession(CancellationToken cancel)
        {
            Session session;
            try { session = await Grant("refresh_token", Write(new Renewal { refresh_token = refresh }), cancel); }
            catch (AccountError e) when (e.Status == 400 || e.Status == 401) { SignOut(); throw; }
            Adopt(session, remembered);
        }

        internal async Task LoadProfile(CancellationToken cancel)
        {
            Profile[] rows = Read<Profile[]>(await Data("/rest/v1/player_profiles?select=id,username,role&id=eq." + user, null, cancel));
            Profile profile = rows?.FirstOrDefault(p => p.id == user) ?? throw new AccountError(404, "Your player profile could not be found.");
            Name = profile.username;
            IsDeveloper = profile.role == "admin";
        }

        /// <summary>Forgets the session here and in the vault.</summary>
        internal void SignOut()
        {
            Forget();
            try { vault?.Delete(); }
            catch (InvalidOperationException e) { notice = e.Message; }
        }

        /// <summary>
        /// Sign-up sends no token. The account is confirmed by email, so this does not sign in.
        /// </summary>
        internal Task Register(string name, string email, string pass, CancellationToken cancel)
            => Call("/auth/v1/signup", Write(new Credentials { email = email.Trim(), password = pass, data = new Profile { username = name.Trim() } }), null, cancel);

        internal Task Recover(string email, CancellationToken cancel)
            => Call("/auth/v1/recover", Write(new Credentials { email = email.Trim() }), null, cancel);

        /// <summary>
        /// The emailed code is exchanged for a short-lived token that only sets the new password;
        /// the player then logs in as usual.
        /// </summary>
        internal async Task Reset(string email, string code, string pass, CancellationToken cancel)
        {
            Session verified = Read<Session>(await Call("/auth/v1/verify", Write(new Verification { type = "recovery", email = email.Trim(), token = code.Trim() }), null, cancel));
            await Call("/auth/v1/user", Write(new Credentials { password = pass }), verified?.access_token, cancel);
        }

        /// <summary>
        /// The current password is proven by a fresh grant, whose session then replaces this one.
        /// A new email waits in pending until confirmed; a new password may also end every other
        /// session. The returned line is shown under the form.
        /// </summary>
        internal async Task<string> UpdateLogin(Career journal, bool mail, string old, string value, bool others, CancellationToken cancel)
        {
            Session proof;
            try { proof = await Grant("password", Write(new Credentials { email = journal.email, password = old }), cancel); }
            catch (AccountError e) when (e.Status == 400) { throw new AccountError(400, "The current password is incorrect."); }
            Adopt(proof, remembered);
            if (mail)
            {
                await Data("/auth/v1/user", Write(new Credentials { email = value.Trim() }), cancel);
                journal.pending = value.Trim();
                return "Check both inboxes to confirm the new address.";
            }
            await Data("/auth/v1/user", Write(new Credentials { password = value }), cancel);
            if (others) await Data("/auth/v1/logout?scope=others", "{}", cancel);
            return others ? "Password changed. Other devices were signed out." : "Password changed.";
        }

        /// <summary>"Online" only when the service and its sign-in backend both report ready.</summary>
        internal async Task<string> HealthStatus(CancellationToken cancel)
        {
            Health health = Read<Health>(await Call("/health", null, null, cancel));
            return health != null && health.ok && health.supabaseReady ? "Online" : "Unavailable";
        }

        /// <summary>Raw release JSON for GameRelease.Parse; it needs no session.</summary>
        internal static Task<string> ReadRelease(CancellationToken cancel) => Send("/api/release", null, null, cancel);

        /// <summary>
        /// Moves the training intro from one step to another and returns the step the service
        /// keeps; -1 and -1 only read it.
        /// </summary>
        internal async Task<int> Intro(int from, int to, CancellationToken cancel)
            => Read<IntroStep>(await Data("/rest/v1/rpc/valrerex_my_intro", Write(new IntroMove { from = from, to = to }), cancel)).step;

        internal Task SetupCollection(CancellationToken cancel) => Data("/api/collection/setup", "{}", cancel);

        internal Task PickStarter(string id, CancellationToken cancel) => Data("/api/collection/starter", Write(new StarterPick { starter = id }), cancel);

        /// <summary>
        /// The snapshot must belong to the signed-in account. A 428 from the service, meaning no
        /// collection yet, is thrown as it is.
        /// </summary>
        internal async Task<SavedDecks> ReadDecks(Card[] roster, string preferred, CancellationToken cancel)
            => SavedDecks.Read(await Data("/api/collection/state", null, cancel), user, roster, preferred);

        /// <summary>
        /// A payload made for another account, such as a draft left by an earlier player, is never
        /// uploaded to this one.
        /// </summary>
        internal async Task SaveLibrary(string owner, string payload, CancellationToken cancel)
        {
            if (owner != user) throw new AccountError(409, "These decks belong to another account.");
            await Data("/api/collection/decks", payload, cancel);
        }

        /// <summary>
        /// Without a day this reads the board. With one it claims: the login reward when challenge
        /// is null, otherwise that challenge. expires is set on the realtime clock from the time
        /// left until resetAt, measured against the service clock when the reply gives it.
        /// </summary>
        internal async Task<DailyBoard> ReadDaily(string day, string challenge, CancellationToken cancel)
        {
            string text = day == null ? await Data("/api/collection/daily", null, cancel)
                : await Data("/api/collection/daily-claim", Write(challenge == null ? new DailyClaim { day = day, kind = "login" } : new DailyClaim { day = day, challenge = challenge }), cancel);
            DailyBoard board = Read<DailyBoard>(text);
            long now = board.serverNow > 0 ? board.serverNow : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            board.expires = Time.realtimeSinceStartup + (board.resetAt - now) / 1000f;
            return board;
        }

        /// <summary>action is "start" or "finish"; the reply is passed back unread.</summary>
        internal Task<string> PracticeDaily(string action, string json, CancellationToken cancel) => Data("/api/collection/practice-" + action, json, cancel);

        /// <summary>path is relative to the ranked service, e.g. "rooms/ABCDEF/state".</summary>
        internal Task<string> RankedRequest(string path, string json, CancellationToken cancel) => Data("/api/ranked/unity/" + path, json, cancel);

        /// <summary>A null order reads; any other is posted.</summary>
        internal async Task<ShopReply> ShopRequest(string path, ShopOrder order, CancellationToken cancel)
            => JsonUtility.FromJson<ShopReply>(await Data(path, order == null ? null : JsonUtility.ToJson(order), cancel));

        /// <summary>
        /// Every commander change and read is a post; "{}" only reads the current state.
        /// </summary>
        internal async Task<CommanderState> ReadCommander(string json, CancellationToken cancel)
            => JsonUtility.FromJson<CommanderState>(await Data("/api/players/commander", json, cancel));

        internal Task<string> Social(string body, CancellationToken cancel) => Data("/api/social", body, cancel);

        /// <summary>action is "public" for the bulletin feed or "report" for a support report.</summary>
        internal Task<string> StaffService(string action, string json, CancellationToken cancel) => Data("/api/staff/" + action, json, cancel);

        /// <summary>The team avatar of the account.</summary>
        internal async Task<string> ReadTeam(CancellationToken cancel) => Read<Access>(await Data("/api/players/access", null, cancel))?.avatar;

        /// <summary>
        /// Sends the journal's access revision with the new avatar, and the journal takes the
        /// confirmed access back.
        /// </summary>
        internal async Task Avatar(Career journal, string id, CancellationToken cancel)
        {
            Access confirmed = Read<Access>(await Data("/api/players/avatar", Write(new Access { avatar = id, revision = journal?.access?.revision ?? 0 }), cancel));
            if (journal != null) journal.access = confirmed;
        }

        internal async Task<Record> ReadRecord(CancellationToken cancel)
            => Read<PlayerPage>(await Data("/api/players/profile?username=" + Uri.EscapeDataString(Name ?? ""), null, cancel))?.player?.statistics;

        /// <summary>
        /// The leaderboard summary plus the season list. When the summary names no season, the
        /// current season from the list fills the name and record.
        /// </summary>
        internal async Task<Rankings> ReadStandings(CancellationToken cancel)
        {
            Rankings ranks = Read<Rankings>(await Data("/api/leaderboard?rankedSummary=1&profiles=1", null, cancel));
            ranks.seasons = Read<SeasonList>(await Data("/rest/v1/rpc/valrerex_my_seasons", "{}", cancel))?.seasons;
            SeasonRecord current = ranks.seasons?.FirstOrDefault(s => s.current);
            if (string.IsNullOrEmpty(ranks.seasonName)) ranks.seasonName = current?.name;
            if (ranks.season == null) ranks.season = current;
            if (ranks.inactivity != null) ranks.inactivity.received = Time.realtimeSinceStartup;
            return ranks;
        }

        /// <summary>
        /// Each part of the journal is read on its own. A part that fails stays empty, which the
        /// journal shows with a Retry; only cancellation is thrown.
        /// </summary>
        internal Task ReadCareer(Career into, CancellationToken cancel)
        {
            async Task Part(Func<Task> read)
            {
                try { await read(); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
            }
            return Task.WhenAll(
                Part(async () => into.access = Read<Access>(await Data("/api/players/access", null, cancel))),
                Part(async () => { AuthUser me = Read<AuthUser>(await Data("/auth/v1/user", null, cancel)); into.email = me.email; into.pending = me.new_email; }),
                Part(async () => { PlayerPage page = Read<PlayerPage>(await Data("/api/players/profile?username=" + Uri.EscapeDataString(Name ?? ""), null, cancel)); into.joined = page.player?.joinedAt; into.record = page.player?.statistics; }),
                Part(async () => into.cleared = Read<StoryState>(await RankedRequest("conquest/state", null, cancel))?.story?.cleared ?? -1));
        }

        /// <summary>
        /// Appends the next page of one match log: 0 ranked results, 1 other matches, 2 the
        /// saved match records. A finished log is not read again. A failure marks the log failed
        /// and leaves more set, so the journal offers to retry it.
        /// </summary>
        internal async Task ReadMatches(Career into, int log, CancellationToken cancel)
        {
            Career.Log page = into.logs[log];
            if (page.loaded && !page.more) return;
            string query = "offset=" + page.rows.Count + "&limit=" + (Page + 1);
            try
            {
                Played[] rows = Rows(await Data(log == 0 ? "/rest/v1/valrerex_ranked_results?select=*&order=finished_at.desc&" + query
                    : log == 1 ? "/rest/v1/valrerex_matches?select=*&order=finished_at.desc&" + query
                    : "/api/collection/career?" + query, null, cancel), log);
                page.more = rows.Length > Page;
                page.rows.AddRange(rows.Take(Page));
                page.failed = false;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { page.failed = page.more = true; }
            page.loaded = true;
        }

        /// <summary>
        /// Log 2 comes wrapped in rows and holds snapshots; log 0 holds ranked results. Every row
        /// learns whose view it is, so Result and Delta read for this player.
        /// </summary>
        Played[] Rows(string text, int log)
        {
            Played[] rows = (log == 2 ? Read<CareerPage>(text)?.rows : Read<Played[]>(text)) ?? Array.Empty<Played>();
            foreach (Played row in rows)
            {
                row.viewer = user;
                row.ranked |= log == 0;
                row.snapshot |= log == 2;
            }
            return rows;
        }

        /// <summary>
        /// This player's ranked result for the room, or null while none is recorded.
        /// </summary>
        internal async Task<Played> MatchReceipt(RankedRoom room, CancellationToken cancel)
            => Rows(await Data("/rest/v1/valrerex_ranked_results?select=*&room_code=eq." + Uri.EscapeDataString(room.code), null, cancel), 0).FirstOrDefault();

        /// <summary>
        /// The receipt for the current room through the session, or null when there is no session
        /// or room or the read fails, so the panel can offer a retry.
        /// </summary>
        internal static async Task<Played> MatchHonorEstimate(AccountSession session)
        {
            RankedRoom room = RankedRoom.Current;
            if (!session || room == null) return null;
            try { return await session.MatchReceipt(room); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// One finished match as a log row. Player one or two is this player when the id matches
        /// viewer; a snapshot is always told from player one's side.
        /// </summary>
        [DataContract]
        internal sealed class Played
        {
            [DataMember] public string mode, started_at, finished_at, finish_reason, room_code;
            [DataMember] public string player_one, player_two, player_one_name, player_two_name, winner_id;
            [DataMember] public int? winner, player_one_delta, player_two_delta, honor;
            [DataMember] public bool? won;
            [DataMember] public int rounds;
            /// <summary>Share of the board in percent for player one; negative when not recorded.</summary>
            [DataMember] public int territory;
            [DataMember] public bool ranked, snapshot;
            [DataMember] public string[] deck;
            [DataMember] public Totals[] totals;
            /// <summary>Set by the journal from the paired snapshot; not part of the reply.</summary>
            public int? recordedHonor;
            internal string viewer;

            [OnDeserializing] void Defaults(StreamingContext context) { territory = -1; }

            int Seat => player_one != null && player_one == viewer ? 0 : player_two != null && player_two == viewer ? 1 : snapshot ? 0 : -1;
            /// <summary>Title case of mode; a ranked result without one reads "Ranked".</summary>
            internal string Mode => string.IsNullOrEmpty(mode) ? (ranked ? "Ranked" : "Match") : char.ToUpperInvariant(mode[0]) + mode.Substring(1);
            /// <summary>
            /// From the winning seat when this player's seat is known, then from winner_id, then
            /// from won; "—" when none tells.
            /// </summary>
            internal string Result
            {
                get
                {
                    bool? victory = winner.HasValue && Seat >= 0 ? winner == Seat : !string.IsNullOrEmpty(winner_id) ? winner_id == viewer : won;
                    return victory == null ? "—" : victory.Value ? "Victory" : "Defeat";
                }
            }
            internal bool ByForfeit => finish_reason == "forfeit";
            internal string Self => Seat == 0 ? player_one_name : Seat == 1 ? player_two_name : null;
            internal string Opponent => (Seat == 1 ? player_one_name : player_two_name) ?? "Opponent";
            /// <summary>MinValue when finished_at is missing or unreadable.</summary>
            internal DateTimeOffset End => DateTimeOffset.TryParse(finished_at, out DateTimeOffset end) ? end : DateTimeOffset.MinValue;
            /// <summary>This player's Honor change, falling back to the honor a snapshot recorded.</summary>
            internal int? Delta => (Seat == 0 ? player_one_delta : Seat == 1 ? player_two_delta : null) ?? honor;
            /// <summary>Signed, e.g. "+2" or "-1"; null without a Delta.</summary>
            internal string Honor => Delta?.ToString("+0;-0;0");

            [DataContract]
            internal sealed class Totals
            {
                [DataMember] public int deployed, defeated, damage, healing;
                [DataMember] public string best;
            }
        }

        /// <summary>
        /// What the journal shows. cleared stays negative until the campaign is read, and each of
        /// the three logs fills page by page.
        /// </summary>
        internal sealed class Career
        {
            internal Access access;
            internal string email, pending, joined;
            internal Record record;
            internal int cleared = -1;
            internal readonly Log[] logs = { new Log(), new Log(), new Log() };

            internal sealed class Log
            {
                internal readonly List<Played> rows = new List<Played>();
                internal bool more, failed, loaded;
            }
        }

        [DataContract]
        internal sealed class Access
        {
            [DataMember] public string avatar;
            [DataMember] public int revision;
        }

        [DataContract]
        internal sealed class Record
        {
            [DataMember] public int rankedWins, rankedLosses, rankedDraws;
        }

        [DataContract]
        internal sealed class Rankings
        {
            [DataMember] public Standing self;
            [DataMember] public Standing[] top;
            [DataMember] public HonorProgress progress;
            [DataMember] public string seasonName;
            [DataMember] public SeasonRecord season;
            [DataMember] public Inactivity inactivity;
            /// <summary>From the season list, newest first as the service gives it.</summary>
            public SeasonRecord[] seasons;
        }

        [DataContract]
        internal sealed class Standing
        {
            [DataMember] public string tier, username, portrait, title;
            [DataMember] public int position;
            [DataMember] public bool is_self;
        }

        [DataContract]
        internal sealed class HonorProgress
        {
            [DataMember] public int honor, target;
            [DataMember] public string nextRank;
        }

        [DataContract]
        internal sealed class SeasonRecord
        {
            [DataMember] public string name;
            [DataMember] public bool available, current;
            [DataMember] public int wins, losses, draws;
            [DataMember] public int? honor;
        }

        /// <summary>
        /// daily is the Honor lost each day once active. Remaining counts the seconds down from
        /// the moment the standings arrived.
        /// </summary>
        [DataContract]
        internal sealed class Inactivity
        {
            [DataMember] public int? daily;
            [DataMember] public bool active;
            [DataMember] public int secondsRemaining;
            internal float received;
            internal int Remaining => Math.Max(0, secondsRemaining - (int)(Time.realtimeSinceStartup - received));
        }

        [DataContract] sealed class Session
        {
            [DataMember] public string access_token, refresh_token;
            [DataMember] public int expires_in;
            [DataMember] public AuthUser user;
        }
        [DataContract] sealed class AuthUser { [DataMember] public string id, email, new_email; }
        [DataContract] sealed class Stored { [DataMember] public string refresh_token, user; }
        [DataContract] sealed class Renewal { [DataMember] public string refresh_token; }
        [DataContract] sealed class Credentials
        {
            [DataMember(EmitDefaultValue = false)] public string email, password;
            [DataMember(EmitDefaultValue = false)] public Profile data;
        }
        [DataContract] sealed class Verification { [DataMember] public string type, email, token; }
        [DataContract] sealed class Profile { [DataMember(EmitDefaultValue = false)] public string id, username, role; }
        [DataContract] sealed class Health { [DataMember] public bool ok, supabaseReady; }
        [DataContract] sealed class Problem { [DataMember] public string msg, message, error_description, error; }
        [DataContract] sealed class IntroMove { [DataMember] public int from, to; }
        [DataContract] sealed class IntroStep { [DataMember] public int step; }
        [DataContract] sealed class StarterPick { [DataMember] public string starter; }
        [DataContract] sealed class DailyClaim { [DataMember(EmitDefaultValue = false)] public string day, kind, challenge; }
        [DataContract] sealed class SeasonList { [DataMember] public SeasonRecord[] seasons; }
        [DataContract] sealed class PlayerPage { [DataMember] public PlayerDetail player; }
        [DataContract] sealed class PlayerDetail { [DataMember] public string joinedAt; [DataMember] public Record statistics; }
        [DataContract] sealed class StoryState { [DataMember] public Story story; }
        [DataContract] sealed class Story { [DataMember] public int cleared; }
        [DataContract] sealed class CareerPage { [DataMember] public Played[] rows; }
    }
}
