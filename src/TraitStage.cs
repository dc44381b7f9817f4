/*
 * Builds every trait, spell and status effect as camera-facing ribbons and quads in one shared
 * dynamic mesh that is cleared and refilled in LateUpdate each frame. Init must run first to set
 * the director, sound source, mesh and materials; other systems then add timed cues through CueAt,
 * SpellCue and SkyContact, unit afterimages through Echo and palm orbs through TrackSky. Each
 * frame the stage fades its two pooled lights, moves the afterimages, draws every live cue and
 * removes the expired ones, draws the palm orbs, then draws lasting unit and tile markers from the
 * battle state before uploading the vertex lists. The primitives (Quad, Dot, Line, Silk, Ring and
 * the shapes built on them) all read the camera axes and the quality flag captured at the start of
 * that frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valrerex
{
    // Every authored cosmic gesture in one low-allocation canvas.
    internal sealed class TraitStage : MonoBehaviour
    {
        const float TauSpell = Mathf.PI * 2f;
        BattleDirector d;
        BattleEffects sound;
        Mesh mesh;
        Material silk, echo;
        /// <summary>
        /// Trait or spell key being inspected; null means no inspection, and it only takes effect
        /// while hoverFrame is recent.
        /// </summary>
        internal string inspect;
        /// <summary>
        /// Team whose members, marks and range are highlighted while inspecting.
        /// </summary>
        internal int side;
        internal int hoverFrame;   // pointer must still be on Hud.Peek's board
        /// <summary>
        /// Camera right, up and forward axes, copied each frame so every billboard and ribbon width
        /// faces the view.
        /// </summary>
        Vector3 right, vertical, eye;
        /// <summary>
        /// True whenever the effect rate setting is above zero; it adds extra strands, sparkles,
        /// motes and the palm orbs.
        /// </summary>
        bool rich;
        float now;
        static readonly Vector3 up = Vector3.up;
        static readonly int[] signs = { -1, 1 };
        /// <summary>
        /// Vertex, colour, UV and index lists are refilled every frame and reused, so their
        /// capacity stays between frames.
        /// </summary>
        readonly List<Vector3> pos = new List<Vector3>(8192);
        readonly List<Color> colors = new List<Color>(8192);
        readonly List<Vector2> uv = new List<Vector2>(8192);
        readonly List<int> indices = new List<int>(12288);
        /// <summary>
        /// Live cues, capped at 192 by CueAt, which drops the oldest first.
        /// </summary>
        readonly List<Cue> cues = new List<Cue>(192);
        /// <summary>
        /// k is the trait, spell or bank key, a and b are the start and end points, born and life
        /// are in seconds, peak marks a strong variant, loss marks a losing cue (SpellCue stores
        /// its friendly flag here), and seed varies motion between cues.
        /// </summary>
        struct Cue { public string k; public Vector3 a, b; public float born, life; public bool peak, loss; public int seed; }
        /// <summary>
        /// Cache of linear colours per key, filled on first use by Tint.
        /// </summary>
        readonly Dictionary<string,Color> palette = new Dictionary<string,Color>();
        /// <summary>
        /// Element last seen on each of the 98 board tiles, so a new element on a tile fires a cue
        /// only once.
        /// </summary>
        readonly string[] paving = new string[Battle.Area];
        /// <summary>
        /// Last trait and surface revisions seen; -1 forces the first Persistent call to read both.
        /// </summary>
        int revision = -1, surfaceRevision = -1;
        /// <summary>
        /// Two pooled point lights; expiry holds each light's end time in Time.time seconds.
        /// </summary>
        readonly Light[] lights = new Light[2];
        readonly float[] expiry = new float[2];
        /// <summary>
        /// Travel speed of a moving cue's head: the head reaches its end point at t = 1/1.38, about
        /// 72% of the cue's life.
        /// </summary>
        const float TravelRate = 1.38f;
        /// <summary>
        /// Default cue life, also used as the pull-in factor of the collapse and converge spells.
        /// </summary>
        internal const float SiegeLife = 0.74f;
        static readonly string[] elements = { "Earth", "Water", "Electric", "Fire" };
        /// <summary>
        /// Pooled afterimage of one renderer: its own MeshRenderer, a mesh for baked skinned poses,
        /// and its slide from a to b over life seconds with an optional vertical hop.
        /// </summary>
        sealed class Ghost
        {
            public MeshRenderer renderer;
            public Mesh mesh = new Mesh { name = "Trait silhouette" };
            public MaterialPropertyBlock block = new MaterialPropertyBlock();
            public Vector3 a, b, scale;
            public float born, life, hop;
            public string k;
        }
        readonly List<Ghost> ghosts = new List<Ghost>();

        /// <summary>
        /// Maps a spell name to a hex colour and a drawing style; unknown names get a default
        /// colour and a null style, which makes DrawSpell decline the cue.
        /// </summary>
        static (string, string) SpellStyle(string name)
        {
            switch (name)
            {
                case "Assembly Protocol": return ("79BCFF", "search");
                case "Astral Revelation": return ("82B6FF", "draw");
                case "Awakening Protocol": return ("B6ED43", "hatch");
                case "Celestial Judgement": return ("FFDC72", "judgement");
                case "Celestial Sacrifice": return ("FF925E", "sacrifice");
                case "Cosmic Convergence": return ("BA8CFF", "converge");
                case "Cosmic Execution": return ("B078FF", "execute");
                case "Cosmic Fortification": return ("70BEFF", "shield");
                case "Cosmic Infusion": return ("FF9B44", "power");
                case "Deathmark": return ("CD65FF", "mark");
                case "Dimensional Echo": return ("58E8FF", "echo");
                case "Event Horizon": return ("CE81FF", "horizon");
                case "Forced Collision": return ("FF8350", "collision");
                case "Hive Curse": return ("A5F13E", "hive");
                case "Meteor Barrage": return ("FF643D", "meteor");
                case "Omnistrike": return ("C89CFF", "nova");
                case "Perfect Replica": return ("5AE3FF", "copy");
                case "Quantum Spark": return ("48F7FF", "spark");
                case "Battle Resonance": return ("FFBB59", "resonate");
                case "Second Chance": return ("B891FF", "return");
                case "Temporal Replication": return ("88BBFF", "shuffle");
                case "Territorial Collapse": return ("CD82FF", "collapse");
                case "Void Needles": return ("D687FF", "needle");
                default: return ("FFE2A0", null);
            }
        }
        internal static string SpellInk(string name) { return SpellStyle(name).Item1; }
        /// <summary>
        /// Lights the target at once and adds a silent cue, so CueAt neither lights nor plays sound
        /// again; Event Horizon lives 0.87 s, impacts 0.48 s and other casts 0.65 s, and the
        /// friendly flag is stored in the cue's loss field.
        /// </summary>
        internal void SpellCue(string name, Vector3 from, Vector3 to, bool impact, bool friendly = false)
        {
            Illuminate(name, to);
            CueAt(name, from, to, impact, friendly, name == "Event Horizon" ? 0.87f : impact ? 0.48f : 0.65f, false);
        }
        /// <summary>
        /// Draws a dark disc with spiral arms that grows over the first sixth of t and shrinks over
        /// the last quarter; side sets the spin direction, and rim's alpha is shared by every part.
        /// </summary>
        void GravityWell(Vector3 center, float t, float side, Color rim)
        {
            // For example at t = 0.5 both clamps are 1, giving the full 0.32 radius; at t = 0.9
            // the fade term is 0.4, giving 0.128.
            float radius = 0.32f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 6f)) * Mathf.Clamp01((1f - t) * 4f);
            Dot(center, radius * 1.45f, radius * 1.45f, new Color(0.008f, 0.002f, 0.023f, rim.a));
            int count = rich ? 7 : 4;
            for (int n = 0; n < count; n++)
            {
                float angle = n * 2.4f + side * t * 7f;
                // Each arm point moves inward as u goes from 0 to 1 (radius factor from 1.95 down
                // to 0.84) while its angle turns by 2.3 radians, which forms the spiral.
                Vector3 Arm(float u)
                {
                    float a = angle + side * u * 2.3f;
                    float r = radius * (1.95f - u * 1.11f);
                    return center + r * (right * Mathf.Cos(a) + vertical * (0.47f * Mathf.Sin(a) + side * 0.27f * Mathf.Cos(a)) + eye * 0.26f * Mathf.Sin(a));
                }
                Silk(Arm(0), Arm(0.22f), Arm(0.72f), Arm(1), radius * 0.22f, rim);
                Silk(Arm(0.16f), Arm(0.41f), Arm(0.77f), Arm(0.93f), radius * 0.065f, new Color(1f, 0.89f, 0.69f, rim.a));
            }
        }

        /// <summary>
        /// Draws a spell cue in its style and returns true, or returns false for keys with no spell
        /// style so Draw can use the trait path. Note that source is built from q.b and target from
        /// q.a.
        /// </summary>
        bool DrawSpell(Cue q, float t)
        {
            string kind = SpellStyle(q.k).Item2;
            if (kind == null) return false;
            // Ease-out cubic: fast at first, then settling at 1 when t is 1.
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            // Alpha rises over the first 1/14 of life and falls over the last third; at t = 0.9 it
            // is 1 × 0.3 = 0.3.
            float a = Mathf.Clamp01(t * 14f) * Mathf.Clamp01((1f - t) * 3f);
            float pulse = Mathf.Sin(Mathf.PI * t);
            // A judgement cue carrying the loss flag uses the Support colour in place of the
            // spell's own.
            Color c = Tint(kind == "judgement" && q.loss ? "Support" : q.k, a);
            Color white = new Color(1f, 0.93f, 0.76f, a);
            // A ribbon bent through the midpoint offset by bend, with a thin bright core added
            // when rich.
            void Stream(Vector3 from, Vector3 to, Vector3 bend, float width)
            {
                Vector3 mid = Vector3.Lerp(from, to, 0.5f) + bend;
                Silk(from, mid, mid + up * 0.05f, to, width, c);
                if (rich) Silk(from, mid + right * 0.014f, mid, to, width * 0.26f, white);
            }
            // Both ends are lifted and pulled toward the camera so the effect sits in front of the
            // unit rather than inside it.
            Vector3 source = q.b + up * 0.48f - eye * 0.3f;
            Vector3 target = q.a + up * 0.48f - eye * 0.3f;
            if (kind == "horizon")
            {
                GravityWell(target, t, -1, new Color(0.27f, 0.76f, 1f, a));
                Vector3 offset = target - source;
                // The second, counter-spinning well is drawn only when the two ends are more than
                // 0.1 units apart.
                if (offset.sqrMagnitude > 0.01f)
                    GravityWell(source, t, 1, new Color(1f, 0.36f, 0.08f, a));
                return true;
            }
            // Peak meteor, needle and spark cues fall from a launch offset into the source during
            // the first 37.5% of life, then burst into five splash streams.
            if (q.peak && (kind == "meteor" || kind == "needle" || kind == "spark"))
            {
                // u reaches 1 at t = 0.375, where the falling phase ends and the burst begins.
                float u = Mathf.Clamp01(t / 0.375f);
                Vector3 launch = kind == "meteor" ? up * 1.75f - right * 0.73f
                    : kind == "needle" ? up * 0.66f + right * 1.12f : vertical * 1.14f;
                // The origin slides from source + launch down to source as u grows.
                Vector3 origin = source + launch * (1f - u);
                if (u < 1f)
                {
                    if (kind == "spark")
                    {
                        Vector3 bend = origin + launch * 0.31f + right * (0.12f * Mathf.Sin(40f * t));
                        Stream(origin, bend, -right * 0.12f, 0.058f);
                        Stream(bend, origin + launch * 0.8f, right * 0.17f, 0.045f);
                    }
                    else for (int n = -1; n <= 1; n++)
                    {
                        Vector3 offset = right * n * (kind == "meteor" ? 0.07f : 0.16f);
                        Stream(origin + offset, origin + launch * 0.75f + offset * 2f, offset * 0.45f + eye * 0.08f,
                            kind == "meteor" ? 0.102f : 0.031f);
                    }
                }
                else for (int n = 0; n < 5; n++)
                {
                    // Steps of 2.4 radians spread the five splash directions unevenly round the
                    // circle without repeating.
                    Vector3 off = Dir(n * 2.4f);
                    Stream(source, source + off * 0.48f + up * (t - 0.38f), up * 0.28f, 0.046f * (1f - t));
                }
                return true;
            }
            switch (kind)
            {
                case "search": for (int n = 0; n < 4; n++)
                {
                    float ang = n * Mathf.PI * 0.5f + t * 4f;
                    Vector3 radial = Dir(ang), around = Dir(ang + 1.57f);
                    Silk(source + radial * 0.48f - up * 0.28f, source + around * 0.54f,
                        source - radial * 0.37f + up * 0.33f, source + up * (0.32f + 0.39f * eased), 0.068f * pulse, c);
                } break;
                case "draw":
                case "shuffle":
                    // Shuffle runs the same fan in reverse by easing from 1 down to 0.
                    float own = kind == "shuffle" ? 1f - eased : eased;
                    // Five streams from n = -2 to 2; the 0.068·n² term makes the outer ones end
                    // lower, forming an arc.
                    for (int n = -2; n <= 2; n++)
                        Stream(source - right * n * 0.07f, source + right * n * 0.24f * own + up * (0.82f - 0.068f * n * n) + eye * n * 0.09f,
                            right * n * 0.15f * own + up * 0.18f, 0.074f * pulse);
                    break;
                // Paired effects that travel between both ends, mirrored on either side by s.
                case "copy": case "echo": case "collision": case "sacrifice":
                    Vector3 mid = (target + source) * 0.5f;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector3 bulge = up * (0.19f + 0.16f * pulse) + Vector3.forward * s * 0.27f;
                        if (kind == "collision")
                        {   // two wanderers meet and glance aside
                            Stream(target, Vector3.Lerp(target, mid, eased), bulge, 0.085f);
                            Stream(source, Vector3.Lerp(source, mid, eased), -bulge, 0.085f);
                        }
                        else Stream(Vector3.Lerp(target, source, t * t), Vector3.Lerp(target, source, eased), bulge, 0.08f);
                        Stream(source + right * s * 0.43f, source + up * 0.52f, up * 0.18f + right * s * 0.12f, 0.049f * pulse);
                    }
                    break;
                case "judgement": for (int e = -1; e <= 1; e++)
                    Stream(source + up * 1.8f + right * e * 0.26f, source + right * e * 0.09f, right * e * 0.09f * pulse, 0.085f * pulse);
                    break;
                case "mark": case "execute":
                    // Mark brackets close in from 0.48 to 0.12 as eased grows; execute keeps them
                    // fixed at 0.48.
                    for (int e = -1; e <= 1; e += 2)
                    {   // targeting brackets either close or shatter/drain
                        Vector3 side = right * e * (kind == "mark" ? 0.36f * (1f - eased) + 0.12f : 0.48f);
                        Stream(source + side + vertical * 0.58f, source - side * 0.42f - vertical * 0.32f, side * 0.49f, 0.088f * pulse);
                    }
                    break;
                case "hatch": case "hive": for (int n = 0; n < 6; n++)
                    {
                        Vector3 dir = Dir(n * 2.4f + t);
                        // Hatch spreads outward over time, while hive pulls back in.
                        float borne = kind == "hatch" ? eased : 1f - eased;
                        Stream(source - up * 0.32f + dir * 0.14f,
                            source + dir * (0.09f + 0.45f * borne) + up * 0.48f,
                            dir * 0.49f + up * 0.13f, 0.068f * pulse);
                    }
                    break;
                case "collapse": case "converge":
                    for (int e = -1; e <= 1; e += 2)
                    {   // arena-wide total pushes in; avatar-centred gathers in
                        Color silkTint = Tint(e < 0 ? "Water" : "Fire", a);
                        // Peak cues start 0.48 units out, others 1.35; the pivot moves inward by
                        // SiegeLife × eased, about 74% of that distance by the end.
                        Vector3 edge = right * e * (q.peak ? 0.48f : 1.35f);
                        Vector3 pivot = source + edge * (1f - SiegeLife * eased);
                        Silk(pivot + edge * 0.53f, pivot + up * 0.61f,
                            source - up * 0.29f + eye * 0.24f, source, 0.12f * pulse, silkTint);
                    }
                    break;
                default:
                    // Every other style (nova, shield, power, return, resonate) shares this spoke
                    // burst; nova has 10 longer spokes, the rest 5.
                    int spokes = kind == "nova" ? 10 : 5;
                    for (int s = 0; s < spokes; s++)
                    {
                        Vector3 dir = Dir(TauSpell * s / spokes + t * 0.84f);
                        // Shield spokes end lower and bend upward; the others end higher and bend
                        // slightly down.
                        float high = kind == "shield" ? -0.28f : 0.34f;
                        Vector3 end = source + dir * (kind == "nova" ? 0.71f : 0.37f) + up * (high + 0.43f * eased);
                        Stream(source - up * 0.22f, end, dir * 0.34f
                            + up * (kind == "shield" ? 0.62f : -0.12f), 0.065f * pulse);
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Maps a trait, element or bank key to a hex colour, and falls back to the spell table,
        /// then to its default colour, for any other key.
        /// </summary>
        internal static string Ink(string k)
        {
            switch (k)
            {
                case "WildRiftBlade": return "51EDFF";
                case "WildRiftPhantom": return "80DFFF";
                case "WildRiftReaper": return "29CAFF";
                case "WildRiftWraith": return "8BFFFF";
                case "WildRiftMarauder": return "FFBE65";
                case "WildRiftBulwark": return "4B98FF";
                case "WildRiftConduit": return "D185FF";
                case "WildRiftStriker": return "FF662A";
                case "WildRiftTitan": return "B996FF";
                case "WildRiftHunter": return "FFAB35";
                case "WildBroodDrone": return "B2FC38";
                case "WildBroodMender": return "83FF83";
                case "WildBroodSpire": return "C6F433";
                case "WildBroodOvermind": return "D37AFF";
                case "WildBroodRavager": return "BCF433";
                case "WildBroodSeer": return "B8FF63";
                case "WildBroodSentinel": return "D6F475";
                case "WildBroodStalker": return "AEF849";
                case "WildBroodWhale": return "5FDCFF";
                case "WildBroodStarfall": return "FF4534";
                case "WildSkyKing": return "D582FF";
                case "WildSkyOracle": return "A98AFF";
                case "WildSkyWeaver": return "D894FF";
                case "WildSkyWarden": return "8C94FF";
                case "WildSkyClock": return "FF992F";
                case "WildSkyLight": return "FFF5CB";
                case "WildSkySolara": return "FFCE52";
                case "WildSkyGuardian": return "FFE594";
                case "WildSkyArchon": return "FFB638";
                case "WildSkyAcolyte": return "FFF1AF";
                case "Vanguard": return "FFCD61";
                case "Brawler": return "FF5931";
                case "Support": return "88F6AA";
                case "Siege": return "FFC178";
                case "Marksman": return "9FE963";
                case "Mage": return "B386FF";
                case "Earth": return "A6D866";
                case "Water": return "47CFFF";
                case "Electric": return "B395FF";
                case "Fire": return "FF7622";
                case "Swarm": return "CCED68";
                case "Astral": return "A9B8FF";
                case "Celestial": return "FFE295";
                case "Hive Mind": return "A4EF46";
                case "Quantum": return "56FFE9";
                case "Titanforge": return "FF9F36";
                default: return SpellInk(k);
            }
        }
        /// <summary>
        /// True once the moving head has arrived: elapsed × 1.38 / 0.74 ≥ 1, so after about 0.536
        /// s, matching when Draw's line value reaches 1 for a Siege cue of default life.
        /// </summary>
        internal static bool SiegeLanded(float elapsed) { return elapsed / SiegeLife * TravelRate >= 1f; }
        internal int Active => cues.Count;
        internal int Vertices => pos.Count;
        /// <summary>
        /// Must be called before the first LateUpdate draws anything: it builds the shared mesh and
        /// both materials and attaches the renderer to this object.
        /// </summary>
        internal void Init(BattleDirector director, BattleEffects audio)
        {
            d = director;
            sound = audio;
            // UInt32 indices let a busy frame pass 65,535 vertices; MarkDynamic suits a mesh
            // rewritten every frame.
            mesh = new Mesh { name = "Trait ribbons", indexFormat = IndexFormat.UInt32 };
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer view = gameObject.AddComponent<MeshRenderer>();
            silk = new Material(Resources.Load<Shader>("TraitSilk"));
            echo = new Material(Resources.Load<Shader>("TraitEcho"));
            view.sharedMaterial = silk;
            view.shadowCastingMode = ShadowCastingMode.Off;
            view.receiveShadows = false;
        }
        /// <summary>
        /// Destroys the mesh, the materials and every ghost's mesh created by this stage; the
        /// ghosts' own objects are children of this one.
        /// </summary>
        void OnDestroy()
        {
            Destroy(mesh); Destroy(silk); Destroy(echo);
            foreach (Ghost g in ghosts) Destroy(g.mesh);
        }
        /// <summary>
        /// Returns the cached linear colour for a key with the given alpha clamped to 0–1; Color is
        /// a value type, so the cached entry keeps its own alpha.
        /// </summary>
        Color Tint(string k, float alpha = 1f)
        {
            if (!palette.TryGetValue(k, out Color c)) palette[k] = c = Forge.Hex(Ink(k)).linear;
            c.a = Mathf.Clamp01(alpha); return c;
        }
        /// <summary>
        /// Places one of two pooled lights at the point for 0.48 s, reusing whichever expires
        /// first; if that one is still lit, the request is dropped. Nothing happens when the effect
        /// rate is below 0.48.
        /// </summary>
        void Illuminate(string key, Vector3 point)
        {
            if (CourtSettings.LeafRate < 0.48f) return;
            // Picks the light with the earlier expiry; ties go to light 0.
            int index = expiry[0] <= expiry[1] ? 0 : 1;
            if (expiry[index] > Time.time) return;
            if (!lights[index])
            {
                GameObject GO = new GameObject("Trait light");
                GO.transform.SetParent(transform, false);
                lights[index] = GO.AddComponent<Light>();
                lights[index].range = 1.85f;
                lights[index].shadows = LightShadows.None;
            }
            Light light = lights[index];
            light.transform.position = point + Vector3.up * 0.66f;
            light.color = Forge.Hex(Ink(key));
            // Intensity starts at 0 and is driven by LateUpdate, which fades it in and out over
            // the 0.48 s window.
            light.enabled = true; light.intensity = 0f; expiry[index] = Time.time + 0.48f;
        }
        /// <summary>
        /// Plays only the losing trait sound, at a fixed board tile chosen by team; no cue is
        /// drawn.
        /// </summary>
        internal void Lost(string k, int team) { sound.Trait(k, Arena.Point(team == 0 ? 44 : 53), false, true); }
        /// <summary>
        /// Adds a timed cue drawn each frame until its life runs out. Audible cues also play the
        /// trait sound, and they light the end point unless they mark a loss.
        /// </summary>
        internal void CueAt(string k, Vector3 a, Vector3 b, bool peak = false, bool loss = false,
            float life = 0.74f, bool audible = true)
        {
            // At the 192-cue cap the oldest cue is dropped to make room.
            if (cues.Count >= 192) cues.RemoveAt(0);
            cues.Add(new Cue { k = k, a = a, b = b, born = Time.time, life = life, peak = peak, loss = loss,
                seed = cues.Count + 1 });
            if (audible && !loss) Illuminate(k, b);
            if (audible) sound.Trait(k, b, peak, loss);
        }
        /// <summary>
        /// Leaves up to three afterimages of a miniature's visible parts, each sliding by delta
        /// over life seconds with an optional hop; no afterimages when the effect rate is zero or
        /// the miniature is missing.
        /// </summary>
        internal void Echo(Miniature m, string k, Vector3 delta, float life, float hop = 0)
        {
            if (!m || CourtSettings.LeafRate <= 0f) return;
            int drawn = 0;
            SkinnedMeshRenderer[] skinned = m.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Skinned parts are used when any exist; otherwise the static mesh renderers are used.
            Renderer[] parts = (skinned.Length > 0 ? (Renderer[])skinned
                : m.GetComponentsInChildren<MeshRenderer>());
            foreach (Renderer source in parts)
            {
                // Skips disabled renderers, renderers without a material, the object named "Living
                // flame" and any shader whose name contains "Foil".
                if (!source.enabled || !source.sharedMaterial
                    || source.gameObject.name == "Living flame"
                    || source.sharedMaterial.shader.name.Contains("Foil")) continue;
                SkinnedMeshRenderer deform = source as SkinnedMeshRenderer;
                Mesh sharedMesh = deform ? deform.sharedMesh
                    : source.GetComponent<MeshFilter>()?.sharedMesh;
                if (!sharedMesh) continue;
                // Static parts whose bounds are under about 0.16 units across are skipped as too
                // small to read.
                if (!deform && source.bounds.size.sqrMagnitude < 0.025f) continue;
                // Reuses any hidden ghost; a new one is made only while the pool has fewer than
                // 12, and once it is full the call stops there.
                Ghost g = ghosts.Find(x => !x.renderer.enabled);
                if (g == null)
                {
                    if (ghosts.Count >= 12) return;
                    g = new Ghost();
                    ghosts.Add(g);
                    GameObject node = new GameObject("Trait afterimage");
                    node.transform.SetParent(transform, false);
                    node.AddComponent<MeshFilter>().sharedMesh = g.mesh;
                    g.renderer = node.AddComponent<MeshRenderer>();
                    g.renderer.shadowCastingMode = ShadowCastingMode.Off;
                    g.renderer.sharedMaterial = echo;
                }
                // Evaluate the deformed frame into a frozen copy once at
                // arrival; later animation/eviction cannot alter the cue.
                if (deform) deform.BakeMesh(g.mesh);
                // Skinned parts show the baked copy; static parts show the source's own shared
                // mesh directly.
                g.renderer.GetComponent<MeshFilter>().sharedMesh =
                    deform ? g.mesh : sharedMesh;
                g.a = source.transform.position; g.b = g.a + delta;
                g.scale = source.transform.lossyScale;
                g.renderer.transform.SetPositionAndRotation(g.a, source.transform.rotation);
                g.renderer.transform.localScale = g.scale;
                g.born = Time.time; g.life = life; g.k = k; g.hop = hop;
                g.renderer.enabled = true;
                // At most three afterimages per call, counting only the parts actually shown.
                if (++drawn >= 3) break;
            }
        }
        /// <summary>
        /// Appends one quad as two triangles (k, k+1, k+2 and k, k+2, k+3). UV x runs from -1 to 1
        /// across the width; v is 0 on ribbons and 2 to 4 on dots, which marks the two kinds apart
        /// for the material.
        /// </summary>
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col, bool dot = false)
        {
            int k = pos.Count; pos.Add(a); pos.Add(b); pos.Add(c); pos.Add(d);
            for (int n = 0; n < 4; n++) colors.Add(col);
            uv.Add(new Vector2(-1, dot ? 2 : 0)); uv.Add(new Vector2(1, dot ? 2 : 0));
            uv.Add(new Vector2(1, dot ? 4 : 0)); uv.Add(new Vector2(-1, dot ? 4 : 0));
            indices.Add(k); indices.Add(k + 1); indices.Add(k + 2); indices.Add(k); indices.Add(k + 2); indices.Add(k + 3);
        }
        /// <summary>
        /// Camera-facing rectangle centred on p with half-width w and half-height h.
        /// </summary>
        void Dot(Vector3 p, float w, float h, Color c) { Vector3 x = right * w, y = vertical * h; Quad(p - x - y, p + x - y, p + x + y, p - x + y, c, true); }
        void Line(Vector3 a, Vector3 b, float w, Color c)
        {
            // The offset lies across the segment and across the view direction, so the strip faces
            // the camera; a zero-length segment or one along the view gives no width.
            Vector3 off = Vector3.Cross(b - a, eye).normalized * w * 1.38f;
            Quad(a - off, a + off, b + off, b - off, c);
        }
        /// <summary>
        /// Unit direction on the ground plane at angle a, measured from +x toward +z.
        /// </summary>
        static Vector3 Dir(float a) { return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)); }
        /// <summary>
        /// Draws a cubic Bézier from a to end with control points b and c as a strip whose
        /// half-width follows sin(π·u), pointed at both ends and widest in the middle. It uses 13
        /// segments when rich and 7 otherwise.
        /// </summary>
        void Silk(Vector3 a, Vector3 b, Vector3 c, Vector3 end, float width, Color tint)
        {
            int steps = rich ? 13 : 7;
            // prevOff starts at zero, so the first quad begins at a single point.
            Vector3 prev = a, prevOff = Vector3.zero;
            for (int n = 1; n <= steps; n++)
            {
                float u = (float)n / steps, v = 1f - u;
                Vector3 p = v * v * v * a + 3f * v * v * u * b + 3f * v * u * u * c + u * u * u * end;
                Vector3 off = Vector3.Cross(p - prev, eye).normalized * (width * Mathf.Sin(Mathf.PI * u));
                Quad(prev - prevOff, prev + prevOff, p + off, p - off, tint);
                prev = p; prevOff = off;
            }
        }
        /// <summary>
        /// Draws a loose swirling ring from 1 to 3 Silk arcs that turn with time at 0.93 rad/s. n
        /// only sets the arc count (3 when rich and n ≥ 18), and spans under 1 radian use a single
        /// arc.
        /// </summary>
        void Ring(Vector3 p, float radius, float w, Color c, int n = 28, float start = 0f, float span = TauSpell)
        {
            int arcs = span < 1f ? 1 : rich && n >= 18 ? 3 : 2;
            float h = span / arcs;
            for (int s = 0; s < arcs; s++)
            {
                float ang = start + s * h + now * 0.93f;
                Vector3 near = Dir(ang), mid = Dir(ang + h * 0.65f), far = Dir(ang + h * 0.32f);
                // The crest lift is capped at 0.23 units, so large rings do not tower.
                Vector3 crest = up * Mathf.Min(0.23f, radius * 0.52f);
                Silk(p + near * radius, p + far * radius * 1.18f, p + mid * radius + crest * 0.52f,
                    p + mid * radius * 0.67f + crest, w * 2.4f, c);
            }
        }
        /// <summary>
        /// Draws a diamond of four lines with corners 0.65 units out along the diagonals, around a
        /// tile centre.
        /// </summary>
        void Frame(Vector3 p, Color c, float w = 0.026f)
        {
            for (int n = 0; n < 4; n++)
                Line(p + Dir(Mathf.PI * 0.25f + n * Mathf.PI * 0.5f) * 0.65f,
                    p + Dir(Mathf.PI * 0.75f + n * Mathf.PI * 0.5f) * 0.65f, w, c);
        }
        /// <summary>
        /// Draws a flared sparkle of one Silk stroke, with a second crossing stroke when rich.
        /// </summary>
        void Star(Vector3 p, float s, Color c) { Vector3 x = right * s, y = vertical * s;
            Silk(p - x * 0.75f - y * 0.33f, p - y * 0.23f, p + x * 0.21f, p + x + y * 0.65f, s * 0.37f, c);
            if (rich) Silk(p - y, p - x * 0.21f, p + x * 0.25f, p + y * 1.32f, s * 0.19f, c);
        }
        /// <summary>
        /// Draws two mirrored Silk arcs forming a crest, with thinner inner arcs when rich.
        /// </summary>
        void Shield(Vector3 p, float size, Color c)
        {
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 x = right * (s * size), y = vertical * size;
                Silk(p - y * 0.44f, p + x * 0.51f - y * 0.09f, p + x * 0.49f + y * 0.37f, p + y * 0.43f, 0.065f * size, c);
                if (rich) Silk(p - y * 0.35f, p + x * 0.34f, p + x * 0.31f + y * 0.17f, p + y * 0.26f, 0.027f * size, c);
            }
        }
        /// <summary>
        /// Position along a moving cue at u from 0 to 1. Siege skims just above the line, Quantum
        /// and Marksman go straight, Swarm arcs 0.58 high, and other keys arc 0.26 with a seeded
        /// sideways wobble that is zero at both ends.
        /// </summary>
        Vector3 Path(Cue q, float u)
        {
            Vector3 p = Vector3.Lerp(q.a, q.b, u); float arc = Mathf.Sin(Mathf.PI * u);
            if (q.k == "Siege") return p + up * 0.055f;
            if (q.k == "Quantum" || q.k == "Marksman") return p;
            return p + up * (arc * (q.k == "Swarm" ? 0.58f : 0.26f)) + right * (Mathf.Sin(u * 6f + q.seed) * arc * 0.09f);
        }
        /// <summary>
        /// Registered palm pairs: the rig, its bank key, both hands and a fixed phase offset.
        /// </summary>
        readonly List<(CosmicRig, string, Transform, Transform, float)> skyHands = new List<(CosmicRig, string, Transform, Transform, float)>();
        /// <summary>
        /// Registers the hands only for the seven banks that draw orbs; a missing hand means
        /// nothing is registered.
        /// </summary>
        internal void TrackSky(CosmicRig rig, string bank, Transform left, Transform rightHand)
        {
            if (!left || !rightHand) return;
            if (bank == "WildRiftWraith" || bank == "WildSkyWeaver" || bank == "WildSkyLight"
                || bank == "WildSkyAcolyte" || bank == "WildSkyOracle" || bank == "WildSkySolara"
                || bank == "WildSkyKing")
                skyHands.Add((rig, bank, left, rightHand,
                    Mathf.Repeat(left.GetInstanceID() * 0.139f, Mathf.PI * 2f)));
        }
        /// <summary>
        /// Draws the palm orbs for every registered rig. It walks backward so an entry whose hands
        /// were destroyed can be removed during the loop, and it draws only when rich, active in
        /// the scene and holding sky energy.
        /// </summary>
        void SkyHands()
        {
            for (int n = skyHands.Count - 1; n >= 0; n--)
            {
                (CosmicRig rig, string bank, Transform left, Transform rightHand, float phase) = skyHands[n];
                if (!left || !rightHand) { skyHands.RemoveAt(n); continue; }
                if (!rich || !left.gameObject.activeInHierarchy || rig.SkyEnergy <= 0f) continue;
                float clock = now * 1.7f + phase, b = rig.SkyEnergy;
                bool wings = bank == "WildSkyWeaver",
                    dock = wings || bank == "WildRiftWraith" || bank == "WildSkyLight" || bank == "WildSkyKing";
                for (int hand = 0; hand < (dock ? 2 : 1); hand++)
                {
                    Transform palm = hand == 0 ? rightHand : left;
                    float a = clock + hand * Mathf.PI;
                    Vector3 core = palm.position + up * (0.078f + 0.012f * Mathf.Sin(a * 1.4f));
                    // Orb radius scales with sky energy, so an energy of 0.5 halves the orb.
                    float r = (wings ? 0.063f : 0.045f) * b;
                    // A tilted ellipse around the core, used for the orbiting shell and its comet.
                    Vector3 Orbit(float t) => core + right * (r * 1.42f * Mathf.Cos(t))
                        + vertical * (r * (0.57f * Mathf.Sin(t) + 0.41f * Mathf.Cos(t) * Mathf.Sin(a)))
                        + eye * (r * Mathf.Sin(t));
                    // A parallax orb: glow field, transparent face, lit
                    // comet and a rotating shell.
                    Dot(core, r * 2f, r * 2f, Tint(bank, 0.27f));
                    // The inner face and sparkle sit above the wider 0.27-alpha glow drawn just
                    // before.
                    Dot(core, r * 0.65f, r * 0.65f, Tint(bank, 0.94f));
                    Star(core, r * 0.46f, new Color(1f, 0.94f, 0.82f, 0.97f));
                    // Fourteen segments of 0.34 rad cover about 4.8 radians, leaving a gap in the
                    // shell behind the comet.
                    for (int seg = 0; seg < 14; seg++)
                        Line(Orbit(a + seg * 0.34f), Orbit(a + (seg + 1) * 0.34f), 0.005f, Tint(bank, 0.66f));
                    Star(Orbit(a), 0.013f, Tint(bank, 1f));
                }
                if (wings)
                {
                    // A trailing swooping lane rises from each open palm.
                    foreach (int side in signs)
                    {
                        Vector3 palm = (side > 0 ? left : rightHand).position, p = palm;
                        // Sixteen steps rise 0.22 units while spiralling; the spiral's width peaks
                        // halfway up and the alpha fades to zero at the top.
                        for (int step = 1; step <= 16; step++)
                        {
                            float u = step / 16f;
                            Vector3 q = palm + up * (0.22f * u)
                                + Dir(side * clock + 7f * u) * (0.08f * Mathf.Sin(Mathf.PI * u));
                            Line(p, q, 0.008f, Tint(bank, 0.68f * (1f - u)));
                            p = q;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds a silent cue (0.55 s for WildSkyClock, 0.42 s otherwise) and lights the point,
        /// without playing the trait sound.
        /// </summary>
        internal void SkyContact(string bank, Vector3 point)
        {
            CueAt(bank, point, point, false, false, bank == "WildSkyClock" ? 0.55f : 0.42f, false);
            Illuminate(bank, point);
        }
        /// <summary>
        /// Starburst for sky banks: a fading sparkle, spokes whose count depends on the bank and
        /// whose radius grows with an ease-out, and rings for the clock, guardian and archon banks.
        /// </summary>
        void SkyBurst(Cue q, float t, Color c)
        {
            float e = 1f - Mathf.Pow(1f - t, 2f); float radius = 0.045f + 0.34f * e;
            Vector3 p = q.b;
            Vector3 Axis(float a) => right * Mathf.Cos(a) + vertical * Mathf.Sin(a);
            int spokes = q.k == "WildSkyClock" ? 12 : q.k == "WildSkyWarden" ? 4
                : q.k == "WildSkyWeaver" ? 3 : q.k == "WildSkyKing" ? 7
                : q.k == "WildSkyOracle" ? 5 : q.k == "WildSkyGuardian" ? 6
                : q.k == "WildSkyArchon" ? 8 : q.k == "WildSkyLight" ? 10
                : q.k == "WildSkySolara" ? 12 : 5;
            bool clock = q.k == "WildSkyClock", waxing = q.k == "WildSkyWeaver" || q.k == "WildSkyKing";
            Star(p, 0.18f * (1f - t), c);
            if (clock || q.k == "WildSkyGuardian" || q.k == "WildSkyArchon") Ring(p, radius, 0.024f, c, clock ? 36 : spokes, 0f, Mathf.PI * 2f);
            for (int s = 0; s < spokes; s++)
            {
                // The clock's spokes jump by π/6 in each quarter of the cue's life, ticking;
                // waxing banks turn by up to 3 radians, others by up to 0.22.
                float angle = Mathf.PI * 2f * s / spokes + (clock ? Mathf.Floor(4f * t) * Mathf.PI / 6f : waxing ? e * 3f : 0.22f * e);
                // Curl spirals back 1.8 radians while shrinking to 23% of the radius, drawing a
                // crescent.
                Vector3 Curl(float u) => p + Axis(angle - u * 1.8f) * radius * (1f - u * 0.77f);
                Vector3 outer = p + Axis(angle) * radius;
                if (waxing)
                {   // expanding-then-reversing lunar arcs, not a line
                    for (int seg = 1; seg <= 12; seg++) Line(Curl((seg - 1) / 12f), Curl(seg / 12f), 0.012f, c);
                }
                else Line(p + Axis(angle) * radius * (clock ? 0.79f : 0.38f), outer, 0.018f, c);
                if (!clock && rich) Star(outer, s % 2 == 0 ? 0.053f : 0.026f, c);
            }
        }

        /// <summary>
        /// Draws one cue at normalised time t from 0 to 1. Spells are tried first, then the
        /// WildRift, WildBrood and WildSky bank families, then loss rings, moving trails and
        /// per-trait shapes, and rich motes last.
        /// </summary>
        void Draw(Cue q, float t)
        {
            if (DrawSpell(q, t)) return;
            // Same fade shape as the spells: in over 1/14 of life and out over the last third.
            float e = 1f - Mathf.Pow(1f - t, 3f), fade = Mathf.Clamp01((1f - t) * 3f) * Mathf.Clamp01(t * 14f);
            // floor is the end point set on the board at height 0.166.
            Color c = Tint(q.k, fade); Vector3 point = q.b, floor = new Vector3(point.x, 0.166f, point.z);
            if (q.k.StartsWith("WildRift", System.StringComparison.Ordinal))
            {
                bool movement = q.k == "WildRiftBlade" || q.k == "WildRiftPhantom"
                    || q.k == "WildRiftReaper" || q.k == "WildRiftWraith";
                // Titan draws 12 points on a wider ring; movement banks draw 4 rotating points and
                // no ring; the rest draw 6.
                int steps = q.k == "WildRiftTitan" ? 12 : movement ? 4 : 6;
                float radius = (steps == 12 ? 0.43f : 0.28f) * e;
                if (!movement) Ring(point, radius, 0.018f, c, steps, 0f, Mathf.PI * 2f);
                for (int s = 0; s < steps; s++)
                {
                    float angle = Mathf.PI * 2f * s / steps + (movement ? t * 1.4f : 0f);
                    Vector3 p = point + Dir(angle) * radius + up * (0.12f * Mathf.Sin(Mathf.PI * t));
                    Line(p, p + (movement ? vertical * 0.19f - right * 0.09f : -Dir(angle) * 0.067f), 0.017f, c);
                    if (rich) Star(p, 0.035f, c);
                }
                return;
            }
            if (q.k.StartsWith("WildBrood", System.StringComparison.Ordinal))
            {
                bool whale = q.k == "WildBroodWhale", star = q.k == "WildBroodStarfall";
                int motes = star ? 9 : whale ? 12 : q.k == "WildBroodOvermind" ? 10 : 6;
                float radius = (star ? 0.44f : 0.31f) * e;
                if (whale || star) Ring(point, radius, 0.021f, c, whale ? 32 : 9, 0f, Mathf.PI * 2f);
                for (int s = 0; s < motes; s++)
                {
                    // Motes rise and fall with sin(π·t) at three staggered heights while sinking
                    // by 0.11·t², so they settle downward toward the end.
                    Vector3 origin = Dir(Mathf.PI * 2f * s / motes + (whale ? 2f * t : 0.2f)),
                        p = point + origin * radius + up * ((0.18f + 0.04f * (s % 3)) * Mathf.Sin(Mathf.PI * t) - 0.11f * t * t);
                    if (star) Line(p, p - origin * 0.064f, 0.022f, c);
                    else Dot(p, 0.042f, 0.042f, c);
                    if (rich && s % 2 == 0) Star(p, 0.04f, c);
                }
                return;
            }
            if (q.k.StartsWith("WildSky", System.StringComparison.Ordinal)) { SkyBurst(q, t, c); return; }
            // A losing cue draws only a ring that shrinks from 0.48 to zero at half strength.
            if (q.loss) { Ring(floor, 0.48f * (1f - e), 0.02f, Tint(q.k, fade * 0.48f)); return; }
            // A trail is drawn only when the ends are over about 0.045 units apart (0.002 squared
            // distance).
            if ((q.a - q.b).sqrMagnitude > 0.002f)
            {
                // The head reaches the end at t = 1/1.38 ≈ 0.72 and then rests there until the cue
                // expires.
                float line = Mathf.Clamp01(t * 1.38f);
                for (int n = 0; n < 13; n++)
                {
                    // Thirteen segments trail 0.028 behind each other and taper from about 0.038
                    // to 0.011 wide; peak cues are 1.65 times wider.
                    float a = Mathf.Clamp01(line - n * 0.028f);
                    Line(Path(q, a), Path(q, Mathf.Clamp01(a + 0.032f)), (0.009f + 0.029f * (1f - n / 13f)) * (q.peak ? 1.65f : 1f), c);
                }
                Star(Path(q, line), 0.105f, c);
                if (q.k == "Siege") Ring(Path(q, line), 0.21f, 0.026f, c, 8, 0f, TauSpell);
                if (q.k == "Quantum" || q.k == "Titanforge") Ring(new Vector3(q.a.x, 0.17f, q.a.z), 0.43f * (1f - t), 0.035f, c);
                if (q.k == "Swarm" && t < 0.7f) Dot(Path(q, line), 0.19f, 0.23f, c);
            }
            // Peak cues add a ring that spreads from 0.28 to 0.49.
            if (q.peak) Ring(floor, 0.28f + 0.21f * e, 0.024f, c);
            switch (q.k)
            {
                case "Vanguard":
                    Shield(point + up * 0.15f * e, 0.83f * e, c); if (q.peak) Shield(point + up * 0.15f, 1.06f * e, c);
                    break;
                case "Marksman":
                    // Four short ticks close in toward the tile centre by 0.25 units as e grows.
                    for (int n = 0; n < 4; n++) { Vector3 off = Dir(n * Mathf.PI * 0.5f); Line(floor + off * (0.58f - 0.25f * e), floor + off * (0.47f - 0.25f * e), 0.027f, c); }
                    break;
                case "Earth":
                    for (int n = 0; n < (rich ? 8 : 4); n++)
                    {
                        // Adding point.x to the angle makes each tile's spikes face a different
                        // way.
                        Vector3 radial = Dir(n * 2.4f + point.x), crest = floor + radial * (0.22f + 0.13f * e),
                            blade = crest + radial * 0.065f + up * ((0.16f + 0.085f * (n % 4)) * Mathf.Sin(Mathf.PI * t)),
                            guard = blade - up * 0.078f + right * 0.024f;
                        Quad(crest - right * .08f, crest, guard, blade - right * .038f, new Color(.29f, .21f, .09f, fade));
                        Quad(crest, crest + right * .072f, blade + right * .04f, guard, new Color(.56f, .64f, .19f, fade));
                        Line(crest, guard, 0.009f, c);
                        if (rich) Dot(crest + up * 0.04f, 0.15f, 0.07f, new Color(0.52f, 0.38f, 0.15f, fade * 0.36f));
                    }
                    break;
                case "Water":
                    for (int n = 0; n < (rich ? 4 : 2); n++)
                    {
                        float phase = n * 2.4f + e * 3f;
                        // radius here is a base point 0.4 out on the floor; each wave rises from
                        // it to a crest and falls away.
                        Vector3 radius = floor + Dir(phase) * 0.4f, crest = floor + Dir(phase + 1.4f) * 0.25f + up * (0.08f + (0.46f + 0.07f * n) * Mathf.Sin(Mathf.PI * t)), fall = crest + Dir(phase + 2) * 0.17f - up * 0.08f;
                        Silk(radius, radius + up * 0.17f, crest, fall, 0.13f, new Color(.02f,.38f,.76f,fade * .8f));
                        Silk(radius, radius + up * 0.21f, crest + up * 0.035f, fall, 0.033f, new Color(.55f,1f,1f,fade));
                        if (rich) Line(fall, fall + Dir(phase + 2) * 0.04f - up * 0.04f, 0.012f, c);
                    }
                    break;
                case "Fire":
                    for (int n = 0; n < (rich ? 7 : 4); n++)
                    {
                        // The offset sways with real time, not cue time, so the flames flicker at
                        // a steady rate.
                        Vector3 radial = Dir(n * 2.4f + t), root = floor + radial * 0.29f,
                            offset = right * (0.12f * Mathf.Sin(now * 9f + n)),
                            crown = root + up * ((0.3f + 0.13f * (n % 3)) * Mathf.Sin(Mathf.PI * t)) + offset;
                        Silk(root, root + up * 0.18f - offset, crown + offset, crown, 0.12f, new Color(1f,.12f,.01f,fade));
                        Silk(root, root + up * 0.13f - offset * 0.6f, crown, crown - up * 0.065f, 0.042f, new Color(1f,.79f,.16f,fade));
                        if (rich) Line(crown + up * t * 0.3f, crown + up * (t * 0.3f + 0.044f), 0.009f, c);
                    }
                    break;
                case "Electric":
                    // A vertical chain of forks with flashes of perpendicular
                    // reach; lasts the whole cast, not just the impact.
                    Vector3 zig = point + up * 0.92f;
                    for (int n = 1; n <= 10; n++)
                    {
                        Vector3 knee = point + up * (0.92f - n * 0.092f)
                            + right * 0.102f * Mathf.Sin(Mathf.Floor(now * 15f) + n * 17 + point.x);
                        Line(zig, knee, 0.065f, Tint("Electric", fade * 0.32f));
                        Line(zig, knee, 0.013f, new Color(0.84f, 0.89f, 1f, fade));
                        if (rich && n % 3 == 0)
                        {
                            Vector3 reach = knee + right * (n % 2 == 0 ? 0.18f : -0.18f) - up * 0.1f;
                            Line(knee, reach, 0.012f, c);
                            Line(reach, reach - up * 0.15f + right * 0.06f, 0.007f, c);
                        }
                        zig = knee;
                    }
                    break;
                case "Celestial": for (int n = -1; n <= 1; n++)
                    {
                        // Beams descend from one unit above the point as e goes to 1.
                        Vector3 beam = point + right * n * 0.14f + up * (1f - e);
                        Line(beam, beam + up * 0.85f, 0.067f, Tint(q.k, fade * 0.46f));
                        Star(beam, 0.096f, c);
                    }
                    break;
                case "Support":
                    for (int s = -1; s <= 1; s += 2) { Vector3 off = right * s * 0.32f; Silk(point - up * 0.24f, point + off, point + off + up * 0.28f, point + up * (0.32f + 0.31f * e), 0.073f, c); }
                    break;
                case "Mage": case "Quantum": case "Titanforge":
                    // Three stacked partial rings of 4.8 radians each, turning with t and
                    // breathing in radius.
                    for (int n = 0; n < 3; n++) Ring(floor + up * (0.16f + n * 0.19f), 0.34f + 0.08f * Mathf.Sin(7f * t + n), 0.022f, c, 18, t * 6f + n * 2, 4.8f);
                    break;
                case "Hive Mind": Ring(floor, 0.39f, 0.025f, c, 6, t); break;
                case "Astral": Star(point + up * 0.32f, 0.18f, c); break;
            }
            // Motes cycle through their own phase; they rise for most keys and fall for Celestial,
            // fading at both ends of each loop.
            if (rich) for (int n = 0; n < (q.peak ? 16 : 7); n++)
            {
                float tt = Mathf.Repeat(t + n * 0.31f, 1f);
                Vector3 mote = floor + Dir(n * 2.4f + q.seed + t) * (0.24f + 0.14f * tt) + up * (q.k == "Celestial" ? 1f - tt : tt);
                Line(mote, mote + up * 0.078f + Dir(n * 2.4f) * 0.036f, 0.012f, Tint(q.k, fade * Mathf.Sin(Mathf.PI * tt)));
            }
        }
        /// <summary>
        /// Per-frame rebuild. It does nothing until the match, arena and its view exist, so a mesh
        /// from the last drawn frame stays in place during that time.
        /// </summary>
        void LateUpdate()
        {
            if (d == null || d.Match == null || !d.Arena || !d.Arena.View) return;
            // The light fade runs from 1 to 0 over 0.48 s; intensity 1.5·sin(π·fade)·fade is zero
            // at both ends, and at fade 0.5 it is 0.75.
            for (int n = 0; n < lights.Length; n++) if (lights[n] && lights[n].enabled)
            {
                float fade = Mathf.Clamp01((expiry[n] - Time.time) / 0.48f);
                lights[n].intensity = 1.5f * Mathf.Sin(Mathf.PI * fade) * fade;
                // A light also turns off at once if the effect rate falls below 0.48.
                lights[n].enabled = fade > 0f && CourtSettings.LeafRate >= 0.48f;
            }
            now = Time.time;
            rich = CourtSettings.LeafRate > 0f;
            // Tells the shaders whether motion is enabled through a global float.
            Shader.SetGlobalFloat("_TraitMotion", rich ? 1f : 0f);
            Transform view = d.Arena.View.transform; right = view.right; vertical = view.up; eye = view.forward;
            // Everything from the last frame is discarded; only what is appended below is drawn.
            pos.Clear(); colors.Clear(); indices.Clear(); uv.Clear();
            foreach (Ghost g in ghosts) if (g.renderer.enabled)
            {
                // Ghosts hide themselves once their life ends, which returns them to the Echo
                // pool.
                float t = Mathf.Clamp01((now - g.born) / g.life);
                if (t >= 1f) { g.renderer.enabled = false; continue; }
                // SmoothStep eases the slide at both ends; the hop peaks halfway through life.
                g.renderer.transform.position = Vector3.Lerp(g.a, g.b, Mathf.SmoothStep(0f, 1f, t)) + up * (g.hop * Mathf.Sin(Mathf.PI * t));
                // Swarm afterimages grow from 68% to full scale.
                g.renderer.transform.localScale = g.scale * (g.k == "Swarm" ? Mathf.Lerp(0.68f, 1f, t) : 1f);
                g.block.SetColor("_Ink", Tint(g.k, 0.67f * (1f - t))); g.renderer.SetPropertyBlock(g.block);
            }
            // Walks backward so expired cues can be removed in place; cues are value copies, so
            // reading one does not change the list.
            for (int k = cues.Count - 1; k >= 0; k--)
            {
                Cue q = cues[k]; float t = (Time.time - q.born) / q.life;
                if (t >= 1f) cues.RemoveAt(k); else Draw(q, t);
            }
            SkyHands();
            Persistent();
            // Cleared even when empty so nothing from the last frame lingers; SetTriangles
            // recomputes bounds.
            mesh.Clear(false);
            if (pos.Count == 0) return;
            mesh.SetVertices(pos); mesh.SetColors(colors); mesh.SetUVs(0, uv); mesh.SetTriangles(indices, 0, true);
        }
        /// <summary>
        /// True when the unit is on the side and belongs there, and has the trait; for the four
        /// element keys, a unit holding one specific card also counts.
        /// </summary>
        internal static bool Member(Fighter u, string k, int side) =>
            u.Side == side && u.HomeSide == side && (u.HasTrait(k)
                || System.Array.IndexOf(elements, k) >= 0 && u.Card.name == "Aetherion the Arbiter");

        /// <summary>
        /// Tiles within range of any inspected Marksman, used for the range outline; filled only
        /// while previewing.
        /// </summary>
        bool[] range = new bool[Battle.Area];
        /// <summary>
        /// Per-team trait counts, refreshed only when the match's trait revision changes.
        /// </summary>
        readonly int[] vanguard = new int[2], mages = new int[2], astral = new int[2];
        /// <summary>
        /// Draws lasting markers each frame: status icons on units, inspection highlights, tile
        /// marks and the Marksman range border. It also fires cues when a tile's displayed element
        /// changes.
        /// </summary>
        void Persistent()
        {
            Battle match = d.Match;
            // An inspection stays active only while hoverFrame is within two frames of now, so it
            // lapses soon after the pointer stops updating it.
            bool peeking = inspect != null && Time.frameCount - hoverFrame <= 2;
            // The range preview applies only to Marksman with at least five on the inspected side.
            bool previewing = peeking && inspect == "Marksman" && match.TraitCount(side, inspect) >= 5;
            if (previewing) System.Array.Clear(range, 0, range.Length);
            if (revision != match.TraitRevision)
            {
                revision = match.TraitRevision;
                for (int team = 0; team < 2; team++)
                {
                    vanguard[team] = match.TraitCount(team, "Vanguard");
                    mages[team] = match.TraitCount(team, "Mage");
                    astral[team] = match.TraitCount(team, "Astral");
                }
            }
            if (surfaceRevision != d.Arena.SurfaceRevision)
            {
                surfaceRevision = d.Arena.SurfaceRevision;
                // Compares every tile with the element last seen there; on the first pass every
                // tile already showing an element counts as new.
                for (int index = 0; index < Battle.Area; index++)
                {
                    string key = d.Arena.DisplayedElement(index);
                    if (key != paving[index] && System.Array.IndexOf(elements, key) >= 0)
                    {
                        Vector3 point = Arena.Point(index);
                        // Adds a silent element cue and a stamp only when the tile now shows one
                        // of the four elements.
                        CueAt(key, point, point, audible: false, life: 0.59f);
                        d.TraitStamp(key, point);
                    }
                    paving[index] = key;
                }
            }
            foreach (Miniature rig in d.Pieces.Values) if (rig && rig.gameObject.activeInHierarchy)
            {
                Fighter u = rig.Unit; Vector3 point = rig.transform.position; point.y = 0.17f;
                if (u.deathmarks > 0)
                {
                    Color c = Tint("Deathmark", 0.88f); Vector3 corner = point + up * 0.07f + right * 0.32f;
                    Line(corner - (right + vertical) * 0.066f, corner + (right + vertical) * 0.066f, 0.014f, c);
                    Line(corner - (right - vertical) * 0.066f, corner + (right - vertical) * 0.066f, 0.014f, c);
                }
                if (u.echo) Ring(point, 0.39f, 0.014f, Tint("Dimensional Echo", 0.78f), 20, now, Mathf.PI * 0.9f);
                if (u.infusion > 0) Ring(point, 0.34f, 0.014f, Tint("Cosmic Infusion", 0.76f), 12, 0f, Mathf.PI);
                if (peeking)
                {
                    if (Member(u, inspect, side))
                    {
                        Ring(point, 0.44f, 0.038f, Tint(inspect), 24);
                        if (previewing)
                            for (int n = 0; n < Battle.Area; n++)
                                if (Battle.Distance(u.Tile, n) <= u.Range) range[n] = true;
                    }
                    else Dot(point + up * 0.51f * rig.LabelHeight - eye * 0.57f, 0.61f,
                        0.34f + 0.5f * rig.LabelHeight, new Color(0.002f, 0.006f, 0.013f, 0.72f));
                }
                // The Vanguard ring appears only when that side has seven or more Vanguards.
                if (vanguard[u.Side] >= 7 && u.HasTrait("Vanguard")) Ring(point, 0.405f, 0.015f, Tint("Vanguard", 0.72f), 12);
                if (u.ElectricRoot)
                    for (int n = 0; n < 2; n++) Ring(point + up * (0.06f + n * 0.087f), 0.32f, 0.021f, Tint("Electric", 0.82f), 10, now + n);
                // Burning shows only while the fire lasts through the current turn.
                if (u.FirePercent > 0 && u.FireThrough >= match.Turn)
                    for (int n = 0; n < 5; n++) Dot(point + Dir(n * 1.257f + now) * 0.29f + up * 0.09f, 0.067f, 0.105f + 0.032f * Mathf.Sin(now * 11f + n), Tint("Fire", 0.73f));
                if (u.OnElectric) Ring(point, 0.36f, 0.016f, Tint("Electric", 0.77f), 8);
                // Astral units with at least two Astral allies link one star per spell, up to
                // eight; Mage units with seven Mages get at least three stars.
                int links = u.HasTrait("Astral") && astral[u.Side] >= 2 ? Mathf.Min(8, match.SpellCount(u.Side)) : 0;
                if (u.HasTrait("Mage") && mages[u.Side] >= 7) links = Mathf.Max(links, 3);
                if (links > 0)
                {
                    // When a unit has both traits the chain takes the Astral colour.
                    string src = u.HasTrait("Astral") ? "Astral" : "Mage"; Vector3 prev = Vector3.zero;
                    for (int n = 0; n < links; n++)
                    {
                        Vector3 star = point + up * (rig.LabelHeight * 0.7f + 0.05f * Mathf.Sin(now + n))
                            + Dir(now * 0.62f + n * 2 * Mathf.PI / links) * 0.35f;
                        Star(star, 0.046f, Tint(src, 0.9f)); if (n > 0) Line(prev, star, 0.006f, Tint(src, 0.48f)); prev = star;
                    }
                }
            }
            // Tile marks and the range border are drawn only while inspecting.
            if (!peeking) return;
            for (int n = 0; n < Battle.Area; n++)
            {
                Vector3 p = Arena.Point(n) + up * 0.04f;
                if (match.MarkedBy(side, n, inspect)) Frame(p, Tint(inspect));
                if (!previewing || !range[n]) continue;
                for (int face = 0; face < 4; face++)
                {
                    Vector3 outward = Dir(face * Mathf.PI * 0.5f);
                    // The board is 14 tiles wide and 7 deep, indexed x + 14·z; for example tile 15
                    // is x 1, z 1, and face 0 checks tile 16.
                    int nx = n % Battle.Width + Mathf.RoundToInt(outward.x), zz = n / Battle.Width + Mathf.RoundToInt(outward.z);
                    // An edge is drawn on each side of an in-range tile whose neighbour is off the
                    // board or out of range, which outlines the whole reachable area.
                    if (nx < 0 || nx >= Battle.Width || zz < 0 || zz >= Battle.Height || !range[nx + Battle.Width * zz])
                     { Vector3 at = p + outward * 0.48f, sideward = Vector3.Cross(up,outward) * 0.48f; Line(at - sideward, at + sideward, 0.035f, Tint(inspect)); }
                }
            }
        }
    }
}
