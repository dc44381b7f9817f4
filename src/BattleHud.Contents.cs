/*
 * Renders the battle screen in immediate-mode GUI, so every method here runs once per GUI event
 * and rebuilds its layout from current state on each call. DrawHud is the entry point: it applies
 * the UI scale, then hands off to exactly one screen (opening, loss prompt, history, or the main
 * contents). DrawHudContents may in turn hand off to the special-card picker, guide, review or
 * finale; otherwise it draws the top bar, hand tray, mana panel, captions and battle menu, in that
 * order. Per-slot caches for hand hints and card lift persist across frames and refresh when the
 * hand or turn changes. Bug reports are sent asynchronously and report progress through shared
 * message fields.
 */
using System.Linq;
using UnityEngine;

namespace Valrerex
{
public sealed partial class BattleHud : MonoBehaviour
{
    /// <summary>
    /// Set to 1 by the Main Menu option and cleared to 0 on every pass while the menu is closed, so
    /// a pending leave request never outlives the menu.
    /// </summary>
    int leaveBattle;

    /// <summary>
    /// Modal picker that pages through d.choices four at a time. Clicking a face passes its
    /// absolute index to ChooseSpecial; Cancel or Escape passes -1.
    /// </summary>
    void DrawCosmicChoice()
    {
        Card[] choices = d.choices;
        // Ceiling division: 9 choices give (9+3)/4 = 3 pages, and an empty array gives 0.
        int pages = (choices.Length + 3) / 4;
        // shown is the count on the current page: with 9 choices on page index 2, first is 8 and
        // shown is 1.
        int first = d.choicePage * 4, shown = Mathf.Min(4, choices.Length - first);
        // Each card takes the smaller of a quarter of the panel width (less gaps) and the height
        // that fits at a 1.4 aspect ratio. At W=1280 and H=720, width is 860 and card is
        // min(198.75, 364.3) = 198.75, so tall is 278.25.
        float width = Mathf.Min(W - 40, 860), card = Mathf.Min((width - 65) / 4,
            (H - 210) / 1.4f), tall = card * 1.4f,
            left = (W - width) / 2, top = (H - tall - 154) / 2;
        Fill(R(0, 0, W, H), new Color(0, 0, 0, .79f));
        // The gold fill followed by an ink fill inset by 2px leaves a 2px gold border.
        Fill(R(left, top, width, tall + 154), Gold);
        Fill(R(left + 2, top + 2, width - 4, tall + 150), Ink);
        Heading(R(left, top + 9, width, 34), d.SelectedSpell.name, 24, Gold, TextAnchor.MiddleCenter);
        // The prompt is chosen by comparing the spell name with a literal, so any other spell gets
        // the hand-copy text.
        Center(R(left, top + 43, width, 26), d.SelectedSpell.name == "Assembly Protocol"
            ? "Select a Titanforge card to draw it immediately and shuffle your deck."
            : "Choose a card from your hand to shuffle three copies into your deck.",
            16, Pale);
        for (int i = 0; i < shown; i++)
        {
            // Each slot is card+10 wide and the row is centred on W/2; the +5 centres the gap.
            // With 4 cards of 198.75 at W=1280, the first x is 640 - 417.5 + 5 = 227.5.
            Rect r = R(W / 2 - shown * (card + 10) / 2 + 5 + i * (card + 10), top + 78, card, tall);
            if (Hover(r)) Fill(R(r.x - 2, r.y - 2, card + 4, tall + 4), Gold);
            DrawFace(r, choices[first + i]);
            // Returns right after choosing, so the rest of the panel is not drawn in the same
            // pass.
            if (GridKeys.Button(r, GUIContent.none, GUIStyle.none)) { d.ChooseSpecial(first + i); return; }
        }
        float buttonTop = top + tall + 91;
        if (pages > 1)
        {
            // Previous is enabled only past the first page, and Next only while another page
            // remains.
            if (BattleAction(R(left + 16, buttonTop, 138, 42), "Previous", first > 0)) d.choicePage--;
            if (BattleAction(R(left + width - 154, buttonTop, 138, 42), "Next", d.choicePage + 1 < pages)) d.choicePage++;
            Center(R(W / 2 + 86, buttonTop, 84, 42), $"{d.choicePage + 1} / {pages}", 15, Pale);
        }
        // && binds tighter than ||, so either the Cancel button or an Escape key-down cancels.
        if (BattleAction(R(W / 2 - 75, buttonTop, 150, 42), "Cancel", true)
            || Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            d.ChooseSpecial(-1);
    }

    /// <summary>
    /// Caches HandRequirement per hand slot. The entry is recomputed when the card, turn,
    /// d.VisibleRosterRevision or hand size changes, or after its 0.15 s lifetime (Item5) runs out.
    /// Item6 is the cached message, and null means no warning.
    /// </summary>
    string HandHint(Battle battle, int index, Card card)
    {
        int cards = battle.Hands[0].Count;
        if (!handHints.TryGetValue(index, out var key) || key.Item1 != card || key.Item2 != battle.Turn
            || key.Item3 != d.VisibleRosterRevision || key.Item4 != cards || Time.unscaledTime >= key.Item5)
            handHints[index] = key = (card, battle.Turn, d.VisibleRosterRevision, cards, Time.unscaledTime + .15f,
                battle.HandRequirement(index, 0));
        return key.Item6;
    }

    /// <summary>
    /// Draws only during Repaint: a dim wash over the face, then a tag strip with one or two rows
    /// for the mana and requirement messages.
    /// </summary>
    void HandWarning(Rect face, bool needsMana, string reason)
    {
        if (Event.current.type != EventType.Repaint) return;
        Fill(face, new Color(.015f, .035f, .058f, .235f));
        // Two stacked rows need 32px; a single message needs 17.
        float warningHeight = needsMana && reason != null ? 32 : 17;
        // The strip sits just above the bottom 15.7% of the face: on a 119px face that leaves
        // about 18.7px below it.
        Rect tag = R(face.x + 1, face.yMax - face.height * .157f - warningHeight,
            face.width - 2, warningHeight);
        // Shrinks the font one step at a time from 12 until the text fits the strip width less 3.
        // It stops at 8 and draws at that size even if the text still overflows.
        void Row(string message, float y, Color tint)
        {
            GUIContent content = new GUIContent(message);
            int size = 12;
            while (size > 8 && Style(size, tint, true, TextAnchor.MiddleCenter)
                .CalcSize(content).x > tag.width - 3) size--;
            Label(R(tag.x, y, tag.width, 16), message, size, tint, true, TextAnchor.MiddleCenter);
        }
        Fill(tag, new Color(.015f, .036f, .067f, .96f));
        // The top rule is blue when only mana is lacking and gold whenever a requirement message
        // is shown.
        Fill(R(tag.x, tag.y, tag.width, 1), reason == null ? new Color(.53f, .81f, 1) : Gold);
        if (needsMana) Row("Not Enough Mana", tag.y + 1, new Color(.65f, .86f, 1));
        // When both messages apply, the requirement row moves below the mana row.
        if (reason != null) Row(reason, tag.y + (needsMana ? 16 : 1), Gold);
    }

    /// <summary>
    /// Eased vertical lift per hand slot, aiming for 9 when selected, 6 when hovered and 0
    /// otherwise. Slots past the end of cardRise snap to the target without easing.
    /// </summary>
    float HandLift(int slot, bool selected, bool hover)
    {
        if (slot >= cardRise.Length)
            return selected ? 9 : hover ? 6 : 0;
        // Advances at most once per frame and only on Repaint, so the layout and input events in
        // the same frame do not speed the easing up.
        if (Event.current.type == EventType.Repaint && riseFrame[slot] != Time.frameCount)
        {
            riseFrame[slot] = Time.frameCount;
            float target = selected ? 9 : hover ? 6 : 0;
            // Frame-rate independent smoothing: at 60 fps the factor is 1 - e^-0.433 ≈ 0.35,
            // covering about 35% of the remaining gap each frame.
            cardRise[slot] = Mathf.Lerp(cardRise[slot], target,
                1 - Mathf.Exp(-26 * Time.unscaledDeltaTime));
        }
        return cardRise[slot];
    }

    /// <summary>
    /// strength runs from 0 to 1. Below 0.02 nothing is drawn; otherwise four halo rings spread
    /// outward before the solid edge.
    /// </summary>
    void HandHighlight(Rect r, float strength, bool selected)
    {
        if (strength < .02f) return;
        Color tint = selected ? Gold : Pale;
        Color halo = tint;
        // The first ring starts at 16% of strength and each outer ring keeps 65% of the previous
        // alpha.
        halo.a = .16f * strength;
        for (int i = 1; i <= 4; i++)
        {
            Edge(R(r.x - i, r.y - i, r.width + 2 * i, r.height + 2 * i), halo);
            halo.a *= .65f;
        }
        tint.a = strength;
        Edge(R(r.x - 1, r.y - 1, r.width + 2, r.height + 2), tint);
        if (selected)
        {
            Fill(R(r.x, r.yMax + 2, r.width, 2), Gold);
            Matrix4x4 oldMatrix = GUI.matrix;
            Vector2 center = new Vector2(r.center.x, r.yMax + 3);
            // Rotates 45° about the marker's centre by translating it to the origin, rotating, and
            // translating back. Composing with the current matrix keeps the UI scale.
            GUI.matrix = oldMatrix * Matrix4x4.TRS(center, Quaternion.Euler(0, 0, 45), Vector3.one)
                * Matrix4x4.Translate(-center);
            Fill(R(center.x - 4, center.y - 4, 8, 8), Gold);
            // The smaller ink square inside the gold one turns the marker into an outlined
            // diamond.
            Fill(R(center.x - 2, center.y - 2, 4, 4), Ink);
            // Restores the matrix so later drawing is not rotated.
            GUI.matrix = oldMatrix;
        }
    }

    void DrawHud()
    {
        // Nothing is drawn while CourtSettings is visible.
        if (d == null || CourtSettings.Visible) return;
        Measure();
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        if (ChoosingOpening)
        {
            DrawOpening();
            return;
        }
        // Clears a stale forfeit confirmation whenever forfeiting is not allowed, so the loss
        // prompt cannot appear then.
        if (!d.CanForfeit) confirmLoss = false;
        if (LossPrompt) { ConfirmLoss(); return; }
        if (historyOpen)
        {
            // Forced on because an earlier pass may have left GUI.enabled false.
            GUI.enabled = true;
            DrawHistory();
            return;
        }
        if (!Pinned)
        {
            DrawHudContents();
            // The history button is skipped while a star is selected, and during an active finale
            // until it is complete and InspectionDelay has passed since reportAt.
            if ((!d.FinaleComplete || showStats) && CanHistory && selectedStar == null
                && (!d.FinaleActive || d.FinaleComplete && ReportClock - reportAt > InspectionDelay))
            {
                GUI.enabled = true;
                DrawHistoryButton();
            }
            return;
        }
        // While pinned, the contents are drawn only on Repaint, so HUD controls under the
        // inspector never receive input events.
        if (Event.current.type != EventType.Repaint) return;
        DrawHudContents();
        DrawBattleInspector(pinCard, pinUnit, TrayTop);
    }

    void DrawHudContents()
    {
        // Guide tours, review and finale each take over the whole HUD and return early.
        if (d.Guide?.tour == true) { if (menu) DrawGuideMenu(); else DrawCardTour(); return; }
        if (d.ReviewOpen) { DrawReview(); return; }
        if (d.FinaleActive) { DrawFinale(); return; }
        Battle b = d.Match;
        // The picker appears only on side 0's turn, with no winner and nothing busy.
        if (d.choices != null && !d.Busy && b.Side == 0 && b.Winner < 0)
        {
            DrawCosmicChoice();
            return;
        }
        if (menu || Coaching || GuideReading) GridKeys.Navigation(false);
        bool reveal = revealCard != null;
        // During a reveal everything is disabled. While guide text is being read, controls are
        // enabled only for Repaint, so they look normal but ignore input.
        GUI.enabled = !reveal && (!GuideReading || Event.current.type == EventType.Repaint);

        foreach (Miniature m in d.Pieces.Values)
            if (m.gameObject.activeSelf && (b.Winner < 0 || d.ShowingActions))
            {
                var pos = d.Arena.View.WorldToScreenPoint(m.transform.position + Vector3.up * m.PlateHeight);
                // Screen points have a bottom-left origin, so y is flipped against H. Both axes
                // are divided by scale to cancel the GUI matrix.
                float x = pos.x / scale, y = H - pos.y / scale;
                DrawPlate(m, x, y);
            }
        DrawImpacts();
        FieldPanel(R(0, 0, W, 66));
        Fill(R(0, 65, W, 1), Gold * .74f);
        MacInterface.DrawTexture(R(18, 5, 159, 55), d.Logo, ScaleMode.ScaleToFit);
        RankedRoom ranked = HandReviewPath != null && reviewRoom != null ? reviewRoom : RankedRoom.Current;
        Heading(R(203, 6, 188, 20),
            d.Guide != null ? "TUTORIAL"
                : ranked != null ? ranked.DuelTitle
                : BattleDirector.RangedPractice ? "RANGED PRACTICE"
                : BattleDirector.TraitPractice ? "TRAIT PRACTICE"
                : BattleDirector.Conquest ? "CONQUEST" : "PRACTICE",
            12, Gold, TextAnchor.MiddleLeft);
        // Shows "Sudden death" once the presented turn passes ScoreTurn.
        HudText(R(203, 25, 210, 32), d.PresentedTurn <= b.ScoreTurn
                ? $"Turn {d.PresentedTurn}  /  {b.ScoreTurn}" : "Sudden death",
            22, Pale, TextAnchor.MiddleLeft);
        Scoreboard(ranked);
        DrawTurnStatus(ranked);
        if (Coaching)
        {
            GUI.enabled = true;
            GridKeys.Navigation(true);
            hoverCard = null;
            hoverUnit = null;
            inspectFrame = -100;
            if (menu) DrawGuideMenu();
            else DrawCoach();
            return;
        }
        // The settings button is narrower when the forfeit flag sits beside it.
        settings = d.CanForfeit ? R(W - 123, 15, 68, 36) : R(W - 101, 15, 86, 36);
        if (d.CanForfeit && !menu && !Pinned && revealCard == null && d.choices == null) Flag();
        // The menu cannot be opened while discarding, while dealing, or while a guided battle is
        // busy.
        bool menuEnabled = !d.Discarding && !Dealing && (d.Guide == null || !d.Busy);
        Trim(settings, !menuEnabled ? Muted : Hover(settings) ? Pale : Gold);
        HudText(settings, d.CanForfeit ? "Menu" : Hover(settings) ? "Menu · Esc" : "Settings", 17,
            !menuEnabled ? Muted : Hover(settings) ? Pale : Gold, TextAnchor.MiddleCenter);
        if (menuEnabled && GridKeys.Button(settings, GUIContent.none, GUIStyle.none))
            menu = !menu;
        float tray = TrayTop;
        FieldPanel(R(0, tray, W, 158)); Fill(R(0, tray, W, 1), Gold * .75f);
        var hand = b.Hands[0];
        // handRects only ever grows to the hand size and is never shrunk.
        if (handRects.Length < hand.Count) System.Array.Resize(ref handRects, hand.Count);
        // Counts hand cards not yet shown (less one card in flight) as still in the deck. For
        // example, 20 in deck, 5 in hand, 3 shown and one airborne gives 21.
        float startX = HandBounds.x, handWidth = HandBounds.width,
              deckCount = b.DeckCount(0) + hand.Count - ShownHandCount - (airborne ? 1 : 0);
        Fill(R(110, tray + 12, 1, 134), Forge.Hex("43505B"));
        // One card back per 8 cards, rounded up: 21 gives 3 stacks and 0 gives none.
        int stacks = Mathf.CeilToInt(deckCount / 8f);
        for (int i = 0; i < stacks; i++) CardBack.Draw(DeckRect(tray, i, stacks), ownBack);
        Heading(R(3, tray + 96, 103, 20), "CARDS IN DECK", 11, Gold, TextAnchor.MiddleCenter);
        HudText(R(3, tray + 114, 103, 31), deckCount.ToString(), 24, Pale, TextAnchor.MiddleCenter);

        Texture2D first = hand.Count > 0 ? d.Face(hand[0]) : null;
        // Card width follows the first face's aspect ratio at a height of 119, or falls back to 85
        // when there is no texture.
        float width = first ? 119f * first.width / first.height : 85;
        // Each card takes width+7; the +7 in the numerator allows for the missing trailing gap. A
        // width of 700 and cards of 85 give floor(689/92) = 7. The result is never below 1.
        int fit = Mathf.Max(1, Mathf.FloorToInt((handWidth - 18 + 7) / (width + 7)));
        handCapacity = fit;
        int count = pendingDraw && !Dealing ? ShownHandCount : hand.Count;
        int pages = Mathf.Max(1, Mathf.CeilToInt((float)count / fit));
        // While a card is airborne, the page follows the dealing position; otherwise it is clamped
        // into range.
        page = airborne ? Dealt / fit : Mathf.Clamp(page, 0, pages - 1);
        Rect legend = R(startX, tray + 4, 163, 23);
        PracticeOpening.NumberedCaption(legend, d.Discarding ? "Select Excess Cards" : $"Your Hand {ShownHandCount} / 8",
            16, Gold, TextAnchor.MiddleLeft, display, true);
        if (pages > 1)
        {
            // The arrows wrap around through the modulo.
            if (Button(R(startX + 166, tray + 4, 22, 20), "‹", Gold, !Dealing)) page = (page + pages - 1) % pages;
            Label(R(startX + 191, tray + 4, 58, 20), $"{page + 1} / {pages}", 11, Muted, false, TextAnchor.MiddleLeft);
            if (Button(R(startX + 235, tray + 4, 22, 20), "›", Gold, !Dealing)) page = (page + 1) % pages;
        }
        int shown = Mathf.Min(fit, count - page * fit);
        // Centres the visible cards with 7px gaps between them.
        float left = startX + (handWidth - shown * width - Mathf.Max(0, shown - 1) * 7) * .5f;
        Card hovered = null; int hoveredIndex = -1;
        for (int offset = 0; offset < fit && page * fit + offset < count; offset++)
        {
            int index = page * fit + offset;
            Card card = hand[index];
            Rect r = R(left + offset * (width + 7), tray + 31, width, 119);
            bool sel = d.Selected == index || d.Discards.Contains(index);
            // The hit area reaches up by the current lift, so a rising card does not lose hover.
            Rect hit = r; if (index < cardRise.Length) hit.yMin -= cardRise[index];
            float lift = HandLift(index, sel, !Dealing && Hover(hit) && !menu);
            r.y -= lift; hit.yMin = r.y;
            bool under = !Dealing && Hover(hit) && !menu;
            if (under) { hovered = card; hoveredIndex = index; }
            // A hovered card that is not selected gets at least strength 4/6 for its highlight.
            if (under && !sel) lift = Mathf.Max(lift, 4);
            handRects[index] = r;
            // Cards not yet dealt still get a rect but are not drawn or clickable.
            if (index >= ShownHandCount)
                continue;
            {
            bool legible = GUI.enabled;
            // Drawn fully enabled during Repaint so cards stay legible while input is disabled;
            // restored below.
            if (Event.current.type == EventType.Repaint) GUI.enabled = true;
            int cost = b.HandCost(0, card);
            bool paying = d.Discarding && d.Discards.Contains(index) || d.SelectedSpell != null && d.SpellPayments.Contains(index);
            // When cards act as payments (discarding, or a spell still owed cards), cost cues and
            // mana warnings do not apply.
            bool cannotPay = d.Discarding || d.SelectedSpell != null && Battle.DiscardCost(d.SelectedSpell) > d.SpellPayments.Count;
            bool unavailable = cost > d.PresentedMana && !cannotPay && !paying;
            // The cue is "Discard" for chosen payments, or the adjusted cost when it differs from
            // the printed cost.
            string cue = paying ? "Discard" : !cannotPay && cost != d.PrintedCost(card) ? $"{cost} mana" : null;
            Rect face = r;
            if (cue != null) {
                face.height -= 17;
                // A zero-cost card gets a highlighted band when fielded[0, 7] is at least 7. The
                // band's alpha fades from .80 to .31 over the last second before lit[0, 7].
                if (!paying && fielded[0, 7] >= 7 && cost == 0) {
                    float reserve = Mathf.Clamp01(lit[0, 7] - Time.time);
                    Fill(R(r.x, face.yMax, r.width, 17), new Color(.05f, .38f, .63f, .31f + .49f * reserve));
                    HudText(R(r.x, face.yMax, r.width, 17), "0 mana", 12, Pale, TextAnchor.MiddleCenter);
                } else Label(R(r.x, face.yMax + 1, r.width, 16), cue, 11, paying ? Gold : Muted, true, TextAnchor.MiddleCenter);
            }
            Fill(R(face.x + 2, face.y + 4, face.width - 2, face.height), new Color(.004f, .01f, .023f, .57f));
            DrawFace(face, card);
            // No requirement hints while paying or once the duel has a winner.
            string hint = !cannotPay && !paying && b.Winner < 0 ? HandHint(b, index, card) : null;
            if (unavailable || hint != null) HandWarning(face, unavailable, hint);
            HandHighlight(r, sel ? 1 : Mathf.Clamp01(lift / 6), sel);
            GUI.enabled = legible;
            if (!menu && GridKeys.Button(hit, GUIContent.none, GUIStyle.none)) d.PickCard(index);
            }
        }
        if (airborne) DrawDeal(tray);
        float manaX = ManaBounds.x;
        Fill(R(manaX - 13, tray + 12, 1, 134), Forge.Hex("43505B"));
        // True only on an idle turn for side 0 with nothing selected, pending or resolving; the
        // mana header then shows the next-turn forecast.
        bool forecastReady = !d.Discarding && !d.Busy && !d.ResolvingTurn
            && !d.ShowingActions && !Dealing && b.Winner < 0 && b.Side == 0 && !b.CanShift
            && !d.ChoosingWard && d.SelectedSpell == null && d.Selected < 0;
        string forecast = "";
        {
            // The next turn for side 0 is two turns ahead when side 0 is presenting and one ahead
            // otherwise: turn 5 on side 0 gives 7.
            int next = d.PresentedTurn + (d.PresentedSide == 0 ? 2 : 1);
            var (draw, quantum, island) = b.ForecastBonuses(0);
            int mana = Battle.BaseIncome(next) + draw + quantum + island;
            forecast = $"+{mana} Mana Next Turn";
            if (forecastReady) Heading(R(manaX, tray + 5, 98, 26), "Mana", 16, Gold, TextAnchor.MiddleLeft);
            else HudText(R(manaX, tray + 5, 101, 26), $"+{mana} next turn", 14, Blue, TextAnchor.MiddleLeft);
            Rect amount = R(manaX + 101, tray + 5, 96, 26);
            // The cap reads ∞ when fielded[0, 7] is at least 3, and 10 otherwise.
            HudText(amount, $"{d.PresentedMana} / {(fielded[0, 7] >= 3 ? "∞" : "10")}" + (forecastReady ? "" : " Mana"),
                15, Pale, TextAnchor.MiddleRight);
            ManaTrack(manaX, tray, d.PresentedMana);
        }
        if (d.Discarding)
        {
            // Discard is enabled only when exactly the excess over 8 cards is marked.
            int required = hand.Count - 8;
            HudText(R(manaX, tray + 51, 197, 30), $"Discard {d.Discards.Count} / {required}", 15, Pale, TextAnchor.MiddleLeft);
            if (BattleAction(R(manaX, tray + 89, 93, 41), "Cancel", true))
                d.CancelDiscard();
            if (BattleAction(R(manaX + 99, tray + 89, 98, 41), "Discard", d.Discards.Count == required, true))
                d.RequestEnd();
        }
        else
        {
            if (b.Side == 0 && b.CanShift && !d.Busy && !menu)
            {
                if (BattleAction(R(manaX, tray + 52, 197, 32), d.Shifting ? "Cancel Move" : "Quantum Move", true))
                    d.ToggleShift();
            }
            else
            {
                // The prompt is chosen by priority: resolving, finished, dealing and the
                // opponent's turn win over selection-specific prompts.
                string prompt = d.ResolvingTurn || d.ShowingActions ? "Resolving actions"
                    : b.Winner >= 0 ? "Duel complete"
                    : Dealing ? pendingDraw ? "Drawing a card" : "Dealing opening hand"
                    : b.Side != 0 ? "Opponent’s turn" : d.Busy ? "Resolving actions"
                    : d.ChoosingWard ? "Choose an ally to protect"
                    : d.SelectedSpell != null ? d.SelectedSpell.name
                    : d.Selected >= 0 && d.Selected < hand.Count
                        ? hand[d.Selected].trait == "Quantum" ? "Either side of the board"
                        : "Choose an open blue tile"
                    : "Play a card or end turn";
                if (forecastReady) Center(R(manaX, tray + 53, 197, 27), forecast, 16, ForecastCyan);
                else HudText(R(manaX, tray + 53, 197, 27), prompt, 14, Pale, TextAnchor.MiddleCenter);
            }
            if (d.UsesPlayCard)
            {
                if (BattleAction(TurnActionBounds, "Play Card", d.CanConfirmSpell && !menu))
                    d.ConfirmSpell();
            }
            else if (BattleAction(TurnActionBounds, "End Turn",
                (d.Guide == null || d.Guide.CanEnd) && !d.Busy && b.Winner < 0 && b.Side == 0 && !menu))
                d.RequestEnd();
        }
        // Board units are inspected only when no hand card is selected.
        var inspectedUnit = d.Selected < 0 ? InspectedUnit(Pointer) : null;
        if ((d.Hover >= 0 || inspectedUnit != null) && d.Guide == null && !menu)
        {
            if (d.Shifting) Caption(d.LastAction, tray);
            else if (d.SelectedSpell != null) Caption(d.SpellPrompt, tray);
            else if (d.ChoosingWard) Caption("Select the friendly unit Seraphine will protect", tray);
            else if (inspectedUnit == null && d.Selected >= 0) Caption(b.CanPlay(d.Selected, d.Hover)
                ? "Deploy " + hand[d.Selected].name
                : d.Forging ? "Choose an open friendly tile or one of your three Titanforge parts."
                : hand[d.Selected].trait == "Quantum" ? "Choose an empty, unlocked tile" : "Choose an open blue tile", tray);
        }
        else if (d.Guide == null && hovered == null && !menu && !Dealing)
        {
            // The idle count is read only when the array has exactly two entries, indexed by seat;
            // otherwise it is 0. At 2 the caption adds a forfeit warning.
            var live = RankedRoom.Current; int idle = live?.idle != null && live.idle.Length == 2 ? live.idle[live.seat] : 0;
            Caption(d.Discarding ? "Select excess cards to discard."
                : d.Ranked && b.Side == 0 && idle > 0 && !d.Busy
                    ? $"{idle} / 3 turns without playing a card" + (idle == 2
                        ? " · Play this turn to avoid forfeiting." : ".") : d.LastAction, tray);
        }
        Motion();
        if (!menu) DrawCenterSpell();
        if (!reveal && !d.Discarding && !menu && b.Winner < 0) DrawTraits();
        // A hovered hand card takes precedence over a hovered unit.
        if (!Pinned && !GuideReading && (d.Guide == null || d.Selected < 0) && !reveal
            && !d.Discarding && !d.ChoosingWard && d.SelectedSpell == null && !menu && b.Winner < 0
            && (hovered != null || inspectedUnit != null))
            InspectAfterHover(hovered, hovered == null ? inspectedUnit : null, hoveredIndex, tray);
        else if (Event.current.type == EventType.Repaint) hoverFrame = -100;
        // The hover area for the mana preview covers the larger forecast block when it is shown.
        if (!GuideReading && !reveal && !menu && b.Winner < 0 && Hover(forecastReady
                ? R(manaX, tray + 5, 197, 76) : ManaBounds))
            ManaPreview(b, d.PresentedTurn + (d.PresentedSide == 0 ? 2 : 1), d.PresentedMana);
        if (d.Guide != null && !reveal)
        {
            GUI.enabled = true;
            GridKeys.Navigation(menu || Coaching || GuideReading);
            if (menu) { GridKeys.Navigation(true); DrawGuideMenu(); return; }
            if (!d.Busy && !Dealing) { DrawGuide(); return; }
        }
        // Closing the menu clears both the leave request and the bug-report view.
        if (!menu) { leaveBattle = 0; battleReport = false; }
        if (menu && battleReport) { DrawBugReport(); return; }
        if (menu) GridKeys.Navigation(true);
        // Plain unranked practice uses its own menu while undecided; otherwise the battle menu below is drawn.
        if (menu && b.Winner < 0 && !d.Ranked && !BattleDirector.Conquest
            && !BattleDirector.TraitPractice && !BattleDirector.RangedPractice)
            DrawPracticeMenu();
        else if (menu)
        {
            bool done = b.Winner >= 0;
            Fill(R(0, 0, W, H), new Color(.025f, .045f, .065f, .72f));
            Rect r = R(W / 2 - 207, H / 2 - 160, 414, 320);
            Fill(r, Panel); Fill(R(r.x, r.y, r.width, 2), Gold);
            MacInterface.DrawTexture(R(r.x + 107, r.y + 13, 200, 64), d.Logo, ScaleMode.ScaleToFit);
            Heading(R(r.x, r.y + 78, r.width, 38), done ? b.Winner == 0 ? "Blue wins" : "Red wins" : "Battle menu",
                27, Pale, TextAnchor.MiddleCenter);
            // Red is 100 minus the rounded blue share, so the two always add up to 100.
            Label(R(r.x, r.y + 119, r.width, 24),
                !done ? "Claim every tile or lead after turn 40." : b.DeckExhausted
                    ? b.Winner == 0 ? "The CPU drew from an empty deck." : "You drew from an empty deck."
                    : $"{Mathf.RoundToInt(100f * b.BlueTiles / Battle.Area)}% blue   /   {100 - Mathf.RoundToInt(100f * b.BlueTiles / Battle.Area)}% red",
                14, Muted, false, TextAnchor.MiddleCenter);
            Label(R(r.x, r.y + 142, r.width, 21), "Home · Reset view     Right-click / I · Inspect     Tab · Log", 14, Muted, false, TextAnchor.MiddleCenter);
            // When the leave prompt handles the pass, the rest of the menu is not drawn.
            if (LeavePrompt(r.center.x, r.y + 176)) return;
            if (MenuOption(R(r.x + 26, r.y + 178, 175, 42), "Settings / Help")) CourtSettings.Open();
            if (MenuOption(R(r.x + 213, r.y + 178, 175, 42), "Main Menu")) leaveBattle = 1;
            if (MenuOption(R(r.x + 26, r.y + 224, 175, 31), "Report a Bug")) battleReport = true;
            if (Button(R(r.x + 213, r.y + 224, 175, 31), "Exit Game", Muted))
                CourtSettings.ConfirmExit(d.Ranked
                    ? "Leaving ends your session. The match timer continues and inactivity can result in a forfeit."
                    : "Your current battle will end.");
            // Forfeit closes the menu and sets confirmLoss.
            if (d.CanForfeit && Button(R(r.x + 213, r.y + 259, 175, 32), "Forfeit",
                new Color(.94f, .42f, .36f))) { menu = false; confirmLoss = true; }
            if (!done && Button(R(r.x + 26, r.y + 259, d.CanForfeit ? 175 : 362, 32), "Resume", Gold))
                menu = false;
        }
        // Reveal and discard overlays are drawn last, fully enabled, on top of everything else.
        GUI.enabled = true;
        if (revealCard != null) DrawReveal();
        else if (d.Discarding) DrawDiscard();
    }

    /// <summary>
    /// async void, so SubmitReport failures are caught here and shown in bugMessage; submitting
    /// stays true while the request is pending.
    /// </summary>
    async void SubmitBug()
    {
        AccountSession session = AccountSession.SupportSession;
        // Without a ready support session, the support page opens in the browser instead.
        if (!session || !session.Ready)
        {
            Application.OpenURL("https://support.example/support");
            return;
        }
        submitting = true;
        bugMessage = "Sending…";
        // The key survives failed attempts, so a retry reuses it; it is cleared only after a
        // successful send.
        if (bugId == null) bugId = System.Guid.NewGuid().ToString("N");
        // Extra context is attached only when the player opted in and the stored context belongs
        // to the current support account.
        string context = includeContext && PracticeOpening.SupportOwner == AccountSession.SupportAccount
            ? PracticeOpening.LastSupportContext : "";
        try
        {
            await session.SubmitReport(new SupportReport
            {
                key = bugId, category = "Gameplay", body = bugText.Trim(),
                context = $"Build {Application.version} · {Application.platform} · {context}"
            });
            // On success the draft, key and opt-in are all reset.
            bugText = ""; bugMessage = "Report sent. Thank you."; bugId = null; includeContext = false;
        }
        catch (System.Exception)
        {
            bugMessage = "Could not send. Please retry or visit Help & Support.";
        }
        finally { submitting = false; }
    }
}
}
