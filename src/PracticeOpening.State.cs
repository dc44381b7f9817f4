/*
 * Holds the main menu's state and the serializable data shapes for the social hub and story
 * campaign, and draws the friends list, win/loss record rows and collection progress rows. The
 * friend list is laid out in two passes through the same code: with draw false it only advances
 * the running height in the shared layout struct, and with draw true it paints and handles clicks.
 * For image capture, CaptureReviewFrame sets reviewFrame and waits; the next Repaint in
 * DrawMenuFrame renders the named screen off-screen, writes it as a PNG and clears reviewFrame,
 * which ends the wait. CheckPracticeScene hooks scene loading once, checks the Practice match that
 * reached the Arena, and quits with a pass or fail exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        private string email = "", password = "", username = "", validation = "";
        /// <summary>
        /// Eight slots, the same count as the facets list below.
        /// </summary>
        readonly int[] choices = new int[8];
        Dictionary<string, int> compared = new Dictionary<string, int>();
        /// <summary>
        /// Starts at -1, which is outside the index range of facets.
        /// </summary>
        int openFacet = -1;
        string query = "";
        int gallerySize = 1;
        int hubPage = 1;
        string[] testers = new[] { "Playtester", "Stormwarden", "Emberfall" };
        string hubView = "", hubSearch = "", friendSearch = "", selectedFriend = "", hubMessage = "", lastOwner = "", inviteTarget = "";
        string hubFilter = "";
        string deckNote = "", deckTitle = "", deckCover = "", shareTarget = "";
        HubData contacts = new HubData(), market = new HubData(), hubList = new HubData(), estimate = new HubData();
        static readonly Color Ink = new Color(.025f, .045f, .071f, .94f), Slate = new Color(.054f, .092f, .126f, .94f), Brass = new Color(.80f, .62f, .34f), Muted = new Color(.65f, .72f, .75f), Faint = new Color(.39f, .46f, .50f);
        /// <summary>
        /// Caches one GUIStyle per size, font and alignment so styles are built once rather than on
        /// every GUI event.
        /// </summary>
        static readonly Dictionary<(int size, Font font, TextAnchor align), GUIStyle> lettering = new Dictionary<(int, Font, TextAnchor), GUIStyle>();
        static readonly string[] facets = { "Expansion", "Ownership", "Finish", "Rarity", "Trait", "Card type", "Mana cost", "Sort by" };
        static readonly string[] sortNames = { "Rarity", "Mana high", "Mana low", "Copies owned", "Copies in deck", "Recently acquired", "Numerical" };
        static readonly string[] rarities = { "Promotional", "Secret Rare", "Full Art", "Rare", "Uncommon", "Common" };
        /// <summary>
        /// Static, so the set is shared by all instances and survives scene loads within the same
        /// run.
        /// </summary>
        static HashSet<string> seenSocial = new HashSet<string>();

        /// <summary>
        /// Static so the chosen difficulty outlives the menu; CheckPracticeScene expects Hard when
        /// it inspects the arena match.
        /// </summary>
        internal static PracticeDifficulty Difficulty = PracticeDifficulty.Normal;
        /// <summary>
        /// Parallel to difficultyNotes: index i of each describes the same difficulty.
        /// </summary>
        static readonly string[] difficultyLabels = { "Easy", "Normal", "Hard", "Hardcore" };
        static readonly string[] difficultyNotes = { "Learn the basics against starter decks.", "Try new decks in a balanced match.", "Face stronger decks and tighter combos.", "Take on the toughest Practice opponents." };
        static readonly Dictionary<(Font font, int size, bool header), GUIStyle> detailStyles = new Dictionary<(Font, int, bool), GUIStyle>();
        static readonly Color reduced = new Color32(255, 148, 137, 255), soft = new Color32(199, 216, 229, 255);
        static readonly string[] tourNames = { "My Collection", "Daily Rewards", "Daily Challenges", "Store", "Play" };
        static readonly string[] tourText = {
            "View cards, edit decks and open packs. Your starter deck is ready to play.",
            "Check here each day. Select an available reward to claim it.",
            "Select Daily Challenges to see today's goals. Come back here to collect rewards for completed goals.",
            "Browse packs and decks. Open your packs in My Packs. You already have everything you need to play.",
            "Start a story battle in Conquest or learn your deck in Practice. You can replay the tutorial here anytime."
        };
        static readonly string[] teams = TeamEmblems.Keys;
        static readonly string[] journalTabs = { "Profile", "Commander", "Match History", "Settings", "Season Rewards" };
        /// <summary>
        /// Built once: every PortraitGift plus two extra entries, sorted by level ascending;
        /// OrderBy is stable, so gifts with equal levels keep their original order.
        /// </summary>
        static readonly PortraitGift[] pickerGifts = PortraitGift.All.Concat(new[] { new PortraitGift("warden","Aurelius",20,0,0), new PortraitGift("mastermind","Kaelen the Conqueror",60,0,0) }).OrderBy(g => g.level).ToArray();
        static readonly Color Honey = new Color32(255, 215, 134, 255), Mint = new Color32(150, 237, 183, 255);
        internal static string LastSupportContext = "", SupportOwner = "";
        /// <summary>
        /// Splits text into alternating digit and non-digit runs, where a number may carry '.' or
        /// ',' groups; for example "Win 1,250 gold" splits into "Win ", "1,250" and " gold".
        /// </summary>
        static readonly Regex numberRuns = new Regex(@"[0-9]+(?:[.,][0-9]+)*|[^0-9]+");
        /// <summary>
        /// Caches measured runs per text, font and width so wrapping text is not re-measured every
        /// frame.
        /// </summary>
        static readonly Dictionary<(string text, Font font, int width), (GUIContent, bool, float)[]> measuredRuns = new Dictionary<(string, Font, int), (GUIContent, bool, float)[]>();
        static readonly List<string> paragraphLines = new List<string>();
        /// <summary>
        /// modeKeys and modeNames are parallel: the same index names the same mode.
        /// </summary>
        static readonly string[] modeKeys = { "conquest", "ranked", "friend", "practice", "tutorial", "sandbox" };
        static readonly string[] modeNames = { "Conquest Story", "Play Ranked", "Play A Friend", "Practice", "Tutorial", "Dev Sandbox" };
        static readonly string[] modeInfo = { "Challenge rival commanders and claim their strongholds.", "Climb the ranks in a competitive duel.", "Invite a friend to a duel without risking Honor.", "Test a deck against the computer at four difficulties.", "Learn to deploy, cast spells and capture territory." };
        /// <summary>
        /// Tiers ordered from lowest to highest.
        /// </summary>
        static readonly string[] ladder = { "Iron", "Bronze", "Silver", "Gold", "Platinum", "Diamond", "Master" };
        internal static string RivalField = "classic";
        static readonly Color Ice = new Color(.48f, .84f, 1f);
        static readonly string[] shareOptions = { "Public", "Private", "Send To A Friend" };

        private readonly Dictionary<string, Texture2D> deckFaces = new Dictionary<string, Texture2D>();
        private string invite = "", friendMessage = "", friendAction = "";
        private readonly CommanderPanel commanderPanel = new CommanderPanel();
        private string modeFilter = "All Modes", resultFilter = "All Results";
        private string currentSecret = "", replacement = "", repeat = "", privateNote = "";
        private readonly Dictionary<string, Texture2D> menuArt = new Dictionary<string, Texture2D>();
        string confirmFriend = "", socialAlert = "";
        string reportBody = "", reportStatus = "", reportKey = "", readingNotice = "", reportOwner = "";
        static readonly string[] modeFilters = { "All Modes", "Conquest", "Ranked", "Practice" };
        static readonly string[] resultFilters = { "All Results", "Victory", "Defeat" };
        readonly Texture2D[] scenery = new Texture2D[7];
        /// <summary>
        /// All weight starts on the first of the seven scenery slots; both arrays match the length
        /// of scenery.
        /// </summary>
        readonly float[] weights = { 1f, 0, 0, 0, 0, 0, 0 }, fromWeights = { 1f, 0, 0, 0, 0, 0, 0 };

        string deckLink = "", pendingDeckCode = "", shareOverlay = "";
        readonly Dictionary<string, (int three, int four)> deckCopies = new Dictionary<string, (int, int)>();
        static readonly string[] ShopTabs = { "Featured", "Cards", "Cosmetics", "Gems" };
        static readonly string[] tradeSortOptions = { "Newest", "Oldest", "Price High", "Price Low" };
        /// <summary>
        /// Both shelf arrays are sized from ShopTabs, so each tab gets its own scroll position and
        /// selection.
        /// </summary>
        readonly Vector2[] shelfPositions = new Vector2[ShopTabs.Length];
        readonly string[] shelfSelections = new string[ShopTabs.Length];
        readonly Dictionary<string, Texture2D> wrappers = new Dictionary<string, Texture2D>();
        int oddsPage = -1;
        string newName = "", deckNotice = "";

        /// <summary>
        /// Piece pairs a card id with a count n and an owned count.
        /// </summary>
        [Serializable] private sealed class Piece { public string id; public int n; public int owned; }
        [Serializable] sealed class Member { public string name, status, activity, avatar, tier; public bool online; }
        [Serializable] sealed class Ping {
            public string id, who, text, kind, @ref;
            public Entry deck;
        }
        /// <summary>
        /// One shape reused for decks, listings, trades, friends and seasons; it is serializable
        /// with public fields, so JSON is read and written by field name and fields absent from a
        /// reply keep their defaults. The @ prefix lets the keywords private, ref and lock serve as
        /// field names.
        /// </summary>
        [Serializable] private sealed class Entry {
            public string deck, id, slug, author, name, notes, cover, who, partner, status, username, tier;
            public string title, portrait, avatar;
            public bool featured;
            public long updated, at, expires;
            public int position, honor, wins, losses, level, likes, missing, version;
            public Piece[] cards, give, take;
            public int giveGold, takeGold, fee;
            public bool testCopy, pinned, mine, @private, listed, saved, liked;
        }

        /// <summary>
        /// Single reply shape for every hub operation; callers read only the fields their operation
        /// fills.
        /// </summary>
        [Serializable] private sealed class HubData {
            public Entry result;
            public string avatar, error, reason, message, username, slug;
            public int gold, fee, giveGold, takeGold, pages;
            public bool less, more, @lock;
            public Piece[] stock;
            public Member[] friends;
            public Ping[] notices;
            public Entry[] items, mine, saved, prefs, seasons;
            public Entry current, commander;
        }
        /// <summary>
        /// op picks the hub action and the other fields carry its arguments; a dismiss, for
        /// example, sends only op and id.
        /// </summary>
        [Serializable] sealed class HubRequest {
            public string op, key, name, id, title, notes, deck, cover, @ref, activity;
            public bool value;
            public bool listed;
            public bool auto;
            public int seat, page, version;
            public int fee, giveGold, takeGold; public Piece[] give, take;
            public Entry[] localDecks;
        }
        HubRequest trade = new HubRequest();
        /// <summary>
        /// Text-field contents for the gold amounts, kept as strings while the player types.
        /// </summary>
        string giveText = "0", takeText = "0";
        string pendingOffer = "";

        [Serializable] sealed class StoryLine { public string speaker, text, image; }
        [Serializable] sealed class Encounter {
            public string id, chapter, title, opponent;
            public StoryLine[] intro, before, after;
        }
        [Serializable] sealed class Campaign { public Encounter[] encounters; }
        [Serializable] sealed class Story { public bool started, watchersIntroduced; public int cleared, run, introducedChapter; public string lastDeckId; }
        [Serializable] sealed class StoryReply { public Story story; public string code; }
        [Serializable] sealed class BattleRequest { public string deckId, encounter; public int expectedRun; }
        static readonly Color Gold = new Color32(227, 196, 137, 255);
        static readonly Color Ivory = new Color32(250, 241, 218, 255);

        private sealed partial class DeckPreview
        {
            internal readonly (Card card, int count)[] Rows;
            internal readonly Card[] Cover;
            internal readonly string Summary;
        }

        /// <summary>
        /// Signature matches SceneManager.sceneLoaded. Loads of other scenes are ignored, and the
        /// handler unsubscribes on the first Arena load so it runs once. It passes only if the
        /// match is on Hard, seat 0's deck holds 35 cards and seat 0's opening hand is exactly five
        /// Recruit cards; it then quits with exit code 0 on a pass and 2 on a fail.
        /// </summary>
        private static void CheckPracticeScene(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "Arena") return;
            SceneManager.sceneLoaded -= CheckPracticeScene;
            // With no BattleDirector in the scene, ?. leaves match null, so verified becomes
            // false.
            Battle match = FindFirstObjectByType<BattleDirector>()?.Match;
            bool verified = match != null && match.Difficulty == PracticeDifficulty.Hard && match.DeckCount(0) == 35 && match.Hands[0].Count == 5
                && match.Hands[0].All(c => c.name == "Recruit");
            if (verified) Debug.Log("Saved deck and remembered difficulty verified in the Practice arena.");
            else Debug.LogError("Selected deck did not reach Arena");
            Application.Quit(verified ? 0 : 2);
        }

        /// <summary>
        /// Outside Repaint, or with no reviewFrame set, this just draws the menu. Otherwise it
        /// renders into a screen-sized temporary target with a 24-bit depth buffer, draws the
        /// screen named by reviewFrame, saves it as reviewFrame.png in the folder given after
        /// -warRoomCheck, restores the previous render target and clears reviewFrame so
        /// CaptureReviewFrame can finish.
        /// </summary>
        private void DrawMenuFrame()
        {
            if (reviewFrame == null || Event.current.type != EventType.Repaint)
            {
                DrawWarRoom();
                return;
            }
            RenderTexture target = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(true, true, Color.black);
            GL.PushMatrix();
            // Bottom is Screen.height and top is 0, so y grows downward, matching GUI coordinates.
            GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
            Phase phase;
            if (reviewFrame == "NoTitle")
            {
                reviewDuel.titles = null;
                DrawOpening(Phase.Versus, null, 1.2f, reviewDuel);
            }
            else if (reviewDuel != null && Enum.TryParse(reviewFrame, out phase)) DrawOpening(phase, null, 1.2f, reviewDuel);
            else if (reviewFrame == "Matchup")
            {
                PrepareMatchup(account.Decks.Selected);
                DrawOpening(Phase.Versus, account.Name, 1.1f, null);
            }
            else if (reviewFrame == "PracticeShuffle") DrawOpening(Phase.Shuffle, null, 1.15f, null);
            else if (reviewFrame == "PracticeCoin") DrawOpening(Phase.Coin, null, 1.82f, null);
            else if (reviewFrame == "PracticeLoading") DrawOpening(Phase.Loading, null, 1.2f, null);
            else if (reviewFrame == "CampaignShuffle") DrawOpening(Phase.Shuffle, account.Name, 1.15f, null);
            else if (reviewFrame == "CampaignCoin") DrawOpening(Phase.Coin, account.Name, 1.82f, null);
            else DrawWarRoom();
            if (CourtSettings.Visible) CourtSettings.DrawReview();
            GL.PopMatrix();
            // ReadPixels copies from the active render target, so it has to run while target is
            // still active, before previous is restored.
            Texture2D shot = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
            shot.Apply();
            string[] args = Environment.GetCommandLineArgs();
            string folder = args[Array.IndexOf(args, "-warRoomCheck") + 1];
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, reviewFrame + ".png"), shot.EncodeToPNG());
            Destroy(shot);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            // Clearing this ends the wait in CaptureReviewFrame and returns later frames to normal
            // drawing.
            reviewFrame = null;
        }

        /// <summary>
        /// An empty group returns at once and takes no height. Otherwise it adds a 36-unit header,
        /// 68 per row (80 for received requests, which stack two buttons) and 12 after the group;
        /// two online friends take 36 + 2×68 + 12 = 184. With draw false only a.y moves, which
        /// gives the content height.
        /// </summary>
        private void DrawFriendGroup(string label, IEnumerable<Member> source, bool draw, ref FriendGroupLayout a)
        {
            Member[] group = source.ToArray();
            if (group.Length == 0) return;
            if (draw)
            {
                Caption(Box(0f, a.y, a.rw, 30f), label + " (" + group.Length + ")", 16, Honey, TextAnchor.MiddleCenter, false, true);
                Line(0f, a.y + 15f, 85f, Brass);
                Line(a.rw - 85f, a.y + 15f, 85f, Brass);
            }
            a.y = a.y + 36f;
            foreach (Member entry in group)
            {
                if (draw)
                {
                    Rect band = Box(0f, a.y, a.rw, 62f);
                    bool chosen = selectedFriend == entry.name;
                    // Both the selected row and the hovered row get the amber tint.
                    if (chosen || band.Contains(a.ev.mousePosition)) Fill(band, new Color(.90f, .59f, .14f, .12f));
                    if (chosen)
                    {
                        Line(0f, a.y, a.rw, Honey);
                        Line(0f, a.y + 61f, a.rw, Brass);
                        Fill(Box(0f, a.y, 2f, 62f), Honey);
                        Fill(Box(a.rw - 1f, a.y, 1f, 62f), Brass);
                    }
                    // When no portrait is drawn, falls back to a team emblem, using "vanguard" if
                    // the avatar is empty.
                    if (!CommanderPanel.Portrait(Box(8f, a.y + 7f, 48f, 48f), entry.avatar))
                        TeamEmblems.Draw(Box(8f, a.y + 7f, 48f, 48f), string.IsNullOrEmpty(entry.avatar) ? "vanguard" : entry.avatar);
                    if (entry.status == "friends")
                    {
                        Emblem("dot", Box(42f, a.y + 40f, 17f, 17f), Ink);
                        Emblem("dot", Box(44f, a.y + 42f, 13f, 13f), entry.online ? Mint : Muted);
                        BadgeArt(Box(a.rw - 46f, a.y + 10f, 42f, 42f), entry.tier);
                    }
                    // Received rows get narrower text so it stays clear of the 142-wide
                    // Accept/Decline column at the right edge.
                    Caption(Box(68f, a.y + 2f, a.rw - (entry.status == "received" ? 214 : 116), 32f), entry.name, 20, Ivory, TextAnchor.MiddleLeft);
                    Caption(Box(68f, a.y + 31f, a.rw - (entry.status == "received" ? 214 : 76), 24f), entry.status == "friends" ? (entry.online ? entry.activity : "Offline") : entry.status == "received" ? "Friend request" : entry.status == "sent" ? "Awaiting reply" : "Blocked", 16, entry.online ? Mint : Muted, TextAnchor.MiddleLeft);
                    // For received rows the click area stops 146 short of the edge, so pressing
                    // Accept or Decline does not also toggle the selection.
                    if (MenuHit(entry.status == "received" ? Box(0f, a.y, a.rw - 146f, 62f) : band, !hubBusy))
                    {
                        // Clicking the selected row deselects it; any pending confirmation is
                        // dropped either way.
                        selectedFriend = chosen ? "" : entry.name;
                        confirmFriend = "";
                    }
                    // anchor is the row's position inside the visible scroll area: the list top
                    // plus the row offset minus the scroll amount.
                    if (selectedFriend == entry.name) { a.chosen = entry; a.anchor = a.top + a.y - friendScroll.y; }
                    if (entry.status == "received")
                    {
                        if (GoldAction(Box(a.rw - 142f, a.y + 5f, 140f, 34f), "Accept", !hubBusy, 18)) Relation("confirm", entry.name);
                        if (RosterLink(Box(a.rw - 142f, a.y + 39f, 140f, 31f), "Decline", !hubBusy, TextAnchor.MiddleCenter)) Relation("remove", entry.name);
                    }
                }
                a.y = a.y + (entry.status == "received" ? 80f : 68f);
            }
            a.y = a.y + 12f;
        }
        /// <summary>
        /// Resets a.y, then lays out either the online and offline friend groups or the requests
        /// view: received, notices at 98 units each, sent and blocked. Update-only notices are
        /// skipped unless showUpdates is set.
        /// </summary>
        private void DrawFriendSections(bool draw, ref FriendGroupLayout a)
        {
            a.y = 0f;
            if (!requests)
            {
                DrawFriendGroup("ONLINE", a.list.Where(f => f.status == "friends" && f.online), draw, ref a);
                DrawFriendGroup("OFFLINE", a.list.Where(f => f.status == "friends" && !f.online), draw, ref a);
            } else {
                DrawFriendGroup("RECEIVED", a.list.Where(f => f.status == "received"), draw, ref a);
                foreach (Ping notice in a.notes)
                {
                    if (UpdateOnly(notice) && !showUpdates) continue;
                    if (draw)
                    {
                        Caption(Box(0f, a.y, a.rw, 28), notice.who, 19, Ivory, TextAnchor.MiddleLeft);
                        Caption(Box(0f, a.y + 26f, a.rw, 26), notice.text, 16, Muted, TextAnchor.MiddleLeft);
                        if (RosterLink(Box(0f, a.y + 52f, 132f, 36f), notice.kind == "duel" ? "Join Duel" : "Open", !hubBusy, TextAnchor.MiddleCenter)) OpenNotice(notice);
                        if (RosterLink(Box(136f, a.y + 52f, 115f, 36f), "Dismiss", !hubBusy, TextAnchor.MiddleCenter)) SendHub(new HubRequest { op = "dismiss", id = notice.id }, null, false);
                    }
                    a.y = a.y + 98f;
                }
                DrawFriendGroup("SENT", a.list.Where(f => f.status == "sent"), draw, ref a);
                DrawFriendGroup("BLOCKED", a.list.Where(f => f.status == "blocked"), draw, ref a);
            }
            // a.y is still 0 only when every group was empty and no notice was laid out, because
            // each of them adds height.
            if (draw && a.y == 0f) Caption(Box(0f, 20f, a.rw, 46f), requests ? "No pending requests or updates." : "Enter a Commander name above to add a friend.", 17, Muted, TextAnchor.MiddleCenter);
        }
        /// <summary>
        /// Draws five 83-wide columns starting 218 from a.x: played, wins, losses, win rate and
        /// honor. Draws count toward played but have no column. For 7 wins, 3 losses and 2 draws,
        /// played is 12 and the rate is round(58.3) = 58%. Math.Round rounds halves to even, so 5
        /// of 8 (62.5) shows 62%. When known is false, every column shows a dash.
        /// </summary>
        private void DrawRecordRow(float top, string label, bool known, int wins, int losses, int draws, bool active, int? honor, ref JournalRowLayout a)
        {
            Caption(Box(a.x + 39f, top, 190, 24), label, 16, active ? Honey : Ivory, TextAnchor.MiddleLeft);
            int played = wins + losses + draws;
            string[] values = { played.ToString("N0"), wins.ToString("N0"), losses.ToString("N0"), played > 0 ? Math.Round((100.0 * wins) / played) + "%" : "—", honor?.ToString("N0") ?? "—" };
            for (int field = 0; field < 5; field++) Caption(Box(a.x + 218f + field * 83f, top, 83f, 24f), known ? values[field] : "—", 16, Ivory, TextAnchor.MiddleCenter);
        }
        private void DrawCollectionRow(float xx, float yy, string label, int owned, int total, ref JournalRowLayout a)
        {
            Rect row = Box(xx, yy, 276, 29);
            if (row.Contains(MenuPointer)) Fill(row, new Color(1, .7f, .2f, .13f));
            // "Conquest Campaign" opens the campaign. Labels starting with "Collection" browse
            // with an empty set name, and any other label browses the set of that name.
            if (MenuHit(row, !account.Busy)) { if (label == "Conquest Campaign") OpenCampaign(); else BrowseSet(label.StartsWith("Collection") ? "" : label); }
            Caption(Box(xx, yy, 180, 22), label + "  ›", 15, Ivory, TextAnchor.MiddleLeft);
            // Shows a dash when owned is negative or total is zero.
            Caption(Box(xx + 176, yy, 100, 22), owned < 0 || total == 0 ? "—" : owned + " / " + total, 15, Honey, TextAnchor.MiddleRight);
            // InverseLerp with a clamp gives the bar fill; 45 of 180 owned fills a quarter.
            Track(Box(xx, yy + 24, 276, 4), total > 0 ? Mathf.Clamp01(Mathf.InverseLerp(0, total, owned)) : 0f);
        }
        private void DrawExpansionRow(float top, string name, ref JournalRowLayout a)
        {
            // total counts the cards in the expansion and owned counts those with Owned above
            // zero; with no card list both are 0, so the row shows a dash.
            int total = a.cards?.Count(e => e.Expansion == name) ?? 0, owned = a.cards?.Count(e => e.Expansion == name && e.Owned > 0) ?? 0;
            DrawCollectionRow(a.x + 356, top, name, owned, total, ref a);
        }

        /// <summary>
        /// Key is mode, start time and opponent joined by "|". The start time is written as Unix
        /// milliseconds when started_at parses, and the raw finished_at text is used otherwise.
        /// </summary>
        internal static string MatchKey(PlayerAccount.Played m)
        {
            DateTimeOffset time;
            return m.Mode + "|" + (DateTimeOffset.TryParse(m.started_at, out time) ? time.ToUnixTimeMilliseconds().ToString() : m.finished_at) + "|" + m.Opponent;
        }
        /// <summary>
        /// A card counts as the product's card when its variant id equals product.card.
        /// </summary>
        bool IsProductCard(SavedDecks.Edition e) => e.Card.variantId == product.card;

        /// <summary>
        /// Yields one frame at a time until DrawMenuFrame has saved the image and cleared
        /// reviewFrame, so a caller can yield on this coroutine to wait for the file.
        /// </summary>
        private IEnumerator CaptureReviewFrame(string name)
        {
            reviewFrame = name;
            while (reviewFrame != null) yield return null;
        }
    }
}
