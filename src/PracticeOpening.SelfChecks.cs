/*
 * Runs one scripted pass through the main menu per process and ends it through Application.Quit. A
 * command-line switch picks the pass. A failed check either throws or quits with its own nonzero
 * code. CheckHome is a coroutine: nearly every branch logs in through account, then yields while
 * account.Busy so asynchronous requests finish before any state is read. A screen is captured by
 * setting reviewFrame to a name and yielding until it reads null again, so whatever menu state was
 * set just before must stay put until then. Most branches end in yield break; the two practice
 * paths instead attach CheckPracticeScene and start a match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace Valrerex {
public sealed partial class PracticeOpening : MonoBehaviour {
        /// <summary>
        /// Tests the switches in a fixed order, and each branch ends the coroutine, so only the
        /// first matching switch runs. Some branches read extra switches of their own, such as
        /// -narrowGallery, -compactRanked, -bundleProof, -packsScreens, -paymentScreens,
        /// -marketCompact and -compactMatchupCheck. The first branch reads the args field; later
        /// ones call Environment.GetCommandLineArgs directly.
        /// </summary>
        IEnumerator CheckHome() {
            // Walks the signed-out panels by setting signup, recovering and codeSent before each
            // aec yield. It then checks that menu music starts only after a real login and stops
            // again at sign-out.
            if (Array.IndexOf(args, "-preferencesCheck") >= 0) {
                // WaitForSecondsRealtime counts unscaled time, so this 0.6 s pause holds even if
                // Time.timeScale is zero.
                yield return new WaitForSecondsRealtime(.6f);
                yield return CaptureReviewFrame("Login");
                // At most one of signup and recovering is true for each capture. codeSent is added
                // on top of recovering for the Code panel.
                signup = true;
                yield return CaptureReviewFrame("Register");
                signup = false; 
                recovering = true; 
                yield return CaptureReviewFrame("Recovery");
                codeSent = true; 
                yield return CaptureReviewFrame("Code");
                // All three panel flags must be false again before Login, or the Home capture
                // would still show a signed-out panel state.
                recovering = codeSent = false;
                // Music must still be silent after all four signed-out panels, since no login has
                // been attempted yet.
                if (Soundtrack.PlayingMenu) 
                    throw new Exception("Music played before login");
                // Busy turns true during the request; the wait below is unbounded, so a login that
                // never completes stalls this pass.
                account.Login("fixture@example.invalid", "fixture", false);
                while (account.Busy) yield return null;
                yield return CaptureReviewFrame("Home");
                yield return new WaitForSecondsRealtime(1);
                // music is sampled one real second after the Home yield. A false value does not
                // throw: the settings and exit captures still run, and the branch then ends with
                // exit code 57.
                bool music = account.Ready && Soundtrack.PlayingMenu;
                Debug.Log($"Account ready={account.Ready}, menu music={music}");
                // Tabs 0, 1 and 2 give captures Settings0, Settings1 and Settings2. The second
                // ReviewTab argument is false here and true only for the GraphicsBottom pass on
                // tab 1.
                for (int t = 0; t < 3; t++) {
                    CourtSettings.ReviewTab(t, false);
                    yield return CaptureReviewFrame("Settings" + t);
                }
                CourtSettings.ReviewTab(1, true);
                yield return CaptureReviewFrame("GraphicsBottom");
                // EndReview runs before the first ConfirmExit and again after the warning. This
                // leaves CourtSettings out of its preview state before SignOut.
                CourtSettings.EndReview();
                // The exit dialog is shown twice, first with an empty message and then with the
                // session warning text, giving the Exit and ExitWarning captures.
                CourtSettings.ConfirmExit("");
                yield return CaptureReviewFrame("Exit");
                CourtSettings.ConfirmExit(
                    "Leaving ends your session. The match timer continues and inactivity can result in a forfeit.");
                yield return CaptureReviewFrame("ExitWarning");
                CourtSettings.EndReview();
                // The check comes after a single frame. Both the menu music and account.Ready must
                // already be off, and the branch throws rather than quitting.
                account.SignOut();
                yield return null;
                if (Soundtrack.PlayingMenu || account.Ready)
                    throw new Exception("Music or account remained after sign-out");
                // Exit 57 means only that music was not playing after login; every other failure
                // in this branch throws instead.
                if (!music) Application.Quit(57);
                else {
                    Debug.Log(
                        "Login silence, menu music, settings, exit and sign-out passed.");
                    Application.Quit(0);
                }
                yield break;
            }
            // Three TaskCompletionSource gates on WarRoomCheck hold back the login, collection and
            // daily replies. This coroutine releases them one at a time, so each loading state in
            // between can be captured and checked.
            if (Array.IndexOf(args, "-startupCheck") >= 0) {
                // The gates are assigned before Login is called and stay pending until each is
                // completed below.
                WarRoomCheck.delayedLogin = new TaskCompletionSource<string>();
                WarRoomCheck.delayedLibrary = new TaskCompletionSource<string>();
                WarRoomCheck.delayedDaily = new TaskCompletionSource<string>();
                account.Login("fixture@example.invalid", "fixture", false);
                // Same capture handshake as elsewhere; the loop has no frame limit.
                reviewFrame = "Connecting";
                while (reviewFrame != null) yield return null;
                if (Soundtrack.PlayingMenu) throw new Exception("Music during connection");
                // The gate is copied to a local and the static field is set to null before
                // SetResult. The field is therefore already null by the time the reply is
                // delivered.
                var login = WarRoomCheck.delayedLogin;
                WarRoomCheck.delayedLogin = null;
                // .Result blocks this frame on the Task returned by WarRoomCheck.Reply, and its
                // string completes the held login request.
                login.SetResult(WarRoomCheck.Reply(
                    "/auth/v1/token", null, null, default).Result);
                while (!account.Ready && account.Busy) yield return null;
                // With only the login reply delivered, OpeningMenu must still be true: the menu
                // may not open before the collection reply arrives.
                if (!account.OpeningMenu)
                    throw new Exception("Menu exposed before collection loaded");
                reviewFrame = "Startup";
                while (reviewFrame != null) yield return null;
                // Music stays silent through collection loading as well as through connection.
                if (Soundtrack.PlayingMenu)
                    throw new Exception("Music during collection loading");
                var library = WarRoomCheck.delayedLibrary;
                WarRoomCheck.delayedLibrary = null;
                library.SetResult(WarRoomCheck.Reply(
                    "/api/collection/state", null, "fixture", default).Result);
                while (account.OpeningMenu) yield return null;
                reviewFrame = "RewardsLoading";
                while (reviewFrame != null) yield return null;
                // While the daily gate is still pending, waitingForRewards must be true and music
                // must be silent.
                if (!waitingForRewards || Soundtrack.PlayingMenu) 
                    throw new Exception("Expected silent initial rewards loading screen");
                var dailyLoad = WarRoomCheck.delayedDaily;
                WarRoomCheck.delayedDaily = null;
                dailyLoad.SetResult(WarRoomCheck.Reply(
                    "/api/collection/daily", null, "fixture", default).Result);
                while (account.Busy) yield return null;
                reviewFrame = "Ready";
                while (reviewFrame != null) yield return null;
                // With all three replies delivered, the menu must be open and both Decks and Daily
                // loaded.
                if (account.OpeningMenu || account.Decks == null || account.Daily == null)
                    throw new Exception("Incomplete home");
                // Packs and Shop each repeat one pattern: a fresh daily gate, PollDaily, then
                // store navigation while that poll is still held back.
                foreach (var destination in new[] {
                    Section.Packs, Section.Shop
                }) {
                    WarRoomCheck.delayedDaily = new TaskCompletionSource<string>();
                    // PollDaily must not raise Busy, because navigation is checked while its reply
                    // is still pending.
                    account.PollDaily();
                    if (account.Busy)
                        throw new Exception("Background refresh blocked navigation");
                    reviewFrame = "Refreshing";
                    while (reviewFrame != null) yield return null;
                    // section must equal the destination immediately after OpenStorePage, without
                    // waiting for the daily reply.
                    OpenStorePage(destination);
                    if (section != destination)
                        throw new Exception("Store click lost");
                    var dailyFinish = WarRoomCheck.delayedDaily;
                    WarRoomCheck.delayedDaily = null;
                    dailyFinish.SetResult(WarRoomCheck.Reply(
                        "/api/collection/daily", null, "fixture", default).Result);
                    while (account.Busy) yield return null;
                    // && binds tighter than ||, so InventoryLoadFailed fails either destination,
                    // while missing offers fail only the Shop destination.
                    if (account.InventoryLoadFailed || destination == Section.Shop
                        && account.Shop?.offers == null)
                        throw new Exception("Store data failed to load");
                    // Returns to Home so the next destination is opened from the same starting
                    // section.
                    section = Section.Home;
                }
                Debug.Log("Startup and store navigation during daily refresh passed.");
                Application.Quit(0);
                yield break;
            }
            // Verifies printed card copy for every edition, captures twelve collection views, then
            // forces one failed deck save and a successful retry.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-galleryScreens") >= 0) {
                account.Login("fixture@example.invalid", "fixture", false);
                while (account.Busy) yield return null;
                if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-narrowGallery") >= 0) {
                    // The resize is polled for up to 120 frames, after which a size other than
                    // 1024×768 throws.
                    Screen.SetResolution(1024, 768, FullScreenMode.FullScreenWindow);
                    for (int wait = 0; wait < 120 && (
                        Screen.width != 1024 || Screen.height != 768); wait++) yield return null;
                    if (Screen.width != 1024 || Screen.height != 768)
                        throw new Exception("Gallery window size");
                }
                section = Section.Collection;
                // LoadCollection fills matches, which the lookups below search by variantId. First
                // throws if the variant is absent.
                LoadCollection(account.Decks);
                gallerySize = 1;
                // A null Printed result also fails here, through the ?. check, as does blank text.
                if (account.Decks.Editions.Any(e => string.IsNullOrWhiteSpace(Printed(e.Card)?.text)))
                    throw new Exception("Missing printed card copy");
                if (!Printed(matches.First(e => e.Card.variantId == "Recruit").Card).flavor)
                    throw new Exception("Recruit flavor");
                if (Printed(matches.First(e => e.Card.variantId == "Ascension").Card).text
                    != "Fully heal a damaged ally, then double it's attack and maximum HP.")
                    throw new Exception("Ascension printed copy");
                Debug.Log("Verified printed text for " + account.Decks.Editions.Count + " editions");
                foreach (var view in new[] {
                    "Browse", "Editor", "Inspect", "Filters", "Expansion", "Sort",
                    "Traits", "Analysis", "Small", "Large", "Flavor", "Spell"
                }) {
                    editing = view != "Browse";
                    filtersOpen = view is "Filters" or "Traits";
                    // openFacet is 0 for Expansion, 7 for Sort, 4 for Traits and -1 otherwise.
                    // gallerySize is 0 for Small, 2 for Large and 1 otherwise. For Traits this
                    // gives editing true, filtersOpen true, openFacet 4 and gallerySize 1.
                    openFacet = view == "Expansion" ? 0 : view == "Sort" ? 7
                        : view == "Traits" ? 4 : -1;
                    analysis = view == "Analysis";
                    // inspected is cleared on every view, so only Inspect, Flavor and Spell show
                    // an inspected card, each via Inspect with the full matches list.
                    inspected = null;
                    gallerySize = view == "Small" ? 0 : view == "Large" ? 2 : 1;
                    if (view == "Inspect") Inspect(matches[0], matches);
                    if (view == "Flavor") Inspect(matches.First(
                        e => e.Card.variantId == "Recruit"), matches);
                    if (view == "Spell") Inspect(matches.First(
                        e => e.Card.variantId == "Ascension__holo"), matches);
                    reviewFrame = view;
                    while (reviewFrame != null) yield return null;
                }
                // Removes one Recruit copy from the draft. After the first RetrySave, saveFailed
                // and DraftPending must both be true and Total must still be 39, so the failed
                // save keeps the edit.
                ChangeCopies("Recruit", -1);
                RetrySave();
                while (account.Busy) yield return null;
                if (!saveFailed || !DraftPending || workshop.Total != 39)
                    throw new Exception("Failed save lost edits");
                // The second attempt must clear both flags and keep Total at 39.
                // WarRoomCheck.gallerySaves must count exactly two saves.
                RetrySave();
                while (account.Busy) yield return null;
                if (saveFailed || DraftPending || workshop.Total != 39
                    || WarRoomCheck.gallerySaves != 2)
                    throw new Exception("Retry failed");
                Debug.Log("Gallery preview complete, save failure and retry passed");
                Application.Quit(0);
                yield break;
            }
            // Captures the deck picker and opening animation and checks the remembered difficulty.
            // It then starts a practice match, whose scene load CheckPracticeScene handles.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-practiceScreens") >= 0) {
                account.Login("fixture@example.invalid", "fixture", false);
                while (account.Busy) yield return null;
                section = Section.Decks;
                rankedPick = false;
                // rankedPick is cleared before binding the picker for practice. Index 1 selects
                // the second deck for all captures in this loop.
                BindPicker("Practice", account.Decks);
                account.Decks.Index = 1;
                foreach (var shot in new[] {
                    "Decks", "Difficulty", "Offline", "Inspect",
                    "PracticeShuffle", "PracticeCoin", "PracticeLoading"
                }) {
                    if (shot == "Difficulty") {
                        OpenDifficulty();
                        SelectDifficulty(PracticeDifficulty.Normal);
                    }
                    if (shot == "Offline") {
                        // Offline sets practiceUnavailable for this one capture, and the Inspect
                        // step turns it off again.
                        practiceUnavailable = true;
                    }
                    if (shot == "Inspect") {
                        practiceUnavailable = false;
                        inspecting = true;
                    }
                    if (shot == "PracticeShuffle") {
                        // OpeningStudio is added to this GameObject, built with back and shuffled,
                        // then given one frame before the capture. The same instance is reused for
                        // the coin toss and destroyed after the loop.
                        studio = gameObject.AddComponent<OpeningStudio>();
                        studio.Build(back);
                        studio.Shuffle(1.15f);
                        yield return null;
                    }
                    if (shot == "PracticeCoin") {
                        studio.Toss(1.82f, 0);
                        yield return null;
                    }
                    // Pins loadingProgress at .67 so the loading capture shows a fixed value.
                    if (shot == "PracticeLoading") loadingProgress = .67f;
                    reviewFrame = shot;
                    while (reviewFrame != null) yield return null;
                }
                // Object.Destroy takes effect at the end of the frame, so one frame passes before
                // the state below is reset.
                UnityEngine.Object.Destroy(studio);
                yield return null;
                inspecting = false;
                account.Decks.Index = 0;
                // Hard is stored through SelectDifficulty, then the Difficulty field is
                // overwritten with Easy. OpenDifficulty must bring back Hard, so the choice has to
                // be read from where SelectDifficulty kept it, not from the field.
                SelectDifficulty(PracticeDifficulty.Hard);
                Difficulty = PracticeDifficulty.Easy;
                OpenDifficulty();
                if (Difficulty != PracticeDifficulty.Hard)
                    throw new Exception("Remembered difficulty");
                // The handler is attached before StartWithDeck so it sees the scene that call
                // loads. The coroutine then ends without quitting.
                SceneManager.sceneLoaded += CheckPracticeScene;
                StartWithDeck(account.Decks.Selected);
                yield break;
            }
            // Checks invite parsing and reconnect labels, then captures the friendly lobby from
            // both host and guest sides through to loading.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-friendScreens") >= 0) {
                account.Login("fixture@example.invalid", "fixture", false);
                while (account.Busy) yield return null;
                OpenFriends();
                while (account.Busy) yield return null;
                // A padded, lowercase, hyphenated code must be valid after CleanInvite, while
                // AAAAA0 must be rejected.
                if (!ValidInvite(CleanInvite(" r7k-f92 ")) || ValidInvite("AAAAA0"))
                    throw new Exception("Invite validation");
                var reconnect = new RankedRoom {
                    code = "ABCDEF", seat = 1, players = new[] {
                    "Ranger", "Commander"}, tiles = new int[Battle.Area],
                    hand = Array.Empty<RankedHandCard>(),
                    units = Array.Empty<RankedUnit>()
                };
                // saved is serialized before encounter or friendly are set, so the Conquest and
                // friendly labels below can come only from the second Parse argument.
                var saved = JsonUtility.ToJson(reconnect);
                reconnect.encounter = "borderlands-1";
                var conquest = RankedRoom.Parse(saved, reconnect);
                if (conquest.DuelTitle != "CONQUEST"
                    || !conquest.Reconnecting.Contains("Conquest"))
                    throw new Exception("Conquest reconnect");
                // encounter is cleared before friendly is set; otherwise the friendly parse would
                // also carry the Conquest encounter.
                reconnect.encounter = null;
                reconnect.friendly = true;
                var friendly = RankedRoom.Parse(saved, reconnect);
                if (friendly.DuelTitle != "FRIENDLY DUEL"
                    || !friendly.Reconnecting.Contains("friendly"))
                    throw new Exception("Friendly reconnect");
                // reviewDuel supplies the player names and ranks drawn on the versus and loading
                // captures.
                reviewDuel = new RankedRoom {
                    seat = 1,
                    players = new[] { "Ranger", "Commander" },
                    friendly = true,
                    ranks = new[] { "Diamond", "Master" }
                };
                foreach (var shot in new[] {
                    "Friends", "Join", "Host", "HostReady", "Guest", "GuestReady",
                    "Inspect", "Versus", "Shuffle", "Coin", "Loading"
                }) {
                    // Join sets invite, which both the Host and Guest lobbies take as their code.
                    if (shot == "Join") invite = "R7KF92";
                    if (shot == "Host") {
                        // friendPoll is set to float.MaxValue, which no elapsed time reaches,
                        // while the lobby is built by hand.
                        friendPoll = float.MaxValue;
                        // Host view: isHost is true, and guest and ready are added in the next
                        // shot. Guest view: a new lobby with the names swapped, isHost false and
                        // ready set in the following shot.
                        friendLobby = new FriendLobby {
                            code = invite, host = "Commander", isHost = true
                        };
                    }
                    if (shot == "HostReady") {
                        friendLobby.guest = "Ranger";
                        friendLobby.ready = true;
                    }
                    if (shot == "Guest")
                        friendLobby = new FriendLobby {
                            code = invite, host = "Ranger", guest = "Commander"
                        };
                    if (shot == "GuestReady") friendLobby.ready = true;
                    if (shot == "Inspect") inspecting = true;
                    if (shot == "Shuffle") {
                        studio = gameObject.AddComponent<OpeningStudio>();
                        studio.Build(back);
                        studio.Shuffle(1.15f);
                        yield return null;
                    }
                    if (shot == "Coin") {
                        studio.Toss(1.82f, 0);
                        yield return null;
                    }
                    if (shot == "Loading") loadingProgress = .67f;
                    reviewFrame = shot;
                    // Friendly captures give up after 240 frames and throw with the shot name,
                    // unlike the unbounded waits elsewhere.
                    for (int wait = 0; wait < 240 && reviewFrame != null; wait++)
                        yield return null;
                    if (reviewFrame != null)
                        throw new Exception("Missing friendly preview " + shot);
                }
                Debug.Log("Friendly screens, invite validation and friendly/Conquest reconnect labels verified.");
                Application.Quit(0);
                yield break;
            }
            // Checks the ranked record and leaderboard fixture, then captures the ranked lobby
            // with the player at several leaderboard positions, the deck choice, the queue and the
            // opening animation.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-rankedScreens") >= 0) {
                account.Login("fixture@example.invalid", "fixture", false);
                while (account.Busy) yield return null;
                if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-compactRanked")
                    >= 0) {
                    // Only one frame follows this resize, and nothing checks that it took effect.
                    Screen.SetResolution(1280, 720, FullScreenMode.FullScreenWindow);
                    yield return null;
                }
                OpenRanked();
                while (account.Busy || account.ReadingRecord) yield return null;
                // Expects 71 ranked wins and exactly five leaders. The message carries the actual
                // values and account.Status for diagnosis.
                if (account.Record?.rankedWins != 71 || account.Standings?.top?.Length != 5) 
                    throw new Exception($"Ranked fixture mismatch. Wins {account.Record?.rankedWins},"
                    + $" leaders {account.Standings?.top?.Length}, status {account.Status}");
                reviewDuel = new RankedRoom {
                    seat = 1,
                    players = new[] { "Ranger", "Commander" },
                    titles = new[] { "Founding Commander", "Developer" },
                    ranks = new[] { "Diamond", "Gold" }
                };
                // standings is the live object on screen. leader, fifth and goldProgress keep the
                // originals so each shot can undo what the previous one changed.
                var standings = account.Standings;
                var leader = standings.top[0];
                var fifth = standings.top[4];
                var goldProgress = standings.progress;
                foreach (var shot in new[] {
                    "Lobby", "Master", "TopFive", "Ladder", "Decks", "Inspect", "LongTitle",
                    "Searching", "Versus", "NoTitle", "Shuffle", "Coin", "Loading"
                }) {
                    // Master makes the player position 1 with 76 honor and places them in top[0].
                    // TopFive puts the original leader back, makes the player Gold at position 5
                    // and places them in top[4]. Ladder uses position 8 and restores the original
                    // fifth, so the player drops out of the top five.
                    if (shot == "Master") {
                        standings.self.tier = "Master";
                        standings.self.position = 1;
                        standings.progress = new PlayerAccount.HonorProgress {
                            honor = 76
                        };
                        standings.top[0] = standings.self;
                    }
                    if (shot == "TopFive") {
                        standings.top[0] = leader;
                        standings.self.tier = "Gold";
                        standings.progress = goldProgress;
                        standings.self.position = 5;
                        standings.top[4] = standings.self;
                    }
                    if (shot == "Ladder") {
                        standings.self.position = 8;
                        standings.top[4] = fifth;
                        showLadder = true;
                    }
                    if (shot == "Decks") {
                        ChooseRankedDeck();
                        while (account.Busy) yield return null;
                    }
                    if (shot == "Inspect" || shot == "LongTitle") {
                        inspecting = true;
                        // Inspect and LongTitle differ only by deck name, the second a much longer
                        // one. Searching restores the short name before queueing.
                        account.Decks.Selected.Name = shot == "Inspect"
                            ? "Crimson Assault" : "The Crimson Guard of the Northern Frontier";
                    }
                    if (shot == "Searching") {
                        inspecting = false;
                        account.Decks.Selected.Name = "Crimson Assault";
                        section = Section.Queue;
                        // pollAt is pushed to float.MaxValue. searchStarted lies eight seconds in
                        // the past, so the queue timer shows a nonzero elapsed time in the
                        // capture.
                        pollAt = float.MaxValue;
                        searchStarted = Time.realtimeSinceStartup - 8;
                        queueMessage = "Searching for an opponent";
                        queuedDeck = account.Decks.Selected.Name;
                    }
                    if (shot == "Shuffle") {
                        studio = gameObject.AddComponent<OpeningStudio>();
                        studio.Build(back);
                        studio.Shuffle(1.15f);
                        yield return null;
                    }
                    if (shot == "Coin") {
                        studio.Toss(1.82f, 0);
                        yield return null;
                    }
                    if (shot == "Loading") loadingProgress = .67f;
                    reviewFrame = shot;
                    for (int wait = 0; wait < 240 && reviewFrame != null; wait++)
                        yield return null;
                    if (reviewFrame != null)
                        throw new Exception("Missing Ranked preview " + shot);
                }
                Debug.Log("Ranked screens verified.");
                Application.Quit(0);
                yield break;
            }
            // One more frame passes before the remaining switches are read.
            yield return null;
            // Each check ends the process with its own code as soon as it fails, through nested
            // if/else chains. Only a path on which every check passes reaches the final
            // Application.Quit.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(),"-shopCheck")>=0) {
                account.Login("fixture@example.invalid","fixture",false);
                while (account.Busy) yield return null;
                // Exit 9 if the account does not start with exactly six unopened packs.
                if (account.Decks.UnopenedPacks!=6) Application.Quit(9);
                else {
                    reviewFrame="packsHome";
                    while(reviewFrame!=null)yield return null;
                    EnterShop();
                    while (account.Busy)yield return null;
                    // Both offers and a six-entry inventory are required. account.Status is logged
                    // before exit 2.
                    if (account.Shop?.offers==null||account.Inventory.Length!=6) {
                        Debug.LogError("Shop fixture failed "+account.Status);
                        Application.Quit(2);
                    } else {
                        foreach (var y in account.Shop.offers) {
                            product=y;
                            // Maps offer group to shelf tab: group 6 goes to tab 0, groups 0 and 1
                            // to tab 1, group 3 to tab 3, and any other group to tab 2. For
                            // example, an offer in group 2 lands on tab 2.
                            shopTab=y.group==6?0:y.group is 0 or 1?1:y.group==3?3:2;
                            revealShelfItem=true;
                            // Each offer's id is its capture name. A capture not finished within
                            // 240 frames exits with 3.
                            reviewFrame=y.id;
                            for (int frame=0;frame<240&&reviewFrame!=null;frame++)
                                yield return null;
                            if (reviewFrame!=null){Application.Quit(3);yield break;}
                        }
                        // -bundleProof only checks that both bundle ids exist among the offers,
                        // then exits 0 and skips every later step.
                        if (Array.IndexOf(System.Environment.GetCommandLineArgs(),"-bundleProof")>=0) {
                            foreach (var id in new[] {"cosmicBundle","valrerex"})
                                if (!account.Shop.offers.Any(o=>o.id==id))
                                    throw new Exception("Missing "+id);
                            Application.Quit(0);
                        } else { 
                            // checkoutEnabled is forced on for the two gem captures, and restored
                            // from gems once they are done.
                            var gems=account.Shop.checkoutEnabled;
                            account.Shop.checkoutEnabled=true;
                            shopTab=3;
                            product=account.Shop.offers.First(o=>o.id=="unity-125");
                            payment="usd";
                            reviewFrame="GemConfirm";
                            while (reviewFrame!=null)yield return null;
                            payment=null;
                            // A pending unity-350 checkout is set while unity-125 is selected.
                            // After the Pending capture, product must have moved to unity-350, or
                            // the process exits 17.
                            account.Shop.pending=new ShopReply.Checkout {
                                id="preview",bundle="unity-350",gems=350,cents=2500
                            };
                            reviewFrame="Pending";
                            while (reviewFrame!=null)yield return null;
                            if (product.id!="unity-350") Application.Quit(17);
                            else {
                            account.Shop.pending=null;
                            account.Shop.checkoutEnabled=gems;
                            product=account.Shop.offers.First(o=>o.id=="iron");
                            shopTab=1;
                            contents=true;
                            reviewFrame="DeckContents";
                            while (reviewFrame!=null)yield return null;
                            // InspectVariants opens the first content card among all of the deck's
                            // cards. If inspected stays null, the process exits 16.
                            InspectVariants(product.contents[0].card,
                                product.contents.Select(c=>c.card));
                            if (inspected==null) Application.Quit(16);
                            else {
                                reviewFrame="DeckCard";
                                while (reviewFrame!=null)yield return null;
                                inspected=null;
                                contents=false;
                                product=account.Shop.offers.First(o=>o.id=="valrerex");
                                shopTab=1; 
                                payment="gems";
                                reviewFrame="ConfirmBundle";
                                while (reviewFrame!=null)yield return null;
                                payment=null;
                                // Odds must exist and every entry name must be distinct. For
                                // example, three entries with one name repeated exit 5.
                                if (!product.HasOdds || product.odds.Length !=
                                    product.odds.Select(o=>o.name).Distinct().Count())
                                    Application.Quit(5);
                                else {
                                    // Range(-1, n+1) yields -1 through n-1. With three odds
                                    // entries the captures are Odds-1, Odds0, Odds1 and Odds2.
                                    // oddsPage is reset to -1 afterwards.
                                    foreach (var page in Enumerable.Range(-1,product.odds.Length + 1)) {
                                        oddsPage=page;
                                        reviewFrame="Odds"+page;
                                        for (int frame=0;frame<240&&reviewFrame!=null;frame++)
                                            yield return null;
                                        if (reviewFrame!=null){
                                            Application.Quit(6);
                                            yield break;
                                        }
                                    }
                                    oddsPage=-1;
                                    foreach (var id in new[] {"age","valrerex"}) {
                                        product=account.Shop.offers.First(o=>o.id==id);
                                        payment=id=="age"?"gold":"gems";
                                        // age is bought with gold and valrerex with gems.
                                        // Afterwards deliveredOffer must be the bought product,
                                        // payment must be null, and the title must start with 1
                                        // pack or 6 packs respectively, else exit 11.
                                        account.Buy(product,payment,"",PurchaseComplete);
                                        while (account.Busy) yield return null;
                                        if (deliveredOffer?.id!=product?.id||payment!=null
                                            || !deliveryTitle.StartsWith(id=="age" ? "1 pack " : "6 packs ")) {
                                            Application.Quit(11);
                                            yield break;
                                        }
                                        reviewFrame="delivery-"+id;
                                        while (reviewFrame!=null)yield return null;
                                        // CloseDelivery(false) for age must land on Packs and
                                        // CloseDelivery(true) for valrerex on Collection, with
                                        // deliveredOffer cleared. continue skips the exit 12
                                        // below.
                                        CloseDelivery(id=="valrerex");
                                        if (deliveredOffer==null&&section==(
                                            id=="age"?Section.Packs:Section.Collection))continue;
                                        Application.Quit(12);
                                        yield break;
                                    }
                                    while (account.Busy) yield return null;
                                    bool packScreens=Array.IndexOf(System.Environment.GetCommandLineArgs(),
                                        "-packsScreens")>=0;
                                    if (packScreens) {
                                        // The inventory is emptied only for the Empty capture and
                                        // then restored from stock.
                                        var stock=account.Inventory;
                                        account.Inventory=Array.Empty<ShopReply.Receipt>();
                                        reviewFrame="Empty";
                                        while (reviewFrame!=null)yield return null;
                                        account.Inventory=stock;
                                    }
                                    reviewFrame="inventory";
                                    while (reviewFrame!=null)
                                        yield return null;
                                    foreach (var packArt in new[] {"age","element"}) {
                                        var wrapper=wrappers[packArt];
                                        // Pack wrappers must have a 2:3 width-to-height ratio. For
                                        // example, 400×600 passes because 1200 equals 1200, while
                                        // 400×500 exits 7.
                                        if (wrapper.width * 3 != wrapper.height * 2) {
                                            Debug.LogError("Distorted wrapper "+packArt);
                                            Application.Quit(7);
                                            yield break;
                                        }
                                    }
                                    // Unseal opens the first inventory pack, which must deal
                                    // exactly ten cards or the process exits 8.
                                    Unseal(account.Inventory[0]);
                                    while (account.Busy)yield return null;
                                    if (opening?.cards?.Length!=10)
                                        Application.Quit(8);
                                    else {
                                    // Captures at 0.49, 1.95, 4.4 and 10 seconds into the reveal,
                                    // each named from hundredths, so 10 seconds gives opening1000.
                                    // openedAt is reset every frame until capture, keeping the
                                    // elapsed time fixed however long the capture waits.
                                    foreach (var elapsed in new[]{.49f,1.95f,4.4f,10f}) {
                                        reviewFrame="opening"+((int)(elapsed*100));
                                        while(reviewFrame!=null) {
                                            openedAt=Time.unscaledTime-elapsed;
                                            yield return null;
                                        }
                                    }
                                    // received is capped at 240 frames with no check afterwards,
                                    // so on timeout reviewFrame stays set.
                                    reviewFrame="received";
                                    for (int frame=0;frame<240&&reviewFrame!=null;frame++)
                                        yield return null;
                                    if (packScreens) {
                                    // With opening cleared, unsealing the same pack again must
                                    // resume at lastFlip 9, else exit 14.
                                    opening=null;
                                    reviewFrame="Resume";
                                    while (reviewFrame!=null)yield return null;
                                    Unseal(account.Inventory[0]);
                                    while (account.Busy)yield return null;
                                    if (opening==null||lastFlip!=9) {
                                        Application.Quit(14);
                                        yield break;
                                    }
                                    foreach (var shot in new[] {
                                        "Archmage__fullart","AgainstAllOdds__holo","Archmage__secret"}) {
                                        // Each special variant is inspected among the opened cards
                                        // plus itself. It is captured once, then again under the
                                        // Later suffix after 0.65 real seconds.
                                        InspectVariants(shot,opening.cards.Concat(new[]{shot}));
                                        if (inspected==null){Application.Quit(15);yield break;}
                                        reviewFrame=shot;
                                        while (reviewFrame!=null)yield return null;
                                        yield return new WaitForSecondsRealtime(.65f);
                                        reviewFrame=shot+"Later";
                                        while (reviewFrame!=null)yield return null;
                                        inspected=null;
                                    }
                                    }
                                    var next=account.Inventory.First(p=>!p.opened);
                                    // CollectPack gets the open pack id, a callback that clears
                                    // opening, the next unopened pack and a callback that begins
                                    // its reveal. Afterwards opening must be that pack, with five
                                    // inventory entries and four unopened packs, else exit 10.
                                    account.CollectPack(opening.id,()=>opening=null,next,pack=>
                                        BeginReveal(pack,false));
                                    while (account.Busy)yield return null;
                                    if (opening?.id!=next.id||account.Inventory.Length!=5
                                        || account.Decks.UnopenedPacks!=4)
                                        Application.Quit(10);
                                    else {
                                        if (Array.IndexOf(System.Environment.GetCommandLineArgs(),
                                            "-paymentScreens")>=0) {
                                            EnterShop();
                                            while (account.Busy)yield return null;
                                            shopTab=3;
                                            var order=new ShopReply.Checkout {
                                                id="review-cancel",bundle="unity-350",gems=350,cents=2500,
                                                url="https://square.link/preview"
                                            };
                                            var reply=new ShopReply {
                                                canCancel=true,pending=order,checkout=order,wallet=new ShopReply.Balance {
                                                    gems=250
                                                }
                                            };
                                            // WarRoomCheck is switched to this hand-built
                                            // ShopReply. The account then receives a focus event
                                            // and two frames before ShowCheckout.
                                            WarRoomCheck.paymentReply=reply;
                                            WarRoomCheck.paymentTest=true;
                                            account.OnApplicationFocus(true);
                                            yield return null;yield return null;
                                            account.ShowCheckout();
                                            // The checkout must be both shown and cancellable,
                                            // matching canCancel true, else exit 18.
                                            if (!account.ShowPayment||!account.CanCancelPayment){
                                                Application.Quit(18);
                                                yield break;
                                            }
                                            reviewFrame="Waiting";
                                            while (reviewFrame!=null)yield return null;
                                            // cancelOrder names the order for the Cancel capture.
                                            // CancelPayment must then clear both PendingPayment
                                            // and ShowPayment, else exit 19.
                                            cancelOrder=order.id;
                                            reviewFrame="Cancel";
                                            while (reviewFrame!=null)yield return null;
                                            account.CancelPayment(order.id);
                                            while (account.Busy)yield return null;
                                            if (account.PendingPayment!=null||account.ShowPayment) {
                                                Application.Quit(19);
                                                yield break;
                                            }
                                            // The same order object, still held by reply, gets a
                                            // new id and a pending status. The per-owner
                                            // Payment.Seen key is deleted before the next focus
                                            // event.
                                            order.id="review-paid";
                                            order.status="pending";
                                            PlayerPrefs.DeleteKey("Review.Payment.Seen."+account.Decks.Owner);
                                            account.OnApplicationFocus(true);yield return null;yield return null;
                                            section=Section.Home;
                                            reviewFrame="Browsing";
                                            while (reviewFrame!=null)yield return null;
                                            // The order is marked credited and the wallet raised
                                            // from 250 to 600 while Home is shown. The wait is
                                            // capped at 16 real seconds, after which the receipt
                                            // id must be review-paid with 600 gems and nothing
                                            // pending, else exit 20.
                                            order.credited=true;order.status="credited";
                                            reply.latestCredit=order;
                                            reply.wallet.gems=600;
                                            float until=Time.realtimeSinceStartup+16;
                                            while (account.PaymentReceipt==null&&Time.realtimeSinceStartup<until)
                                                yield return null;
                                            if (account.PaymentReceipt?.id!=order.id
                                                || account.Decks.Gems!=600
                                                || account.PendingPayment!=null){
                                                Application.Quit(20);
                                                yield break;
                                            }
                                            reviewFrame="Credited";
                                            while (reviewFrame!=null)yield return null;
                                            // Once dismissed, another focus event must not bring
                                            // the receipt back, else exit 21. paymentTest is then
                                            // switched off.
                                            account.DismissPaymentReceipt();
                                            account.OnApplicationFocus(true);yield return null;yield return null;
                                            if (account.PaymentReceipt!=null){
                                                Application.Quit(21);
                                                yield break;
                                            }
                                            WarRoomCheck.paymentTest=false;
                                        }
                                        if (Array.IndexOf(System.Environment.GetCommandLineArgs(),
                                            "-marketCompact")>=0) {
                                            EnterShop();
                                            while (account.Busy)yield return null;
                                            // The resize wait checks only the width, for up to 120
                                            // frames.
                                            Screen.SetResolution(1024,768,FullScreenMode.FullScreenWindow);
                                            for(int frame=0;frame<120&&Screen.width!=1024;frame++)
                                                yield return null;
                                            reviewFrame="Compact";
                                            while(reviewFrame!=null)yield return null;
                                        }
                                        // Exit 4 means reviewFrame is still set. Only the capped
                                        // received capture can leave it set, and only when none of
                                        // -packsScreens, -paymentScreens or -marketCompact start a
                                        // later capture.
                                        Application.Quit(reviewFrame==null?0:4);
                                    }
                                    }
                                }
                                }
                            }
                        }
                    }
                }
                yield break;
            }
            // Checks campaign data and story beats, then captures mode previews, campaign pages,
            // dialogue, the army and deck pickers and campaign continuation.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(),"-conquestCheck")>=0) {
                account.Login("fixture@example.invalid","fixture",false);
                while (account.Busy) yield return null;
                // The campaign is parsed straight from Resources and must hold exactly 20
                // encounters.
                campaign=JsonUtility.FromJson<Campaign>(Resources.Load<TextAsset>(
                    "Conquest/Campaign").text);
                if (campaign.encounters.Length!=20) throw new Exception("Missing campaign encounter");
                section=Section.Modes;
                for (int preview=1;preview<=4;preview++) {
                    // Rows are 60 apart and the pointer sits 30 into each one, so preview 1 is at
                    // ModeTop+30 and preview 4 at ModeTop+210. targetScene and pendingScene jump
                    // straight to the preview, with fadeSince at -1.
                    reviewPointer=new Vector2(left+165,ModeTop + 60 * (preview-1) + 30);
                    targetScene=pendingScene=preview;
                    fadeSince=-1;
                    reviewFrame="Preview-"+preview;
                    while(reviewFrame!=null)yield return null;
                }
                reviewPointer=null;
                // Loading state: no story and storyBusy true. artKey must still be null after the
                // capture, since no progress has arrived.
                section=Section.Conquest;
                story=null;
                storyBusy=true;
                reviewFrame="ConquestLoading";
                while (reviewFrame!=null)
                    yield return null;
                if (artKey!=null)
                    throw new Exception("Chapter artwork selected before progress arrived");
                storyBusy=false;
                section=Section.Conquest;
                story=new Story { started=true };
                // Every intro, before and after line needs text, a speaker, and a Texture2D under
                // Conquest/ named by its image.
                foreach (var encounter in campaign.encounters)
                    foreach (var line in encounter.intro.Concat(encounter.before).Concat(
                        encounter.after))
                        if (string.IsNullOrWhiteSpace(line.text)
                            || string.IsNullOrWhiteSpace(line.speaker)
                            || !Resources.Load<Texture2D>("Conquest/"+line.image))
                            throw new Exception("Incomplete story beat in "+encounter.id);
                // cleared runs 0, 4, 8, 12, 16, 20, and started is false only at 0. At 8 the
                // Restart page is captured as well.
                foreach (var cleared in new[]{0,4,8,12,16,20}) {
                    story.started=cleared!=0;
                    story.cleared=cleared;
                    ShowCampaignPage(CampaignPage.Overview);
                    reviewFrame="Campaign-"+cleared;
                    while (reviewFrame!=null)
                        yield return null;
                    if (cleared==8) {
                        ShowCampaignPage(CampaignPage.Restart);
                        reviewFrame="Campaign-restart";
                        while(reviewFrame!=null)
                            yield return null;
                    }
                }
                for (int battleIndex=0;battleIndex<campaign.encounters.Length;battleIndex++) {
                    var battle=campaign.encounters[battleIndex];
                    // Battles are numbered within groups of four: index 5 must read Battle 2:
                    // followed by its title, and index 8 Battle 1:.
                    if (BattleTitle(battle)!="Battle "+(battleIndex%4+1)+": "+battle.title)
                        throw new Exception("Chapter numbering");
                }
                // With 8 cleared and lastDeckId b, CurrentEncounter must have a before line
                // starting with Out here. FindIndex returns -1 if not, which throws.
                story.cleared=8;
                story.lastDeckId="b";
                encounter=CurrentEncounter;
                ShowCampaignPage(CampaignPage.Before);
                lineIndex=Array.FindIndex(encounter.before,l=>l.text.StartsWith("Out here"));
                if (lineIndex<0) throw new Exception("Missing Pit Fighter dialogue");
                BeginLine(encounter.before[lineIndex]);
                // After .35, visibleLetters must lie strictly between zero and the line length,
                // meaning only part of the line is shown.
                RevealLetters(.35f);
                if (visibleLetters<=0 || visibleLetters>=typingLine.text.Length)
                    throw new Exception("Partial reveal");
                int shownLine=lineIndex;
                // On a partly typed line, the first AdvanceDialogue finishes the text without
                // moving lineIndex. The second call, after the capture, must move to the next
                // line.
                AdvanceDialogue(false);
                if (lineIndex!=shownLine || typedText!=typingLine.text)
                    throw new Exception("Reveal skipped dialogue");
                reviewFrame="Story-Pits";
                while (reviewFrame!=null) yield return null;
                AdvanceDialogue(false);
                if (lineIndex!=shownLine+1) throw new Exception("Next line");
                ShowCampaignPage(CampaignPage.Complete);
                reviewFrame="Story-Complete";
                while (reviewFrame!=null) yield return null;
                if (Array.IndexOf(System.Environment.GetCommandLineArgs(),"-compactMatchupCheck")>=0){
                    Screen.SetResolution(1280,720,FullScreenMode.FullScreenWindow);
                    for(int frame=0;frame<120&&(Screen.width!=1280||Screen.height!=720);frame++)
                        yield return null;
                    if(Screen.width!=1280||Screen.height!=720)throw new Exception("Compact matchup resolution");
                }
                // DuelTitle and Reconnecting follow the room fields: an encounter gives CONQUEST,
                // no encounter gives RANKED DUEL, and friendly gives FRIENDLY DUEL.
                var conquestDuel=new RankedRoom { encounter=encounter.id };
                if (conquestDuel.DuelTitle!="CONQUEST" || !conquestDuel.Reconnecting.Contains("Conquest"))
                    throw new Exception("Conquest labels");
                conquestDuel.encounter=null;
                if (conquestDuel.DuelTitle!="RANKED DUEL" ||
                    !conquestDuel.Reconnecting.Contains("ranked"))
                    throw new Exception("Ranked labels");
                conquestDuel.friendly=true;
                if (conquestDuel.DuelTitle!="FRIENDLY DUEL" ||
                    !conquestDuel.Reconnecting.Contains("friendly"))
                    throw new Exception("Friendly labels");
                ChooseArmy();
                while (account.Busy) yield return null;
                var choices=account.Decks.Choices;
                // Pads the deck list to ten entries with drafts that carry an issue. With three
                // decks, the first one added is extra3 named Draft 4. Vault later selects index 9,
                // the tenth entry, with the library scrolled to 500.
                while (choices.Count<10) choices.Add(new SavedDecks.Choice {
                    Id="extra"+choices.Count,Name="Draft "+(choices.Count+1),
                    Issue="Practice requires 40 cards"
                });
                foreach (var shot in new[] {
                    "Army","Matchup","CampaignShuffle","CampaignCoin",
                    "Contents","Invalid","Vault","RankedPicker",
                    "PracticePicker","PracticeOptions","FriendPicker","GuestReady"
                }) {
                    if (shot == "CampaignShuffle") {
                        studio = gameObject.AddComponent<OpeningStudio>();
                        studio.Build(back);
                        studio.Shuffle(1.15f);
                        yield return null;
                    }
                    if (shot == "CampaignCoin") {
                        studio.Toss(1.82f, 0);
                        yield return null;
                    }
                    if (shot=="Contents") inspecting=true;
                    if (shot=="Invalid") {
                        inspecting=false;
                        account.Decks.Index=2;
                    }
                    if (shot=="Vault"){account.Decks.Index=9;libraryScroll.y=500;}
                    if (shot=="RankedPicker") {
                        section=Section.Decks;
                        rankedPick=true;
                        account.Decks.Index=1;
                    }
                    if (shot=="PracticePicker") rankedPick=false;
                    if (shot=="PracticeOptions") OpenDifficulty();
                    if (shot=="FriendPicker") {
                        section=Section.Friends;
                        friendPoll=float.MaxValue;
                        friendLobby=new FriendLobby {
                            code="R7KF92",host="Commander",guest="Ranger",
                            isHost=true,ready=true
                        };
                    }
                    // GuestReady reuses the ready FriendPicker lobby with isHost turned off.
                    if (shot=="GuestReady") friendLobby.isHost=false;
                    reviewFrame=shot;
                    while (reviewFrame!=null)yield return null;
                    // The Army step must have preselected deck b, the lastDeckId set earlier.
                    if (shot=="Army"&&account.Decks.Selected.Id!="b")
                        throw new Exception("Last Conquest deck");
                }
                friendLobby=null;
                section=Section.Conquest;
                // ContinueCampaign(true) is rendered at 0 and 16 cleared, each within 240 frames
                // or the branch throws.
                foreach (var cleared in new[]{0,16}) {
                    story.cleared=cleared;
                    ContinueCampaign(true);
                    reviewFrame="Conquest-"+cleared;
                    for(int frame=0;frame<240&&reviewFrame!=null;frame++)yield return null;
                    if(reviewFrame!=null)throw new Exception("Campaign render timed out");
                }
                Debug.Log("Conquest scene art, dialogue and full-screen presentation verified.");
                Application.Quit(0);
                yield break;
            }
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(),"-readabilityCheck")>=0){
                account.Login("fixture@example.invalid","fixture",false);
                while(account.Busy)yield return null;
                var decks=account.Decks;
                // Sets every edition to six owned copies before loading. The three views are then
                // toggled through deckPicker and deckOptions, each given 180 frames.
                foreach(var edition in decks.Editions)edition.Owned=6;
                section=Section.Collection;
                LoadCollection(decks);
                foreach(var view in new[]{"My Cards","Deck picker","Deck options"}){
                    deckPicker=view=="Deck picker";
                    deckOptions=view=="Deck options";
                    reviewFrame=view;
                    for(int frame=0;frame<180&&reviewFrame!=null;frame++)yield return null;
                    if(reviewFrame!=null)throw new Exception("Missing deck view "+view);
                }
                Debug.Log("Rendered gallery, deck picker and deck actions.");
                Application.Quit(0);yield break;
            }
            // The argument after -deckEditorFixture is a deck file path. An out-of-range index, an
            // unreadable file or any failed check is caught below, logged, and ends with exit 2.
            int deckFixture=Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-deckEditorFixture");
            if(deckFixture>=0){
                try {
                    var deckPath=System.Environment.GetCommandLineArgs()[deckFixture+1];
                    var cards=JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>(
                    "Roster").text).cards;
                    // The deck file is parsed against the Roster card list from Resources; this
                    // branch never logs in.
                    var decks=SavedDecks.Read(File.ReadAllText(deckPath),"Alice",cards,null);
                    LoadCollection(decks);
                // The initial editor must exist, follow decks.Index and list only owned editions.
                if (workshop==null||workshop.Index!=decks.Index
                    || matches.Any(e=>e.Owned<=0))
                    throw new Exception("Initial collection editor");
                // Each query tests a different card field: timber and Vanguard must find Recruit,
                // and heal must find Potion of Life.
                query="timber";ApplyCollection();
                if (!matches.Any(e=>e.Card.name=="Recruit"))
                    throw new Exception("Flavor text search");
                query="Vanguard";ApplyCollection();
                if (!matches.Any(e=>e.Card.name=="Recruit"))
                    throw new Exception("Trait search");
                query="heal";ApplyCollection();
                if (!matches.Any(e=>e.Card.name=="Potion of Life"))
                    throw new Exception("Ability search");
                query="";
                // Filter 4 set to Traitless must exclude spells. Filter 6 option 2 must be
                // non-empty and keep every cost between 2 and 3.
                choices[4]=Array.IndexOf(options[4],"Traitless");
                ApplyCollection();
                if (matches.Any(e=>e.Card.IsSpell)) throw new Exception("Spell classified as traitless");
                choices[4]=0;
                choices[6]=2;ApplyCollection();
                if (matches.Length==0||matches.Any(e=>e.Card.cost<2||e.Card.cost>3))
                    throw new Exception("Mana range");
                choices[6]=0;ApplyCollection();
                var beforeTabs=workshop;
                // Switching deck tabs must keep the same workshop instance, so unsaved edits
                // survive.
                SelectWorkshopDeck(0);
                if (workshop!=beforeTabs) throw new Exception("Deck switch lost the draft");
                var workbench=workshop;
                // original is the first card with copies in the current deck. New(false) must
                // return null, and the new deck must see zero free copies of original and refuse
                // to add one.
                string original=workbench.Current.cards.First(k=>k.Value>0).Key;
                if (workbench.New(false)!=null||workbench.FreeOwned(original)!=0
                    || workbench.Adjust(original,1))
                    throw new Exception("A committed copy entered another deck");
                // Removing a copy from deck 0 frees exactly one. It then goes into the last row,
                // after which none is free and another add is refused.
                workbench.Index=0;
                if (!workbench.Adjust(original,-1))
                    throw new Exception("Could not release copy");
                workbench.Index=workbench.Rows.Count-1;
                if (workbench.FreeOwned(original)!=1 || !workbench.Adjust(original,1))
                    throw new Exception("Could not move an owned copy between decks");
                if (workbench.FreeOwned(original)!=0 || workbench.Adjust(original,1))
                    throw new Exception("Overcommitted a copy");
                workbench.Current.name="Main Menu test";
                workbench.Default=workbench.Current.id;
                workbench.Changed();
                // Payload must return the same string on both calls, and Rows must equal the
                // library's decks plus the new draft.
                var payload=workbench.Payload();
                if (payload!=workbench.Payload()||decks.Library.decks.Length+1
                    !=workbench.Rows.Count)
                    throw new Exception("Draft isolation or retry key");
                File.WriteAllText(deckPath+".save",payload);
                // With Unlimited set, a fresh workshop on deck 0 can duplicate a deck. Delete must
                // bring Rows back to the library count.
                decks.Unlimited=true;
                workbench=new DeckWorkshop(decks,0);
                workbench.Adjust(original,-1);
                if (workbench.New(true)!=null) throw new Exception("Duplicate failed");
                workbench.Delete();
                if (workbench.Rows.Count!=decks.Library.decks.Length)
                    throw new Exception("Delete failed");
                workbench.New(false);
                // A new deck accepts three Recruit copies and refuses a holo fourth, so the copy
                // limit counts across finishes.
                for (int i=0;i<3;i++) if (!workbench.Adjust("Recruit",1))
                    throw new Exception("Legal copy rejected");
                if (workbench.Adjust("Recruit__holo",1))
                    throw new Exception("Cross-finish limit failed");
                Debug.Log("Deck editor inventory, variants, copy, delete, rename, default and save payload passed.");
                Application.Quit(0);
                } catch(Exception error) {
                    Debug.LogException(error);
                    Application.Quit(2);
                }
                yield break;
            }
            int fixture=Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-collectionFixture");
            // Unlike the editor branch, this one logs in first, and its path argument is read
            // outside any try block.
            if (fixture>=0) {
                account.Login("fixture@example.invalid","fixture",false);
                while (account.Busy) yield return null;
                var cards=JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>(
                    "Roster").text).cards;
                // The account's editions are emptied while the file's collection is checked, then
                // refilled from it before the capture.
                account.Decks.Editions.Clear();
                var decks=SavedDecks.Read(File.ReadAllText(
                    System.Environment.GetCommandLineArgs()[fixture+1]),
                    "946f386d-d572-46b5-8256-906bed45bc39",cards,null);
                LoadCollection(decks);
                // The file must map to exactly two matching, owned editions.
                if (matches.Length!=2||ownedEditions!=2)
                    throw new Exception("Collection mapping");
                // choices[1]=1 must leave only Recruit__holo. choices[7]=5 must put it first, and
                // choices[7]=4 must put a card with three copies in decks first.
                choices[1]=1;ApplyCollection();
                if (matches.Single().Card.variantId!="Recruit__holo")
                    throw new Exception("Available finish");
                choices[1]=0;choices[7]=5;ApplyCollection();
                if (matches[0].Card.variantId!="Recruit__holo")
                    throw new Exception("Acquisition order");
                choices[7]=4;ApplyCollection();
                if (InDeck(matches[0])!=3)
                    throw new Exception("Deck counts");
                // Every non-default option of filters 0 and 2 to 6 must show only owned editions.
                // Each filter is reset to 0 after its options are tried.
                foreach (var filterIndex in new[]{0,2,3,4,5,6}) {
                    for (int option=1;option<options[filterIndex].Length;option++) {
                        choices[filterIndex]=option;
                        ApplyCollection();
                        if (matches.Any(e=>e.Owned<=0))
                            throw new Exception("Unowned result "+options[filterIndex][option]);
                    }
                    choices[filterIndex]=0;
                }
                choices[7]=0;ApplyCollection();
                account.Decks.Editions.AddRange(decks.Editions);
                section=Section.Collection;
                reviewFrame="MyCards";
                for(int frame=0;frame<180&&reviewFrame!=null;frame++)yield return null;
                if(reviewFrame!=null)throw new Exception("Collection render timed out");
                Debug.Log("Collection filters, inventory, deck counts, acquisition dates and gallery verified.");
                Application.Quit(0);yield break;
            }
            // Requires team siege, walks commander rewards, profile, cosmetics, market shelves and
            // match history, then changes the avatar and runs four account requests.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(),"-journalScreens")>=0) {
                account.Login("fixture@example.invalid","fixture",false);
                while (account.Busy) yield return null;
                if (account.Team!="siege") Application.Quit(49);
                else {
                OpenJournal();
                while (account.Busy) yield return null;
                // Commander at level 10 with one choice available and level 5 already claimed;
                // restored later for the Profile shot.
                account.Commander=new CommanderState {
                    level=10,current=20,needed=550,xp=2720,available=1,
                    claimed=new[]{new CommanderClaim{level=5,pack="age"}}
                };
                var initialCommander=account.Commander;
                foreach (var shot in new[]{
                    "Commander","Milestone","Choice","NextChoice","NoPending","Profile",
                    "Teams","Gifts","ShopPortraits","Backs","MarketFeatured","MarketCards",
                    "MarketCosmetics","MarketGems","BackStore","AvatarStore",
                    "History","Match","DeckHistory",
                    "Settings","Password","Compact"}) {
                    // sheet is reset on every shot, so a sheet opened by one shot never leaks into
                    // the next.
                    sheet=Sheet.None;
                    if (shot=="Commander") journalTab=1;
                    if (shot=="Milestone") commanderPanel.Preview(100);
                    if (shot=="Choice") commanderPanel.Select(10);
                    if (shot=="NextChoice") account.Commander=new CommanderState {
                        level=15,current=0,needed=800,available=1,
                        claimed=new[]{new CommanderClaim{level=5,pack="age"},
                        new CommanderClaim{level=10,pack="cosmic"}}
                    };
                    // After NextChoice the panel must report level 15 pending, else exit 81. Once
                    // 15 is claimed and nothing is available, there must be no pending choice and
                    // the active level must be 16, else exit 82.
                    if (shot=="NoPending") {
                        if (commanderPanel.PendingChoice!=15) {
                            Application.Quit(81);yield break;
                        }
                        account.Commander.claimed=new[]{
                            new CommanderClaim{level=5,pack="age"},
                            new CommanderClaim{level=10,pack="cosmic"},
                            new CommanderClaim{level=15,pack="age"}};
                        account.Commander.available=0;
                    }
                    if (shot=="Profile") {
                        if (commanderPanel.PendingChoice!=0
                            || commanderPanel.ActiveLevel!=16) {
                            Application.Quit(82);yield break;
                        }
                        account.Commander=initialCommander;
                        commanderPanel.Reset();
                    }
                    if (shot=="Profile") journalTab=0;
                    if (shot=="Teams") {
                        chosen="vanguard";
                        sheet=Sheet.Avatar;
                    }
                    if (shot == "Gifts" || shot == "ShopPortraits") {
                        // Gifts scrolls the portrait list to 472 and ShopPortraits to 5000, both
                        // with commander-10 chosen.
                        portraitScroll=new Vector2(0,shot=="Gifts"?472:5000);
                        chosen="commander-10";
                        sheet=Sheet.Avatar;
                    }
                    if (shot.StartsWith("Market")) {
                        // market.json is read from the directory given after -warRoomCheck. If the
                        // file is missing, continue skips the shot, so no capture is taken.
                        var dir=Path.Combine(args[Array.IndexOf(args,"-warRoomCheck")+1],"market.json");
                        if (!File.Exists(dir)) continue;
                        account.Shop=JsonUtility.FromJson<ShopReply>(File.ReadAllText(dir));
                        section=Section.Shop;
                        // The tab comes from the name suffix, for example Cosmetics looked up in
                        // ShopTabs.
                        shopTab=Array.IndexOf(ShopTabs,shot.Substring(6));
                        shopScroll=Vector2.zero;
                        var visible=ShelfItems(shopTab,account.Shop.offers);
                        // Expected shelf contents by tab: tab 0 holds group 6, tab 1 groups 0 and
                        // 1, tab 2 group 2 plus battlefield, portrait and card back store items,
                        // and tab 3 group 3. Ids are compared as sorted sequences.
                        var expected=account.Shop.offers.Where(o=>shopTab==0?o.group==6:
                            shopTab==1?o.group is 0 or 1:shopTab==2?o.group==2:o.group==3);
                        if (shopTab==2) expected=expected.Concat(Battlefields.Store)
                            .Concat(PortraitGift.Store).Concat(CardBack.Store);
                        if (!visible.Select(o=>o.id).OrderBy(id=>id).SequenceEqual(
                            expected.Select(o=>o.id).OrderBy(id=>id)))
                            throw new Exception("Unexpected shelf contents for "+shot);
                        // An empty featured tab clears the selection and skips its capture. Tab 1
                        // selects the first group 1 offer; other tabs select their first item.
                        if (shopTab==0 && visible.Length==0) {SelectProduct(null);continue;}
                        SelectProduct(shopTab==1
                            ?visible.First(o=>o.group==1):visible[0]);
                    }
                    if (shot=="Backs" || shot=="BackStore") {
                        // Both shots unlock every back and equip eternal-convergence. BackStore
                        // then selects the last store back and leaves only classic unlocked.
                        account.Commander.unlockedBacks=CardBack.All
                            .Select(v=>v.id).ToArray();
                        account.Commander.cardBack="eternal-convergence";
                        if (shot=="Backs") {
                            sheet=Sheet.Backs;backScope=0;backChoice=null;
                        } else {
                            section=Section.Shop;
                            account.Shop=new ShopReply {
                                offers=CardBack.Store
                            };
                            shopTab=2;
                            SelectProduct(CardBack.Store.Last());
                            account.Commander.unlockedBacks=new[]{"classic"};
                        }
                    }
                    if (shot=="AvatarStore") {
                        section=Section.Shop;
                        account.Shop=new ShopReply {
                            offers=PortraitGift.Store
                        };
                        shopTab=2;
                        SelectProduct(PortraitGift.Store.Last());
                    }
                    if (shot == "History") {
                        section=Section.Journal;
                        journalTab = 2;
                    }
                    if (shot == "Match") {
                        // The first day needs two rows, the second a Defeat at -1 honor, and the
                        // next day must begin with a Victory, else exit 46.
                        var days=account.Journal.logs;
                        if (days[0].rows.Count!=2 || days[0].rows[1].Honor!="-1"
                            || days[0].rows[1].Result!="Defeat" || days[1].rows[0].Result!="Victory") {
                            Application.Quit(46);yield break;
                        }
                        selectedMatch=days[0].rows[0];
                        detail=days[2].rows.Single();
                        if (selectedMatch.recordedHonor!=19)
                            throw new Exception("Missing linked match snapshot");
                        // selectedMatch must carry honor 19 and delta 2. The third day's only row
                        // needs delta 19 and two totals, the first with 182 damage. HonorFill must
                        // give .5 for 150 against 200, 0 for -1 against 0, and 1 for 500 against 0
                        // with true.
                        if (detail.Delta!=19
                            || detail.totals?.Length != 2
                            || detail.totals[0].damage!=182
                            || selectedMatch.Delta!=2
                            || HonorFill(150,200,false)!=.5f
                            || HonorFill(-1,0,false)!=0
                            || HonorFill(500,0,true)!=1) {
                            throw new Exception("Match history or Honor regression");
                        }
                        sheet=Sheet.Match;
                    }
                    if (shot == "DeckHistory") sheet=Sheet.Deck;
                    if (shot == "Settings") journalTab = 3;
                    if (shot == "Password") sheet=Sheet.Password;
                    if (shot == "Compact") {
                        journalTab = 0;
                        // The resize wait checks only the width, for up to 120 frames.
                        Screen.SetResolution(1024,768,FullScreenMode.FullScreenWindow);
                        for (int frame=0;frame<120&&Screen.width!=1024;frame++) yield return null;
                    }
                    reviewFrame=shot;
                    while (reviewFrame!=null) yield return null;
                }
                // SetAvatar must change Team to mage (else exit 50), and the journal's access
                // avatar must read mage after the Home capture (else exit 47).
                account.SetAvatar("mage",delegate{});
                while(account.Busy)yield return null;
                if (account.Team!="mage") Application.Quit(50);
                else {
                sheet=Sheet.None;
                section=Section.Home;
                reviewFrame="HomeAfterChange";
                while (reviewFrame!=null) yield return null;
                if (account.Journal.access.avatar!="mage") Application.Quit(47);
                else {
                // completed counts callbacks from two UpdateLogin calls, Recover and ResetLogin.
                // Exit 0 requires all four to have called back.
                int completed=0;
                account.UpdateLogin(false,"fixture","sample password",
                    true,delegate(string msg){completed++;});
                while(account.Busy)yield return null;
                account.UpdateLogin(true,"fixture","new@example.invalid",
                    false,delegate(string msg){completed++;});
                while(account.Busy)yield return null;
                account.Recover("fixture@example.invalid",delegate{completed++;});
                while(account.Busy)yield return null;
                account.ResetLogin("fixture@example.invalid","123456",
                    "sample password",delegate{completed++;});
                while(account.Busy)yield return null;
                Application.Quit(completed==4?0:48);}}}
            } else if(Array.IndexOf(System.Environment.GetCommandLineArgs(),"-dailyScreens")>=0){
                account.Login("fixture@example.invalid","fixture",false);
                while(account.Busy) yield return null;
                account.RefreshDaily();
                while(account.Busy) yield return null;
                var board=account.Daily;
                // Keeps the first challenge and adds one in progress at 4 of 10 and one already
                // claimed at 750 of 750.
                board.challenges=new[]{board.challenges[0],
                    new DailyBoard.Challenge{name="Conquest Through Combat",
                        description="Capture 10 tiles by defeating enemies",
                        progress=4,target=10,gold=50},
                    new DailyBoard.Challenge{name="Battle Hardened",
                        description="Deal 750 damage",progress=750,target=750,
                        gold=100,complete=true,claimed=true}};
                // nextHomeDaily is set 300 seconds ahead.
                nextHomeDaily=Time.realtimeSinceStartup+300;
                foreach(var shot in new[]{"Home","Details","Pack","PackHome","LastDay",
                    "Complete","SmallHome","SmallDetails"}) {
                    // Pack shows the age reward on day 4, LastDay the element reward on day 7, and
                    // Complete marks the reward claimed. Names ending in Home show Section.Home;
                    // the others show Quests.
                    if(shot=="Pack"){board.reward.value="age";board.reward.cycleDay=4;}
                    if(shot=="LastDay"){board.reward.value="element";board.reward.cycleDay=7;}
                    if(shot=="Complete") board.reward.claimed=true;
                    if(shot=="SmallHome"){
                        Screen.SetResolution(1024,768,FullScreenMode.FullScreenWindow);
                        for(int frame=0;frame<120&&Screen.width!=1024;frame++)yield return null;
                    }
                    section=shot.EndsWith("Home")?Section.Home:Section.Challenges;
                    reviewFrame=shot;
                    while(reviewFrame!=null) yield return null;
                }
                // Refresh replaces the edited board before claiming. Gold must read 1325 after the
                // login reward (else exit 31) and 1355 after challenge 0-2 (else exit 32).
                account.RefreshDaily();
                while(account.Busy) yield return null;
                account.ClaimDaily(null);
                while(account.Busy) yield return null;
                if(!account.Daily.reward.claimed
                    || account.Decks.Gold!=1325)Application.Quit(31);
                else {account.ClaimDaily("0-2");
                while(account.Busy) yield return null;
                if(!account.Daily.challenges[1].claimed||account.Decks.Gold!=1355)
                    Application.Quit(32);
                else {
                // Moves expiry one second into the past and zeroes nextHomeDaily. Two frames later
                // expires must be in the future again, or the process exits 33.
                account.Daily.expires=Time.realtimeSinceStartup-1;nextHomeDaily=0;
                yield return null;yield return null;
                Application.Quit(account.Daily.expires>Time.realtimeSinceStartup?0:33);}}
            } else {
            // Default pass: captures the basic screens and checks the backdrop fade timing. It
            // then captures every mode preview and notice state, claims daily rewards, checks a
            // regular account and starts practice.
            foreach (var shot in new[] {
                "Login","Home","Modes","Reward","Challenges","Decks","Difficulty"
            }) {
                if (shot == "Home") {
                    account.Login("fixture@example.invalid", "fixture", false);
                    while (account.Busy) yield return null;
                    // The developer account must carry 1250 gold, rank Master and the Developer
                    // title.
                    if (!account.Developer
                        || account.Decks?.Gold!=1250
                        || account.Rank!="Master"
                        || account.AccountTitle!="Developer")
                        throw new Exception("Home account data");
                }
                if (shot == "Reward" || shot == "Challenges") {
                    OpenDaily(shot == "Reward" ? Section.Reward : Section.Challenges);
                } else if (shot == "Difficulty") {
                    // Deleting DifficultyKey returns the picker to its first-use state, where the
                    // default must be Normal.
                    PlayerPrefs.DeleteKey(DifficultyKey);
                    OpenDifficulty();
                    if (Difficulty != PracticeDifficulty.Normal)
                        throw new Exception("First-use difficulty");
                }
                else if (shot != "Login") section = (Section)Enum.Parse(
                    typeof(Section), shot);
                // A menu capture not finished within 180 frames logs an error and exits 2.
                reviewFrame = shot;
                for (int frame=0;frame<180&&reviewFrame!=null;frame++) yield return null;
                if (reviewFrame != null) {
                    Debug.LogError("Menu repaint timed out: "+shot);
                    Application.Quit(2);
                    yield break;
                }
            }
            section = Section.Modes;
            // The pointer equals playEntryPointer and sits at ModeTop+90, the centre of the second
            // 60-pixel row. HoveredMode must still return 0.
            reviewPointer = playEntryPointer = new Vector2(left + 165, ModeTop + 90);
            if (HoveredMode() != 0)
                throw new Exception("Play click selected a preview");
            // Explicit times drive the fade. Holding mode 1 from 10 to 10.08 must leave
            // targetScene at 0. By 10.335, weights[1] must be within .01 of .5.
            AdvanceBackdrop(1, 10, false);
            AdvanceBackdrop(1, 10.08f, false);
            if (targetScene != 0)
                throw new Exception("Hover delay");
            AdvanceBackdrop(1, 10.1f, false);
            AdvanceBackdrop(1, 10.335f, false);
            if (Mathf.Abs(weights[1] - .5f) > .01f)
                throw new Exception("Fade midpoint");
            // Switching to mode 2 mid-fade, then calling again at the same 10.43, must leave
            // weights[1] unchanged and all weights summing to 1.
            AdvanceBackdrop(2, 10.33f, false);
            AdvanceBackdrop(2, 10.43f, false);
            float afterReverse = weights[1];
            AdvanceBackdrop(2, 10.43f, false);
            if (Mathf.Abs(weights[1] - afterReverse) > .001f
                || Mathf.Abs(weights.Sum() - 1) > .001f)
                throw new Exception("Interrupted fade");
            AdvanceBackdrop(0, 11, true);
            AdvanceBackdrop(0, 12, true);
            fadeSince = -1;
            // Five modes plus the home backdrop need six distinct, non-null scenery entries.
            if (VisibleModes != 5 || scenery.Take(6).Any(t => !t)
                || scenery.Take(6).Distinct().Count() != 6)
                throw new Exception("Missing mode previews");
            // Index 0 is home, so preview p uses weights[p+1]. Each row, at ModeTop+30+60p, must
            // settle above .999 within .75 real seconds.
            for (int preview=0;preview<5;preview++) {
                reviewPointer=new Vector2(left+165,ModeTop+preview*60+30);
                yield return new WaitForSecondsRealtime(.75f);
                if (weights[preview + 1] < .999f)
                    throw new Exception("Preview did not settle: " + modeKeys[preview]);
                reviewFrame = "Play-" + modeKeys[preview];
                while (reviewFrame != null) yield return null;
            }
            // Moving the pointer to zero must return the home weight above .999. After a hover on
            // the first row and a switch to Home, it must fade back again.
            reviewPointer = Vector2.zero;
            yield return new WaitForSecondsRealtime(.75f);
            if (weights[0]<.999f) throw new Exception("Preview did not clear");
            reviewPointer=new Vector2(left + 165, ModeTop + 30);
            yield return new WaitForSecondsRealtime(.7f);
            section = Section.Home;
            reviewPointer=null;
            yield return new WaitForSecondsRealtime(.65f);
            if (weights[0]<.999f) throw new Exception("Home did not fade back");
            foreach(var shot in new[]{"PlayHover","SettingsHover","BellHover","RowHover","ChallengesHover","ClaimHover"}){
                reviewFrame=shot;
                while (reviewFrame!=null) yield return null;
            }
            // PartialDaily shows one partly done challenge and an age reward. The original
            // challenges and reward value are restored right after.
            var savedChallenges=account.Daily.challenges;
            var savedReward=account.Daily.reward.value;
            account.Daily.reward.value="age";
            account.Daily.challenges=new[]{
                new DailyBoard.Challenge{name="Spellcaster",description="Play 5 spells",
                    progress=2,target=5,gold=30}
            };
            reviewFrame="PartialDaily";
            while(reviewFrame!=null)yield return null;
            account.Daily.reward.value=savedReward;
            account.Daily.challenges=savedChallenges;
            // OneNotice has every claim done but six unopened packs; NoNotices has no packs
            // either. The claims are then reset for the real claims below.
            account.Decks.UnopenedPacks=6;
            account.Daily.challenges[0].claimed=true;
            account.Daily.challenges[1].claimed=true;
            account.Daily.reward.claimed=true;
            reviewFrame="OneNotice";
            while(reviewFrame!=null)yield return null;
            account.Decks.UnopenedPacks=0;
            reviewFrame="NoNotices";
            while(reviewFrame!=null)yield return null;
            account.Daily.challenges[0].claimed=false;
            account.Daily.challenges[1].claimed=false;
            account.Daily.reward.claimed=false;
            // Expects a 75 gold login reward, two challenges and a 40-card selected deck.
            if (account.Daily?.reward.Label != "75 gold"
                || account.Daily.challenges.Length != 2 || account.Decks.Selected.Count!=40)
                throw new Exception("Daily or deck screen data");
            // 1250 plus 75 gives 1325 after the login reward, and challenge 0-2 adds 30 for 1355.
            account.ClaimDaily(null);
            while (account.Busy) yield return null;
            if (!account.Daily.reward.claimed || account.Decks.Gold != 1325)
                throw new Exception("Login claim or wallet refresh failed");
            account.ClaimDaily("0-2");
            while (account.Busy) yield return null;
            if (!account.Daily.challenges[1].claimed
                || account.Decks.Gold != 1355)
                throw new Exception("Challenge claim or wallet refresh failed");
            section=Section.Home;
            reviewFrame="HomeClaimed";
            for(int frame=0;frame<180&&reviewFrame!=null;frame++)yield return null;
            if(reviewFrame!=null)throw new Exception("Claimed home capture timed out");
            // SignOut must clear Ready, Developer and Daily at once, checked without yielding a
            // frame.
            account.SignOut();
            if (account.Ready||account.Developer||account.Daily!=null)
                throw new Exception("Account state leaked after sign-out");
            // With regularProfile set, the next login must not be a developer and must carry
            // Founding Commander. The pointer at ModeTop+330 is the centre of a sixth row
            // (5×60+30), beyond the five visible modes, so no mode may hover.
            WarRoomCheck.regularProfile=true;
            account.Login("fixture@example.invalid","fixture",false);
            while (account.Busy) yield return null;
            section=Section.Modes;
            reviewPointer=new Vector2(left+165,ModeTop+330);
            if (!account.Ready||account.Developer||account.AccountTitle!="Founding Commander"
                || VisibleModes!=5||HoveredMode()!=0)
                throw new Exception("Regular account mode visibility");
            reviewFrame="Play-regular";
            while(reviewFrame!=null)yield return null;
            reviewPointer=null;
            Debug.Log("Six Play previews, return fades and regular account visibility passed.");
            // Repeats the remembered-difficulty check from the practice branch, then starts the
            // match without quitting.
            SceneManager.sceneLoaded += CheckPracticeScene;
            account.Decks.Index = 0;
            SelectDifficulty(PracticeDifficulty.Hard);
            Difficulty = PracticeDifficulty.Easy;
            OpenDifficulty();
            if (Difficulty != PracticeDifficulty.Hard)
                throw new Exception("Remembered difficulty");
            StartWithDeck(account.Decks.Selected);
            }
        }
    }
}
