// Stand-in of the game's online service: a match room, which runs one Battle with the game's own rules for two seats and tells each seat the match from its side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Valrerex;

namespace Service
{
    /// <summary>One side of a room: a player (none for the conquest rival), how it looks, its deck and its place in the opening and the turn order.</summary>
    sealed class Seat
    {
        internal string Player, Name, Rank, Title, Portrait, Back, Field;
        internal int Level;
        internal Dictionary<string, int> Deck;
        /// <summary>The last revision this seat has played back and acknowledged with "ready".</summary>
        internal int Acked;
        /// <summary>Turns ended in a row without playing a card; the third forfeits.</summary>
        internal int Idle;
        internal bool Played;
        internal bool Loaded, Locked, Seen;
        internal int Mask, Serial;
        internal Award Award;
        internal RewardView Reward;
        internal HandCardView[] Draws = Array.Empty<HandCardView>();
        internal bool Human => Player != null;
    }

    sealed class Room
    {
        internal const int TurnMs = 60000, PickSeconds = 20, Inactive = 3;
        /// <summary>How long a new board waits for the seat to move to play it back before that seat's clock runs anyway.</summary>
        internal static readonly TimeSpan Playback = TimeSpan.FromSeconds(20);
        static readonly TimeSpan LoadingLimit = TimeSpan.FromSeconds(30), RevealLimit = TimeSpan.FromSeconds(10);
        /// <summary>Each value's first declared name, as the client parses a step's kind (ActionKind's later names are aliases).</summary>
        static readonly Dictionary<ActionKind, string> KindNames = typeof(ActionKind).GetFields(BindingFlags.Public | BindingFlags.Static)
            .GroupBy(f => (ActionKind)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);

        internal string Code, Mode, Encounter, Opponent;
        internal int EncounterIndex, Run;
        internal Battle Match;
        internal int First;
        internal readonly Seat[] Seats = new Seat[2];
        internal int Revision;
        internal readonly List<ActivityView> History = new List<ActivityView>();
        internal StepView[] Sequence = Array.Empty<StepView>();
        internal int ManaGain;
        /// <summary>"loading", "pick", "reveal", then "" once the first turn starts.</summary>
        internal string Phase = "loading";
        internal DateTimeOffset Created, PhaseAt, RevisionAt, Started;
        internal DateTimeOffset? MoverAcked, Finished;
        /// <summary>The mover's turn time left when the current revision was made.</summary>
        internal long Left = TurnMs;
        internal int Winner = -1;
        internal string Reason;
        internal CampaignRewardView CampaignReward;
        readonly CombatJournal journal = new CombatJournal();

        internal bool Ranked => Mode == "ranked";
        internal bool Over => Winner >= 0;
        internal int SeatOf(string player) => Seats[0].Player == player ? 0 : Seats[1].Player == player ? 1 : -1;

        /// <summary>
        /// Deals the match: the seed and the seat that moves first are drawn here, each deck is
        /// shuffled by the Battle. A conquest rival (seat 1, no deck given) brings the game's
        /// practice deck of its difficulty, or draws from the whole roster at Normal, and starts
        /// without mana, as the game's conquest match does.
        /// </summary>
        internal Room(ServiceState state, string code, string mode, Seat a, Seat b, Card[] deckA, Card[] deckB, PracticeDifficulty difficulty = PracticeDifficulty.Normal)
        {
            Code = code; Mode = mode; Seats[0] = a; Seats[1] = b;
            First = state.Dice.Next(2);
            Match = new Battle(state.Catalog.Cards, state.Dice.Next(), mode == "conquest", First, deckA, difficulty, deckB);
            Created = PhaseAt = state.Now;
            foreach (var seat in Seats.Where(s => !s.Human)) seat.Loaded = seat.Seen = true;
            journal.Reset(Match);
        }

        // ---- time ----

        internal int Mover => Match.Side;
        DateTimeOffset ClockFrom => MoverAcked ?? RevisionAt + Playback;
        internal bool Paused(DateTimeOffset now) => Phase != "" || Over || MoverAcked == null && now < RevisionAt + Playback;
        internal long Remaining(DateTimeOffset now) => Phase != "" || Over ? TurnMs : Math.Max(0, Left - (long)Math.Max(0, (now - ClockFrom).TotalMilliseconds));

        /// <summary>
        /// Moves the room on by the clock: the opening's phases end when both seats are done or
        /// their time is up, and a turn whose time has run out is ended for its seat.
        /// </summary>
        internal void Advance(ServiceState state)
        {
            var now = state.Now;
            if (Over) return;
            if (Phase == "loading" && (Seats.All(s => s.Loaded) || now >= PhaseAt + LoadingLimit)) StartPick(now);
            if (Phase == "pick" && (Seats.All(s => s.Locked) || now >= PhaseAt + TimeSpan.FromSeconds(PickSeconds))) Exchange(now);
            if (Phase == "reveal" && (Seats.All(s => s.Seen) || now >= PhaseAt + RevealLimit)) BeginPlay(now);
            if (Phase != "" || !Seats[Mover].Human || Remaining(now) > 0) return;
            Match.Events.Clear();
            int seat = Mover, turn = Match.Turn;
            Match.EndTurn(Match.Overflow());
            Commit(state, seat, new ActivityView { turn = turn, ended = true }, true);
        }

        void StartPick(DateTimeOffset now)
        {
            Phase = "pick"; PhaseAt = now;
            foreach (var s in Seats) s.Loaded = true;
            for (int i = 0; i < 2; i++) if (!Seats[i].Human) { Seats[i].Mask = Match.ComputerExchange(i); Seats[i].Locked = true; }
        }

        void Exchange(DateTimeOffset now)
        {
            if (Match.CanExchange) Match.ExchangeOpening(Seats[0].Mask, Seats[1].Mask);
            Phase = "reveal"; PhaseAt = now;
        }

        void BeginPlay(DateTimeOffset now)
        {
            Phase = ""; Started = RevisionAt = now; MoverAcked = now; Left = TurnMs;
            journal.Reset(Match);
        }

        /// <summary>The opening moves: ready to start, the pick of cards to exchange (locked with choice 1), the reveal seen, or a plain poll.</summary>
        internal void Opening(ServiceState state, int seat, MoveAsk move)
        {
            var s = Seats[seat];
            if (move.ward > s.Serial) s.Serial = move.ward;
            switch (move.kind)
            {
                case "openingReady": s.Loaded = true; break;
                case "openingPick":
                    if (Phase == "pick" && !s.Locked) { s.Mask = move.index & 31; s.Locked = move.choice == 1; }
                    break;
                case "openingSeen": if (Phase == "reveal") s.Seen = true; break;
            }
            Advance(state);
        }

        // ---- moves ----

        /// <summary>
        /// play, shift and end for the seat whose turn it is, on the revision it saw. The game's
        /// own Battle decides whether the move is legal; a refused move is answered with 422.
        /// </summary>
        internal void Move(ServiceState state, int seat, int revision, MoveAsk move)
        {
            if (Over) throw new Refusal(409, "The match is over.");
            if (Phase != "") throw new Refusal(409, "The opening is not over yet.");
            if (revision != Revision) throw new Refusal(409, "The match has moved on. Reload it.");
            if (seat != Mover) throw new Refusal(422, "It is not your turn.");
            var hand = Match.Hands[seat];
            int turn = Match.Turn;
            Match.Events.Clear();
            var entry = new ActivityView { turn = turn };
            bool done;
            switch (move.kind)
            {
                case "play":
                    if (move.index < 0 || move.index >= hand.Count) throw new Refusal(422, "That card is not in your hand.");
                    var card = hand[move.index];
                    entry.card = card.name; entry.variant = card.variantId;
                    if (move.choice >= 0)
                    {
                        var choices = Match.ChoicesFor(move.index);
                        if (move.choice >= choices.Length) throw new Refusal(422, "That choice is not available.");
                        Match.selection = choices[move.choice];
                    }
                    done = card.IsSpell ? Match.Cast(move.index, move.tile, move.destination, move.discard ?? Array.Empty<int>())
                        : Match.Play(move.index, move.tile, move.ward >= 0 ? Match.At(move.ward) : null);
                    Match.selection = null;
                    if (done) Seats[seat].Played = true;
                    break;
                case "shift":
                    entry.variant = "shift";
                    done = Match.Shift(Match.At(move.tile), move.destination);
                    break;
                case "end":
                    entry.ended = true;
                    done = Match.EndTurn(move.discard ?? Array.Empty<int>());
                    break;
                default: throw new Refusal(400, "Unknown move.");
            }
            if (!done) { Match.Events.Clear(); throw new Refusal(422, "That move is not legal."); }
            Commit(state, seat, entry, move.kind == "end");
        }

        /// <summary>The conquest rival's next move, as the game's Tactician chooses it: a card while it finds one, then the end of its turn.</summary>
        internal void RivalStep(ServiceState state)
        {
            int seat = Mover, turn = Match.Turn;
            Match.Events.Clear();
            if (Tactician.Choose(Match, out int index, out int tile))
            {
                var card = Match.Hands[seat][index];
                if (Match.Play(index, tile)) { Commit(state, seat, new ActivityView { turn = turn, card = card.name, variant = card.variantId }, false); return; }
                Match.Events.Clear();
            }
            Match.EndTurn(Match.Overflow());
            Commit(state, seat, new ActivityView { turn = turn, ended = true }, true);
        }

        /// <summary>A seat gives up: the other seat wins at once.</summary>
        internal void Forfeit(ServiceState state, int seat)
        {
            if (Over) throw new Refusal(409, "The match is over.");
            Revision++;
            History.Add(new ActivityView { revision = Revision, turn = Match.Turn, side = seat, details = new[] { "[" + seat + "] Forfeited the match." } });
            Sequence = Array.Empty<StepView>();
            foreach (var s in Seats) s.Draws = Array.Empty<HandCardView>();
            RevisionAt = state.Now;
            Finish(state, 1 - seat, "forfeit");
        }

        /// <summary>
        /// Makes the move a new revision: its history entry and the steps the clients play back,
        /// the new turn's draw for the seat it starts, and the turn clock (a new turn starts a
        /// full minute). Ending a turn without having played a card counts toward inactivity.
        /// </summary>
        void Commit(ServiceState state, int seat, ActivityView entry, bool ended)
        {
            var now = state.Now;
            var events = Match.Events.ToArray();
            Match.Events.Clear();
            long left = Remaining(now);
            Revision++;
            entry.revision = Revision; entry.side = seat;
            entry.losses = events.Where(e => e.Kind == ActionKind.Defeat && e.Actor != null).Select(e => new LossView { side = e.Actor.Side, name = e.Actor.Card.name }).ToArray();
            entry.attacks = events.Count(e => e.Kind == ActionKind.Attack);
            entry.details = journal.Read(Match, events);
            History.Add(entry);
            Sequence = events.Where(e => e.Actor != null).Select(Step).ToArray();
            foreach (var s in Seats) s.Draws = Array.Empty<HandCardView>();
            ManaGain = 0;
            RevisionAt = now; MoverAcked = null; Left = left;
            if (ended)
            {
                var s = Seats[seat];
                s.Idle = s.Played || !s.Human ? 0 : s.Idle + 1;
                s.Played = false;
                Left = TurnMs;
                if (Match.Winner < 0 && Match.TurnDraw != null) Seats[Mover].Draws = new[] { Card(Match.TurnDraw, Mover) };
                ManaGain = Match.ManaGained;
                if (s.Idle >= Inactive && Match.Winner < 0) { Finish(state, 1 - seat, "inactivity"); return; }
            }
            if (Match.Winner >= 0) Finish(state, Match.Winner, null);
        }

        internal HandCardView Card(Card c, int seat) => new HandCardView { name = c.name, variantId = c.variantId, cost = c.cost, effectiveCost = Match.HandCost(seat, c) };

        static StepView Step(BattleAction e)
        {
            var flight = e.Flight;
            return new StepView
            {
                kind = KindNames[e.Kind], name = e.Actor.Card.name, variantId = e.Actor.Card.variantId, actor = e.Actor.Id, side = e.Actor.Side,
                from = e.From, to = e.To, target = e.Target?.Id ?? -1, wave = e.Wave, value = e.Value, damage = e.Damage, change = e.Change,
                permanentHP = e.PermanentHP, protectedAlly = e.ProtectedAlly?.Id ?? -1, charging = e.Charging, trait = e.Trait, origin = e.Origin,
                enhanced = e.Enhanced, bounces = flight?.Bounces ?? 0, captures = flight?.Captures ?? false,
                points = flight?.Points.Select(p => new PointView { x = p.x, y = p.y }).ToArray()
            };
        }

        /// <summary>Acknowledges that the seat has played the revision back; the mover's clock runs from then.</summary>
        internal void Ready(ServiceState state, int seat, int revision)
        {
            var s = Seats[seat];
            s.Acked = Math.Max(s.Acked, Math.Min(revision, Revision));
            if (seat == Mover && revision == Revision && MoverAcked == null && Phase == "") MoverAcked = state.Now;
        }

        // ---- the end ----

        /// <summary>
        /// Ends the match and records it for standings, history and the match receipt. Ranked
        /// matches move Honor and pay gold and commander experience; conquest pays experience and
        /// a first clear's gold; friendly duels pay nothing.
        /// </summary>
        void Finish(ServiceState state, int winner, string reason)
        {
            Winner = winner;
            Reason = reason ?? (Match.DeckExhausted ? "exhaustion" : Match.Mastermind >= 0 ? "mastermind" : null);
            Finished = state.Now;
            var players = Seats.Select(s => s.Player == null ? null : state.ById(s.Player)).ToArray();
            var record = new MatchRecord
            {
                Mode = Mode, Room = Code, Reason = Reason, Seats = Seats.Select(s => s.Player).ToArray(), Names = Seats.Select(s => s.Name).ToArray(),
                Winner = winner, Rounds = Match.Turn, Territory = (int)Math.Round(100.0 * Match.BlueTiles / Battle.Area), Ranked = Ranked,
                Started = Created, Finished = state.Now,
                Deck = Seats[0].Deck.OrderBy(e => e.Key, StringComparer.Ordinal).SelectMany(e => Enumerable.Repeat(e.Key, e.Value)).ToArray()
            };
            // A seat that gave up, or was given up for, loses without pay.
            bool abandoned = Reason == "forfeit" || Reason == "inactivity";
            for (int i = 0; i < 2; i++)
            {
                if (players[i] == null) continue;
                bool won = winner == i;
                int gold = 0, xp = 0;
                if (Ranked) { record.Delta[i] = won ? RoomRoutes.WinHonor : -RoomRoutes.LossHonor; gold = won ? RoomRoutes.WinGold : RoomRoutes.LossGold; xp = won ? RoomRoutes.WinXp : RoomRoutes.LossXp; }
                if (Mode == "conquest")
                {
                    var story = Conquest.StoryOf(state, players[i]);
                    bool first = won && story.run == Run && story.cleared == EncounterIndex;
                    if (first) story.cleared++;
                    gold = first ? Conquest.Gold(EncounterIndex) : 0;
                    xp = won ? PracticeRoutes.WinXp : PracticeRoutes.LossXp;
                    CampaignReward = new CampaignRewardView { superseded = won && !first, gold = gold, cards = Array.Empty<string>() };
                }
                if (abandoned && !won) gold = xp = 0;
                if (xp > 0 || gold > 0) Seats[i].Award = CommanderBook.Grant(state, players[i], xp, gold, won, Mode == "conquest" ? "Conquest" : "Ranked");
                Seats[i].Reward = new RewardView { settled = true, hasHonor = Ranked, gold = gold, honorDelta = record.Delta[i] };
            }
            state.Matches.Add(record);
        }
    }
}
