// Interim stand-in of the game's own PracticeOpening (src/PracticeOpening*.cs, left out until the menu compiles): the statics the battle scene, the account session, the settings and the checks read; delete this file when PracticeOpening*.cs compile.
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        // What the menu hands the next battle and the battle hands back to the menu.
        internal static Card[] PracticeDeck;
        internal static PracticeTicket PracticeStart;
        internal static bool PlayAgain, CampaignWon, ReturnToFriends, ReturnToRanked;
        internal static string practiceBackDeck, pendingProfile, CampaignReturn;
        internal static string LastSupportContext = "", SupportOwner = "";
        internal static string RivalField = "classic";
        internal static PracticeDifficulty Difficulty = PracticeDifficulty.Normal;
        internal static int PracticeLevel => new[] { 0, 3, 5, 6 }[(int)Difficulty];
        /// <summary>Without the menu no campaign rival is chosen.</summary>
        internal static Rival CurrentRival => null;
        internal static string PracticeOpponent => (CurrentRival?.opponent ?? "Practice") + " · " + Difficulty;
        internal static CommanderDisplay PracticeIdentity => new CommanderDisplay { title = PracticeOpponent };
        internal string ExitWarning => "";

        /// <summary>The side the menu's coin toss gave the first turn, taken once; 0 (the player) without a toss.</summary>
        static int starter;
        internal static int TakeStarter() { int side = starter; starter = 0; return side; }

        /// <summary>The deck as the practice ticket request sends it: variant counts under "cards".</summary>
        internal static string DeckPayload(Card[] cards) =>
            "{\"cards\":{" + string.Join(",", cards.GroupBy(c => string.IsNullOrEmpty(c.variantId) ? c.name : c.variantId).Select(g => "\"" + g.Key + "\":" + g.Count())) + "}}";

        internal static Card[] CosmicCards() => JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Cosmic").text).cards;

        internal static string EditionArtKey(Card card)
        {
            if (card.setName != "Cosmic Convergence" || string.IsNullOrEmpty(card.variantId)) return card.variantId;
            int marker = card.variantId.IndexOf("__", StringComparison.Ordinal);
            return marker >= 0 ? card.name + card.variantId.Substring(marker) : card.name;
        }

        static Font menuSerif;
        internal static Font MenuSerif => menuSerif ? menuSerif : menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24);

        static GUIStyle Letter(int size, Font font, TextAnchor align) => new GUIStyle(GUI.skin.label) { font = font, fontSize = size, alignment = align };
        internal static float MixedWidth(string value, Font font, int size) => Letter(size, font, TextAnchor.MiddleLeft).CalcSize(new GUIContent(value)).x;

        /// <summary>Draws on Repaint, one size smaller at a time down to 12 until the text fits.</summary>
        internal static void NumberedCaption(Rect r, string value, int size, Color color, TextAnchor align, Font font, bool shadow = true)
        {
            if (Event.current.type != EventType.Repaint) return;
            while (size > 12 && MixedWidth(value, font, size) > r.width) size--;
            var style = Letter(size, font, align);
            style.normal.textColor = color;
            GUI.Label(r, value, style);
        }

        internal static void DeckScrollRail(Rect view, float content, float offset)
        {
            if (content <= view.height) return;
            float h = Mathf.Max(18f, view.height * view.height / content);
            float y = view.y + (view.height - h) * Mathf.Clamp01(offset / (content - view.height));
            GUI.DrawTexture(new Rect(view.xMax - 11f, y, 6f, h), Texture2D.whiteTexture);
        }

        /// <summary>No social hub runs without the menu, so there is no alert to show.</summary>
        internal static Task<string> MatchPresence(AccountSession session) => Task.FromResult("");

        /// <summary>The inspector's card page: name, cost, kind and stats, whose card it is.</summary>
        internal static void BattleDetails(Rect panel, Card card, Font heading, Fighter unit, int cost, Battle battle)
        {
            string footer = unit == null ? "Your Hand" : unit.Side == 0 ? "Your Unit" : "Opponent’s Unit";
            string stats = card.IsSpell ? "Spell" : "ATK " + (unit?.Attack ?? card.attack) + "   ·   HP " + (unit?.HP ?? card.hp) + "   ·   Range " + card.range;
            GUI.Label(new Rect(panel.x + 24, panel.y + 24, panel.width - 48, 40), card.name, Letter(28, heading, TextAnchor.MiddleCenter));
            GUI.Label(new Rect(panel.x + 24, panel.y + 70, panel.width - 48, 30), cost + " Mana   ·   " + stats, Letter(16, MenuSerif, TextAnchor.MiddleCenter));
            GUI.Label(new Rect(panel.x + 24, panel.y + 110, panel.width - 48, panel.height - 180), card.rulesText ?? "", Letter(15, MenuSerif, TextAnchor.UpperLeft));
            GUI.Label(new Rect(panel.x + 24, panel.yMax - 50, panel.width - 48, 30), footer, Letter(16, MenuSerif, TextAnchor.MiddleCenter));
        }

        [Serializable]
        internal sealed class Rival
        {
            public string id, name, opponent;
            public string[] names, variants;
            internal Card[] Expand(Card[] roster)
            {
                var byName = roster.ToDictionary(c => c.name);
                return names.Select((n, i) => { var copy = byName[n].Copy(); copy.variantId = variants[i]; return copy; }).ToArray();
            }
        }
    }
}
