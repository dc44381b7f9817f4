/*
 * Keeps one long-lived account component that every menu calls into. Each user action goes through
 * Run, which allows one operation at a time, turns failures into a Status message and wipes all
 * signed-in state once the account is no longer signed in. Update drives the background work each
 * frame (release polling, payment confirmation, queued Practice uploads and session refresh),
 * while OnGUI draws a full-screen blocking panel whenever GameRelease.Blocked is set. Several
 * caches keep request counters that are bumped on each new request, so a slower, older reply is
 * dropped and does not overwrite a newer one. The deck list read by ReadLibrary anchors most other
 * state: its Owner names the per-player PlayerPrefs keys for drafts, queued Practice results,
 * purchase keys and seen receipts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// A single instance is created by Open and kept across scene loads. The static helpers read it
    /// through instance, which OnDestroy clears.
    /// </summary>
    internal sealed class AccountSession : MonoBehaviour
    {
        /// <summary>
        /// Cancelled and disposed in OnDestroy, so every request started with lifetime.Token ends
        /// in OperationCanceledException when the component goes away; the handlers below treat
        /// that exception as silent.
        /// </summary>
        private CancellationTokenSource lifetime = new CancellationTokenSource();

        private static AccountSession instance;
        PlayerAccount account;
        /// <summary>
        /// Realtime deadline that SaveTraining uses to ignore checkpoint saves for two seconds
        /// after one is sent.
        /// </summary>
        float checkpointRetry;
        /// <summary>
        /// Card definitions parsed once from the Roster text resource on the first deck read, then
        /// reused for every later ReadDecks.
        /// </summary>
        Card[] roster;

        public AccountSession() {}

        /// <summary>
        /// True for any step other than -1 below 13, including the -2 that marks a read in flight,
        /// but only after sign-in and while no opening-menu operation is running.
        /// </summary>
        internal bool ShowIntro { get { return Ready && !OpeningMenu && IntroStep != -1 && IntroStep < 13; } }
        /// <summary>
        /// -1 means no intro for this session and -2 marks a read in progress; every other value
        /// comes from account.Intro.
        /// </summary>
        internal int IntroStep { get; private set; } = -1;
        /// <summary>
        /// Steps 1 through 5 count as training chapters; SaveTraining and TrainingEnd key off this
        /// range.
        /// </summary>
        internal static bool Training { get { return instance && instance.Ready && instance.IntroStep >= 1 && instance.IntroStep <= 5; } }
        /// <summary>
        /// Sets -2 first so callers can see the read is pending. The step stays at -1 when
        /// WarRoomCheck is on without the -introProof command-line argument, or when
        /// RankedClientCheck is on. Otherwise it asks the account for the current step, passing -1
        /// and -1.
        /// </summary>
        async Task ReadIntro()
        {
            IntroStep = -2;
            if ((WarRoomCheck.Enabled && !Array.Exists(Environment.GetCommandLineArgs(), a => a == "-introProof")) || RankedClientCheck.Enabled) { IntroStep = -1; return; }
            IntroStep = await account.Intro(-1, -1, lifetime.Token);
        }
        /// <summary>
        /// Reruns the whole LoadHome sequence flagged as an opening-menu operation, which hides the
        /// intro while it runs.
        /// </summary>
        internal void RetryIntro () { Run(LoadHome, true); }
        /// <summary>
        /// Asks the account to move from the current step to target and stores whatever step the
        /// server returns, which may differ from target. For steps 1 to 6 the commander state is
        /// then refreshed in training mode.
        /// </summary>
        async Task Advance(int target)
        {
            IntroStep = await account.Intro(IntroStep, target, lifetime.Token);
            if (IntroStep >= 1 && IntroStep <= 6) await SyncCommander(true);
        }
        /// <summary>
        /// next runs only when the returned step equals target, so a rejected or partial advance
        /// leaves the caller where it was. Run drops the whole call while another operation is
        /// Busy.
        /// </summary>
        internal void IntroNext (int target, Action next = null) { Run(async () => { await Advance(target); if (IntroStep == target) next?.Invoke(); }); }

        /// <summary>
        /// Does nothing outside chapters 1 to 5, while busy, or within two seconds of the previous
        /// save; finished maps to checkpoint 6. For example, chapter 3 at IntroStep 2 sends 3,
        /// while chapter 2 at step 3 is ignored because checkpoints only move forward.
        /// </summary>
        internal static void SaveTraining (int chapter, bool finished)
        {
            if (!Training || instance.Busy || Time.realtimeSinceStartup < instance.checkpointRetry) return;
            int mark = finished ? 6 : chapter;
            if (mark <= instance.IntroStep) return;
            // The deadline is set before the request so that calls repeated every frame cannot
            // queue duplicate saves.
            instance.checkpointRetry = Time.realtimeSinceStartup + 2;
            instance.IntroNext(mark);
        }
        /// <summary>
        /// Also true at step 6, so the end-of-training flow still applies after the final
        /// checkpoint is stored.
        /// </summary>
        internal static bool TrainingEnd { get { return Training || (instance && instance.Ready && instance.IntroStep == 6); } }
        internal static bool TrainingSaved { get { return instance && instance.IntroStep == 6; } }

        /// <summary>
        /// Creates the collection first when an earlier deck read returned status 428. It then
        /// reloads decks and advances the intro to step 7 once no starter choices remain.
        /// </summary>
        internal void PrepareStarter ()
        {
            Run(async () =>
            {
                if (SetupNeeded) await account.SetupCollection(lifetime.Token);
                await LoadDecks();
                if (Decks != null && Decks.Starters.Length == 0) await Advance(7);
            });
        }
        /// <summary>
        /// If the pick fails with AccountError but a fresh deck read shows no starters left, the
        /// pick counts as done and the flow continues; otherwise the original error is rethrown to
        /// Run. Either way the intro advances to 7 only when the starter list is empty.
        /// </summary>
        internal void ClaimIntro (string id) { Run(async () => { try { await account.PickStarter(id, lifetime.Token); } catch (AccountError) { await LoadDecks(); if (Decks == null || Decks.Starters.Length != 0) throw; } await LoadDecks(); if (Decks != null && Decks.Starters.Length == 0) await Advance(7); }); }

        internal static AccountSession ResultSession { get { return instance; } }
        internal Task<PlayerAccount.Played> MatchReceipt (RankedRoom room) { return account.MatchReceipt(room, lifetime.Token); }
        /// <summary>
        /// Null when the receipt itself is null, otherwise its Delta.
        /// </summary>
        internal async Task<int?> MatchHonor (RankedRoom room) { return (await MatchReceipt(room))?.Delta; }
        internal Task RefreshResultRank () { return ReadStandings(); }
        /// <summary>
        /// Finds the saved edition whose card shares this card's variantId. A card without a
        /// variantId, a missing session or a missing deck list gives null.
        /// </summary>
        internal static SavedDecks.Edition BattleEdition (Card card)
        {
            return string.IsNullOrEmpty(card.variantId) ? null : instance?.Decks?.Editions.Find(e => e.Card.variantId == card.variantId);
        }

        /// <summary>
        /// Set and cleared only by Run, so it marks exactly one operation in flight.
        /// </summary>
        internal bool Busy { get; private set; }
        /// <summary>
        /// Becomes true after login, restore or a profile reload succeeds. Run's finally forces it
        /// false whenever the account is no longer signed in.
        /// </summary>
        internal bool Ready { get; private set; }
        /// <summary>
        /// Remember-me is offered only when a session vault exists or WarRoomCheck is on; see Open.
        /// </summary>
        internal bool RememberAvailable { get; private set; }
        internal bool HasIdentity { get { return account.SignedIn; } }
        internal string Status { get; private set; }
        /// <summary>
        /// Bumped by every Run and by PollDaily, so a background daily read that finishes after any
        /// later operation started is discarded.
        /// </summary>
        int dailyRead;
        /// <summary>
        /// Team read during home load; Team prefers the journal avatar and falls back to this
        /// value.
        /// </summary>
        string signedInTeam;
        internal SavedDecks Decks { get; private set; }
        /// <summary>
        /// Set for any deck-read failure except status 428, which sets SetupNeeded and clears
        /// Decks.
        /// </summary>
        internal bool DeckLoadFailed { get; private set; }
        /// <summary>
        /// Re-reads decks and keeps the current selection, or passes null before any deck list
        /// exists.
        /// </summary>
        Task LoadDecks () { return ReadLibrary(Decks?.Selected?.Id); }
        /// <summary>
        /// Reads the cloud decks, then looks for a local draft under DraftKey(owner). The draft is
        /// uploaded and the decks are read again before the key is deleted. If either call fails
        /// with AccountError, the draft stays on disk and the cloud copy is left unchanged.
        /// </summary>
        async Task ReadLibrary (string preferred)
        {
            DeckLoadFailed = false;
            if (roster == null) roster = JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Roster").text).cards;
            try
            {
                Decks = await account.ReadDecks(roster, preferred, lifetime.Token);
                string key = DraftKey(Decks.Owner);
                if (PlayerPrefs.HasKey(key))
                {
                    try// Upload before discarding so transient network loss remains salvageable.
                    {
                        await account.SaveLibrary(Decks.Owner, PlayerPrefs.GetString(key), lifetime.Token);
                        Decks = await account.ReadDecks(roster, preferred, lifetime.Token);
                        PlayerPrefs.DeleteKey(key);
                        PlayerPrefs.Save();
                    }
                    catch (AccountError) { Debug.LogWarning("Saved update draft retained. Cloud decks were not overwritten."); }
                }
                // Reached only after a successful read; a later 428 turns it back on.
                SetupNeeded = false;
            }
            catch (AccountError e) when (e.Status == 428) { SetupNeeded = true; Decks = null; throw; }
            catch { DeckLoadFailed = true; throw; }
        }
        internal void ReloadDecks () { Run(LoadDecks); }
        /// <summary>
        /// Uploads payload for source's owner, re-reads with preferred as the selection, then hands
        /// the fresh Decks to saved. Any failure calls failed and rethrows, so Run still sets
        /// Status.
        /// </summary>
        internal void SaveLibrary (SavedDecks source, string payload, string preferred, Action<SavedDecks> saved, Action failed)
        {
            Run(async () =>
            {
                try { await account.SaveLibrary(source.Owner, payload, lifetime.Token); await ReadLibrary(preferred); } catch { failed(); throw; }
                saved(Decks);
            });
        }
        internal string Name { get { return account.Name; } }
        /// <summary>
        /// Falls back to "You" before sign-in or when the profile name is blank.
        /// </summary>
        internal static string LocalDisplayName { get { return instance && instance.Ready && !string.IsNullOrWhiteSpace(instance.Name) ? instance.Name : "You"; } }
        /// <summary>
        /// Returns the existing instance if there is one. Otherwise it creates a persistent
        /// GameObject holding this component. Automated sessions get no vault, and under
        /// RankedClientCheck or WarRoomCheck the account is built with that check's Reply handler
        /// and no vault. The release check starts at once, and that check later restores the saved
        /// session.
        /// </summary>
        internal static AccountSession Open (bool automated)
        {
            if (instance) return instance;
            instance = new GameObject("Player account").AddComponent<AccountSession>();
            // Kept across scene loads so the session, the polling and the payment watch survive
            // menu and match transitions.
            DontDestroyOnLoad(instance.gameObject);
            // Either check flag forces automated mode even when the caller passes false.
            automated = automated || WarRoomCheck.Enabled || RankedClientCheck.Enabled;
            ISessionVault vault = automated ? null : WindowsSessionVault.ForPlayer();
            instance.RememberAvailable = vault != null || WarRoomCheck.Enabled;
            instance.account = RankedClientCheck.Enabled ? new PlayerAccount(null, new PlayerAccount.Request(RankedClientCheck.Reply))
                : WarRoomCheck.Enabled ? new PlayerAccount(null, new PlayerAccount.Request(WarRoomCheck.Reply)) : new PlayerAccount(vault, null);
            instance.BeginVersionCheck();
            return instance;
        }

        internal bool OpeningMenu { get; private set; }
        /// <summary>
        /// Central entry for user actions. A second call while Busy is dropped, not queued. On
        /// success Status takes the account's Notice. AccountError messages are shown as they are,
        /// cancellation is silent, and other exceptions get a generic message that depends on
        /// whether sign-in had finished. The finally block clears every signed-in cache once the
        /// account is signed out.
        /// </summary>
        async void Run (Func<Task> action, bool openingMenu = false)
        {
            if (Busy) return;
            // Invalidates any background daily read started before this operation.
            dailyRead++;
            Busy = true;
            OpeningMenu = openingMenu;
            Status = null;
            try { await action(); Status = account.Notice; }
            catch (OperationCanceledException) {} catch (AccountError e) { Status = e.Message; }
            catch (Exception) { Status = Ready ? "Couldn’t read the saved deck list. Please try again." : "Couldn’t complete sign-in. Check your connection and try again."; }
            finally
            {
                if (!account.SignedIn)
                {
                    IntroStep = -1;
                    Soundtrack.SetMenuReady(false);
                    ClearCommander();
                    Journal = null;
                    signedInTeam = null;
                    SetupNeeded = false;
                    Ready = false;
                    DeckLoadFailed = false;
                    Decks = null;
                    Standings = null;
                    // Bumping the counter makes a record read still in flight discard its result.
                    recordRequest++;
                    ReadingRecord = false;
                    Record = null;
                    Daily = null;
                    PracticeOpening.PracticeDeck = null;
                }
                OpeningMenu = false;
                Busy = false;
                // Applies after every operation, whether it succeeded or not, so Update waits 20
                // seconds before trying a session refresh.
                retryAt = Time.realtimeSinceStartup + 20;
            }
        }
        /// <summary>
        /// Clears commander and deck state before the request, so a failed login leaves nothing
        /// from an earlier player. Ready is set only after the account accepts the credentials; the
        /// home data loads after that.
        /// </summary>
        internal void Login (string email, string password, bool remember)
        {
            Run(async () =>
            {
                ClearCommander();
                Ready = false;
                DeckLoadFailed = false;
                Decks = null;
                await account.Login(email, password, remember, lifetime.Token);
                Ready = true;
                await LoadHome();
            }, openingMenu: true);
        }
        /// <summary>
        /// Refreshes the session first when the account asks for it, then reloads the profile and
        /// the home data.
        /// </summary>
        internal void RetryProfile()
        {
            Run(async () =>
            {
                if (account.NeedsRefresh) await account.RefreshSession(lifetime.Token);
                await account.LoadProfile(lifetime.Token);
                Ready = true;
                await LoadHome();
            }, openingMenu: true);
        }
        /// <summary>
        /// Goes through Run so that its finally sees the signed-out account and clears all cached
        /// state.
        /// </summary>
        internal void SignOut () { Run(() => { account.SignOut(); Ready = false; return Task.CompletedTask; }); }
        float retryAt;

        /// <summary>
        /// The order matters. The release clock always ticks, but while a required update blocks
        /// the game nothing else runs: no payment watch, no Practice upload and no session refresh.
        /// </summary>
        void Update ()
        {
            CheckReleaseClock();
            if (GameRelease.Blocked) return;
            WatchPayment();
            SyncPractice();
            // Refreshes automatically only when idle and after retryAt, which Run pushes forward
            // after each operation.
            if (account != null && !Busy && account.NeedsRefresh && Time.realtimeSinceStartup >= retryAt)
                Run(() => account.RefreshSession(lifetime.Token));
        }
        /// <summary>
        /// Cancels every request before disposal. It clears the static instance only if that still
        /// points here, so a second component cannot unset the first.
        /// </summary>
        void OnDestroy()
        {
            lifetime.Cancel();
            lifetime.Dispose();
            if (instance == this) instance = null;
        }

        // Requests are tagged so a slow visit/profile refresh cannot overwrite
        // the confirmed result from a more recent avatar/title/practice transaction.
        internal CommanderState Commander; internal CommanderAward PracticeAward; internal string PracticeAwardId, CommanderNote = "";
        /// <summary>
        /// Bumping commanderRequest makes any SyncCommander still waiting drop its reply, so it
        /// cannot bring back the cleared values.
        /// </summary>
        internal void ClearCommander()
        {
            commanderRequest++;
            Commander = null; PracticeAward = null; PracticeAwardId = CommanderNote = "";
        }
        /// <summary>
        /// JsonUtility serializes this when a deck is given, so the body carries both the chosen id
        /// and the deck it applies to.
        /// </summary>
        [Serializable] sealed class BackSetting { public string cardBack, backDeck; }
        [Serializable] sealed class FieldSetting { public string battlefield, fieldDeck; }
        /// <summary>
        /// Sequence number shared by SyncCommander and every commander write. A sync stores its
        /// reply only if no newer request started in the meantime.
        /// </summary>
        int commanderRequest;
        /// <summary>
        /// Reads commander state with a body that asks for practice results, training mode or
        /// neither, in that priority. It is skipped before sign-in and under either check flag. A
        /// practice award is kept only when it belongs to the match in PracticeAwardId and has a
        /// positive amount. A failure sets the note only if this is still the latest request.
        /// </summary>
        internal async Task SyncCommander(bool training = false, string practice = null)
        {
            if (!Ready || WarRoomCheck.Enabled || RankedClientCheck.Enabled) return;
            int seq = ++commanderRequest;
            try
            {
                CommanderState state = await account.ReadCommander(practice != null ? "{\"practice\":\"" + practice + "\"}" : training ? "{\"training\":true}" : "{}", lifetime.Token);
                if (seq != commanderRequest) return;
                Commander = state; CommanderNote = "";
                if (practice != null && practice == PracticeAwardId && state.award?.amount > 0) PracticeAward = state.award;
            }
            catch (OperationCanceledException) {}
            catch (Exception) { if (seq == commanderRequest) CommanderNote = "Progress could not refresh. Try again."; }
        }
        /// <summary>
        /// Bumps the sequence first so a concurrent sync cannot overwrite the title reply. done
        /// runs only after the server confirms; a failure sets the note and rethrows so Run sets
        /// Status.
        /// </summary>
        internal void SaveCommanderTitle(string title, Action done)
        {
            Run(async () =>
            {
                commanderRequest++;
                CommanderNote = "";
                try { CommanderState state = await account.ReadCommander(JsonUtility.ToJson(new CommanderTitleChoice { title = title }), lifetime.Token); Commander = state; }
                catch { CommanderNote = "Could not save the title. Reopen your profile and try again."; throw; }
                done();
            });
        }
        /// <summary>
        /// Sends a JSON body built by the caller. Unlike the title save, non-cancellation failures
        /// are swallowed after setting the note, so Run treats the operation as a success. A pack
        /// grant also reloads decks so the pack count is current.
        /// </summary>
        internal void CommanderAction(string json, bool pack = false)
        {
            if (Busy) return;
            Run(async () =>
            {
                commanderRequest++;
                CommanderNote = "";
                try { CommanderState state = await account.ReadCommander(json, lifetime.Token); Commander = state; CommanderNote = pack ? "Pack added to My Packs." : "Profile updated."; if (pack) await LoadDecks(); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { CommanderNote = "Could not confirm the update. Refresh before trying again."; }
            });
        }
        /// <summary>
        /// Per-owner PlayerPrefs key for a deck draft; ReadLibrary uploads the draft and then
        /// deletes the key.
        /// </summary>
        internal static string DraftKey (string owner) { return "Valrerex.UpdateDraft." + owner; }
        /// <summary>
        /// True while blocked, before any release has been read and while the last poll has not
        /// failed. OnGUI draws nothing in this state.
        /// </summary>
        internal bool CheckingStartup { get { return GameRelease.Blocked && GameRelease.Latest == null && !versionOffline; } }
        /// <summary>
        /// Set by ResumeExisting when the stored room's state shows no winner yet.
        /// </summary>
        internal RankedRoom ResumeRoom;
        /// <summary>
        /// resumeFailed is set when reconnecting to the stored room returns an AccountError, and
        /// the update panel shows it.
        /// </summary>
        float nextVersion; bool checkingVersion, startedSession, versionOffline, resumeFailed; string resumeEmail = "", resumePassword = "";
        /// <summary>
        /// Loaded on the first DrawUpdate; updateFrame serves as the loaded flag.
        /// </summary>
        Texture2D updateFrame, updateRule, updateButton, updateHover, updateBackdrop; Font updateTitle, updateBody;
        /// <summary>
        /// Only raises a flag; the next CheckReleaseClock starts a poll whatever the timer says.
        /// </summary>
        internal void RequestVersionCheck () { GameRelease.Recheck = true; }
        /// <summary>
        /// Clearing Latest keeps CheckingStartup true until the first reply. The immediate clock
        /// check starts that first poll from Open.
        /// </summary>
        void BeginVersionCheck ()
        {
            GameRelease.Enabled = true;
            GameRelease.Latest = null;
            RequestVersionCheck();
            CheckReleaseClock();
        }
        // Polling belongs to the single long-lived account object, but it is platform availability rather than account state.
        void CheckReleaseClock ()
        {
            // Starts a poll when checks are enabled, none is running, and either a recheck was
            // requested or the 60-second wait (10 seconds when offline) has passed.
            if (!GameRelease.Enabled || checkingVersion || (!GameRelease.Recheck && Time.realtimeSinceStartup < nextVersion)) return;
            PollRelease();
        }
        /// <summary>
        /// Reads and parses the release info; a null parse is treated like a network failure and
        /// marks the check offline. The first successful poll also starts the session by restoring
        /// the saved login and loading home. With a required update, it does this only when an
        /// active ranked room is stored, and then only tries to resume that room. Without a stored
        /// room, startedSession stays false so a later poll can still start the session.
        /// </summary>
        async void PollRelease ()
        {
            checkingVersion = true;
            // Cleared before the await, so a recheck requested during the request sets it again
            // and leaves Finishing alone below.
            GameRelease.Recheck = false;
            try
            {
                GameRelease release = GameRelease.Parse(await PlayerAccount.ReadRelease(lifetime.Token));
                if (release == null) throw new FormatException();
                GameRelease.Latest = release;
                versionOffline = false;
                if (!GameRelease.Recheck) GameRelease.Finishing = false;
                if (!startedSession)
                {
                    if (GameRelease.Required && !PlayerPrefs.HasKey("Valrerex.ActiveRoom")) return;
                    startedSession = true;
                    Run(async () => { Ready = await account.Restore(lifetime.Token); if (!Ready) return; if (GameRelease.Required) { if (PlayerPrefs.HasKey("Valrerex.ActiveRoom")) await ResumeExisting(); } else await LoadHome(); }, openingMenu: true);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { versionOffline = true; }
            finally { checkingVersion = false; nextVersion = Time.realtimeSinceStartup + (versionOffline ? 10 : 60); }
        }
        /// <summary>
        /// Reads the stored room key and ignores any key that is not six characters long. It asks
        /// the room for its opening-phase state. A winner below zero keeps the room as ResumeRoom;
        /// otherwise the match is over and the stored key is deleted. An AccountError only sets
        /// resumeFailed, and other errors reach Run.
        /// </summary>
        async Task ResumeExisting ()
        {
            string key = PlayerPrefs.GetString("Valrerex.ActiveRoom");
            if (key.Length != 6) return;
            resumeFailed = false;
            try { RankedRoom resumed = RankedRoom.Parse(await account.RankedRequest("rooms/" + key + "/state?phase=opening", null, lifetime.Token), null); if (resumed.winner < 0) ResumeRoom = resumed; else { PlayerPrefs.DeleteKey("Valrerex.ActiveRoom"); PlayerPrefs.Save(); } }
            catch (AccountError) { resumeFailed = true; }
        }
        /// <summary>
        /// Draws nothing while startup is still checking, so the blocking panel appears only once
        /// there is a result or the check has gone offline.
        /// </summary>
        void OnGUI () { if (!GameRelease.Blocked || CheckingStartup) return; DrawUpdate(); }
        /// <summary>
        /// Covers the screen in screen space with the backdrop and a dark tint. It then draws a
        /// 670×430 panel in its own coordinates, scaled to fit a 1280×720 reference and centred.
        /// The content follows three states: update required, offline, or still checking. With a
        /// required update and a stored room, it also offers sign-in fields and a resume button.
        /// </summary>
        void DrawUpdate ()
        {
            // A very low depth draws this panel above IMGUI from other components.
            GUI.depth = -10000;
            if (!updateFrame)
            {
                updateFrame = Resources.Load<Texture2D>("MainMenu/dailyFrame"); updateRule = Resources.Load<Texture2D>("MainMenu/rule");
                updateButton = Resources.Load<Texture2D>("MainMenu/continueStory"); updateHover = Resources.Load<Texture2D>("MainMenu/continueHover");
                updateBackdrop = Resources.Load<Texture2D>("Opening/WarRoom"); updateTitle = Resources.Load<Font>("Typography/Cinzel");
                updateBody = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24);
            }
            // Saved and restored at the end, so other GUI code keeps its own matrix and colour.
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            Rect full = new Rect(0, 0, Screen.width, Screen.height);
            if (updateBackdrop) MacInterface.DrawTexture(full, updateBackdrop, ScaleMode.ScaleAndCrop, true);
            GUI.color = new Color(.01f, .02f, .04f, .77f); MacInterface.DrawTexture(full, Texture2D.whiteTexture, ScaleMode.StretchToFill, true); GUI.color = Color.white;
            // For example, a 1920×1080 screen gives scale 1.5, so the panel is 1005×645 pixels
            // with its corner at 457.5, 217.5.
            float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 720f);
            GUI.matrix = Matrix4x4.TRS(new Vector3(Screen.width / 2f - 335 * scale, Screen.height / 2f - 215 * scale, 0), Quaternion.identity, Vector3.one * scale);
            MacInterface.DrawTexture(new Rect(0, 0, 670, 430), updateFrame, ScaleMode.StretchToFill, true);
            Color gold = new Color32(255, 184, 70, 255), ink = new Color32(250, 231, 191, 255);
            bool required = GameRelease.Required;
            Line(new Rect(32, 39, 606, 58), required ? "Update Required" : versionOffline ? "Connection Required" : "Checking for Updates", 32, gold, updateTitle);
            MacInterface.DrawTexture(new Rect(70, 108, 530, 16), updateRule, ScaleMode.StretchToFill, true);
            // The resume layout moves the text rows up to make room for the sign-in fields.
            bool hasResume = required && PlayerPrefs.HasKey("Valrerex.ActiveRoom");
            if (required)
            {
                Line(new Rect(55, hasResume ? 121 : 137, 560, 42), "Please update Forty Sigils to continue playing.", 22, ink);
                float versionY = hasResume ? 163 : 196;
                Line(new Rect(40, versionY, 590, 34), "Current Version   " + Application.version, 21, gold);
                Line(new Rect(40, versionY + (hasResume ? 32 : 42), 590, 34), "Latest Version   " + GameRelease.Latest.gameVersion, 21, gold);
                if (hasResume)
                {
                    // Message priority: an operation running, then a failed sign-in (not Ready
                    // with a Status present), then a failed reconnect, then whether sign-in is
                    // still needed.
                    Line(new Rect(36, 232, 598, 35), Busy ? "Checking your match…" : !Ready && !string.IsNullOrEmpty(Status) ? "Sign-in failed. Check your details and try again." : resumeFailed ? "Could not reconnect. Try again or update Forty Sigils." : Ready ? "You can finish your existing match." : "Sign in to finish your existing match.", 17, ink);
                    if (!Ready && !Busy)
                    {
                        GUIStyle field = new GUIStyle(GUI.skin.textField) { fontSize = 17 };
                        resumeEmail = GUI.TextField(new Rect(77, 273, 249, 34), resumeEmail, 254, field);
                        resumePassword = GUI.PasswordField(new Rect(344, 273, 249, 34), resumePassword, '*', 256, field);
                        // Placeholder labels are drawn over empty fields, since IMGUI text fields
                        // have none.
                        if (resumeEmail.Length == 0) Line(new Rect(77, 273, 249, 34), "Email", 15, ink);
                        if (resumePassword.Length == 0) Line(new Rect(344, 273, 249, 34), "Password", 15, ink);
                    }
                    // The password is cleared from the field before the login request, and
                    // remember is always false here. If the player is already Ready, only the room
                    // resume runs.
                    if (!Busy && Button(103, 328, "Resume Match"))
                        Run(async () => { if (!Ready) { string password = resumePassword; resumePassword = ""; await account.Login(resumeEmail, password, false, lifetime.Token); Ready = true; } await ResumeExisting(); });
                }
            }
            else Line(new Rect(60, 148, 550, 123), versionOffline ? "Forty Sigils could not check for updates. Check your connection. We’ll try again automatically." : "Checking your game version…", 21, ink);
            // Retry appears only when offline without a required update, and it only raises the
            // recheck flag.
            if (!required && versionOffline && Button(103, 328, "Retry")) RequestVersionCheck();
            // Exit sits on the right beside another button. It is centred at x 227 when it stands
            // alone, which happens with a required update and no stored room.
            if (required || versionOffline) if (Button(hasResume || !required ? 351 : 227, 328, "Exit Game")) Application.Quit();
            GUI.color = oldColor; GUI.matrix = oldMatrix;
        }
        /// <summary>
        /// Builds a new centred, word-wrapped label style on each call and falls back to the body
        /// font when none is given.
        /// </summary>
        void Line (Rect box, string text, int size, Color ink, Font font = null) { GUIStyle style = new GUIStyle(GUI.skin.label) { font = font ?? updateBody, fontSize = size, alignment = TextAnchor.MiddleCenter, wordWrap = true }; style.normal.textColor = ink; GUI.Label(box, text, style); }
        /// <summary>
        /// Draws the hover texture when the mouse is inside the 216×55 box and lays the label over
        /// it. The click comes from an invisible button on the same rectangle.
        /// </summary>
        bool Button (float x, float y, string label)
        {
            Rect box = new Rect(x, y, 216, 55);
            MacInterface.DrawTexture(box, box.Contains(Event.current.mousePosition) ? updateHover : updateButton, ScaleMode.StretchToFill, true);
            Line(box, label, 21, new Color32(37, 20, 4, 255));
            return GUI.Button(box, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Set when a deck read returns status 428 and cleared by the next successful read.
        /// </summary>
        internal bool SetupNeeded { get; private set; }
        internal void SetupCollection () { Run(async () => { await account.SetupCollection(lifetime.Token); await LoadDecks(); }); }
        internal void PickStarter(string id) { Run(async () => { await account.PickStarter(id, lifetime.Token); await LoadDecks(); }); }
        internal bool Developer { get { return Ready && account.IsDeveloper; } }
        /// <summary>
        /// A custom title wins; otherwise the fallback depends on the developer flag.
        /// </summary>
        internal string AccountTitle { get { return string.IsNullOrEmpty(Commander?.title) ? Developer ? "Developer" : "Founding Commander" : Commander.title; } }
        internal DailyBoard Daily { get; private set; }
        internal PlayerAccount.Rankings Standings { get; private set; }
        internal PlayerAccount.Record Record { get; private set; }
        /// <summary>
        /// Null until standings load, and again after a failed read.
        /// </summary>
        internal string Rank { get { return Standings?.self?.tier; } }
        internal bool ReadingRecord { get; private set; }
        int recordRequest;
        // Rank is read-only and may fail independently of deck/commander data.
        internal void RefreshRanked () { Run(ReadStandings); int request = ++recordRequest; RefreshRecord(request); }
        /// <summary>
        /// Clears Record and sets ReadingRecord before the request. It stores the result, null on
        /// any failure, only if no newer RefreshRanked or sign-out has bumped recordRequest. It
        /// runs outside Run, so it goes ahead even when the standings read was dropped because of
        /// Busy.
        /// </summary>
        async void RefreshRecord (int request)
        {
            ReadingRecord = true; Record = null;
            PlayerAccount.Record result = null;
            try { result = await account.ReadRecord(lifetime.Token); }
            catch (OperationCanceledException) { } catch (Exception) { }
            if (request != recordRequest) return;
            Record = result; ReadingRecord = false;
        }
        /// <summary>
        /// Any failure other than cancellation sets Standings to null instead of failing the
        /// caller, so LoadHome and VisitJournal carry on.
        /// </summary>
        async Task ReadStandings () { try { Standings = await account.ReadStandings(lifetime.Token); } catch (OperationCanceledException) { throw; } catch { Standings = null; } }
        float nextHealth; bool checkingHealth;
        /// <summary>
        /// Starts as "Checking" and becomes "Unavailable" when the health read fails.
        /// </summary>
        internal string Network { get; private set; } = "Checking";
        /// <summary>
        /// Driven by the caller and throttled to one read every 60 seconds, with at most one in
        /// flight. It bypasses Run and never touches Busy or Status.
        /// </summary>
        internal async void PollHealth ()
        {
            if (checkingHealth || Time.realtimeSinceStartup < nextHealth) return;
            checkingHealth = true;
            try { Network = await account.HealthStatus(lifetime.Token); }
            catch (OperationCanceledException) { }
            catch { Network = "Unavailable"; }
            finally { checkingHealth = false; nextHealth = Time.realtimeSinceStartup + 60; }
        }
        /// <summary>
        /// The intro step is read first because it decides whether the commander read uses training
        /// mode. Standings and team are then read together, then decks. A 428 deck error is
        /// tolerated only during intro steps 0 to 6, leaving SetupNeeded set for PrepareStarter; at
        /// any other step it reaches Run.
        /// </summary>
        async Task LoadHome () { await ReadIntro(); await SyncCommander(IntroStep >= 1); await Task.WhenAll(ReadStandings(), LoadTeam()); try { await LoadDecks(); } catch (AccountError e) when (e.Status == 428 && IntroStep >= 0 && IntroStep <= 6) {} }
        /// <summary>
        /// Set after a successful registration and never cleared here.
        /// </summary>
        internal bool registrationSent;
        internal void Register (string name, string email, string pass) { Run(async () => { await account.Register(name, email, pass, lifetime.Token); registrationSent = true; }); }
        /// <summary>
        /// Driven by the caller. With no board, a pending session refresh or an expired board, it
        /// hands off to RefreshDaily through Run. Otherwise it reads in the background and keeps
        /// the reply only if no Run started since and the player is still Ready. Errors are
        /// ignored.
        /// </summary>
        internal async void PollDaily ()
        {
            if (Busy) return;
            // expires is compared with realtimeSinceStartup, so the board's deadline is on that
            // clock.
            if (Daily == null || account.NeedsRefresh || Daily.expires <= Time.realtimeSinceStartup) { RefreshDaily(); return; }
            int request = ++dailyRead;
            try { DailyBoard result = await account.ReadDaily(null, null, lifetime.Token); if (request == dailyRead && Ready) Daily = result; }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }
        internal void RefreshDaily() { Run(async () => Daily = await account.ReadDaily(null, null, lifetime.Token)); }
        /// <summary>
        /// Works from a snapshot of the board. It claims the day reward if unclaimed, then each
        /// challenge that was complete and unclaimed in the snapshot and still is in the latest
        /// reply. It stops when the day changes or the board expires. Decks reload in finally so
        /// granted rewards show even after a failed claim.
        /// </summary>
        internal void ClaimReadyDaily()
        {
            Run(async () =>
            {
                DailyBoard board = Daily;
                if (board == null || Time.realtimeSinceStartup >= board.expires) return;
                try
                {
                    if (!board.reward.claimed) Daily = await account.ReadDaily(board.day, null, lifetime.Token);
                    foreach (DailyBoard.Challenge item in board.challenges)
                    {
                        if (Daily.day != board.day || Time.realtimeSinceStartup >= Daily.expires) break;
                        // Checked against the newest reply, so a challenge already claimed earlier
                        // in this loop is not sent twice.
                        if (item.complete && !item.claimed && !string.IsNullOrEmpty(item.id) && Array.Exists(Daily.challenges, c => c.id == item.id && c.complete && !c.claimed))
                            Daily = await account.ReadDaily(board.day, item.id, lifetime.Token);
                    }
                }
                finally
                {
                    await LoadDecks();
                }
            });
        }
        internal void ClaimDaily(string challenge = null)
        {
            // Does nothing before a board exists; the reply replaces the board and decks reload.
            Run(async () => { if (Daily == null) return; Daily = await account.ReadDaily(Daily.day, challenge, lifetime.Token); await LoadDecks(); });
        }
        /// <summary>
        /// The journal avatar takes precedence once the journal has loaded.
        /// </summary>
        internal string Team { get { return Journal?.access?.avatar ?? signedInTeam; } }
        async Task LoadTeam () { signedInTeam = await account.ReadTeam(lifetime.Token); }
        internal PlayerAccount.Career Journal { get; private set; }
        /// <summary>
        /// Copies the current team into signedInTeam before replacing Journal with an empty one, so
        /// Team keeps its value until the new journal fills in. Commander, standings and career are
        /// then read in parallel, with the career results written into Journal.
        /// </summary>
        internal void VisitJournal()
        {
            Run(async () =>
            {
                signedInTeam = Team; Journal = new PlayerAccount.Career();
                if (account.NeedsRefresh) await account.RefreshSession(lifetime.Token);
                await Task.WhenAll(SyncCommander(), ReadStandings(), account.ReadCareer(Journal, lifetime.Token));
            });
        }
        /// <summary>
        /// Reads the match lists for indexes 0, 1 and 2 into the current Journal in parallel, after
        /// a session refresh if one is needed.
        /// </summary>
        internal void MoreMatches ()
        {
            Run(async () =>
            {
                if (account.NeedsRefresh) await account.RefreshSession(lifetime.Token);
                await Task.WhenAll(account.ReadMatches(Journal, 0, lifetime.Token), account.ReadMatches(Journal, 1, lifetime.Token), account.ReadMatches(Journal, 2, lifetime.Token));
            });
        }
        /// <summary>
        /// Ids in the fixed set or in PortraitGift.All are saved on the commander profile. Any
        /// other id goes through the career avatar call and becomes signedInTeam. A commander
        /// avatar that is still set is then cleared, so the two do not both apply. done runs only
        /// after every write succeeds.
        /// </summary>
        internal void SetAvatar(string id, Action done)
        {
            Run(async () =>
            {
                if (id == "current-rank" || id == "warden" || id == "mastermind" || Array.Exists(PortraitGift.All, g => g.id == id))
                {
                    Commander = await account.ReadCommander("{\"avatar\":\"" + id + "\"}", lifetime.Token);
                    done();
                    return;
                }
                await account.Avatar(Journal, id, lifetime.Token);
                signedInTeam = id;
                if (!string.IsNullOrEmpty(Commander?.avatar))
                {
                    CommanderState cleared = await account.ReadCommander("{\"avatar\":\"\"}", lifetime.Token);
                    Commander = cleared;
                }
                done();
            });
        }
        /// <summary>
        /// Passes the account's reply string to done.
        /// </summary>
        internal void UpdateLogin (bool mail, string old, string value, bool others, Action<string> done)
        { Run(async () => done(await account.UpdateLogin(Journal, mail, old, value, others, lifetime.Token))); }
        internal void Recover (string email, Action done) { Run(async () => { await account.Recover(email, lifetime.Token); done(); }); }
        internal void ResetLogin (string email, string code, string pass, Action done) { Run(async () => { await account.Reset(email, code, pass, lifetime.Token); done(); }); }

        /// <summary>
        /// Splices extra settings in right after the deck payload's first character, which is taken
        /// to be an opening brace. For example, {…} becomes
        /// {"mulligan":true,"clearsTerrain":true,"difficulty":"&lt;difficulty name&gt;",…}. A reply
        /// without a ticket id counts as a 503 failure. Any failure except cancellation calls
        /// unavailable and rethrows.
        /// </summary>
        internal void PreparePractice (Card[] cards, PracticeDifficulty difficulty, Action<PracticeTicket> start, Action unavailable)
        {
            Run(async () =>
            {
                PracticeTicket ticket;
                try
                {
                    string json = PracticeOpening.DeckPayload(cards).Insert(1, "\"mulligan\":true,\"clearsTerrain\":true,\"difficulty\":\"" + difficulty + "\",");
                    ticket = JsonUtility.FromJson<PracticeTicket>(await account.PracticeDaily("start", json, lifetime.Token));
                    if (string.IsNullOrEmpty(ticket?.id)) throw new AccountError(503, "Couldn’t start challenge tracking.");
                }
                catch (OperationCanceledException) { throw; }
                catch { unavailable(); throw; }
                start(ticket);
            });
        }
        /// <summary>
        /// Per-owner key for queued Practice results; it needs Decks to be loaded.
        /// </summary>
        string PendingKey { get { return "Valrerex.PracticeChallenges." + Decks.Owner; } }
        /// <summary>
        /// A missing key reads as an empty match list.
        /// </summary>
        PendingPractice Pending (string key) { return JsonUtility.FromJson<PendingPractice>(PlayerPrefs.GetString(key, "{\"matches\":[]}")); }
        /// <summary>
        /// Deletes the key once the queue is empty, so SyncPractice can skip the read, and saves
        /// PlayerPrefs at once.
        /// </summary>
        void SavePending (string key, PendingPractice pending)
        {
            if (pending.matches.Count == 0) PlayerPrefs.DeleteKey(key); else PlayerPrefs.SetString(key, JsonUtility.ToJson(pending));
            PlayerPrefs.Save();
        }
        internal string PracticeNotice = "Confirming Practice rewards…";
        /// <summary>
        /// Ignored before sign-in or without a deck list. Otherwise it marks this match as the one
        /// the player is waiting on and queues it at the front unless its id is already queued.
        /// Zeroing the sync timer makes SyncPractice send it now.
        /// </summary>
        internal void SubmitPractice (PracticeSubmission match)
        {
            if (!Ready || Decks == null) return;
            PracticeAwardId = match.id; PracticeAward = null; PracticeNotice = "Confirming Practice rewards…";
            string key = PendingKey;
            PendingPractice pending = Pending(key);
            if (pending.matches.All(m => m.id != match.id)) { pending.matches.Insert(0, match); SavePending(key, pending); }
            practiceSyncAt = 0;
            SyncPractice();
        }
        float practiceSyncAt; bool syncingPractice;
        /// <summary>
        /// Called every frame from Update and from SubmitPractice. It sends at most one match at a
        /// time, the head of the queue, and sets a 10-second wait on each attempt. On success, or
        /// on a 404, 422 or 400 rejection, the match leaves the queue and the daily board
        /// refreshes. Other AccountErrors move the match to the back of the queue for a later
        /// retry.
        /// </summary>
        async void SyncPractice ()
        {
            if (!Ready || Decks == null || Busy || syncingPractice || Time.unscaledTime < practiceSyncAt) return;
            string key = PendingKey;
            practiceSyncAt = Time.unscaledTime + 10;
            if (!PlayerPrefs.HasKey(key)) return;
            PracticeSubmission submission = Pending(key).matches.FirstOrDefault();
            if (submission == null) return;
            syncingPractice = true;
            try
            {
                try
                {
                    string text = await account.PracticeDaily("finish", JsonUtility.ToJson(submission), lifetime.Token);
                    // Stops if the player signed out or switched accounts during the request; the
                    // match stays queued for its owner.
                    if (!Ready || Decks == null || PendingKey != key) return;
                    CommanderAward finalAward = JsonUtility.FromJson<PracticeReceipt>(text)?.award;
                    if (submission.id == PracticeAwardId && finalAward != null && finalAward.amount > 0) PracticeAward = finalAward;
                    await SyncCommander(practice: submission.id);
                    // For a non-forfeit match the player is watching, a reply without a positive
                    // award counts as pending and takes the retry path.
                    if (!submission.forfeit && submission.id == PracticeAwardId && PracticeAward == null) throw new AccountError(503, "Practice rewards pending.");
                    if (!submission.forfeit && Ready && Decks != null && PendingKey == key)
                    {
                        SavedDecks book = Decks;
                        ShopReply state = await account.ShopRequest("/api/collection/state", null, lifetime.Token);
                        // Gold is written only if the same deck list object is still current and
                        // the owner has not changed.
                        if (book != null && book == Decks && PendingKey == key && state.wallet != null) book.Gold = state.wallet.gold;
                    }
                }
                catch (AccountError e) when (e.Status == 404 || e.Status == 422 || e.Status == 400)
                {
                    if (submission.id == PracticeAwardId) PracticeNotice = "Practice result could not be verified.";
                    Debug.LogWarning("Practice verification failed (" + e.Status + ").");
                }
                // Matches finished during this request are appended after its snapshot; never remove by value from that stale list.
                PendingPractice current = Pending(key);
                current.matches.RemoveAll(m => m.id == submission.id);
                SavePending(key, current);
                // Skipped while Busy, since Run would drop the refresh anyway.
                if (Ready && Decks != null && PendingKey == key && !Busy) RefreshDaily();
            }
            catch (OperationCanceledException) { }
            catch (AccountError e)
            {
                PendingPractice current = Pending(key);
                current.matches.RemoveAll(m => m.id == submission.id);
                current.matches.Add(submission);
                SavePending(key, current);
                // With queue [B, A] where A is PracticeAwardId, moving B to the back gives [A, B],
                // so the next try comes after 1 second. If B is the awaited match itself, the wait
                // is 20 seconds.
                practiceSyncAt = Time.unscaledTime + (current.matches[0].id == PracticeAwardId && submission.id != PracticeAwardId ? 1 : 20);
                if (submission.id == PracticeAwardId) PracticeNotice = "Practice rewards pending · Retrying…";
                Debug.LogWarning("Practice sync pending (" + e.Status + ").");
            }
            finally { syncingPractice = false; }
        }
        /// <summary>
        /// Builds a card-back body, or a battlefield body when fields is set, and attaches the deck
        /// only when one is given. Bumping the sequence stops a concurrent sync from overwriting
        /// the confirmed reply; a failure sets the note and rethrows.
        /// </summary>
        internal void SaveBack (string id, string deck, Action done, bool fields = false)
        {
            Run(async () =>
            {
                commanderRequest++;
                string json = deck == null ? "{\"cardBack\":\"" + id + "\"}" : JsonUtility.ToJson(new BackSetting { cardBack = id, backDeck = deck });
                if (fields) json = deck == null ? "{\"battlefield\":\"" + id + "\"}" : JsonUtility.ToJson(new FieldSetting { battlefield = id, fieldDeck = deck });
                try { CommanderState state = await account.ReadCommander(json, lifetime.Token); Commander = state; }
                catch { CommanderNote = "Could not confirm the change. Reopen your account to check."; throw; }
                CommanderNote = "";
                done();
            });
        }
        internal async Task<string> Social(string body) => await account.Social(body, lifetime.Token);
        internal static AccountSession SupportSession { get { return instance; } }
        /// <summary>
        /// Null before the deck list loads.
        /// </summary>
        internal static string SupportAccount { get { return instance?.Decks?.Owner; } }

        internal BulletinFeed Bulletins;
        float nextBulletins;
        bool readingBulletins;
        /// <summary>
        /// Throttled to one read every 120 seconds. The timer is set before the request, so
        /// failures also wait. An error keeps the previous feed.
        /// </summary>
        internal async void CheckBulletins()
        {
            if (!Ready || Busy || readingBulletins || Time.realtimeSinceStartup < nextBulletins) return;
            readingBulletins = true;
            nextBulletins = Time.realtimeSinceStartup + 120;
            try { Bulletins = JsonUtility.FromJson<BulletinFeed>(await account.StaffService("public", null, lifetime.Token)); }
            catch (Exception) { }
            finally { readingBulletins = false; }
        }
        /// <summary>
        /// Errors reach the caller, since this does not go through Run.
        /// </summary>
        internal async Task SubmitReport(SupportReport report)
        {
            await account.StaffService("report", JsonUtility.ToJson(report), lifetime.Token);
        }
        /// <summary>
        /// Uses the caller's token in place of the session lifetime, so the caller controls
        /// cancellation.
        /// </summary>
        internal Task<string> RankedRequest(string path, string json, CancellationToken token) { return account.RankedRequest(path, json, token); }

        /// <summary>
        /// Reloads intro, commander, standings, team and decks as one operation.
        /// </summary>
        internal void ReloadCommander() { Run(LoadHome); }
        internal ShopReply Shop;
        internal string ShopNotice;
        internal bool InventoryLoadFailed;
        internal ShopReply.Receipt[] LegacyReceipts = Array.Empty<ShopReply.Receipt>();
        internal ShopReply.Receipt[] Inventory = Array.Empty<ShopReply.Receipt>();
        internal ShopReply.Checkout PendingPayment, PaymentReceipt;
        internal bool ShowPayment, CanCancelPayment;
        internal string PaymentMessage;
        /// <summary>
        /// Owner whose payments are being watched; WatchPayment resets all payment state when it
        /// changes.
        /// </summary>
        string paymentOwner;
        /// <summary>
        /// paymentGeneration is bumped whenever the watch should discard a read in flight;
        /// paymentAttempts drives its back-off.
        /// </summary>
        int paymentGeneration, paymentAttempts;
        /// <summary>
        /// paymentDue is the next realtime at which WatchPayment may read. watchLateUntil keeps a
        /// 30-second poll going for 600 seconds after a cancellation.
        /// </summary>
        float paymentDue, watchLateUntil;
        bool paymentReading;
        /// <summary>
        /// Replaces Inventory with the server's pack list and recounts unopened packs on the deck
        /// list, so Decks must already be loaded.
        /// </summary>
        async Task ReadInventory()
        {
            ShopReply awards = await account.ShopRequest("/api/collection/inventory", null, lifetime.Token);
            Inventory = awards.packs ?? Array.Empty<ShopReply.Receipt>();
            Decks.UnopenedPacks = Inventory.Count(p => !p.opened);
        }
        internal void OpenPack(ShopReply.Receipt item, Action<ShopReply.Receipt> show)
        {
            Run(() => ReadOpening(item, show));
        }
        /// <summary>
        /// A reply without exactly 10 cards is treated as a failure before show runs, so the pack
        /// is not marked opened. On success the local item is marked opened and the unopened count
        /// is recomputed from Inventory.
        /// </summary>
        async Task ReadOpening(ShopReply.Receipt item, Action<ShopReply.Receipt> show)
        {
            ShopReply result = await account.ShopRequest("/api/collection/open-pack", new ShopOrder { id = item.id }, lifetime.Token);
            if (result.pack == null || result.pack.cards?.Length != 10) throw new AccountError(0, "Refresh My Packs to resume.");
            show(result.pack);
            item.opened = true;
            Decks.UnopenedPacks = Inventory.Count(p => !p.opened);
        }
        /// <summary>
        /// Removes the pack locally once the server accepts, reloads decks for the new cards, then
        /// opens next in the same operation when one is given. Chaining this way leaves no Busy gap
        /// between packs.
        /// </summary>
        internal void CollectPack(string id, Action done, ShopReply.Receipt next = null, Action<ShopReply.Receipt> show = null)
        {
            Run(async () =>
            {
                await account.ShopRequest("/api/collection/collect-pack", new ShopOrder { id = id }, lifetime.Token);
                Inventory = Inventory.Where(p => p.id != id).ToArray();
                done();
                ShopNotice = "10 cards added to My Cards.";
                await LoadDecks();
                if (next != null) await ReadOpening(next, show);
            });
        }
        /// <summary>
        /// Clears the lists before the read, so a failed load shows an empty view with
        /// InventoryLoadFailed set and no leftover packs.
        /// </summary>
        internal void VisitInventory()
        {
            InventoryLoadFailed = false;
            Inventory = LegacyReceipts = Array.Empty<ShopReply.Receipt>();
            ShopNotice = null;
            Run(async () =>
            {
                try { await LoadDecks(); await ReadInbox(); }
                catch { InventoryLoadFailed = true; throw; }
            });
        }
        /// <summary>
        /// Refreshes commander and decks first, then the wallet; a reply without offers is reported
        /// as an error. Character bundles go ahead of the regular offers. The pending checkout is
        /// tracked and paymentDue is zeroed so WatchPayment checks it next frame. Inventory and
        /// legacy receipts load last.
        /// </summary>
        async Task RefreshShop()
        {
            await SyncCommander();
            await LoadDecks();
            Shop = await account.ShopRequest("/api/payments/wallet", null, lifetime.Token);
            if (Shop?.offers == null) throw new AccountError(0, "The shop is awaiting the server update.");
            if (Shop.characterBundles != null)
                Shop.offers = Shop.characterBundles.Concat(Shop.offers).ToArray();
            CanCancelPayment = Shop.canCancel;
            TrackPayment(Shop.pending);
            paymentDue = 0;
            await ReadInbox();
        }
        /// <summary>
        /// Inventory is read first because it updates the unopened count; legacy receipts are kept
        /// in their own list.
        /// </summary>
        async Task ReadInbox()
        {
            await ReadInventory();
            ShopReply legacy = await account.ShopRequest("/api/collection/pack-receipts", null, lifetime.Token);
            LegacyReceipts = legacy.packs ?? Array.Empty<ShopReply.Receipt>();
        }
        /// <summary>
        /// Reopens the payment panel and launches the checkout through Run, so nothing happens
        /// while Busy.
        /// </summary>
        internal void ResumeCheckout(ShopReply.Checkout checkout)
        {
            Run(() => { ShowCheckout(); checkout.Launch(); return Task.CompletedTask; });
        }
        /// <summary>
        /// Clears shop data and the notice before the read, so the view shows no offers left over
        /// from the last visit.
        /// </summary>
        internal void VisitShop()
        {
            Shop = null; ShopNotice = null; LegacyReceipts = Array.Empty<ShopReply.Receipt>();
            Run(RefreshShop);
        }
        /// <summary>
        /// Removes the receipt locally only after the server acknowledges it.
        /// </summary>
        internal void CollectReceipt(string id, Action done)
        {
            Run(async () =>
            {
                await account.ShopRequest("/api/collection/pack-ack", new ShopOrder { id = id }, lifetime.Token);
                LegacyReceipts = LegacyReceipts.Where(p => p.id != id).ToArray();
                done();
            });
        }
        /// <summary>
        /// Uses a separate prefix when WarRoomCheck is on, so those sessions keep their own
        /// seen-receipt record.
        /// </summary>
        string SeenReceipt { get { return (WarRoomCheck.Enabled ? "Review.Payment.Seen." : "Valrerex.Payment.Seen.") + paymentOwner; } }
        /// <summary>
        /// Regaining focus triggers a release recheck and an immediate payment check with the
        /// back-off reset.
        /// </summary>
        internal void OnApplicationFocus(bool focused)
        {
            if (focused) { RequestVersionCheck(); paymentDue = 0; paymentAttempts = 0; }
        }
        /// <summary>
        /// Only an open checkout becomes PendingPayment. The shop copy keeps whatever order was
        /// given, and the payment panel closes once nothing is pending.
        /// </summary>
        void TrackPayment(ShopReply.Checkout order)
        {
            PendingPayment = order?.Open == true ? order : null;
            if (Shop != null) Shop.pending = order;
            if (PendingPayment == null) ShowPayment = false;
        }
        /// <summary>
        /// Gems update only when the reply has a wallet and either cancelling is still allowed or
        /// the order was credited. A credited, unrefunded receipt whose id differs from the last
        /// seen one becomes PaymentReceipt. The message reflects refunded, failed or canceled
        /// status, in that priority.
        /// </summary>
        void ApplyPayment(ShopReply result, ShopReply.Checkout order)
        {
            CanCancelPayment = result.canCancel;
            if (result.wallet != null && (result.canCancel || (order != null && order.credited))) Decks.Gems = result.wallet.gems;
            if (order?.status == "canceled" && PendingPayment?.id == order.id)
            {
                watchLateUntil = Time.realtimeSinceStartup + 600;
                // Cancelling the tracked order starts the late watch and deletes the key Buy would
                // build for this bundle with currency "usd" and an empty name, so the next
                // purchase gets a fresh key.
                PlayerPrefs.DeleteKey("Valrerex.Shop." + paymentOwner + "." + order.bundle + ".usd."); PlayerPrefs.Save();
            }
            TrackPayment(order);
            ShopReply.Checkout receipt = result.latestCredit ?? (order != null && order.credited ? order : null);
            if (!string.IsNullOrEmpty(receipt?.id) && receipt.credited && !receipt.refunded && receipt.id != PlayerPrefs.GetString(SeenReceipt))
                PaymentReceipt = receipt;
            if (order != null && order.refunded) PaymentMessage = "Payment requires support review.";
            else if (order?.status == "failed") PaymentMessage = "Payment failed. You can choose another bundle.";
            else if (order?.status == "canceled") PaymentMessage = "Checkout canceled.";
            else PaymentMessage = null;
        }
        /// <summary>
        /// Stores the receipt id as seen, so ApplyPayment will not show it again for this owner.
        /// </summary>
        internal void DismissPaymentReceipt()
        {
            if (PaymentReceipt == null) return;
            PlayerPrefs.SetString(SeenReceipt, PaymentReceipt.id); PlayerPrefs.Save();
            PaymentReceipt = null;
        }
        /// <summary>
        /// Also resets the back-off so the watch reads right away.
        /// </summary>
        internal void ShowCheckout() { if (PendingPayment != null) { ShowPayment = true; paymentDue = 0; paymentAttempts = 0; } }
        /// <summary>
        /// Works only on the tracked order, and only when the server allowed cancelling. Bumping
        /// paymentGeneration discards any payment read in flight. The reply must name the same
        /// order or the cancel is reported as unconfirmed; either way paymentDue is zeroed so the
        /// watch reads again at once.
        /// </summary>
        internal void CancelPayment(string id)
        {
            if (Busy || PendingPayment?.id != id || !CanCancelPayment) return;
            paymentGeneration++;
            Run(async () =>
            {
                try
                {
                    ShopReply state = await account.ShopRequest("/api/payments/cancel", new ShopOrder { id = id }, lifetime.Token);
                    if (state.checkout?.id != id) throw new AccountError(0, "Cancellation has not been confirmed.");
                    ApplyPayment(state, state.checkout);
                    ShopNotice = PaymentMessage;
                }
                finally { paymentDue = 0; }
            });
        }
        /// <summary>
        /// Runs every frame from Update, and a change of owner (including sign-out) resets all
        /// payment state. Otherwise it reads once when idle and due, one read at a time. With no
        /// tracked order it reads the wallet for a pending checkout; with one, it confirms that
        /// order.
        /// </summary>
        async void WatchPayment()
        {
            string owner = Ready ? Decks?.Owner : null;
            if (paymentOwner != owner) { paymentOwner = owner; paymentGeneration++; paymentDue = watchLateUntil = 0; paymentAttempts = 0; PendingPayment = PaymentReceipt = null; ShowPayment = CanCancelPayment = false; PaymentMessage = null; }
            if (string.IsNullOrEmpty(owner) || Busy || paymentReading || account.NeedsRefresh || Time.realtimeSinceStartup < paymentDue || (WarRoomCheck.Enabled && !WarRoomCheck.paymentTest) || RankedClientCheck.Enabled) return;
            paymentReading = true;
            int generation = paymentGeneration;
            SavedDecks book = Decks;
            ShopReply.Checkout order = PendingPayment;
            // Infinity blocks new reads until this read sets the next due time.
            paymentDue = float.PositiveInfinity;
            try
            {
                ShopReply result = order == null
                    ? await account.ShopRequest("/api/payments/wallet", null, lifetime.Token)
                    : await account.ShopRequest("/api/payments/confirm", new ShopOrder { id = order.id }, lifetime.Token);
                ShopReply.Checkout current = order == null ? result.pending : result.checkout;
                // A confirm reply about a different order counts as a failure and takes the retry
                // back-off.
                if (order != null && current?.id != order.id) throw new AccountError(0, "Waiting for payment confirmation.");
                if (!result.canCancel && current?.credited == true)
                {
                    result.wallet = (await account.ShopRequest("/api/collection/state", null, lifetime.Token)).wallet;
                }
                // The reply is dropped if the component was destroyed or a cancel, purchase or
                // owner change bumped the generation.
                if (!this || generation != paymentGeneration) return;
                // If state changed while the generation did not, the reply is dropped and the
                // watch reads again next frame.
                if (Busy || Decks != book || !Ready || PendingPayment != order) { paymentDue = 0; return; }
                ApplyPayment(result, current);
                if (order != null && PendingPayment == null && PaymentMessage != null) ShopNotice = PaymentMessage;
                if (order != null && PendingPayment == null) paymentDue = 0;
                if (PendingPayment != null)
                {
                    // Back-off for a tracked order: 4 seconds for the first three checks, 12 up to
                    // the sixth, 30 up to the tenth, then 60. A pending order just found through
                    // the wallet is checked again at once. Min keeps any earlier due time set
                    // during the read, such as by regaining focus.
                    float delay = order == null ? 0 : paymentAttempts < 3 ? 4 : paymentAttempts < 6 ? 12 : paymentAttempts < 10 ? 30 : 60;
                    paymentDue = Mathf.Min(paymentDue, Time.realtimeSinceStartup + delay); paymentAttempts++;
                }
                else if (Time.realtimeSinceStartup < watchLateUntil) paymentDue = Mathf.Min(paymentDue, Time.realtimeSinceStartup + 30);
            }
            catch (OperationCanceledException) { if (this) paymentDue = Time.realtimeSinceStartup + 10; }
            catch (Exception) { if (this && generation == paymentGeneration) { PaymentMessage = "Payment status unavailable. Retrying automatically."; paymentDue = Time.realtimeSinceStartup + Mathf.Min(60, 5 * ++paymentAttempts); } }
            finally { paymentReading = false; }
        }
        /// <summary>
        /// Reuses a stored random key per owner, offer, currency and name, so a purchase retried
        /// after a lost reply sends the same key. The key is deleted after a reply or a 400 or 409
        /// rejection, and kept after other failures. Group 3 offers are checkouts: the returned
        /// checkout is tracked and launched if open. Other offers set a notice and refresh the
        /// shop.
        /// </summary>
        internal void Buy(ShopOffer offer, string currency, string name, Action<ShopOffer, ShopReply.Receipt[]> completed)
        {
            Run(async () =>
            {
                ShopNotice = null;
                // Discards any payment read in flight, so it cannot overwrite the new checkout.
                if (offer.group == 3) { paymentGeneration++; paymentDue = 0; }
                string slot = "Valrerex.Shop." + Decks.Owner + "." + offer.id + "." + currency + "." + name;
                string key = PlayerPrefs.GetString(slot, "");
                if (key == "") { key = Guid.NewGuid().ToString("N"); PlayerPrefs.SetString(slot, key); PlayerPrefs.Save(); }
                ShopReply result;
                try
                {
                    result = await account.ShopRequest(offer.Route, new ShopOrder { key = key, quote = offer.quote, tier = offer.id, starter = offer.id, bundle = offer.id, currency = currency, name = name }, lifetime.Token);
                }
                catch (AccountError e) when (e.Status == 400 || e.Status == 409) { PlayerPrefs.DeleteKey(slot); PlayerPrefs.Save(); throw; }
                PlayerPrefs.DeleteKey(slot); PlayerPrefs.Save();
                // completed runs before the shop refresh, so the caller gets the bought packs even
                // if the refresh fails.
                completed(offer, result.packs);
                if (offer.group == 3)
                {
                    TrackPayment(result.checkout); paymentDue = 0;
                    if (result.checkout?.Open == true) { ShowCheckout(); result.checkout.Launch(); }
                    return;
                }
                if (offer.group == 7) ShopNotice = "Battlefield unlocked. Equip it in My Account.";
                else if (offer.group == 5) ShopNotice = "Card back unlocked. Equip it in My Account.";
                else if (offer.group == 4) ShopNotice = "Avatar unlocked. Equip it in My Account.";
                else if (offer.id == "rename") { ShopNotice = "Username updated."; await account.LoadProfile(lifetime.Token); }
                else if (offer.id == "vault") ShopNotice = "Deck Vault unlocked · 10 saved decks";
                else if (offer.group == 1) ShopNotice = result.purchase?.deckSaved == true ? "Starter deck saved in My Cards." : "40 cards added. Free a deck slot to build this deck.";
                else if (result.packs == null) ShopNotice = "Previously collected cards are available in My Cards.";
                // If the refresh fails, the error tells the player the order was recorded, since
                // the purchase itself already succeeded.
                try { await RefreshShop(); }
                catch (AccountError) { throw new AccountError(0, "Order recorded. Refresh the shop to update your balance and collection."); }
            });
        }
    }
}
