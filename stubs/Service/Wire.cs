// Stand-in of the game's online service: JSON in and out, bearer sessions and refusals as HTTP statuses.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Service
{
    /// <summary>A refusal: the status and message the client turns into its AccountError.</summary>
    sealed class Refusal : Exception
    {
        public readonly int Status;
        public Refusal(int status, string message) : base(message) { Status = status; }
    }

    /// <summary>One request as a handler sees it: the parsed body, the query and the caller.</summary>
    sealed class Call
    {
        public JsonElement Body;
        public string Raw;
        public HttpRequest Request;
        public ServiceState State;

        public string Query(string key) => Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;
        public string Bearer => Request.Headers.Authorization.ToString() is string h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
        /// <summary>The signed-in player behind the bearer token; 401 without a live one.</summary>
        public Player Signed() => State.Sessions.Holder(Bearer, State.Now) ?? throw new Refusal(401, "Your session has expired. Sign in again.");
        public string Text(string key) => Text(Body, key);
        /// <summary>A string inside a nested object, such as data.username.</summary>
        public string Text(string outer, string key) => Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(outer, out var inner) ? Text(inner, key) : null;
        static string Text(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        public int? Number(string key) => Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : null;
        public bool Flag(string key) => Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
        public bool Has(string key) => Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(key, out _);
        public T Read<T>()
        {
            if (string.IsNullOrWhiteSpace(Raw)) return default;
            try { return JsonSerializer.Deserialize<T>(Raw, Wire.Options); }
            catch (JsonException) { throw new Refusal(400, "The request body does not have the expected shape."); }
        }
    }

    static class Wire
    {
        /// <summary>Public fields by their own names, as JsonUtility and DataContract read them; nulls left out.</summary>
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>Route prefixes an outdated build may still use.</summary>
        static readonly string[] Outdated = { "/health", "/api/release", "/auth/v1/", "/rest/v1/player_profiles", "/api/ranked/unity/rooms/" };

        internal static string Json(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);

        /// <summary>
        /// Answers a refusal with its status and an error body instead of a stack trace. A client
        /// whose X-Valrerex-Build is not the required build gets 426 with the release marked
        /// UPDATE_REQUIRED, except on what it needs to finish a match already under way: the
        /// health and release reads, sign-in and the match rooms.
        /// </summary>
        internal static void Guard(WebApplication app, ServiceState state)
        {
            app.Use(async (context, next) =>
            {
                string build = context.Request.Headers["X-Valrerex-Build"].ToString();
                string path = context.Request.Path.Value;
                if (build != "" && build != state.RequiredBuild.ToString() && !Array.Exists(Outdated, p => path.StartsWith(p, StringComparison.Ordinal)))
                {
                    await Answer(context, 426, Json(new Release { gameVersion = state.GameVersion, requiredBuild = state.RequiredBuild, code = "UPDATE_REQUIRED" }));
                    return;
                }
                try { await next(context); }
                catch (Refusal refusal) { await Answer(context, refusal.Status, Json(new Failure { error = refusal.Message })); }
            });
        }

        static async Task Answer(HttpContext context, int status, string text)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(text);
        }

        /// <summary>
        /// Maps one route: the body is read, then the handler runs under the state's lock, so each
        /// call sees every earlier call's changes whole. A null answer is written as {}.
        /// </summary>
        internal static void Route(this WebApplication app, ServiceState state, string method, string path, Func<Call, object> handler)
        {
            app.MapMethods(path, new[] { method }, async (HttpContext context) =>
            {
                string raw = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var call = new Call { Raw = raw, Request = context.Request, State = state };
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    try { call.Body = JsonDocument.Parse(raw).RootElement; }
                    catch (JsonException) { throw new Refusal(400, "The request body is not valid JSON."); }
                }
                string text;
                lock (state) { object reply = handler(call); text = reply == null ? "{}" : Json(reply); }
                await Answer(context, 200, text);
            });
        }

        internal static long Millis(DateTimeOffset when) => when.ToUnixTimeMilliseconds();
        internal static string Stamp(DateTimeOffset when) => when.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
    }

    sealed class Failure { public string error; }
}
