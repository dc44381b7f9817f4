/*
 * Draws the pre-match screens in IMGUI: the versus matchup, the campaign page, the deck picker
 * with its deck inspection, and the practice difficulty list. Each screen lays out in a logical
 * canvas and draws through shared helpers, so one set of coordinates works at any screen size. The
 * screens share cached state: the campaign's artKey and sceneArt choose art that the matchup then
 * crops, and deckFaces caches card textures for both the fans and the matchup cards. BindPicker
 * resets the scroll positions and rebuilds previews that PickerList and InspectDeck read.
 * OpenDifficulty and SelectDifficulty read and write the difficulty under one PlayerPrefs key.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        void DrawMatchup(string player, float elapsed)
        {
            // One logical canvas: the same fit that gives the menu its artwork.
            float fit = Mathf.Min(Screen.width / 900f, Screen.height / 720f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(fit, fit, 1f));
            // The canvas is at least 900×720 because fit is the smaller ratio. For example, a
            // 1800×1080 screen gives fit = min(2, 1.5) = 1.5, so the canvas is 1200×720 and half =
            // min(270, 294) = 270.
            float w = Screen.width / fit; float h = Screen.height / fit;
            float cx = w / 2f, cy = h / 2f;
            float half = Mathf.Min(270f, w * 0.245f);
            float leftX = cx - half, rightX = cx + half;
            // The texture returned here is cropped again further down to make the opponent's
            // framed portrait.
            Texture2D backdrop = DrawEncounterBackdrop(w, h);
            Caption(Box(cx - 400f, cy - 311f, 800f, 48f), encounter.chapter, 32, Ivory, TextAnchor.MiddleCenter, true, shadow: true);
            Emblem("rule", Box(cx - 280f, cy - 261f, 560f, 18f));
            Caption(Box(cx - 400f, cy - 239f, 800f, 42f), BattleTitle(encounter), 24, Honey, TextAnchor.MiddleCenter, shadow: true);
            // The scaled matrix is kept so that each card's rotation builds on it and can be
            // undone exactly after that card is drawn.
            Matrix4x4 base0 = GUI.matrix;
            // The two actual selected 40-card decks, under their flanking commanders.
            for (int i = versusCards.Length - 1; i >= 0; i--)
            {
                // Index 0 stays centered, index 1 moves 78 units left, and every later index moves
                // 78 units right. Side cards sit 14 units lower and turn 12 degrees outward.
                int side = i == 0 ? 0 : (i == 1 ? -1 : 1);
                float tilt = side;
                Card deckCard = versusCards[i];
                Rect front = Box(leftX - 81f + side * 78f, cy - 147f + Mathf.Abs(side) * 14f, 162f, 227f);
                Vector3 pivot = front.center;
                // The card is moved to its own center, rotated, and moved back, so it turns in
                // place and doesn't swing around the canvas origin.
                GUI.matrix = base0 * Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, tilt * 12f)) * Matrix4x4.Translate(-pivot);
                Fill(Box(front.x - 2f, front.y + 4f, front.width + 4f, front.height + 3f), new Color(0, 0, 0, .55f));
                BattleHud.DrawEditionFace(front, deckCard, DeckFace(deckCard), ref galleryRibbon);
                GUI.matrix = base0;
            }
            // Rivals are focal characters; proxy/own Fivefold portraits crop
            // tighter onto their gemkind; rank minis crop onto the duelist.
            float portraitFocus = artKey == "watchers-scout" || artKey == "watchers-vespera" ? 0.34f
                : artKey == "watchers-musketeer" || artKey == "watchers-rowan" ? 0.29f
                : artKey == "fivefold-aldous" ? 0.56f : 0.50f;
            // The frame is 256 units wide, or 360 for one art key, and 236 tall. Its focus value
            // sets where the crop window is centered across the texture.
            float portraitW = artKey == "fivefold-fire-frost" ? 360 : 256;
            Rect framed = Box(rightX - portraitW / 2f, cy - 146f, portraitW, 236f);
            Emblem("deckFrame", Box(framed.x - 10f, framed.y - 10f, portraitW + 20f, 256f));
            // The crop keeps the frame's aspect ratio. For a 1920×1080 texture and a 256-wide
            // frame, sourceH = 256·1080/(236·1920) ≈ 0.61 of the width and sourceW = 1.0 of the
            // height. With focus 0.50, sourceX = clamp(0.195, 0, 0.39) = 0.195.
            float sourceH = Mathf.Min(1f, portraitW * backdrop.height / (236f * backdrop.width));
            float sourceW = sourceH * backdrop.width * 236f / (portraitW * backdrop.height);
            float sourceX = Mathf.Clamp(portraitFocus - sourceH / 2f, 0f, 1f - sourceH);
            // The texture coordinates start at 1 − sourceW, so the crop takes the top of the
            // texture when it is shorter than the full height. The clamp keeps the window inside
            // the image.
            MacInterface.DrawTextureWithTexCoords(framed, backdrop, Box(sourceX, 1f - sourceW, sourceH, sourceW));
            Caption(Box(cx - 58, cy - 69, 116, 84), "VS", 55, Honey, TextAnchor.MiddleCenter, true, shadow: true);
            CommanderDisplay playerDisplay = CommanderDisplay.For(null, 0);

            CommanderDisplay.Draw(Box(leftX - half + 14, cy + 119, 52, 52), playerDisplay.portrait);
            // A null Detail draws as an empty caption.
            Caption(Box(leftX - half + 14, cy + 234, 2 * half - 28, 33), playerDisplay.Detail ?? "", 19, Ivory, TextAnchor.MiddleCenter, shadow: true);
            Caption(Box(leftX - half + 70, cy + 119, 2 * half - 84, 55), player, 36, Ivory, TextAnchor.MiddleCenter, shadow: true);
            Caption(Box(rightX - half + 14, cy + 119, 2 * half - 28, 55), encounter.opponent, 36, Ivory, TextAnchor.MiddleCenter, shadow: true);
            foreach (float x in new[] { leftX, rightX })
                Emblem("rule", Box(x - 158f, cy + 177f, 316f, 14f));
            // The player's deck name goes under the player, and the encounter title goes under the
            // opponent.
            Caption(Box(leftX - half + 14, cy + 196, 2 * half - 28, 36), versusDeck, 22, Honey, TextAnchor.MiddleCenter, shadow: true);
            Caption(Box(rightX - half + 14, cy + 196, 2 * half - 28, 36), encounter.title, 22, Honey, TextAnchor.MiddleCenter, shadow: true);
            // Enough beat to sense “versus”, then let the menu breathe.
            float pulse = 0.5f + 0.5f * Mathf.Sin(elapsed * 4f);
            Emblem("rule", Box(cx - 135f, cy + 285f, 270f, 17f), new Color(1, 1, 1, 0.45f + 0.55f * pulse));
            // Duplicated tracer on a ping-pong.
            float tracer = Mathf.PingPong(elapsed * 0.64f, 1f) * 200f - 100f;
            for (int i = 1; i <= 12; i++)
                Fill(Box(cx + tracer - i * 1.6f, cy + 293f - i * 0.18f, i * 3.2f, 0.8f + i * 0.36f), new Color(1, 0.72f, 0.22f, .09f));
        }

        /// <summary>
        /// When story is null, the page shows a loading or error view with Retry. Otherwise it
        /// picks the script for the current page, swaps the scene art, and hands off to the
        /// overview, the loadout, the dialogue or the chapter-complete panel.
        /// </summary>
        void DrawCampaign()
        {
            if (story == null)
            {
                DrawModeArt(1, pageW, pageH);
                // The serif font is created once, on first draw, and kept after that.
                if (!menuSerif) menuSerif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Liberation Serif" }, 24) ?? reading;
                if (inboxVisible) { MenuPopup(); return; }
                MenuHeader(left - 8f, pageW - left);
                // Each branch returns right after changing section, so nothing else on the old
                // page draws that frame.
                if (BackLink(Box(left, 92f, 328f, 50f), "Back To Play Menu", !storyBusy))
                { section = Section.Modes; playEntryPointer = MenuPointer; return; }
                float y = pageH * 0.5f;
                Caption(Box(left, y - 56f, 410f, 48f), "Conquest", 34, Ivory, TextAnchor.MiddleCenter, true, shadow: true);
                Emblem("rule", Box(left, y - 5f, 410f, 18f));
                Caption(Box(left, y + 18f, 410f, 38f), storyBusy ? "Loading story progress…" : "Story progress unavailable", 21, Honey,
                    TextAnchor.MiddleCenter, shadow: true);
                // The error text and Retry appear only after loading has finished without a story.
                if (!storyBusy)
                {
                    Caption(Box(left, y + 62f, 410f, 35f), storyError, 16, Ivory, TextAnchor.MiddleCenter, shadow: true);
                    if (CampaignAction(Box(left + 63f, y + 110f, 284f, 64f), "Retry")) ReadCampaign();
                }
                return;
            }
            Encounter propColor = CurrentEncounter;
            // The Army, Restart and Complete pages have no script, so current stays null there.
            // lineIndex must lie inside the chosen script.
            StoryLine[] script = campaignPage == CampaignPage.Intro ? encounter.intro
                : campaignPage == CampaignPage.Before ? encounter.before : campaignPage == CampaignPage.After ? encounter.after : null;
            StoryLine current = script == null ? null : script[lineIndex];
            // The image comes from the current line. If the line has none, it comes from the first
            // "before" line of the encounter on the Army page, or of CurrentEncounter on other
            // pages. If neither exists, a fixed key is used.
            string image = current?.image ?? (campaignPage == CampaignPage.Army ? encounter : propColor)?.before[0].image ?? "celdera";
            // The art reloads only when the key changes, and the previous texture is unloaded
            // first, so one scene texture is held at a time.
            if (image != artKey)
            {
                if (sceneArt) Resources.UnloadAsset(sceneArt);
                artKey = image; sceneArt = Resources.Load<Texture2D>("Conquest/" + image);
            }
            bool summary = campaignPage == CampaignPage.Overview || campaignPage == CampaignPage.Restart;
            if (sceneArt)
            {
                float topInset = summary || campaignPage == CampaignPage.Army ? 76f : 0f;
                // The art is scaled to cover the area below the inset. For a 1280×720 page with a
                // 76-unit inset and 1920×1080 art, s = max(0.667, 0.596) = 0.667, giving 1280×720,
                // which is 76 units taller than the 644-unit space.
                float s = Mathf.Max(pageW / sceneArt.width, (pageH - topInset) / sceneArt.height);
                float imageW = sceneArt.width * s; float imageH = sceneArt.height * s;
                // Cinematic plates are framed for crowds and table margins.
                float focus = image.EndsWith("-cinematic", StringComparison.Ordinal) ? 0.08f : 0.40f;
                // focus is the share of the overflow pushed above the inset. With the example's
                // 76-unit overflow, 0.40 places the top at 76 − 30.4 = 45.6.
                MacInterface.DrawTexture(Box((pageW - imageW) * .5f, topInset + (pageH - topInset - imageH) * focus, imageW, imageH), sceneArt, ScaleMode.StretchToFill, true);
            }
            // The Overview and Restart pages return before the bottom shade and back link are drawn.
            if (summary)
            {
                CampaignOverview(CurrentEncounter);
                return;
            }
            if (campaignPage == CampaignPage.Army)
            {
                DrawLoadout();
                return;
            }
            float panelY = pageH - 274f, contentW = pageW - 2f * left;
            Emblem("conquestShade", Box(0f, pageH - 440f, pageW, 440f));
            if (BackLink(Box(left, 26f, 328f, 50f), "Back To Play Menu", !storyBusy))
            { section = Section.Modes; return; }
            if (current != null) DrawDialogue(script, panelY, contentW);
            else if (campaignPage == CampaignPage.Complete)
            {
                // Each region covers four encounters, so index 5 gives region 1. An encounter that
                // isn't found gives −1/4, which is 0 in C#.
                int region = Array.IndexOf(campaign.encounters, encounter) / 4;
                string[] gains = { "The Borderlands United", "The Watchers Stand With You", "The Bloodguild United", "The Arcane Order United", "The Convergence Breaks" };
                Caption(Box(left, panelY + 35f, contentW, 28f), encounter.chapter, 19, Honey, TextAnchor.MiddleLeft, shadow: true);
                Emblem("rule", Box(left, panelY + 62f, 370f, 17f));
                Caption(Box(left, panelY + 81f, contentW, 55f), gains[region], 38, Ivory, TextAnchor.MiddleLeft, true, shadow: true);
                // Region 1 gets fixed text. Other regions show the next encounter's chapter, or a
                // coming-soon line when there is no CurrentEncounter.
                string next = region == 1 ? "Beyond the pass, warriors gather their guild banners and siege engines. The road ahead leads into their territory."
                    : propColor == null ? "Next: Chapter VI — The Elemental Awakening · Coming Soon" : propColor.chapter;
                Caption(Box(left, panelY + 138f, contentW, 42f), next, 21, Ivory, TextAnchor.MiddleLeft, shadow: true);
                if (CampaignAction(Box(pageW - left - 260f, pageH - 85f, 260f, 58f), "Continue"))
                    ContinueCampaign(newRun: false);
            }
            // The story error stays visible beside the Continue button on any dialogue or
            // completion page.
            if (!string.IsNullOrEmpty(storyError)) Caption(Box(left + 235f, pageH - 79f, contentW - 510f, 48f), storyError, 16, Honey, TextAnchor.MiddleLeft, shadow: true);
        }

        /// <summary>
        /// Faces are cached by variant. The edition art is tried first, then art by card name, and
        /// then the card back. The fallback is cached too, so a missing asset isn't loaded again
        /// every frame.
        /// </summary>
        Texture2D DeckFace(Card card)
        {
            Texture2D face;
            if (deckFaces.TryGetValue(card.variantId, out face)) return face;
            face = Resources.Load<Texture2D>("Cards/Editions/" + EditionArtKey(card));
            if (!face) face = Resources.Load<Texture2D>("Cards/" + card.name);
            deckFaces[card.variantId] = face ? face : back;
            return deckFaces[card.variantId];
        }

        // Upright cards, spread inside the slot.
        void Fan(Rect area, Card[] cards, float spread)
        {
            float h = area.height - 8f;
            float w = h * 0.714f;
            // Card width follows the 0.714 ratio, and the step is capped so that every card fits.
            // For a 77×62 slot, h = 54, w ≈ 38.6 and step = min(16.6, 19.2) = 16.6. Max(1, …)
            // stops a single card from dividing by zero.
            float step = Mathf.Min(w * spread, (area.width - w) / Mathf.Max(1, cards.Length - 1f));
            float startX = area.center.x - (w + step * (cards.Length - 1f)) * 0.5f;
            for (int i = 0; i < cards.Length; i++)
                BattleHud.DrawEditionFace(Box(startX + i * step, area.y + 2f + i * 2f, w, h), cards[i], DeckFace(cards[i]), ref galleryRibbon);
        }

        /// <summary>
        /// The key changes when WarRoomCheck.Enabled is set, so each setting keeps its own saved
        /// choice.
        /// </summary>
        static string DifficultyKey { get { return WarRoomCheck.Enabled ? "Review.PracticeDifficulty" : "PracticeDifficulty"; } }

        void OpenDifficulty()
        {
            practiceUnavailable = false;
            activeRival = null;
            // If a saved value falls outside the label range, Veteran is used instead. Label
            // indices must match the enum values.
            int saved = PlayerPrefs.GetInt(DifficultyKey, (int)PracticeDifficulty.Veteran);
            Difficulty = (PracticeDifficulty)(saved >= 0 && saved < difficultyLabels.Length ? saved : (int)PracticeDifficulty.Veteran);
            section = Section.Difficulty;
        }

        void SelectDifficulty(PracticeDifficulty value)
        {
            Difficulty = value;
            // The choice is written and saved at once, so it survives the app closing.
            PlayerPrefs.SetInt(DifficultyKey, (int)value);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// One key per deck owner and mode. For example, owner "abc" in mode "Practice" gives
        /// "Valrerex.LastDeck.abc.Practice".
        /// </summary>
        string DeckPreference(string mode) { return "Valrerex.LastDeck." + account.Decks.Owner + "." + mode; }

        void BindPicker(string mode, SavedDecks book)
        {
            // Rebinding the same book instance in the same mode does nothing, so repeated calls
            // keep the selection and scroll positions.
            if (ReferenceEquals(displayedBook, book) && pickerMode == mode) return;
            // Entering means a new mode, the first book, or a different owner. A new book from the
            // same owner in the same mode keeps the deck that was selected.
            bool entering = pickerMode != mode || displayedBook == null || (book != null ? book.Owner : null) != displayedBook.Owner;
            string wasSelected = displayedBook != null && displayedBook.Selected != null ? displayedBook.Selected.Id : null;
            displayedBook = book; pickerMode = mode; inspecting = false;
            listScroll = libraryScroll = Vector2.zero;
            if (book == null) return;
            previews = book.Choices.Select(d => new DeckPreview(d)).ToArray();
            // On entry, Conquest uses the story's last deck and other modes use PlayerPrefs, so
            // story must be loaded before Conquest binds.
            string saved = !entering ? wasSelected : mode == "Conquest" ? story.lastDeckId : PlayerPrefs.GetString(DeckPreference(mode), "");
            // On entry, the remembered deck counts only if it has no issue. When refreshing, the
            // old selection is kept even with an issue.
            int rememberedIndex = book.Choices.FindIndex(d => d.Id == saved && (!entering || d.Issue == null));
            // If no usable deck exists, FindIndex returns −1 and Index is left unchanged.
            if (rememberedIndex < 0 && book.Selected != null && book.Selected.Issue != null)
                rememberedIndex = book.Choices.FindIndex(d => d.Issue == null); // entering a mode never adopts an error selection
            if (rememberedIndex >= 0) book.Index = rememberedIndex;
            // Rows are 68 units tall, so the selected row sits about three rows from the top. For
            // example, Index 10 scrolls to 476.
            libraryScroll.y = Mathf.Max(0, book.Index - 3) * 68;
        }

        // Border drawn inside, so popups can never be pushed partly off-screen.
        static Rect InsideBorder(Rect r)
        {
            // unit is one screen pixel in canvas units, rounded up. At scale 1.5 that is 1, and at
            // scale 0.5 it is 2; the 0.1 floor guards against a zero scale.
            float unit = Mathf.Max(1f, Mathf.Ceil(1f / Mathf.Max(.1f, GUI.matrix.m00)));
            return Box(r.x + unit, r.y + unit, r.width - 2f * unit, r.height - 2f * unit);
        }
        void PickerRow(Rect r, bool selected, bool hover)
        {
            // Only the border ring of the outer fill shows, because the inner fill covers the
            // rest.
            Fill(r, selected ? Honey : hover ? Brass : Faint);
            Fill(InsideBorder(r), selected ? new Color(0.22f, .15f, .065f) : hover ? new Color(0.14f, .12f, .09f) : new Color(0.052f, 0.081f, 0.116f));
            if (selected) Fill(Box(r.x, r.y, 3, r.height), Honey);
        }

        internal static void DeckScrollRail(Rect view, float content, float offset) {
                    if (content <= view.height) return;
                    // The thumb height is proportional to the visible share, with a floor of 18.
                    // For view 300 and content 900, h = 100, and an offset of 300 gives y = view.y
                    // + 200·0.5.
                    float h = Mathf.Max(18f, view.height * view.height / content);
                    float y = view.y + (view.height - h) * Mathf.Clamp01(offset / (content - view.height));
                    float x = view.xMax - 8f; // symmetric with left inset, measured in layout pixels
                    // The dark strip fills the 21-unit gutter that the lists leave beside their
                    // content.
                    Fill(Box(view.xMax - 19f, view.y, 20f, view.height), Ink);
                    Fill(Box(x - 1f, view.y, 2f, view.height), new Color(.25f, .36f, .46f));
                    Fill(Box(x - 3f, y, 6f, h), Brass);
                    Fill(Box(x - 1f, y, 2f, h), new Color(0.93f, .75f, .36f));
        }
        void PickerList(Rect view, SavedDecks book, bool locked)
        {
            if (book == null || book.Selected == null)
            {
                Caption(view, account.Busy ? "Loading decks…" : (account.DeckLoadFailed ? "Select Retry to load your decks." : "Create a deck in My Collection to play."), 18, Ivory, TextAnchor.MiddleCenter, shadow: true);
                return;
            }
            const float rowH = 68f;
            // Rows sit 68 apart, and the last row's 5-unit gap is dropped.
            float content = book.Choices.Count * rowH - 5f;
            float scrollW = view.width - (content > view.height ? 21f : 0f);
            libraryScroll = GUI.BeginScrollView(view, libraryScroll, Box(0, 0, scrollW, content));
            for (int i = 0; i < book.Choices.Count; i++)
            {
                Rect r = Box(0, i * rowH, scrollW, rowH - 5f);
                if (r.yMax < libraryScroll.y || r.y > libraryScroll.y + view.height) continue; // culled rows don't exist to input
                SavedDecks.Choice choice = book.Choices[i];
                bool selected = i == book.Index;
                bool usable = choice.Issue == null; // entries without a legal deck can't start play
                PickerRow(r, selected, !locked && r.Contains(Event.current.mousePosition));
                // previews runs parallel to book.Choices and is rebuilt only by BindPicker, so the
                // book must be bound before it is listed.
                Card[] cover = previews[i].Cover;
                if (cover.Length > 0)
                    Fan(Box(6f, r.y + 1f, 77f, rowH - 6f), cover, 0.43f);
                else
                    CardBack.Draw(Box(25f, r.y + 5f, 38f, 53f), CardBack.Resolve(account.Commander, choice.Id));
                if (!usable) Fill(Box(5f, r.y + 2f, 78f, rowH - 9f), new Color(0, 0, 0, .51f));
                Caption(Box(91f, r.y + 5f, scrollW - 132f, 28f), choice.Name, 19, !usable ? Muted : selected ? Honey : Ivory, TextAnchor.MiddleLeft, shadow: true);
                Caption(Box(91f, r.y + 32f, scrollW - 101f, 24f), choice.Count + " / 40 cards" + (usable ? "" : "   ·   Check deck"), 14, usable ? Ivory : Muted, TextAnchor.MiddleLeft, shadow: true);
                if (selected) Emblem("check", Box(scrollW - 34f, r.y + 19f, 24f, 24f), tint: Honey);
                // Clicking the row that is already selected does nothing. A new selection resets
                // the inspection scroll and plays the riffle if one is assigned.
                if (MenuHit(r, !locked) && !selected)
                {
                    book.Index = i; listScroll = Vector2.zero;
                    if (riffle) audioSource.PlayOneShot(riffle, .18f);
                }
            }
            GUI.EndScrollView();
            // The rail is drawn after the scroll view closes, in outer coordinates over the
            // gutter.
            DeckScrollRail(view, content, libraryScroll.y);
        }

        void DeckHeading(Rect area, string name)
        {
            // When the name is too wide, it splits into two lines at the text-element boundary
            // that makes the wider half narrowest. A split outside whitespace adds a penalty of
            // 16% of the area width, which is 32 for a 200-wide area.
            if (MixedWidth(name, title, 17) <= area.width)
            {
                Caption(area, name, 22, Honey, TextAnchor.MiddleLeft, true, shadow: true);
                return;
            }
            int[] boundaries = System.Globalization.StringInfo.ParseCombiningCharacters(name);
            int split = name.Length / 2;
            float best = float.MaxValue;
            // Starting at 1 skips the empty split at the front. The Length/2 default is used only
            // when the name has one text element.
            for (int i = 1; i < boundaries.Length; i++)
            {
                int at = boundaries[i];
                float a = MixedWidth(name.Substring(0, at).TrimEnd(), title, 17);
                float b = MixedWidth(name.Substring(at).TrimStart(), title, 17);
                float penalty = Char.IsWhiteSpace(name[at]) ? 0f : area.width * 0.16f;
                float width = Mathf.Max(a, b) + penalty;
                if (width < best) { best = width; split = at; }
            }
            Caption(Box(area.x, area.y, area.width, 23f), name.Substring(0, split).TrimEnd(), 17, Honey, TextAnchor.MiddleLeft, true, shadow: true);
            Caption(Box(area.x, area.y + 22f, area.width, 23f), name.Substring(split).TrimStart(), 17, Honey, TextAnchor.MiddleLeft, true, shadow: true);
        }

        void InspectDeck(Rect area, DeckPreview preview)
        {
            float x = area.x, y = area.y, w = area.width;
            Caption(Box(x, y, w, 23), "MANA CURVE", 14, Honey, TextAnchor.MiddleLeft, shadow: true);
            // Wide panels show the summary, and narrow ones show only the total card count.
            if (w >= 390f) Caption(Box(x + 110f, y, w - 115f, 23), preview.Summary, 14, Ivory, TextAnchor.MiddleRight, shadow: true);
            else Caption(Box(x + 120f, y, w - 126f, 23), preview.Rows.Sum(r => r.count) + " cards", 14, Ivory, TextAnchor.MiddleRight, shadow: true);
            // The floor of 1 avoids dividing by zero for an empty curve. Bars scale against the
            // tallest bucket, so a bucket of 3 against a maximum of 9 draws 10 units tall.
            int maxCurve = Mathf.Max(1, preview.Curve.Max());
            for (int i = 0; i < 8; i++)
            {
                float bw = w / 8f; float bx = x + i * bw;
                float bh = 30f * preview.Curve[i] / maxCurve;
                if (bh > 0f) Fill(Box(bx + 3f, y + 55f - bh, bw - 6f, bh), Brass);
                Caption(Box(bx, y + 55f, bw, 22), i == 7 ? "7+" : i.ToString(), 14, Ivory, TextAnchor.MiddleCenter, shadow: true);
            }
            Line(x, y + 79f, w, Brass);
            float listW = w - 21f;
            listScroll = GUI.BeginScrollView(Box(x, y + 86f, w, area.height - 86f), listScroll, Box(0, 0, listW, preview.Rows.Length * 34f));
            for (int i = 0; i < preview.Rows.Length; i++)
            {
                var row = preview.Rows[i];
                float ry = i * 34f;
                // Rows are 34 units apart, matching the content height given to the scroll view.
                if (ry + 34f < listScroll.y || ry > listScroll.y + area.height) continue; // unseen row's end can't swallow a click meant for this scroll view
                if (i % 2 == 0) Fill(Box(0, ry, listW, 33), Slate);
                Caption(Box(4, ry, 29, 33), row.card.cost.ToString(), 16, new Color(0.51f, .80f, 1), TextAnchor.MiddleCenter, shadow: true);
                // The first tag that matches wins, checked as promo, secret, full art by variant
                // suffix, then holo.
                string treatment = row.card.IsPromo ? " / Promo" : row.card.IsSecret ? " · Secret"
                    : row.card.variantId.EndsWith("__fullart") ? " · Full Art" : row.card.HasFoil ? " · Holo" : "";
                Caption(Box(40, ry, listW - 85, 33), row.card.name + treatment, 16, Ivory, TextAnchor.MiddleLeft, shadow: true);
                // Clicking a row opens variant inspection for that card, together with every
                // variant id in the deck.
                if (MenuHit(Box(0, ry, listW, 33), true))
                    InspectVariants(row.card.variantId, preview.Rows.Select(p => p.card.variantId));
                Caption(Box(listW - 42, ry, 35, 33), "×" + row.count, 16, Honey, TextAnchor.MiddleRight, shadow: true);
            }
            GUI.EndScrollView();
            // The rail uses the same rect as the scroll view above, and the list already left its
            // 21-unit gutter.
            DeckScrollRail(Box(x, y + 86f, w, area.height - 86f), preview.Rows.Length * 34f, listScroll.y);
        }

        /// <summary>Practice opponent and difficulty, shown as one label.</summary>
        internal static string PracticeOpponent => (activeRival?.opponent ?? "Practice") + " · " + Difficulty;

        /// <summary>
        /// Rows are 61 apart and 57 tall, and each index is cast straight to the enum. Input stops
        /// while the account is busy, and a click saves the choice at once through
        /// SelectDifficulty.
        /// </summary>
        void DifficultyList(Rect area)
        {
            for (int i = 0; i < difficultyLabels.Length; i++)
            {
                PracticeDifficulty value = (PracticeDifficulty)i;
                Rect row = Box(area.x, area.y + i * 61, area.width, 57);
                PickerRow(row, Difficulty == value, !account.Busy && row.Contains(MenuPointer));
                if (Difficulty == value) Emblem("check", Box(row.xMax - 39, row.y + 10, 22, 22), tint: Honey);
                Caption(Box(row.x + 15, row.y + 4, row.width - 30, 23), difficultyLabels[i], 20, Difficulty == value ? Honey : Ivory, TextAnchor.MiddleLeft, shadow: true);
                Caption(Box(row.x + 15, row.y + 27, row.width - 30, 23), difficultyNotes[i], 15, Ivory, TextAnchor.MiddleLeft, shadow: true);
                if (MenuHit(row, !account.Busy)) SelectDifficulty(value);
            }
        }
    }
}
