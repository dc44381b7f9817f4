// Stand-in of the game's online service: season Honor, rank and ladder position, counted from finished ranked matches as the leaderboard counts them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service
{
    /// <summary>One player's season: Honor (null before a first ranked result), wins, losses and the rank band.</summary>
    sealed class LadderRow { internal Player Player; internal int? Honor; internal int Wins, Losses, Draws; internal string Tier; internal int Position; }

    static class Standings
    {
        /// <summary>The leaderboard's bands: below 0 is Iron, then one rank per 100 Honor up to Master at 500.</summary>
        internal static readonly string[] Ladder = { "Iron", "Bronze", "Silver", "Gold", "Platinum", "Diamond", "Master" };

        internal static string Tier(int? honor) => honor == null ? "Unranked" : Ladder[Math.Clamp(honor.Value / 100 + (honor.Value < 0 ? 0 : 1), 0, Ladder.Length - 1)];

        /// <summary>A player's ranked results in the season that ends at end.</summary>
        internal static LadderRow Of(ServiceState state, Player p, DateTimeOffset end)
        {
            var ranked = state.Matches.Where(m => m.Ranked && m.Seats.Contains(p.Id) && m.Finished < end && m.Finished >= end.AddMonths(-3)).ToArray();
            int wins = ranked.Count(m => m.Winner >= 0 && m.Seats[m.Winner] == p.Id), draws = ranked.Count(m => m.Winner < 0);
            int? honor = ranked.Length == 0 ? null : ranked.Sum(m => m.Delta[Array.IndexOf(m.Seats, p.Id)]);
            return new LadderRow { Player = p, Honor = honor, Wins = wins, Losses = ranked.Length - wins - draws, Draws = draws, Tier = Tier(honor) };
        }

        /// <summary>This season's ranked players by Honor, then wins, then name, each with its position.</summary>
        internal static LadderRow[] Season(ServiceState state)
        {
            var (_, _, end) = CommanderBook.Season(state.Now);
            var rows = state.Players.Select(p => Of(state, p, end)).Where(r => r.Honor != null)
                .OrderByDescending(r => r.Honor).ThenByDescending(r => r.Wins).ThenBy(r => r.Player.Username, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < rows.Length; i++) rows[i].Position = i + 1;
            return rows;
        }

        /// <summary>The player's current season, with the ladder position when ranked.</summary>
        internal static LadderRow Current(ServiceState state, Player p)
            => Season(state).FirstOrDefault(r => r.Player == p) ?? Of(state, p, CommanderBook.Season(state.Now).end);

        /// <summary>The player's earlier seasons with a ranked result, newest first, each with its name.</summary>
        internal static IEnumerable<(string name, LadderRow row)> Past(ServiceState state, Player p)
        {
            var first = state.Matches.Where(m => m.Ranked && m.Seats.Contains(p.Id)).Select(m => m.Finished).DefaultIfEmpty(state.Now).Min();
            var (_, _, end) = CommanderBook.Season(state.Now);
            for (var at = end.AddMonths(-3).AddDays(-1); at >= first.AddMonths(-3); at = at.AddMonths(-3))
            {
                var past = CommanderBook.Season(at);
                var row = Of(state, p, past.end);
                if (row.Honor != null) yield return (past.name, row);
            }
        }
    }
}
