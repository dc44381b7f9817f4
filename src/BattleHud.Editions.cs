/*
 * Holds the drawing and timing code behind the match overlay and the result report, as one part of
 * a partial MonoBehaviour whose fields are shared across its parts. LoadStyling has to run before
 * any drawing, because it fills the fonts and the gradient texture that the drawing methods read.
 * The opening exchange runs as a small state machine on shared fields. ShowOpening resets those
 * fields, LocalOpening runs the countdown and the exchange, and DrawOpening reads them on every
 * GUI event while writing pickMask and pickLocked back. RevealOpening starts the reveal clock, and
 * DrawOpening's animation timings have to match its wait. After the match, ReadReport gathers a
 * Report once, and Rewards, ReportLine and ShowReceipt draw from it.
 */
using System.Collections;
using UnityEngine;

namespace Valrerex {
public sealed partial class BattleHud : MonoBehaviour {
	void LoadStyling() {
		display = Resources.Load<Font>("Typography/Cinzel");
		reading = Resources.Load<Font>("Typography/BarlowSemiCondensed-Regular");
		semibold = Resources.Load<Font>("Typography/BarlowSemiCondensed-SemiBold");
		strong = Resources.Load<Font>("Typography/BarlowSemiCondensed-Bold");
		if (!territoryFont) {
			// Runs only when no territory font is set yet. If the OS font lookup returns null, the
			// regular reading font is used instead.
			territoryFont = Font.CreateDynamicFontFromOSFont(new[] {
				"Georgia", "Times New Roman", "Liberation Serif"
			}, 24) ?? reading;
		}
		// A 1×64 texture with clamped wrapping, so a single column can be stretched over any panel
		// as a vertical gradient. Row 0 gets the first colour, row 63 the second, and the rows
		// between are blended.
		gradient = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
		for (var row = 0; row < 64; row++) gradient.SetPixel(0, row, Color.Lerp(Forge.Hex("080F19"), Forge.Hex("142130"), row / 63f));
		gradient.Apply();
	}
	void FieldPanel(Rect r) { MacInterface.DrawTexture(r, gradient); }
	/// <summary>
	/// Draws a one-pixel outline just inside r as four thin fills, leaving the inside untouched.
	/// </summary>
	void Edge(Rect r, Color c) {
		Fill(R(r.x, r.y, r.width, 1), c);
		Fill(R(r.x, r.yMax - 1, r.width, 1), c);
		Fill(R(r.x, r.y, 1, r.height), c);
		Fill(R(r.xMax - 1, r.y, 1, r.height), c);
	}
	void TerritoryName(Rect bounds, string name, int side) {
		// Each side keeps its own style, built the first time it is needed, because the font size
		// is shrunk to fit and has to persist between frames.
		ref var owned = ref nameStyles[side];
		var style = owned ?? (owned = new GUIStyle {
			font = territoryFont,
			richText = false,
			wordWrap = false,
			clipping = TextClipping.Clip,
			alignment = side == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight
		});
		// The colour is set on every call, but font size and label text are only recalculated when
		// the name or the width changes.
		style.normal.textColor = new Color32(249, 231, 190, 255);
		var label = nameLabels[side];
		// The check uses exact float equality, so any change in width, such as a window resize,
		// forces a new fit.
		var invalidated = fullNames[side] != name || nameWidths[side] != bounds.width;
		if (!invalidated) { GUI.Label(bounds, label, style); return; }
		fullNames[side] = name; nameWidths[side] = bounds.width;
		style.fontSize = 19; label.text = name;
		while (style.fontSize > 12 && style.CalcSize(label).x > bounds.width) style.fontSize--;
		if (style.CalcSize(label).x > bounds.width) {
			// ParseCombiningCharacters returns the start index of each text element. Cutting at
			// one of these never splits a surrogate pair or a combining mark.
			var units = System.Globalization.StringInfo.ParseCombiningCharacters(name);
			// Start one full grapheme short of the whole name.
			for (var boundary = units.Length - 1; boundary >= 0; boundary--) {
				// Substring up to the start of the element at boundary keeps every element before
				// it. For "Ana" (starts 0,1,2) the tries are "An…", "A…", then "…" alone if
				// nothing narrower fits.
				label.text = name.Substring(0, units[boundary]) + "…";
				if (style.CalcSize(label).x <= bounds.width) break;
			}
		}
		GUI.Label(bounds, label, style);
	}
	// One locked strip combines both players with responsive budgets.
	Rect TerritoryBounds {
		get {
			// The strip is at most 468 wide, centred near 54% of the screen and clamped between
			// the side margins. For W=1200: width 468, centred x 414, clamped to the upper limit
			// 1200−369−468 = 363.
			var width = Mathf.Min(468f, W - 709f);
			return R(Mathf.Clamp(W * .54f - width * .5f, 340f, W - 369f - width), 2, width, 56);
		}
	}
	/// <summary>
	/// Rounds to the nearest whole percent of 98. For example, 49 gives 50, 0 gives 0 and 98 gives
	/// 100.
	/// </summary>
	static int TerritoryPercent(int controlled) { return Mathf.RoundToInt(100f * controlled / 98f); }
	void Scoreboard(RankedRoom room) {
		// With no room, the local account name is shown. In a room, seat is the local index and 1
		// − seat is the opponent.
		var left = room == null ? AccountSession.LocalDisplayName : room.players[room.seat];
		// A guide takes priority over everything else. With no room, an unset practice deck gives
		// the generic AI label.
		var right = d.Guide != null ? "Training Rival" : room == null ? PracticeOpening.PracticeDeck == null ?
			"Practice AI" : PracticeOpening.PracticeOpponent : room.players[1 - room.seat];
		var bounds = TerritoryBounds;
		var width = bounds.width; var x = bounds.x; var opposite = bounds.xMax;
		var blue = d.Arena.BlueTerritory;
		var percent = TerritoryPercent(blue);
		var mineMedal = CommanderDisplay.For(room, 0);
		var opponentMedal = CommanderDisplay.For(room, 1);
		CommanderDisplay.Draw(R(x, 5, 40, 40), mineMedal.portrait);
		CommanderDisplay.Draw(R(opposite - 82, 5, 40, 40), opponentMedal.portrait);
		TerritoryName(R(x + 45, 2, width * .5f - 70, 24),
			left, 0);
		TerritoryName(R(x + width * .5f - 15, 2,
			width * .5f - 70, 24), right, 1);
		CardBack.Draw(R(opposite - 36, 2, 35, 49), otherBack, false);
		HudText(R(x + 45, 23, 78, 29), percent + "%", 23, Blue, TextAnchor.MiddleLeft);
		// Red's figure is 100 minus blue's rounded percent, so the two always add up to exactly
		// 100.
		HudText(R(opposite - 163, 23, 78, 29), (100 - percent) + "%", 23, Red, TextAnchor.MiddleRight);
		// The centred heading is left out of narrower strips so it does not overlap the two
		// percentages.
		if (width >= 360) Heading(R(bounds.center.x - 84, 26, 130, 22), "Territory", 13, Gold,
			TextAnchor.MiddleCenter);
		Fill(R(x, 54, width, 4), Red);
		// Red fills the whole bar and blue is drawn over it. At width 468 and 49 controlled, blue
		// covers 234 px.
		Fill(R(x, 54, width * blue / 98f, 4), Blue);
		// Six dividers split the bar into seven equal segments, about 66.9 px apart at width 468.
		for (var i = 1; i < 7; i++) Fill(R(x + width * i / 7f, 54, 1, 4), Ink);
		var edge = x + width * blue / 98f;
		Fill(R(edge - 1, 52, 2, 8),
			Gold); Fill(R(edge, 54, 1, 4),  Pale);
		// The hover card appears only while no menu is open and no winner is set.
		if (!menu && Hover(bounds) && d.Match.Winner < 0) {
			// The split point sits 20 px left of centre. The pointer counts as on the local half
			// only when it is clearly left of that.
			var myHalf = Pointer.x < bounds.center.x - 20f;
			var medal = myHalf ? mineMedal : opponentMedal;
			// A rank line adds 25 px of height, and the border and inner fill grow together.
			var add = string.IsNullOrEmpty(medal.rank) ? 0 : 25;
			var panelX = myHalf ? x : opposite - 282;
			Fill(R(panelX, 65, 282,
				58 + add), Gold);
			Fill(R(panelX + 1, 66, 280,
				56 + add), Ink);
			Caption(R(panelX + 6, 69, 270, 24), myHalf ? left : right, 18, Pale);
			Caption(R(panelX + 6, 94, 270, 23), medal.Detail ?? "", 16, Gold);
			if (!string.IsNullOrEmpty(medal.rank)) Caption(R(panelX + 6, 118, 270, 23), medal.rank, 16, Pale);
		}
	}
	// A turn label shown for about a second each turn: blue or red, then the
	// turn number.
	void Motion() {
		// During a guide, the banner is held back while guide text is being read, or while the
		// stored turn differs from the match turn.
		if (d.Guide != null && (GuideReading || turnNumber != d.Match.Turn)) return;
		// The elapsed time is scaled so the banner runs from 0 to 1 over 0.96 seconds. Outside
		// that window nothing is drawn.
		var elapsed = (Time.time - turnTime) / 0.96f;
		if (elapsed < 0 || elapsed >= 1 || menu || d.Match.Winner >= 0) return;
		// The envelope fades in over the first eighth and out over the last sixth. At elapsed 0.05
		// it is min(0.4, 1) = 0.4.
		var envelope = Mathf.Min(Mathf.Clamp01(elapsed * 8), Mathf.Clamp01((1 - elapsed) * 6));
		// The card slides down from y 66 to y 76 as the envelope rises to 1.
		var card = R(W * 0.5f - 123, 76 + (1 - envelope) * -10, 246, 38);
		Fill(card, new Color(0.045f, 0.075f, 0.095f, 0.9f * envelope));
		var color = turnSide == 0 ? Blue : Red;
		// The coloured underline grows outward from the centre, up to 196 px wide.
		color.a = envelope; Fill(R(card.center.x - 98 * envelope, card.yMax - 1, 196 * envelope, 1), color);
		var text = Pale; text.a = envelope;
		Label(card, (turnSide == 0 ? "Blue" : "Red") + " turn  ·  " + turnNumber, 18, text, true, TextAnchor.MiddleCenter);
	}
	void OnDestroy() {
		ReleaseStock();
		if (voice) Soundtrack.Narrating(false);
		if (foilRibbon) Destroy(foilRibbon);
		if (gradient) Destroy(gradient); if (display) Destroy(display); if (reading) Destroy(reading);
	}

	// The opening exchange: five cards are shown together and each is chosen
	// to throw away or keep before anything is drawn back. Both sides pick at
	// the same time with a shared countdown.
	internal bool ChoosingOpening { get { return openingCards != null; } }

	internal void ShowOpening() {
		// ToArray takes a separate copy. The cards chosen at the start can still be drawn after
		// the exchange changes the live hand.
		openingCards = d.Match.Hands[0].ToArray();
		pickMask = 0;
		pickLocked = false;
		pickStatus = "Preparing opening hands…";
		pickDuration = PickSeconds;
		// pickUntil 0 means no countdown has started. DrawOpening hides the timer and treats
		// picking as closed until it is set.
		pickUntil = 0;
		spreadAt = Time.unscaledTime;
		// A revealAt below zero marks the reveal as not started.
		revealAt = -1;
		overOpening = -1;
		menu = false;
		historyOpen = false;
	}
	internal void HideOpening() { openingCards = null; }

	// Turns the rejected hands face down, lifts the redraws out of the deck
	// beside them, then gathers everything into one ready hand.
	internal IEnumerator RevealOpening() {
		pickLocked = true;
		pickStatus = "";
		revealAt = Time.unscaledTime;
		if (pickMask != 0 && dealAudio && cardSlip) dealAudio.PlayOneShot(cardSlip, 0.35f);
		// These waits must match revealLength in DrawOpening: 0.38 s when nothing is replaced,
		// 1.52 s when the flip-and-redraw animation plays.
		yield return new WaitForSecondsRealtime(pickMask == 0 ? 0.38f : 0.34f + 1.18f);
	}

	// The opening against the computer: the player picks within the countdown,
	// then both hands are exchanged and revealed.
	internal IEnumerator LocalOpening(PracticeSubmission replay) {
		ShowOpening();
		// The pause covers the 0.25 s spread of cards from the tray before the countdown begins.
		yield return new WaitForSecondsRealtime(0.26f);
		pickUntil = Time.unscaledTime + PickSeconds;
		pickStatus = "";
		while (!pickLocked && Time.unscaledTime < pickUntil) yield return null;
		if (replay != null) replay.openingMask = pickMask;
		// The local mask is used as side 0's choice and the computer's exchange as side 1's.
		d.Match.ExchangeOpening(pickMask, d.Match.ComputerExchange(1));
		yield return RevealOpening();
		HideOpening();
	}

	static Rect InterpolateCard(Rect from, Rect destination, float amount) {
		// Mathf.SmoothStep clamps amount to 0..1. Callers can pass unbounded ratios, and the card
		// simply rests at the destination.
		amount = Mathf.SmoothStep(0, 1, amount);
		return new Rect(Vector2.Lerp(from.position, destination.position, amount),
			Vector2.Lerp(from.size, destination.size, amount));
	}

	void DrawOpening() {
		GUI.enabled = true;
		var now = Time.unscaledTime;
		var sinceReveal = now - revealAt;
		var revealing = revealAt >= 0;
		var choosing = !revealing && !pickLocked && now < pickUntil;
		var remaining = Mathf.Max(0, pickUntil - now);
		var revealLength = pickMask == 0 ? 0.38f : 1.52f;
		// Gathering starts 0.24 s before the reveal ends. With replacements it runs from 1.28 s to
		// 1.52 s after revealAt.
		var gather = revealing ? Mathf.Clamp01((sinceReveal - revealLength + .24f) / .24f) : 0;
		// Card width is limited by a maximum, by fitting five cards plus four 14 px gaps, and by
		// screen height. At 1200×720: min(242, 219.2, 289.3) = 219.2, giving x = 24.
		var width = Mathf.Min(242f, (W - 104) / 5, (H - 315) / 1.4f);
		var height = width * 1.4f;
		var x = (W - 5 * width - 56) / 2;
		var y = (H - height) / 2 + 8;
		Rect Slot(int column) { return R(x + column * (width + 14), y, width, height); }
		Fill(R(0, 0, W, H), new Color(.009f, .022f, .045f, .85f * (1 - gather)));
		Heading(R(0, y - 155, W, 53), revealing ? "Your Hand" : "Opening Hand", 39, Gold, TextAnchor.MiddleCenter);
		var status = revealing ? "" : !string.IsNullOrEmpty(pickStatus) ? pickStatus :
			pickLocked ? "Waiting for opponent…" : "Select cards to replace";
		Center(R(0, y - 101, W, 30), status, 20, Pale);
		if (!revealing && pickUntil > 0 && !pickLocked) {
			Center(R(0, y - 70, W, 36), Mathf.CeilToInt(remaining).ToString(), 26, Gold);
			Fill(R(W / 2 - 170, y - 26, 340, 4), Muted);
			Fill(R(W / 2 - 170, y - 26, 340 * Mathf.Clamp01(remaining / pickDuration), 4), Gold);
		}
		var hovered = -1;
		var replacing = 0;
		// If more than one slot is under the pointer, the last one wins.
		for (var i = 0; i < 5; i++) if (Hover(Slot(i))) hovered = i;
		// hoveredAt resets whenever the hovered card changes, so the inspection delay starts again
		// for each card.
		if (hovered != overOpening) { overOpening = hovered; hoveredAt = now; }
		var current = Event.current;
		if (choosing && current.type == EventType.KeyDown) {
			// Alpha1 to Alpha5 are consecutive key codes, so keys 1 to 5 map to bits 0 to 4 of
			// pickMask.
			var key = (int)current.keyCode - (int)KeyCode.Alpha1;
			if (key >= 0 && key < 5) { pickMask ^= 1 << key; current.Use(); }
			else if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter) { pickLocked = true; current.Use(); }
		}
		for (var i = 0; i < 5; i++) {
			if (choosing && current.type == EventType.MouseDown && current.button == 0 && hovered == i) {
				pickMask ^= 1 << i;
				current.Use();
			}
			if ((pickMask & 1 << i) != 0) replacing++;
		}
		// A card held under the pointer long enough is drawn last, enlarged.
		var inspecting = choosing && hovered >= 0 && now - hoveredAt >= InspectionDelay;
		// Passes 0 to 4 draw the cards in order and skip the card being inspected. Pass 5 draws
		// that card last so it sits on top. With card 2 inspected, the order is 0, 1, 3, 4, 2.
		for (var pass = 0; pass < 6; pass++) {
			var i = pass == 5 ? hovered : pass;
			if (pass == 5 && !inspecting) continue;
			if (pass < 5 && inspecting && i == hovered) continue;
			var replace = (pickMask & 1 << i) != 0;
			var slot = Slot(i);
			var tray = R(W / 2 + (i - 2) * 96 - 45, TrayTop + 8, 90, 126);
			// Each card grows from its tray position into its slot over 0.25 s after spreadAt.
			var card = InterpolateCard(tray, slot, (now - spreadAt) / .25f);
			if (inspecting && i == hovered) {
				var size = width + Mathf.Min(54, width * .27f);
				card = R(Mathf.Clamp(slot.center.x - size / 2, 10, W - size - 10), slot.center.y - size * .7f, size, size * 1.4f);
			}
			var faceDown = false;
			var original = !revealing;
			// A replaced card travels to the deck for 0.34 s, then back as the new card for 0.48
			// s. turn rises 0→1 and falls back to 0, so the back shows from about 0.17 s to 0.58
			// s.
			if (revealing && replace && sinceReveal < .82f) {
				var deck = DeckRect(TrayTop, 0, 1);
				original = sinceReveal < .34f;
				card = original ? InterpolateCard(slot, deck, sinceReveal / .34f) :
					InterpolateCard(deck, slot, (sinceReveal - .34f) / .48f);
				var turn = original ? sinceReveal / .34f : (.82f - sinceReveal) / .48f;
				faceDown = turn > .5f;
				// The width follows |cos(π·turn)|, kept at 3.5% at least, so the card looks
				// edge-on at the halfway point. It stays centred while narrowing.
				var narrowed = card.width * Mathf.Max(.035f, Mathf.Abs(Mathf.Cos(Mathf.PI * turn)));
				card.x += (card.width - narrowed) * .5f;
				card.width = narrowed;
			}
			card = InterpolateCard(card, tray, gather);
			if (!revealing && (replace || hovered == i))
				Fill(R(card.x - 3, card.y - 3, card.width + 6, card.height + 6), replace ? rose : Gold);
			if (faceDown) CardBack.Draw(card, ownBack, false);
			else DrawFace(card, original ? openingCards[i] : d.Match.Hands[0][i]);
			if (replace && !revealing) {
				Fill(card, new Color(.12f, .01f, .02f, .42f));
				var tag = R(slot.x, inspecting && i == hovered ? card.yMax - 35 : slot.yMax + 6, slot.width, 29);
				Fill(tag, navy);
				Center(tag, "Replace", 18, rose);
			}
		}
		if (choosing) {
			var button = R(W / 2 - 139, y + height + 48, 278, 57);
			// The label counts the toggled bits: 0 gives "Keep Hand", 1 gives "Replace 1 Card", 5
			// gives "Replace All".
			var caption = replacing == 5 ? "Replace All" : replacing == 0 ? "Keep Hand" :
				replacing == 1 ? "Replace 1 Card" : "Replace " + replacing + " Cards";
			if (BattleAction(button, caption, true, true)) pickLocked = true;
		}
	}

	/// <summary>
	/// Unscaled time keeps the report animations running at the same pace whatever Time.timeScale
	/// is.
	/// </summary>
	float ReportClock { get { return Time.unscaledTime; } }

	// Match Honor is read on request; the ranked panel offers a retry when it
	// could not be confirmed.
	async void ReadReceipt() {
		// Both flags are set before the await, so the panel shows the checking text and hides
		// Retry until the call returns.
		receiptOpen = true; readingReceipt = true;
		receipt = await PlayerAccount.MatchHonorEstimate(AccountSession.ResultSession);
		readingReceipt = false;
	}
	void ShowReceipt(Report m) {
		PaintReport(R(0, 0, 1200, 720), new Color(0, 0, 0, 0.82f));
		Trim(R(282, 174, 636, 372), Gold);
		Caption(R(304, 196, 592, 42), "Ranked Match", 26, Gold, true);
		Caption(R(304, 249, 592, 34), m.left + "   vs   " + m.right, 21, Pale);
		Caption(R(304, 291, 592, 30), "Turn " + m.turn + "   ·   " + m.percent + "% territory", 18, Pale);
		Caption(R(304, 331, 592, 28), receipt == null ? "" :
			receipt.End.LocalDateTime.ToString("MMMM d, yyyy  ·  h:mm tt"), 17, Pale);
		// A null receipt makes the conditional test false, and the unconfirmed message is shown.
		Caption(R(304, 371, 592, 43), readingReceipt ? "Checking this match…" : receipt?.Delta.HasValue == true ?
			receipt.Honor + " Honor" : "Honor has not been confirmed for this match.", 20, Gold);
		if (MenuOption(R(338, 451, 250, 48), "Back to Results")) receiptOpen = false;
		// Retry appears only when no request is pending and no delta came back, which includes a
		// null receipt.
		if (!readingReceipt && receipt?.Delta == null && MenuOption(R(616, 451, 240, 48), "Retry")) ReadReceipt();
	}

	// Everything the panel states, gathered once: a notice while the ranked
	// result is still being recorded, then the exact figures and the progress
	// the server granted.
	Report ReadReport() {
		var r = RankedRoom.Current;
		var m = new Report {
			xp = d.MatchXP, mode = d.ReportMode,
			won = d.Match.Winner == 0,
			percent = d.FinalPercent,
			turn = d.Match.Turn, seconds = r != null ? r.elapsed : d.ReportSeconds,
			challenge = d.CompletedChallenges(), action = "Play Again"
		};
		// The totals are indexed by seat, so a is always the local player and b the opponent.
		// Arrays of any length other than 2 are ignored.
		var shown = r == null ? d.localReport : r.totals;
		var seat = r != null ? r.seat : 0;
		if (shown != null && shown.Length == 2) { m.a = shown[seat]; m.b = shown[1 - seat]; }
		if (r != null && r.players?.Length == 2) { m.left = r.players[seat]; m.right = r.players[1 - seat]; }
		if (d.Guide != null) {
			m.action = AccountSession.TrainingEnd ? "Continue" : "Training Options";
			m.notice = AccountSession.TrainingEnd ? AccountSession.TrainingSaved ? "Continue to choose your starter deck." :
				"Saving your progress… You can continue from the menu." : "Review a lesson or explore card editions.";
		}
		if (m.mode == "Practice") {
			if (m.xp != null) {
				if (m.xp.gold > 0) m.gold = m.xp.gold;
				// The plain notice is used whenever season data exists or no positive gold was
				// given.
				m.notice = m.xp.season != null || !m.gold.HasValue ? "Practice complete · Honor unchanged" :
					"Practice complete   ·   +" + m.gold + " Gold";
			} else if (d.localForfeit) m.notice = "Forfeited · No completion rewards";
			else if (d.ReportPractice == null) m.notice = "Practice complete · No rewards";
			else m.notice = AccountSession.ResultSession?.PracticeNotice ?? "Confirming Practice rewards…";
		}
		// Without a room, the Report is finished here. Campaign, friendly and ranked branches
		// below need r.
		if (r == null) {
			if (m.mode == "Sandbox") { m.action = "Back to Sandbox"; m.left = "Blue"; m.right = "Red"; }
			else if (d.Guide == null) m.right = PracticeOpening.PracticeOpponent;
			return m;
		}
		if (r.IsCampaign) {
			m.action = m.won ? "Continue Story" : "Retry Battle";
			m.ready = r.rewards?.settled == true;
			m.notice = d.RankedResult;
			return m;
		}
		if (r.friendly) {
			m.action = "Play Again";
			return m;
		}
		// Until the server settles the rewards, the breakdown stays out of view.
		if (r.rewards?.settled != true) { m.notice = "Recording ranked result…"; return m; }
		m.gold = r.rewards.gold;
		// Honor comes from the settled rewards first, then from match history. Only if neither
		// exists is a notice shown, which depends on whether the lookup has finished.
		if (r.rewards.hasHonor) m.delta = r.rewards.honorDelta;
		else if (d.historyHonor.HasValue) m.delta = d.historyHonor;
		else m.notice = d.honorLookupFinished ? "Check Match History" : "Updating Honor…";
		var progress = d.finalRanks?.progress;
		if (progress != null) {
			m.rank = d.finalRanks.self?.tier;
			m.previous = d.initialRank; m.honor = progress.honor;
			m.next = progress.nextRank; m.target = progress.target;
		}
		return m;
	}
	static void PaintReport(Rect rect, Color c) {
		// Multiplying with the current GUI.color keeps any outer tint, and the old colour is
		// restored after drawing.
		var tint = GUI.color; GUI.color = tint * c;
		MacInterface.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = tint;
	}
	void Caption(Rect r, string s, int size, Color color, bool heading = false, TextAnchor align = TextAnchor.MiddleCenter) {
		if (string.IsNullOrEmpty(s)) return;
		var label = new GUIContent(s);
		while (size > 12 && Style(size, color, false, align, heading).CalcSize(label).x > r.width) size--;
		var style = new GUIStyle(Style(size, color, false, align, heading)) {
			font = heading ? display : PracticeOpening.MenuSerif
		};
		while (style.fontSize > 12 && style.CalcSize(label).x > r.width) style.fontSize--;
		var before = style.normal.textColor;
		// A black copy is drawn 1 px right and 2 px down as a shadow. The colour is then restored
		// for the real label.
		style.normal.textColor = Color.black;
		GUI.Label(R(r.x + 1, r.y + 2, r.width, r.height), label, style);
		style.normal.textColor = before;
		GUI.Label(r, label, style);
	}
	void Trim(Rect r, Color edge) { PaintReport(r, edge); PaintReport(R(r.x + 1, r.y + 1, r.width - 2, r.height - 2), navy); }
	void ReportPortrait(float x, Standout s, Color tint) {
		Caption(R(x - 9, 450, 212, 26), "Most Valuable Unit", 15, Gold, true);
		var art = R(x + 37, 327, 120, 120); Trim(art, Hover(art) ? tint : Gold);
		// Only part of the artwork is drawn, using the given texture coordinates. A missing name
		// or texture shows a dash instead.
		if (s != null && !string.IsNullOrEmpty(s.name) && d.Art.TryGetValue(s.name, out var artwork) && artwork)
			MacInterface.DrawTextureWithTexCoords(R(art.x + 3, 330, 114, 114), artwork, R(.23f, .424f, .54f, .386f));
		else Caption(art, "—", 30, Pale);
		Caption(R(x - 6, 472, 206, 36), s?.name, 20, Pale, true);
		if (s != null && !string.IsNullOrEmpty(s.name)) {
			var statsButton = R(x + 29, 508, 136, 28);
			Trim(statsButton, tint);
			Caption(statsButton, "View Stats", 15, Pale);
			// Invisible buttons over the portrait and the stats strip both select the unit. They
			// work only while the GUI is enabled and no unit is selected yet.
			if (GUI.enabled && selectedStar == null && (GridKeys.Button(art, GUIContent.none, GUIStyle.none)
				|| GridKeys.Button(statsButton, GUIContent.none, GUIStyle.none))) selectedStar = s;
		}
	}
	void ReportLine(int row, string label, int? a, int? b, float f) {
		// Values are scaled by f and grouped with N0. For example, 1200 at f=0.5 shows "600", and
		// null shows a dash.
		string Value(int? n) => n.HasValue ? Mathf.RoundToInt(n.Value * f).ToString("N0") : "—";
		var y = 325 + row * 45;
		Caption(R(345, y, 114, 39), Value(a), 24, sky);
		Caption(R(460, y, 280, 39), label, 19, Pale);
		Caption(R(741, y, 114, 39), Value(b), 24, rose);
		// Only rows 0 to 2 get a separator beneath them.
		if (row < 3) PaintReport(R(345, y + 42, 510, 1), new Color(.25f, .31f, .36f, .58f));
	}
	// A ranked result shows what the match was worth; anything else shows its
	// result notice.
	void Rewards(Report m, float f) {
		// An unsettled or non-ranked report never has gold here. Its notice is shown, or the
		// heading-styled "Battle Summary" when there is no notice.
		if (m.mode != "Ranked" || !m.gold.HasValue) {
			Caption(R(145, 149, 910, 64), string.IsNullOrEmpty(m.notice) ? "Battle Summary" : m.notice, 24, Pale,
				string.IsNullOrEmpty(m.notice));
			return;
		}
		var coin = Resources.Load<Texture2D>("MainMenu/rewardCoins");
		if (coin) MacInterface.DrawTexture(R(826, 155, 54, 50), coin, ScaleMode.ScaleToFit);
		Caption(R(890, 150, 163, 60), "+" + Mathf.RoundToInt(m.gold.Value * f) + " Gold", 25, Gold, false, TextAnchor.MiddleLeft);
		// This button appears only when the honor lookup finished without a delta. It opens the
		// receipt panel through ReadReceipt.
		if (!m.delta.HasValue && m.notice == "Check Match History") {
			var check = R(493, 146, 241, 36);
			Trim(check, Gold);
			Caption(check, "Check Match Honor", 17, Pale);
			if (!receiptOpen && selectedStar == null && GridKeys.Button(check, GUIContent.none, GUIStyle.none)) ReadReceipt();
		} else {
			Caption(R(488, 149, 252, 38), m.delta.HasValue ? m.delta.Value.ToString("+0;-0;0") + " Honor" : m.notice,
				m.delta.HasValue ? 23 : 18, m.delta.HasValue ? m.delta.Value < 0 ? rose : mint : Pale);
		}
		if (string.IsNullOrEmpty(m.rank)) {
			Caption(R(164, 150, 320, 61), "Ranked Rewards", 22, Pale, true);
			return;
		}
		// rankAt is set on the first frame a rank is shown, so the count-up starts from that
		// moment.
		if (rankAt < 0) rankAt = ReportClock;
		// The delta moves the count and the bar together.
		var portion = Mathf.SmoothStep(0f, 1f, (ReportClock - rankAt) / .85f);
		// Honor counts up from honor − delta over 0.85 s. For honor 1250 and delta 20 it starts at
		// 1230 and reads 1240 at the midpoint.
		var honor = m.honor - Mathf.RoundToInt((1 - portion) * m.delta.GetValueOrDefault());
		var icon = Resources.Load<Texture2D>("Opening/Ranks/" + m.rank.ToLowerInvariant());
		if (icon) MacInterface.DrawTexture(R(144, 138, 88, 84), icon, ScaleMode.ScaleToFit);
		var promoted = m.delta.GetValueOrDefault() > 0 && !string.IsNullOrEmpty(m.previous) &&
			!string.Equals(m.previous, m.rank, System.StringComparison.OrdinalIgnoreCase);
		Caption(R(247, 144, 237, 40), (promoted ? "Promoted to " : "") + m.rank, 24, Gold, true, TextAnchor.MiddleLeft);
		// With a target, the bar shows progress through the last 100 before it: honor 1250 and
		// target 1300 give 0.5. Without a target it is full when there is no next rank, and empty
		// otherwise.
		var p = m.target > 0 ? Mathf.Clamp01((honor - (m.target - 100)) / 100f) :
			string.IsNullOrEmpty(m.next) ? 1f : 0f;
		PaintReport(R(250, 186, 487, 6), Color.black);
		PaintReport(R(250, 186, 487 * p, 6), Gold);
		Caption(R(248, 194, 490, 25), honor + " Honor" +
			(string.IsNullOrEmpty(m.next) ? "" : " · " + Mathf.Max(0, m.target - honor) + " to " + m.next), 16, Pale,
			false, TextAnchor.MiddleLeft);
	}
}
}
