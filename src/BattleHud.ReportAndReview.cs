/*
 * Draws the end-of-match report, runs the battle review, and animates a played card flying onto
 * the board. DrawReport lays out a fixed 1200×720 canvas scaled to the screen, and fades its
 * sections in on one timeline keyed by age. Its buttons lead to NextReport, the review or the main
 * menu. During review, UpdateReview runs each frame to advance playback and set pointedTile
 * through ReviewPick; DrawReview and DrawTimeline then draw from that state and change the shared
 * rolling and sliding flags. LiftCard records the held hand card, and ProjectCard uses it as the
 * start point, builds the card object on first use through CardStock, then hands motion to
 * AnimateCard until 0.33 seconds pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex {
	public sealed partial class BattleHud : MonoBehaviour {
		private void DrawReport(float age) {
			// Timeline frames: 0.28 scrim, 0.51 card panels, 0.74 rows, 0.94 reward.
			// Unified ease for every animated value.
			float Ease(float delay, float duration) => Mathf.SmoothStep(0, 1, (age - delay) / duration);
			// Side 0 is laid out on the left with left-aligned text; side 1 mirrors it on the
			// right.
			void Identity(int side, string name, Color color) {
				CommanderDisplay commander = CommanderDisplay.For(RankedRoom.Current, side);
				bool own = side == 0;
				TextAnchor anchor = own ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
				CommanderDisplay.Draw(R(own ? 145 : 1017, 232, 38, 38), commander.portrait);
				string detail = commander.Detail ?? "";
				if (!string.IsNullOrEmpty(commander.rank)) detail += (detail.Length > 0 ? "   ·   " : "") + commander.rank;
				// With no detail line, the name takes the full 39-unit height so it centres
				// against the portrait.
				Caption(R(own ? 190 : 737, 232, 273, detail.Length > 0 ? 22 : 39), name, 20, color, false, anchor);
				Caption(R(own ? 190 : 737, 254, 273, 17), detail, 14, Pale, false, anchor);
			}
			// After training, the tutorial's closing screen replaces the report.
			if (trainingOptions) {
				TutorialComplete();
				return;
			}
			Report p = ReadReport();
			// The matrix, color and enabled flag are saved here and restored in the finally block,
			// so every early return leaves IMGUI as it found it.
			Matrix4x4 saved = GUI.matrix;
			Color tint = GUI.color;
			bool enabled = GUI.enabled;
			// Uniform scale that fits the 1200×720 layout; at 1920×1080 this is min(1.6, 1.5) =
			// 1.5.
			float size = Mathf.Min(W / 1200f, H / 720f);
			// The scrim is painted before the matrix changes, so it covers the whole screen rather
			// than just the canvas.
			PaintReport(R(0, 0, W, H), new Color(0.008f, 0.019f, 0.040f, 0.49f * Ease(0.28f, 0.75f)));
			// Centres the scaled canvas; at 1920×1080 with size 1.5 the offset is (60, 0).
			GUI.matrix = saved * Matrix4x4.TRS(new Vector3((W - 1200f * size) / 2, (H - 720f * size) / 2, 0f), Quaternion.identity, Vector3.one * size);
			try {
				GUI.color = tint * new Color(1, 1, 1, Ease(0.29f, 0.48f));
				Caption(R(331, 9, 538, 84), p.won ? "Victory" : "Defeat", 67, p.won ? sky : rose, true, TextAnchor.MiddleCenter);
				Rule(R(131, 46, 260, 14)); Rule(R(809, 46, 260, 14));
				string time = p.seconds > 0 ? "    ·    " + (p.seconds / 60) + ":" + (p.seconds % 60).ToString("00") : "";
				Caption(R(150, 88, 900, 34), (d.Finish == Ending.Forfeit ? "By Forfeit    ·    " : "") + p.mode + "    ·    Turn " + p.turn + time, 21, Pale, false, TextAnchor.MiddleCenter);
				// Figures rise 14px while fading in.
				float statsFade = Ease(0.51f, 0.48f), resultFade = Ease(0.75f, 0.79f);
				GUI.color = tint * new Color(1, 1, 1, statsFade);
				// Appended after the scale, so the offset is in layout units: 14 down at fade 0,
				// none once faded in.
				GUI.matrix *= Matrix4x4.Translate(new Vector3(0, 14f * (1 - statsFade), 0));
				// When ProgressReport returns true, the rest of the report is skipped this frame
				// and showStats stays unset.
				if (ProgressReport(p, age))
					return;
				showStats = true;
				Frame(R(98, 126, 1004, 414));
				Rewards(p, resultFade);
				Rule(R(141, 222, 918, 12));
				Identity(0, p.left, sky);
				Caption(R(470, 232, 260, 39), "Final Territory", 21, Gold, true, TextAnchor.MiddleCenter);
				Identity(1, p.right, rose);
				Trim(R(146, 274, 908, 30), Gold);
				// Blue width out of the 904-unit bar; 60 percent gives 542.4 blue and 361.6 red.
				float left = 904 * p.percent / 100f;
				PaintReport(R(148, 276, left, 26), new Color(0.045f, 0.350f, 0.630f)); PaintReport(R(148 + left, 276, 904 - left, 26), new Color(0.650f, 0.145f, 0.120f));
				PaintReport(R(148, 276, 904, 10), new Color(1f, 1f, 1f, 0.09f));
				// The gold divider is drawn only when both shares are non-zero.
				if (left > 0 && left < 904) PaintReport(R(147 + left, 275, 2, 28), Gold);
				PaintReport(R(148, 276, 904, 3), new Color(1f, 1f, 1f, 0.2f));
				// Each label centres on its own share but is clamped to stay inside the bar. At
				// left 40 this label sits at x 148; at left 904 the other label ends at 1052, the
				// bar's right edge.
				Caption(R(148 + Mathf.Max(45, left / 2) - 45, 274, 90, 30), p.percent + "%", 19, Color.white, false, TextAnchor.MiddleCenter);
				Caption(R(148 + Mathf.Min(859, 452 + left / 2) - 45, 274, 90, 30), (100 - p.percent) + "%", 19, Color.white, false, TextAnchor.MiddleCenter);
				GUI.color = tint * new Color(1, 1, 1, Ease(0.74f, 0.37f));
				ReportLine(0, "Units deployed", p.a?.deployed, p.b?.deployed, resultFade);
				ReportLine(1, "Units defeated", p.a?.defeated, p.b?.defeated, resultFade);
				ReportLine(2, "Damage dealt", p.a?.damage, p.b?.damage, resultFade);
				ReportLine(3, "Healing", p.a?.healing, p.b?.healing, resultFade);
				// Report buttons ignore input while the receipt or a standout overlay is open, and
				// until age 1.08 so clicks during the fade-in do nothing.
				GUI.enabled = enabled && !receiptOpen && selectedStar == null && age >= 1.08f;
				ReportPortrait(134, p.a?.best, sky); ReportPortrait(872, p.b?.best, rose);
				GUI.color = tint * new Color(1, 1, 1, Ease(0.94f, 0.33f));
				bool hasStandings = DrawXP(p.xp, age);
				if (!string.IsNullOrEmpty(p.challenge)) Caption(R(106, hasStandings ? 612 : 545, 988, 43), "Challenge complete    ·    " + p.challenge, 21, Pale, false, TextAnchor.MiddleCenter);
				// The button row moves down when standings or a challenge line take space: 562,
				// 602, 626 or 652.
				float buttons = hasStandings ? string.IsNullOrEmpty(p.challenge) ? 626 : 652 : string.IsNullOrEmpty(p.challenge) ? 562 : 602;
				if (RankedRoom.Current != null && !RankedRoom.Current.IsCampaign && ResultLink(R(870, buttons + 4, 230, 48), "View Profile")) {
					PracticeOpening.pendingProfile = RankedRoom.Opponent;
					d.MainMenu();
					return;
				}
				// When a review exists, the other buttons shift 126 units right to make room for
				// it.
				float resultX = d.CanReview ? 126 : 0;
				if (d.CanReview && ResultLink(R(98 + resultX, buttons + 4, 226, 48), "Battle Review")) { d.OpenReview(); return; }
				if (ResultLink(R(350 + resultX, buttons + 4, 220, 48), "Main Menu")) d.MainMenu();
				// The main action stays disabled until the report is ready; the && GUI.enabled
				// check repeats that gate on the click.
				GUI.enabled &= p.ready;
				if (ResultLink(R(603 + resultX, buttons - 3, 248, 62), p.action, true) && GUI.enabled) NextReport();
				// The receipt draws over the report with input restored, and the return keeps the
				// standout overlay from drawing in the same frame.
				if (receiptOpen) { GUI.enabled = enabled; ShowReceipt(p); return; }
				if (selectedStar != null) {
					GUI.enabled = enabled; Standout star = selectedStar;
					PaintReport(R(0, 0, 1200, 720), new Color(0, 0, 0, 0.82f));
					Trim(R(375, 65, 450, 592), Gold);
					// Art is drawn only when the name is in d.Art and the texture is still a live
					// Unity object.
					if (d.Art.TryGetValue(star.name, out Texture2D art) && art) MacInterface.DrawTexture(R(425, 83, 350, 440), art, ScaleMode.ScaleToFit, true);
					Caption(R(385, 538, 430, 35), star.damage + " damage    ·    " + star.defeated + " defeated    ·    " + star.healing + " healing", 18, Pale, false, TextAnchor.MiddleCenter);
					if (ResultLink(R(480, 585, 240, 47), "Back to Results")) selectedStar = null;
				}
			} finally {
				GUI.enabled = enabled; GUI.color = tint; GUI.matrix = saved;
			}
		}

		/// <summary>
		/// Chooses where the main report action goes: guided play goes to the menu or the tutorial
		/// close, no room goes to MainMenu(true), and campaign, friendly and ranked matches set a
		/// return flag first.
		/// </summary>
		private void NextReport() {
			RankedRoom room = RankedRoom.Current;
			if (d.Guide != null) {
				if (AccountSession.TrainingEnd)
					d.MainMenu();
				else
					trainingOptions = true;
			} else if (room == null) d.MainMenu(true);
			// The encounter counts as won only when this seat won it.
			else if (room.IsCampaign) {
				PracticeOpening.CampaignReturn = room.encounter;
				// The `is not { superseded: true }` pattern also matches a null reward, so a
				// missing reward does not block the win.
				PracticeOpening.CampaignWon = room.winner == room.seat
				    && room.campaignReward is not { superseded: true };
				d.MainMenu();
			} else {
				if (room.friendly) PracticeOpening.ReturnToFriends = true;
				else PracticeOpening.ReturnToRanked = true;
				d.MainMenu();
			}
		}

		internal void UpdateReview() {
			Measure();
			Vector2 mouse = ScreenToHud(Input.mousePosition);
			// True over the top bar, over the bottom tray, or while scrubbing; it goes to the
			// camera poll and blocks unit picking.
			bool pointer = mouse.y <= ReviewTop || mouse.y >= H - ReviewTray || sliding;
			var c = d.Arena.Controls; c.Poll(false, pointer);
			// Playback advances in unscaled time.
			if (rolling && Time.unscaledTime >= nextScene) {
				d.ReviewTurn(d.ReviewIndex + 1);
				// One scene every 1.45 seconds; playback stops once the last scene is shown.
				nextScene = Time.unscaledTime + 1.45f;
				if (d.ReviewIndex == d.scenes.Count - 1) rolling = false;
			}
			// -1 disables hover while the pointer is on the HUD or the camera is being dragged.
			pointedTile = pointer || c.Dragging ? -1 : ReviewPick(mouse);
			// The board highlight follows the cursor only when no unit is focused.
			d.Arena.Aim(c.Reviewing < 0 ? pointedTile : -1);
		}

		/// <summary>
		/// Each unit is tested as a screen-space capsule from its feet to its head, and the nearest
		/// hit by depth wins. If no figure is hit, the tile under the cursor comes from
		/// d.Arena.Pick.
		/// </summary>
		private int ReviewPick(Vector2 mouse) {
			var cam = d.Arena.View;
			float best = float.MaxValue; int result = -1;
			foreach (var u in d.CurrentScene.units) {
				Vector3 world = Arena.Point(u.tile);
				Vector3 feet = cam.WorldToScreenPoint(world);
				// Skips points behind or at the camera and units farther than the current best
				// hit.
				if (feet.z < .1f || feet.z > best) continue;
				Vector3 head = cam.WorldToScreenPoint(world + Vector3.up * d.ReviewHeight(u.id));
				Vector2 a = ScreenToHud(feet), axis = ScreenToHud(head) - a;
				// Position along the feet-to-head segment, clamped to it; the 0.01 floor avoids
				// dividing by zero when both ends project to one point.
				float along = Mathf.Clamp01(Vector2.Dot(mouse - a, axis) / Mathf.Max(.01f, axis.sqrMagnitude));
				// A figure 100 px tall gets a 28 px hit radius; the result stays between 9 and 62.
				float radius = Mathf.Clamp(axis.magnitude * .28f, 9, 62);
				if ((mouse - (a + along * axis)).sqrMagnitude > radius * radius) continue;
				result = u.tile; best = feet.z;
			}
			return result >= 0 ? result : d.Arena.Pick(Input.mousePosition);
		}

		private void TogglePlayback() {
			rolling = !rolling;
			// Pressing play on the last scene restarts from scene 0; the first step comes 1.45
			// seconds later.
			if (rolling && d.ReviewIndex == d.scenes.Count - 1) d.ReviewTurn(0);
			nextScene = Time.unscaledTime + 1.45f;
		}

		private void EndReview() {
			// Clears playback, scrub and hover state so the next review starts fresh.
			rolling = sliding = false; pointedTile = -1;
			d.CloseReview();
		}

		private void StepReview(int delta) { rolling = false; d.ReviewTurn(d.ReviewIndex + delta); }

		private bool ReviewShortcuts() {
			// Returns false for non-key events and for keys it does not handle, so the caller can
			// pass them on.
			if (Event.current.type != EventType.KeyDown) return false;
			if (Key(KeyCode.Escape)) EndReview();
			else if (Key(KeyCode.LeftArrow)) StepReview(-1);
			else if (Key(KeyCode.RightArrow)) StepReview(1);
			else if (Key(KeyCode.Space)) TogglePlayback();
			else if (Key(KeyCode.Home)) d.Arena.Controls.ResetView(false);
			else return false;
			return Handled();
		}

		// Draw the selected frame, its controls and unit status.
		// The player may scrub or play before leaving.
		private void DrawReview() {
			var s = d.CurrentScene; float cx = W * .5f;
			FieldPanel(R(0, 0, W, ReviewTop));
			Fill(R(0, ReviewTop - 2, W, 1), Gold);
			Heading(R(30, 9, 260, 34), "Battle Review", 24, Gold, TextAnchor.MiddleLeft);
			Caption(R(30, 42, 260, 24), s.turn == 0 ? "Opening formation" : "Turn " + s.turn + "    ·    " + (s.side == 0 ? "Your turn" : "Opponent’s turn"), 17, Pale, false, TextAnchor.MiddleLeft);
			// The bar is at most 532 wide and leaves 300 each side on narrow screens; at W 1000 it
			// is 400.
			float w = Mathf.Min(532, W - 600), x = cx - w/2f; Rect bar = R(x, 46, w, 12);
			// share drives the blue fill; blue 49 fills half the bar.
			float share = s.blue / 98f; int yours = TerritoryPercent(s.blue), foes = 100 - yours;
			Caption(R(x, 9, w*.43f, 32), "You   " + yours + "%", 21, Blue, false, TextAnchor.MiddleLeft);
			Caption(R(cx - 67, 10, 134, 30), "Territory", 16, Gold, true, TextAnchor.MiddleCenter);
			Caption(R(cx + .07f*w, 9, w*.43f, 32), foes + "%   Opponent", 21, Red, false, TextAnchor.MiddleRight);
			Trim(bar, Gold); Fill(R(x+1, 47, w-2, 10), new Color(.72f, .16f, .12f)); Fill(R(x+1, 47, (w-2)*share, 10), new Color(.07f, .48f, .86f));
			Fill(R(x+Mathf.Round((w-2)*share), 45, 2, 14), Pale);
			// Returns at once so nothing is drawn for a closed review.
			if (ResultLink(R(W-254, 15, 224, 47), "Back to Results")) { EndReview(); return; }

			// Tap a figure to focus it. It stays still; only the camera moves.
			BattleCamera arena = d.Arena.Controls;
			Event ev = Event.current; bool focused = arena.Reviewing >= 0;
			Rect reset = R(W - 201, ReviewTop + 15, 171, 41);
			if (focused && ResultLink(reset, "Full Board")) { arena.ResetView(false); return; }
			// The reset rect is excluded so a press on Full Board is not also read as a board
			// click.
			if (GUI.enabled && ev.type == EventType.MouseDown && ev.button == 0 && !sliding && ev.mousePosition.y > ReviewTop && ev.mousePosition.y < H - ReviewTray && (!focused || !reset.Contains(ev.mousePosition))) {
				int tile = ReviewPick(ev.mousePosition);
				// ReviewPick can return a tile with no unit, via its fallback. Then hit is null,
				// and a focused view resets instead.
				var hit = System.Array.Find(s.units, f => f.tile == tile);
				if (hit != null) {
					rolling = false;
					d.FrameReviewUnit(hit.id);
					ev.Use();
				} else if (focused) {
					arena.ResetView(false);
					ev.Use();
				}
			}

			// Health bars sit under each figure; a focused figure gets a nameplate instead.
			foreach (var u in s.units) {
				if (focused) {
					// In focus mode only the focused unit's nameplate is drawn, and health bars
					// are hidden.
					if (u.id != arena.Reviewing) continue;
					Rect p = R(22, ReviewTop + 15, 319, 79); Color col = u.side == 0 ? Blue : Red;
					Trim(p, col); Caption(R(p.x+7, p.y+6, 305, 34), u.card.name, 20, col, false, TextAnchor.MiddleCenter);
					Caption(R(p.x+7, p.y+40, 305, 30), u.attack + " attack    ·    " + u.hp + " / " + u.maxHP + " health", 17, Pale, false, TextAnchor.MiddleCenter);
				} else {
				Vector3 ring = d.Arena.View.WorldToScreenPoint(Arena.Point(u.tile) + Vector3.up * 0.065f);
				if (ring.z < 0) continue;
				// Converts pixels to HUD units and flips y, because screen y rises from the bottom
				// while GUI y falls from the top.
				float unitX = ring.x / scale, unitY = H - ring.y / scale;
				// Hides bars that would fall under the top bar or inside the tray.
				if (unitY <= 82 || unitY > H - ReviewTray - 16) continue;
				// The hovered unit's bar widens from 27 to 42.
				Color col = u.side == 0 ? Blue : Red; float m = u.tile == pointedTile ? 42 : 27;
				// The health fill is hp/maxHP of the width, so 3 of 8 on a 27-wide bar fills about
				// 10; the floor of 1 avoids dividing by zero.
				Fill(R(unitX-m*.5f-1, unitY+4, m+2, 6), Ink); Fill(R(unitX-m*.5f, unitY+5, m * Mathf.Clamp01((float)u.hp/Mathf.Max(1,u.maxHP)), 4), col);
				}
			}

			// Bottom tray: controls and caption above, scrubber below.
			float yT = H - ReviewTray;
			FieldPanel(R(0, yT, W, ReviewTray)); Fill(R(0, yT, W, 1), Gold);
			Rect previous = R(24, yT + 14, 116, 41);
			bool enabled = GUI.enabled;
			// Previous is disabled on the first scene and Next on the last; the enabled flag is
			// restored between buttons.
			GUI.enabled = enabled && d.ReviewIndex > 0;
			if (ResultLink(previous, "Previous")) StepReview(-1);
			GUI.enabled = enabled;
			if (ResultLink(R(149, yT + 10, 140, 49), rolling ? "Pause" : "Play", true)) TogglePlayback();
			GUI.enabled = enabled && d.ReviewIndex < d.scenes.Count - 1;
			if (ResultLink(R(298, yT + 14, 98, 41), "Next")) StepReview(1);
			GUI.enabled = enabled;
			// Change in own territory from the previous scene; 47 to 52 percent shows +5%.
			int swing = d.ReviewIndex == 0 ? 0 : yours - TerritoryPercent(d.scenes[d.ReviewIndex-1].blue);
			string effect = swing == 0 ? "No change" : swing.ToString("+0;-0;0") + "%";
			if (d.ReviewIndex == 0) effect = "Start";
			Caption(R(420, yT + 9, W - 610, 47), s.action, 18, Pale, false, TextAnchor.MiddleLeft);
			Caption(R(W - 169, yT + 10, 143, 47), effect, 18, swing > 0 ? Blue : swing < 0 ? Red : Gold, false, TextAnchor.MiddleRight);
			Rect track = R(26, yT + 66, W - 52, 42);
			DrawTimeline(track);
			// Reads the last scene's turn, so at least one scene must exist.
			Caption(R(25, yT + 112, 270, 25), "Turn " + s.turn + " of " + d.scenes[^1].turn, 15, Gold, false, TextAnchor.MiddleLeft);
			Caption(R(W-745, yT + 112, 719, 25), (focused ? "Home for full board" : "Click a unit for a close-up") + "   ·   Right-drag to orbit   ·   Scroll to zoom", 15, Muted, false, TextAnchor.MiddleRight);
			if (pointedTile >= 0 && !focused) ReviewTooltip(s, yT);
		}

		private void ReviewTooltip(BattleDirector.TurnScene frame, float bottom) {
			Vector2 mouse = ScreenToHud(Input.mousePosition);
			var u = System.Array.Find(frame.units, x => x.tile == pointedTile);
			// Tile value 0 reads as the player's; any other value shows as the opponent's.
			Color col = frame.tiles[pointedTile] == 0 ? Blue : Red;
			string owner = frame.tiles[pointedTile] == 0 ? "Your tile" : "Opponent’s tile";
			string terrain = frame.terrain[pointedTile];
			// Clamped so the box stays on screen, below the top bar and above the tray; it is 94
			// tall with a unit, 40 without.
			Rect r = R(Mathf.Clamp(mouse.x + 17, 18, W - 280), Mathf.Clamp(mouse.y - 68, 82, bottom - 108), 260, u == null ? 40 : 94);
			Trim(r, col); Caption(R(r.x+4, r.y+5, 252, 28), owner + (string.IsNullOrEmpty(terrain) ? "" : "  ·  " + terrain), 17, col, false, TextAnchor.MiddleCenter);
			if (u == null) return;
			Caption(R(r.x+5, r.y+31, 250, 27), u.card.name, 18, u.side == 0 ? Blue : Red, false, TextAnchor.MiddleCenter);
			Caption(R(r.x+5, r.y+58, 250, 26), u.attack + " attack    ·    " + u.hp + " / " + u.maxHP + " health", 16, Pale, false, TextAnchor.MiddleCenter);
		}

		private void DrawTimeline(Rect area) {
			// Each scene gets one column of equal width; the hovered column comes from the
			// pointer's x, clamped to a valid scene.
			int n = d.scenes.Count; float span = area.width / n;
			// Pressing on the strip starts scrubbing; while held, the turn under the cursor is shown.
			int hover = Mathf.Clamp(Mathf.FloorToInt((Pointer.x - area.x)/span), 0, n-1);
			Event ev = Event.current;
			if (GUI.enabled && ev.type == EventType.MouseDown && ev.button == 0 && Hover(area)) sliding = true;
			// While scrubbing, every press or drag jumps to the hovered scene and stops playback.
			if (sliding && (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag)){rolling = false;d.ReviewTurn(hover);ev.Use();}
			// rawType still sees a release that was used elsewhere, and a repaint with the button
			// up catches a release that was missed.
			if (ev.rawType == EventType.MouseUp || ev.type == EventType.Repaint && !Input.GetMouseButton(0)) sliding = false;
			for(int i=0;i<n;i++) {
				// Blue column height uses the same /98 ratio as the top bar.
				float left = area.x + i*span; int territory = d.scenes[i].blue; float height = area.height * territory/98f;
				Rect cell = R(left, area.y, span-1, area.height);
				Fill(cell, new Color(.52f,.15f,.13f)); Fill(R(left, area.yMax-height, cell.width, height), new Color(.07f,.36f,.63f)); Fill(R(left, area.yMax-height-1, cell.width, 2), Pale);
				if (i == hover && Hover(area)) Fill(cell, new Color(.88f,.91f,1,.18f));
				if (i == d.ReviewIndex) {Fill(cell, new Color(1,.7f,.3f,.18f)); Edge(cell, Gold); Fill(R(cell.x, cell.yMax, cell.width, 3), Gold);}
			}
		}

		/// <summary>
		/// If the card has no laid-out hand rect, the flight starts from a fixed point near the
		/// hand.
		/// </summary>
		internal void LiftCard(int index) { heldIndex = index; heldName = d.Match.Hands[0][index].name; heldPoint = index >= 0 && index < handRects.Length && handRects[index].width > 0 ? handRects[index].center : new Vector2(W*.36f, H-89); }
		private static Mesh CardShape() {
			var p = new List<Vector2>(28);
			for(int corner=0;corner<4;corner++){
				// Four quarter-circle arcs of radius 0.05, 7 points each, run counter-clockwise
				// from top-right around centres at (±0.45, ±0.65), outlining a 1.0×1.4 card.
				int side = corner is 0 or 3 ? 1 : -1;Vector2 c = new Vector2(side*0.45f, corner < 2 ? 0.65f : -0.65f);
				for(int step=0;step<=6;step++){float angle=(corner*90+step*15)*Mathf.Deg2Rad;p.Add(c+0.05f*new Vector2(Mathf.Cos(angle),Mathf.Sin(angle)));}
			}
			return OpeningStudio.Solid(p, 0.021f, new Vector2(0.5f, 0.7f));
		}
		private void CardStock() {
			// Built once on first throw; the card object is a child of this HUD and is reused for
			// every later card.
			var go = new GameObject("Played card"); played = go.transform; played.SetParent(transform, false);
			var shader = Resources.Load<Shader>("Opening/Goldsmith");
			stock = CardShape(); go.AddComponent<MeshFilter>().sharedMesh = stock;
			front = new Material(shader); reverse = new Material(shader); gilt = new Material(shader);
			gilt.color = Forge.Hex("F6BB52"); gilt.SetFloat("_Finish", 2);
			var r = go.AddComponent<MeshRenderer>();
			// The three materials are assigned in the order front, reverse, gilt.
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;r.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;r.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;r.sharedMaterials=new[]{front,reverse,gilt};
			for(int i=0;i<2;i++){
				var anchor = new GameObject("Gilded corner").transform; anchor.SetParent(played, false);
				// Two trails sit at the card's bottom corners and stay off until a card is thrown.
				anchor.localPosition = new Vector3(i == 0 ? -0.46f : 0.46f, -0.665f, 0);
				var t = anchor.gameObject.AddComponent<TrailRenderer>(); tracers[i] = t;
				t.minVertexDistance = 0.05f; t.time = 0.065f; t.startWidth = 0.029f;t.endWidth=0;
				t.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;t.receiveShadows=false;t.emitting=false;
			}
		}
		// The card lifts from the hand or deck pile and settles on its tile.
		public void ProjectCard(Card card, int side, int tile) {
			Camera arena = d.Arena.View;
			if (!played) CardStock();
			// An opponent card starts near the top-right of the territory bounds. The player's
			// card starts at the lifted card's position if the name matches, otherwise near the
			// hand.
			Vector2 screen = side == 1 ? new Vector2(TerritoryBounds.xMax - 19, 35) : (heldIndex >= 0 && card.name == heldName ? heldPoint : new Vector2(W*.38f, H-86));
			// Consumes the lifted-card state so a later throw cannot reuse it.
			if (side == 0) heldIndex = -1;
			// Converts the HUD point to pixels, flips y, and places it 4.4 units in front of the
			// camera.
			origin = arena.ScreenToWorldPoint(new Vector3(screen.x*scale, Screen.height-screen.y*scale, 4.4f));
			destination = Arena.Point(tile) + Vector3.up * 0.048f; throwingSide = side; tossedAt = Time.time;
			front.mainTexture = d.Face(card); front.SetFloat("_Polish", card.HasFoil ? .97f : .23f);
			// Accents follow KeepAccents; trails also need LeafRate above zero.
			float emitting = CourtSettings.KeepAccents > 0 ? 1 : 0; front.SetFloat("_Accent", emitting); gilt.SetFloat("_Accent", emitting);
			reverse.mainTexture = CardBack.TextureForMesh(side == 0 ? ownBack : otherBack, out Rect region);
			// The back texture's region is packed as width, height, x, y.
			reverse.SetVector("_Region", new Vector4(region.width, region.height, region.x, region.y));
			// AnimateCard runs once now so the card is placed before its first render.
			played.gameObject.SetActive(true); AnimateCard();
			// Unique cards use a fixed trail key; other cards use their team's key.
			string key = card.unique ? "F6C66D" : Arena.Team(side);
			foreach(var t in tracers){ t.sharedMaterial = EnergySurface.Get(key); t.Clear(); t.emitting = emitting != 0 && CourtSettings.LeafRate > 0; }
		}
		private void AnimateCard() {
			if (!played || !played.gameObject.activeSelf) return;
			Camera arena = d.Arena.View; Transform projector = arena.transform;
			// Normalised flight time; 1 means 0.33 seconds have passed.
			float step = (Time.time - tossedAt)/0.33f;
			if (step >= 1) {
				foreach(var t in tracers){t.emitting=false;t.Clear();}
				played.gameObject.SetActive(false); return;
			}
			float t0 = step;
			// lift rises from 0 to a peak of 1 at mid-flight and back; at t0 0.5 the player's card
			// is 0.99 up and 0.32 left along the camera axes.
			float p = Mathf.SmoothStep(0, 1, t0); float lift = 4 * t0 * (1 - t0);
			var position = Vector3.Lerp(origin, destination, p) + projector.up * (lift * (throwingSide == 0 ? .99f : .34f)) + projector.right * (lift * (throwingSide == 0 ? -.32f : .32f));
			played.position = position;
			// Launch and land the mesh's reverse face, then present its art.
			Quaternion launch = projector.rotation;
			Quaternion present = Quaternion.LookRotation(Vector3.down, Vector3.ProjectOnPlane(projector.up, Vector3.up));
			// The opponent's card starts turned 180 degrees and turns face-up over the first 59
			// percent of the flight.
			float flip = throwingSide == 0 ? 0 : 180f * (1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01(t0 / 0.59f)));
			// In the last 48 percent of the flight, the card turns from facing the camera to lying
			// face-down-looking on the board, with a tilt that follows lift.
			played.rotation = Quaternion.Slerp(launch, present, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.52f, 1, t0))) * Quaternion.Euler(flip - 13 * lift, lift * (throwingSide == 0 ? 19 : -19), lift * (throwingSide == 0 ? -11 : 11));
			float depth = Vector3.Dot(position - projector.position, projector.forward);
			// World size of one HUD unit at the card's depth, from the camera's vertical field of
			// view.
			float worldPerPixel = 2*depth*Mathf.Tan(arena.fieldOfView*Mathf.Deg2Rad*.5f)/H;
			float sizePx = (throwingSide == 0 ? 118 : 58) + lift * (throwingSide == 0 ? 24 : 69);
			float settle = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.52f, 1, t0));
			// Dividing by 1.4, the card's mesh height, makes it sizePx tall on screen: the
			// player's card grows from 118 to 142 at peak, the opponent's from 58 to 127. As the
			// card settles, it blends to a fixed world scale of 0.23.
			played.localScale = Vector3.one * Mathf.Lerp(sizePx * worldPerPixel / 1.4f, 0.23f, settle);
			// Trails stop at 87 percent so they can fade before the card is hidden.
			if (t0 > 0.87f) foreach(var t in tracers) t.emitting = false;
		}
		private void ReleaseStock() {
			// Destroys the mesh and materials that CardStock created.
			if (stock) Destroy(stock); if (front) Destroy(front); if (reverse) Destroy(reverse); if (gilt) Destroy(gilt);
		}
		/// <summary>
		/// Holds at most 48 stamps and drops the oldest first.
		/// </summary>
		internal void Stamp(string key, Vector3 p, bool mana = false) { if (stamps.Count >= 48) stamps.RemoveAt(0); stamps.Add((key, p, Time.time, mana)); }
		/// <summary>
		/// Returns the last entry in thresholds[i] that count reaches, or 0 if none; with {5, 10,
		/// 20} and count 12 it returns 10.
		/// </summary>
		private static int Level(int i, int count) { int level = 0; foreach (int t in thresholds[i]) if (count >= t) level = t; return level; }
	}
}
