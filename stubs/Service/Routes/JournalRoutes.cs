// Stand-in of the game's online service: standings, season records and the match logs, all counted from finished matches.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class PlayedRow
    {
        public string mode, started_at, finished_at, finish_reason, room_code, player_one, player_two, player_one_name, player_two_name, winner_id;
        public int? winner, player_one_delta, player_two_delta, honor, territory;
        public bool? won;
        public int rounds;
        public string[] deck;
    }
    sealed class CareerPage { public PlayedRow[] rows; }
    sealed class Standing { public string tier, username, portrait, title; public int position; public bool is_self; }
    sealed class HonorProgress { public int honor, target; public string nextRank; }
    sealed class SeasonLine { public string name; public bool available, current; public int wins, losses, draws; public int? honor; }
    sealed class Rankings { public Standing[] top; public Standing self; public string seasonName; public SeasonLine season; public HonorProgress progress; }
    sealed class SeasonList { public SeasonLine[] seasons; }

    static class JournalRoutes
    {
        const int Shown = 10;
        /// <summary>Rank bands by season Honor: below 0 is Iron, then one rank per 100 up to Master at 500.</summary>
        static readonly string[] Ladder = { "Iron", "Bronze", "Silver", "Gold", "Platinum", "Diamond", "Master" };

        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "GET", "/api/leaderboard", Leaderboard);
            app.Route(state, "POST", "/rest/v1/rpc/valrerex_my_seasons", Seasons);
            app.Route(state, "GET", "/rest/v1/valrerex_ranked_results", c => Page(c, Mine(c).Where(m => m.Ranked), false));
            app.Route(state, "GET", "/rest/v1/valrerex_matches", c => Page(c, Mine(c).Where(m => !m.Ranked && m.Mode != "practice"), false));
            app.Route(state, "GET", "/api/collection/career", c => new CareerPage { rows = Page(c, Mine(c), true) });
        }

        static IEnumerable<MatchRecord> Mine(Call c)
        {
            var p = c.Signed();
            string room = c.Query("room_code");
            if (room != null && room.StartsWith("eq.")) room = room.Substring(3);
            return c.State.Matches.Where(m => m.Seats.Contains(p.Id) && (room == null || m.Room == room)).OrderByDescending(m => m.Finished);
        }

        /// <summary>PostgREST-style offset and limit; a snapshot is told from the caller's seat as player one.</summary>
        static PlayedRow[] Page(Call c, IEnumerable<MatchRecord> matches, bool snapshot)
        {
            string me = c.Signed().Id;
            int offset = int.TryParse(c.Query("offset"), out int o) ? o : 0, limit = int.TryParse(c.Query("limit"), out int l) ? l : 50;
            return matches.Skip(offset).Take(limit).Select(m =>
            {
                int a = snapshot ? Array.IndexOf(m.Seats, me) : 0, b = 1 - a;
                return new PlayedRow
                {
                    mode = m.Mode, room_code = m.Room, finish_reason = m.Reason, rounds = m.Rounds,
                    started_at = Wire.Stamp(m.Started), finished_at = Wire.Stamp(m.Finished),
                    player_one = m.Seats[a], player_two = m.Seats[b], player_one_name = m.Names[a], player_two_name = m.Names[b],
                    winner = m.Winner < 0 ? null : m.Winner == a ? 0 : 1, winner_id = m.Winner < 0 ? null : m.Seats[m.Winner],
                    player_one_delta = m.Ranked ? m.Delta[a] : null, player_two_delta = m.Ranked ? m.Delta[b] : null,
                    won = snapshot ? m.Winner == a : null, honor = snapshot && m.Ranked ? m.Delta[a] : null,
                    territory = snapshot && m.Territory >= 0 ? (a == 0 ? m.Territory : 100 - m.Territory) : null,
                    deck = snapshot && a == 0 ? m.Deck : null
                };
            }).ToArray();
        }

        /// <summary>A player's ranked matches in the season that ends at end (three months long).</summary>
        static MatchRecord[] Ranked(ServiceState state, string player, DateTimeOffset end)
            => state.Matches.Where(m => m.Ranked && m.Seats.Contains(player) && m.Finished < end && m.Finished >= end.AddMonths(-3)).ToArray();

        static SeasonLine Line(string player, MatchRecord[] ranked, string name, bool current)
        {
            int wins = ranked.Count(m => m.Winner >= 0 && m.Seats[m.Winner] == player), draws = ranked.Count(m => m.Winner < 0);
            return new SeasonLine { name = name, current = current, available = true, wins = wins, draws = draws, losses = ranked.Length - wins - draws,
                honor = ranked.Length == 0 ? null : ranked.Sum(m => m.Delta[Array.IndexOf(m.Seats, player)]) };
        }

        static string Tier(int? honor) => honor == null ? "Unranked" : Ladder[Math.Clamp(honor.Value / 100 + (honor.Value < 0 ? 0 : 1), 0, Ladder.Length - 1)];

        /// <summary>
        /// This season's standings: every player with a ranked result, by Honor; the caller's own
        /// entry, Unranked at position 0 until a first result; and the Honor still needed for the
        /// next rank.
        /// </summary>
        static object Leaderboard(Call c)
        {
            var me = c.Signed();
            var (_, name, end) = CommanderBook.Season(c.State.Now);
            var lines = c.State.Players.Select(p => (player: p, line: Line(p.Id, Ranked(c.State, p.Id, end), name, true))).ToArray();
            var ranked = lines.Where(x => x.line.honor != null).OrderByDescending(x => x.line.honor).ThenByDescending(x => x.line.wins).ThenBy(x => x.player.Username, StringComparer.Ordinal).ToList();
            Standing Entry(Player p, SeasonLine line) => new Standing
            {
                username = p.Username, tier = Tier(line.honor), position = ranked.FindIndex(x => x.player == p) + 1, is_self = p == me,
                portrait = p.Commander.Avatar, title = p.Commander.Title
            };
            var mine = lines.First(x => x.player == me).line;
            int honor = mine.honor ?? 0, band = Array.IndexOf(Ladder, Tier(honor));
            return new Rankings
            {
                top = ranked.Take(Shown).Select(x => Entry(x.player, x.line)).ToArray(), self = Entry(me, mine), seasonName = name, season = mine,
                progress = new HonorProgress { honor = honor, target = band + 1 < Ladder.Length ? band * 100 : honor, nextRank = band + 1 < Ladder.Length ? Ladder[band + 1] : null }
            };
        }

        /// <summary>The current season and every earlier one with a ranked result, newest first.</summary>
        static object Seasons(Call c)
        {
            var me = c.Signed();
            var now = c.State.Now;
            var lines = new List<SeasonLine>();
            var (_, name, end) = CommanderBook.Season(now);
            lines.Add(Line(me.Id, Ranked(c.State, me.Id, end), name, true));
            var first = c.State.Matches.Where(m => m.Ranked && m.Seats.Contains(me.Id)).Select(m => m.Finished).DefaultIfEmpty(now).Min();
            for (var at = end.AddMonths(-3).AddDays(-1); at >= first.AddMonths(-3); at = at.AddMonths(-3))
            {
                var past = CommanderBook.Season(at);
                var ranked = Ranked(c.State, me.Id, past.end);
                if (ranked.Length > 0) lines.Add(Line(me.Id, ranked, past.name, false));
            }
            return new SeasonList { seasons = lines.ToArray() };
        }
    }
}
