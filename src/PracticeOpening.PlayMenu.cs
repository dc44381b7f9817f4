/*
 * Draws the pack opening, the receipt of packs already collected, the play-mode menu with its
 * blending scenery, and the ranked screen, all as immediate-mode GUI. Each method runs on every
 * GUI event and rebuilds its layout from shared fields. A pack opening is driven only by the time
 * since openedAt: TearWrapper animates the wrapper for the first 1.1 seconds, then DrawPackGrid
 * settles the cards and flips them on the FlipTime schedule, and lastFlip only rises so each flip
 * sound plays once. Hovering a mode row feeds AdvanceBackdrop, which crossfades the weights array
 * that DrawMenuBackdrop and ModeCaption read. The ranked screen reads the account's standings and
 * record, and RankInactivity polls for a refresh once the inactivity timer reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Tears the pack wrapper open over t seconds. The texture is cached per tier, and a failed
        /// load is cached as null, so it is tried once per tier and afterwards nothing is drawn.
        /// </summary>
        void TearWrapper(float t)
        {
            if (!wrappers.TryGetValue(opening.tier, out var wrapper))
                wrappers[opening.tier] = wrapper = Resources.Load<Texture2D>("Shop/" + opening.tier);
            if (!wrapper) return;
            // The height fills the space above foot less 220, and the width keeps the texture's
            // aspect. For example, foot 720 gives h 500, and a 400x800 texture then gives w 250.
            float h = foot - 220;
            float w = h * wrapper.width / wrapper.height;
            float x0 = (pageW - w) / 2, topY = 21;
            // The wrapper is cut into 80 vertical strips. seam gives the tear line as a fraction
            // of the height for each strip: it slopes from about 0.145 to 0.163 across the
            // wrapper, and the two sine terms make it jagged by up to about ±0.019.
            const int columns = 80;
            float seam(int column, float i) => 0.145f + 0.018f * i + 0.013f * Mathf.Sin(column * 2.4f) + 0.006f * Mathf.Sin(column * 4.7f);
            // fold ramps up from t 0.22 over 0.54 seconds and slide from t 0.62 over 0.48 seconds,
            // so the strip tears away before the body drops, and both finish by the 1.1 seconds
            // that DrawUnsealing allows for this stage.
            float fold = EasePack((t - 0.22f) / 0.54f), slide = EasePack((t - 0.62f) / 0.48f);
            // Side 0 is the body below the seam and side 1 is the strip above it, so every column
            // is drawn twice with complementary texture spans.
            for (int side = 0; side < 2; side++)
                for (int column = 0; column < columns; column++)
                {
                    float i = column / (float)columns;
                    float top = side == 0 ? seam(column, i) : 0;
                    float bottom = side == 0 ? 1 : seam(column, i);
                    // The torn strip moves right by up to 42% of the width and rises past the top
                    // by topY plus 24–38% of h. It rises more at the left edge (1 - i), so it
                    // tilts as it leaves. The body instead falls by slide times the page height.
                    float lift = side == 0 ? 0 : w * 0.42f * fold;
                    float falls = side == 0 ? slide * pageH : -fold * (topY + h * (0.24f + 0.14f * (1 - i)));
                    // The extra 0.15 width makes each slice overlap its neighbour, so no hairline
                    // gaps show between columns.
                    var texture = Box(x0 + w * i + lift, topY + h * top + falls, w / columns + 0.15f, h * (bottom - top));
                    // UV space runs bottom-up, so 1 - bottom flips the top-down seam fraction.
                    // 0.0125 is one eightieth, the texture width of one column.
                    MacInterface.DrawTextureWithTexCoords(texture, wrapper, Box(i, 1 - bottom, 0.0125f, bottom - top));
                }
        }

        /// <summary>
        /// Shows the cards of an already opened pack ten per page. For example, 23 cards give 3
        /// pages with 3 cards on the last, and 0 cards still give 1 page.
        /// </summary>
        void DrawPackReceipt(float width)
        {
            StoreHeading("Previously Collected");
            int pages = Mathf.Max(1, Mathf.CeilToInt(reveal.cards.Length / 10f));
            string[] page = reveal.cards.Skip(packPage * 10).Take(10).ToArray();
            DrawPackGrid(width, page, 15f, false);
            if (packPage > 0 && GalleryButton(Box(left, foot - 66, 180, 42), "‹  Previous", !account.Busy) || PageKey(false, packPage > 0 && !account.Busy)) packPage--;
            if (pages > 1) Caption(Box(pageW - left - 140, foot - 66, 140, 42), $"{packPage + 1} / {pages}", 17, Honey, TextAnchor.MiddleCenter);
            // On the last page the gold button reads Done and collects the receipt, and its
            // callback returns to the pack list. On other pages the same button or key advances
            // the page.
            bool last = packPage + 1 == pages;
            if (GoldAction(Box(pageW / 2f - 129, foot - 73, 258, 54), last ? "Done" : "Next Pack", !account.Busy) || PageKey(true, !last && !account.Busy))
            {
                if (last) account.CollectReceipt(reveal.id, () => ShowPacks(null));
                else packPage++;
            }
            Caption(Box(left, foot - 25, width, 23), account.Status, 14, Honey, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Time is unscaled, so the reveal keeps running whatever Time.timeScale is. done waits
        /// until the last card's 0.68-second flip has ended: FlipTime(9) is 6.67, so done comes at
        /// 7.36 seconds.
        /// </summary>
        void DrawUnsealing(float width)
        {
            float t = Time.unscaledTime - openedAt;
            StoreHeading(opening.name);
            bool done = t >= FlipTime(9) + 0.69f;
            if (!done && GalleryButton(Box(pageW - left - 173, 94, 173, 43), "Reveal All", !account.Busy))
            {
                // Moving openedAt 15 seconds back puts t past done. Setting lastFlip to 9 stops
                // every per-card sound, so only the single ring plays, and returning skips the
                // rest of this frame.
                openedAt = Time.unscaledTime - 15f;
                lastFlip = 9;
                if (ring) audioSource.PlayOneShot(ring, 0.4f);
                return;
            }
            // The group starts at y 144, so TearWrapper's coordinates, topY included, are measured
            // from there.
            if (t < 1.1f) { GUI.BeginGroup(Box(0, 144, pageW, foot - 144)); TearWrapper(t); GUI.EndGroup(); return; }
            DrawPackGrid(width, opening.cards, t, true);
            if (!done) return;
            // The next pack comes from unopened packs other than this one. Ordering on the bool
            // puts packs of the same tier first, and the stable LINQ sort keeps inventory order
            // among equals.
            var first = account.Inventory.Where(p => !p.opened && p.id != opening.id);
            var next = first.OrderByDescending(p => p.tier == opening.tier).FirstOrDefault();
            // The pack being revealed is left out of the count explicitly, because it is not yet
            // marked opened.
            int unopened = account.Inventory.Count(p => !p.opened && p.id != opening.id);
            Caption(Box(pageW - left - 234, 94, 234, 43), $"{unopened} unopened", 18, Ivory, TextAnchor.MiddleRight);
            // Centres either one 270-wide button or two with a 24 gap (270 + 24 + 270 = 564).
            float x = (pageW - (next == null ? 270 : 564)) / 2f;
            // Both buttons collect the current pack first. Go To My Cards then opens the
            // collection sorted by recent acquisition, while Open Next Pack passes next so that
            // BeginReveal starts on it.
            if (GoldAction(Box(x, foot - 84, 270, 56), "Go To My Cards", !account.Busy))
                account.CollectPack(opening.id, () =>
                {
                    opening = null;
                    EnterCollection();
                    pendingExpansion = "";
                    choices[7] = Array.IndexOf(sortNames, "Recently acquired");
                }, null, null);
            else if (next != null && GoldAction(Box(x + 270 + 24, foot - 84, 270, 56), "Open Next Pack", !account.Busy))
                account.CollectPack(opening.id, () => opening = null, next, pack => BeginReveal(pack, false));
            else
            {
                // While the collect call is busy, a fixed progress line replaces the account
                // status.
                string message = account.Busy ? "Adding cards to My Cards…" : account.Status;
                Caption(Box(left, foot - 28, width, 24), message, 14, Honey, TextAnchor.MiddleCenter);
            }
        }

        /// <summary>
        /// Lays out at most two rows of five cards with a height-to-width ratio of 1.4. For
        /// example, width 1000 and foot 720 give ch = min(206, 246.4) = 206 and cw 147.1. The gap
        /// is then 147.1 + 39.7 = 186.9, which is below the cap of (1000 - 147.1) / 4, about 213.
        /// </summary>
        void DrawPackGrid(float width, string[] cards, float elapsed, bool newlyOpened)
        {
            float ch = Mathf.Min((foot - 154 - 96) / 2f - 29, (width / 5f - 24) * 1.4f), cw = ch / 1.4f;
            float gap = cw + Mathf.Clamp(cw * 0.27f, 22, 55);
            gap = Mathf.Min(gap, (width - cw) / 4);
            for (int i = 0; i < cards.Length; i++)
            {
                // Cards start settling after the 1.1-second wrapper stage, staggered by 0.032
                // seconds each, growing from half size out of one shared point.
                float settle = EasePack((elapsed - 1.1f - i * 0.032f) / 0.45f);
                // The last card turns over more slowly, taking 0.68 seconds instead of 0.32.
                float flip = EasePack((elapsed - FlipTime(i)) / (i == 9 ? 0.68f : 0.32f));
                float scale = Mathf.Lerp(0.5f, 1, settle);
                // Counts the cards in this card's row, so a short last row is centred. With 7
                // cards, card 6 sees 2 in its row.
                int visible = Mathf.Min(5, cards.Length - i / 5 * 5);
                float x = pageW / 2 + (i % 5 - (visible - 1) * 0.5f) * gap * settle;
                float y = Mathf.Lerp(154 + ch, 154 + ch / 2 + i / 5 * (ch + 29), settle);
                // The width follows |cos(flip·π)|: full at 0 and 1 and near zero at 0.5, where the
                // back gives way to the face. The 0.012 floor keeps the rect from collapsing.
                float w = cw * scale * Mathf.Max(0.012f, Mathf.Abs(Mathf.Cos(flip * Mathf.PI)));
                var tile = Box(x - w / 2, y - ch * scale / 2, w, ch * scale);
                if (flip < 0.5f) { CardBack.Draw(tile, CardBack.Resolve(account.Commander), true); continue; }
                if (newlyOpened && i > lastFlip)
                {
                    lastFlip = i;
                    var sound = i == 9 ? ring : riffle;
                    if (sound) audioSource.PlayOneShot(sound, i == 9 ? 0.48f : 0.19f);
                }
                string id = cards[i];
                // Ids without an edition in the decks are shown as plain text instead of a face.
                var held = account.Decks.Editions.Find(e => e.Card.variantId == id);
                if (held == null) { Caption(tile, id, 13, Ivory, TextAnchor.MiddleCenter); continue; }
                if (tile.Contains(MenuPointer) && inspected == null) Fill(Box(tile.x, tile.yMax - 1, tile.width, 2), Honey);
                // The face is drawn at full size and squeezed horizontally by a scale about its
                // centre (pivot, scale, inverse pivot). GUI.matrix is restored afterwards so later
                // drawing is not squeezed.
                var matrix = GUI.matrix;
                var pivot = Matrix4x4.Translate(new Vector3(x, y, 0));
                GUI.matrix = matrix * pivot * Matrix4x4.Scale(new Vector3(w / cw, 1, 1)) * pivot.inverse;
                BattleHud.DrawEditionFace(Box(x - cw / 2, y - ch / 2, cw, ch), held.Card, DeckFace(held.Card), ref galleryRibbon);
                GUI.matrix = matrix;
                // Inspection is offered only the cards past the halfway point of their flip (0.16
                // and 0.34 are half of 0.32 and 0.68), so cards still face down stay hidden.
                if (MenuHit(tile, !account.Busy))
                    InspectVariants(id, cards.Where((_, j) => elapsed >= FlipTime(j) + (j == 9 ? 0.34f : 0.16f)));
                // NEW marks only the first copy of an id within the pack, and only when held.Owned
                // is zero.
                bool isNew = newlyOpened && held.Owned == 0 && Array.IndexOf(cards, id) == i;
                string rareTier = held.Finish == "Holographic" ? "Holographic" : held.Rarity;
                var rareColor = held.Card.HasFoil || held.Rarity == "Rare" ? Honey : Ivory;
                float badge = isNew ? 36 : 0;
                // The rarity text is capped so that the badge and the text together fit under the
                // card and are centred as one unit.
                float rareWidth = Mathf.Min(cw - badge, MixedWidth(rareTier, menuSerif, 15) + 2);
                float rareX = x - (badge + rareWidth) / 2;
                if (isNew)
                {
                    var mark = Box(rareX, tile.yMax + 5, 31, 16);
                    Fill(mark, Honey);
                    var chip = Letter(11, title, TextAnchor.MiddleCenter);
                    chip.normal.textColor = Ink;
                    GUI.Label(mark, "NEW", chip);
                }
                Caption(Box(rareX + badge, tile.yMax, rareWidth, 26), rareTier, 15, rareColor, TextAnchor.MiddleCenter);
            }
        }

        /// <summary>
        /// Flips start 0.34 seconds apart from 2.36, with extra pauses before the second row,
        /// before card 8 and before the last card. For example, card 5 flips at 2.36 + 1.70 + 0.25
        /// = 4.31.
        /// </summary>
        static float FlipTime(int index) =>
            2.36f + index * 0.34f + (index >= 5 ? 0.25f : 0) +
            (index >= 8 ? 0.35f : 0) + (index == 9 ? 0.65f : 0);

        int VisibleModes => 5;

        /// <summary>
        /// Centres a 720-tall layout vertically and puts the first mode row 187 below its top.
        /// </summary>
        float ModeTop => (pageH - 720) * 0.5f + 187;

        /// <summary>
        /// scenery[0] is the war room and scenery[i + 1] belongs to mode i. A mode without its own
        /// scene falls back to the room, so every slot is non-null for DrawModeArt. Clamp stops the
        /// edges from sampling the opposite side.
        /// </summary>
        void PreloadModes()
        {
            room = Resources.Load<Texture2D>("Opening/WarRoom");
            scenery[0] = room;
            for (int i = 0; i < modeKeys.Length; i++)
            {
                scenery[i + 1] = Resources.Load<Texture2D>("MainMenu/scene_" + modeKeys[i]);
                if (!scenery[i + 1]) scenery[i + 1] = room;
                scenery[i + 1].wrapMode = TextureWrapMode.Clamp;
                string art = "mode_" + modeKeys[i];
                menuArt[art] = Resources.Load<Texture2D>("MainMenu/" + art);
            }
        }

        /// <summary>
        /// Returns the 1-based mode under the pointer, or 0 for none, matching the indexing of
        /// scenery and weights.
        /// </summary>
        int HoveredMode()
        {
            if (!account.Ready || section != Section.Modes || inboxVisible || CourtSettings.Visible)
                return 0;
            Vector2 pointer = MenuPointer;
            // After returning to this menu, hover is ignored until the pointer moves at least one
            // unit, so a cursor left still over a row does not switch the scenery at once.
            if (playEntryPointer is Vector2 origin)
            {
                if ((pointer - origin).sqrMagnitude < 1) return 0;
                playEntryPointer = null;
            }
            for (int i = 0; i < VisibleModes; i++)
                if (Box(left + 6, ModeTop + 60 * i, 365, 60).Contains(pointer)) return i + 1;
            return 0;
        }

        /// <summary>
        /// Crossfades weights from the fromWeights snapshot toward targetScene over 0.45 seconds. A
        /// new hover must be held for 0.09 seconds before it becomes the target, unless leaving is
        /// set. The weights are copied before the target changes, so an interrupted fade continues
        /// from where it was without a jump. For example, hovering mode 2 at 10.00 retargets at
        /// 10.09 and reaches full weight at 10.54.
        /// </summary>
        void AdvanceBackdrop(int hovered, float now, bool leaving)
        {
            float blend = Mathf.SmoothStep(0, 1, (now - fadeSince) / 0.45f);
            for (int i = 0; i < weights.Length; i++)
                weights[i] = Mathf.Lerp(fromWeights[i], i == targetScene ? 1 : 0, blend);
            if (hovered != pendingScene)
            {
                pendingScene = hovered;
                hoverSince = now;
            }
            if (hovered == targetScene || !leaving && now - hoverSince < 0.09f) return;
            Array.Copy(weights, fromWeights, weights.Length);
            targetScene = hovered;
            fadeSince = now;
        }

        /// <summary>
        /// Overscans the art by 0.6% on each side so the edges of the cropped image fall outside
        /// the page; at a width of 1920 that is about 11.5 pixels per side.
        /// </summary>
        void DrawModeArt(int index, float width, float height)
        {
            const float cushion = 0.006f;
            MacInterface.DrawTexture(
                Box(-width * cushion, -height * cushion, width * (1 + cushion * 2), height * (1 + cushion * 2)),
                scenery[index], ScaleMode.ScaleAndCrop, true);
        }

        /// <summary>
        /// Runs only on repaint, because the backdrop has no controls and its fade state should
        /// advance once per frame.
        /// </summary>
        void DrawMenuBackdrop(Rect bounds)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (section != Section.Modes) playEntryPointer = null;
            if (!account.Ready || (section != Section.Home && section != Section.Modes))
            // Sign-in/setup and deck catalogs use one deliberately static plain
            // backdrop. Relaunch starts here rather than inheriting a visible mode.
            {
                pendingScene = targetScene = 0;
                fadeSince = -1;
                MacInterface.DrawTexture(bounds, room, ScaleMode.ScaleAndCrop, true);
                return;
            }
            // On Home, HoveredMode always returns 0 and leaving skips the dwell delay, so the
            // backdrop fades straight back to the room.
            AdvanceBackdrop(HoveredMode(), Time.unscaledTime, section == Section.Home);
            float total = 0;
            var tint = GUI.color;
            // Each layer is drawn with alpha equal to its weight over the running total, which
            // leaves every layer its own share. For example, weights 0.25 and 0.75 draw the room
            // opaque and then the mode at 0.75, giving 25% room and 75% mode.
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0) continue;
                total += weights[i];
                // Later textures are layered, but their alpha is already a partition.
                GUI.color = new Color(1, 1, 1, weights[i] / total);
                if (i == 0) MacInterface.DrawTexture(bounds, room, ScaleMode.ScaleAndCrop, true);
                else DrawModeArt(i, pageW, pageH);
            }
            // Shades the mode list in step with the mode art. Strength runs from 0.65 at aspect
            // 1.32 or narrower to 0.23 at 1.78 or wider, so at 16:9 it is 0.23.
            if (weights[0] < 1)
            {
                float aspect = pageW / pageH;
                float strength = Mathf.Lerp(0.65f, 0.23f, Mathf.InverseLerp(1.32f, 1.78f, aspect));
                float cardWidth = 680;
                Emblem("rowFade", Box(left - 180, ModeTop - 215, cardWidth, 800), new Color(0.015f, 0.024f, 0.045f, strength * (1 - weights[0])));
            }
            GUI.color = tint;
        }

        /// <summary>
        /// Draws a back row and returns true when it is clicked or when Escape is pressed while it
        /// and the GUI are enabled. The serif font is created on first use and falls back to
        /// reading.
        /// </summary>
        bool BackLink(Rect row, string label, bool enabled = true, bool compact = false)
        {
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(
                new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            bool hover = enabled && row.Contains(MenuPointer);
            float padTex = compact ? 12 : 25;
            Rect backing = Box(row.x - padTex, row.y - 9, row.width + padTex * 2, row.height + 18);
            Emblem("rowFade", backing, new Color(0.012f, 0.021f, 0.044f, 0.84f));
            if (hover) Emblem("rowFade", backing, new Color(0.48f, 0.29f, 0.05f, 0.53f));
            float iconH = compact ? 12 : 17, iconW = compact ? 12 : 17;
            FieldFrame(row, hover);
            var icon = Box(row.x + padTex, row.center.y - iconH * 0.75f, iconW, iconH * 1.5f);
            Emblem("backArrow", icon, enabled ? Color.white : Muted);
            float pad = padTex + (compact ? 8 : 17) + iconW;
            Caption(Box(row.x + pad, row.y, row.width - pad - padTex, row.height), label, compact ? 18 : 24,
                !enabled ? Muted : hover ? Honey : Ivory, TextAnchor.MiddleLeft);
            if (enabled && GUI.enabled && GridKeys.Down(KeyCode.Escape))
            {
                GridKeys.Consume();
                return true;
            }
            return MenuHit(row, enabled);
        }

        /// <summary>
        /// Shows the target mode's caption only once its scene weight passes 0.32. For example,
        /// weight 0.66 maps to 0.5, which still smoothsteps to 0.5, so the text sits 7 pixels below
        /// its resting place at half alpha.
        /// </summary>
        void ModeCaption()
        {
            int i = targetScene - 1;
            if (i < 0 || i >= modeInfo.Length || weights[i + 1] < 0.32f) return;
            float t = Mathf.SmoothStep(0, 1, (weights[i + 1] - 0.32f) / 0.68f);
            float x = pageW - left, y = pageH - 107 + 14 * (1 - t);
            Emblem("conquestShade", Box(0, pageH - 369, pageW, 301),
                new Color(1, 1, 1, t));
            Caption(Box(x - 630, y - 96, 630, 49), modeNames[i], 34, Ivory, TextAnchor.MiddleRight, true);
            Emblem("rule", Box(x - 335, y - 48, 335, 15), new Color(1, 1, 1, t));
            Caption(Box(x - 630, y - 31, 630, 32), modeInfo[i], 19, Honey, TextAnchor.MiddleRight);
        }

        void PlayMenu(float x, float y)
        {
            ModeCaption();
            MenuHeading(x, y - 20, "PLAY", 328);
            int n = VisibleModes;
            Emblem("sideLine", Box(x - 2, ModeTop + 12, 1, n * 60 - 24), new Color(0.83f, 0.55f, 0.23f, 0.6f));
            for (int i = 0; i < n; i++)
                if (MenuRow(x, ModeTop + 60 * i, "mode_" + modeKeys[i], modeNames[i], true))
                {
                    // The tutorial starts even while the account is busy. The other modes, except
                    // the deck entry at index 3, are ignored while it is busy.
                    if (i == 4) { BattleDirector.StartTutorial(); return; }
                    if (account.Busy && i != 3) return;
                    if (i == 0) OpenCampaign();
                    else if (i == 1) OpenRanked();
                    else if (i == 2) OpenFriends();
                    else
                    {
                        pickerMode = null;
                        rankedPick = false;
                        section = Section.Decks;
                        if (!account.Busy) account.ReloadDecks();
                    }
                    return;
                }
            // The back row sits below the five 60-tall mode rows.
            var backRow = Box(x + 14, ModeTop + 378, 365, 50);
            bool escape = Event.current.type == EventType.KeyDown
                       && Event.current.keyCode == KeyCode.Escape;
            // The non-short-circuit | makes BackLink draw even on the frame Escape is pressed.
            if (BackLink(backRow, "Back To Main Menu") | escape)
            {
                if (escape) Event.current.Use();
                section = Section.Home;
            }
        }

        /// <summary>
        /// True only when the daily penalty equals the rank's amount, 25 for Master or 10 for
        /// Diamond. Other ranks compare against -1, and a null standings or inactivity makes the
        /// pattern fail.
        /// </summary>
        bool HasInactivity =>
            account.Standings?.inactivity?.daily is int amount &&
            amount == (account.Rank == "Master" ? 25 : account.Rank == "Diamond" ? 10 : -1);

        void RankInactivity(Rect row)
        {
            if (!HasInactivity) return;
            var inactivity = account.Standings.inactivity;
            int remaining = inactivity.Remaining;
            bool active = inactivity.active || remaining == 0;
            // Ceiling division turns seconds into days, so 90000 seconds reads 2 Days. Under one
            // day the count switches to rounded-up hours: 3601 seconds reads 2 Hours and 3600
            // reads Under 1 Hour.
            string status = $"{(remaining + 86399) / 86400} {((remaining + 86399) / 86400 == 1 ? "Day" : "Days")} Remaining";
            if (remaining < 86400)
            {
                int hours = (remaining + 3599) / 3600;
                status = hours <= 1 ? "Under 1 Hour Remaining" : $"{hours} Hours Remaining";
            }
            string outcome = active ? "−" + inactivity.daily + " Honor Daily" : status;
            // Red while the penalty is active, amber within three days (259200 seconds), mint
            // otherwise.
            Color tone = active ? new Color32(255, 126, 109, 255) :
                remaining <= 259200 ? new Color32(255, 185, 91, 255) : (Color32)Mint;
            Caption(row, "Rank Inactivity: " + outcome, 16, tone, TextAnchor.MiddleLeft, false, true);

            // Once the timer reaches zero, standings are refreshed at most once per 60 seconds of
            // real time.
            if (remaining == 0 && !account.Busy &&
                Time.realtimeSinceStartupAsDouble >= nextRankCheck)
            {
                nextRankCheck = Time.realtimeSinceStartupAsDouble + 60;
                account.RefreshRanked();
            }
            if (!row.Contains(MenuPointer) || CourtSettings.Visible || inboxVisible) return;
            const float w = 404;
            // The hover panel is kept 12 pixels inside the page horizontally, and it opens above
            // the row when it would pass the bottom.
            float x = Mathf.Clamp(row.x, 12, pageW - w - 12);
            float y = row.yMax + 5;
            if (y + 245 > pageH - 12) y = row.y - 245 - 5;
            Fill(Box(x, y, w, 245), Brass);
            Fill(Box(x + 1, y + 1, w - 2, 243), new Color32(12, 23, 36, 255));
            Caption(Box(x + 17, y + 12, w - 34, 28), "Rank Inactivity", 21, Honey, TextAnchor.MiddleCenter, true);
            Caption(Box(x + 17, y + 44, w - 34, 23), "Complete a Ranked match to reset your timer.", 17, Ivory, TextAnchor.MiddleCenter);
            Caption(Box(x + 17, y + 78, w - 34, 21), "Diamond", 17, Honey, TextAnchor.MiddleLeft, true);
            Caption(Box(x + 17, y + 101, w - 34, 22), "After 14 days, lose 10 Honor daily until Platinum.", 16, Ivory, TextAnchor.MiddleLeft);
            Caption(Box(x + 17, y + 131, w - 34, 21), "Master", 17, Honey, TextAnchor.MiddleLeft, true);
            Caption(Box(x + 17, y + 154, w - 34, 22), "After 7 days, lose 25 Honor daily until Diamond.", 16, Ivory, TextAnchor.MiddleLeft);
            Line(x + 17, y + 187, w - 34, Brass);
            Caption(Box(x + 17, y + 195, w - 34, 19), "Both timers count from your last Ranked match.", 15, Ivory, TextAnchor.MiddleCenter);
            Caption(Box(x + 17, y + 215, w - 34, 19), "Practice and Conquest do not reset them.", 15, Muted, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Enters the ranked screen with the ladder and help closed and starts a standings refresh.
        /// </summary>
        void OpenRanked()
        {
            section = Section.Ranked;
            rankedPick = true;
            showLadder = rankHelp = false;
            account.RefreshRanked();
        }

        /// <summary>
        /// rankedPick marks the deck picker as choosing a ranked deck.
        /// </summary>
        void ChooseRankedDeck()
        {
            pickerMode = null;
            rankedPick = true;
            section = Section.Decks;
            account.ReloadDecks();
        }

        string RankSummary()
        {
            var self = account.Standings?.self;
            if (self == null) return account.Busy ? "Loading standings…" : "Standings unavailable";
            // A position of zero or less means no leaderboard place, so only the tier is shown.
            if (self.position <= 0) return self.tier;
            return $"{self.tier}   ·   #{self.position:N0}";
        }

        /// <summary>
        /// Badges are cached by path in menuArt, and a null rank maps to "unranked". A missing
        /// texture is cached as null and nothing is drawn.
        /// </summary>
        void BadgeArt(Rect r, string rank)
        {
            string key = "Opening/Ranks/" + (rank ?? "unranked").ToLowerInvariant();
            if (!menuArt.TryGetValue(key, out var badge)) menuArt[key] = badge = Resources.Load<Texture2D>(key);
            if (badge) MacInterface.DrawTexture(r, badge, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Shrinks the font one step at a time, down to no less than 12, until the label fits the
        /// plate less a side margin of min(20, 12% of the width). A 258-wide plate leaves 218 for
        /// the text.
        /// </summary>
        bool GoldAction(Rect r, string label, bool enabled, int fontSize = 24)
        {
            Emblem(enabled && r.Contains(MenuPointer) ? "continueHover" : "continueStory",
                r, enabled ? Color.white : Color.gray);
            var text = new GUIContent(label + "  ›");
            // Fit inside its gold plate.
            var style = new GUIStyle(Letter(fontSize, menuSerif, TextAnchor.MiddleCenter))
                { wordWrap = false };
            float textWidth = r.width - 2 * Mathf.Min(20, r.width * 0.12f);
            while (style.fontSize > 12 && style.CalcSize(text).x > textWidth) style.fontSize--;
            style.normal.textColor = new Color32(37, 20, 4, 255);
            GUI.Label(r, text, style);
            return MenuHit(r, enabled);
        }

        /// <summary>
        /// The bar covers only the last 100 Honor before target. For example, 1240 of 1300 fills 1
        /// - 60/100 = 0.4; Master is always full and no target gives empty.
        /// </summary>
        static float HonorFill(int honor, int target, bool master) =>
            master ? 1f : target > 0 ? Mathf.Clamp01(1 - (target - honor) / 100f) : 0;

        /// <summary>
        /// Honor still needed is floored at zero, so overshooting the target never shows a negative
        /// count.
        /// </summary>
        static string HonorLabel(int honor, int target, string next, bool master) =>
            master ? $"{honor:N0} Honor" : $"{honor:N0} Honor · {Math.Max(0, target - honor):N0} to {next}";

        static void Site(string path) => Application.OpenURL("https://game.example/" + path);

        /// <summary>
        /// Draws the ranked overview, and hands the Queue and starter-setup sections to their own
        /// drawers over the same backdrop. Going back to Play sets playEntryPointer, so the mode
        /// menu ignores hover until the pointer moves.
        /// </summary>
        void DrawRankedMenu()
        {
            if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(
                new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
            float x = pageW - left; foot = pageH - 68;
            DrawModeArt(2, pageW, pageH);
            Emblem("conquestShade", Box(0, foot - 325, pageW, 393), default);
            if (inboxVisible) { MenuPopup(); return; }
            MenuHeader(left - 8, x);
            if (section == Section.Queue) { DrawRankedQueue(); MenuFooter(left - 8, x); return; }
            bool bySelf = section == Section.Ranked;
            if (BackLink(Box(left, 92, 328, 50), bySelf ? "Back To Play Menu" : "Back To Ranked"))
            {
                section = bySelf ? Section.Modes : Section.Ranked;
                playEntryPointer = MenuPointer;
                return;
            }
            float top = (pageH - 720) * 0.5f + 164;
            if (!bySelf)
            {
                DrawStarterSetup(top);
                MenuFooter(left - 8, x);
                return;
            }
            float d = Mathf.Max(left + 14, pageW / 2f - 524);
            MenuHeading(left - 8, top, "RANKED", 328);
            BadgeArt(Box(d, top + 106, 106, 118), account.Rank);
            Caption(Box(d + 127, top + 115, 250, 40), account.Rank ?? "—", 30, Ivory, TextAnchor.MiddleLeft, true);
            var standing = account.Standings?.self;
            var standings = account.Standings;
            string rank = standing == null ? RankSummary()
                : standing.position > 0 ? $"Leaderboard #{standing.position:N0}"
                : "Play a match to earn a rank";
            Caption(Box(d + 127, top + 154, 258, 29), rank, 19, Honey, TextAnchor.MiddleLeft, false, true);
            var progress = standings?.progress;
            // Honor progress is shown only with a leaderboard position, progress data and a season
            // name.
            if (standing != null && standing.position > 0 && progress != null && !string.IsNullOrEmpty(standings.seasonName))
            {
                bool master = standing.tier == "Master";
                var honorText = HonorLabel(progress.honor, progress.target, progress.nextRank, master);
                Caption(Box(d + 127, top + 181, 252, 26), honorText, 17, Ivory, TextAnchor.MiddleLeft, false, true);
                float honorFilled = HonorFill(progress.honor, progress.target, master);
                Fill(Box(d + 126, top + 210, 222, 7), Ink);
                Fill(Box(d + 127, top + 211, 220, 5), new Color32(69, 59, 45, 255));
                if (honorFilled > 0)
                {
                    Fill(Box(d + 127, top + 211, 220 * honorFilled, 5), Brass);
                    Fill(Box(d + 127, top + 211, 220 * honorFilled, 2), Honey);
                }
            }
            // The rule is dropped when there is inactivity, because the inactivity line takes that
            // spot.
            if (!HasInactivity) Emblem("rule", Box(d, top + 225, 350, 15));
            var season = standings?.season;
            var record = account.Record;
            string seasonName = string.IsNullOrEmpty(standings?.seasonName) ? "Season" : standings.seasonName;
            string recordError = account.Busy || account.ReadingRecord ? "Loading…" : "Record unavailable";
            Caption(Box(d, top + 239, 370, 29), seasonName + " Record", 20, Honey, TextAnchor.MiddleLeft, true);
            Caption(Box(d, top + 265, 350, 29), season is { available: true }
                ? $"{season.wins:N0} {(season.wins == 1 ? "Win" : "Wins")}   ·   {season.losses:N0} {(season.losses == 1 ? "Loss" : "Losses")}" : recordError,
                19, Ivory, TextAnchor.MiddleLeft);
            if (seasonName == "Beta Season 2")
                Caption(Box(d, top + 292, 355, 22), "Ends at Steam launch", 15, new Color32(223, 194, 143, 255), TextAnchor.MiddleLeft);
            Caption(Box(d, top + 322, 350, 29), "Career Record", 20, Honey, TextAnchor.MiddleLeft, true);
            Caption(Box(d, top + 348, 350, 29), record is { }
                ? $"{record.rankedWins:N0} {(record.rankedWins == 1 ? "Win" : "Wins")}   ·   {record.rankedLosses:N0} {(record.rankedLosses == 1 ? "Loss" : "Losses")}" : recordError,
                19, Ivory, TextAnchor.MiddleLeft);
            // Retry appears only when idle and the record or the season record is missing.
            if (!account.Busy && !account.ReadingRecord && (record == null || season is not { available: true }) &&
                MenuLink(Box(d + 252, top + 313, 95, 30), "Retry")) account.RefreshRanked();
            if (GoldAction(Box(d - 9, top + 390, 366, 78), "Choose Deck", !account.Busy)) { ChooseRankedDeck(); return; }
            DrawStandings(Mathf.Min(x - 416, pageW / 2f + 108), foot - 28);
            MenuFooter(left - 8, x);
            // Drawn last so its hover panel lies above the standings and the footer.
            RankInactivity(Box(d + 127, top + 217, 261, 23));
        }
    }
}
