// Stand-in of the game's online service: the staff bulletin feed and bug reports, kept and printed on the console.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class Bulletin { public string id, title, body; public int revision; }
    sealed class BulletinFeed { public Bulletin[] articles; public string message; }

    static class StaffRoutes
    {
        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "GET", "/api/staff/public", c => { c.Signed(); return new BulletinFeed { articles = Array.Empty<Bulletin>() }; });
            app.Route(state, "POST", "/api/staff/report", Report);
        }

        /// <summary>Keeps a report once per key and prints it for the staff; the same key sent again is the same report.</summary>
        static object Report(Call c)
        {
            var p = c.Signed();
            string key = c.Text("key");
            if (string.IsNullOrWhiteSpace(c.Text("body"))) throw new Refusal(400, "Describe the problem before sending.");
            if (key != null && c.State.Reports.Any(r => r.Key == key && r.Player == p.Id)) return null;
            var report = new BugReport { Key = key, Player = p.Id, Category = c.Text("category"), Body = c.Text("body"), Context = c.Text("context"), When = c.State.Now };
            c.State.Reports.Add(report);
            Console.WriteLine($"[service] bug report from {p.Username} ({report.Category ?? "general"}): {report.Body}" + (string.IsNullOrEmpty(report.Context) ? "" : $" [{report.Context}]"));
            return null;
        }
    }
}
