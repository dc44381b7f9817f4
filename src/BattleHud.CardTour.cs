/*
 * Draws the tutorial screens as immediate-mode IMGUI, rebuilt every frame. DrawCardTour renders
 * the tour page chosen by d.Guide.lesson: card art with an optional spotlight, an animated diagram
 * for that page, the lesson text, a progress bar and navigation links. LessonPicture draws the
 * small illustrations, chosen by key, used during the guided battle. All animation runs from
 * Time.unscaledTime, so it keeps moving when the game's time scale is zero. The jewel puzzle on
 * the last page keeps its progress in found and retry, and ExplainAction turns selected battle
 * actions into a one-time coaching moment that DrawCoach shows until ResumeLesson clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Valrerex
{
    /// <summary>Draws the whole table as immediate-mode IMGUI — nothing is persistent geometry.</summary>
    public sealed partial class BattleHud : MonoBehaviour
    {
        /// <summary>
        /// Greedy word wrap: words join the current line until its measured width passes r.width,
        /// then the line is pushed and a new one starts. A single word wider than the box still
        /// gets a line of its own rather than being split.
        /// </summary>
        private void LessonText(Rect r, string text, int size = 19)
        {
            var f = PracticeOpening.MenuSerif;
            string line = "";
            var lines = new List<string>();
            foreach (string word in text.Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && PracticeOpening.MixedWidth(next, f, size) > r.width)
                { lines.Add(line); line = word; }
                else line = next;
            }
            // The last partial line is always pushed, so empty text yields one empty line.
            lines.Add(line);
            // Lines are stacked centred on r.center.y. Example: three lines at size 19 give lineH
            // of about 25.5, and their tops sit 1.5 and 0.5 line heights above the centre and 0.5
            // below it.
            float lineH = size * 1.34f;
            for (int i = 0; i < lines.Count; i++) Center(R(r.x, r.center.y + (i - lines.Count * .5f) * lineH, r.width, lineH), lines[i], size, Pale);
        }
        /// <summary>
        /// A text-styled button: the trim and label swap colours on hover, and an invisible button
        /// over the same rect reports the click.
        /// </summary>
        private bool GuideLink(Rect r, string text)
        {
            Trim(r, Hover(r) ? Pale : Gold);
            Center(r, text, 17, Hover(r) ? Amber : Pale);
            return GridKeys.Button(r, GUIContent.none, GUIStyle.none);
        }
        private static Rect Padded(Rect r, float x, float y)
        { return Rect.MinMaxRect(r.xMin - x, r.yMin - y, r.xMax + x, r.yMax + y); }
        private void Outline(Rect r, bool pulse = true)
        {
            // The blend factor swings between .03 and .67 at 4 radians per second, so the
            // highlight pulses toward white. With pulse false it stays plain Amber.
            Color c = pulse ? Color.Lerp(Amber, Color.white, .35f + .32f * Mathf.Sin(Time.unscaledTime * 4f)) : Amber;
            // A dark ring one pixel outside plus two coloured rings make a two-pixel outline that
            // reads on both light and dark art.
            Edge(R(r.x - 1, r.y - 1, r.width + 2, r.height + 2), Ink);
            Edge(r, c);
            Edge(R(r.x + 1, r.y + 1, r.width - 2, r.height - 2), c);
        }
        private void PortraitTile(Rect r, string name, Color team)
        {
            Fill(r, Color.Lerp(Ink, team, .48f));
            // A null name leaves a plain team-coloured tile, used for empty cells. Otherwise a
            // fixed region of the card art is drawn, inset 3 pixels.
            if (name != null) GUI.DrawTextureWithTexCoords(R(r.x + 3, r.y + 3, r.width - 6, r.height - 6), d.Art[name], R(.21f, .43f, .58f, .414f));
            Edge(r, team);
        }
        private void Drops(float x, float y, int total, int lit)
        {
            // The textures are built lazily and rebuilt if destroyed, since the bool cast on a
            // UnityEngine.Object is false for destroyed objects as well as null.
            if (!chargedDrop) chargedDrop = MakeManaDrop(true, false);
            if (!spentDrop) spentDrop = MakeManaDrop(false, false);
            // Drops sit 33 pixels apart, centred on x: with total 5 the centres are x-66, x-33, x,
            // x+33 and x+66. The first lit drops are charged and the rest spent.
            for (int i = 0; i < total; i++)
                GUI.DrawTexture(R(x + (i - (total - 1) * .5f) * 33f - 21f, y - 21f, 42f, 42f),
                    i < lit ? chargedDrop : spentDrop);
        }
        private void CardCrop(Rect dest, string name, Rect source)
        {
            // source is in card pixels (250 by 350, origin top-left), while texture coordinates
            // start bottom-left, hence 1 - yMax/350. Example: R(0, 281, 59, 59) maps to u 0, v
            // about .029, width .236 and height .169.
            GUI.DrawTextureWithTexCoords(dest, d.Art[name], R(source.x / 250f, 1f - source.yMax / 350f, source.width / 250f, source.height / 350f));
        }
        internal static int TourLength { get { return tourPages.Length; } }
        /// <summary>
        /// Jewels must be found in order. Any choice other than index found sets retry, a correct
        /// one advances found, and clicks after the last jewel change nothing.
        /// </summary>
        internal void FindJewel(int choice)
        {
            if (found >= jewels.Length) return;
            retry = choice != found;
            if (!retry) found++;
        }
        private void JewelExercise(Rect art, float cx, float cy)
        {
            // Jewel rects are in the same 250-wide card space, scaled to the drawn art width.
            float s = art.width / 250f;
            for (int i = 0; i < jewels.Length; i++)
            {
                var j = jewels[i];
                var r = R(art.x + j.x * s, art.y + j.y * s, j.width * s, j.height * s);
                // Outlines go on found jewels, on the hovered one, and after a miss on the next
                // expected one; only the next expected jewel pulses.
                if (i < found || Hover(r) || (retry && i == found)) Outline(r, i == found);
                if (GridKeys.Button(r, GUIContent.none, GUIStyle.none)) FindJewel(i);
                // Answer slots are 120 pixels apart, starting 168 left of cx. Each shows the
                // cropped jewel once found and a question mark before.
                float left = cx - 168f + 120 * i;
                if (i < found) CardCrop(R(left, cy - 55, 96, 96), "Soldier", j);
                else Center(R(left, cy - 55, 96, 96), "?", 38, Muted);
                Center(R(left - 10, cy + 46, 116, 30), jewelNames[i], 18, i < found ? Gold : Muted);
            }
            // A press inside the art that reaches this check while fewer than three are found also
            // sets retry, which makes the hint outline appear.
            if (Event.current.type == EventType.MouseDown && art.Contains(Event.current.mousePosition) && found < 3) retry = true;
            // The success text is chosen at found == 3, so jewelNames[found] is read only while
            // found is below that.
            LessonText(R(cx - 215, cy + 76, 430, 100),
                found == 3 ? "Exactly. Soldier costs 4 mana, hits for 5 and starts with 45 health."
                    : (retry ? "Try the highlighted jewel. " : "") + "Click the jewel on Soldier that shows " + jewelNames[found] + ".");
        }
        /// <summary>
        /// Renders one page from tourPages[g.lesson], whose tuple holds the title, art name,
        /// highlight rect in card pixels and body text. Back and Next only change g.lesson, so the
        /// new page is drawn on the next frame.
        /// </summary>
        private void DrawCardTour()
        {
            if (chapterPicker) { Chapters(); return; }
            var g = d.Guide;
            int i = g.lesson;
            var page = tourPages[i];
            // The background texture is loaded once and cached in lessonScene.
            if (!lessonScene) lessonScene = Resources.Load<Texture2D>("MainMenu/scene_tutorial");
            GUI.DrawTexture(R(0, 0, W, H), lessonScene, ScaleMode.ScaleAndCrop);
            // The art panel starts at left, and the text panel is centred at cx, 662 pixels to its
            // right.
            Fill(R(0, 0, W, H), new Color(0.014f, .026f, .048f, .68f)); float left = W / 2 - 466, top = H / 2 - 269, cx = left + 662; Rect art = R(left, top, 380f, 532f);
            GUI.DrawTexture(art, d.Art[page.Item2], ScaleMode.ScaleToFit);
            // A highlight rect of zero width means the page has no spotlight.
            if (page.Item3.width > 0)
            {
                var u = page.Item3;
                // 380/250 and 532/350 are both 1.52, so one scale maps card pixels onto the
                // ScaleToFit art on both axes.
                float sc = art.width / 250f;
                var r = R(left + sc * u.x, top + sc * u.y, sc * u.width, sc * u.height);
                // Four veil strips above, below, left and right of the highlight darken everything
                // except it.
                Fill(R(left, top, art.width, r.y - top), Veil); Fill(R(left, r.yMax, art.width, art.yMax - r.yMax), Veil);
                Fill(R(left, r.y, r.x - left, r.height), Veil); Fill(R(r.xMax, r.y, art.xMax - r.xMax, r.height), Veil);
                Outline(r);
            }
            Frame(R(cx - 270, top, 540f, 532f));
            Center(R(cx - 210, top + 26, 420, 34f), "I   ·   Know Your Cards     " + (i + 1) + " / " + TourLength, 15, Gold);
            Title(R(cx - 242, top + 67, 484, 46), page.Item1, 30);
            Rule(R(cx - 220, top + 119, 440, 14));
            float low = top + 220f;
            switch (i)
            {
                case 0:
                    // 14 by 7 is the 98-tile board with 49 blue tiles. Capturing cell (7,3) gives
                    // 50 blue and 48 red, which rounds to the 51% and 49% in the label.
                    for (int y = 0; y < Battle.Height; y++)
                        for (int x = 0; x < Battle.Width; x++)
                        {
                            bool captured = DemoAfter && x == 7 && y == 3;
                            Fill(R(cx - 112 + x * 16, low - 69 + y * 16, 14, 14), x < 7 | captured ? Blue : Red);
                        }
                    Center(R(cx - 190, low + 45, 380, 29), DemoAfter ? "51% blue     ·     49% red" : "50% blue     ·     50% red", 19, Pale);
                    break;
                case 5: Lane(cx, low, "Recruit", 1, true); break;
                case 1: case 3:
                    GUI.DrawTexture(R(cx - 158, low - 66, 78f, 109f), d.Art["Recruit"]);
                    GUI.DrawTexture(R(cx + 80, low - 66, 78f, 109f), d.Art[i == 1 ? "Expanding Dominion" : "Soldier"]);
                    Center(R(cx - 180, low + 43, 120, 27), i == 1 ? "Unit" : "Recruit", 18, Gold);
                    Center(R(cx + 60, low + 43, 120, 27), i == 1 ? "Spell" : "Soldier", 18, Gold);
                    if (i == 3)
                    {
                        TeamEmblems.Draw(R(cx - 34, low - 57, 68, 68), "Vanguard");
                        Center(R(cx - 80, low + 9, 160, 39), DemoAfter ? "Bonus active" : "1 Vanguard", 16, DemoAfter ? Amber : Pale);
                        // The Soldier card stays veiled until the after phase, so the bonus
                        // appears only once the pair is shown.
                        if (!DemoAfter) Fill(R(cx + 80, low - 66, 78f, 109f), Veil);
                    }
                    break;
                case 2:
                    CardCrop(R(cx - 174, low - 50, 80, 92), "Recruit", page.Item3);
                    // Five drops, with three left lit in the after phase to match the "3 left"
                    // label.
                    Drops(cx + 57, low - 9, 5, DemoAfter ? 3 : 5);
                    Center(R(cx - 50, low + 24, 214, 34), DemoAfter ? "3 left" : "5 to spend", 19, Gold);
                    break;
                case 4:
                    CardCrop(R(cx - 166, low - 64, 83f, 83f), "Recruit", R(0, 281, 59, 59));
                    CardCrop(R(cx + 83, low - 64, 83f, 83f), "Recruit", R(191, 281, 59, 59));
                    Center(R(cx - 185, low + 20, 120, 32), "Attack", 19, Gold);
                    Center(R(cx + 65, low + 20, 120, 32), "Health", 19, Gold);
                    Center(R(cx - 78, low - 45, 156, 36), "4 damage  ›", 19, Pale);
                    // An animated 4-damage hit: health goes from 30 to 26 in the after phase.
                    HealthBar(cx, low + 61, DemoAfter ? 26 : 30, 30, 140);
                    break;
                case 6: Reach(cx, low); break;
                case 7:
                    Center(R(cx - 200, low - 80, 400, 24), "Healer   ·   Ability", 17, Gold);
                    CardCrop(R(cx - 199, low - 39, 398f, 76f), "Healer", R(15, 243, 220, 42));
                    break;
                case 8: AreaDiagram(cx, low); break;
                case 9: JewelExercise(art, cx, low); break;
            }
            // The first page gets a shorter text box and smaller type to leave room for the
            // turn-count note below.
            LessonText(R(cx - 218, top + 298, 436, i == 0 ? 88 : 104), page.Item4, i == 0 ? 18 : 19);
            // There is one progress segment per page, each 392/TourLength wide with a 5-pixel gap.
            // Segments up to and including the current page are lit.
            for (int step = 0; step < TourLength; step++)
                Fill(R(cx - 196 + step * 392f / TourLength, top + 415, 392f / TourLength - 5, 3), step <= i ? Amber : Muted * .55f);
            if (i == 0) Center(R(cx - 215, top + 391, 430, 20), "Normally it’s 40 turns, 20 each. Today we’ll play 10.", 13, Gold);
            if (i > 0 && GuideLink(R(cx - 230, top + 447, 115, 44), "‹ Back")) g.lesson--;
            // On the last page the forward button stays hidden until JewelsComplete, so the tour
            // cannot be finished through it before the puzzle is solved.
            if (i != TourLength - 1 || JewelsComplete)
            {
                // On the last page this button calls d.FinishTour. Its label reads Return when the
                // tour is opened for review.
                if (BattleAction(R(cx - 101, top + 444, 202, 46), i == TourLength - 1 ? g.review ? "Return" : "To Battle" : "Next", true, true) || LessonAdvance())
                { if (i == TourLength - 1) d.FinishTour(); else g.lesson++; }
            }
            // Skip is shown everywhere except on a solved last page, where the main button already
            // does the same thing.
            if (i != TourLength - 1 || found < 3)
            {
                if (GuideLink(R(cx + 111, top + 447, 119, 44), g.review ? "Return" : "Skip to Battle")) d.FinishTour();
            }
            // Chapter picking is hidden in review mode. Choosing it makes the next frame draw
            // Chapters instead of a page.
            ReplayVoice(R(W - 190, 12f, 160, 44)); if (!g.review && GuideLink(R(W / 2 - 105, 5, 210, 44), "Choose Chapter")) chapterPicker = true;
            if (GuideLink(R(20f, 12f, 160, 44), "‹ Main Menu")) d.MainMenu(false);
        }
        /// <summary>
        /// A 3.6-second loop: false for the first 1.55 seconds (the before state) and true for the
        /// remaining 2.05 (the after state).
        /// </summary>
        private bool DemoAfter { get { return Mathf.Repeat(Time.unscaledTime, 3.6f) > 1.55f; } }
        private void HealthBar(float x, float y, int hp, int max, float width)
        {
            Rect r = R(x - width / 2, y - 13, width, 26f); Fill(r, Ink);
            // The fill is proportional to health: hp 26 of 30 fills about 87% of the width.
            Fill(R(r.x, y - 13, width * hp / max, 26f), new Color(.09f, .38f, .26f));
            Edge(r, Gold); Center(r, hp + " / " + max + " health", 16, Pale);
        }
        private void Reach(float x, float y)
        {
            // Filtering the 7 by 7 offsets to Manhattan distance 3 or less leaves a diamond of 25
            // cells, the reach of a range-3 unit.
            for (int ox = -3; ox <= 3; ox++) for (int oy = -3; oy <= 3; oy++)
                {
                    if (Mathf.Abs(ox) + Mathf.Abs(oy) > 3) continue;
                    var cell = R(x + 22 * ox - 10, y + 22 * oy - 10, 20f, 20f);
                    Fill(cell, new Color(.22f, .16f, .08f)); Edge(cell, Gold);
                    // Only the right arm is numbered 1 to 3, pointing at the enemy placed beyond
                    // it.
                    if (oy == 0 && ox > 0) Center(cell, ox.ToString(), 14, Pale);
                }
            PortraitTile(R(x - 17, y - 17, 34, 34), "Archer", Blue);
            // The enemy sits 89 pixels right, about four 22-pixel cells, one step past the
            // diamond's edge.
            PortraitTile(R(x + 89, y - 19, 38, 38), "Recruit", Red);
            Center(R(x + 75, y + 21, 110, 24), "4 steps away", 15, Pale);
            Center(R(x - 212, y - 16, 137, 32), "Range 3", 19, Gold);
        }
        private void Lane(float cx, float cy, string unit, int reach, bool walk)
        {
            // reach + 1 tiles at a 74-pixel pitch, centred on cx: with reach 1, left is cx - 74
            // and the tiles sit at cx - 74 and cx.
            float left = cx - (reach + 1) * 37; for (int step = 0; step <= reach; step++)
            {
                Rect r = R(left + step * 74, cy - 42f, 68f, 68f);
                // Without walk, the unit stands on the first tile and an enemy Recruit on the
                // last. With walk, the tiles are drawn empty and the moving unit is drawn
                // separately.
                PortraitTile(r, step == 0 && !walk ? unit : (step == reach && !walk ? "Recruit" : null), step == 0 ? Blue : Red);
                if (step > 0) Center(R(r.x, cy + 30, 68, 25), step.ToString(), 17, Gold);
            }
            if (walk)
            {
                // Over a 2.6-second loop, k stays 0 for .45 seconds, eases up to 1 by 1.45
                // seconds, then holds until the loop restarts.
                float k = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Repeat(Time.unscaledTime, 2.6f) - .45f));
                // Near the end of the move the destination tile is repainted blue to show the
                // capture.
                if (k > .95f) PortraitTile(R(left + 74, cy - 42, 68, 68), null, Blue);
                PortraitTile(R(left + k * 74, cy - 42, 68, 68), unit, Blue);
            }
        }
        /// <summary>
        /// Shows a 3 by 3 area before and after an area spell. With no target it draws a fixed
        /// demo; given a board tile, it reads the live match around that tile.
        /// </summary>
        private void AreaDiagram(float cx, float cy, int target = -1)
        {
            // The after state starts 1.6 seconds into a 3.4-second loop.
            bool after = Mathf.Repeat(Time.unscaledTime, 3.4f) > 1.6f;
            for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                {
                    bool center = ox == 0 && oy == 0, right = ox == 1 && oy == 0;
                    // In the demo, Soldier sits in the centre with an enemy Recruit to its right.
                    // The left column is always blue, and after the spell every cell turns blue
                    // except the occupied right one.
                    if (target >= 0)
                    {
                        // Rows are 14 tiles wide, and a row drawn above the centre (oy = -1) maps
                        // to tile + 14.
                        int tile = target - oy * Battle.Width + ox;
                        var occupant = d.Match.At(tile);
                        // Tiles owned by player 0 are blue. In the after phase empty tiles also
                        // turn blue, while occupied enemy tiles stay red.
                        bool blue = d.Match.Owner[tile] == 0 || (after && occupant == null);
                        var r = R(cx + ox * 46 - 21, cy + oy * 46 - 21, 42, 42);
                        PortraitTile(r, occupant?.Card.name, blue ? Blue : Red);
                        if (center) Outline(r, false);
                    }
                    else PortraitTile(R(cx + ox * 46 - 21, cy + oy * 46 - 21, 42, 42),
                        center ? "Soldier" : right ? "Recruit" : null, center || ox < 0 || (after && !right) ? Blue : Red);
                }
            Center(R(cx - 211, cy - 26, 130, 52), after ? "After spell" : "Before spell", 17, Gold);
            // This label explains the occupied cell that stays red after the spell.
            Center(R(cx + 77, cy - 26, 131, 52), "Protected", 16, Red);
        }
        /// <summary>
        /// Draws the in-battle lesson picture for key; a key with no case draws nothing.
        /// </summary>
        private void LessonPicture(string key, float cx, float cy)
        {
            void Text(string value, Color color) { Center(R(cx - 225, cy + 39, 450, 30), value, 17, color); }
            void Card(string name, float offset)
            {
                GUI.DrawTexture(R(cx + offset - 40, cy - 67, 80, 112), d.Art[name]);
            }
            switch (key)
            {
                case "board":
                    for (int row = 0; row < Battle.Height; row++) for (int col = 0; col < Battle.Width; col++)
                            Fill(R(cx - 105 + col * 15, cy - 65 + row * 15, 13, 13), col < 7 ? Blue : Red);
                    Text("You     50%     ·     50%     Rival", Pale);
                    break;
                // Reads the first five cards of player 0's hand, so that hand must hold at least
                // five.
                case "hand": for (int i = 0; i < 5; i++) Card(d.Match.Hands[0][i].name, (i - 2) * 86); break;
                case "bank": Drops(cx, cy - 12, 5, 3); Text("5 starting mana     −     2 spent     =     3 saved", Blue); break;
                case "income": Drops(cx, cy - 12, 10, 5); Text("3 saved     +     2 gained     =     5 available", Blue); break;
                case "trait":
                // The trait and pair lessons share one picture.
                case "pair":
                    Card("Recruit", -130); Card("Soldier", 130);
                    TeamEmblems.Draw(R(cx - 42, cy - 51, 84, 84), "Vanguard");
                    Text("2 Vanguard     ·     Recruit health   30  ›  33", Gold); break;
                case "clash":
                    PortraitTile(R(cx - 92, cy - 48, 80, 80), "Recruit", Blue); PortraitTile(R(cx + 12, cy - 48, 80, 80), "Recruit", Red);
                    Text("Your Recruit     19 / 33 health", Blue); break;
                case "heal":
                    PortraitTile(R(cx - 143, cy - 49, 80, 80), "Healer", Blue);
                    Center(R(cx - 56, cy - 38, 112, 54), "+10", 31, new Color(.46f, .92f, .62f));
                    PortraitTile(R(cx + 63, cy - 49, 80, 80), "Recruit", Blue);
                    Text("Healing range     2 tiles", Pale); break;
                case "range": Reach(cx, cy); break;
                case "turns":
                    for (int i = 0; i < 10; i++)
                    {
                        var r = R(cx - 200 + i * 40, cy - 28, 36, 36);
                        Edge(r, i % 2 == 0 ? Blue : Red);
                        Center(r, (i + 1).ToString(), 19, i % 2 == 0 ? Blue : Red);
                    }
                    Text("Blue starts     ·     Red finishes", Pale); break;
                case "deck":
                    GUI.DrawTexture(R(cx - 126, cy - 55, 67f, 94f), cardBack);
                    Center(R(cx - 50, cy - 32, 80, 46), "Draw  ›", 19, Amber); Card("Recruit", 83);
                    Text("35 left in the deck     ·     5 in your hand", Pale); break;
                case "deploy": Lane(cx, cy, "Recruit", 1, true); break;
                case "end": Center(R(cx - 228, cy - 47, 456, 44), "Play cards    ›    End Turn", 24, Amber); Text("From turn 2     ·     Move, then fight", Pale); break;
                case "puzzle": Card("Expanding Dominion", -131); Drops(cx + 52, cy - 11, 4, 3); Text("3 available     ·     4 needed", Pale); break;
                case "gain":
                    // Percentages are of the 98 board tiles: 50 tiles show as 51%.
                    int before = d.Guide.tilesBeforeSpell, after = d.Match.BlueTiles;
                    Center(R(cx - 221, cy - 40, 442, 62), Mathf.RoundToInt(100f * before / Battle.Area) + "%    ›    " + Mathf.RoundToInt(100f * after / Battle.Area) + "%", 32, Blue);
                    // Red is 100 minus the rounded blue figure, so the two always sum to 100.
                    Text("Blue territory     ·     " + (100 - Mathf.RoundToInt(100f * after / Battle.Area)) + "% red", Pale); break;
                case "fury": Card("Potion of Fury", -140); Card("Recruit", 140); Center(R(cx - 95, cy - 34, 190, 48), "4   ›   34", 27, Amber); Text("Attack this turn", Pale); break;
                case "score":
                    int blue = d.Match.BlueTiles;
                    Fill(R(cx - 196, cy - 14, 392, 13), Red);
                    // Blue covers the red bar in proportion to the tiles held: 49 of 98 covers
                    // half of the 392 pixels.
                    Fill(R(cx - 196, cy - 14, 392f * blue / Battle.Area, 13), Blue);
                    Center(R(cx - 196, cy - 60, 150, 40), Mathf.RoundToInt(100f * blue / Battle.Area) + "% blue", 23, Blue);
                    Center(R(cx + 46, cy - 60, 150, 40), (100 - Mathf.RoundToInt(100f * blue / Battle.Area)) + "% red", 23, Red);
                    Text("Control more than half to win the count", Pale); break;
                case "trade": Card("Recycling", -161); Card("Shieldbearer", -67); Center(R(cx - 18, cy - 34, 50, 50), "›", 30, Gold); Drops(cx + 94, cy - 9, 2, 2); Text("3 saved     +     2 gained     =     5 mana", Blue); break;
                // The diagram centres on the tile of the next scripted step, so d.Guide.index + 1
                // must be a valid step.
                case "area": AreaDiagram(cx, cy, FirstBattle.Steps[d.Guide.index + 1].tile); break;
                case "handLimit":
                    for (int i = 0; i < 8; i++) GUI.DrawTexture(R(cx - 179 + i * 45, cy - 44, 43, 60), cardBack);
                    Text("Keep up to 8     ·     Start with 40 in your deck", Pale); break;
            }
        }
        /// <summary>
        /// Counts the distinct coaching moments shown so far.
        /// </summary>
        internal int MomentCount { get { return seenMoments.Count; } }
        /// <summary>
        /// A moment is pending while its title is set.
        /// </summary>
        internal bool Coaching { get { return moment != null; } }
        internal void ResumeLesson() { moment = null; }
        /// <summary>
        /// Maps a battle action to a scripted coaching moment by presented turn, action kind and
        /// card name. It returns early while a moment is showing or when the action has no actor,
        /// so an action during coaching is dropped, not queued.
        /// </summary>
        internal void ExplainAction(BattleAction e)
        {
            if (Coaching || e.Actor == null) return;
            int turn = d.PresentedTurn;
            string title = null, detail = null;
            if (turn == 3 && e.Actor.Card.name == "Recruit")
            {
                if (e.Kind == ActionKind.Move) { title = "Movement"; detail = "Recruit moved 1 tile on his own. You’ll never need to move him yourself."; }
                if (e.Kind == ActionKind.Capture) { title = "Territory captured"; detail = "When your units step onto red tiles, they turn blue. Look at the bar at the top. You now control 51% of the battlefield!"; }
                if (e.Kind == ActionKind.Attack) { title = "Your first hit"; detail = "Recruit attacked on his own. He dealt 4 damage, bringing the enemy from 30 health down to 26. Now it’s Red’s turn."; }
            }
            // This fires only for the attack on Recruit whose Value is 19.
            if (turn == 4 && e.Kind == ActionKind.Attack && e.Target?.Card.name == "Recruit" && e.Value == 19) { title = "Red fights back"; detail = "Both enemy units attacked Recruit. He has 19 health left. You can see it right above him."; }
            if (turn == 5 && e.Kind == ActionKind.Heal && e.Actor.Card.name == "Healer") { title = "Healing   ·   19  ›  29"; detail = "Healer’s ability restored 10 health to Recruit. Let’s see what happens on Red’s turn."; }
            if (turn == 7 && e.Kind == ActionKind.Attack && e.Actor.Card.name == "Archer") { title = "A ranged hit"; detail = "Archer hit an enemy 3 tiles away from behind your front line. The enemy survived, so it still holds its tile."; }
            // Add reports false when the title was already recorded, so each moment is shown at
            // most once.
            if (title == null || !seenMoments.Add(title)) return;
            // Moments are numbered 1 to 6. Turn 3 gives 1 for a move, 2 for a capture and 3 for an
            // attack; turns 4 and 5 give 4 and 5, and any other turn, here the turn-7 archer hit,
            // gives 6.
            momentNumber = turn == 3 ? (e.Kind == ActionKind.Move ? 1 : (e.Kind == ActionKind.Capture ? 2 : 3)) : (turn == 4 ? 4 : (turn == 5 ? 5 : 6));
            // Setting moment turns Coaching on, and momentTile records where the action landed so
            // DrawCoach can mark it.
            moment = title; explanation = detail; momentTile = e.To;
        }
        private void DrawCoach()
        {
            MarkTile(momentTile);
            // The panel is 144 pixels tall, placed 8 pixels above the bottom edge.
            float cx = W / 2f; Rect card = R(cx - 317, H - 152f, 634, 144); FieldPanel(card); Edge(card, Gold);
            Title(R(cx - 296, card.y + 6, 592, 32), moment, 21); LessonText(R(cx - 290, card.y + 37, 580, 54), explanation, 17);
            // Settings only raises the menu flag, so the moment stays pending.
            if (GuideLink(R(cx + 130, card.y + 96, 140, 40), "Settings")) menu = true;
            ReplayVoice(R(cx - 276, card.y + 96, 160, 40));
            // Continue or LessonAdvance clears the moment, which ends Coaching.
            if (BattleAction(R(cx - 90, card.y + 96, 180, 40), "Continue", true, true) || LessonAdvance()) ResumeLesson();
        }
    }
}
