// Stand-in of the game's online service: sign-in sessions with short-lived access tokens and rotating refresh tokens.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service
{
    sealed class Session
    {
        internal Player Player;
        internal string Refresh;
        internal readonly List<string> Access = new List<string>();
    }

    sealed class Sessions
    {
        internal const int Lifetime = 3600;
        readonly Dictionary<string, (Session session, DateTimeOffset expires)> access = new Dictionary<string, (Session, DateTimeOffset)>();
        readonly Dictionary<string, Session> refresh = new Dictionary<string, Session>();
        readonly List<Session> open = new List<Session>();

        internal Session Open(Player player, DateTimeOffset now)
        {
            var session = new Session { Player = player };
            open.Add(session);
            Issue(session, now);
            return session;
        }

        /// <summary>
        /// Hands out a new access token and a new refresh token; the old refresh token stops
        /// working at once, while an older access token lives out its hour.
        /// </summary>
        internal string Issue(Session session, DateTimeOffset now)
        {
            if (session.Refresh != null) refresh.Remove(session.Refresh);
            session.Refresh = ServiceState.Token();
            refresh[session.Refresh] = session;
            string token = ServiceState.Token();
            session.Access.Add(token);
            access[token] = (session, now.AddSeconds(Lifetime));
            return token;
        }

        internal Session ByRefresh(string token) => token != null && refresh.TryGetValue(token, out var s) ? s : null;
        internal Session ByAccess(string token, DateTimeOffset now) => token != null && access.TryGetValue(token, out var entry) && entry.expires > now ? entry.session : null;
        internal Player Holder(string token, DateTimeOffset now) => ByAccess(token, now)?.Player;

        internal void Close(Session session)
        {
            open.Remove(session);
            if (session.Refresh != null) refresh.Remove(session.Refresh);
            foreach (string token in session.Access) access.Remove(token);
        }

        /// <summary>Closes the player's sessions: all of them, or all but the one given.</summary>
        internal void CloseAll(Player player, Session keep = null)
        {
            foreach (var session in open.Where(s => s.Player == player && s != keep).ToList()) Close(session);
        }
    }
}
