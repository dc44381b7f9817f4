/*
 * Holds client-side game state: release gating that decides when the menu must be blocked for an
 * outdated build, a drawing path for IMGUI textures on Metal in linear colour space, an editable
 * working copy of the saved deck book, and the data contract for daily rewards and challenges.
 * GameRelease follows the match lifecycle. EnterMatch stores the room code, FinishMatch or
 * ReturnToMenu clear Playing and raise Recheck, and Blocked reads the resulting flags.
 * DeckWorkshop copies rows out of SavedDecks and enforces copy limits while editing. Its Payload
 * serialises the whole list with a key that is reused until the next change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    [Serializable]
    internal sealed class GameRelease
    {
        internal const string DisplayName = "Forty Sigils", RoomKey = "Valrerex.ActiveRoom";
        internal const int Build = 33;
        internal static GameRelease Latest;
        /// <summary>
        /// Enabled gates every check. Playing marks an active match, Recheck is raised whenever a
        /// match ends, and Finishing keeps the menu blocked after a match while the build still
        /// matched.
        /// </summary>
        internal static bool Enabled, Playing, Recheck, Finishing;
        public string service, gameVersion, code;
        public int requiredBuild;
        /// <summary>
        /// Any mismatch counts, so a server build lower than 33 also marks the client as needing an
        /// update.
        /// </summary>
        internal static bool Required => Enabled && Latest != null && Latest.requiredBuild != Build;
        /// <summary>
        /// Blocks only outside a match: when no release is known yet, when the build mismatches, or
        /// while Finishing.
        /// </summary>
        internal static bool Blocked => Enabled && !Playing && (Latest == null || Required || Finishing);

        internal static GameRelease Parse(string json)
        {
            if(string.IsNullOrEmpty(json)) return null;
            try
            {
                var update = JsonUtility.FromJson<GameRelease>(json);
                // Accepts only payloads for the expected service with a positive build and a
                // non-empty version. JSON that JsonUtility rejects with ArgumentException also
                // yields null.
                return update != null && update.service == "valrerex-unity" && update.requiredBuild > 0 && !string.IsNullOrEmpty(update.gameVersion)
                    ? update : null;
            }
            catch(ArgumentException) { return null; }
        }

        internal static bool Rejected(string json)
        {
            var update = Parse(json);
            // Only an UPDATE_REQUIRED response naming a different build replaces Latest. For
            // example, requiredBuild 34 is stored and returns true, while 33 returns false and
            // leaves Latest unchanged.
            if(update?.code != "UPDATE_REQUIRED" || update.requiredBuild == Build) return false;
            Latest = update;
            return true;
        }

        internal static void EnterMatch(RankedRoom room)
        {
            Playing = true;
            Finishing = false;
            // Playing is set even when disabled, so FinishMatch still pairs with it. The saved
            // room key is only touched when enabled, and a null room clears it.
            if(!Enabled) return;
            if(room != null) PlayerPrefs.SetString(RoomKey, room.code);
            else PlayerPrefs.DeleteKey(RoomKey);
            PlayerPrefs.Save();
        }
        internal static void FinishMatch()
        {
            if(!Playing) return;
            Playing = false;
            // Required already blocks on its own, so Finishing only needs to cover the case where
            // the build still matched.
            Finishing = Enabled && !Required;
            Recheck = true;
            // The room key survives when WarRoomCheck is enabled; otherwise the finished match's
            // room is forgotten.
            if(Enabled && !WarRoomCheck.Enabled) { PlayerPrefs.DeleteKey(RoomKey); PlayerPrefs.Save(); }
        }
        internal static void ReturnToMenu()
        {
            // Same state change as FinishMatch, but the stored room key is left in place.
            if(Playing) { Playing = false; Recheck = true; Finishing = Enabled && !Required; }
        }
    }

    static class MacInterface
    {
        static Material material;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Only a Metal device in linear colour space gets the custom material. Everywhere else
            // material stays null and every draw falls back to the stock GUI calls.
            if(SystemInfo.graphicsDeviceType != GraphicsDeviceType.Metal || QualitySettings.activeColorSpace != ColorSpace.Linear) return;
            var shader = Resources.Load<Shader>("MacInterface");
            if(!shader || !shader.isSupported) { Debug.LogError("Mac interface shader unavailable"); return; }
            // HideAndDontSave keeps the material out of the scene and unaffected by scene unloads.
            material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        internal static void DrawTexture(Rect r, Texture image, ScaleMode mode = ScaleMode.StretchToFill, bool alpha = true)
        {
            // Non-alpha draws also skip the material path.
            if(!material || !alpha) { GUI.DrawTexture(r, image, mode, alpha); return; }
            // Graphics.DrawTexture only renders during Repaint, and a missing image or an empty
            // rect would break the aspect division below.
            if(Event.current.type != EventType.Repaint || !image || r.width <= 0 || r.height <= 0) return;
            var uv = new Rect(0, 0, 1, 1);
            // Rect aspect divided by image aspect. A 200x100 rect over a 100x100 image gives 2,
            // meaning the rect is wider than the image.
            var aspect = r.width / r.height * image.height / image.width;
            if(mode == ScaleMode.ScaleToFit)
            {
                // ScaleToFit shrinks the rect and centres it. With aspect 2 and width 200, the
                // width becomes 100 and x moves right by 50.
                if(aspect > 1) { var w = r.width / aspect; r.x += (r.width - w) * 0.5f; r.width = w; }
                else { var h = r.height * aspect; r.y += (r.height - h) * 0.5f; r.height = h; }
            }
            else if(mode == ScaleMode.ScaleAndCrop)
            {
                // ScaleAndCrop keeps the rect and crops the texture instead. With aspect 2,
                // uv.height becomes 0.5 with uv.y at 0.25.
                if(aspect > 1) { uv.height = 1 / aspect; uv.y = (1 - uv.height) * 0.5f; }
                else { uv.width = aspect; uv.x = (1 - aspect) * 0.5f; }
            }
            DrawTextureWithTexCoords(r, image, uv);
        }

        internal static void DrawTextureWithTexCoords(Rect r, Texture image, Rect uv)
        {
            if(!material) { GUI.DrawTextureWithTexCoords(r, image, uv); return; }
            // GUI.color is passed as the tint so this path honours the same global colour as
            // GUI.DrawTextureWithTexCoords.
            if(Event.current.type == EventType.Repaint && image)
                Graphics.DrawTexture(r, image, uv, 0, 0, 0, 0, GUI.color, material, 0);
        }

        /// <summary>
        /// Still uses the stock call, but converts the tint to linear when the material exists, so
        /// colours match the other draws.
        /// </summary>
        internal static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alpha, float aspect, Color tint, float border, float radius)
            => GUI.DrawTexture(r, image, mode, alpha, aspect, material ? tint.linear : tint, border, radius);
    }

    sealed class AccountError : Exception { public readonly long Status; public AccountError(long status, string message) : base(message) { Status = status; } }

    // Workshop-only copy of the deck book.
    sealed class DeckWorkshop
    {
        internal readonly SavedDecks Book;
        internal readonly List<SavedDecks.Row> Rows;
        internal readonly Dictionary<string, SavedDecks.Edition> Editions;
        /// <summary>
        /// Index selects Current. Default and Active hold deck ids, and key caches the save key
        /// until the next edit.
        /// </summary>
        internal int Index; internal string Default, Active; string key;
        internal SavedDecks.Row Current => Rows[Index];
        internal bool Dirty { get; private set; }

        internal DeckWorkshop(SavedDecks book, int index)
        {
            Book = book;
            // ToDictionary throws if two editions share a variantId.
            Editions = book.Editions.ToDictionary(e => e.Card.variantId);
            // Each row gets its own card dictionary, so edits here leave the book's decks
            // untouched.
            Rows = book.Library.decks.Select(r => Copy(r, r.id, r.name)).ToList();
            // Clamps into the row range. With no rows this yields 0, and New then adds a blank
            // deck before Current is read.
            Index = Math.Max(0, Math.Min(index, Rows.Count - 1));
            Default = book.Library.default_id;
            Active = book.Library.active;
            if(Rows.Count == 0) { New(false); return; }
            // A missing default falls back to the selected deck, and a missing active deck falls
            // back to the default.
            if(!Rows.Any(r => r.id == Default)) Default = Current.id;
            if(!Rows.Any(r => r.id == Active)) Active = Default;
        }
        static SavedDecks.Row Copy(SavedDecks.Row src, string id, string name)
            => new SavedDecks.Row { id = id, name = name, cards = src?.cards == null ? new Dictionary<string, int>() : new Dictionary<string, int>(src.cards) };
        static int Copies(SavedDecks.Row r, string id) => r.cards.TryGetValue(id, out var v) ? v : 0;
        /// <summary>
        /// Counts copies across every row, the current deck included.
        /// </summary>
        int Committed(string id) => Rows.Sum(r => Copies(r, id));
        /// <summary>
        /// Owned minus Reserved minus committed, floored at zero. For example, owned 3, reserved 1
        /// and two copies in decks leaves 0. An id absent from Editions throws.
        /// </summary>
        internal int FreeOwned(string id) => Math.Max(0, Editions[id].Owned - Editions[id].Reserved - Committed(id));
        internal int Available(string id) => Book.Unlimited ? int.MaxValue : FreeOwned(id);
        internal int Total => Current.cards.Values.Sum();
        internal void Changed() { Dirty = true; key = null; }
        internal string AddIssue(SavedDecks.Edition e)
        {
            // Limits each deck to 40 cards and to three copies of one card name summed across all
            // its variants.
            if(Total >= 40) return "Deck is full";
            if(Current.cards.Where(p => Editions.TryGetValue(p.Key, out var v) && v.Card.name == e.Card.name).Sum(p => p.Value) >= Legalities.MaximumCopies) return "Three copies across finishes";
            return Available(e.Card.variantId) == 0 ? "No available copies" : null;
        }
        internal bool Adjust(string id, int delta)
        {
            int n = Copies(Current, id);
            // Only single steps are allowed. An add must pass AddIssue, and a removal needs at
            // least one copy present.
            if(delta == 1) { if(!Editions.TryGetValue(id, out var e) || AddIssue(e) != null) return false; }
            else if(delta != -1 || n <= 0) return false;
            // Dropping to zero removes the key, so decks never hold zero counts.
            if(n + delta == 0) Current.cards.Remove(id); else Current.cards[id] = n + delta;
            Changed(); return true;
        }
        internal string New(bool duplicate)
        {
            // Capacity is ignored when there are no rows, so the constructor can always create the
            // first deck.
            if(Rows.Count >= Book.Capacity && Rows.Count > 0) return "All deck slots are in use.";
            // A duplicate needs every card's full count still free, since the copy commits those
            // cards a second time.
            if(duplicate && !Book.Unlimited && Current.cards.Any(p => !Editions.ContainsKey(p.Key) || Available(p.Key) < p.Value))
                return "Duplicating this deck requires another available copy of each card.";
            var src = duplicate ? Current : null;
            // Names are cut to 35 characters before the suffix is appended.
            var name = duplicate ? src.name.Substring(0, Math.Min(35, src.name.Length)) + " (copy)" : "New deck";
            Rows.Add(Copy(src, Guid.NewGuid().ToString("N"), name));
            Index = Rows.Count - 1;
            // The first deck becomes both default and active.
            if(Rows.Count == 1) Default = Active = Current.id;
            Changed(); return null;
        }
        internal void Delete()
        {
            // The last remaining deck cannot be deleted.
            if(Rows.Count < 2) return;
            var id = Current.id;
            Rows.RemoveAt(Index);
            // Deleting the final row moves the selection back by one.
            Index = Math.Min(Index, Rows.Count - 1);
            if(Default == id) Default = Current.id;
            if(Active == id) Active = Default;
            Changed();
        }
        internal string Payload()
        {
            // The same key is returned until Changed clears it, so repeated calls without edits
            // share one key.
            key = key ?? Guid.NewGuid().ToString("N");
            return new SavedDecks.SaveRequest { key = key, revision = Book.Revision, decks = new SavedDecks.DeckList { active = Active, default_id = Default, decks = Rows.ToArray() } }.Json();
        }
    }

    /// <summary>
    /// Only fields marked DataMember are serialised; expires is left out.
    /// </summary>
    [DataContract]
    internal sealed class DailyBoard
    {
        [DataContract] internal sealed class DailyReward
        {
            [DataMember] public int cycleDay;
            /// <summary>
            /// Holds either a pack id string or a gold amount, and both labels branch on which it
            /// is.
            /// </summary>
            [DataMember] public object value;
            [DataMember] public bool claimed;
            [DataMember] public Delivery pack;
            public string ActionLabel => claimed ? (string.IsNullOrEmpty(pack?.name) ? "Claimed" : "Added to My Packs") : (value is string ? "Add to My Packs" : "Claim " + Label);
            /// <summary>
            /// Known pack ids map to display names, and any other id is shown as it stands.
            /// </summary>
            public string Label => value is string id ? (id == "age" ? "Age of Conquest" : id == "element" ? "Elemental Shift" : id == "cosmic" ? "Cosmic Convergence" : id) + " pack" : value + " gold";
            [DataContract] public sealed class Delivery { [DataMember] public string name; }
        }
        [DataContract] internal sealed class Challenge
        {
            [DataMember] public string id, name, description;
            [DataMember] public int target, gold;
            [DataMember] public double progress;
            [DataMember] public bool claimed, complete;
        }
        [DataMember] public string day;
        [DataMember] public long resetAt, serverNow;
        internal float expires;
        [DataMember] public DailyReward reward;
        [DataMember] public Challenge[] challenges;
    }
}
