/*
 * Runs the online side of a match: StartRanked opens the room, then PollRoom and the move senders
 * all go through ReadRoom, which talks to the server and replays each new revision with
 * PresentRoom before ApplyRoom snaps the local board to the server's state. The rankedRequest
 * flag, appliedRevision and Busy are shared by the coroutines and async methods so that polling,
 * move submission and playback never overlap. Turn history comes from each room snapshot and from
 * a separate history request. After the match, the report members and RefreshReport collect gold,
 * honor, rank and daily-challenge changes in a bounded retry loop. StartRanked must run first,
 * because it sets the token, account and card catalog that everything else reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
namespace Valrerex
{
    public sealed partial class BattleDirector : MonoBehaviour
    {
        /// <summary>
        /// Builds the one-line result summary. Campaign rooms (non-empty encounter) are checked
        /// before friendly and ranked rooms, and the campaign and ranked paths show a waiting text
        /// until the server marks rewards as settled.
        /// </summary>
        internal string RankedResult
        {
            get
            {
                RankedRoom room = RankedRoom.Current;
                if (room is null)
                {
                    return "";
                }
                if (!string.IsNullOrEmpty(room.encounter))
                {
                    // The comparison with true also treats a missing rewards object as not yet
                    // settled.
                    if (room.rewards?.settled != true)
                    {
                        return "Recording campaign result…";
                    }
                    if (room.campaignReward?.superseded == true)
                    {
                        return "Your campaign has already advanced.";
                    }
                    // Any winner other than this seat, including no winner, gets the retry text;
                    // only a win reaches the gold line.
                    if (room.winner != room.seat)
                    {
                        return "Your army can challenge this encounter again.";
                    }
                    // For example, gold 50 and cards A and B give "+50 gold   ·   A, B added to My
                    // Collection"; a null or empty card list adds nothing.
                    return $"+{room.rewards.gold} gold" +
                        (room.campaignReward?.cards?.Length > 0 ?
                        $"   ·   {string.Join(", ", room.campaignReward.cards)} added to My Collection" : "");
                }
                if (room.friendly)
                {
                    // players is read by seat, and 1 - seat is taken as the opponent's entry.
                    return $"Friendly Duel  ·  {room.players[room.seat]} vs {room.players[1 - room.seat]}";
                }
                if (room.rewards?.settled != true)
                {
                    return "Recording ranked result…";
                }
                // The server's honor delta is used when hasHonor is set; otherwise the value falls
                // back to historyHonor from RefreshReport's lookup, which may still be null.
                int? honor = room.rewards.hasHonor ? room.rewards.honorDelta : this.historyHonor;
                // The +0;-0;0 format gives texts such as "+12 Honor", "-5 Honor" or "0 Honor";
                // with no value, the text depends on whether RefreshReport has finished all its
                // attempts.
                string delta = honor.HasValue
                    ? $"{honor:+0;-0;0} Honor"
                    : honorLookupFinished ? "Check Match History" : "Updating Honor…";
                return $"+{room.rewards.gold} gold    ·    {delta}" +
                       (string.IsNullOrEmpty(rankedAccount.Rank) ? "" : $"    ·    {rankedAccount.Rank}");
            }
        }

        /// <summary>
        /// Fetches the room's full history list and merges it into TurnHistory, which live
        /// snapshots may have filled only in part. Because the method is async void, every failure
        /// is handled inside, and fetchingHistory blocks a second call while one is in flight.
        /// </summary>
        internal async void RestoreHistory()
        {
            RankedRoom room = RankedRoom.Current;
            // Returns early when a fetch is already running, when there is no room, or when
            // TurnHistory already holds as many entries as room.revision and every entry has a
            // turn number. A turn of 0 marks an entry whose turn was never filled.
            if (fetchingHistory || room is null || TurnHistory.Count == room.revision &&
                TurnHistory.Values.All(e => e.turn > 0))
            {
                return;
            }
            fetchingHistory = true;
            HistoryStatus = "Loading earlier turns…";
            try
            {
                string text = await rankedAccount.RankedRequest(
                    "rooms/" + room.code + "/history", null, rankedToken);
                // Checked after the await because the component may be destroyed while the request
                // is out; the cancellation is then ignored by the first catch.
                rankedToken.ThrowIfCancellationRequested();
                RankedJournal read = JsonUtility.FromJson<RankedJournal>(text);
                // A reply without a history list is treated as a failure, so the player sees the
                // retry message.
                if (read?.history is null)
                {
                    throw new InvalidOperationException();
                }
                foreach (RankedActivity entry in read.history)
                {
                    // Entries newer than the applied board are skipped so History never runs ahead
                    // of what is shown; RecordHistory adds them when ApplyRoom reaches that
                    // revision.
                    if (entry.revision > appliedRevision)
                    {
                        continue;
                    }
                    // The details lines are built locally by PresentRoom; a server entry that has
                    // none keeps those lines instead of erasing them.
                    if (entry.details is null && TurnHistory.TryGetValue(entry.revision, out RankedActivity live))
                    {
                        entry.details = live.details;
                    }
                    TurnHistory[entry.revision] = entry;
                }
                // The counter changes once per successful merge, so readers of HistoryRevision can
                // tell the history was updated.
                HistoryRevision++;
                HistoryStatus = "";
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // fetchingHistory is cleared in finally, so reopening History starts a new
                // attempt.
                HistoryStatus = "Earlier turns unavailable. Reopen History to retry.";
            }
            finally { fetchingHistory = false; }
        }

        /// <summary>
        /// Adds the snapshot's entries that TurnHistory lacks and never overwrites existing ones,
        /// so details attached later survive. Only the entry for the snapshot's own revision gets a
        /// missing turn number or losses filled in.
        /// </summary>
        void RecordHistory(RankedRoom room)
        {
            foreach (RankedActivity entry in room.history ?? Array.Empty<RankedActivity>())
            {
                if (TurnHistory.ContainsKey(entry.revision))
                {
                    continue;
                }
                if (entry.revision == room.revision)
                {
                    // The turn is inferred only when the snapshot is exactly one revision ahead of
                    // the board. ApplyRoom calls this before ReadRankedBoard, so Match.Turn is
                    // still the turn in which the move was made.
                    if (entry.turn == 0 && appliedRevision == room.revision - 1)
                    {
                        entry.turn = Match.Turn;
                    }
                    // Losses are derived from the Defeat steps of the sequence; for example, two
                    // Defeat steps give two RankedLoss records carrying their side and name.
                    if ((entry.losses is null || entry.losses.Length == 0) && room.sequence?.Length > 0)
                    {
                        entry.losses = room.sequence.Where(s => s.kind == "Defeat")
                            .Select(s => new RankedLoss { side = s.side, name = s.name }).ToArray();
                    }
                }
                TurnHistory[entry.revision] = entry;
            }
        }

        /// <summary>
        /// The order matters: the token, account and catalog must exist before ApplyRoom, which
        /// reads rankedCatalog. Busy stays true so input is blocked until RankedOpening hands
        /// control over.
        /// </summary>
        void StartRanked(Card[] pool)
        {
            // destroyCancellationToken is cancelled when this component is destroyed, which ends
            // any request still waiting.
            rankedToken = destroyCancellationToken;
            rankedAccount = AccountSession.Open(false);
            // ToDictionary throws on duplicate keys, so the pool's card names must be unique.
            rankedCatalog = pool.ToDictionary(c => c.name);
            Busy = true;
            ApplyRoom(RankedRoom.Current);
            journal.Reset(Match);
            StartCoroutine(RankedOpening());
        }

        IEnumerator RankedOpening()
        {
            // The hand is dealt unless the opening phase is pick or reveal; any non-empty phase
            // then runs OnlineOpening.
            string opening = RankedRoom.Current.openingPhase;
            if (opening != "pick" && opening != "reveal")
            {
                yield return hud.DealHand();
            }
            if (!string.IsNullOrEmpty(opening))
            {
                yield return OnlineOpening();
            }
            Busy = RankedRoom.Current.paused;
            if (RankedClientCheck.Enabled)
            {
                StartCoroutine(RankedClientCheck.Play(this));
            }
            // A room that is already decided shows the finale at once, while polling still starts
            // so reward settlement is picked up.
            if (Match.Winner >= 0)
            {
                StartCoroutine(ShowFinale());
            }
            StartCoroutine(PollRoom());
        }

        IEnumerator PollRoom()
        {
            // Polling continues after the match is decided until rewards are settled and honor is
            // no longer pending. It checks every frame but sends a request only when none is in
            // flight, no forfeit is running and nextRankedPoll has passed; ReadRoom sets that next
            // time.
            while (Ranked && (Match.Winner < 0 ||
                RankedRoom.Current.rewards?.settled != true ||
                RankedRoom.Current.rewards?.honorPending == true))
            {
                if (!Forfeiting && !rankedRequest && Time.unscaledTime >= nextRankedPoll)
                {
                    ReadRoom(null);
                }
                yield return null;
            }
        }

        void SendRankedEnd()
        {
            // While discarding, the end is sent only when the discard count equals the cards over
            // 8 in hand; for example, 11 cards need 3 discards and 6 cards need none.
            if (Discarding && Discards.Count != Math.Max(0, Match.Hands[0].Count - 8))
            {
                return;
            }
            StartCoroutine(SubmitRanked(new RankedMove { kind = "end", discard = Discards.ToArray() }));
        }

        void SendRankedPlay(int index, int tile, int destination, int ward, int[] discard = null)
        {
            RankedRoom room = RankedRoom.Current;
            // Tiles are converted through room.Tile before sending, and a null discard list is
            // sent as an empty array.
            StartCoroutine(SubmitRanked(new RankedMove
            {
                kind = "play",
                choice = choiceIndex,
                index = index,
                tile = room.Tile(tile),
                destination = room.Tile(destination),
                ward = room.Tile(ward),
                discard = discard ?? Array.Empty<int>()
            }));
        }

        IEnumerator SubmitRanked(RankedMove move)
        {
            // appliedRevision is captured before waiting, so a move chosen on an older board is
            // dropped if a poll applies a new revision in the meantime.
            int revision = appliedRevision;
            Busy = true;
            while (rankedRequest)
            {
                yield return null;
            }
            // The move is also dropped while reconnecting, after the match ends, off this side's
            // turn or while the room is paused.
            if (awaitingState || !Ranked || revision != appliedRevision ||
                Match.Winner >= 0 || Match.Side != 0 || RankedRoom.Current.paused)
            {
                // After a dropped move, input stays blocked only while reconnecting or paused.
                Busy = awaitingState || Ranked && RankedRoom.Current.paused;
                yield break;
            }
            ReadRoom(move);
        }

        /// <summary>
        /// Handles one request at a time: a null move reads the state, and any other move posts an
        /// action. A new revision is played back before the method continues, then a ready
        /// acknowledgement follows if the room asks for one. A 422 error means an illegal move; any
        /// other error switches to reconnect mode.
        /// </summary>
        async void ReadRoom(RankedMove move)
        {
            if (rankedRequest || !Ranked)
            {
                return;
            }
            rankedRequest = true;
            RankedRoom old = RankedRoom.Current;
            string path = "rooms/" + old.code + "/";
            try
            {
                if (move != null)
                {
                    Busy = true;
                    LastAction = "Sending move…";
                }
                string json = await rankedAccount.RankedRequest(path + (move == null ? "state" : "action"),
                    move == null ? null : JsonUtility.ToJson(new RankedCommand { revision = old.revision, move = move }), rankedToken);
                rankedToken.ThrowIfCancellationRequested();
                RankedRoom room = RankedRoom.Parse(json, old);
                // Computed before Current is replaced, so this is true only on the change from
                // unsettled to settled, and the commander reloads once.
                bool settled = room.rewards?.settled == true && old.rewards?.settled != true;
                RankedRoom.Current = room;
                if (room.revision != appliedRevision)
                {
                    Busy = true;
                    // Animations are played only when the server is exactly one revision ahead:
                    // applied 7 and room 8 is consecutive, while a jump to 9 only applies the
                    // board.
                    bool consecutive = room.revision == appliedRevision + 1;
                    IEnumerator playback = PresentRoom(room, consecutive);
                    TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>();
                    StartCoroutine(RunRankedPlayback(playback, finished));
                    // Awaiting the playback keeps rankedRequest set for the whole animation, so no
                    // poll or submission starts midway. A playback exception faults the task, and
                    // the await rethrows it into the reconnect catch.
                    await finished.Task;
                    rankedToken.ThrowIfCancellationRequested();
                    // FinaleActive prevents a second finale when one is already showing.
                    if (room.winner >= 0 && !FinaleActive)
                    {
                        StartCoroutine(ShowFinale());
                    }
                }
                else if (awaitingState)
                {
                    LastAction = "Connection restored.";
                }
                if (settled)
                {
                    rankedAccount.ReloadCommander();
                }
                // When the room marks this client as reader, a ready move is posted for the same
                // revision, and the receipt replaces Current only if its revision is unchanged.
                if (room.reader)
                {
                    string text = await rankedAccount.RankedRequest(path + "action", JsonUtility.ToJson(
                        new RankedCommand { revision = room.revision, move = new RankedMove { kind = "ready" } }), rankedToken);
                    rankedToken.ThrowIfCancellationRequested();
                    RankedRoom receipt = RankedRoom.Parse(text, room);
                    if (receipt.revision == room.revision)
                    {
                        RankedRoom.Current = receipt;
                    }
                }
                awaitingState = false;
                Busy = RankedRoom.Current.paused;
            }
            catch (OperationCanceledException) { }
            catch (AccountError e) when (e.Status == 422)
            {
                // An illegal move releases input so the player can choose again; awaitingState is
                // left unchanged.
                Busy = false;
                LastAction = "That move is not legal. Choose another target or card.";
            }
            catch (Exception)
            {
                // awaitingState makes SubmitRanked drop moves and lengthens the poll interval
                // until a successful read clears it.
                awaitingState = true;
                Busy = true;
                LastAction = old.Reconnecting;
            }
            finally
            {
                rankedRequest = false;
                // The next poll is 1.5 s away while reconnecting, 0.55 s while side 1 is moving
                // and 1 s otherwise. Unscaled time keeps the interval independent of the time
                // scale.
                nextRankedPoll = Time.unscaledTime +
                    (awaitingState ? 1.5f : Match.Side == 1 ? 0.55f : 1f);
            }
        }

        /// <summary>
        /// Steps the playback by hand with a stack: a yielded IEnumerator is pushed and stepped
        /// here instead of being handed to Unity, so an exception at any depth is caught, logged
        /// and passed to the task. Other yielded values, such as waits and coroutines, are
        /// forwarded to Unity, and the task completes when the stack empties.
        /// </summary>
        IEnumerator RunRankedPlayback(IEnumerator playback, TaskCompletionSource<bool> task)
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(playback);
            while (stack.Count > 0)
            {
                IEnumerator current = stack.Peek();
                bool more;
                try { more = current.MoveNext(); }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    task.TrySetException(exception);
                    yield break;
                }
                if (!more)
                {
                    stack.Pop();
                }
                else if (current.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
                else
                {
                    yield return current.Current;
                }
            }
            task.TrySetResult(true);
        }

        /// <summary>
        /// Gives each Allegiance, Capture or Conquest step an owner value relative to the seat, and
        /// -1 for any other step. The owner is side ^ seat, flipped once more if the actor's
        /// allegiance changes an odd number of times later in the sequence. The steps are walked
        /// backwards so that later changes are known. For example, with seat 1, Capture by actor 5
        /// on side 0 followed by Allegiance of actor 5 on side 0 gives 1 for the Allegiance and 0
        /// for the Capture.
        /// </summary>
        internal static int[] TerritoryPlayback(RankedStep[] steps, int seat)
        {
            int[] results = new int[steps.Length];
            HashSet<int> controlled = new HashSet<int>();
            for (int index = steps.Length - 1; index >= 0; index--)
            {
                RankedStep step = steps[index];
                bool reset = step.kind == "Allegiance";
                results[index] = reset || step.kind == "Capture" || step.kind == "Conquest" ?
                    step.side ^ seat ^ (controlled.Contains(step.actor) ? 1 : 0) : -1;
                // Add returns false when the actor is already present, so each Allegiance step
                // toggles membership, and two such steps cancel out.
                if (reset && !controlled.Add(step.actor))
                {
                    controlled.Remove(step.actor);
                }
            }
            return results;
        }

        /// <summary>
        /// For a consecutive revision, this reveals the opponent's card, turns the step sequence
        /// into BattleAction events and renders them, or else plays the combat hits. ApplyRoom then
        /// always snaps the board to the room, after which journal details are filled and new draws
        /// are dealt.
        /// </summary>
        IEnumerator PresentRoom(RankedRoom room, bool consecutive)
        {
            BattleAction[] observed = null;
            RankedActivity entry = room.history?.LastOrDefault();
            // A card is revealed only when the latest history entry belongs to this revision, was
            // made by the other side and names a card in the catalog.
            if (consecutive && entry is not null && entry.revision == room.revision &&
                entry.side != room.seat && !string.IsNullOrEmpty(entry.card) &&
                rankedCatalog.TryGetValue(entry.card, out Card reveal))
            {
                Card card = reveal.Copy();
                card.variantId = entry.variant;
                // A card that UtilitySpell accepts is not revealed separately when its cast
                // already appears as a SpellCast step.
                if (!UtilitySpell(card) || room.sequence is null || !room.sequence.Any(step =>
                    step.kind == "SpellCast" && step.name == card.name))
                {
                    yield return hud.Reveal(card, true, 0);
                }
            }
            if (consecutive && room.sequence != null)
            {
                int[] regions = TerritoryPlayback(room.sequence, room.seat);
                // Maps unit ids to fighters for resolving actor, target and protectedAlly;
                // ToDictionary throws on duplicate ids.
                Dictionary<int, Fighter> actors = Match.Units.ToDictionary(unit => unit.Id);
                HashSet<int> damaged = new HashSet<int>();
                for (int index = 0; index < room.sequence.Length; index++)
                {
                    RankedStep step = room.sequence[index];
                    // Unknown step kinds are skipped, but regions was computed over the full
                    // sequence, so the indexes still line up.
                    if (!Enum.TryParse(step.kind, out ActionKind kind))
                    {
                        continue;
                    }
                    int from = room.Tile(step.from);
                    int to = room.Tile(step.to);
                    // An unknown or negative actor gets a new fighter from the catalog only for
                    // Spawn steps or negative ids; unknown positive ids on other steps are
                    // skipped. Negative-id fighters never enter actors and, unless spawned, never
                    // enter Match.Units, so they exist only for this event.
                    if (!actors.TryGetValue(step.actor, out Fighter actor) || step.actor < 0)
                    {
                        if (kind != ActionKind.Spawn && step.actor >= 0)
                        {
                            continue;
                        }
                        Card born = rankedCatalog[step.name].Copy();
                        born.variantId = step.variantId;
                        actor = new Fighter(born, step.side ^ room.seat, to, step.actor);
                        if (actor.Id >= 0)
                        {
                            actors[actor.Id] = actor;
                        }
                        if (kind == ActionKind.Spawn)
                        {
                            Match.Units.Add(actor);
                        }
                    }
                    // Evolved Lizard spawning from a Magma Lizard replaces the existing fighter's
                    // card instead of adding a unit.
                    if (kind == ActionKind.Spawn && step.name == "Evolved Lizard" &&
                        actor.Card.name == "Magma Lizard")
                    {
                        actor.Card = rankedCatalog[step.name].Copy();
                    }
                    // A LinkedWall spawned with a different from tile is paired both ways with the
                    // same-side LinkedWall standing on that from tile.
                    if (kind == ActionKind.Spawn && actor.Card.ability == "LinkedWall" && from != to)
                    {
                        Fighter wallmate = actors.Values.FirstOrDefault(x =>
                            x.Tile == from && x.Card.ability == "LinkedWall" && x.Side == actor.Side);
                        if (wallmate != null)
                        {
                            wallmate.WallPartner = actor;
                            actor.WallPartner = wallmate;
                        }
                    }
                    actors.TryGetValue(step.target, out Fighter target);
                    actors.TryGetValue(step.protectedAlly, out Fighter protectedAlly);
                    // Attack, Impact and RuneRestore steps whose target id is unknown are dropped.
                    if ((kind == ActionKind.Attack || kind == ActionKind.Impact || kind == ActionKind.RuneRestore) &&
                        target is null)
                    {
                        continue;
                    }
                    SiegeFlight flight = null;
                    // The flight path needs at least two points. When seat is not 0, x is mirrored
                    // as 13 - x, so x 3 becomes 10.
                    if (step.points?.Length >= 2)
                    {
                        flight = new SiegeFlight
                        {
                            Bounces = step.bounces,
                            Captures = step.captures,
                            EndTile = to,
                            Victim = target
                        };
                        foreach (RankedPoint point in step.points)
                            flight.Points.Add((room.seat == 0 ? point.x : 13f - point.x, point.y));
                    }
                    // damaged remembers units hit earlier in this sequence; the Siege and Grove
                    // Sentinel checks below consume those marks.
                    if (step.damage > 0 && target != null)
                    {
                        damaged.Add(target.Id);
                    }
                    string cause = null;
                    int tide = -1;
                    // A stationary capture counts as Siege when the actor stands elsewhere, has
                    // Siege, its side has at least two Siege traits and the actor was damaged
                    // earlier. Because of short-circuiting, the mark is removed only when every
                    // earlier condition holds, and the actor's tile becomes the origin.
                    if (kind == ActionKind.Capture && from == to && actor.Tile != to &&
                        actor.HasTrait("Siege") && Match.TraitCount(actor.Side, "Siege") >= 2 &&
                        damaged.Remove(actor.Id))
                    {
                        cause = "Siege";
                        tide = actor.Tile;
                    }
                    // A self-targeting ElementPulse with a positive change gets cause Water in two
                    // cases: a Rootling whose next step is its own ElementPulse with higher
                    // permanentHP, or a Grove Sentinel not damaged earlier. The Grove Sentinel
                    // check removes its damage mark when one exists.
                    if (kind == ActionKind.ElementPulse && ReferenceEquals(actor, target) && step.change > 0)
                    {
                        if (actor.Card.name == "Rootling" && index + 1 < room.sequence.Length)
                        {
                            RankedStep growth = room.sequence[index + 1];
                            if (growth.actor == step.actor && growth.kind == "ElementPulse" &&
                                growth.permanentHP > step.permanentHP)
                            {
                                cause = "Water";
                            }
                        }
                        if (actor.Card.name == "Grove Sentinel" && !damaged.Remove(actor.Id))
                        {
                            cause = "Water";
                        }
                    }
                    // Heals and rune restores are marked enhanced when the actor's side has at
                    // least two Support traits.
                    bool recovered = kind == ActionKind.Heal || kind == ActionKind.RuneRestore;
                    recovered = recovered && Match.TraitCount(actor.Side, "Support") >= 2;
                    // A trait sent by the server overrides the local cause. A negative origin
                    // falls back to tide, which is -1 unless the Siege case set it.
                    Match.Events.Add(new BattleAction(kind, actor, from, to, target, step.value, step.wave, protectedAlly,
                        step.charging, step.damage, flight, step.change, step.permanentHP, step.trait ?? cause,
                        step.origin < 0 ? tide : room.Tile(step.origin), step.enhanced || recovered, regions[index]));
                }
                // Events are copied before rendering, and only when the history entry still lacks
                // details, so existing lines are kept.
                if (entry is not null && entry.details is null)
                {
                    observed = Match.Events.ToArray();
                }
                // returnedFaces holds the names from the room's hand only while RenderEvents runs,
                // and is reset afterwards.
                returnedFaces = room.hand.Select(x => x.name).ToArray();
                try
                {
                    // The second and third arguments tell RenderEvents whether the turn changed
                    // and whether the match is decided.
                    yield return RenderEvents(false, room.turn != Match.Turn, room.winner >= 0);
                }
                finally
                {
                    returnedFaces = null;
                }
            }
            else if (consecutive && room.combat?.hits != null && room.combat.revision == room.revision)
            {
                // Without a step sequence, combat hits recorded for this same revision are played
                // instead.
                yield return PlayRankedHits(room, () => { });
            }
            // Applied after the animations, so the server's board replaces whatever state the
            // playback left behind.
            ApplyRoom(room);
            if (observed is not null && TurnHistory.TryGetValue(room.revision, out RankedActivity filled))
            {
                // When seat is 1, journal lines swap their [0] and [1] prefixes to match the
                // server's seat numbering; for example, "[0] x" becomes "[1] x".
                filled.details = journal.Read(Match, observed).Select(line => room.seat == 0 ? line :
                    line.StartsWith("[0] ") ? "[1] " + line[4..] :
                    line.StartsWith("[1] ") ? "[0] " + line[4..] : line).ToArray();
                HistoryRevision++;
            }
            else
            {
                // Without captured events, the journal restarts from the freshly applied board.
                journal.Reset(Match);
            }
            // Selection, guardian, spell and discard state are cleared because they referred to
            // the previous board.
            Selected = guardianTile = spellSource = -1;
            SpellPayments.Clear();
            CancelDiscard();
            // Draws are revealed and dealt one at a time, and only for a consecutive revision of
            // an unfinished match, each shown with the room's manaGain.
            if (consecutive && room.winner < 0 && room.draws?.Length > 0)
            {
                hud.PrepareTurnDraw(room.draws.Length);
                foreach (RankedHandCard draw in room.draws)
                {
                    Card card = rankedCatalog[draw.name].Copy();
                    card.variantId = draw.variantId;
                    yield return hud.Reveal(card, false, room.manaGain);
                    yield return hud.DealTurnDraw();
                }
            }
        }

        /// <summary>
        /// Hits are grouped by wave, in the order each wave first appears, with 0.2 s between
        /// waves. Every animation in a wave starts at once and all are awaited before the next wave
        /// begins. done runs in finally even when the coroutine throws.
        /// </summary>
        IEnumerator PlayRankedHits(RankedRoom r, Action done)
        {
            try
            {
                bool first = true;
                foreach (var wave in r.combat.hits.GroupBy(h => h.wave))
                {
                    if (!first)
                    {
                        yield return new WaitForSeconds(0.2f);
                    }
                    first = false;
                    var starts = new List<Coroutine>();
                    var hitters = new HashSet<int>();
                    var shooters = new HashSet<int>();
                    foreach (RankedHit h in wave)
                    {
                        int from = r.Tile(h.from), to = r.Tile(h.to);
                        // A hit with at least two path points and a known actor piece is shown as
                        // a cannon shot, with x mirrored for seat 1 as in PresentRoom.
                        if (h.points?.Length >= 2 && Pieces.TryGetValue(h.actor, out Miniature hitter))
                        {
                            var flight = new SiegeFlight { Bounces = h.bounces, Captures = h.captures, EndTile = to };
                            if (Pieces.TryGetValue(h.target, out Miniature struck))
                            {
                                flight.Victim = struck.Unit;
                            }
                            foreach (var p in h.points)
                            {
                                flight.Points.Add((r.seat == 0 ? p.x : 13f - p.x, p.y));
                            }
                            var shot = new BattleAction(ActionKind.CannonShot, hitter.Unit, from, to, null,
                                h.value, 0, null, false, 0, flight);
                            starts.Add(StartCoroutine(ShowCannonShot(shot)));
                            continue;
                        }
                        // When either piece is missing, only a trace line between the two tiles is
                        // drawn.
                        if (!Pieces.TryGetValue(h.actor, out Miniature actor) ||
                            !Pieces.TryGetValue(h.target, out Miniature target))
                        {
                            starts.Add(StartCoroutine(effects.RoyalTrace(Arena.Point(from) + Vector3.up * 0.45f,
                                Arena.Point(to) + Vector3.up * 0.4f, false)));
                            continue;
                        }
                        // Only an actor's first swinging hit in a wave is shown as Swing, and
                        // later hits as Shoot. shooters.Add is true for the first hit on each
                        // target in the wave.
                        var kind = h.swing && hitters.Add(h.actor) ? ActionKind.Swing : ActionKind.Shoot;
                        var action = new BattleAction(kind, actor.Unit, from, to, target.Unit, h.value, 0, null, false, h.damage);
                        starts.Add(StartCoroutine(RenderAction(action, shooters.Add(h.target), false, actor.Unit.Card.range > 1)));
                    }
                    foreach (Coroutine start in starts)
                    {
                        if (start != null)
                        {
                            yield return start;
                        }
                    }
                }
                // The closing pause is 1.25 s when the match is decided and 0.85 s otherwise.
                yield return new WaitForSeconds(r.winner >= 0 ? BattlePace.Finish : BattlePace.Handoff);
            }
            finally
            {
                done();
            }
        }

        /// <summary>
        /// Makes local state match the room: it records history, reads the board, repaints tiles,
        /// rebuilds or updates Miniature pieces by unit id, relinks walls, removes units that are
        /// gone and finally sets appliedRevision. It runs at start and after every playback.
        /// </summary>
        void ApplyRoom(RankedRoom r)
        {
            CancelSpecial();
            Match.Events.Clear();
            RecordHistory(r);
            int previousTurn = Match.Turn;
            Match.ReadRankedBoard(r, rankedCatalog);
            // Repaints every tile index from 0 to 97 from Match.Owner.
            for (int tile = 0; tile < Battle.Area; tile++)
            {
                Arena.Paint(tile, Match.Owner[tile]);
            }
            HashSet<int> alive = new HashSet<int>();
            foreach (RankedUnit unit in r.units)
            {
                int tile = r.Tile(unit.tile);
                int side = unit.side ^ r.seat;
                alive.Add(unit.id);
                // A piece with the same id but a different card name or side is destroyed and
                // rebuilt below.
                if (Pieces.TryGetValue(unit.id, out Miniature piece) &&
                    (piece.Unit.Card.name != unit.name || piece.Unit.Side != side))
                {
                    Destroy(piece.gameObject);
                    Match.Units.Remove(piece.Unit);
                    Pieces.Remove(unit.id);
                    piece = null;
                }
                if (!piece)
                {
                    Card data = rankedCatalog[unit.name].Copy();
                    data.variantId = unit.variantId;
                    // Borrowed units pass 1 - side to the constructor, while the Side property is
                    // then set to the current side.
                    Fighter born = new Fighter(data, unit.borrowed ? 1 - side : side, tile, unit.id)
                    {
                        Side = side
                    };
                    Match.Units.Add(born);
                    GameObject token = new GameObject(data.name);
                    token.transform.SetParent(transform);
                    token.transform.position = Arena.Point(tile);
                    piece = token.AddComponent<Miniature>();
                    piece.Sculpt(born, false);
                    Pieces[unit.id] = piece;
                    StartCoroutine(effects.Ring(Arena.Point(tile), Arena.Team(side), 0.45f));
                }
                Fighter body = piece.Unit;
                body.deathmarks = unit.deathmarks;
                body.CurseUntil = unit.curseUntil;
                body.EvolveAfter = unit.evolveAfter;
                body.TitanBlessed = unit.titanBlessed;
                body.Blessings.Clear();
                if (unit.blessings != null)
                {
                    body.Blessings.UnionWith(unit.blessings);
                }
                piece.transform.position = Arena.Point(tile);
                // Compared before HP is overwritten, so the burst marks only a drop since the last
                // applied state.
                if (body.HP > unit.hp)
                {
                    effects.Burst(Arena.Point(tile) + Vector3.up * 0.4f, "FFB66B", 10, 0.55f);
                }
                body.Tile = tile;
                body.Card.hp = unit.maxHP;
                body.Card.attack = unit.attack;
                body.Card.range = unit.range;
                body.HP = unit.hp;
                body.FrozenThrough = unit.frozenThrough;
                body.BurnDue = unit.burnDue;
                body.ElectricRoot = unit.electricRoot;
                body.Reloading = unit.reloading;
                piece.DisplayHP = body.HP;
            }
            // Walls are linked in a second pass because a partner's piece may be created later in
            // the first loop; a wallPartner of 0 or less means none.
            foreach (RankedUnit unit in r.units)
            {
                if (unit.wallPartner > 0 && Pieces.TryGetValue(unit.wallPartner, out Miniature partner))
                {
                    Miniature piece = Pieces[unit.id];
                    piece.Unit.WallPartner = partner.Unit;
                    piece.AlignStructure();
                }
            }
            // The keys are copied with ToArray so entries can be removed while looping.
            foreach (int id in Pieces.Keys.Where(id => !alive.Contains(id)).ToArray())
            {
                Miniature piece = Pieces[id];
                Match.Units.Remove(piece.Unit);
                Destroy(piece.gameObject);
                Pieces.Remove(id);
            }
            // Also drops fighters that have no piece, such as the temporary fighters PresentRoom
            // added.
            Match.Units.RemoveAll(unit => !alive.Contains(unit.Id));
            if (r.reason == "mastermind")
            {
                Match.SetRankedMastermind();
            }
            VisibleRosterRevision++;
            // Set last, because SubmitRanked and ReadRoom compare against it to detect a newer
            // board.
            appliedRevision = r.revision;
            // previousTurn was read before ReadRankedBoard, so the announcement plays only on a
            // turn change while the match is undecided.
            if (previousTurn != Match.Turn && Match.Winner < 0)
            {
                hud.Announce(Match.Side, Match.Turn);
            }
            LastAction = Match.Side == 0
                ? "Select a card or end your turn." : string.Empty;
        }

        /// <summary>
        /// Ranked matches use the room's commander award, finished training uses the tutorial
        /// award, and practice uses PracticeAward only when its id equals ReportPractice; any other
        /// case gives null.
        /// </summary>
        internal CommanderAward MatchXP
        {
            get
            {
                AccountSession signed = AccountSession.ResultSession;
                if (Ranked)
                {
                    return RankedRoom.Current.commander;
                }
                if (Guide != null && AccountSession.TrainingEnd)
                {
                    return signed?.Commander?.tutorial;
                }
                return ReportPractice != null && signed?.PracticeAwardId == ReportPractice
                    ? signed.PracticeAward : null;
            }
        }
        /// <summary>
        /// Checked in order: a campaign room, a friendly room, any other room, then training when
        /// Guide is set, otherwise practice.
        /// </summary>
        internal string ReportMode => RankedRoom.Current is { } r
            ? r.IsCampaign ? "Conquest" : r.friendly ? "Friendly Duel" : "Ranked"
            : Guide != null ? "Training" : "Practice";

        /// <summary>
        /// Snapshots daily challenges and rank at the start and clears honor and rank lookups left
        /// from an earlier match.
        /// </summary>
        void BeginReport()
        {
            StartRecord();
            historyHonor = null;
            honorLookupFinished = false;
            finalRanks = null;
            reportStart = Time.realtimeSinceStartup;
            initialDaily = AccountSession.ResultSession?.Daily;
            initialRank = AccountSession.ResultSession?.Rank;
        }

        internal string CompletedChallenges()
        {
            DailyBoard final = AccountSession.ResultSession?.Daily;
            // Returns empty unless both boards exist and belong to the same day, so a day change
            // reports nothing.
            if (initialDaily?.challenges is null || final?.challenges is null || final.day != initialDaily.day)
            {
                return "";
            }
            // Lists challenges that are complete now but were incomplete at the start.
            return string.Join("   ·   ", final.challenges.Where(c => c.complete &&
                initialDaily.challenges.Any(old => old.id == c.id && !old.complete))
                .Select(c => c.name));
        }

        internal void FreezeReport()
        {
            FinishRecord();
            // Rounded share of blue tiles out of 98; for example, 49 blue tiles give 50.
            FinalPercent = Mathf.RoundToInt(100f * Match.BlueTiles / 98f);
            ReportSeconds = Mathf.Max(0, (int)(Time.realtimeSinceStartup - reportStart));
            if (!Ranked)
            {
                localReport = Match.Results();
            }
            if (ReportMode != "Sandbox")
            {
                StartCoroutine(RefreshReport());
            }
        }

        /// <summary>
        /// Makes up to 8 attempts in real time, the first after 1 s and the rest 3 s apart. An
        /// unsettled room skips to the next wait without using up an attempt. Commander sync runs
        /// on the first attempt; daily, honor lookups run on attempts 0, 2 and 6; and the rank
        /// refresh repeats until it succeeds. Setting honorLookupFinished at the end changes the
        /// RankedResult text.
        /// </summary>
        IEnumerator RefreshReport()
        {
            AccountSession signed = AccountSession.ResultSession;
            // Nothing is refreshed without a signed session, or for a non-ranked match that had no
            // starting daily board.
            if (!signed || initialDaily is null && !Ranked)
            {
                yield break;
            }
            int attempt = 0;
            while (signed && attempt < 8)
            {
                yield return new WaitForSecondsRealtime(attempt == 0 ? 1 : 3);
                if (!signed)
                {
                    yield break;
                }
                RankedRoom room = RankedRoom.Current;
                if (room != null && room.rewards?.settled != true)
                {
                    continue;
                }
                if (attempt == 0 && room != null)
                {
                    signed.SyncCommander();
                }
                if (attempt == 0 || attempt == 2 || attempt == 6)
                {
                    signed.PollDaily();
                }
                if (ReportMode == "Ranked" && room?.rewards is { hasHonor: false } &&
                    historyHonor is null && (attempt == 0 || attempt == 2 || attempt == 6))
                {
                    Task<int?> lookup = signed.MatchHonor(room);
                    while (!lookup.IsCompleted)
                    {
                        yield return null;
                    }
                    // Stops if the session ended or a different room became current during the
                    // lookup, so a result is never attached to another match.
                    if (!signed || RankedRoom.Current?.code != room.code)
                    {
                        yield break;
                    }
                    if (lookup.IsCompletedSuccessfully)
                    {
                        historyHonor = lookup.Result;
                    }
                    else if (lookup.IsFaulted)
                    {
                        // Only the exception type name is logged.
                        Debug.LogWarning("Ranked history lookup failed (" +
                            lookup.Exception.GetBaseException().GetType().Name + ").");
                    }
                }
                if (ReportMode == "Ranked" && finalRanks is null)
                {
                    Task rank = signed.RefreshResultRank();
                    while (!rank.IsCompleted)
                    {
                        yield return null;
                    }
                    if (signed && rank.IsCompletedSuccessfully)
                    {
                        finalRanks = signed.Standings;
                    }
                }
                attempt++;
            }
            honorLookupFinished = true;
        }

        internal bool ReviewOpen { get; private set; }

        internal int ReviewIndex { get; private set; }

        /// <summary>
        /// Reads scenes at ReviewIndex, so the index must stay within the scenes range.
        /// </summary>
        internal TurnScene CurrentScene => scenes[ReviewIndex];
    }
}
