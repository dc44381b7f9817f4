/*
 * Draws the battle HUD with Unity's immediate-mode GUI in a space W by H units, where Measure
 * picks a scale that fits 1024 by 720 to the tighter screen axis and ScreenToHud maps screen
 * points into it. Bind must run first: it stores the director, resolves card backs, loads textures
 * and measures, and OnGUI draws nothing until it has. Update polls presence on a timer, advances
 * narration and expires floating health and ability notices. OnGUI either paints the HUD once into
 * a PNG or draws it live with any presence alert on top. The tutorial screens set flags such as
 * menu, chapterPicker and editions that decide what later frames draw.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    // The HUD draws in a 1024x720 reference space, then scales to fit the screen.
    public sealed partial class BattleHud : MonoBehaviour
    {
        /// <summary>
        /// Draws the current tutorial step in one of two forms: a full lesson card while the guide
        /// is reading, or, during play, a banner with highlights on the hand card, turn button or
        /// board tiles the step wants. It returns at once when there is no current step.
        /// </summary>
        private void DrawGuide()
        {
            var guide = d.Guide;
            var step = guide.Current;
            if (step == null) return;
            if (guide.Reading)
            {
                // Each illustration key picks a HUD region to spotlight; an unknown key yields
                // Rect.zero, which the width test below treats as no spotlight, so the whole
                // screen is veiled.
                Rect focus = step.illustration == "turns" ? R(196, 1, 203, 62) :
                    step.illustration == "deck" ? R(3, TrayTop + 6f, 104, 147) :
                    step.illustration == "end" ? Padded(TurnActionBounds, 4, 4) :
                    step.illustration is "board" or "score" or "gain" ? Rect.MinMaxRect(TerritoryBounds.xMin - 9, 1, TerritoryBounds.xMax + 9, TerritoryBounds.yMax + 6) :
                    step.illustration is "bank" or "income" ? Padded(ManaBounds, 8, 5) :
                    step.illustration is "hand" or "handLimit" ? Padded(HandBounds, 9, 4) :
                    step.illustration == "trait" ? Padded(TraitRow(0, 0), 4, 2) : Rect.zero;
                if (focus.width > 0)
                {
                    // Four veil strips cover above, below, left and right of the focus and leave
                    // it undimmed; for the turns focus at (196, 1, 203, 62) the top strip is 1
                    // unit tall and the bottom one starts at y 63.
                    Fill(R(0, 0, W, focus.y), Veil);
                    Fill(R(0, focus.yMax, W, H - focus.yMax), Veil);
                    Fill(R(0, focus.y, focus.x, focus.height), Veil);
                    Fill(R(focus.xMax, focus.y, W - focus.xMax, focus.height), Veil);
                    Outline(focus, true);
                }
                else Fill(R(0, 0, W, H), Veil);
                // The 426-unit lesson frame is centred by starting 213 above the middle.
                float cx = W / 2f, ty = H / 2f - 213;
                // The large lesson is clamped above a focus in the tray.
                if (focus.y >= TrayTop - 1) ty = Mathf.Min(ty, focus.y - 426 - 16);
                Frame(R(cx - 293, ty, 586, 426));
                Center(R(cx - 245, ty + 17, 490, 21), guide.Chapter + "   ·   " + guide.ChapterTitle, 15, Pale);
                Title(R(cx - 254, ty + 37, 508, 38), step.title, 26);
                Rule(R(cx - 225, ty + 75, 450, 14));
                LessonPicture(step.illustration, cx, ty + 165);
                LessonText(R(cx - 244, ty + 242, 488, 96), step.body, 19);
                // Both the Continue button and LessonAdvance lead to the same guide.Continue call.
                if (BattleAction(R(cx - 99, ty + 350, 198, 46), "Continue", true) || LessonAdvance()) guide.Continue();
                ReplayVoice(R(cx - 251, ty + 351, 140, 42));
                // Settings opens the pause menu through menu; this frame still returns straight
                // after.
                if (GuideLink(R(cx + 111, ty + 351, 140, 42), "Settings")) menu = true;
                return;
            }
            // Needed names the hand card the step still waits for, or null when no card is
            // required.
            string needed = guide.Needed(d);
            string guidance = step.body;
            // For Recycling the card is left unnamed and unmarked until the player asks for the
            // hint, so the step becomes a search.
            bool recycling = needed == "Recycling" && !guide.showHint;
            if (recycling) guidance = "Which card gives you mana? Click it when you find it.";
            else if (needed != null)
            {
                // Only the first hand is searched, and the index is checked against handRects
                // because there may be fewer rects than cards.
                int index = d.Match.Hands[0].FindIndex(card => card.name == needed);
                if (index >= 0 && index < handRects.Length)
                {
                    Rect target = handRects[index];
                    Outline(R(target.x - 4, target.y - 4, target.width + 8, target.height + 8), true);
                }
                guidance = needed == "Shieldbearer" ? "Click Shieldbearer. You’ll give up that card to pay for Recycling."
                    : "Click " + needed + " in your hand.";
            }
            else if (guide.CanEnd || d.UsesPlayCard)
            {
                Outline(Padded(TurnActionBounds, 4, 4), true);
                if (d.UsesPlayCard) guidance = "Click Play Card to discard Shieldbearer and gain 2 mana.";
            }
            else
            {
                // The board is read as 98 tiles in rows of 14, column = index mod 14 and row =
                // index div 14, with Manhattan distance; tile 30 (row 2, column 2) to tile 47 (row
                // 3, column 5) is 1 + 3 = 4, outside the Archer's range of 3.
                for (int other = 0; other < Battle.Area; other++)
                {
                    int distance = Mathf.Abs(other % Battle.Width - step.tile % Battle.Width) + Mathf.Abs(other / Battle.Width - step.tile / Battle.Width);
                    // Recruit marks every empty tile with owner 0, Archer every tile within three
                    // steps except the target, and Expanding Dominion the empty adjacent tiles
                    // with owner 1.
                    if (step.card == "Recruit" && d.Match.Owner[other] == 0 && d.Match.At(other) == null) MarkTile(other, Blue, false);
                    if (step.card == "Archer" && distance > 0 && distance <= 3) MarkTile(other, Blue, false);
                    if (step.card == "Expanding Dominion" && Battle.AdjacentTiles(step.tile).Contains(other) && d.Match.Owner[other] == 1 && d.Match.At(other) == null) MarkTile(other, Amber, false);
                }
                // The step's own tile gets the amber outline and arrow, drawn after the hints so
                // it sits on top.
                MarkTile(step.tile);
            }
            var banner = GuideBanner;
            FieldPanel(banner);
            Edge(banner, Gold);
            ReplayVoice(R(banner.x + 5, banner.y, 122, 30));
            if (recycling && BattleAction(R(banner.xMax - 118, banner.y, 110, 30), "Show Hint", true, false)) guide.showHint = true;
            // The title reads the search prompt while recycling, the step title for an End step,
            // and the card name otherwise.
            string titleBar = recycling ? "Find more mana" : step.kind == FirstBattle.Kind.End ? step.title : step.card;
            Center(R(banner.x + 8, banner.y + 5, banner.width - 16, 25), guide.ChapterTitle + "     ·     " + titleBar, 17, Amber);
            // A timed hint replaces the guidance only while it belongs to this step, has not
            // expired and no card is selected.
            Center(R(banner.x + 10, banner.y + 29, banner.width - 20, 29), guide.index == hintStep && Time.unscaledTime < hintUntil && d.Selected < 0 ? hint : guidance, 16, Pale);
            // The progress bar spans the completed fraction of all steps; at index 4 of 20 steps
            // it covers (4 + 1) / 20, a quarter of the banner.
            Fill(R(banner.x, banner.yMax - 3, banner.width * (guide.index + 1) / FirstBattle.Steps.Length, 3), Amber);
        }

        /// <summary>
        /// The one-argument form is the target style: amber with an arrow.
        /// </summary>
        private void MarkTile(int tile) => MarkTile(tile, Amber, true);
        /// <summary>
        /// Outlines a board tile by projecting its four corners through the arena camera into HUD
        /// units and drawing each edge as a rotated bar.
        /// </summary>
        private void MarkTile(int tile, Color tint, bool arrow)
        {
            Vector3 world = Arena.Point(tile);
            // Corners run 0 (−x, −z), 1 (+x, −z), 2 (+x, +z), 3 (−x, +z), each 0.47 from the tile
            // centre and lifted 0.03, so consecutive indices trace the outline in order.
            Vector2 Corner(int i) =>
                ScreenToHud(d.Arena.View.WorldToScreenPoint(world + new Vector3(i == 0 || i == 3 ? -.47f : .47f, .03f, i < 2 ? -.47f : .47f)));
            // The matrix is saved so each edge's rotation is layered on the scaling already in
            // force and then undone.
            Matrix4x4 earlier = GUI.matrix;
            for (int k = 0; k < 4; k++)
            {
                Vector2 from = Corner(k);
                Vector2 delta = Corner((k + 1) % 4) - from;
                // Rotating about the start corner by the edge's angle lets a horizontal Fill along
                // local x follow the projected edge at any slant.
                GUI.matrix = earlier * Matrix4x4.TRS(new Vector3(from.x, from.y, 0),
                    Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg), Vector3.one);
                // The arrow style lays a dark 6-unit bar under a 4-unit amber one, both extended
                // past the corners to close the joins; hint outlines are one 2-unit line.
                if (arrow) { Fill(R(-2, -3, delta.magnitude + 4, 6), Ink); Fill(R(-1, -2, delta.magnitude + 2, 4), Amber); }
                else Fill(R(0, -1, delta.magnitude, 2), tint);
                GUI.matrix = earlier;
            }
            if (!arrow) return;
            Vector2 middle = ScreenToHud(d.Arena.View.WorldToScreenPoint(world));
            // The arrow floats higher over an occupied tile, 84 units above the centre instead of
            // 41, and bobs by up to 3 units.
            float arrowY = middle.y - (d.Match.At(tile) == null ? 41 : 84) + 3 * Mathf.Sin(Time.unscaledTime * 4);
            // Eleven 1.5-unit rows, each 2 units narrower and 1 lower, form a downward triangle
            // from 22 wide to 2 at the tip.
            for (int i = 0; i < 11; i++) Fill(R(middle.x - 11 + i, arrowY + i, 22 - 2 * i, 1.5f), Amber);
        }

        /// <summary>
        /// Draws the chapter list; picking a chapter starts a fresh guided match there, and Back
        /// clears chapterPicker.
        /// </summary>
        private void Chapters()
        {
            float x = W / 2f, y = H / 2f - 220;
            Fill(R(0, 0, W, H), Veil);
            Frame(R(x - 253, y, 506, 440));
            Title(R(x - 224, y + 26, 448, 44), "Tutorial Chapters", 26);
            Center(R(x - 226, y + 77, 452, 31), "Choosing a chapter starts a new guided match there.", 16, Pale);
            for (int chapter = 1; chapter <= 5; chapter++)
            {
                // Rows are 41 tall on a 49-unit pitch, so chapter 3 starts 217 below the frame
                // top.
                Rect row = R(x - 180, y + 119 + 49 * (chapter - 1), 360, 41);
                Edge(row, Hover(row) ? Amber : Muted);
                if (GuideLink(row, chapter + "     " + FirstBattle.ChapterName(chapter))) BattleDirector.StartTutorial(chapter);
            }
            if (GuideLink(R(x - 102, y + 371, 204, 40), "Back")) chapterPicker = false;
        }

        /// <summary>
        /// Draws the tutorial pause menu, or the chapter list in its place while chapterPicker is
        /// set.
        /// </summary>
        private void DrawGuideMenu()
        {
            if (chapterPicker) { Chapters(); return; }
            Fill(R(0, 0, W, H), Veil);
            float cx = W / 2f, y = H / 2f - 206;
            Frame(R(cx - 221, y, 442, 412));
            Title(R(cx - 190, y + 30, 380, 40), "Tutorial", 28);
            Rule(R(cx - 165, y + 75, 330, 12));
            Center(R(cx - 193, y + 98, 386, 28), "Right-drag to orbit. Scroll to zoom.", 16, Pale);
            Center(R(cx - 193, y + 126, 386, 28), "Middle-click to reset the camera.", 16, Pale);
            if (BattleAction(R(cx - 98, y + 175, 196, 44), "Resume", true)) menu = false;
            // Card review is offered only while Busy is false; starting it closes the menu, resets
            // found and retry, and puts the guide into review from lesson 0.
            if (!d.Busy && GuideLink(R(cx - 140, y + 231, 280, 38), "Review Card Guide"))
            {
                found = 0; retry = false; menu = false;
                d.Guide.review = true; d.Guide.lesson = 0; d.Guide.tour = true;
            }
            if (GuideLink(R(cx - 140, y + 273, 280, 38), "Restart or Choose Chapter")) chapterPicker = true;
            if (GuideLink(R(cx - 140, y + 315, 280, 38), "Leave for Main Menu")) d.MainMenu(false);
        }

        // The editions guide shows the Archmage four times, changing only the
        // edition treatment.
        private void EditionGuide()
        {
            float cx = W / 2f, y = H / 2f - 237;
            Frame(R(cx - 457, y, 914, 474));
            Title(R(cx - 381, y + 25, 762, 41), "One card, four looks", 27);
            // The four sample cards are built once and reused on later frames; they share a name
            // and differ only in variantId.
            samples ??= new[] { new Card { name = "Aldous the Archmage" }, new Card { name = "Aldous the Archmage", variantId = "Archmage__holo" }, new Card { name = "Aldous the Archmage", variantId = "Archmage__fullart" }, new Card { name = "Aldous the Archmage", variantId = "Archmage__secret" } };
            string[] labels = { "Standard", "Holographic", "Full Art", "Secret Rare" };
            for (int i = 0; i < 4; i++)
            {
                // Cards are 176 wide on a 196 pitch, so the row spans 764 units starting 382 left
                // of centre.
                float x = cx - 382 + 196 * i;
                DrawFace(R(x, y + 77, 176, 246), samples[i]);
                Center(R(x, y + 328, 176, 29), labels[i], 18, Gold);
            }
            LessonText(R(cx - 371, y + 355, 742, 46), "Rarity tells you how uncommon a collectible is. A finish changes how it looks. These versions of Aldous have the same cost, stats and ability.", 17);
            ReplayVoice(R(cx - 312, y + 406, 160, 42));
            if (BattleAction(R(cx - 90, y + 406, 180, 42), "Back", true)) editions = false;
        }

        // Completing training offers the main menu, a replay, the card editions
        // or a Practice battle.
        private void TutorialComplete()
        {
            // When the session marks the end of training, a short screen replaces the whole
            // completion menu; its button reads Continue once progress is saved and Main Menu
            // before, and both call MainMenu(false).
            if (AccountSession.TrainingEnd)
            {
                float cx = W / 2f - 271, ty = H / 2f - 122;
                Frame(R(cx, ty, 542, 244));
                Title(R(cx + 12, ty + 24, 518, 46), "Training Complete", 27);
                LessonText(R(cx + 42, ty + 85, 458, 60), AccountSession.TrainingSaved
                    ? "Your first army is waiting. Choose a starter deck to keep."
                    : "Saving your progress. You can return to the menu and continue there.", 18);
                if (BattleAction(R(cx + 90, ty + 163, 362, 48),
                    AccountSession.TrainingSaved ? "Continue" : "Main Menu", true)) d.MainMenu(false);
                return;
            }
            // The chapter list, then the editions guide, take over the screen ahead of the
            // summary.
            if (chapterPicker) { Chapters(); return; }
            if (editions) { EditionGuide(); return; }
            float x = W / 2f, y = H / 2f - 160;
            Frame(R(x - 271, y, 542, 320));
            Title(R(x - 242, y + 25, 484, 44), "Training Complete", 28);
            Rule(R(x - 210, y + 76, 420, 13));
            // Red's share is the remainder, so the two figures always sum to 100.
            Center(R(x - 220, y + 102, 440, 39), "Victory     ·     Blue " + d.FinalPercent + "%   Red " + (100 - d.FinalPercent) + "%", 23, Pale);
            LessonText(R(x - 218, y + 141, 436, 59), "Well fought, Commander. In Practice, choose your own deck and try a full battle.", 17);
            ReplayVoice(R(x - 238, y + 202, 129, 34));
            if (GuideLink(R(x - 109, y + 202, 218, 34), "Explore Card Editions  ›")) editions = true;
            if (GuideLink(R(x - 243, y + 239, 148, 42), "Main Menu")) d.MainMenu(false);
            if (GuideLink(R(x - 101, y + 239, 116, 42), "Replay")) chapterPicker = true;
            // Practice is the only exit that calls MainMenu(true).
            if (BattleAction(R(x + 33, y + 237, 194, 45), "Practice", true)) d.MainMenu(true);
        }

        /// <summary>
        /// Our back comes from the account's commander, with the practice back deck passed only
        /// when a practice deck exists; the opponent defaults to classic. A ranked room with
        /// exactly two backs overrides both by seat, so seat 1 takes index 1 and gives the opponent
        /// index 0.
        /// </summary>
        private void BindBacks()
        {
            ownBack = CardBack.Resolve(AccountSession.ResultSession?.Commander,
                PracticeOpening.PracticeDeck == null ? null : PracticeOpening.practiceBackDeck);
            otherBack = "classic";
            if (RankedRoom.Current is var room && room?.cardBacks?.Length == 2)
            { ownBack = room.cardBacks[room.seat]; otherBack = room.cardBacks[1 - room.seat]; }
        }

        /// <summary>
        /// True while any live floating number is damage rather than healing.
        /// </summary>
        internal bool ShowingDamage => numbers.Exists(n => !n.heal);

        /// <summary>Sets the shown health, with no number; a wall's partner mirrors its one health value.</summary>
        internal void ShowHealth(Miniature piece, int value)
        {
            piece.DisplayHP = value;
            if (piece.Unit.WallPartner != null && d.Pieces.TryGetValue(piece.Unit.WallPartner.Id, out var partner))
                partner.DisplayHP = value;
        }

        // Rapid changes on the same unit are split into separate lanes.
        public void ShowHealthChange(Miniature piece, int after)
        {
            // The shown value is updated before the early return, so an unchanged value still
            // syncs a wall partner but adds no number.
            int before = piece.DisplayHP;
            ShowHealth(piece, after);
            if (before == after) return;
            bool heal = after > before;
            // Only damage plays a flinch.
            if (!heal) piece.Character?.Begin("Flinch", 0f);
            int lane = 0;
            // Scans newest first for a still-active number on the same unit; one in lane 0 moves
            // to lane −1 and the new one takes the opposite lane. Three quick hits end in lanes
            // −1, 1 and −1.
            for (int i = numbers.Count - 1; i >= 0; i--)
            {
                var other = numbers[i];
                if (other.unit != piece.Unit.Id || Time.time - other.start >= ImpactDuration) continue;
                if (other.lane == 0) { other.lane = -1; numbers[i] = other; } // two rapid changes must separate
                lane = -other.lane; break;
            }
            // The number starts above the unit's plate, and the text uses a true minus sign, so 7
            // to 4 shows −3.
            numbers.Add(new HealthChange { anchor = piece.transform.position + Vector3.up * piece.PlateHeight,
                lane = lane, unit = piece.Unit.Id, before = before, after = after,
                heal = heal, text = (heal ? "+" : "−") + Mathf.Abs(after - before), start = Time.time });
        }

        // A health change may occur beside a notice, so each reports independently.
        internal void ShowAbility(Fighter unit, Vector3 anchor, string text, string tint)
        {
            // Repeating a text on a unit replaces it instead of stacking, and only that unit's
            // newest older notice is kept, so each unit shows at most two.
            abilityNotices.RemoveAll(n => n.unit == unit.Id && n.text == text);
            int older = abilityNotices.FindLastIndex(n => n.unit == unit.Id);
            if (older >= 0) for (int i = older - 1; i >= 0; i--) if (abilityNotices[i].unit == unit.Id) abilityNotices.RemoveAt(i);
            abilityNotices.Add(new AbilityNotice { unit = unit.Id, anchor = anchor, text = text,
                tint = Forge.Hex(tint), time = Time.time });
        }

        // A network failure remains silent.
        private async void PollPresence(AccountSession session)
        {
            // The flag and next time are set before awaiting so Update cannot start a second poll;
            // checks are 12 seconds apart, or 30 after a failure.
            checkingPresence = true;
            nextPresence = Time.unscaledTime + 12;
            try
            {
                var alert = await PracticeOpening.MatchPresence(session);
                // The this test skips a component destroyed while awaiting; an empty result keeps
                // the current alert, and a new one shows for 5 seconds.
                if (this && !string.IsNullOrEmpty(alert)) { friendAlert = alert; alertUntil = Time.unscaledTime + 5f; }
            }
            catch (Exception) { nextPresence = Time.unscaledTime + 30; } // temporary problems simply try later
            finally { checkingPresence = false; }
        }

        /// <summary>
        /// Presence polling comes before the early return, so it runs while settings are visible;
        /// numbers expire after ImpactDuration and ability notices after 1.35 seconds, only when
        /// not blocked.
        /// </summary>
        private void Update()
        {
            AnimateCard();
            var account = AccountSession.ResultSession;
            if (d != null && account && account.Ready && !checkingPresence && Time.unscaledTime >= nextPresence)
                PollPresence(account);
            if (GameRelease.Blocked || d == null || CourtSettings.Visible) return;
            if (d != null && d.Guide != null) UpdateNarration();
            numbers.RemoveAll(n => Time.time - n.start > ImpactDuration);
            abilityNotices.RemoveAll(n => Time.time - n.time > 1.35f);
        }

        /// <summary>
        /// Must run before anything draws: it stores the director, hands it to RiftCursor, resolves
        /// card backs, loads textures and styling, and measures the screen.
        /// </summary>
        public void Bind(BattleDirector director)
        {
            d = director;
            RiftCursor.Battle = d;
            BindBacks();
            cardBack = Resources.Load<Texture2D>("CardBack");
            LoadStyling();
            sword = Resources.Load<Texture2D>("Attack");
            plateFrame = Resources.Load<Texture2D>("UnitPlate");
            Measure();
        }

        // The control surface is 1024 x 720 reference pixels, scaled by whichever
        // screen axis is tighter.
        internal static float HudScale(float width, float height) =>
            Mathf.Min(height / 720f, width / 1024f);
        /// <summary>
        /// On a 1920 by 1080 screen scale is min(1.5, 1.875) = 1.5, giving W 1280 and H 720: the
        /// tighter axis spans its reference exactly and the other grows.
        /// </summary>
        private void Measure()
        {
            scale = HudScale(Screen.width, Screen.height);
            W = Screen.width / scale; H = Screen.height / scale;
        }

        /// <summary>
        /// Re-measures first, then flips the bottom-left screen point into top-down HUD units; the
        /// top 68 units, the 158-unit tray, open history and an open menu all count as UI before
        /// the trait rows are tested.
        /// </summary>
        public bool OverUI(Vector2 screen)
        {
            Measure();
            float y = (Screen.height - screen.y) / scale;
            if (d.Guide != null && GuideBanner.Contains(ScreenToHud(screen))) return true;
            if (historyOpen) return true;
            if (CanHistory && HistoryButton.Contains(ScreenToHud(screen))) return true;
            if (menu || y < 68 || y > H - 158) return true;
            return OverTraits(new Vector2(screen.x / scale, y));
        }

        /// <summary>
        /// Styles are cached under a key built from every argument, so each combination builds one
        /// GUIStyle. Non-heading sizes 10 to 13 draw one point larger; headings use display, bold
        /// text strong from size 18 and semibold below, plain text reading.
        /// </summary>
        private GUIStyle Style(int size, Color color, bool bold, TextAnchor anchor, bool heading = false)
        {
            string key = size + ":" + color + bold + anchor + heading;
            if (styles.TryGetValue(key, out var cached)) return cached;
            var style = new GUIStyle(GUI.skin.label)
            {
                wordWrap = false,
                fontSize = size + (size >= 10 && size <= 13 && !heading ? 1 : 0),
                fontStyle = heading ? FontStyle.Bold : FontStyle.Normal,
                alignment = anchor,
                clipping = TextClipping.Clip,
                font = heading ? display : bold ? (size >= 18 ? strong : semibold) : reading,
                padding = new RectOffset(),
            };
            style.normal.textColor = color;
            styles[key] = style;
            return style;
        }

        /// <summary>
        /// GUI.color is reset to white afterwards so later draws are not tinted.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            GUI.color = c;
            MacInterface.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;
        }

        private static Rect R(float x, float y, float w, float h) => new Rect(x, y, w, h);

        private void Label(Rect r, string text, int size, Color c, bool bold = false, TextAnchor align = TextAnchor.MiddleLeft)
            => GUI.Label(r, text, Style(size, c, bold, align));

        /// <summary>
        /// Headings blend their colour 48% toward Pale.
        /// </summary>
        private void Heading(Rect r, string text, int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
            => GUI.Label(r, text, Style(size, Color.Lerp(color, Pale, .48f), false, anchor, true));

        internal Vector2? InspectionPointer { get; set; }

        /// <summary>
        /// When InspectionPointer is set, hover tests use it instead of the mouse position.
        /// </summary>
        private Vector2 Pointer => InspectionPointer ?? Event.current.mousePosition;
        private bool Hover(Rect r) => r.Contains(Pointer);

        internal Vector2 HandCenter(int index) => handRects[index].center;
        /// <summary>
        /// Flips y because screen points count up from the bottom while HUD units count down from
        /// the top.
        /// </summary>
        internal Vector2 ScreenToHud(Vector3 screen) => new Vector2(screen.x / scale, H - screen.y / scale);

        /// <summary>
        /// Disabled buttons draw in Panel and Muted and return false without reading input; enabled
        /// ones lighten 16% toward white under the pointer.
        /// </summary>
        private bool Button(Rect r, string text, Color color, bool enabled = true)
        {
            Fill(r, enabled ? Hover(r) ? Color.Lerp(color, Color.white, .16f) : color : Panel);
            Edge(R(r.x + 2, r.y + 2, r.width - 4, r.height - 4), enabled ? new Color(.24f, .17f, .1f, .57f) : Muted * .45f);
            Label(r, text, 14, enabled ? Ink : Muted, true, TextAnchor.MiddleCenter);
            return enabled && GridKeys.Button(r, GUIContent.none, GUIStyle.none);
        }
        // Battle captions use the menu's serif.
        private static void HudText(Rect r, string text, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft)
            => PracticeOpening.NumberedCaption(r, text, size, color, align, PracticeOpening.MenuSerif, true);

        // The tutorial's actions use the menu's button textures, with serif text
        // and a hover state.
        private bool BattleAction(Rect r, string title, bool enabled,
            bool primary = true)
        {
            // Drawing also follows GUI.enabled, while the click result depends on enabled alone.
            bool live = enabled && GUI.enabled, hover = live && Hover(r);
            // The button textures load on first use and are kept for later frames.
            if (!resultButton) resultButton = Resources.Load<Texture2D>("MainMenu/continueStory");
            if (!resultHover) resultHover = Resources.Load<Texture2D>("MainMenu/continueHover");
            if (!disabledAction) disabledAction = Resources.Load<Texture2D>("MainMenu/claimInactive");
            MacInterface.DrawTexture(r, live && primary ? (hover ? resultHover : resultButton) : disabledAction, ScaleMode.StretchToFill, true);
            // Captions wider than 120 use size 21, otherwise 15; secondary actions draw the
            // inactive texture with Pale text that turns Gold on hover.
            PracticeOpening.NumberedCaption(r, title, r.width > 120 ? 21 : 15, !live ? Muted
                : primary ? Ink : (hover ? Gold : Pale), TextAnchor.MiddleCenter, PracticeOpening.MenuSerif, false);
            return enabled && GridKeys.Button(r, GUIContent.none, GUIStyle.none);
        }

        // The bank is drawn as coins; a spent coin shows its dark side.
        private static Texture2D MakeManaDrop(bool charged, bool incoming = false)
        {
            // Builds the coin texture pixel by pixel with mipmaps and clamped edges.
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            { name = charged ? "Available mana" : "Spent mana" };
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear;
            var pixels = new Color[128 * 128];
            var gold = Forge.Hex(charged ? "513009" : "28394B");
            var goldHi = Forge.Hex(charged ? "FFE297" : "73879A");
            Color ember = Forge.Hex("03245E"), emberHi = Forge.Hex("087BE8"), slash = Forge.Hex("50EEFF");
            if (incoming)
            {
                ember = Forge.Hex("007B91");
                emberHi = Forge.Hex("39F9FC");
                slash = Color.white;
                gold = Forge.Hex("187582");
                goldHi = Forge.Hex("CBFFFF");
            }
            Color steel = Forge.Hex("060D19"), steelLo = Forge.Hex("1A3048");
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v map pixel centres to −1..1; pixel 0 gives −0.992 and pixel 127 gives
                    // 0.992.
                    float u = (2 * x + 1f) / 128f - 1, v = (2 * y + 1f) / 128f - 1;
                    const float tilt = .577f, cc = .817f, shift = .22f, r = .60f, band = .034f; // a constant-width mint-side rim
                    // front is positive inside the coin and negative outside: below v 0.126 it is
                    // a circle of radius 0.6 centred at v −0.22, above it two straight edges that
                    // meet at u 0, v 0.82.
                    float front = v > .126f ? (.82f - v) * tilt - Mathf.Abs(u) * cc
                        : r - Mathf.Sqrt(u * u + (v + shift) * (v + shift));
                    Color px;
                    // Outside, a halo fades exponentially; at front −0.1 a charged coin's alpha is
                    // 0.32 × e^−1.3 ≈ 0.087.
                    if (front < 0)           // the soft glow or shadow outside the coin
                    {
                        px = charged ? emberHi : Color.black;
                        px.a = (charged ? .32f : .35f) * Mathf.Exp(front * 13);
                    }
                    else if (front < .092f)
                    {
                        // The 0.092-wide band inside the edge is the rim, shaded by a cosine
                        // relief; past front 0.058 it darkens, reaching 80% black at 0.092.
                        float relief = .48f + .46f * Mathf.Cos(6 * v - 2 * u) + .14f * v;
                        px = Color.Lerp(gold, goldHi, relief);
                        if (charged && front < .035f) px = Color.Lerp(px, goldHi, .7f);
                        // The rim darkens toward its inner edge
                        px = Color.Lerp(px, Color.black, Mathf.SmoothStep(0, .8f, (front - .058f) / band));
                    }
                    else if (!charged) px = Color.Lerp(steel, steelLo, .35f - v * .76f);
                    else
                    {
                        // Charged interiors blend over 0.16 units inside the rim, then add a glow
                        // spot near (0.075, −0.45), a bright diagonal streak and an inner ring
                        // above v −0.42; spent interiors use a flat steel gradient.
                        float colour = Mathf.SmoothStep(0, 1, (front - .092f) / .16f);
                        px = Color.Lerp(ember, emberHi, colour);
                        float glow = 1 - 3.6f * ((u - .075f) * (u - .075f) + (v + .45f) * (v + .45f));
                        px = Color.Lerp(px, slash, glow * colour);
                        float d = (u + .17f - .27f * v) / .105f;
                        px = Color.Lerp(px, Color.white, Mathf.Clamp01(1.5f - d * d - v * v * 24));
                        if (front < .13f && v > -.42f) px = Color.Lerp(px, slash, .65f);
                    }
                    pixels[y * 128 + x] = px;
                }
            // Apply(true, true) builds the mipmaps and makes the texture no longer readable.
            t.SetPixels(pixels); t.Apply(true, true); return t;
        }
        /// <summary>
        /// The tray fills the bottom 158 units; the mana and turn-action boxes share an x 216 units
        /// from the right edge.
        /// </summary>
        private float TrayTop => H - 158;
        private Rect ManaBounds => R(W - 136 - 80, TrayTop + 5, 197, 48);
        private Rect HandBounds => R(126, TrayTop + 4, ManaBounds.x - 19 - 126, 146);
        private Rect TurnActionBounds => R(W - 136 - 80, TrayTop + 89, 197, 44);
        /// <summary>
        /// Draws ten coins, charged below mana, centred on x + 98.5 at a 19.2 pitch with 4 extra
        /// units between the fifth and sixth; coin 0 starts at x − 2.4, and mana above 10 still
        /// shows ten.
        /// </summary>
        private void ManaTrack(float x, float top, int mana)
        {
            // Both coin textures are generated on first use and cached.
            if (!chargedDrop) chargedDrop = MakeManaDrop(true);
            if (!spentDrop) spentDrop = MakeManaDrop(false);
            for (int i = 0; i < 10; i++)
                MacInterface.DrawTexture(R(x + 98.5f + (i - 4.5f) * 19.2f + (i < 5 ? -2 : 2) - 12.5f, top + 28, 25, 25),
                    i < mana ? chargedDrop : spentDrop, ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// Draws nothing while blocked, unbound or under settings, or when BattleKeys returns true
        /// outside the loss prompt and opening choice.
        /// </summary>
        private void OnGUI()
        {
            if (GameRelease.Blocked || d == null || CourtSettings.Visible || (!LossPrompt && !ChoosingOpening && BattleKeys())) return;
            // With HandReviewPath set, the next repaint goes to a screen-sized temporary target;
            // the PNG is written, the previous target restored and the path cleared, so it happens
            // once.
            if (HandReviewPath != null && Event.current.type == EventType.Repaint)
            {
                // Paint the HUD into an offscreen target and save it as a PNG.
                var target = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
                var earlier = RenderTexture.active;
                RenderTexture.active = target;
                GL.Clear(true, true, Color.black);
                GL.PushMatrix();
                // A top-left pixel matrix makes GL drawing match GUI coordinates.
                GL.LoadPixelMatrix(0, target.width, target.height, 0);
                DrawHud();
                GL.PopMatrix();
                var image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); image.Apply();
                File.WriteAllBytes(HandReviewPath, image.EncodeToPNG());
                Destroy(image);
                RenderTexture.active = earlier;
                RenderTexture.ReleaseTemporary(target);
                HandReviewPath = null;
                return;
            }
            DrawHud();
            if (Time.unscaledTime < alertUntil)
            {
                // The alert is drawn after DrawHud under its own scale matrix, 73 units from the
                // top, and the previous matrix is restored.
                var prior = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
                var banner = R(W / 2 - 196, 73, 392, 31); Fill(banner, Ink);
                Center(banner, friendAlert, 16, Gold); GUI.matrix = prior;
            }
        }
    }
}
