/*
 * Starts and runs the opening menu as a Unity component. Awake opens the account session and
 * loads the art, fonts and clips the screens draw and play; Start takes up the flag a finished
 * match left for the menu; Update drives the timed work (hub ticks, the friend-lobby and ranked
 * queue polls, and the match intro once Play has started it); OnGUI draws either the intro or the
 * menu. Play walks versus, shuffle, coin toss and loading before the Arena replaces this scene,
 * and hands the side that moves first to the battle through TakeStarter. BeginRanked joins the
 * ranked queue and CancelRankedSearch leaves it; DeckPayload writes the card counts that every
 * deck request carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// The room art doubles as the encounter backdrop when a story page has no art of its own.
        /// Missing fonts fall back to the menu serif, and missing clips stay silent.
        /// </summary>
        void Awake()
        {
            account = AccountSession.Open(false);
            args = Environment.GetCommandLineArgs();
            searchLifetime = new CancellationTokenSource();
            PreloadModes();
            background = room;
            logo = Resources.Load<Texture2D>("ValrerexLogo");
            back = Resources.Load<Texture2D>("CardBack");
            title = Resources.Load<Font>("Typography/Cinzel-Bold") ?? Resources.Load<Font>("Typography/Cinzel");
            body = MenuSerif;
            reading = Resources.Load<Font>("Typography/BarlowSemiCondensed-Regular") ?? body;
            audioSource = gameObject.AddComponent<AudioSource>();
            riffle = Resources.Load<AudioClip>("Opening/Riffle");
            ring = Resources.Load<AudioClip>("Opening/Ring");
            launch = Resources.Load<AudioClip>("Opening/Launch");
        }

        /// <summary>
        /// A Conquest battle returns to its story, a friendly duel to the lobby screen, a ranked
        /// match to the ranked screen, and a practice replay to the difficulty step with the same
        /// deck. Each flag is taken once.
        /// </summary>
        void Start()
        {
            if (CampaignReturn != null) OpenCampaign();
            else if (ReturnToFriends) OpenFriends();
            else if (ReturnToRanked) OpenRanked();
            else if (PlayAgain) { pickerMode = null; rankedPick = false; OpenDifficulty(); }
            ReturnToFriends = ReturnToRanked = PlayAgain = false;
            if (WarRoomCheck.Enabled) StartCoroutine(CheckHome());
            if (RankedClientCheck.Enabled) StartCoroutine(JoinRankedCheck());
        }

        /// <summary>
        /// SaveDraft sends a deck edit once its delay has run out. The lobby is polled only while
        /// its screen is open and no user action runs, and the queue only while searching; both
        /// requests set their own next time.
        /// </summary>
        void Update()
        {
            if (phase != Phase.Menu) { Opening(); return; }
            TickHub();
            SaveDraft();
            if (section == Section.Friends && friendLobby != null && !friendBusy && Time.unscaledTime >= friendPoll) FriendRequest("status");
            if (section == Section.Queue && !queueBusy && !queueFailed && Time.unscaledTime >= pollAt) QueueRequest("status", null);
        }

        /// <summary>
        /// Keys go first, so a consumed key never reaches the page; during the match intro only
        /// the intro draws.
        /// </summary>
        void OnGUI()
        {
            if (phase != Phase.Menu)
            {
                RankedRoom room = RankedRoom.Current;
                DrawOpening(phase, room?.IsCampaign == true ? account.Name : null, Time.unscaledTime - start, room);
                return;
            }
            if (MenuKeys()) return;
            DrawMenuFrame();
        }

        /// <summary>
        /// Starts the prepared match: RankedRoom.Current for a ranked, friendly or Conquest room,
        /// otherwise the practice deck with its ticket, whose rival is resolved here. Who moves
        /// first is fixed now, for the coin and for TakeStarter; online matches open on the versus
        /// page and practice on the shuffle.
        /// </summary>
        void Play()
        {
            if (phase != Phase.Menu) return;
            RankedRoom room = RankedRoom.Current;
            if (room == null) ResolveOpponent(PracticeStart);
            first = room != null ? room.first ^ room.seat : PracticeStart?.first ?? UnityEngine.Random.Range(0, 2);
            starter = first;
            drawer = inboxVisible = landed = false;
            inspected = null;
            loadingProgress = 0;
            studio = gameObject.AddComponent<OpeningStudio>();
            studio.Build(back);
            if (launch) audioSource.PlayOneShot(launch, .5f);
            OpeningStage(room == null ? Phase.Shuffle : Phase.Versus);
        }

        void OpeningStage(Phase stage)
        {
            phase = stage;
            start = Time.unscaledTime;
        }

        /// <summary>
        /// Advances the intro on unscaled time: 2.2 s of versus, the studio's 3.44 s shuffle, then
        /// the coin, which lands at 1.95 s showing heads when the player moves first; the Arena's
        /// load starts once it has settled.
        /// </summary>
        void Opening()
        {
            float t = Time.unscaledTime - start;
            if (phase == Phase.Versus && t >= 2.2f) OpeningStage(Phase.Shuffle);
            else if (phase == Phase.Shuffle)
            {
                studio.Shuffle(t);
                if (t >= 3.6f) OpeningStage(Phase.Coin);
            }
            else if (phase == Phase.Coin)
            {
                studio.Toss(t, first);
                landed = t >= 1.95f;
                if (t < 3.2f) return;
                OpeningStage(Phase.Loading);
                load = SceneManager.LoadSceneAsync("Arena");
            }
            else if (phase == Phase.Loading) loadingProgress = load?.progress ?? 1f;
        }

        /// <summary>
        /// The intro over the whole screen. A Conquest versus page (a player is named) is the
        /// matchup against the encounter; every other stage and match is the duel opening, laid
        /// out on the menu's page scale.
        /// </summary>
        void DrawOpening(Phase stage, string player, float elapsed, RankedRoom duel)
        {
            if (stage == Phase.Versus && player != null) { DrawMatchup(player, elapsed); return; }
            float scale = Mathf.Min(Screen.width / 1180f, Screen.height / 720f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            DrawDuelOpening(duel, stage, Screen.width / scale, Screen.height / scale, elapsed);
        }

        /// <summary>
        /// The side that moves first in the practice about to start, taken once: 0, the player,
        /// afterwards.
        /// </summary>
        internal static int TakeStarter()
        {
            int side = starter;
            starter = 0;
            return side;
        }

        /// <summary>
        /// The practice rival as the opening and the battle present it: team art and deck title.
        /// </summary>
        internal static CommanderDisplay PracticeIdentity => new CommanderDisplay { portrait = activeRival?.team, title = activeRival?.name };

        /// <summary>
        /// The deck as one JSON object, {"cards":{"variantId":count,…}}, counted in the order the
        /// cards come; callers splice their own fields in after its first brace.
        /// </summary>
        internal static string DeckPayload(IEnumerable<Card> cards) =>
            "{\"cards\":{" + string.Join(",", cards.GroupBy(c => c.variantId)
                .Select(g => "\"" + g.Key.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\":" + g.Count())) + "}}";

        /// <summary>
        /// Joins the ranked queue with the chosen deck and shows the search. Update polls the
        /// status from then on, until a match code leads to Play or the search ends.
        /// </summary>
        void BeginRanked(SavedDecks.Choice deck)
        {
            queuedDeck = deck.Name;
            matchedCode = null;
            queueFailed = cancelPending = clockSynced = false;
            queueMessage = "Joining the ranked queue…";
            searchStarted = Time.realtimeSinceStartup;
            section = Section.Queue;
            QueueRequest("join", DeckPayload(deck.Cards));
        }

        /// <summary>
        /// Asks the queue to drop this player. A request still in flight takes the cancel up when
        /// it ends, through cancelPending.
        /// </summary>
        void CancelRankedSearch()
        {
            cancelPending = true;
            QueueRequest("cancel", "{}");
        }
    }
}
