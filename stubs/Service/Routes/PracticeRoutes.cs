// Stand-in of the game's online service: practice tickets (seed, seating, rival, field) and their finish, which awards by result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class TicketReply { public string id, opponentId, field; public int seed, first; public bool canForfeit, clearsTerrain, mulligan; }
    sealed class PracticeMove { public string kind; public int seat, choice = -1, index = -1, tile = -1, destination = -1, ward = -1; public int[] discard; }
    sealed class Submission { public bool forfeit; public int openingMask; public string id; public List<PracticeMove> moves; }
    sealed class Receipt { public Award award; }

    /// <summary>A practice match the service prepared: what the client's Battle is built from, and its receipt once finished.</summary>
    sealed class PracticeTicket
    {
        internal string Id, Owner, Difficulty, Opponent, Field;
        internal int Seed, First;
        internal bool Mulligan, ClearsTerrain;
        internal Dictionary<string, int> Deck;
        internal DateTimeOffset Started;
        internal Receipt Receipt;
    }

    /// <summary>How a replayed practice match ended: the winning seat (0 the player), turns played and the player's share of the board.</summary>
    sealed class Outcome { internal int Winner = -1, Rounds, Territory = -1; }

    static class PracticeRoutes
    {
        internal const int WinXp = 120, WinGold = 40, LossXp = 60, LossGold = 10;
        static readonly string[] Fields = { "classic", "royal-citadel", "infernal-keep", "arcane-sanctum", "tidal-dominion" };
        static readonly string[] Difficulties = { "Easy", "Normal", "Hard", "Hardcore" };
        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "POST", "/api/collection/practice-start", Start);
            app.Route(state, "POST", "/api/collection/practice-finish", Finish);
        }

        /// <summary>
        /// The ticket: a fresh seed, who moves first, a rival of the difficulty's level and the
        /// rival's battlefield; the deck sent (variant counts, at the top or under "cards") and the
        /// settings are kept for the finish.
        /// </summary>
        static object Start(Call c)
        {
            var p = c.Signed();
            CollectionRoutes.Owned(p);
            string difficulty = c.Text("difficulty") ?? "Normal";
            int tier = Math.Max(0, Array.IndexOf(Difficulties, difficulty)) * 2;
            var rivals = c.State.Catalog.Rivals.Where(r => r.level == tier).ToArray();
            var ticket = new PracticeTicket
            {
                Id = Guid.NewGuid().ToString("N"), Owner = p.Id, Difficulty = difficulty, Started = c.State.Now,
                Seed = c.State.Dice.Next(), First = c.State.Dice.Next(2), Field = Fields[c.State.Dice.Next(Fields.Length)],
                Opponent = rivals.Length == 0 ? null : rivals[c.State.Dice.Next(rivals.Length)].id,
                Mulligan = c.Flag("mulligan"), ClearsTerrain = c.Flag("clearsTerrain"), Deck = Counts(c.Body)
            };
            c.State.Tickets[ticket.Id] = ticket;
            return new TicketReply { id = ticket.Id, seed = ticket.Seed, first = ticket.First, opponentId = ticket.Opponent, field = ticket.Field,
                canForfeit = true, clearsTerrain = ticket.ClearsTerrain, mulligan = ticket.Mulligan };
        }

        static Dictionary<string, int> Counts(JsonElement body)
        {
            var from = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("cards", out var cards) && cards.ValueKind == JsonValueKind.Object ? cards : body;
            return from.ValueKind != JsonValueKind.Object ? new Dictionary<string, int>()
                : from.EnumerateObject().Where(e => e.Value.ValueKind == JsonValueKind.Number && e.Value.TryGetInt32(out _)).ToDictionary(e => e.Name, e => e.Value.GetInt32());
        }

        /// <summary>
        /// A forfeit is a defeat without award, as many turns long as its replay reached. Any other
        /// finish is replayed from the ticket: a win earns 120 XP and 40 gold, a defeat 60 XP and
        /// 10 gold, and the match counts toward the daily challenges and the match log. A ticket
        /// finishes once; sent again it gets the same receipt. An unknown ticket is 404, a replay
        /// without an end 422.
        /// </summary>
        static object Finish(Call c)
        {
            var p = c.Signed();
            var sub = c.Read<Submission>();
            if (sub?.id == null || !c.State.Tickets.TryGetValue(sub.id, out var ticket) || ticket.Owner != p.Id) throw new Refusal(404, "That practice match was not found.");
            if (ticket.Receipt != null) return ticket.Receipt;
            var moves = sub.moves ?? new List<PracticeMove>();
            Outcome outcome;
            if (sub.forfeit) outcome = new Outcome { Winner = 1, Rounds = PracticeReplay.Judge(c.State, ticket, sub)?.Rounds ?? moves.Count(m => m.kind == "end") };
            else
            {
                outcome = PracticeReplay.Judge(c.State, ticket, sub) ?? throw new Refusal(422, "The practice result could not be verified.");
                if (outcome.Winner < 0) throw new Refusal(422, "The practice match has not ended.");
            }
            bool won = outcome.Winner == 0;
            foreach (string kind in new[] { "play", "shift", "end" }) DailyRoutes.Count(c.State, p, kind, moves.Count(m => m.kind == kind));
            Award award = null;
            if (!sub.forfeit)
            {
                DailyRoutes.Count(c.State, p, "finish", 1);
                if (won) DailyRoutes.Count(c.State, p, "win", 1);
                award = CommanderBook.Grant(c.State, p, won ? WinXp : LossXp, won ? WinGold : LossGold, won, "Practice");
                p.Commander.Practice[ticket.Id] = award;
            }
            c.State.Matches.Add(new MatchRecord
            {
                Mode = "practice", Reason = sub.forfeit ? "forfeit" : null, Seats = new[] { p.Id, null },
                Names = new[] { p.Username, c.State.Catalog.Rivals.FirstOrDefault(r => r.id == ticket.Opponent)?.name ?? "Practice Rival" },
                Winner = outcome.Winner, Rounds = outcome.Rounds, Territory = outcome.Territory, Started = ticket.Started, Finished = c.State.Now,
                Deck = ticket.Deck.OrderBy(e => e.Key, StringComparer.Ordinal).SelectMany(e => Enumerable.Repeat(e.Key, Math.Max(0, e.Value))).ToArray()
            });
            return ticket.Receipt = new Receipt { award = award };
        }
    }
}
