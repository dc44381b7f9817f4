// Stand-in of the game's online service: sign-up, the password and refresh grants, logout, recovery and login changes.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class TokenReply
    {
        public string access_token, refresh_token;
        public int expires_in = Sessions.Lifetime;
        public UserReply user;
    }
    sealed class UserReply { public string id, email, new_email; }

    static class AuthRoutes
    {
        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "POST", "/auth/v1/signup", SignUp);
            app.Route(state, "POST", "/auth/v1/token", Grant);
            app.Route(state, "POST", "/auth/v1/logout", Logout);
            app.Route(state, "POST", "/auth/v1/recover", Recover);
            app.Route(state, "POST", "/auth/v1/verify", Verify);
            app.Route(state, "GET", "/auth/v1/user", c => User(c.Signed()));
            app.Route(state, "POST", "/auth/v1/user", Change);
        }

        /// <summary>
        /// Creates the account at once (no mail can be sent, so the address counts as confirmed);
        /// an email or username already taken, in any letter case, is refused with 422.
        /// </summary>
        static object SignUp(Call c)
        {
            string email = c.Text("email")?.Trim(), password = c.Text("password");
            string name = (c.Text("username") ?? c.Text("data", "username"))?.Trim();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(name))
                throw new Refusal(400, "Enter a username, email and password.");
            if (c.State.ByEmail(email) != null) throw new Refusal(422, "An account with this email already exists.");
            if (c.State.ByName(name) != null) throw new Refusal(422, "That username is taken.");
            var player = new Player { Id = Guid.NewGuid().ToString(), Email = email, Username = name, Joined = c.State.Now };
            player.SetPassword(password);
            c.State.Players.Add(player);
            return null;
        }

        static object Grant(Call c)
        {
            var now = c.State.Now;
            switch (c.Query("grant_type"))
            {
                case "password":
                    {
                        var player = c.State.ByEmail(c.Text("email"));
                        if (player == null || !player.Checks(c.Text("password"))) throw new Refusal(400, "Invalid login credentials.");
                        return Tokens(c.State, c.State.Sessions.Open(player, now));
                    }
                case "refresh_token":
                    {
                        // Each refresh token works once: the grant rotates it.
                        var session = c.State.Sessions.ByRefresh(c.Text("refresh_token")) ?? throw new Refusal(400, "Invalid Refresh Token: Already Used or Revoked.");
                        return Tokens(c.State, session, c.State.Sessions.Issue(session, now));
                    }
                default: throw new Refusal(400, "Unsupported grant type.");
            }
        }

        static TokenReply Tokens(ServiceState state, Session session, string access = null) => new TokenReply
        {
            access_token = access ?? session.Access.Last(), refresh_token = session.Refresh,
            user = new UserReply { id = session.Player.Id }
        };

        static UserReply User(Player p) => new UserReply { id = p.Id, email = p.Email, new_email = p.PendingEmail };

        /// <summary>scope=others keeps the calling session and ends the rest; global ends all; otherwise only the calling one.</summary>
        static object Logout(Call c)
        {
            var session = c.State.Sessions.ByAccess(c.Bearer, c.State.Now) ?? throw new Refusal(401, "Your session has expired. Sign in again.");
            string scope = c.Query("scope");
            if (scope == "others") c.State.Sessions.CloseAll(session.Player, session);
            else if (scope == "global") c.State.Sessions.CloseAll(session.Player);
            else c.State.Sessions.Close(session);
            return null;
        }

        /// <summary>Prints a one-time recovery code on the console in place of a mail; an unknown address gets the same answer.</summary>
        static object Recover(Call c)
        {
            var player = c.State.ByEmail(c.Text("email"));
            if (player != null) Send(c.State, player, "recovery", player.Email);
            return null;
        }

        static void Send(ServiceState state, Player player, string purpose, string email)
        {
            player.Codes.RemoveAll(m => m.Purpose == purpose);
            string code = state.Dice.Next(0, 1_000_000).ToString("D6");
            player.Codes.Add(new MailCode { Purpose = purpose, Code = code, Email = email, Expires = state.Now.AddHours(1) });
            Console.WriteLine(purpose == "recovery" ? $"[service] mail to {email}: your recovery code is {code}"
                : $"[service] mail to {email}: confirm this address with POST /auth/v1/verify {{\"type\":\"email_change\",\"email\":\"{email}\",\"token\":\"{code}\"}}");
        }

        /// <summary>
        /// A recovery code signs the player in (the client then sets a new password through
        /// /auth/v1/user); an email-change code moves the pending address into place.
        /// </summary>
        static object Verify(Call c)
        {
            string type = c.Text("type") ?? "recovery", code = c.Text("token")?.Trim();
            var player = type == "email_change" ? c.State.Players.FirstOrDefault(p => p.PendingEmail != null && string.Equals(p.PendingEmail, c.Text("email")?.Trim(), StringComparison.OrdinalIgnoreCase))
                : c.State.ByEmail(c.Text("email"));
            var sent = player?.Codes.FirstOrDefault(m => m.Purpose == type && m.Code == code && m.Expires > c.State.Now);
            if (sent == null) throw new Refusal(403, "The code is invalid or has expired.");
            player.Codes.Remove(sent);
            if (type == "email_change") { player.Email = player.PendingEmail; player.PendingEmail = null; return User(player); }
            return Tokens(c.State, c.State.Sessions.Open(player, c.State.Now));
        }

        /// <summary>
        /// A new password is set at once; a new email waits as pending until its code, printed on
        /// the console, is verified. A current_password, when sent, must match.
        /// </summary>
        static object Change(Call c)
        {
            var player = c.Signed();
            if (c.Has("current_password") && !player.Checks(c.Text("current_password"))) throw new Refusal(400, "Your current password is incorrect.");
            string password = c.Text("password"), email = c.Text("email")?.Trim();
            if (!string.IsNullOrEmpty(email) && !string.Equals(email, player.Email, StringComparison.OrdinalIgnoreCase))
            {
                if (c.State.ByEmail(email) != null) throw new Refusal(422, "An account with this email already exists.");
                player.PendingEmail = email;
                Send(c.State, player, "email_change", email);
            }
            if (!string.IsNullOrEmpty(password)) player.SetPassword(password);
            return User(player);
        }
    }
}
