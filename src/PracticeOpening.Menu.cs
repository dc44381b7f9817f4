/*
 * Draws the whole opening menu in Unity's immediate-mode GUI each frame, scaling a 1180×720
 * reference layout to the screen. DrawWarRoom is the entry point: it gates input for overlays,
 * then DrawWarRoomBase computes page metrics and routes to one section's screen, falling back to
 * the sign-in form until the account is ready. The sign-in form, LoginKey and the focus helpers
 * share control IDs and a pending focus name across calls, so keyboard navigation works over both
 * named text fields and unnamed controls. StartWithDeck hands a validated, sorted 40-card deck and
 * a practice ticket to the next scene through static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        /// <summary>
        /// Static so the ticket survives the scene change; StartWithDeck sets it together with
        /// PracticeDeck just before Play.
        /// </summary>
        internal static PracticeTicket PracticeStart;
        /// <summary>
        /// Cards of the chosen practice deck, sorted by variantId; also set on the path that skips
        /// ticket preparation.
        /// </summary>
        internal static Card[] PracticeDeck;
        private AccountSession account;
        private Section section = Section.Home;
        private bool signup;
        private bool remember;
        private int starterIndex;
        private Texture2D room;
        /// <summary>
        /// Screen width and height in reference units, refreshed each frame by DrawWarRoomBase;
        /// every layout rectangle is placed against these rather than raw pixels.
        /// </summary>
        private float pageW;
        private float pageH;
        /// <summary>
        /// Left margin in reference units, never below 44, and growing on wide pages so content
        /// stays centered.
        /// </summary>
        private float left;
        /// <summary>
        /// Vertical position of the footer band; DrawWarRoomBase sets it to pageH - 58, and the
        /// starter setup screen moves it to pageH - 68.
        /// </summary>
        private float foot;
        /// <summary>
        /// Built once on first use by Input; its font is swapped on every call, so it must not be
        /// cached elsewhere with a fixed font.
        /// </summary>
        private GUIStyle fieldStyle;
        private bool showPassword;
        /// <summary>
        /// Keyboard control IDs of the remember checkbox and the submit button, reassigned every
        /// frame as they are drawn; LoginFocus compares against them because neither control has a
        /// name.
        /// </summary>
        private int rememberControl;
        private int submitControl;
        /// <summary>
        /// Name of the control that should receive focus once this frame's fields exist; set by
        /// LoginKey on Tab and consumed and cleared by Auth after the form is drawn.
        /// </summary>
        private string focusAfterFields;
        /// <summary>
        /// Id of the deck last sent to practice, recorded before preparation starts so it is kept
        /// even if practice fails.
        /// </summary>
        internal static string practiceBackDeck;
        private string shopStyle;
        private int backScope;
        private bool choosingScope;
        private Vector2 scopeScroll;
        private Vector2 backScroll;
        private string backChoice;
        private string[][] options;
        private SavedDecks collectionBook;
        private SavedDecks.Edition[] galleryCatalog;
        private SavedDecks.Edition[] matches;
        private SavedDecks.Edition inspected;
        private Vector2 galleryScroll;
        private Vector2 optionScroll;
        private int ownedEditions;
        private string pendingExpansion;
        private Texture2D galleryRibbon;
        private static Dictionary<string, int> collectorOrder;
        private bool editing;
        private bool filtersOpen;
        private int previousCols;
        private float previousHeight;
        private SavedDecks.Edition pressed;
        private Vector2 pressPoint;
        private bool dragging;
        private const bool LocalHub = false;
        private int seat;
        private int hubEpoch;
        private int quoteEpoch;
        private int hubTab;
        private int subTab;
        private bool drawer;
        private bool hubBusy;
        private bool quoting;
        private bool confirmTrade;
        private float slide;
        private float nextPulse;
        private float nextMarket;
        private Vector2 hubScroll;
        private Vector2 friendScroll;
        private Vector2 basketScroll;
        private Entry focusTrade;
        private Entry focusDeck;
        private SavedDecks.Row sharing;
        private bool manualGold;
        private bool pulsing;
        private bool stalePulse;
        internal static string pendingProfile;
        private bool requests;
        private bool showUpdates;
        private float socialUntil;
        private static string alertOwner;
        private static Texture2D rosterIcon;
        internal static string CampaignReturn;
        internal static bool CampaignWon;
        private Campaign campaign;
        private Story story;
        private Encounter encounter;
        private CampaignPage campaignPage;
        private bool storyBusy;
        private int lineIndex;
        private string storyError;
        private string artKey;
        private Texture2D sceneArt;
        private StoryLine typingLine;
        private float revealStart;
        private float[] revealTimes;
        private int visibleLetters;
        private string typedText;
        private GUIStyle dialogueStyle;
        private Card[] versusCards;
        private string versusDeck;
        private SavedDecks displayedBook;
        private DeckPreview[] previews;
        private Vector2 libraryScroll;
        private Vector2 listScroll;
        private bool practiceUnavailable;
        private string pickerMode;
        private bool inspecting;
        internal static bool ReturnToFriends;
        private FriendLobby friendLobby;
        private CancellationTokenSource friendLifetime;
        private float friendPoll;
        private float copiedUntil;
        private int friendRequestId;
        private GUIStyle inviteStyle;
        private const string LobbyOffline = "Reconnecting to the friendly lobby…";
        private float nextHomeDaily;
        private static Dictionary<string, FaceCopy> faceCopy;
        private SavedDecks.Edition[] inspectionGroup;
        private bool printBack;
        private static Texture2D inspectionRule;
        private static Texture2D inspectionFrame;
        private static Dictionary<string, Card> printedStats;
        private static float detailScale;
        private bool starterConfirm;
        private bool starterPreview;
        private string previewOwner;
        private int previewIndex;
        private int previewPage;
        private string titleChoice;
        private Vector2 titleScroll;
        private Sheet sheet;
        private int journalTab;
        private int historyPage;
        private int seasonPage;
        private int historyPicker;
        private string historyAnchor;
        private bool historyStarted;
        private bool others;
        private bool recovering;
        private bool codeSent;
        private Vector2 portraitScroll;
        private string chosen;
        private PlayerAccount.Played selectedMatch;
        private PlayerAccount.Played detail;
        private Vector2 archiveScroll;
        private const TextAnchor Centered = TextAnchor.MiddleCenter;
        private const TextAnchor RightEdge = TextAnchor.MiddleRight;
        private static Font menuSerif;
        private bool inboxVisible;
        private Section? pendingStore;
        private bool waitingForRewards;
        private Vector2 noticeScroll;
        private bool composingReport;
        private bool sendingReport;
        private bool attachContext;
        private Vector2 articleScroll;
        private bool deckPicker;
        private bool focusRename;
        private bool libraryList;
        private Vector2 overviewScroll;
        private Vector2 styleScroll;
        private string overviewMenu;
        private string deckStyleId;
        private string stylePick;
        private bool pickingField;
        private Vector2 pickerScroll;
        private string renameText;
        private static Font numberFont;
        private static string paragraphText;
        private static float paragraphWidth;
        private static float paragraphHeight;
        private static int paragraphSize;
        private ShopReply.Receipt opening;
        private float openedAt;
        private int lastFlip;
        private Section inventoryReturn;
        private Vector2? playEntryPointer;
        private int pendingScene;
        private int targetScene;
        private float hoverSince;
        private float fadeSince;
        internal static bool ReturnToRanked;
        private bool showLadder;
        private bool rankHelp;
        private bool cancelPending;
        private double nextRankCheck;
        private string queuedDeck;
        private static Rival[] rivals;
        private static Rival activeRival;
        private int seasonPick;
        private float rewardOffset;
        private float grab;
        private float nextSeasonSync;
        private bool seasonFromJournal;
        private int shareMode;
        private Vector2 listingScroll;
        private bool friendsOnly;
        private int profileTab;
        private SavedDecks countedBook;
        private int countedRevision;
        private bool revealShelfItem;
        private int shopTab;
        private int packPage;
        private ShopOffer product;
        private ShopReply.Receipt reveal;
        private string payment;
        private bool contents;
        private Vector2 contentsScroll;
        private string cosmeticGroup;
        private bool categoryOpen;
        private ShopOffer deliveredOffer;
        private string deliveryTitle;
        private string deliveryDetails;
        private Vector2 shopScroll;
        private bool artPreview;
        private string priceHint;
        private bool offerGems;
        private string cancelOrder;
        private int tradeSort;
        private bool tradeSortOpen;
        private bool requestCards;
        private bool noticeOffer;
        private float noticeUntil;
        private string goldNotice;
        private Vector2 basketA;
        private Vector2 basketB;
        private DeckWorkshop workshop;
        private Vector2 workshopScroll;
        private bool analysis;
        private bool deletePrompt;
        private bool discardPrompt;
        private bool deckOptions;
        private bool saving;
        private bool saveFailed;
        private bool leaveAfterSave;
        private float saveAt;
        private Vector2 analysisScroll;
        private Phase phase;
        private static int starter = Array.IndexOf(Environment.GetCommandLineArgs(), "-tails") >= 0 ? 1 : 0;
        internal static bool PlayAgain;
        private Texture2D background;
        private Texture2D logo;
        private Texture2D back;
        private static Font title;
        private Font body;
        private Font reading;
        private OpeningStudio studio;
        private AudioSource audioSource;
        private AudioClip riffle;
        private AudioClip ring;
        private AudioClip launch;
        private int soundedPacks;
        private AsyncOperation load;
        private float loadingProgress;
        private float start;
        private int first;
        private bool landed;
        private bool draftBackedUp;
        private bool checkedLobby;
        private string[] args;
        private bool savedShuffle;
        private bool rankedPick;
        private bool queueBusy;
        private bool queueFailed;
        private float searchStarted;
        private bool clockSynced;
        private float pollAt;
        private string queueMessage;
        private string matchedCode;
        private CancellationTokenSource searchLifetime;
        private string reviewFrame;
        private Vector2? reviewPointer;
        private RankedRoom reviewDuel;
        private Event reviewLoginKey;
        private string reviewLoginFocus;

        /// <summary>
        /// Cache of label styles keyed by size, font and anchor; each key always yields the same
        /// shared instance, so callers must set textColor right before every draw or a color left
        /// by an earlier caller carries over.
        /// </summary>
        private static GUIStyle Letter(int size, Font font, TextAnchor anchor)
        {
            var key = (size, font, anchor);
            if (lettering.TryGetValue(key, out var style)) return style;
            style = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, alignment = anchor, wordWrap = true, richText = false, padding = new RectOffset() };
            lettering.Add(key, style);
            return style;
        }

        /// <summary>
        /// Font is the display font when requested, the reading font for the Muted color and the
        /// body font otherwise. A single-line value that passes HasMenuNumber goes through
        /// NumberedCaption, but only outside a phase and only if its mixed width fits the
        /// rectangle; anything else, including a wrapped or too-wide value, becomes a plain label,
        /// with null drawn as empty.
        /// </summary>
        private void Words(Rect rect, string value, int size, Color color, bool display = false, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            Font font = display ? title : color == Muted ? reading : body;
            if (phase == default && !string.IsNullOrEmpty(value) && HasMenuNumber(value) && !value.Contains("\n") && MixedWidth(value, font, size) <= rect.width)
            {
                NumberedCaption(rect, value, size, color, anchor, font, false);
                return;
            }
            var style = Letter(size, font, anchor);
            style.normal.textColor = color;
            GUI.Label(rect, value ?? "", style);
        }

        /// <summary>
        /// Fits a name to a fixed width in two stages: the font shrinks one point at a time but
        /// never below 13, then characters are cut from the end with an ellipsis appended. For
        /// example, a name too wide at size 18 is tried at 17, 16 and down to 13; if still too
        /// wide, letters are removed until name plus ellipsis fits or one letter remains.
        /// </summary>
        private void FittedName(Rect rect, string name, int size)
        {
            var content = new GUIContent(name);
            var style = Letter(size, body, TextAnchor.MiddleLeft);
            while (size > 13 && style.CalcSize(content).x > rect.width) style = Letter(--size, body, TextAnchor.MiddleLeft);
            if (style.CalcSize(content).x > rect.width)
            {
                while (name.Length > 1 && style.CalcSize(new GUIContent(name + "…")).x > rect.width) name = name.Substring(0, name.Length - 1);
                content.text = name + "…";
            }
            style.normal.textColor = Ivory;
            GUI.Label(rect, content, style);
        }

        private static Rect Box(float x, float y, float w, float h) => new Rect(x, y, w, h);

        /// <summary>
        /// A one-unit-high filled strip, used as a rule or accent line.
        /// </summary>
        private void Line(float x, float y, float w, Color c) => Fill(Box(x, y, w, 1f), c);

        private void Overline(float x, float y, string value) => Words(Box(x, y, 500, 22), value, 14, Brass);

        /// <summary>
        /// A disabled button is never drawn as primary and never shows hover; the fill is light
        /// gold on a hovered primary, gold on primary, dark teal on hover and Slate otherwise, with
        /// a top accent line in Ivory, Brass or faded Faint. A click is reported only while
        /// enabled, through GridKeys.Button with empty content and style so nothing is drawn over
        /// the custom look.
        /// </summary>
        private bool Button(Rect r, string label, bool enabled = true, bool primary = false)
        {
            primary &= enabled;
            bool hover = enabled && r.Contains(Event.current.mousePosition);
            Fill(r, primary ? hover ? new Color(.98f, .82f, .53f) : new Color(.86f, .69f, .43f) : hover ? new Color(.14f, .21f, .25f) : Slate);
            Line(r.x, r.y, r.width, primary ? Ivory : enabled ? Brass : Faint * .7f);
            Words(Box(r.x + 15, r.y, r.width - 30, r.height), label, 19, primary ? Ink : enabled ? Ivory : Muted);
            return enabled && GridKeys.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// True when a payment receipt should cover the current page: the account must have loaded
        /// decks and a receipt, the section must be one that allows it (Packs only when no pack is
        /// opening, Collection only when nothing is being dragged), no card is inspected, the inbox
        /// is closed, and in the Shop no payment, delivery, odds page, contents list or payment
        /// view is showing.
        /// </summary>
        private bool ReceiptVisible
        {
            get
            {
                if (!account.Ready || account.Decks == null || account.PaymentReceipt == null) return false;
                if (!(section == Section.Home || section == Section.Modes || section == Section.Shop || (section == Section.Packs && opening == null) || (section == Section.Collection && !dragging))) return false;
                if (inspected != null || inboxVisible) return false;
                return section != Section.Shop || (payment == null && deliveredOffer == null && oddsPage < 0 && !contents && !account.ShowPayment);
            }
        }

        /// <summary>
        /// Wraps the page so modal layers own the input. While a card is inspected or a receipt
        /// shows, the base page draws with GUI.enabled off and key or scroll events are turned into
        /// Ignore for that pass, so the page beneath neither reacts nor scrolls; the original event
        /// type is put back before the overlay draws.
        /// </summary>
        private void DrawWarRoom()
        {
            bool enabled = GUI.enabled;
            var current = Event.current;
            var type = current.type;
            bool keyboard = inspected != null || ReceiptVisible;
            bool blockedKey = keyboard && (current.isKey || type == EventType.ScrollWheel);
            bool receiptBlocked = ReceiptVisible;
            if (inspected != null || receiptBlocked) GUI.enabled = false;
            if (blockedKey)
            {
                current.type = EventType.Ignore;
            }
            // While the drawer is open or still sliding, the base page runs only for Layout and
            // Repaint, so clicks and keys reach only the drawer panel.
            bool drawing = drawer || slide > 0f;
            if (!drawing || current.type == EventType.Layout || current.type == EventType.Repaint) DrawWarRoomBase();
            GUI.enabled = enabled;
            if (blockedKey) current.type = type;
            if (drawing)
            {
                // The base page may leave a different matrix, so the drawer resets it to the same
                // fit-to-screen scale before drawing.
                float scale = Mathf.Min(Screen.width / 1180f, Screen.height / 720f);
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                DrawerPanel();
                return;
            }
            // The social banner shows only until socialUntil and never over the inspected card,
            // the receipt or the inbox.
            if (!receiptBlocked && inspected == null && !inboxVisible && account.Ready && Time.unscaledTime < socialUntil) SocialBanner();
            if (inspected != null) DrawInspected();
            else if (receiptBlocked && account.PaymentReceipt != null) DrawGemReceipt();
        }

        /// <summary>
        /// Computes page metrics and then tries each screen in a fixed order, so earlier checks
        /// win: intro, startup, the starter page when starter decks are pending in a section that
        /// needs them, then each section, and finally Home or the sign-in form.
        /// </summary>
        private void DrawWarRoomBase()
        {
            if (!room) room = Resources.Load<Texture2D>("Opening/WarRoom");
            account.PollHealth();
            // Uniform scale that fits the 1180×720 reference on screen. At 1920×1080 it is
            // min(1.627, 1.5) = 1.5, giving a page of 1280×720 with left = max(44, (1280 - 1450) /
            // 2) = 44; a page 2000 wide gets left = 275.
            float width = Mathf.Min(Screen.width / 1180f, Screen.height / 720f);
            pageW = Screen.width / width;
            pageH = Screen.height / width;
            left = Mathf.Max(44f, (pageW - 1450f) * .5f);
            foot = pageH - 58f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(width, width, 1f));
            if (account.ShowIntro) { DrawIntro(); return; }
            if (DrawStartup()) return;
            // Starter decks still to be claimed take over Collection, Decks, Ranked and Friends,
            // so those screens are never reached until the starters are gone.
            if (account.Ready && account.Decks?.Starters?.Length > 0 && (section == Section.Collection || section == Section.Decks || section == Section.Ranked || section == Section.Friends)) { IntroBackground(); StarterPage(false); return; }
            if (account.Ready && (section == Section.Reward || section == Section.Challenges)) { Dailies(); return; }
            if (account.Ready && section == Section.Season) { MacInterface.DrawTexture(Box(0, 0, pageW, pageH), room, ScaleMode.ScaleAndCrop, true); SeasonScreen(); return; }
            if (account.Ready && section == Section.Community) { HubScreen(); return; }
            if (account.Ready && section == Section.Journal) { DrawJournal(); return; }
            if (account.Ready && section == Section.Shop) { DrawShop(); return; }
            if (account.Ready && section == Section.Packs) { DrawInventory(); return; }
            if (account.Ready && section == Section.Collection) { DrawCollection(); return; }
            // Ranked menu also covers the deck step of a ranked pick while setup or starters are
            // pending, which is why this check comes before the Decks branch below.
            if (account.Ready && (section == Section.Ranked || section == Section.Queue || (section == Section.Decks && rankedPick && (account.SetupNeeded || account.Decks?.Starters?.Length > 0)))) { DrawRankedMenu(); return; }
            if (account.Ready && section == Section.Friends) { DrawFriends(); return; }
            if (account.Ready && section == Section.Conquest) { DrawCampaign(); return; }
            if (account.Ready && (section == Section.Decks || section == Section.Difficulty))
            {
                DrawModeArt(rankedPick ? 2 : 4, pageW, pageH);
                // In setup mode the footer sits 10 units higher than usual, and the setup block is
                // centered vertically by offsetting from the reference height of 720.
                if (account.SetupNeeded || account.Decks?.Starters?.Length > 0) { if (inboxVisible) { MenuPopup(); return; } foot = pageH - 68f; MenuHeader(left - 8, pageW - left); MenuFooter(left - 8, pageW - left); if (BackLink(Box(left, 92, 328, 50), "Back To Play Menu")) { section = Section.Modes; return; } DrawStarterSetup((pageH - 720f) * .5f + 201f); }
                else DrawLoadout();
                return;
            }
            // Sine swing between 0 and 6 units that drifts the backdrop slowly sideways; the
            // rectangle is oversized so its edges stay off screen.
            float halo = (1f + Mathf.Sin(Time.unscaledTime * .09f)) * 3f;
            DrawMenuBackdrop(Box(-4 - halo, -3, pageW + 14, pageH + 8));
            // Leaving Home clears nextHomeDaily; a ready account on an unrouted section is sent
            // back to Home, which draws on the next frame.
            if (account.Ready && (section == Section.Home || section == Section.Modes)) Home(); else { nextHomeDaily = 0f; if (!account.Ready) Auth(); else section = Section.Home; }
        }

        /// <summary>
        /// The label is also the control name, so it must match the names LoginKey cycles through
        /// and Auth focuses; the outline turns Honey while the field holds focus.
        /// </summary>
        private void Input(float x, float y, string label, ref string value, bool secret = false)
        {
            Caption(Box(x, y, 400, 22), label, 17, Ivory); var outline = Box(x, y + 26, 400, 39);
            bool focused = GUI.GetNameOfFocusedControl() == label;
            Fill(outline, focused ? Honey : Brass * .83f);
            var field = Box(x + 1, outline.y + 1, 398, 37); Fill(field, focused ? Slate : Ink);
            if (fieldStyle == null) fieldStyle = new GUIStyle(GUI.skin.textField) { font = MenuSerif, fontSize = 19, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(11, 11, 0, 0), richText = false };
            // The recovery code field uses the number font; since fieldStyle is shared, the font
            // is reassigned every call.
            fieldStyle.font = label == "Recovery code from your email" ? MenuNumbers : MenuSerif;
            // Clears backgrounds and fixes text color in every state so only the filled rectangles
            // drawn above show as the field.
            foreach (var state in new[] { fieldStyle.normal, fieldStyle.hover, fieldStyle.focused, fieldStyle.active }) { state.textColor = Ivory; state.background = null; }
            GUI.SetNextControlName(label);
            // Secret fields allow up to 200 characters and mask with a bullet unless showPassword
            // is set; other fields allow 254.
            value = secret && !showPassword ? GUI.PasswordField(field, value, '•', 200, fieldStyle) : GUI.TextField(field, value, secret ? 200 : 254, fieldStyle);
        }

        /// <summary>
        /// Disabled while the account is busy.
        /// </summary>
        private bool AuthLink(Rect r, string label, TextAnchor align = TextAnchor.MiddleCenter) => GalleryButton(r, label, !account.Busy, true);

        /// <summary>
        /// Returns "Remember" or "Submit" when the keyboard control matches their IDs, else the
        /// focused control's name; the nonzero check keeps an unset ID of 0 from matching when
        /// nothing has focus.
        /// </summary>
        private string LoginFocus()
        {
            int control = GUIUtility.keyboardControl;
            if (control != 0 && control == rememberControl) return "Remember";
            if (control != 0 && control == submitControl) return "Submit";
            return GUI.GetNameOfFocusedControl();
        }

        /// <summary>
        /// Handles only key presses while GUI is enabled and no IME composition is active, so
        /// confirming composed text with Enter does not submit. Every handled key is consumed; the
        /// return value is true only for a submit from Enter, keypad Enter or Space on the submit
        /// button.
        /// </summary>
        private bool LoginKey(Event e)
        {
            if (!GUI.enabled || e.type != EventType.KeyDown || !string.IsNullOrEmpty(UnityEngine.Input.compositionString)) return false;
            var focus = LoginFocus();
            bool submit = e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter;
            if (e.keyCode == KeyCode.Tab)
            {
                // Tab order depends on the form: reset with or without a sent code, sign-up, or
                // log-in with or without the remember option.
                string[] sequence = recovering
                    ? codeSent ? new[] { "Recovery code from your email", "New password", "Confirm password", "Submit" } : new[] { "Email", "Submit" }
                    : signup ? new[] { "Email", "Password", "Username", "Submit" } : account.RememberAvailable ? new[] { "Email", "Password", "Remember", "Submit" } : new[] { "Email", "Password", "Submit" };
                int index = Array.IndexOf(sequence, focus);
                // When focus is on nothing in the sequence, forward Tab lands on the first entry
                // and Shift+Tab on the last. With three entries and Shift held: index 0, then (0 -
                // 1 + 3) % 3 = 2, which is Submit.
                if (index < 0) index = e.shift ? 0 : -1;
                // Stored rather than applied, because the target controls and their IDs are only
                // set up once the form draws later in this frame.
                focusAfterFields = sequence[(index + (e.shift ? -1 : 1) + sequence.Length) % sequence.Length];
            }
            else if (e.keyCode == KeyCode.Space && focus == "Remember") remember = !remember;
            else if (e.keyCode == KeyCode.Space && focus == "Submit") submit = true;
            else if (!submit) return false;
            e.Use();
            return submit;
        }

        /// <summary>
        /// The control ID must be registered every frame before it is compared, or keyboard focus
        /// on the button would be lost. The non-short-circuit | makes sure the button is drawn even
        /// when a key already requested submit, and busy blocks both paths.
        /// </summary>
        private bool SubmitLogin(Rect r, string label, bool submit)
        {
            submitControl = GUIUtility.GetControlID(FocusType.Keyboard, r);
            if (GUIUtility.keyboardControl == submitControl) Line(r.x + 25, r.yMax, r.width - 50, Honey);
            return (GoldAction(r, account.Busy ? "Please wait…" : label, !account.Busy) | submit) && !account.Busy;
        }

        private void Auth()
        {
            // One-shot after registration: back to log-in mode, password cleared, a confirmation
            // message shown, and the flag reset so this runs once.
            if (account.registrationSent)
            {
                showPassword = false;
                signup = false;
                account.registrationSent = false;
                password = "";
                validation = "Check your email to confirm your account, then log in.";
                GUI.FocusControl(null);
            }
            float baseline = pageH - 64f;
            float cx = left + 272f;
            // Places the 626-unit form block centered above the footer baseline, with the logo
            // drawn in the space above it.
            float top = (baseline - 626f) * .5f + 139f;
            float x = cx - 200f;
            MacInterface.DrawTexture(Box(cx - 196f, top - 138f, 392f, 132f), logo, ScaleMode.ScaleToFit, true);
            Emblem("deckFrame", Box(cx - 252f, top, 504f, 486f));
            Caption(Box(x - 27f, top + 24, 300, 46), recovering ? "Reset Password" : signup ? "Create Account" : "Welcome Back", 30, Honey, TextAnchor.MiddleCenter, true);
            Emblem("rule", Box(x, top + 72f, 400f, 14f));
            bool active = GUI.enabled;
            GUI.enabled = active && !account.Busy;
            var e = Event.current;
            // Keys are read before the form draws so Enter can submit in the same frame; input is
            // disabled while the account is busy.
            bool submit = LoginKey(e);
            if (recovering) RecoveryForm(x, top, submit); else LoginForm(x, top, submit);
            // Applied after the form so rememberControl and submitControl hold this frame's IDs.
            if (focusAfterFields != null)
            {
                if (focusAfterFields == "Remember") GUIUtility.keyboardControl = rememberControl;
                else if (focusAfterFields == "Submit") GUIUtility.keyboardControl = submitControl;
                else GUI.FocusControl(focusAfterFields);
                focusAfterFields = null;
            }
            GUI.enabled = active;
            // A local validation message takes priority over the account's status text.
            string message = string.IsNullOrEmpty(validation) ? account.Status : validation;
            var status = Letter(16, MenuSerif, TextAnchor.MiddleCenter);
            status.normal.textColor = Honey;
            // Label is shorter when an identity exists to leave room for the Retry Profile link
            // beneath it.
            GUI.Label(Box(x, top + 414f, 400f, account.HasIdentity ? 25f : 48f), message ?? "", status);
            if (account.HasIdentity && !account.Busy && AuthLink(Box(x, top + 438f, 400f, 27f), "Retry Profile", TextAnchor.MiddleCenter)) account.RetryProfile();
            if (GalleryButton(Box(x + 273f, top + 31f, 122f, 32f), "Need Help? ↗")) Site("support");
            Fill(Box(0, baseline, pageW, 64), Ink);
            Emblem("rim", Box(0, baseline - 2f, pageW, 5f));
            // Status dot is Mint only when the network reports Online, Honey otherwise.
            Emblem("dot", Box(left, baseline + 25f, 15f, 15f), account.Network == "Online" ? Mint : Honey);
            Caption(Box(left + 26f, baseline, 310f, 64f), "Server Status:  " + account.Network + " " + Application.version, 17);
            if (MenuBarLink(Box(left, baseline + 10f, 286f, 44f))) Site("status");
            float browserEdge = pageW - left;
            var gear = Box(browserEdge - 200f, baseline + 4f, 68, 56);
            Emblem(gear.Contains(MenuPointer) ? "gearHover" : "gear", Box(gear.center.x - 16, baseline + 16, 32, 32));
            if (MenuHit(gear))
            {
                // Focus is dropped first so a text field does not keep keyboard input behind the
                // settings or exit dialog.
                GUI.FocusControl(null);
                CourtSettings.Open();
            }
            Fill(Box(browserEdge - 120, baseline + 17, 1, 30), Brass);
            if (FooterLink(Box(browserEdge - 109, baseline, 109, 64), "Exit Game"))
            {
                GUI.FocusControl(null);
                CourtSettings.ConfirmExit("");
            }
        }

        /// <summary>
        /// The submit row sits 23 units lower in sign-up to make room for the username row; the
        /// remember option appears only in log-in mode and only when available.
        /// </summary>
        private void LoginForm(float x, float y, bool submit)
        {
            Input(x, y + 99, "Email", ref email);
            if (signup) Caption(Box(x + 106, y + 176, 184, 22), "At least 8 characters", 15);
            Input(x, y + 176, "Password", ref password, true);
            if (GalleryButton(Box(x + 309, y + 169, 91, 30), showPassword ? "Hide" : "Show")) showPassword = !showPassword;
            if (signup) Caption(Box(x + 116, y + 253, 284, 22), "3–20 letters, numbers or underscores", 14, Ivory, TextAnchor.MiddleRight);
            if (signup) Input(x, y + 253, "Username", ref username);
            else
            {
                if (account.RememberAvailable)
                {
                    var box = Box(x, y + 259, 21, 21);
                    rememberControl = GUIUtility.GetControlID(FocusType.Keyboard, box);
                    if (GUIUtility.keyboardControl == rememberControl)
                    {
                        Fill(Box(x - 4, y + 255, 29, 29), Honey);
                        Fill(Box(x - 2, y + 257, 25, 25), Ink);
                    }
                    Fill(box, Brass); Fill(Box(box.x + 1, box.y + 1, 19, 19), Ink);
                    if (remember) Emblem("check", box, Honey);
                    // Clicking the label area both toggles the box and moves keyboard focus to it,
                    // keeping mouse and keyboard state in step.
                    Caption(Box(x + 30, y + 251, 205, 36), "Remember me on this PC", 16, Ivory); if (MenuHit(Box(x, y + 251, 235, 36), !account.Busy)) { GUIUtility.keyboardControl = rememberControl; remember = !remember; }
                }
                // Switching to recovery clears the password and message and leaves the form at
                // once, so nothing below draws with the old mode.
                if (AuthLink(Box(x + 242, y + 251, 158, 36), "Forgot Password?", TextAnchor.MiddleRight)) { showPassword = false; recovering = true; codeSent = false; password = validation = ""; ClearPrivate(); return; }
            }
            float offset = y + (signup ? 326 : 303);
            if (SubmitLogin(Box(x + 60, offset, 280, 56), signup ? "Create Account" : "Log In", submit))
            {
                validation = "";
                // Checks run in order and stop at the first failure: missing email or password,
                // then, in sign-up only, a trimmed username that is not 3 to 20 letters, digits or
                // underscores.
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) validation = "Enter your email and password.";
                else if (signup && !System.Text.RegularExpressions.Regex.IsMatch(username.Trim(), "^[A-Za-z0-9_]{3,20}$")) validation = "Use 3–20 letters, numbers or underscores for your username.";
                else { if (signup) account.Register(username, email, password); else account.Login(email, password, remember); showPassword = false; password = ""; GUI.FocusControl(null); }
            }
            // Toggling between log-in and sign-up clears the password and any message.
            if (GalleryButton(Box(x, offset + 56, 400, 31), signup ? "Already registered?  Log In" : "New to Forty Sigils?  Create Account")) { showPassword = false; signup = !signup; password = validation = ""; GUI.FocusControl(null); }
        }

        /// <summary>
        /// Accepts only a ready, idle account and a deck with no issue and exactly 40 cards;
        /// anything else returns silently. Sorting by variantId with ordinal comparison gives the
        /// same card order whatever order the deck was saved in.
        /// </summary>
        private void StartWithDeck(SavedDecks.Choice deck)
        {
            if (!account.Ready || account.Busy || deck == null || deck.Issue != null || deck.Cards.Count != 40) return;
            practiceBackDeck = deck.Id;
            var cards = deck.Cards.OrderBy(c => c.variantId, StringComparer.Ordinal).ToArray();
            if (WarRoomCheck.Enabled) { PracticeDeck = cards; Play(); return; }
            // Difficulty is read once, before the request, so the level sent matches the level in
            // force when the player chose.
            var level = Difficulty;
            practiceUnavailable = false;
            account.PreparePractice(cards, level, ticket =>
            {
                // The reply can arrive late: it is dropped if this component was destroyed or the
                // player has left the difficulty screen, so a stale ticket never starts a match.
                if (!this || section != Section.Difficulty) return;
                PracticeStart = ticket;
                PracticeDeck = cards;
                // Failure only marks practice unavailable, and only while still on the difficulty
                // screen.
                Play();
            }, () => { if (this && section == Section.Difficulty) practiceUnavailable = true; });
        }
    }
}
