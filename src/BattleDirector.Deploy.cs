/*
 * Runs the battle's on-screen side as Unity coroutines that the rest of the class starts and
 * stops. Deploy stages a unit's arrival, GuardianLink keeps a beam alive for as long as a guard
 * bond holds, and both time their motion with Ease. EndWithPresentation saves the turn, side and
 * mana before Match.EndTurn, so the board keeps showing those values until FinishPresentation
 * clears them. Forfeits in ranked games go through a network round trip; in other games they end
 * the match at once. TurnScene and SeenFigure take copies of the board so a turn can be reviewed
 * later.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace Valrerex
{
    public sealed partial class BattleDirector : MonoBehaviour
    {
        /// <summary>
        /// Both flags are read once from the command line when the type is first used. They are
        /// static, so values set by MainMenu or Restart outlive the scene reload that follows.
        /// </summary>
        public static bool TraitPractice { get; private set; } = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-traitPractice") >= 0;
        public static bool RangedPractice { get; private set; } = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-rangedPractice") >= 0;
        static int requestedChapter = 1;
        /// <summary>
        /// Coroutine that stages one arrival: an optional card projection, a 0.33 s pause, the
        /// arrival light and summon, then the piece is built and settled by one of four entrance
        /// styles. LastAction changes only after the entrance finishes.
        /// </summary>
        IEnumerator Deploy(BattleAction e, Vector3 end, string team)
        {
            // The card is projected on the HUD only when the action's From and To are equal.
            if (e.From == e.To) hud.ProjectCard(e.Actor.Card, e.Actor.Side, e.To);
            yield return new WaitForSeconds(0.33f);
            lightEffects.Arrival(end, e.Actor.Side);
            Arena.Summon(end, e.Actor.Side, e.Actor.Card.unique || e.Actor.Card.IsSecret);
            // Adds a 0.51 ring for the Archer card or any Deadeye ability, and the tint depends on
            // whether the card is the Archer.
            if (e.Actor.Card.name == "Archer" || e.Actor.Card.ability == "Deadeye") StartCoroutine(effects.Ring(end, e.Actor.Card.name == "Archer" ? "68B577" : "BA554C", 0.51f));
            var piece = new GameObject(e.Actor.Card.name);
            piece.transform.position = end;
            piece.transform.SetParent(transform);
            var mini = piece.AddComponent<Miniature>();
            mini.Sculpt(e.Actor);
            // Shows the health the rules give the unit, which an evolved unit brings back damaged.
            mini.DisplayHP = e.Actor.HP;
            // GuardianLink and other lookups find the piece by the actor's Id. The revision
            // counter goes up once per deployment.
            Pieces[e.Actor.Id] = mini;
            VisibleRosterRevision++;
            // The bool test uses Unity's object truthiness, so a missing or destroyed Performer
            // counts as not enhanced before Enhanced is read.
            var enhanced = mini.Performer && mini.Performer.Enhanced;
            // The generic deploy sound plays only when the piece is not enhanced and
            // CosmicRig.Supports rejects the card name.
            if (!enhanced && !CosmicRig.Supports(e.Actor.Card.name)) effects.Sound(ActionKind.Deploy, end);
            if (e.Actor.Card.ability == "LinkedWall")
            {
                StartCoroutine(effects.Debris(end, true));
                effects.Foley("DroppedTimber", 0.34f);
            }
            // Enhanced pieces get the smaller burst arguments (7, .88); all others get 17 and
            // 1.28.
            effects.Burst(end + Vector3.up * .14f, team, enhanced ? 7 : 17, enhanced ? .88f : 1.28f);
            // The entrance is chosen in this order: enhanced settle, Character animation, the
            // Hunter/Stormhorn drop, then the default drop.
            if (enhanced) yield return SettleOnTile(mini, end);
            else if (mini.Character != null)
            {
                mini.Character.Begin("Root");
                if (e.Actor.Card.name == "Hive Overmind")
                    yield return Ease(.66f, t =>
                    {
                        // The piece rises from 1.6 below the tile. The offset is -1.6 at t=0, -0.8
                        // at t=.5 (SmoothStep gives .5) and 0 at t=1.
                        mini.transform.position = end + Vector3.down * 1.6f * (1 - Mathf.SmoothStep(0, 1, t));
                    });
                else yield return new WaitForSeconds(.28f);
                if (e.Actor.Card.name == "Starfall Colusus") Stage.SkyContact("WildBroodStarfall", end + Vector3.up * .12f);
            }
            else if (mini.UsesHunter || mini.UsesStormhorn)
                yield return Ease(.48f, t =>
                {
                    mini.Arrival = t;
                    // A quadratic drop from .14 above the tile: at t=.5 the piece is .14·.25 =
                    // .035 up.
                    mini.transform.position = end + Vector3.up * .14f * (1 - t) * (1 - t);
                });
            else
                yield return Ease(.40f, t =>
                {
                    // Arrival starts at .32, not 0, and eases to 1, while the piece falls from .28
                    // above; at t=.5 the height is .07.
                    mini.Arrival = Mathf.SmoothStep(.32f, 1, t);
                    mini.transform.position = end + Vector3.up * .28f * (1 - t) * (1 - t);
                });
            LastAction = e.Actor.Card.name + " deployed.";
        }
        /// <summary>
        /// The value is created lazily and cached. Unity's null check makes it recreate the cache
        /// if the cached object was destroyed.
        /// </summary>
        SpellRadiance Magic => radiance ? radiance : radiance = SpellRadiance.For(gameObject);
        /// <summary>
        /// Maps known spell names to hex tints; any other name, including null, gets the last tint.
        /// </summary>
        static string SpellTint(string spell) => spell == "Burn" ? "FF6428" : spell == "Freeze" ? "A3EEFF" : spell == "StormFork" ? "A489FF" : spell == "Astral" ? "FFE5A3" : "689EFF";
        /// <summary>
        /// Draws a 19-point arched beam from the guarding piece to a two-arc crown above the ward,
        /// refreshed every frame. It stops when either piece is gone or inactive, when the actor's
        /// Ward is no longer the target, or when either unit has left Match.Units.
        /// </summary>
        IEnumerator GuardianLink(BattleAction bond)
        {
            // Both units must already have pieces in Pieces, or the dictionary indexer throws.
            var from = Pieces[bond.Actor.Id];
            var to = Pieces[bond.Target.Id];
            var beam = new GameObject("Guardian bond").AddComponent<LineRenderer>();
            guardianParts.Add(beam.gameObject);
            beam.sharedMaterial = EnergySurface.Get("E6BE69", false);
            beam.positionCount = 19;
            beam.startWidth = .061f; beam.endWidth = .08f;
            var crown = Forge.Node("Guardian light", to.transform);
            guardianParts.Add(crown.gameObject);
            crown.localPosition = Vector3.up * (to.LabelHeight + .06f);
            // ring*2-1 gives -1 then +1, so the two arcs mirror each other left and right of the
            // crown.
            for (var ring = 0; ring < 2; ring++)
            {
                var halo = Forge.Node("Ward", crown).gameObject.AddComponent<LineRenderer>();
                halo.useWorldSpace = false; halo.positionCount = 10;
                halo.sharedMaterial = beam.sharedMaterial;
                halo.widthCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(.4f, .052f), new Keyframe(1, 0));
                for (var s = 0; s < 10; s++)
                {
                    var u = s / 9f;
                    // Along each arc, x runs from 0 to ±.15, y rises quadratically to .095, and z
                    // bows out by up to .04 at the middle.
                    halo.SetPosition(s, new Vector3((ring * 2 - 1) * u * .15f, u * u * .095f, .04f * Mathf.Sin(u * Mathf.PI)));
                }
            }
            while (from && to && from.gameObject.activeInHierarchy && to.gameObject.activeInHierarchy && bond.Actor.Ward == bond.Target && Match.Units.Contains(bond.Actor) && Match.Units.Contains(bond.Target))
            {
                for (var s = 0; s < 19; s++)
                {
                    var u = s / 18f;
                    // The beam starts .57 above the guard and bends into an arch by sin(πu). At
                    // the midpoint u=.5 it lifts .11, plus or minus a .042 wobble that moves with
                    // time.
                    beam.SetPosition(s, Vector3.Lerp(from.transform.position + Vector3.up * .57f, crown.position, u) +
                        Vector3.up * Mathf.Sin(Mathf.PI * u) * (.11f + .042f * Mathf.Sin(Time.time * 4 + u * 8)));
                }
                // The rotation is reset to world identity each frame, so the crown does not turn
                // with the ward. Its scale pulses by ±9%.
                crown.rotation = Quaternion.identity;
                crown.localScale = Vector3.one * (1 + .09f * Mathf.Sin(Time.time * 4));
                yield return null;
            }
            // The crown is a child of the ward's piece, so it may already be destroyed along with
            // it; that is why only the crown is checked.
            guardianParts.Remove(beam.gameObject);
            Destroy(beam.gameObject);
            if (crown) { guardianParts.Remove(crown.gameObject); Destroy(crown.gameObject); }
        }
        /// <summary>
        /// Calls apply once per frame with t in [0,1), then exactly once with 1, so the final pose
        /// is exact even when a frame overshoots. At 60 fps a .40 s ease takes about 24 frames. A
        /// duration of 0 gives apply(0) and then apply(1).
        /// </summary>
        static IEnumerator Ease(float duration, System.Action<float> apply)
        {
            for (var t = 0f; t < 1f; t += Time.deltaTime / duration) { apply(t); yield return null; }
            apply(1f);
        }
        public void MainMenu(bool replay = false)
        {
            // Leaving a ranked game drops the room and never offers a replay.
            if (Ranked) { RankedRoom.Current = null; replay = false; }
            conquest = false;
            TraitPractice = false; RangedPractice = false;
            PracticeOpening.PlayAgain = replay;
            SceneManager.LoadScene("PracticeMenu");
        }
        /// <summary>
        /// Reloads the current scene. The static mode flags set here are what carry the chosen mode
        /// into the fresh scene.
        /// </summary>
        public void Restart(bool asConquest, bool practice = false, bool ranged = false)
        {
            RangedPractice = ranged;
            conquest = asConquest;
            TraitPractice = practice;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
        /// <summary>
        /// resolvingTurn holds the turn number saved by EndWithPresentation; 0 means no resolution
        /// is being shown.
        /// </summary>
        internal bool ResolvingTurn => resolvingTurn > 0;
        internal int PresentedSide => ResolvingTurn ? resolvingSide : Match.Side;
        internal int PresentedMana => ResolvingTurn ? resolvingMana : Match.Mana[0];
        /// <summary>
        /// The turn, side and mana are saved before Match.EndTurn runs, so PresentedSide and
        /// PresentedMana report values from before the call. When EndTurn returns false the
        /// snapshot is cleared at once. When it returns true, the snapshot stays until
        /// FinishPresentation is called.
        /// </summary>
        internal bool EndWithPresentation(IEnumerable<int> discard)
        {
            resolvingTurn = Match.Turn;
            resolvingSide = Match.Side;
            resolvingMana = Match.Mana[0];
            if (Match.EndTurn(discard)) return true;
            resolvingTurn = 0; return false;
        }
        internal void FinishPresentation() => resolvingTurn = 0;
        void RecordPractice(PracticeAction move)
        {
            // Does nothing when no practice replay is being recorded.
            challengeReplay?.moves.Add(move);
        }
        /// <summary>
        /// Submits the replay at most once; clearing challengeReplay afterwards makes any later
        /// call return early. ReportPractice keeps the submitted id.
        /// </summary>
        void FinishPractice()
        {
            if (challengeReplay == null) return;
            ReportPractice = challengeReplay.id;
            AccountSession.Open(false).SubmitPractice(challengeReplay);
            challengeReplay = null;
        }
        internal bool Forfeiting { get; private set; }
        /// <summary>
        /// In ranked games the room must exist and allow forfeits; a null room makes this false.
        /// Forfeits are also blocked during a guide, during the finale, or once a winner exists.
        /// </summary>
        internal bool CanForfeit => Match != null && Match.Winner < 0 && Guide == null && !FinaleActive &&
            (Ranked ? RankedRoom.Current?.canForfeit == true : true);
        internal void RequestForfeit()
        {
            // Repeat requests are ignored while a ranked concession is in flight or while an
            // opening is being chosen.
            if (!CanForfeit || Forfeiting || hud.ChoosingOpening) return;
            if (Ranked) StartCoroutine(SendConcession());
            else
            {
                Match.Concede();
                // If conceding did not produce a winner, no state is reset.
                if (Match.Winner < 0) return;
                // All coroutines are stopped before the selection, busy and special/discard state
                // is reset, so no running animation can change that state again.
                // FinishPresentation then drops any saved turn snapshot.
                StopAllCoroutines();
                foreach (var b in guardianParts) if (b) Destroy(b);
                guardianParts.Clear();
                FinishPresentation();
                ShowingActions = false;
                Busy = false;
                Selected = -1;
                CancelSpecial();
                CancelDiscard();
                localForfeit = true;
                // A replay that cannot report a concession is thrown away; otherwise it is marked
                // as a forfeit so FinishPractice submits it with that flag.
                if (!canReportConcession) challengeReplay = null;
                else if (challengeReplay != null) challengeReplay.forfeit = true;
                StartCoroutine(ShowFinale());
            }
        }
        /// <summary>
        /// Forfeiting stays true for the whole exchange, which blocks new requests. The coroutine
        /// waits for any request already in flight and checks CanForfeit again, because the match
        /// may have ended during the wait. It sends the forfeit, waits for that reply, and reports
        /// failure if still no winner exists.
        /// </summary>
        IEnumerator SendConcession()
        {
            Forfeiting = true;
            while (rankedRequest) yield return null;
            if (CanForfeit) ReadRoom(new RankedMove { kind = "forfeit" });
            while (rankedRequest) yield return null;
            Forfeiting = false;
            if (Match.Winner < 0) LastAction = "Forfeit unconfirmed. Check your connection and try again.";
        }
        int appliedRevision = -1;
        /// <summary>
        /// Keys are kept in ascending order, so iteration walks turns from earliest to latest.
        /// </summary>
        internal readonly SortedDictionary<int, RankedActivity> TurnHistory = new();
        internal string HistoryStatus = "";
        internal readonly List<TurnScene> scenes = new();
        readonly List<GameObject> hiddenAtReview = new();
        readonly Dictionary<int, Miniature> standIns = new();
        readonly List<int> expired = new();
        readonly HashSet<int> visiblePieces = new();
        /// <summary>
        /// An immutable record of one unit at snapshot time. wall holds the wall partner's tile, or
        /// -1 when there is no partner.
        /// </summary>
        internal sealed class SeenFigure
        {
            internal readonly Card card;
            internal readonly int side, id, tile, hp, maxHP, attack, facing, wall;
            internal SeenFigure(Fighter unit)
            {
                // Copy is used for the card so the snapshot keeps the card as it was when taken.
                card = unit.Card.Copy(); id = unit.Id; side = unit.Side; tile = unit.Tile;
                hp = unit.HP; attack = unit.Attack; maxHP = unit.MaxHP; facing = unit.FacingX;
                wall = unit.WallPartner?.Tile ?? -1;
            }
        }
        internal sealed class TurnScene
        {
            internal readonly int turn, side, blue, revision;
            internal readonly int[] tiles;
            internal readonly string[] terrain;
            internal readonly SeenFigure[] units;
            internal readonly string action;
            /// <summary>
            /// Captures the whole board for review. Tile owners are cloned, each of the 98 tiles'
            /// enchantments is read, and only living units standing on tiles 0 to 97 are recorded.
            /// </summary>
            internal TurnScene(Battle game, int turn, int side, int revision, string action)
            {
                this.turn = turn; this.side = side; this.revision = revision; this.action = action;
                tiles = (int[])game.Owner.Clone();
                blue = game.BlueTiles;
                terrain = new string[Battle.Area];
                for (var i = 0; i < terrain.Length; i++) terrain[i] = game.Enchantment(i);
                // For example, a unit with HP 0 or Tile -1 is left out of the snapshot.
                units = game.Units.Where(u => u.HP > 0 && u.Tile >= 0 && u.Tile < Battle.Area).Select(u => new SeenFigure(u)).ToArray();
            }
        }
        /// <summary>
        /// These arrays have 98 slots, one per board tile, the same count TurnScene uses.
        /// </summary>
        readonly int[] savedOwners = new int[Battle.Area];
        readonly string[] savedTerrain = new string[Battle.Area];
        public readonly HashSet<int> SpellPayments = new();
        int spellSource = -1, spellTarget = -1;
        /// <summary>
        /// One rocket visual: casing, vanes, exhaust, two trail ribbons, a light, sparks, two
        /// radiance quads and a landing sigil. It is built hidden under one root. path holds the 24
        /// world points the ribbons share.
        /// </summary>
        sealed class ForgeFlare
        {
            internal readonly Transform root, body, jet, mark;
            internal readonly LineRenderer flame, core;
            internal readonly Light glow;
            internal readonly Transform halo, flash;
            internal readonly ParticleSystem sparks;
            /// <summary>
            /// One quad mesh is shared by every flare and built on the first Radiance call.
            /// </summary>
            static Mesh quad;
            static readonly Mesh shell = Forge.Profile(12, new[]
            {
                new Vector2(0, -.17f), new Vector2(.058f, -.16f), new Vector2(.069f, -.09f),
                new Vector2(.069f, .095f), new Vector2(.05f, .14f), new Vector2(0, .14f)
            });
            internal const int Samples = 24;
            internal readonly Vector3[] path = new Vector3[Samples];
            static Transform Radiance(Transform parent, string color)
            {
                if (!quad)
                {
                    quad = new Mesh { name = "Forge radiance" };
                    // A unit square centred on the origin, corners at ±.5, split into two
                    // triangles.
                    quad.vertices = new[] { .5f * new Vector3(-1, -1), .5f * new Vector3(1, -1), .5f * new Vector3(1, 1), .5f * new Vector3(-1, 1) };
                    quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                    quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                    quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                }
                return Forge.Part(parent, "Radiance", quad, Vector3.zero, Vector3.zero, EnergySurface.Get(color, mote: true));
            }
            static ParticleSystem Embers(Transform parent)
            {
                var sparks = Forge.Node("Hot fragments", parent).gameObject.AddComponent<ParticleSystem>();
                // The system is stopped and cleared, with emission off and looping off, so
                // particles appear only when emitted explicitly.
                sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var m = sparks.main; m.playOnAwake = false; m.loop = false; m.maxParticles = 48;
                m.simulationSpace = ParticleSystemSimulationSpace.World; m.gravityModifier = .65f;
                m.startLifetime = new ParticleSystem.MinMaxCurve(.12f, .32f);
                m.startSize = new ParticleSystem.MinMaxCurve(.038f, .088f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, 2.9f);
                var e = sparks.emission; e.enabled = false;
                var s = sparks.shape; s.shapeType = ParticleSystemShapeType.Cone; s.radius = .055f; s.angle = 69;
                var fade = sparks.colorOverLifetime; fade.enabled = true;
                var hue = new Gradient();
                // Sparks fade from fully opaque to .9 alpha at 45% of their life, then to
                // transparent at death.
                hue.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Forge.Hex("FFB037"), .35f), new GradientColorKey(Forge.Hex("D6330A"), 1) },
                    new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(.9f, .45f), new GradientAlphaKey(0, 1) });
                fade.color = hue;
                var display = sparks.GetComponent<ParticleSystemRenderer>();
                display.renderMode = ParticleSystemRenderMode.Stretch; display.velocityScale = .045f; display.lengthScale = 1.4f;
                display.sharedMaterial = EnergySurface.Get("FFE389", true);
                return sparks;
            }
            static LineRenderer Ribbon(Transform root, string color, float width)
            {
                var line = Forge.Node("Wake", root).gameObject.AddComponent<LineRenderer>();
                line.sharedMaterial = EnergySurface.Get(color);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false; line.positionCount = Samples; line.useWorldSpace = true;
                line.numCornerVertices = 2;
                // Width is 42% at the first point, full at 23% along the line, and zero at the
                // end. Colour alpha also fades to zero along the line.
                line.widthCurve = new AnimationCurve(new Keyframe(0, .42f), new Keyframe(.23f, 1), new Keyframe(1, 0));
                line.widthMultiplier = width; line.startColor = Color.white; line.endColor = new Color(1, 1, 1, 0);
                return line;
            }
            internal ForgeFlare(Transform parent)
            {
                root = Forge.Node("Titanforge volley", parent);
                halo = Radiance(root, "FF731D");
                flash = Radiance(root, "FFE49D");
                sparks = Embers(root);
                body = Forge.Node("Sunfire rocket", root);
                var steel = Forge.Metal("FFB547", .68f, .42f);
                var gold = Forge.Metal("FFF2B0", .12f, 3);
                var furnace = Forge.Metal("FF7219", .24f, 2);
                Forge.Part(body, "Forged casing", shell, Vector3.zero, Vector3.one, Forge.Metal("384258", .76f, 0));
                Forge.Part(body, "Gilded point", Forge.Spike, Vector3.up * .169f, new Vector3(.15f, .18f, .15f), steel);
                Forge.Part(body, "Light band", Forge.Disc, Vector3.up * .094f, new Vector3(.143f, .035f, .143f), gold);
                Forge.Part(body, "Exhaust collar", Forge.Disc, Vector3.down * .146f, new Vector3(.15f, .065f, .15f), steel);
                jet = Forge.Part(body, "Burn", Forge.Spike, Vector3.down * .28f, Vector3.one, gold);
                // Turning the spike 180° makes it point down from the exhaust.
                jet.localRotation = Quaternion.Euler(180, 0, 0);
                mark = Forge.Node("Landing sigil", root);
                // Four vanes on the body and four inlays on the sigil are placed at 90° steps
                // around the vertical axis.
                for (var i = 0; i < 4; i++)
                {
                    var lift = Quaternion.Euler(0, 90 * i, 0);
                    Forge.Part(body, "Gilt vane", Forge.Spike, lift * new Vector3(.079f, -.105f, 0),
                        new Vector3(.083f, .19f, .026f), furnace).localRotation = lift * Quaternion.Euler(0, 0, 24);
                    Forge.Part(mark, "Inlay", Forge.Spike, lift * Vector3.right * .31f,
                        new Vector3(.08f, .16f, .024f), steel).localRotation = lift * Quaternion.Euler(0, 0, 90);
                }
                flame = Ribbon(root, "FF5410", .31f);
                core = Ribbon(root, "FFDC72", .095f);
                glow = Forge.Node("Firelight", root).gameObject.AddComponent<Light>();
                glow.type = LightType.Point; glow.color = Forge.Hex("FF942D");
                glow.range = 1.65f; glow.shadows = LightShadows.None;
                foreach (var surface in root.GetComponentsInChildren<Renderer>())
                    surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The whole flare stays inactive until some code activates it.
                root.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Holds at most one flare per board tile, indexed by tile.
        /// </summary>
        readonly ForgeFlare[] forgeVolley = new ForgeFlare[Battle.Area];
        readonly Queue<(int Id, string Key, Fighter Owner, int Tile, int Bonus)> pendingTiles = new();
        readonly Dictionary<int, int> lastVictim = new();
        readonly HashSet<int> casting = new();
        readonly HashSet<int> healingHive = new();
        int guardianTile = -1;
        readonly List<GameObject> guardianParts = new();
        public int Selected = -1;
        public int Hover = -1;
        public string LastAction { get; private set; } = "Choose a card or end your turn.";
        readonly Dictionary<string, Texture2D> editionArt = new();
        public readonly Dictionary<string, Texture2D> Art = new();
        int supportTurn = -1, choiceIndex = -1, shiftFrom = -1;
        public readonly HashSet<int> Discards = new();
        public readonly Dictionary<int, Miniature> Pieces = new();
        private readonly System.Random pacingRandom = new System.Random();
        readonly CombatJournal journal = new CombatJournal();
        /// <summary>
        /// A billboard quad for spell effects. Every window shares one static material loaded from
        /// the SpellWindow shader. Each window has its own property block, so windows can differ in
        /// art and motion without copying the material.
        /// </summary>
        sealed class Window
        {
            internal readonly Transform root;
            readonly Renderer surface;
            readonly int mode;
            readonly MaterialPropertyBlock props = new();
            internal Window(BattleDirector d, int kind, Texture art = null)
            {
                mode = kind;
                if (!windowMaterial) windowMaterial = new Material(Resources.Load<Shader>("SpellWindow"));
                root = Forge.Part(d.transform, "Spell veil", SpellBillboard(), Vector3.zero, Vector3.zero, windowMaterial);
                // The window takes the camera's rotation once, at creation; Set does not update
                // it.
                root.rotation = d.Arena.View.transform.rotation;
                surface = root.GetComponent<Renderer>();
                surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (art) props.SetTexture("_MainTex", art);
            }
            internal void Set(Vector3 p, float w, float h, float t, float opacity)
            {
                root.position = p; root.localScale = new Vector3(w, h, 1);
                // _Motion packs the window kind, the time value and opacity clamped to 0..1 into
                // x, y and z.
                props.SetVector("_Motion", new Vector4(mode, t, Mathf.Clamp01(opacity)));
                surface.SetPropertyBlock(props);
            }
            internal void Close() => Destroy(root.gameObject);
        }
    }
}
