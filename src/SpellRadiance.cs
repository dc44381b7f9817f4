/*
 * Draws short-lived glowing spell effects as meshes that are rebuilt every frame. SpellRadiance
 * keeps a pool of Cast objects, hands out an idle one through Begin, and ticks every active one
 * from Update. A caller either drives a cast frame by frame through its drawing methods (Charge,
 * Gather, Fly, Sweep and others, most taking a progress value t from 0 to 1), or starts it through
 * Send, Land, Print or Mark, after which Tick plays the flight and then the impact on its own
 * clock. Every drawing call clears shared vertex, normal, color, style and index lists, appends
 * primitives such as glow shells, six-sided stems, shards, strips and plumes, and uploads them in
 * Show, which also places the optional point light and heat shimmer. The kind, source name,
 * endpoints and aiming frame set by Start and Aim decide which shape family each frame draws.
 */
using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// Casts are never removed from the pool: an inactive cast is reused, so the pool's size is the
    /// largest number of casts ever active at once on this component.
    /// </summary>
    internal sealed class SpellRadiance : MonoBehaviour
    {
        /// <summary>
        /// Shared by every cast in this component's pool; it is loaded from Resources on the first
        /// Begin and destroyed in OnDestroy.
        /// </summary>
        private Material material;
        /// <summary>
        /// Refraction material for the heat shimmer. It is created only on the path where Begin has
        /// to build a new cast, because a reused cast already holds a reference to it.
        /// </summary>
        private Material refraction;
        /// <summary>
        /// Static, so the first illuminated cast of any SpellRadiance builds this shimmer mesh and
        /// every later cast, on any component, reuses it.
        /// </summary>
        private static Mesh envelope;

        /// <summary>
        /// Plays a one-shot impact at point with no flight. From sits one direction behind point so
        /// that Aim gets an axis along direction, and Print draws the first landed frame and leaves
        /// the rest to Tick. Nothing happens when the quality rate is at or below zero, or when at
        /// least 18 casts exist and all of them are busy. With fewer than 18, Begin adds a new cast
        /// instead.
        /// </summary>
        internal void Mark(string kind, Vector3 point, Vector3 direction, string color,
            string identity = null)
        {
            if (CourtSettings.LeafRate <= 0f || pool.Count >= 18 && pool.TrueForAll(c => c.Active))
                return;
            Begin(kind, point - direction, point, color, identity).Print();
        }

        /// <summary>
        /// Returns the component already on owner or adds one, so repeated calls for the same
        /// object share one pool.
        /// </summary>
        internal static SpellRadiance For(GameObject owner)
        {
            SpellRadiance radiance = owner.GetComponent<SpellRadiance>();
            return radiance != null ? radiance : owner.AddComponent<SpellRadiance>();
        }

        /// <summary>
        /// Read by Update, OnDisable and OnDestroy. Begin scans it in creation order, so the
        /// earliest idle cast is reused first, and with it one of the first three, which are the
        /// only casts with a light.
        /// </summary>
        private readonly System.Collections.Generic.List<Cast> pool = new System.Collections.Generic.List<Cast>();

        /// <summary>
        /// Small landing mark at point. From sits 0.2 above, so the aim axis points straight down,
        /// and Land(true) marks the cast as an accent, which means fewer sparks and a soft glow
        /// ending instead of the core. Unlike Mark, it ignores the quality rate and is refused only
        /// when 18 or more casts exist and all are active.
        /// </summary>
        internal void Accent(string kind, Vector3 point, string color, string identity = null)
        {
            if (pool.Count >= 18 && pool.TrueForAll(c => c.Active))
                return;
            Begin(kind, point + Vector3.up * 0.2f, point, color, identity).Land(true);
        }

        /// <summary>
        /// Returns a ready, visible cast: the first inactive one in the pool, or a new one when all
        /// are busy. Begin itself has no cap. Illuminate is pool.Count &lt; 3 at construction, so
        /// only the first three casts ever made get a light and a shimmer. Start then resets the
        /// cast and draws its first charge frame.
        /// </summary>
        internal Cast Begin(string kind, Vector3 from, Vector3 to, string tint = null, string identity = null)
        {
            if (material == null)
                material = new Material(Resources.Load<Shader>("SpellRadiance"));
            Cast cast = null;
            foreach (Cast candidate in pool)
                if (!candidate.Active) { cast = candidate; break; }
            if (cast == null)
            {
                if (refraction == null)
                    refraction = new Material(Resources.Load<Shader>("LocalRefraction"));
                cast = new Cast(transform, material, refraction, pool.Count < 3);
                pool.Add(cast);
            }
            cast.Start(kind, from, to, tint, identity);
            return cast;
        }

        /// <summary>
        /// Advances every active cast once per frame. Inactive casts stay untouched in the pool
        /// until Begin reuses them.
        /// </summary>
        private void Update()
        {
            foreach (Cast cast in pool)
                if (cast.Active)
                    cast.Tick();
        }

        /// <summary>
        /// Hides every cast so nothing stays frozen on screen while Update is not running; the
        /// casts remain in the pool and can be started again.
        /// </summary>
        private void OnDisable()
        {
            foreach (Cast cast in pool)
                cast.Stop();
        }

        /// <summary>
        /// Destroys each cast's mesh and then the shared materials. The null checks cover a
        /// component that never began an effect or never had to build a cast.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Cast cast in pool)
                cast.Dispose();
            if (material != null)
                Destroy(material);
            if (refraction != null)
                Destroy(refraction);
        }

        /// <summary>
        /// One reusable effect. It holds the geometry lists that every drawing method appends to,
        /// the aiming frame (from, to, axis, right, top), and the phase flags that Tick reads. Each
        /// public drawing call starts with Clear and ends with Show, so what is on screen is
        /// whatever the last such call built.
        /// </summary>
        internal sealed class Cast
        {
            /// <summary>
            /// Fixed palette shared by all casts and independent of the spell tint; several
            /// channels are above 1.
            /// </summary>
            private static readonly Color lapis = new Color(0.035f, 0.255f, 1.49f);
            private static readonly Color amber = new Color(1.22f, 0.48f, 0.067f);
            private static readonly Color ivoryLight = new Color(1.43f, 1.11f, 0.64f);
            private static readonly Color glacier = new Color(0.23f, 0.93f, 1.38f);
            private static readonly Color frostBlue = new Color(0.036f, 0.23f, 0.93f);
            private static readonly Color coalRed = new Color(1.06f, 0.072f, 0.007f);
            private static readonly Color brass = new Color(0.88f, 0.33f, 0.039f);
            /// <summary>
            /// World right, for shapes that stay aligned to the world instead of to the aim axis.
            /// </summary>
            private static readonly Vector3 east = Vector3.right;

            private const float Tau = Mathf.PI * 2f;
            /// <summary>
            /// Identity passed to Start. Signature shapes are picked by comparing it with exact
            /// literal names, so an unknown or null name falls through to the generic shapes.
            /// </summary>
            private string sourceName;
            /// <summary>
            /// Spell kind from Start. Colors, branches and landing durations test it by exact
            /// string match.
            /// </summary>
            private string kind;
            /// <summary>
            /// From and to are the endpoints. Axis, right and top form the unit frame built by Aim.
            /// Pullback is the focus stored by DrawBack for Drive.
            /// </summary>
            private Vector3 from, to, axis, right, top, pullback;
            /// <summary>
            /// Root object of the cast. Its active state is the Active flag, so Stop and Start only
            /// toggle it.
            /// </summary>
            private readonly GameObject node;
            private readonly Mesh mesh = new Mesh { name = "Magic volume" };
            /// <summary>
            /// The five geometry lists grow in step, one entry per vertex in each of vertices,
            /// normals, style and colors; the initial capacities avoid regrowth for typical frames.
            /// </summary>
            private readonly System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>(2048);
            private readonly System.Collections.Generic.List<Vector3> normals = new System.Collections.Generic.List<Vector3>(2048);
            /// <summary>
            /// UV0 per vertex: x is softness (1 for glow shells, 0 for stems and strips) and y is
            /// opacity.
            /// </summary>
            private readonly System.Collections.Generic.List<Vector2> style = new System.Collections.Generic.List<Vector2>(2048);
            private readonly System.Collections.Generic.List<Color> colors = new System.Collections.Generic.List<Color>(2048);
            /// <summary>
            /// Triangle list, three entries per triangle, pointing into the vertex lists.
            /// </summary>
            private readonly System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>(8000);
            /// <summary>
            /// Null on casts built without illumination, which is why every use checks for null.
            /// </summary>
            private readonly Light light;
            private readonly Transform haze;
            /// <summary>
            /// Hue is the linear tint; hot is hue pulled toward white and is used for cores and
            /// highlights.
            /// </summary>
            private Color hue, hot;
            /// <summary>
            /// Hex tint string, kept because Land passes it to EnergySurface.Sparks.
            /// </summary>
            private string ink;

            /// <summary>
            /// Builds the child object with a dynamic mesh and a renderer that casts and receives
            /// no shadows and uses no probes. With illuminate, it also adds a shimmer part using
            /// the shared envelope mesh and a shadowless point light. The light is parented to the
            /// node, so Stop hides it together with the mesh.
            /// </summary>
            public Cast(Transform parent, Material mat, Material distortion, bool illuminate)
            {
                node = new GameObject("Magic cast");
                node.transform.SetParent(parent, true);
                // The mesh is rewritten every frame, so it is flagged as dynamic before first use.
                mesh.MarkDynamic();
                node.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = node.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = mat;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                if (illuminate)
                {
                    // The envelope is built once by the first illuminated cast and shared through
                    // the static field.
                    if (envelope == null)
                        envelope = Forge.Profile(20,
                            new Vector2(0.001f, -0.5f), new Vector2(0.3f, -0.4f),
                            new Vector2(0.46f, -0.2f), new Vector2(0.5f, 0f), new Vector2(0.46f, 0.2f),
                            new Vector2(0.3f, 0.4f), new Vector2(0.001f, 0.5f));
                    haze = Forge.Part(node.transform, "Local heat shimmer", envelope, Vector3.zero, Vector3.one, distortion);
                    haze.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    light = new GameObject("Reflected spell light").AddComponent<Light>();
                    light.transform.SetParent(node.transform, false);
                    light.type = LightType.Point;
                    light.shadows = LightShadows.None;
                    // The light reaches only 1.65 units from its position near the effect head.
                    light.range = 1.65f;
                }
            }

            /// <summary>
            /// Releases the per-cast mesh; OnDestroy calls it for every pooled cast.
            /// </summary>
            public void Dispose()
            {
                Destroy(mesh);
            }

            /// <summary>
            /// Deactivating the node hides the mesh and its children and makes Active false, which
            /// is how Begin recognises a free cast.
            /// </summary>
            public void Stop()
            {
                node.SetActive(false);
            }

            // Restarting reuses the same mesh, light and refraction objects instead of allocating
            // a new table for every spell.
            internal void Start(string spell, Vector3 a, Vector3 b, string tint, string identity)
            {
                // Resets every per-effect field so a reused cast carries nothing over from its
                // last spell.
                sourceName = identity;
                kind = spell;
                to = b;
                // The quality rate is read once here, so a cast keeps one detail level for its
                // whole life even if the setting changes mid-effect.
                detail = CourtSettings.LeafRate;
                // Healing kinds arch higher in Path, send impact sparks upward instead of outward,
                // and last 0.55 seconds when landing.
                healing = spell == "Triage" || spell == "Mist" || spell == "Restore";
                // An explicit tint always wins. Otherwise the kind picks a hex color, and any
                // unlisted kind gets the blue default.
                ink = tint ?? (spell == "Burn" ? "FF4810" : spell == "Freeze" ? "42DFFF" :
                    spell == "StormFork" ? "9860FF" : spell == "Astral" ? "FFAD32" :
                    spell == "Mastermind" ? "C136FF" : spell == "Guardian" ? "FFCB56" :
                    spell == "RuneHeal" ? "268CFF" : spell == "Triage" ? "9DE84D" :
                    spell == "Mist" ? "26EAC7" : spell == "Restore" ? "FFD261" : "407AFF");
                hue = Forge.Hex(ink).linear;
                // Burn keeps more of its own hue in the hot color, 0.32 of the way to white
                // against 0.68 for every other kind.
                hot = Color.Lerp(hue, Color.white, spell == "Burn" ? 0.32f : 0.68f);
                contact = false;
                // With landed and automatic both false, Tick stays in its idle branch until Send,
                // Land or Print is called, or until the idle timeout hides the cast.
                automatic = landed = false;
                age = idle = flight = 0f;
                node.SetActive(true);
                // The shimmer is shown only above detail 0.6, only for Burn, Mastermind and
                // StormFork, and only when the active pipeline is URP with the camera opaque
                // texture enabled.
                if (haze != null)
                    haze.gameObject.SetActive(detail > 0.6f &&
                        (spell == "Burn" || spell == "Mastermind" || spell == "StormFork") &&
                        UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is
                            UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset renderer &&
                        renderer.supportsCameraOpaqueTexture);
                if (light != null)
                {
                    // Below detail 0.48 the light is switched off, but it stays allocated and Show
                    // skips it.
                    light.enabled = detail >= 0.48f;
                    light.color = Color.Lerp(hue, Color.white, 0.09f);
                }
                // Aim must run after to is assigned above, because it derives the axis from a
                // toward that endpoint. Charge at t 0 then draws a tiny core so the cast is
                // visible at once.
                Aim(a);
                Charge(a, 0f);
            }

            /// <summary>
            /// Builds the frame used by Radial and most shapes.
            /// </summary>
            private void Aim(Vector3 a)
            {
                from = a;
                axis = (to - from).normalized;
                // Normalizing a zero vector gives zero when from equals to; this test catches that
                // case and falls back to up.
                if (axis.sqrMagnitude < 0.5f) axis = Vector3.up;
                // When the axis is nearly vertical the reference switches to forward, so the cross
                // product never collapses. Because axis and right are unit and perpendicular, top
                // needs no normalizing.
                right = Vector3.Cross(Mathf.Abs(axis.y) > 0.96f ? Vector3.forward : Vector3.up, axis).normalized;
                top = Vector3.Cross(axis, right);
            }
            /// <summary>
            /// Unit vector in the plane across the axis: angle 0 gives right and a quarter turn
            /// gives top.
            /// </summary>
            private Vector3 Radial(float angle) { return right * Mathf.Cos(angle) + top * Mathf.Sin(angle); }
            /// <summary>
            /// Unit vector on the horizontal plane, independent of the aim.
            /// </summary>
            private static Vector3 Around(float angle) { return new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)); }
            /// <summary>
            /// Repeatable pseudo-random value in [0, 1) for an integer. The same index always gives
            /// the same value, so particles keep their places from frame to frame instead of
            /// flickering.
            /// </summary>
            private static float Noise(int i) { float v = Mathf.Sin(i * 12.9898f + 1.7f) * 43758.5453f; return v - Mathf.Floor(v); }
            /// <summary>
            /// Appends one vertex to all four attribute lists at once, keeping their lengths equal;
            /// power is stored in the color's alpha and the style pair goes to UV0.
            /// </summary>
            private void Vertex(Vector3 v, Vector3 n, Color c, float power, float soft, float opacity)
            {
                vertices.Add(v); normals.Add(n); c.a = power; colors.Add(c);
                style.Add(new Vector2(soft, opacity));
            }
            /// <summary>
            /// Two triangles, a-b-c and a-c-d. Their winding decides which face is front, which is
            /// why the double-sided shapes add a second quad with the order reversed.
            /// </summary>
            private void Quad(int a, int b, int c, int d)
            {
                indices.Add(a); indices.Add(b); indices.Add(c);
                indices.Add(a); indices.Add(c); indices.Add(d);
            }
            private static readonly Vector3 up = Vector3.up;
            /// <summary>
            /// Unit-sphere grid shared by every Glow, 9 rows from pole to pole by 13 columns.
            /// Column 12 repeats column 0, so the seam needs no wraparound in the index math.
            /// </summary>
            private static readonly Vector3[] shell = MakeShell();
            private static Vector3[] MakeShell()
            {
                Vector3[] s = new Vector3[9 * 13];
                for (int y = 0; y <= 8; y++)
                    for (int x = 0; x <= 12; x++)
                    {
                        // The polar angle p steps from 0 to π in eighths and the azimuth a in
                        // twelfths; each point is stored at y * 13 + x.
                        float a = x * Tau / 12f, p = y * Mathf.PI / 8f;
                        s[y * 13 + x] = new Vector3(Mathf.Sin(p) * Mathf.Cos(a), Mathf.Cos(p), Mathf.Sin(p) * Mathf.Sin(a));
                    }
                return s;
            }
            /// <summary>
            /// Appends a scaled copy of the shell at p, 117 vertices and 96 quads, marked fully
            /// soft with zero opacity in the style channel.
            /// </summary>
            private void Glow(Vector3 p, float radius, Color c, float strength)
            {
                int start = vertices.Count;
                foreach (Vector3 n in shell) Vertex(p + n * radius, n, c, strength, 1f, 0f);
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 12; x++)
                    {
                        // A + 1 is the next column and a + 13 the same column one row down, so
                        // each quad covers one grid cell. X stops at 11, so a + 1 never runs past
                        // the duplicated seam column.
                        int a = start + y * 13 + x;
                        Quad(a, a + 1, a + 14, a + 13);
                    }
            }
            /// <summary>
            /// Six-sided tube from a to b with radius ra at a and rb at b; a zero radius at either
            /// end turns it into a cone. Vertices come in pairs, an a-side and a b-side vertex for
            /// each angle, so pair i starts at start + 2i.
            /// </summary>
            private void Stem(Vector3 a, Vector3 b, float ra, float rb, Color c, float strength, float opacity = 0.38f)
            {
                Vector3 d = b - a;
                // Segments shorter than about 0.0003 are skipped, since their direction could not
                // be normalized.
                if (d.sqrMagnitude < 0.0000001f) return;
                d.Normalize();
                // The reference vector switches to right when d is nearly vertical, so u stays
                // well defined.
                Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) > 0.94f ? Vector3.right : Vector3.up).normalized;
                Vector3 v = Vector3.Cross(d, u);
                int start = vertices.Count;
                for (int i = 0; i < 6; i++)
                {
                    Vector3 n = u * Mathf.Cos(i * Tau / 6f) + v * Mathf.Sin(i * Tau / 6f);
                    Vertex(a + n * ra, n, c, strength, 0f, opacity);
                    Vertex(b + n * rb, n, c, strength, 0f, opacity);
                }
                for (int i = 0; i < 6; i++)
                {
                    // (i + 1) % 6 wraps the last side back to the first pair and closes the tube;
                    // for i = 5, k equals start.
                    int j = start + i * 2, k = start + ((i + 1) % 6) * 2;
                    Quad(j, k, k + 1, j + 1);
                }
            }
            /// <summary>
            /// Double cone around p. It widens from a point at p − 0.48 span to full width at p,
            /// then narrows to a point at p + 0.52 span, and it is drawn more opaque (0.78) than a
            /// plain stem.
            /// </summary>
            private void Shard(Vector3 p, Vector3 span, float width, Color c, float power)
            {
                Stem(p - span * 0.48f, p, 0f, width, c, power, 0.78f);
                Stem(p, p + span * 0.52f, width, 0f, c, power, 0.78f);
            }
            /// <summary>
            /// Empties all lists before a new frame and zeroes idle. Any drawing call, not only
            /// Tick, therefore restarts the one-second idle timeout of a prepared cast.
            /// </summary>
            private void Clear() { vertices.Clear(); normals.Clear(); colors.Clear(); style.Clear(); indices.Clear(); idle = 0f; }

            /// <summary>
            /// Uploads the lists to the mesh and moves the light and shimmer to p. The triangles
            /// are set with bounds recalculated, so culling follows the moving geometry. Energy
            /// becomes the light intensity directly and scales the shimmer by 0.55 ×
            /// Clamp01(energy); an energy of 0 shrinks the shimmer to nothing and leaves the light
            /// dark.
            /// </summary>
            private void Show(Vector3 p, float energy)
            {
                mesh.Clear();
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetColors(colors);
                mesh.SetUVs(0, style);
                mesh.SetTriangles(indices, 0, true);
                // Only parts that are enabled for this cast are moved.
                if (haze != null && haze.gameObject.activeSelf)
                {
                    haze.position = p;
                    haze.localScale = Vector3.one * (0.55f * Mathf.Clamp01(energy));
                }
                if (light != null && light.enabled)
                {
                    light.transform.position = p + up * 0.09f;
                    light.intensity = energy;
                }
            }

            /// <summary>
            /// Two layered glows: a wide, faint hue shell at 3.4 r and a tight, bright hot shell at
            /// 1.35 r.
            /// </summary>
            private void Core(Vector3 p, float r, float power)
            {
                Glow(p, r * 3.4f, hue, 0.48f * power);
                Glow(p, r * 1.35f, hot, 2.4f * power);
            }

            /// <summary>
            /// Gathering ball at origin for charge progress t, re-aimed every call so the frame
            /// follows a moving caster. The core radius eases from 0.028 to 0.119 through
            /// SmoothStep, while six shards spiral inward from radius 0.26 to 0.05. Their power
            /// follows sin(πt), so they fade in and out again.
            /// </summary>
            internal void Charge(Vector3 origin, float t)
            {
                Aim(origin);
                Clear();
                float grow = Mathf.SmoothStep(0f, 1f, t);
                Core(origin, 0.028f + 0.091f * grow, grow);
                // At zero detail only the core is drawn.
                if (detail > 0f)
                    for (int i = 0; i < 6; i++)
                    {
                        // A step of 2.4 radians spreads the six shards unevenly around the circle,
                        // and 4t spins them.
                        float angle = i * 2.4f + 4f * t;
                        Vector3 s = origin + Radial(angle) * (0.05f + 0.21f * (1f - grow)) +
                            axis * (0.09f * Mathf.Sin(angle * 2f));
                        Shard(s, Radial(angle) * 0.056f, 0.011f, hue, 1.6f * Mathf.Sin(Mathf.PI * t));
                    }
                Show(origin, grow * 1.35f);
            }

            /// <summary>
            /// Flight position at u: the straight line from from to to, lifted by a parabola 4u(1 −
            /// u) × arch that peaks at u 0.5. With the default arch 0.18 the midpoint sits 0.18
            /// above the line. StormFork and Freeze stay nearly flat at 0.04, and healing kinds
            /// arch to 0.3.
            /// </summary>
            private Vector3 Path(float u)
            {
                float arch = kind == "StormFork" || kind == "Freeze" ? 0.04f : healing ? 0.3f : 0.18f;
                return Vector3.Lerp(from, to, u) + up * (4f * u * (1f - u) * arch);
            }

            /// <summary>
            /// Stem with the same width at both ends and a fixed opacity of 0.74.
            /// </summary>
            private void Thread(Vector3 a, Vector3 b, float w, Color c, float v = 1f)
            {
                Stem(a, b, w, w, c, v, 0.74f);
            }

            internal bool Active { get { return node.activeSelf; } }

            /// <summary>
            /// Exact-name checks; any other or null sourceName makes every one of these flags
            /// false.
            /// </summary>
            private bool royal { get { return sourceName == "Kaelen the Conqueror"; } }
            private bool mount { get { return sourceName == "Aurelius the Warden"; } }
            private bool flameBearer { get { return sourceName == "Pyromancer"; } }
            private bool winter { get { return sourceName == "Frostweaver"; } }
            private bool archmage { get { return sourceName == "Aldous the Archmage"; } }
            /// <summary>
            /// The three sources with their own gather, flight and impact drawings. Every other
            /// source uses signature or generic shapes.
            /// </summary>
            private bool companyCaster { get { return archmage || winter || flameBearer; } }

            /// <summary>
            /// Returns 0 at or below lo, 1 at or above hi, and a smooth ramp in between. For lo 0,
            /// hi 0.8 and t 0.4, InverseLerp gives 0.5 and SmoothStep keeps it at 0.5.
            /// </summary>
            private static float Window(float lo, float hi, float t)
            {
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(lo, hi, t));
            }

            // Flush quads along a long path, facing across its width. (a,b) is forward on screen.
            private void Strip(Vector3 a, Vector3 b, Vector3 halfA, Vector3 halfB, Color color,
                float start, float end, float alpha = 0.38f)
            {
                // The normal is perpendicular to both the length and the summed half-widths. A
                // segment with no width at either end returns without drawing, which matters when
                // a chained strip starts at zero half-width. The second quad repeats the first in
                // reverse so both faces render, and start and end set the power at each end.
                Vector3 n = Vector3.Cross(b - a, halfA + halfB);
                if (n.sqrMagnitude < 0.00000000000001f) return;
                n.Normalize();
                int i = vertices.Count;
                Vertex(a - halfA, n, color, start, 0f, alpha);
                Vertex(b - halfB, n, color, end, 0f, alpha);
                Vertex(b + halfB, n, color, end, 0f, alpha);
                Vertex(a + halfA, n, color, start, 0f, alpha);
                Quad(i, i + 1, i + 2, i + 3);
                Quad(i + 3, i + 2, i + 1, i);
            }

            // A ribbon swept around axis x of the given plane, with a sine-shaped width.
            private void Crescent(Vector3 p, Vector3 x, Vector3 y, float angle, float length,
                float radius, float wide, Color color, float power, int steps = 20)
            {
                // The sweep starts at angle and chains Strip calls; lg carries the previous width
                // so each segment begins exactly where the last one ended. The width is wide ×
                // |sin(πu)|, zero at both ends and largest in the middle, so with 20 steps step 10
                // has full width. Length is the swept angle in radians.
                Vector3 last = x * Mathf.Cos(angle) + y * Mathf.Sin(angle);
                float lg = 0f;
                for (int i = 1; i <= steps; i++)
                {
                    float u = (float)i / steps, a = angle + length * u;
                    Vector3 f = x * Mathf.Cos(a) + y * Mathf.Sin(a);
                    float g = wide * Mathf.Sqrt(Mathf.Sin(Mathf.PI * u) * Mathf.Sin(Mathf.PI * u));
                    Strip(p + last * radius, p + f * radius, last * lg, f * g, color, power, power);
                    lg = g;
                    last = f;
                }
            }

            /// <summary>
            /// Four-faced crystal from foot to foot + span, widest (half) at 0.29 of the span.
            /// Guide orients the faces; when guide runs along the span the cross product fails and
            /// a world axis is used instead. Each face is double-sided and shades from frostBlue at
            /// the foot to white at the tip, and a thin glacier edge line is added. Nothing is
            /// drawn for negligible size or intensity.
            /// </summary>
            private void Prism(Vector3 foot, Vector3 span, float half, Vector3 guide, float intensity)
            {
                if (half < 0.00008f || intensity <= 0.001f) return;
                // This local axis hides the aim-axis field for the rest of the method.
                Vector3 axis = span.normalized;
                Vector3 u = Vector3.Cross(axis, guide);
                if (u.sqrMagnitude < 0.0001f)
                    u = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.85f ? Vector3.right : Vector3.up);
                u.Normalize();
                Vector3 v = Vector3.Cross(axis, u), tip = foot + span * 0.29f;
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI * 0.5f;
                    // R and s are a quarter turn apart, so each face runs from the foot past one
                    // corner to the tip and back past the neighbouring corner.
                    Vector3 r = (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * half;
                    Vector3 s = (v * Mathf.Cos(a) - u * Mathf.Sin(a)) * half;
                    Vector3 n = (r + s).normalized;
                    int k = vertices.Count;
                    Vertex(foot, n, frostBlue, intensity * 0.81f, 0f, 0.82f);
                    Vertex(tip + s, n, i % 2 == 0 ? frostBlue : hue, intensity, 0f, 0.71f);
                    Vertex(foot + span, n, Color.white, intensity * 1.62f, 0f, 0.57f);
                    Vertex(tip + r, n, i % 2 == 0 ? glacier : hue, intensity * 0.96f, 0f, 0.7f);
                    Quad(k, k + 1, k + 2, k + 3);
                    Quad(k + 3, k + 2, k + 1, k);
                }
                Stem(tip + u * half, foot + span, 0.004f, 0.0011f, glacier, 1.5f * intensity, 0.38f);
            }

            /// <summary>
            /// Astral wheel in the plane of x and y. Two almost complete rings run in opposite
            /// phase, then eight spokes follow. With stars, the even spokes become crossed shard
            /// pairs and every spoke gets a lapis line to the next spoke's angle at 0.76 r. Without
            /// stars, only short plain spokes remain.
            /// </summary>
            private void Sidereal(Vector3 p, Vector3 x, Vector3 y, float r, float phase, float power, bool stars)
            {
                Crescent(p, x, y, phase, Mathf.PI * 1.97f, r, 0.0072f, amber, power, 36);
                Crescent(p, x, y, phase + Mathf.PI, Mathf.PI * 1.97f, r * 0.87f, 0.004f, ivoryLight, power * 0.8f, 30);
                for (int i = 0; i < 8; i++)
                {
                    float a = phase + i * Mathf.PI * 0.25f;
                    Vector3 d = x * Mathf.Cos(a) + y * Mathf.Sin(a);
                    Vector3 q = y * Mathf.Cos(a) - x * Mathf.Sin(a);
                    Vector3 spoke = p + d * r;
                    if (i % 2 == 0 && stars)
                    {
                        Shard(spoke, d * (r * 0.53f), 0.013f, ivoryLight, 1.4f * power);
                        Shard(spoke, q * (r * 0.25f), 0.0078f, amber, power);
                    }
                    else Stem(spoke - d * r * 0.15f, spoke + d * r * 0.07f, 0.007f, 0.002f, ivoryLight, power, 0.38f);
                    if (stars)
                    {
                        float b = a + Mathf.PI * 0.25f;
                        Vector3 counter = p + (x * Mathf.Cos(b) + y * Mathf.Sin(b)) * r * 0.76f;
                        Stem(spoke - d * r * 0.24f, counter, 0.0033f, 0.0033f, lapis, power, 0.38f);
                    }
                }
            }

            // Bands wrapping a tapering tail so it reads as fire rather than a flat shaft.
            private void Kindle(Vector3 p, Vector3 tail, float t, float power, float radius, int count)
            {
                // Draws count bands, each a chain of strips starting at p and running along tail
                // while wrapping around it. The band phase spaces the bands evenly and t animates
                // their twist. Zero carries the previous bloom vector, so each strip starts where
                // the last ended and the first one starts at zero width. Every third band (k % 3
                // == 0) is amber and the rest are coal red.
                for (int k = 0; k < count; k++)
                {
                    Vector3 m = tail.normalized;
                    Vector3 u = Vector3.Cross(m, Mathf.Abs(m.y) > 0.94f ? Vector3.right : Vector3.up).normalized;
                    Vector3 v = Vector3.Cross(m, u);
                    float phase = k * Tau / count + 2.3f * t;
                    Vector3 last = p;
                    Vector3 zero = Vector3.zero;
                    // Below detail 0.5 each band uses 6 segments instead of 10.
                    int steps = detail > 0.5f ? 10 : 6;
                    for (int i = 1; i <= steps; i++)
                    {
                        float f = (float)i / steps;
                        float sweep = phase + 3.74f * f + 0.37f * Mathf.Sin(5f * f + 15f * t + 3 * k);
                        Vector3 side = u * Mathf.Cos(sweep) + v * Mathf.Sin(sweep);
                        // The band length pulses between 0.4 and 1.0 of tail. The sideways offset
                        // peaks near f 0.65, where sin(0.77πf) is at its highest.
                        Vector3 point = p + tail * f * (0.7f + 0.3f * Mathf.Sin(9f * t + 3 * k)) +
                            side * (radius * Mathf.Sin(f * Mathf.PI * 0.77f) *
                                (0.83f + 0.24f * Mathf.Sin(7.7f * f + 7.3f * t + k)));
                        Vector3 bloom = Vector3.Cross(m, side) *
                            (radius * 0.64f * Mathf.Sin(Mathf.PI * f) * (1f - f * 0.54f));
                        Strip(last, point, zero, bloom, k % 3 == 0 ? amber : coalRed,
                            power * (1.71f - f), power * (1.45f - f), 0.34f);
                        last = point;
                        zero = bloom;
                    }
                }
            }

            /// <summary>
            /// Lightning from a to b that fades over t. The seed changes only seven times across t
            /// because (int)(t × 7) steps, so the bolt holds its shape and then jumps to a new one.
            /// Three side arcs branch off at 0.35, 0.52 and 0.69 of the way to points around b. The
            /// light energy falls linearly from 9 to 0.
            /// </summary>
            internal void Discharge(Vector3 a, Vector3 b, float t)
            {
                Clear();
                int seed = (int)(t * 7f) * 31;
                Arc(a, b, 0.076f, 2.4f * (1f - t), seed);
                for (int i = 0; i < 3; i++)
                    Arc(Vector3.Lerp(a, b, 0.35f + i * 0.17f), b + Around(i * 2.1f) * 0.36f, 0.025f, 1f - t, seed + i + 17);
                Core(b, 0.27f, 1f - t);
                Show(b, 9f * (1f - t));
            }

            /// <summary>
            /// Stream from a to b. The head, min(1, 1.7t), reaches b at about t 0.59, and 46
            /// trailing segments each sit 0.016 behind the previous one. After t 0.59 the whole
            /// stream slides back toward a by up to about 0.025. A width of sin(πt) makes it swell
            /// and vanish. With rain, the arch rises to 1.52 and 54 drops fall around b.
            /// </summary>
            internal void Cascade(Vector3 a, Vector3 b, float t, bool rain)
            {
                Vector3 Course(float u) { return Vector3.Lerp(a, b, u) + up * Mathf.Sin(Mathf.PI * u) * (rain ? 1.52f : 0.52f); }
                Clear();
                float head = Mathf.Min(1f, t * 1.7f);
                for (int i = 0; i < 46; i++)
                {
                    float u = Mathf.Clamp01(head - i * 0.016f - Mathf.Max(0f, t - 0.59f) * 0.06f);
                    Vector3 p = Course(u);
                    float width = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t)) * (1f - i / 46f);
                    Vector3 swirl = Around(i * 0.45f + t * 8f) * (0.23f * width);
                    Stem(p, Course(Mathf.Max(0f, u - 0.021f)), 0.11f * width, 0.096f * width, hue, 2f);
                    Shard(p + swirl, up * 0.15f, 0.032f * width, hot, 2f);
                }
                if (rain)
                    for (int i = 0; i < 54; i++)
                    {
                        // Repeat loops each drop from 0.28 below b to about 1.82 above it; Noise
                        // staggers their phases and places them.
                        float f = Mathf.Repeat(t * 2.4f + Noise(i), 1f);
                        Vector3 drop = b + Around(i * 2.4f) * (0.8f * Noise(i + 9)) + up * (2.1f * f - 0.28f);
                        Shard(drop, up * 0.26f, 0.013f, hot, 1.7f * Mathf.Sin(Mathf.PI * t));
                    }
                Core(Course(head), rain ? 0.15f : 0.31f, 1.6f);
                Show(Course(head), 6f);
            }

            /// <summary>
            /// Thirty-eight shards stretched 1.83 along dir behind p, growing wider apart and
            /// thinner with distance and spinning with t; every fourth one is hot.
            /// </summary>
            internal void Comet(Vector3 p, Vector3 dir, float t)
            {
                Clear();
                for (int i = 0; i < 38; i++)
                {
                    float f = i / 38f;
                    Vector3 s = p + dir * f * 1.83f + Around(i * 2.4f + t * 11f) * (0.29f * f);
                    Shard(s, dir * (0.67f - 0.41f * f), 0.12f * (1f - f), i % 4 == 0 ? hot : hue, 2f);
                }
                Core(p, 0.33f, 0.89f);
                Show(p, 5f);
            }

            /// <summary>
            /// One hundred and forty-eight particles on a flattened ellipse around p. Noise gives
            /// each a fixed radius of up to 2.43 × scale, and the angle term r × 2 offsets the
            /// particles by radius, so the cloud turns as a spiral. The y and z factors of 0.46 and
            /// 0.25 flatten it.
            /// </summary>
            internal void OrbitDust(Vector3 p, float t, float scale)
            {
                Clear();
                for (int i = 0; i < 148; i++)
                {
                    float r = Noise(i) * 2.43f * scale;
                    float angle = i * 2.0944f + r * 2f - t * 6f + Noise(i + 1) * 0.4f;
                    Vector3 s = p + new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r * 0.46f, Mathf.Sin(angle) * r * 0.25f);
                    Shard(s, up * (0.03f + 0.09f * Noise(i + 3)), 0.019f * scale, i % 3 == 0 ? hue : hot, 2f);
                }
                Core(p, 0.39f * scale, scale);
                Show(p, 5f * scale);
            }

            /// <summary>
            /// Thirty-six shards on a vertical circle in the x-y plane. Whole, they form a ring of
            /// radius 1.04 × scale that turns slowly. Broken, they fly outward at speeds set by
            /// Noise, rise and then fall as 0.53t − 1.5t², which peaks near t 0.18, and drift along
            /// z.
            /// </summary>
            internal void Facets(Vector3 p, float t, float scale, bool broken)
            {
                Clear();
                for (int i = 0; i < 36; i++)
                {
                    float angle = i * Tau / 36f + t * (broken ? 2f : 0.32f);
                    Vector3 d = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    Vector3 s = p + d * (broken ? 0.37f + t * (0.7f + Noise(i) * 1.3f) : 1.04f * scale);
                    if (broken)
                        s += up * (0.53f * t - 1.5f * t * t) + Vector3.forward * Mathf.Sin(i) * t;
                    Shard(s, d * (broken ? 0.43f : 0.12f), scale * (broken ? 0.098f : 0.028f), i % 3 == 0 ? hot : hue, 1.6f * scale);
                }
                Show(p, scale * 4f);
            }

            /// <summary>
            /// Ten cracks radiate from p. Each is five jittered segments whose length grows with t
            /// and size, and a shard rises at its end by t² × size.
            /// </summary>
            internal void Fissure(Vector3 p, float t, float size)
            {
                Clear();
                for (int i = 0; i < 10; i++)
                {
                    Vector3 last = p;
                    for (int j = 1; j <= 5; j++)
                    {
                        Vector3 next = p + Around(i * 0.628f + Noise(i * 5 + j) * 0.22f) * (0.2f * j * size * t);
                        Stem(last, next, 0.029f, 0.014f, hot, 2f);
                        last = next;
                    }
                    Shard(last + up * t * t * size, up * 0.47f, 0.064f, hue, 2f);
                }
                Core(p, 0.48f * t, 2f);
                Show(p, 7f * t);
            }

            /// <summary>
            /// Pair of wings at p scaled by k, with a faint beam from floor to 5 units above it. On
            /// each side, 17 feathers share one shoulder; f moves the tip from high and far out to
            /// low and near, and t adds a flap. Sparks rise from floor through Repeat, looping
            /// every 2 units.
            /// </summary>
            internal void Pinions(Vector3 p, Vector3 floor, float k, float t, Vector3 side)
            {
                Clear();
                Stem(floor, floor + up * 5f, 0.31f * k, 0.58f * k, hue, 0.27f * k, 0.07f);
                for (int wing = -1; wing <= 1; wing += 2)
                    for (int i = 0; i < 17; i++)
                    {
                        // F = i / 16 runs from 0 to 1 over the 17 feathers.
                        float f = i / 16f;
                        Vector3 shoulder = p + (side * wing * 0.58f + up * 0.42f) * k;
                        Vector3 tip = shoulder + k * (side * wing * (1.09f - 0.69f * f) +
                            up * (0.83f - 1.68f * f + 0.18f * Mathf.Sin(t * 9f + f)));
                        Vector3 elbow = Vector3.Lerp(shoulder, tip, 0.39f) + up * 0.14f * k;
                        Stem(p, shoulder, 0.028f * k, 0.045f * k, hue, 0.32f);
                        Stem(shoulder, elbow, 0f, 0.058f * k, hue, 1.5f);
                        Stem(elbow, tip, 0.058f * k, 0f, i % 3 == 0 ? hot : hue, 2f);
                        Thread(elbow, tip, 0.006f * k, hot, 2f);
                        Glow(tip, 0.11f * k, hue, 0.67f);
                        Shard(floor + Around(i * 2.4f + wing) * 0.69f + up * Mathf.Repeat(t * 3f + Noise(i) * 2f, 2f),
                            up * 0.09f, 0.013f, hot, k);
                    }
                Show(p, 2f * k);
            }

            /// <summary>
            /// Eleven vines grow outward and up from a ring of radius 0.37, with a length set by
            /// grow = sin(πt), so they extend and then retract. Each vine is 14 tapering dark green
            /// stems with a hue thread on its outer side, a leaf shard every third segment and a
            /// glow at its tip.
            /// </summary>
            internal void Vines(Vector3 p, float t)
            {
                Clear();
                float grow = Mathf.Sin(Mathf.PI * t);
                for (int i = 0; i < 11; i++)
                {
                    Vector3 outward = Around(i * Tau / 11f);
                    Vector3 last = p + outward * 0.37f;
                    for (int j = 1; j <= 14; j++)
                    {
                        float f = j / 14f;
                        Vector3 next = p + outward * (0.37f + f * grow * (0.59f + 0.24f * Mathf.Sin(f * 5f + t * 7f + i))) +
                            up * grow * f * (1.17f + Noise(i) * 0.61f) + Around(i + f * 5f + t * 5f) * (0.21f * f * grow);
                        Stem(last, next, 0.062f * grow * (1.08f - f), 0.062f * grow * (1f - f),
                            new Color(0.12f, 0.25f, 0.04f), 0.83f, 0.96f);
                        Thread(last + outward * 0.029f, next + outward * 0.029f, 0.008f * grow, hue, 2f);
                        if (j % 3 == 0)
                            Shard(next, outward * 0.15f * grow + up * 0.07f * grow, 0.03f * grow, hue, 1f);
                        last = next;
                    }
                    Glow(last, 0.14f * grow, hue, 1.8f);
                }
                Show(p, grow * 2f);
            }

            /// <summary>
            /// Multi-mote gathering that ends in a launch. Count motes leave points around start,
            /// staggered by 0.038 in t, each taking 0.34 to reach orb, after which it is no longer
            /// drawn. The ball grows until t 0.71; then release carries it from orb to target,
            /// eased by release². For count 4 the size is 0.087 + 0.156 = 0.243 from t 0.71 on.
            /// </summary>
            internal void Charge(Vector3 start, Vector3 orb, Vector3 target, int count, float t)
            {
                Clear();
                float release = Mathf.Clamp01((t - 0.71f) / 0.29f);
                Vector3 ball = Vector3.Lerp(orb, target, release * release) + up * 0.22f * Mathf.Sin(Mathf.PI * release);
                float size = 0.087f + 0.039f * count * Mathf.Clamp01(t / 0.71f);
                for (int i = 0; i < count; i++)
                {
                    float f = Mathf.Clamp01((t - 0.038f * i) / 0.34f);
                    // A mote that has reached the orb is dropped, so it merges into the ball.
                    if (f >= 1f) continue;
                    Vector3 mote = Vector3.Lerp(start + Around(i * 2.4f) * 0.49f, orb, f) +
                        up * Mathf.Sin(Mathf.PI * f) * (0.57f + Noise(i));
                    Shard(mote, up * 0.34f, 0.105f, hue, 3f);
                    Core(mote, 0.064f, 1f);
                    Stem(mote, mote + (start - mote) * 0.15f, 0.025f, 0f, hue, 1.3f);
                }
                for (int i = 0; i < 28; i++)
                {
                    Vector3 d = Around(i * 2.4f + t * 9f) + up * Mathf.Sin(i + t * 8f);
                    Shard(ball + d * size, d * 0.09f, 0.022f, hot, 1.8f);
                }
                // The trailing stem from orb to ball appears only once release has begun.
                if (release > 0f)
                    Stem(orb, ball, 0f, size * 0.46f, hue, 1.4f);
                Core(ball, size, 1.6f);
                Show(ball, 5f * size);
            }

            /// <summary>
            /// Wandering trail from 0.5 above a to b; seed fixes the extra height and the sideways
            /// curl. Its 18 stems each lag 0.013 in u and are clamped at 0, so at small t they
            /// bunch at the start.
            /// </summary>
            internal void Wisp(Vector3 a, Vector3 b, float t, int seed)
            {
                Vector3 At(float u)
                {
                    return Vector3.Lerp(a + up * 0.5f, b, u) + Mathf.Sin(Mathf.PI * u) *
                        (up * (0.74f + Noise(seed)) + Around(seed + u * 4f) * 0.41f);
                }
                Clear();
                for (int i = 0; i < 18; i++)
                {
                    float u = Mathf.Max(0f, t - i * 0.013f);
                    Stem(At(u), At(Mathf.Max(0f, u - 0.013f)), 0.063f * (1f - i / 18f), 0.06f * (1f - i / 18f), hue, 1.6f);
                }
                Core(At(t), 0.09f, 2f);
                Show(At(t), 0.55f);
            }

            /// <summary>
            /// Ground crack at p: five jagged threads of five segments each with a brown shard at
            /// their ends, all scaled by open = sin(πt), so the crack opens and closes again. Seed
            /// both rotates the cracks and offsets their joints.
            /// </summary>
            internal void Rift(Vector3 p, float t, int seed)
            {
                Clear();
                float open = Mathf.Sin(Mathf.PI * t);
                for (int i = 0; i < 5; i++)
                {
                    Vector3 d = Around(i * 1.257f + seed);
                    Vector3 last = p + up * 0.018f;
                    for (int j = 1; j <= 5; j++)
                    {
                        Vector3 next = p + up * 0.018f + d * (0.093f * j) + Around(seed + i + j) * 0.047f;
                        Thread(last, next, 0.016f * open, hue, 2f);
                        last = next;
                    }
                    Shard(last + up * open * (0.18f + Noise(seed + i) * 0.37f), d * 0.12f * open + up * 0.13f * open,
                        0.065f * open, new Color(0.39f, 0.13f, 0.06f), 0.82f);
                }
                Glow(p, 0.53f, hue, open);
                Show(p, 0.41f * open);
            }

            /// <summary>
            /// Status sign over p whose shape depends on the spell name. U rises through
            /// SmoothStep, so 1 − u lowers and shrinks the shapes as the sign settles, while k =
            /// sin(πt) swells and fades them. Rune places points on a ring that descends from 1.48
            /// to 0.06 above p.
            /// </summary>
            internal void BindSign(Vector3 p, string spell, float t)
            {
                Clear();
                float u = Mathf.SmoothStep(0f, 1f, t);
                float k = Mathf.Sin(Mathf.PI * t);
                Vector3 Rune(float angle) { return p + up * (0.06f + 1.42f * (1f - u)) + Around(angle) * (0.39f + 0.36f * k); }
                // Two counter-rotating rings of 28 four-thread diamonds whose radius shrinks from
                // 1.19 to 0.34 as u goes to 1; their tilt also flattens.
                if (spell == "Curse of Weakness")
                {
                    for (int side = -1; side <= 1; side += 2)
                        for (int i = 0; i < 28; i++)
                        {
                            float angle = i * Tau / 28f + side * t * 1.8f;
                            Vector3 c = p + up * (0.44f + side * (1f - u) * 0.34f * Mathf.Cos(angle)) +
                                Around(angle) * (0.34f + (1f - u) * 0.85f);
                            Vector3 along = Around(angle + Mathf.PI * 0.5f) * (0.045f + 0.11f * (1f - u));
                            Vector3 across = (i % 2 == 0 ? up : Around(angle)) * 0.043f;
                            Thread(c - along, c + across, 0.016f, hot, 1f);
                            Thread(c + across, c + along, 0.016f, hue, 1f);
                            Thread(c + along, c - across, 0.016f, hue, 1f);
                            Thread(c - across, c - along, 0.016f, hue, 1f);
                        }
                }
                else if (spell == "Mind Control")
                {
                    // A halo of nine shards descends from 2.2 to 1.0 above p, and each shard is
                    // tied by a thread to a point near chest height.
                    Vector3 halo = p + up * (1f + 1.2f * (1f - u));
                    for (int i = 0; i < 9; i++)
                    {
                        Vector3 d = Around(i * Tau / 9f + t * 2f);
                        Vector3 n = halo + d * (0.22f + 0.31f * (1f - u));
                        Shard(n, up * 0.41f + d * 0.12f, 0.065f, hot, 2f);
                        Glow(n, 0.13f, hue, 1.3f);
                        Thread(n, p + up * 0.43f + d * 0.27f, 0.012f, hue, 2f);
                    }
                }
                else
                {
                    // Five rune points, each joined by a thread to a point further around the same
                    // ring and given a core and a spike that rises with k.
                    for (int i = 0; i < 5; i++)
                    {
                        float angle = i * Tau / 5f + t * 3f;
                        Thread(Rune(angle), Rune(angle + 2.5132742f), 0.021f, hue, 2f);
                        Core(Rune(angle), 0.068f, 1.6f);
                        Stem(Rune(angle), Rune(angle) + up * 0.53f * k, 0.031f, 0f, hue, 1.3f);
                    }
                }
                Show(p + up * 0.5f, 2f * k);
            }

            /// <summary>
            /// Persistent markers driven by Time.time instead of a progress value, so they keep
            /// animating for as long as a caller keeps calling. Mark adds a ground ring, crown adds
            /// a floating circlet at height, and chains adds a belt of links. Show with energy 0
            /// leaves the light at zero intensity.
            /// </summary>
            internal void Insignia(Vector3 p, float height, bool mark, bool crown, bool chains)
            {
                Clear();
                float time = Time.time;
                Color gold = new Color(1f, 0.39f, 0.055f);
                Color violet = new Color(0.49f, 0.085f, 0.67f);
                if (mark)
                {
                    Vector3 ring = p + up * 0.053f;
                    // Thirty-six short threads form the ring, and every sixth edge also gets an
                    // outward shard and a long chord across it.
                    for (int i = 0; i < 36; i++)
                    {
                        float angle = time + i * Tau / 36f;
                        Vector3 edge = ring + Around(angle) * 0.39f;
                        Thread(edge, ring + Around(angle + 0.17453294f) * 0.39f, 0.009f, hue, 2f);
                        if (i % 6 == 0)
                        {
                            Shard(edge, Around(angle) * 0.15f, 0.026f, hot, 1.6f);
                            Thread(edge, ring + Around(angle + 2.0943952f) * 0.39f, 0.006f, hue, 1f);
                        }
                    }
                }
                if (crown)
                {
                    // The circlet bobs by 0.022 at 4 radians per second of game time.
                    Vector3 brow = p + up * (height + 0.035f + 0.022f * Mathf.Sin(time * 4f));
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 d = Around(i * Tau / 8f + time * 0.44f);
                        Vector3 point = brow + d * 0.21f;
                        Thread(point, brow + Around((i + 1) * Tau / 8f + time * 0.44f) * 0.21f, 0.018f, gold, 2f);
                        Shard(point + up * 0.055f, up * 0.17f + d * 0.048f, 0.036f, hue, 2f);
                        Glow(point + up * 0.13f, 0.042f, hot, 1.6f);
                        if (i % 3 == 0)
                            Thread(point, p + d * 0.26f + up * height * 0.49f, 0.005f, hue, 1f);
                    }
                }
                if (chains)
                {
                    // Twenty-four links, each a hexagon of six threads in its own along-across
                    // plane; across alternates between upright and outward, and s == 1 marks one
                    // hot thread per link.
                    for (int i = 0; i < 24; i++)
                    {
                        float angle = i * Tau / 24f;
                        Vector3 n = Around(angle);
                        Vector3 link = p + n * 0.32f + up * (0.35f + 0.13f * Mathf.Sin(2f * angle));
                        Vector3 along = (Around(angle + Mathf.PI * 0.5f) + up * 0.79f * Mathf.Cos(2f * angle)) * 0.058f;
                        Vector3 across = (i % 2 == 0 ? up : n) * 0.027f;
                        for (int s = 0; s < 6; s++)
                        {
                            float turn = s * Tau / 6f;
                            Thread(link + along * Mathf.Cos(turn) + across * Mathf.Sin(turn),
                                link + along * Mathf.Cos(turn + 1.0471976f) + across * Mathf.Sin(turn + 1.0471976f),
                                0.017f, s == 1 ? hot : violet, 1.6f);
                        }
                    }
                }
                Show(p, 0f);
            }

            /// <summary>
            /// Ground portal of three rings with 96 segments each, each ring 13 percent smaller
            /// than the last. Ring 1 is thicker, spins the other way and drops two of every eight
            /// segments; ring 2 is hot. Without warning, 24 motes rise up to radius height and
            /// loop, and warning also dims the center glow from 0.73 to 0.21.
            /// </summary>
            internal void Gate(Vector3 center, float radius, float time, bool warning)
            {
                Clear();
                Vector3 floor = center + up * 0.045f;
                for (int ring = 0; ring < 3; ring++)
                {
                    float r = radius * (1f - ring * 0.13f);
                    float spin = time * (ring == 1 ? -1.6f : 0.78f);
                    for (int i = 0; i < 96; i++)
                    {
                        float angle = spin + i * Tau / 96f;
                        if (ring == 1 && i % 8 < 2) continue;
                        float w = ring == 1 ? 0.024f : 0.013f;
                        Stem(floor + Around(angle) * r, floor + Around(angle + 0.06544985f) * r, w, w,
                            ring == 2 ? hot : hue, 1.7f);
                        if (ring == 0 && i % 8 == 0)
                            Shard(floor + Around(angle) * r, Around(angle) * 0.17f, 0.043f, hot, 2f);
                    }
                }
                if (!warning)
                    for (int i = 0; i < 24; i++)
                    {
                        float angle = i * 2.4f + time;
                        float rise = Mathf.Repeat(time * 0.65f + i * 0.38f, 1f);
                        Vector3 mote = floor + Around(angle) * radius * (0.72f + 0.19f * Mathf.Sin(i)) + up * rise * radius;
                        Shard(mote, up * 0.11f, 0.016f, hue, Mathf.Sin(Mathf.PI * rise) * 2f);
                    }
                Glow(floor, radius * 0.84f, hue, warning ? 0.21f : 0.73f);
                Show(floor, 3f * radius);
            }

            /// <summary>
            /// Explosion whose flash falls as exp(−8t), about 0.14 at t 0.25, while the core grows
            /// quickly toward 1.47 and rises 1.8 per unit of t. Thirty shards burst outward during
            /// the first third of t (f = min(1, 3t)), each with its own reach from Noise.
            /// </summary>
            internal void Blast(Vector3 p, float t)
            {
                Clear();
                float flash = Mathf.Exp(-8f * t);
                float size = 0.34f + 1.13f * (1f - Mathf.Exp(-24f * t));
                Core(p + up * (0.38f + t * 1.8f), size, flash * 1.8f);
                for (int i = 0; i < 30; i++)
                {
                    float angle = i * 2.4f;
                    float f = Mathf.Min(1f, t * 3f);
                    float reach = (1f - Mathf.Pow(1f - f, 2f)) * (1.1f + 2f * Noise(i));
                    Vector3 s = p + Around(angle) * reach + up * (0.16f + Mathf.Sin(f * Mathf.PI) * (0.34f + Noise(i + 7)));
                    Shard(s, Around(angle) * 0.25f, 0.024f, hot, 2f * (1f - f));
                }
                Show(p, flash * 16f);
            }

            /// <summary>
            /// Gathering frame for the three bespoke sources; any other source, or any cast at zero
            /// detail, falls back to Charge. Body fades in over t 0 to 0.8 and wane over 0.67 to 1.
            /// The final hot glow grows with wane, so every branch ends on a bright flare.
            /// </summary>
            internal void Gather(Vector3 origin, Vector3 offhand, float t)
            {
                if (!companyCaster || detail <= 0f) { Charge(origin, t); return; }
                Aim(origin);
                Clear();
                float body = Window(0f, 0.8f, t), wane = Window(0.67f, 1f, t);
                // The focus drifts from 0.027 to 0.06 along the axis as body grows.
                Vector3 focus = origin + axis * (0.027f + 0.033f * body);
                if (archmage)
                {
                    Vector3 tilt = (top + 0.24f * axis * Mathf.Sin(Mathf.PI * t)).normalized;
                    Sidereal(focus, right, tilt, 0.044f + 0.182f * body, -1.6f + t * 1.68f, body, true);
                    Crescent(focus, axis, tilt, 4f * t, Mathf.PI * 1.5f, 0.071f + 0.09f * body, 0.01f, lapis, body * 1.48f);
                    Glow(focus, 0.19f, lapis, body * 0.73f);
                    Glow(focus, 0.078f, ivoryLight, body * 1.4f);
                }
                else if (flameBearer)
                {
                    // The fire cup travels from offhand to focus between t 0.12 and 0.79, arching
                    // up to 0.13 halfway.
                    float cup = Window(0.12f, 0.79f, t);
                    Vector3 fireCup = Vector3.Lerp(offhand, focus, cup) + up * (Mathf.Sin(Mathf.PI * cup) * 0.13f);
                    Glow(offhand, 0.178f, coalRed, Mathf.Sin(Mathf.PI * t) * 0.74f);
                    Glow(fireCup, 0.156f, amber, body * (1f - 0.6f * wane));
                    Kindle(fireCup, up * (0.274f + 0.082f * body) - axis * 0.054f, t, body, 0.121f, 6);
                    Glow(focus, 0.114f, hue, body * 1.45f);
                    for (int k = 0; k < 10; k++)
                    {
                        float f = Mathf.Repeat(t * 1.42f + Noise(k), 1f);
                        Vector3 s = Vector3.Lerp(offhand, focus, cup) + Around(k * 2.4f + f) *
                            (0.086f + 0.046f * f) + up * (0.026f + 0.26f * f);
                        Shard(s, up * 0.048f, 0.009f, amber, 1.7f * body * Mathf.Sin(Mathf.PI * f));
                    }
                }
                else
                {
                    // Six prisms at sixty-degree steps unfurl one after another, each window
                    // starting 0.047 later, and wane pulls them back in at the end.
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 outward = Radial(i * Mathf.PI / 3f + 0.81f * t);
                        float on = Window(0.04f + 0.047f * i, 0.54f + 0.043f * i, t);
                        Vector3 foot = focus + outward * (0.12f + 0.084f * on - 0.184f * wane) - axis * 0.061f;
                        Prism(foot, (axis * 0.226f + outward * 0.082f * (1 - wane)) * on,
                            0.024f * on, axis + up, on * 1.35f);
                    }
                    Crescent(focus, right, top, -2.18f * t, 5.82f, 0.178f * (1f - 0.77f * wane), 0.007f,
                        glacier, body, 24);
                    Glow(focus, 0.135f, hue, body * 0.7f);
                }
                Glow(focus, 0.076f + 0.035f * wane, hot, 1.88f * wane);
                Show(focus, 1.47f * body);
            }

            /// <summary>
            /// Draws the flight of the three bespoke sources and returns true. For anyone else it
            /// returns false, so Fly goes on to SignatureFlight and then to the generic shapes.
            /// Each source gets its own head, then all three share trailing strands and sparks that
            /// lag behind along Path.
            /// </summary>
            private bool InFlight(float t)
            {
                if (!companyCaster || detail <= 0f)
                    return false;
                Vector3 head = Path(t);
                if (winter)
                {
                    Prism(head - axis * 0.38f, axis * 0.71f, 0.094f, Vector3.up, 1.38f);
                    for (int i = 0; i < 5; i++)
                    {
                        float s = i * Tau / 5f + 2.7f * t;
                        Vector3 b = Radial(s);
                        Vector3 spear = head + b * (0.12f - 0.055f * t) - axis * (0.29f - 0.09f * t);
                        Prism(spear, axis * 0.218f - b * 0.034f, 0.026f, b, 1.21f);
                        Stem(spear, head - axis * 0.49f + b * 0.121f, 0.008f, 0f, glacier, 0.95f, 0.38f);
                    }
                    Glow(head, 0.15f, glacier, 0.67f);
                }
                else if (flameBearer)
                {
                    Kindle(head, -axis * 0.82f + up * 0.226f, t, 1.16f, 0.182f, detail > 0.46f ? 9 : 5);
                    Glow(head, 0.38f, hue, 0.46f);
                    Glow(head, 0.148f, amber, 2.34f);
                    Glow(head + axis * 0.061f, 0.073f, ivoryLight, 1.43f);
                }
                else
                {
                    Vector3 across = (right + axis * 0.62f), sweep = across.normalized;
                    Sidereal(head, sweep, top, 0.155f, -3.5f * t, 1.38f, false);
                    Crescent(head, axis, top, t * 5f, 5.2f, 0.19f, 0.01f, lapis, 1.65f, 20);
                    Glow(head, 0.27f, lapis, 0.79f);
                    Glow(head, 0.096f, ivoryLight, 2.05f);
                    Shard(head, axis * 0.41f, 0.049f, lapis, 1.7f);
                    Shard(head, up * 0.32f, 0.022f, ivoryLight, 1.9f);
                }
                bool burn = flameBearer;
                int strands = detail > 0.5f ? 3 : 2;
                for (int strand = 0; strand < strands; strand++)
                {
                    Vector3 last = head, zero = Vector3.zero;
                    Color color = archmage ? (strand == 1 ? lapis : amber) : (winter ?
                        (strand == 1 ? glacier : frostBlue) : (strand == 1 ? amber : coalRed));
                    for (int i = 1; i <= 18; i++)
                    {
                        // D lags 0.73 f behind t along the path, so points near the tail stay at
                        // the start early on, and Window(0, 0.1, d) keeps them from spreading
                        // until they move.
                        float f = (float)i / 18f, d = Mathf.Clamp01(t - f * 0.73f),
                            sweep = strand * Tau / strands + f * (winter ? 1.6f : 6.4f) + 3.9f * t;
                        float reach = (winter ? 0.056f : (archmage ? 0.105f : 0.144f)) * Mathf.Sin(f * Mathf.PI) *
                            Window(0f, 0.1f, d);
                        Vector3 side = Radial(sweep);
                        Vector3 point = Path(d) + side * reach + (burn ? up * (0.138f * Mathf.Sin(f * Mathf.PI)) : Vector3.zero);
                        Vector3 streamer = (side + 0.31f * top) * ((burn ? 0.051f : 0.022f) * (1f - f));
                        Strip(last, point, zero, streamer, color, 1.71f * (1f - f), 1.7f * (1f - f));
                        // Frost strands get no ivory core line; for the others only strand 0 gets
                        // one.
                        if (!winter && strand == 0)
                            Stem(last, point, 0.012f * (1f - f), 0.011f * (1f - f), ivoryLight, 1.83f * (1f - f), 0.38f);
                        last = point;
                        zero = streamer;
                    }
                }
                // Fewer sparks below detail 0.44. Each spark loops through Repeat and trails
                // behind the head by up to 0.73 in t.
                for (int i = 0; i < (detail > 0.44f ? 16 : 6); i++)
                {
                    float f = Mathf.Repeat(t * 0.7f + Noise(i * 4), 1f), d = Mathf.Clamp01(t - 0.73f * f);
                    Vector3 p = Path(d) + Radial(i * 2.22f + t) * (0.071f + 0.178f * f);
                    Vector3 lift = burn ? up : axis;
                    Shard(p, lift * (0.029f + 0.09f * f), 0.015f * (1f - f), i % 3 == 0 ? hot : hue, 1.82f);
                }
                Show(head, 1.91f);
                return true;
            }

            /// <summary>
            /// Wind-up before a melee drive. It stores focus in pullback for Drive, so it has to
            /// run before Drive, and re-aims from focus toward to. The mount source draws two short
            /// amber lines with glowing ends beside the focus; every other source draws two
            /// counter-spinning crescents.
            /// </summary>
            internal void DrawBack(Vector3 focus, float t)
            {
                pullback = focus;
                Aim(focus);
                Clear();
                float on = Window(0.08f, 0.96f, t);
                if (mount)
                {
                    Vector3 saddle = focus - axis * 0.212f;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 ear = saddle + right * side * 0.173f;
                        Vector3 head = ear + axis * 0.322f + up * 0.056f;
                        Stem(ear, head, 0.017f * on, 0f, amber, on);
                        Glow(head, 0.1f, ivoryLight, 0.61f * on);
                    }
                }
                else
                {
                    Crescent(focus, right, top, t * 5.1f, 4.92f, 0.087f, 0.015f * on, amber, on * 1.67f);
                    Crescent(focus - axis * 0.042f, right, top, -t * 4.5f, 4.56f, 0.113f, 0.009f * on, coalRed, on * 1.41f);
                    Glow(focus, 0.17f, amber, 0.43f * on);
                }
                Show(focus, 0.72f * on);
            }

            /// <summary>
            /// Thrust after DrawBack, drawn between focus and the stored pullback using the frame
            /// left by the last Aim. Its strength, black = sin(2.7646t), peaks near t 0.57 and is
            /// still about 0.37 at t 1.
            /// </summary>
            internal void Drive(Vector3 focus, float t)
            {
                Clear();
                float black = Mathf.Sin(2.7646017f * t);
                if (mount)
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 front = focus + right * side * 0.186f - up * 0.041f;
                        Vector3 tail = front;
                        for (int i = 1; i <= 12; i++)
                        {
                            float u = i / 12f;
                            Vector3 next = Vector3.Lerp(front, pullback - axis * 0.24f + right * side * 0.212f, u) -
                                up * (Mathf.Sin(Mathf.PI * u) * 0.078f);
                            Stem(tail, next, 0.018f * (1f - u), 0.016f * (1f - u), i < 7 ? ivoryLight : amber,
                                1.55f * black);
                            tail = next;
                        }
                    }
                else
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 tier = up * 0.057f * side;
                        Vector3 point = focus, zero = Vector3.zero;
                        for (int i = 1; i <= 15; i++)
                        {
                            float f = i / 15f;
                            Vector3 next = Vector3.Lerp(focus, pullback, f) +
                                right * (Mathf.Sin(Mathf.PI * f) * 0.132f) + tier * Mathf.Sin(Mathf.PI * f);
                            Vector3 lift = tier * Mathf.Sin(f * Mathf.PI);
                            Strip(point, next, zero, lift, side == 1 ? brass : coalRed, 1.69f * black, 1.53f * black);
                            Stem(point, next, 0.008f * (1f - f), 0.006f * (1f - f), ivoryLight, 0.97f * black);
                            point = next;
                            zero = lift;
                        }
                    }
                    Glow(focus, 0.142f, amber, 0.69f * black);
                }
                Show(focus, 0.7f * black);
            }

            /// <summary>
            /// Lands at point as an impact arriving from approach. To is moved first so that Aim
            /// builds the axis along approach, then Print starts the landing.
            /// </summary>
            internal void Meet(Vector3 point, Vector3 approach)
            {
                to = point;
                Aim(point - approach);
                Print();
            }

            /// <summary>
            /// Switches the cast to its landed phase as an accent. The light stays on only for
            /// Royal impact, and Impact(0) draws the first frame before Tick continues from age 0.
            /// </summary>
            internal void Print()
            {
                landed = true; age = 0; accentOnly = true;
                if (light != null && kind != "Royal impact") light.enabled = false;
                Impact(0f);
            }

            /// <summary>
            /// Two leafy branches around p that start at angle turn and curl in opposite directions
            /// in 13 steps of 0.198 radians, about 2.6 radians per side. Every second step adds a
            /// pair of leaf shards.
            /// </summary>
            private void Laurel(Vector3 p, float radius, float inkPower, float turn)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 last = Around(turn) * radius + p;
                    for (int i = 1; i <= 13; i++)
                    {
                        float theta = turn + side * i * 0.198f;
                        Vector3 s = Around(theta);
                        Vector3 leaf = p + s * radius;
                        Stem(last, leaf, 0.008f, 0.007f, amber, inkPower);
                        if (i % 2 == 0)
                        {
                            Vector3 q = Around(theta + side * 0.24f) * radius + p;
                            Shard(Vector3.Lerp(leaf, q, 0.61f) + s * 0.026f, q - leaf + s * 0.074f,
                                0.019f, ivoryLight, inkPower);
                            Shard(Vector3.Lerp(leaf, q, 0.63f) - s * 0.02f, q - leaf - s * 0.054f,
                                0.015f, brass, inkPower);
                        }
                        last = leaf;
                    }
                }
            }

            // The hand-signs, etched at the caster. Returns false where it is not one of them so
            // the element still plays.
            private bool Etch(float t)
            {
                // A = (1 − t)² fades out and b = 1 − a eases in; at t 0.5, a is 0.25 and b is
                // 0.75. Every handled kind draws its own frame, calls Show and returns true, so
                // Impact skips everything else.
                float a = (1f - t) * (1f - t), b = 1f - a;
                if (kind == "Arrival")
                {
                    // Arrival uses world axes, so the sign lies flat whatever the aim. Bow grows
                    // it early and home fades it from t 0.19 on.
                    Vector3 ward = Vector3.right, forward = Vector3.forward;
                    float bow = Window(0.005f, 0.38f, t), home = 1f - Window(0.19f, 0.98f, t);
                    float appear = 0.212f + 0.196f * bow, body = Mathf.Sin(Mathf.PI * t);
                    if (archmage)
                        Sidereal(to, ward, forward, appear, 1.22f * b, 0.89f * home, true);
                    else if (royal)
                        Laurel(to, appear * 0.875f, 1.15f * home, -0.33f);
                    else if (mount)
                        foreach (int side in new[] { -1, 1 })
                        {
                            Vector3 seal = to + right * (0.185f * side);
                            Crescent(seal, right, axis, side > 0 ? -0.83f : 2.31f, 2.03f,
                                0.11f + 0.221f * b, 0.035f * a, amber, 0.94f * home);
                        }
                    else
                        for (int i = 0; i < 3; i++)
                            Crescent(to, ward, forward, b * 1.1f + i * Tau / 3f, 1.92f, appear, 0.032f * a,
                                hue, 1.14f * home);
                    // Motes take their style from the source flags; a mount scatters 15 and
                    // everyone else 9.
                    for (int i = 0; i < (mount ? 15 : 9); i++)
                    {
                        Vector3 m = Around(i * 2.4f + 0.67f * b);
                        float q = Noise(i + 26);
                        Vector3 p = to + m * (appear * (0.811f + q * 0.19f)) + up * (body * (0.093f + 0.206f * q));
                        if (winter)
                            Prism(p, (up + 0.44f * m) * (0.037f + 0.094f * a), 0.024f * home, ward, 1.24f * home);
                        else if (flameBearer)
                        {
                            if (i % 2 == 0)
                                Kindle(p, (up + m * 0.386f) * (0.068f + 0.114f * q), t + i, 0.79f * home, 0.063f, 2);
                            Shard(p + up * 0.053f, (up * 0.039f + m * 0.025f) * home, 0.015f, amber, 1.32f * home);
                        }
                        else if (mount)
                        {
                            if (i % 3 == 0)
                                Glow(p, 0.087f + 0.091f * b, new Color(0.43f, 0.29f, 0.11f), 0.38f * home);
                            Shard(p, (m + 0.5f * up) * 0.058f * home, 0.014f, brass, 0.68f * home);
                        }
                        else
                            Shard(p, up * (0.146f - 0.065f * bow), 0.014f, archmage && i % 2 == 0 ? lapis : amber, 1.04f * home);
                    }
                    Show(to, 0f);
                    return true;
                }
                // Dust puffs around to. A stamp is larger, with nine puffs and a brass ring; a
                // sole has five. Each puff has its own progress q and loses its shard once q
                // reaches 1.
                if (kind == "Sole" || kind == "Stamp")
                {
                    bool stamp = kind == "Stamp";
                    int count = stamp ? 9 : 5;
                    Color gray = new Color(0.31f, 0.22f, 0.13f);
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 m = Around(2.4f * i);
                        float q = Mathf.Clamp01(t * (1.1f + 0.43f * Noise(i + 6)));
                        Vector3 p = to + m * ((0.052f + 0.115f * b) * (stamp ? 1.38f : 0.87f)) -
                            axis * (0.085f * b) + up * ((0.029f + 0.105f * Noise(i + 73)) * Mathf.Sin(Mathf.PI * q));
                        if (i < 3) Glow(p, 0.034f + 0.105f * b, gray, (stamp ? 0.36f : 0.19f) * a);
                        if (q < 1) Shard(p, Vector3.Lerp(up, m, q) * 0.022f, 0.008f, gray, 0.76f * a);
                    }
                    if (stamp)
                        Crescent(to, Vector3.right, Vector3.forward, t, 5.7f, 0.074f + 0.266f * b, 0.012f,
                            brass, 0.61f * a);
                    Show(to, 0f);
                    return true;
                }
                // Eleven sparks trail along the axis from to, spread sideways by Noise, with the
                // first five glowing.
                if (kind == "Skid")
                {
                    for (int i = 0; i < 11; i++)
                    {
                        float seed = Noise(77 + i), reveal = Mathf.Clamp01(t * (1.28f + 0.177f * seed));
                        Vector3 p = to + axis * (0.75f * seed * reveal) - right * ((Noise(5 + i) - 0.5f) * 0.32f) +
                            up * (0.083f * Mathf.Sin(reveal * Mathf.PI));
                        if (i < 5) Glow(p, 0.036f + b * 0.124f, hue, 0.27f * a);
                        Shard(p, axis * (0.037f + 0.077f * a) - up * 0.009f, 0.014f * a, ivoryLight, 0.81f * a);
                    }
                    Show(to, 0f);
                    return true;
                }
                // The face sweeps from 0.69 behind to to 0.09 ahead of it by t 0.49, with two arcs
                // and twelve sparks that spread as b grows.
                if (kind == "Warden flank")
                {
                    Vector3 face = to - axis * (0.69f - 0.78f * Window(0f, 0.49f, t));
                    for (int ring = 0; ring < 2; ring++)
                    {
                        float reach = 0.22f + 0.24f * b + ring * 0.09f;
                        Crescent(face, axis, right, -1.135f, 2.27f, reach,
                            0.038f * a, ring == 0 ? amber : ivoryLight, 1.48f * (1f - t));
                    }
                    for (int i = 0; i < 12; i++)
                    {
                        float along = Noise(i + 18), progress = Mathf.Clamp01(t * (1.09f + 0.31f * along));
                        Vector3 radius = axis * (0.08f + 0.3f * along) + right * ((Noise(i + 4) - 0.5f) * 0.76f);
                        Vector3 m = to + radius * b + up * (Mathf.Sin(Mathf.PI * progress) * 0.31f + 0.067f * a);
                        if (i % 3 == 0) Glow(m, 0.038f + 0.105f * b, brass, 0.47f * a);
                        Shard(m, (radius + up * (0.6f - progress)) * 0.146f, 0.017f * a,
                            i % 2 == 0 ? ivoryLight : brass, 1.43f * a);
                    }
                    Show(to, 0f);
                    return true;
                }
                // Four arcs at quarter turns with paired shards at their ends. The seal sinks as a
                // shrinks and widens between t 0.01 and 0.31.
                if (kind == "Warden seal")
                {
                    float r = 0.264f + 0.142f * Window(0.01f, 0.31f, t);
                    Vector3 q = to + up * (0.107f * a);
                    for (int i = 0; i < 4; i++)
                    {
                        float angle = i * Mathf.PI * 0.5f;
                        Crescent(q, Vector3.right, Vector3.forward, angle + 0.16f + 0.24f * a, 1.25f, r, 0.032f,
                            amber, 1.76f * (1f - t));
                        Vector3 d = Around(angle + 0.24f * a);
                        Shard(q + d * r, d * (0.134f + 0.086f * a), 0.044f, ivoryLight, 1.41f * (1f - t));
                        Shard(q + d * r, d * 0.11f, 0.021f, hue, 1.68f * (1f - t));
                    }
                    Glow(to + up * 0.107f * a, 0.31f, hue, 0.44f * a);
                    Show(to, 0f);
                    return true;
                }
                // Royal gets a laurel; every other source, not only the archmage, gets the astral
                // wheel with a lapis spike.
                if (kind == "Court seal")
                {
                    Vector3 seat = to + up * (0.11f * a);
                    float ground = Window(0f, 0.28f, t);
                    if (royal)
                        Laurel(seat, 0.279f + 0.109f * ground, 1.98f * (1f - t), -0.76f);
                    else
                    {
                        Sidereal(seat, Vector3.right, Vector3.forward, 0.24f + 0.144f * ground,
                            0.55f * a, 1.56f * (1f - t), true);
                        Shard(seat + up * 0.094f, up * (0.18f + 0.16f * a), 0.034f, lapis,
                            1.96f * (1f - t));
                    }
                    Show(to, 0f);
                    return true;
                }
                // Royal draws crescents sweeping across the axis on both sides; others draw two
                // arcs beside to. Both add 14 shards that drop by 0.253 t² and a fading amber
                // glow. This is the only etched kind whose Show energy is not zero, which matches
                // Print keeping the light on for it.
                if (kind == "Royal impact")
                {
                    if (royal)
                    {
                        foreach (float side in new[] { -1f, 1f })
                        {
                            Vector3 seat = to + axis * (0.046f + 0.075f * b);
                            Crescent(seat, right, top, side * Mathf.PI * 0.5f + b * 1.5f, 2.62f,
                                0.112f + 0.323f * b, 0.046f * a, amber, 1.66f * (1f - t));
                            Crescent(seat - axis * 0.026f, right, top, side * Mathf.PI * 0.5f + b, 2.24f,
                                0.12f + 0.343f * b, 0.029f * a, coalRed, 1.6f * (1f - t));
                        }
                    }
                    else
                    {
                        foreach (float side in new[] { -1f, 1f })
                        {
                            Vector3 lap = to + right * (side * 0.14f);
                            Crescent(lap, axis, top, -1.38f + b * 0.96f, 2.77f,
                                0.094f + 0.33f * b, 0.027f * a, ivoryLight, 1.49f * (1f - t));
                        }
                    }
                    for (int i = 0; i < 14; i++)
                    {
                        Vector3 m = Radial(i * 2.4f) + axis * Noise(i * 8 + 4) * 0.64f;
                        Vector3 p = to + m * (0.042f + (0.23f + 0.19f * Noise(i + 5)) * b) -
                            up * (0.253f * t * t);
                        Shard(p, (m - up * 0.31f * t) * (0.084f + 0.066f * a), 0.018f * a,
                            i % 3 == 1 ? amber : ivoryLight, 1.91f * (1f - t));
                    }
                    Glow(to, 0.186f + 0.193f * b, amber, 0.87f * a);
                    Show(to, 1.58f * a);
                    return true;
                }
                // Ten motes rise from to, styled per source.
                if (kind == "Farewell")
                {
                    for (int i = 0; i < 10; i++)
                    {
                        Vector3 m = Around(i * 2.41f + 0.67f * b);
                        Vector3 p = to + m * (0.08f + 0.218f * b) + up * (t * (0.36f + 0.31f * Noise(i + 8)));
                        if (winter) Prism(p, up * 0.094f - m * 0.057f, 0.021f, Vector3.right, 1.36f * a);
                        else if (flameBearer) Glow(p, 0.097f, hue, 1.31f * a);
                        else
                            Shard(p, (up - m * 0.4f) * 0.087f, 0.014f, i % 2 == 0 && archmage ? lapis : amber,
                                1.36f * (1f - t));
                    }
                    Show(to, 0f);
                    return true;
                }
                // Any other kind falls through to Resonate, SignatureHit and the generic impact.
                return false;
            }

            /// <summary>
            /// Impact for the three bespoke sources, replacing all generic layers. K = 1 − t fades
            /// and part = 1 − k² expands; at t 0.5, k is 0.5 and part 0.75. It returns false for
            /// other sources or at zero detail.
            /// </summary>
            private bool Resonate(float t)
            {
                if (!companyCaster || detail <= 0)
                    return false;
                float k = 1 - t, k2 = k * k, part = 1 - k2;
                if (archmage)
                {
                    Sidereal(to - axis * 0.046f, right, top, 0.108f + 0.279f * part, -0.88f * part,
                        1.68f * k, true);
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 m = Radial(i * Tau / 5f + 0.14f);
                        Vector3 p = to + m * (0.063f + 0.426f * part) - axis * (0.04f + 0.12f * part);
                        Shard(p, m * (0.28f * k), 0.019f, ivoryLight, 1.61f * k);
                        Shard(p, axis * (0.18f * k), 0.011f, lapis, 1.9f * k);
                    }
                    Glow(to, 0.29f, lapis, 0.9f * k * k);
                }
                else if (winter)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        float w = Noise(i + 17);
                        Vector3 m = Radial(i * 2.41f) - axis * (0.55f * w);
                        Vector3 p = to + m * (0.19f * part + 0.08f) - up * 0.17f * t * t;
                        Prism(p, m * (0.076f + 0.22f * w) * (0.6f + 0.4f * k), 0.051f * k, axis, 1.65f * k);
                        if (i % 2 == 0) Glow(p, 0.155f, hue, 0.49f * k * k);
                    }
                    Crescent(to, right, top, -part, 5.91f, 0.068f + 0.361f * part, 0.017f * k,
                        glacier, 0.83f * k, 20);
                }
                else
                {
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 radius = Around(i * 2.4f), root = to + radius * (part * 0.121f) + up * (0.226f * t);
                        Kindle(root, (radius * 0.186f + up * 0.418f) * (0.48f + 0.52f * part), t + i, k, 0.154f, 3);
                    }
                    for (int i = 0; i < 14; i++)
                    {
                        Vector3 m = Radial(i * 2.49f) - axis * Noise(i) * 0.38f;
                        Vector3 p = to + m * ((0.151f + 0.239f * Noise(i + 8)) * part) + up * (0.24f * t);
                        Shard(p, (m + up * 0.35f) * (0.092f * k), 0.013f, i % 3 != 1 ? amber : coalRed, 1.9f * k);
                    }
                    Glow(to, 0.42f, hue, 0.73f * k);
                }
                Glow(to, 0.224f + 0.126f * part, hot, 1.51f * k * k);
                Show(to, 2.18f * k * k);
                return true;
            }

            /// <summary>
            /// Point at u along the straight from-to line plus a curve chosen by source. Every
            /// offset is scaled by bow = sin(πu), so all curves meet the line at both ends, and
            /// unknown sources follow the line itself. Sign alternates with strand parity, so
            /// paired strands mirror each other.
            /// </summary>
            private Vector3 ThreadPoint(float u, int strand)
            {
                float bow = Mathf.Sin(Mathf.PI * u);
                float sign = strand % 2 == 0 ? 1 : -1;
                Vector3 axisPoint = Vector3.Lerp(from, to, u);
                switch (sourceName)
                {
                    case "Astral Weaver":
                        return axisPoint + bow * (up * 0.13f + Radial(u * Tau * 1.4f + strand * Mathf.PI) * 0.19f);
                    case "Astral Oracle":
                        return axisPoint + up * (0.52f * bow);
                    case "Celestial Luminary":
                        return axisPoint + bow * (up * 0.24f + right * sign * 0.26f);
                    case "Solara, the Ascendant":
                        return axisPoint + up * (0.89f * bow) + right * (strand - 1) * 0.21f * bow;
                    case "Hive Seer":
                        return axisPoint + bow * (Radial(strand * Tau / 3f + u * 2f) * 0.18f +
                            up * (0.09f * Mathf.Sin(12f * u + strand)));
                    case "Rift Marauder":
                        return axisPoint + right * (0.34f * Mathf.Sin(Tau * u) * bow) + up * (0.08f * bow);
                    case "Void Hunter":
                        return axisPoint + bow * right * (strand - 1) * 0.085f;
                    case "Dusk Owl":
                        return axisPoint + bow * (right * 0.23f + up * 0.38f);
                    case "Mist":
                        return axisPoint + bow * (up * 0.13f + Radial(strand * Tau / 3f + u * 3f) * 0.18f);
                    case "Triage":
                        return axisPoint + up * 0.35f * bow + right * sign * 0.12f * bow;
                    default:
                        return axisPoint;
                }
            }

            private bool SignatureFlight(float t)
            {
                // The strand count comes from the source; zero means it has no signature flight.
                int threads = sourceName switch
                {
                    "Astral Weaver" or "Celestial Luminary" or "Triage" => 2,
                    "Hive Seer" or "Solara, the Ascendant" or "Void Hunter" or "Mist" => 3,
                    "Dusk Owl" or "Rift Marauder" or "Astral Oracle" => 1,
                    _ => 0
                };
                // Returning false lets Fly go on to the generic projectile.
                if (threads == 0) return false;
                // Two sources ease their progress, one out with 1 − (1 − t)^1.6 and one in with
                // t²; at t 0.5 these give about 0.67 and 0.25.
                float u = sourceName == "Void Hunter" ? 1 - Mathf.Pow(1f - t, 1.6f) :
                    (sourceName == "Solara, the Ascendant" ? t * t : t);
                // Trail is how much of the path behind the head each strand covers.
                float trail = sourceName == "Astral Weaver" ? 0.76f : (sourceName == "Void Hunter" ? 0.28f :
                    (sourceName == "Hive Seer" ? 0.21f : 0.49f));
                int steps = detail > 0.4f ? 18 : 10;
                for (int strand = 0; strand < threads; strand++)
                {
                    // Previous stays at the head for the tip shapes, while old walks back along
                    // the trail.
                    Vector3 previous = ThreadPoint(u, strand), old = previous;
                    for (int i = 1; i <= steps; i++)
                    {
                        float f = (float)i / steps;
                        Vector3 next = ThreadPoint(Mathf.Clamp01(u - f * trail), strand);
                        float radius = (0.014f + 0.042f * Mathf.Sin(Mathf.PI * Mathf.Pow(f, 0.48f))) * (1 - f * 0.8f);
                        if (sourceName == "Mist") radius *= 2.4f;
                        // One source leaves a gap in its trail between f 0.35 and 0.56.
                        if (sourceName != "Rift Marauder" || f < 0.35f || f > 0.56f)
                            Stem(old, next, radius, radius * 0.88f, strand == 1 ? hot : hue,
                                sourceName == "Mist" ? 0.53f : 1.8f, 0.39f);
                        old = next;
                    }
                    // Direction of travel from a point 0.04 behind. Near u 0 both points coincide,
                    // and the axis is used instead.
                    Vector3 direction = (previous - ThreadPoint(Mathf.Max(0f, u - 0.04f), strand)).normalized;
                    if (direction.sqrMagnitude < 0.1f) direction = axis;
                    if (sourceName == "Dusk Owl")
                    {
                        Vector3 outward = Radial(t * 3f + 0.6f);
                        for (int stage = 0; stage < 5; stage++)
                            for (int side = -1; side <= 1; side += 2)
                            {
                                Vector3 at = previous - direction * (0.048f * stage);
                                Plume(at, at + outward * side * 0.14f - direction * 0.04f,
                                    at + outward * side * (0.15f - 0.02f * stage) - direction * 0.21f,
                                    0.022f, hue, 1f);
                            }
                    }
                    else if (sourceName == "Astral Oracle")
                        for (int j = 0; j < 4; j++)
                            Shard(previous, Radial(j * Mathf.PI / 4f + t * 2f) * (0.43f - 0.06f * j), 0.022f, hot, 1.7f);
                    else if (sourceName == "Hive Seer")
                        for (int side = -1; side <= 1; side += 2)
                            Plume(previous, previous + up * 0.13f, previous - direction * 0.16f +
                                right * side * 0.09f - up * 0.04f, 0.027f, hue, 1f);
                    else if (sourceName == "Triage")
                        Plume(previous - direction * 0.18f, previous + up * 0.18f,
                            previous + direction * 0.06f, 0.037f, hue, 1f);
                    else if (sourceName != "Mist")
                        Shard(previous, direction * (sourceName == "Void Hunter" ? 0.41f : 0.18f), 0.037f, hot, 1.6f);
                    Glow(previous, 0.17f, hue, 0.57f);
                }
                // The light and shimmer follow the middle strand.
                Show(ThreadPoint(u, threads / 2), 1.7f);
                return true;
            }

            /// <summary>
            /// Sideways bulge of a melee swing per source. Sweep multiplies it by sin(πu), so the
            /// swing still starts at origin and ends at to; the default bows right and up.
            /// </summary>
            private Vector3 SwingBend(float u)
            {
                switch (sourceName)
                {
                    case "Ash Phoenix":
                    case "Tidal Ray": return up * 0.41f - right * 0.12f;
                    case "Rootling":
                    case "Magma Lizard":
                    case "Pebble Pup": return -up * 0.21f;
                    case "Thunder Ram":
                    case "Granite Guard":
                    case "Storm Golem": return up * 0.035f;
                    case "Cinder Fox":
                    case "Storm Prowler": return right * (0.28f * Mathf.Cos(Mathf.PI * u));
                    case "Crystal Stag":
                    case "Grove Sentinel": return up * (0.52f * u - 0.23f);
                    case "The Abyssal Leviathan": return -right * 0.32f + up * 0.18f;
                    default: return right * 0.19f + up * 0.12f;
                }
            }

            /// <summary>
            /// Ring of points shards around p that rise, or hang down when inverted, with bloom =
            /// sin(π t^0.68), which peaks near t 0.36. Alternate points are taller.
            /// </summary>
            private void Crown(Vector3 p, float t, int points, bool invert)
            {
                float bloom = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.68f));
                float sign = invert ? -1 : 1;
                for (int i = 0; i < points; i++)
                {
                    Vector3 around = Around(Tau * i / points + 0.48f * t);
                    Vector3 crest = p + around * 0.25f + up * (sign * (0.04f + 0.14f * t));
                    Vector3 tip = crest + around * 0.13f + up * sign * (i % 2 == 0 ? 0.43f : 0.27f) * bloom;
                    Shard((crest + tip) * 0.5f, tip - crest, 0.064f * bloom, hue, 1.48f * bloom);
                    if (detail > 0f)
                        Plume(crest, crest + up * sign * 0.11f, tip, 0.016f * bloom, hot, bloom);
                }
            }

            /// <summary>
            /// Petals drawn as plumes from below p, bending out toward a wrap point and up to a
            /// tip. Fold opens them with an ease-out, or with closing runs 1 − t so they close;
            /// body = sin(π t^0.7) fades them in and out.
            /// </summary>
            private void Bloom(Vector3 p, float t, int petals, float height, bool closing)
            {
                float fold = closing ? 1f - t : 1f - Mathf.Pow(1f - t, 3f);
                float body = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.7f));
                for (int i = 0; i < petals; i++)
                {
                    Vector3 around = Around(i * Tau / petals + 0.65f * t);
                    Vector3 root = p - up * 0.28f + around * 0.12f;
                    Vector3 tip = p + around * (0.13f + 0.36f * fold) +
                        up * (height * (1f - 0.46f * fold) + 0.12f * Mathf.Sin(i * 4f));
                    Vector3 wrapped = p + around * 0.58f + up * (0.26f * fold - 0.16f);
                    Plume(root, wrapped, tip, 0.067f * body, hue, body);
                    if (detail > 0f) Plume(root, wrapped + up * 0.05f, tip, 0.016f * body, hot, body);
                }
            }

            // A wave of the same primordial energy: a broad front rather than a column.
            private void SurgeFront(float t, bool inward, bool tall)
            {
                // Five plumes side by side along world x, advancing along z from −0.355 to +0.355
                // around to as fold goes from 0 to 1; inward runs it backward. Tall raises the
                // crest from 0.18 to 0.79.
                float fold = inward ? 1f - t : 1f - Mathf.Pow(1f - t, 3f), left = 1f - t;
                for (int i = -2; i <= 2; i++)
                {
                    Vector3 crest = to + east * i * 0.18f + Vector3.forward * (fold - 0.5f) * 0.71f;
                    Plume(crest - up * 0.31f, crest + up * (tall ? 0.79f : 0.18f),
                        crest + Vector3.forward * 0.32f + up * 0.04f, 0.051f * left, i == 0 ? hot : hue, left);
                }
            }

            /// <summary>
            /// Impact wings in world x with four folds per side. They spread as rise eases out and
            /// fade with 1 − t; down lowers the wing ends and lifts the bend control.
            /// </summary>
            private void Pinions(float t, bool down)
            {
                float rise = 1f - Mathf.Pow(1f - t, 3f), fade = 1f - t;
                for (int side = -1; side <= 1; side += 2)
                    for (int fold = 0; fold < 4; fold++)
                    {
                        Vector3 outward = east * side;
                        Vector3 root = to + outward * 0.11f - up * 0.13f;
                        Vector3 wing = to + outward * (0.22f + 0.39f * rise) +
                            up * ((down ? -0.15f : 0.17f) + fold * 0.14f + 0.12f * t);
                        Plume(root, root + outward * 0.42f + up * (down ? 0.55f : -0.13f), wing,
                            0.045f * fade, fold == 3 ? hot : hue, fade);
                    }
            }

            /// <summary>
            /// Count fragments fly out from to, or with inward start far out and fall back in; fade
            /// shrinks them as t ends.
            /// </summary>
            private void Split(float t, int count, bool inward)
            {
                float fold = inward ? Mathf.Pow(1f - t, 2f) : 1f - Mathf.Pow(1f - t, 3f), fade = 1f - t;
                for (int i = 0; i < count; i++)
                {
                    Vector3 around = Around(i * Tau / count + 0.34f);
                    Vector3 fragment = to + around * (0.13f + 0.39f * fold) + up * (0.12f + 0.24f * Mathf.Sin(i * 3.7f));
                    Plume(to + around * 0.11f, fragment + up * 0.26f, fragment, 0.038f * fade, hue, fade);
                    Shard(fragment, (around + up * 0.44f) * 0.29f * fade, 0.039f * fade, hot, 1.3f * fade);
                }
            }

            /// <summary>
            /// Count pillars rise from below to. Height = sin(π t^0.64) swells and fades them, and
            /// a shard climbs each pillar from foot to crown, or with falling descends it.
            /// </summary>
            private void Column(float t, bool falling, int count)
            {
                float height = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.64f));
                float rise = falling ? 1f - t : t;
                for (int i = 0; i < count; i++)
                {
                    Vector3 around = Around(i * Tau / count + 0.34f);
                    Vector3 foot = to + around * (0.14f + 0.15f * Noise(i)) - up * 0.31f;
                    Vector3 crown = foot + up * (0.54f + 0.67f * rise + 0.27f * Noise(i + 4));
                    Plume(foot, foot + up * 0.47f + around * (falling ? 0.11f : -0.23f), crown,
                        0.056f * height, i % 3 == 0 ? hot : hue, height);
                    Shard(Vector3.Lerp(foot, crown, rise), up * 0.23f * height, 0.023f * height,
                        hue, 1.6f * height);
                }
            }

            /// <summary>
            /// Two mirrored plume pairs slide along world x, or along up when vertical, from −0.38
            /// to +0.38 around to; reverse runs the slide backward.
            /// </summary>
            private void Fold(float t, bool vertical, bool reverse)
            {
                float fold = reverse ? 1f - t : t, body = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.68f));
                Vector3 along = vertical ? up : east, across = vertical ? east : up;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 root = to + along * (fold - 0.5f) * 0.76f;
                    Vector3 plane = root + across * side * (0.07f + 0.38f * body);
                    Plume(root - along * 0.42f, plane - along * 0.32f, plane, 0.068f * body, hue, body);
                    Plume(plane, plane + along * 0.19f, root + along * 0.17f, 0.031f * body, hot, body);
                }
            }

            /// <summary>
            /// Three plumes run from wide ground points to a bound point above to. Shards travel
            /// toward the bound point with rise and away from it otherwise.
            /// </summary>
            private void Bind(float t, bool rise)
            {
                float fold = 1f - Mathf.Pow(1f - t, 3f), left = 1f - t;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 around = Around(i * Tau / 3f + 0.55f * t);
                    Vector3 wild = to + around * (0.56f - 0.32f * fold) - up * 0.28f;
                    Vector3 bound = to - around * 0.12f + up * (rise ? 0.79f : 0.38f);
                    Plume(wild, to + around * 0.51f + up * 0.38f, bound, 0.058f * left, hue, left);
                    Shard(Vector3.Lerp(rise ? wild : bound, rise ? bound : wild, fold), up * 0.2f * left,
                        0.032f * left, hot, left);
                }
            }

            /// <summary>
            /// Slashes that alternate direction along world x, each delayed 0.16 in t and sweeping
            /// downward; pulse = sin(π × progress) fades each one in and out.
            /// </summary>
            private void Crosswind(float t, int slashes)
            {
                for (int i = 0; i < slashes; i++)
                {
                    float progress = Mathf.Clamp01(t * 1.45f - i * 0.16f), pulse = Mathf.Sin(Mathf.PI * progress);
                    Vector3 travel = east * (i % 2 == 0 ? 1 : -1);
                    Vector3 sweep = to + travel * (progress - 0.5f) * 0.78f + up * (0.42f - 0.67f * progress);
                    Plume(sweep - travel * 0.4f + up * 0.26f, sweep + up * 0.11f, sweep + travel * 0.29f - up * 0.24f,
                        0.083f * pulse, hue, pulse);
                    Plume(sweep - travel * 0.38f + up * 0.28f, sweep + up * 0.14f, sweep + travel * 0.28f - up * 0.2f,
                        0.022f * pulse, hot, pulse);
                }
            }

            /// <summary>
            /// Drops on arched paths outward from below to. Each plume covers 0.33 of the path
            /// behind the drop position rise, and inward runs them back toward the center.
            /// </summary>
            private void Fountain(float t, bool inward)
            {
                float rise = inward ? 1f - t : t;
                float crest = Mathf.Sin(Mathf.PI * t);
                int drops = detail > 0f ? 8 : 4;
                for (int i = 0; i < drops; i++)
                {
                    Vector3 around = Around(i * 2.4f);
                    Vector3 Drop(float v) { return to - up * 0.25f + around * (0.49f * v) + up * (Mathf.Sin(Mathf.PI * v) * (0.43f + 0.38f * Noise(i))); }
                    float from = Mathf.Clamp01(rise + (inward ? 0.33f : -0.33f));
                    Plume(Drop(from), Drop((from + rise) * 0.5f) + up * 0.065f, Drop(rise), 0.038f * crest, hue, crest);
                    Shard(Drop(rise), (Drop(rise) - Drop(from)) * 0.32f, 0.018f * crest, hot, crest);
                }
            }

            /// <summary>
            /// Picks an impact shape by sourceName, some names combining two. It returns false for
            /// unlisted names so Impact draws the generic layers; on true, Impact adds a closing
            /// glow and shows the frame.
            /// </summary>
            private bool SignatureHit(float t)
            {
                switch (sourceName)
                {
                    case "Astral Oracle": Crown(to, t, 7, false); break;
                    case "Astral Weaver": Bloom(to, t, 4, 0.7f, true); break;
                    case "Celestial Luminary": Column(t, false, 3); break;
                    case "Solara, the Ascendant": Column(t, true, 7); break;
                    case "Hive Seer": Bloom(to, t, 3, 0.48f, true); break;
                    case "Rift Marauder": Rift(t); break;
                    case "Void Hunter": Split(t, 3, true); break;
                    case "Dusk Owl": Pinions(t, true); break;
                    case "Mist": SurgeFront(t, false, false); break;
                    case "Triage": Bloom(to, t, 5, 0.65f, false); break;
                    case "Ash Phoenix": Pinions(t, false); break;
                    case "Crystal Stag": Crown(to, t, 6, false); break;
                    case "Rootling": Bloom(to, t, 3, 0.44f, false); break;
                    case "Grove Sentinel": Bloom(to, t, 6, 0.84f, true); break;
                    case "Pebble Pup": Split(t, 3, false); break;
                    case "Granite Guard": Fracture(t); break;
                    case "Magma Lizard": Fracture(t); break;
                    case "Evolved Lizard": Fracture(t); Column(t, false, 3); break;
                    case "Cinder Fox": Split(t, 4, false); break;
                    case "Tidal Ray": Pinions(t, true); break;
                    case "Tide Otter": SurgeFront(t, false, false); break;
                    case "Coralback": Crown(to, t, 5, true); break;
                    case "The Abyssal Leviathan": SurgeFront(t, true, true); break;
                    case "Spark Hare": Arc(to + up * 0.47f + east * 0.25f, to, 0.039f, 1 - t, 17); break;
                    case "Thunder Ram": Fracture(t); ContactFan(t, 1 - Mathf.Pow(1f - t, 3f)); break;
                    case "Storm Golem": Arc(to + up * 0.92f, to, 0.063f, 1 - t, (int)(t * 7)); break;
                    case "Storm Prowler": Split(t, 4, true); break;
                    case "Chrono Sentinel": Fold(t, false, true); break;
                    case "Celestial Guardian": Pinions(t, true); break;
                    case "Water Elemental": Fountain(t, true); break;
                    case "Coral heal": Bloom(to, t, 7, 0.48f, false); break;
                    case "Tidal heal": SurgeFront(t, false, true); break;
                    case "Phoenix rebirth": Pinions(t, false); Column(t, false, 5); break;
                    case "Rootling growth": Bloom(to, t, 3, 0.35f, false); break;
                    case "Grove growth": Crown(to, t, 7, false); break;
                    case "Electric siphon": Bind(t, false); break;
                    case "Storm Prowler discharge": Crosswind(t, 2); break;
                    case "Storm Golem discharge": Fracture(t); break;
                    case "Runic restoration": Crown(to, t, 4, false); break;
                    case "Blood Offering": Fountain(t, false); break;
                    case "Mind Control": Bind(t, false); break;
                    case "Greed": Fountain(t, true); break;
                    case "Potion of Fury": Column(t, false, 4); break;
                    case "Potion of Fortitude": Bloom(to, t, 5, 0.62f, true); break;
                    case "Potion of Clarity": Fountain(t, false); break;
                    case "Against All Odds": Crown(to, t, 7, false); break;
                    case "Renewed Hope": Bloom(to, t, 8, 0.63f, false); break;
                    case "Resurrection": Column(t, false, 6); Pinions(t, false); break;
                    case "Tactical Retreat": Fold(t, true, false); break;
                    case "Phase Shift": Fold(t, false, true); break;
                    case "Spell Reflection": Fold(t, false, false); break;
                    case "Vanguard Blessing": Bind(t, true); break;
                    case "Shifting Borders": SurgeFront(t, false, false); break;
                    case "Titan’s Blessing": Crown(to, t, 6, false); Fracture(t); break;
                    case "Death Sentence": Crosswind(t, 1); break;
                    case "Desperate Measures": Crosswind(t, 2); break;
                    case "Easy Prey": Split(t, 5, true); break;
                    case "Volcanic Evolution": Column(t, false, 5); break;
                    case "Inferno Strike": Fountain(t, false); break;
                    case "Nuke": Column(t, false, 7); Fracture(t); break;
                    case "Thunderstorm": for (int i = -1; i <= 1; i++) Arc(to + up * 0.97f + east * i * 0.43f, to + east * i * 0.19f, 0.035f, 1 - t, i + 9); break;
                    case "Arcane Overload": Split(t, 8, false); break;
                    case "Perfect Replica": Fold(t, true, false); break;
                    case "Cosmic Execution": Crosswind(t, 2); break;
                    case "Battle Resonance": SurgeFront(t, false, true); break;
                    case "Second Chance": Fountain(t, true); break;
                    case "Territorial Collapse": Split(t, 4, true); break;
                    default: return false;
                }
                return true;
            }

            /// <summary>
            /// Jagged bolt of 14 segments. Each joint is pushed across the axis in a direction
            /// chosen by Noise and scaled by sin(πf), so both ends stay fixed. A wide dim stem and
            /// a thin hot one overlap at zero opacity, and above zero detail every fourth joint
            /// spawns a short fork. Equal seeds give identical bolts.
            /// </summary>
            private void Arc(Vector3 a, Vector3 b, float width, float power, int seed)
            {
                Vector3 last = a;
                for (int i = 1; i <= 14; i++)
                {
                    float f = i / 14f;
                    Vector3 next = Vector3.Lerp(a, b, f) + Radial(Noise(seed + i) * Tau) * (0.13f * Mathf.Sin(Mathf.PI * f));
                    Stem(last, next, width, width * 0.9f, hue, power * 0.52f, 0f);
                    Stem(last, next, width * 0.32f, width * 0.3f, hot, power * 2f, 0f);
                    if (detail > 0f && i % 4 == 0)
                        Stem(next, next + Radial(i + seed) * 0.21f + axis * 0.11f, width * 0.46f, 0f, hue, power);
                    last = next;
                }
            }

            /// <summary>
            /// Rings around center in planes tilted toward the axis: two full rings, or with broken
            /// a single ring missing every fourth segment. A shard points outward every sixth step.
            /// </summary>
            private void Orbit(Vector3 center, float radius, float phase, float power, bool broken)
            {
                for (int ring = 0; ring < (broken ? 1 : 2); ring++)
                {
                    Vector3 x = Radial(phase + ring * 1.7f);
                    Vector3 y = (axis * 0.74f + Radial(phase + ring * 1.7f + Mathf.PI * 0.5f) * 0.67f).normalized;
                    Vector3 last = center + x * radius;
                    for (int i = 1; i <= 24; i++)
                    {
                        float angle = i * Tau / 24f;
                        Vector3 next = center + radius * (x * Mathf.Cos(angle) + y * Mathf.Sin(angle));
                        if (!broken || i % 4 != 0)
                            Stem(last, next, 0.009f, 0.009f, hue, power);
                        if (i % 6 == 0)
                            Shard(next, (next - center).normalized * 0.072f, 0.017f, hot, power);
                        last = next;
                    }
                }
            }

            /// <summary>
            /// Fire along Path behind the head. Tongues run from far (i = count) to near; each lags
            /// 0.36 f in t and is skipped until it has left the start. They grow toward the head,
            /// each trails back and up, and an ember glow sits at p.
            /// </summary>
            private void Flame(Vector3 p, float t)
            {
                Color ember = new Color(1f, 0.36f, 0.018f);
                int count = detail > 0f ? 9 : 4;
                for (int i = count; i >= 1; i--)
                {
                    float f = (float)i / count;
                    float u = Mathf.Clamp01(t - 0.36f * f);
                    if (u == 0f) continue;
                    Vector3 tongue = Path(u) + up * (0.14f * f * f) + Radial(i * 2.4f + t * 6f) * (0.038f * f);
                    float size = 0.119f * (1f - 0.78f * f);
                    Glow(tongue, size * 1.95f, hue, 1.04f - f * 0.69f);
                    Vector3 tip = tongue - axis * (0.09f + 0.14f * Noise(i)) + up * (0.05f + 0.11f * f);
                    Stem(tongue, tip, size * 0.61f, 0f, Color.Lerp(ember, hue, f), 1.45f);
                    if (detail > 0f)
                        Shard(tip + up * 0.055f, up * 0.046f, 0.01f, ember, 1.7f);
                }
                Glow(p, 0.19f, ember, 1.4f);
            }

            /// <summary>
            /// Melee swing from origin to to along Edge, the straight line bent by SwingBend.
            /// Setting contact here makes the later impact draw ContactFan and skip the non-contact
            /// swirls. Reach = t² starts the swing slowly; at t 0.5 the head is a quarter of the
            /// way along.
            /// </summary>
            internal void Sweep(Vector3 origin, float t)
            {
                Vector3 Edge(float u) { return Vector3.Lerp(origin, to, u) + SwingBend(u) * Mathf.Sin(Mathf.PI * u); }
                contact = true;
                Aim(origin);
                Clear();
                float reach = t * t;
                Vector3 head = Edge(reach);
                float size = 0.085f + 0.035f * t;
                // The StormFork bolt waits until the head has moved past 0.08 of the swing.
                if (kind == "StormFork" && reach > 0.08f)
                    Arc(origin, head, 0.032f, 1.2f, Mathf.FloorToInt(t * 5f));
                for (int strand = 0; strand < (detail > 0f ? 3 : 1); strand++)
                {
                    Vector3 last = origin;
                    for (int i = 1; i <= 12; i++)
                    {
                        float f = i / 12f;
                        float u = f * reach;
                        Vector3 next = Edge(u) + Radial(strand * 2.094f + u * 4f + t * 3f) * (0.08f * Mathf.Sin(Mathf.PI * f) * t);
                        Stem(last, next, 0.006f + size * f * 0.5f, 0.006f + size * f * 0.56f, strand == 0 ? hot : hue, 1.1f, 0.36f);
                        if (detail > 0f && i % 3 == 0 && strand > 0)
                            Shard(next, Radial(i + strand) * 0.05f * t, 0.012f * t, hue, 1.25f);
                        last = next;
                    }
                }
                if (kind == "Burn")
                    Flame(head, t);
                Core(head, size, 1f);
                Show(head, 1.6f);
            }

            /// <summary>
            /// Flight frame at t. It stores t in flight, which Tick's automatic mode advances from,
            /// then lets InFlight or SignatureFlight take over. Otherwise it draws the kind-based
            /// generic projectile, adding layers per kind before the core and Show.
            /// </summary>
            internal void Fly(float t)
            {
                Clear();
                flight = t;
                if (InFlight(t) || SignatureFlight(t))
                    return;
                Vector3 head = Path(t);
                bool freeze = kind == "Freeze", burn = kind == "Burn", fork = kind == "StormFork";
                float size = kind == "Spark" ? 0.083f : burn ? 0.155f : 0.12f;
                if (burn)
                    Flame(head, t);
                else if (fork)
                    Arc(from, head, 0.044f, 1.4f, Mathf.FloorToInt(t * 4f) * 17);
                else
                {
                    int strands = detail <= 0f ? 1 : kind == "Astral" ? 3 : 2;
                    for (int strand = 0; strand < strands; strand++)
                    {
                        Vector3 last = head;
                        for (int i = 1; i <= 12; i++)
                        {
                            float f = i / 12f;
                            // Each trailing point lags up to 0.56 in t, clamped at the start, and
                            // Clamp01(u × 8) keeps the spiral tight over the first eighth of the
                            // path.
                            float u = Mathf.Clamp01(t - f * 0.56f);
                            float angle = Tau * strand / strands + f * (kind == "Mastermind" ? -7 : 5) + t * 4f;
                            float reach = freeze ? 0.025f : 0.074f;
                            Vector3 next = Path(u) + Radial(angle) * (reach * Mathf.Sin(Mathf.PI * f) * Mathf.Clamp01(u * 8f));
                            float width = freeze ? 0.024f : 0.019f;
                            Stem(last, next, width * (1.08f - f), width * (1f - f), strand == 0 ? hot : hue,
                                1.65f * (1f - 0.7f * f));
                            last = next;
                        }
                    }
                }
                if (freeze)
                {
                    Shard(head, axis * 0.71f, 0.093f, hue, 1.35f);
                    for (int i = 0; i < 4; i++)
                        Shard(head - axis * 0.17f + Radial(i * 1.57f) * 0.064f, axis * 0.19f, 0.027f, hot, 1.2f);
                }
                if (kind == "Astral" || kind == "RuneHeal" || kind == "Mastermind")
                    Orbit(head, kind == "RuneHeal" ? 0.17f : 0.19f, t * (kind == "Mastermind" ? -4 : 3), 1.65f,
                        kind == "RuneHeal");
                if (kind == "Guardian")
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 d = Radial(Tau * i / 4 + t * 4f);
                        Shard(head + d * 0.135f, axis * 0.24f + d * 0.18f, 0.023f, hue, 1.65f);
                    }
                if (detail > 0f)
                    for (int i = 0; i < (detail > 0.4f ? 16 : 6); i++)
                    {
                        float f = Mathf.Repeat(Noise(i) + t * 0.74f, 1f);
                        float u = Mathf.Clamp01(t - f * 0.49f);
                        Vector3 d = Radial(i * 2.4f + t);
                        Vector3 s = Path(u) + d * (0.055f + 0.15f * f);
                        Shard(s, (burn ? up : axis) * (0.032f + 0.055f * f), 0.013f * (1f - f), i % 3 == 0 ? hot : hue, 1.7f);
                    }
                if (healing)
                    Glow(to + up * 0.15f, 0.46f, hue, 0.4f * (1f - t));
                // Transfer ends with three plumes and its own glow instead of the core.
                if (kind == "Transfer")
                {
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 d = Radial(i * Tau / 3f + t * 4f);
                        Plume(head - axis * 0.28f, head + d * 0.11f, head + axis * 0.07f, 0.031f, i == 0 ? hot : hue, 1f);
                    }
                    Glow(head, 0.21f, hue, 0.41f);
                    Show(head, 1.4f);
                    return;
                }
                Core(head, freeze ? 0.066f : size, 1f);
                Show(head, 2.6f);
            }

            /// <summary>
            /// Hands the flight to Tick: automatic makes every Tick advance the progress, and
            /// Fly(0) draws the first frame and resets flight to 0.
            /// </summary>
            internal void Send()
            {
                automatic = true;
                Fly(0f);
            }

            /// <summary>
            /// Enters the landed phase at to, so Tick now counts age and draws Impact until the
            /// kind's duration has passed. The spark call receives a count of 5 for an accent, 9
            /// for healing and 14 otherwise, with a smaller scale for healing.
            /// </summary>
            internal void Land(bool accent = false)
            {
                accentOnly = accent;
                landed = true;
                age = 0f;
                EnergySurface.Sparks(to, ink, accent ? 5 : healing ? 9 : 14, healing ? 0.6f : 1.25f);
                Impact(0f);
            }

            /// <summary>
            /// Lets a landed cast go with its caster's recovery: at t 1 it stops, whatever is
            /// left of its impact. A cast still waiting or flying is left to Tick.
            /// </summary>
            internal void Recede(float t)
            {
                if (landed && t >= 1) Stop();
            }

            /// <summary>
            /// Ripple around center. Its radius eases out from 0.065 to radius. Ring 0 is a flat,
            /// continuous band; rings 1 and 2 rise at three crests each and are drawn only where
            /// crest exceeds 0.17, so they break into arcs. Fade = 1 − t thins and dims everything.
            /// </summary>
            internal void Wave(Vector3 center, float radius, float t)
            {
                Clear();
                float spread = 1f - Mathf.Pow(1f - t, 2f), fade = 1f - t;
                float r = Mathf.Lerp(0.065f, radius, spread);
                for (int ring = 0; ring < (detail > 0f ? 3 : 1); ring++)
                {
                    Vector3 last = center;
                    for (int i = 0; i <= 48; i++)
                    {
                        float angle = i * Tau / 48f + ring * 2.1f + t * (ring == 1 ? -1 : 1);
                        float crest = 0.5f + 0.5f * Mathf.Sin(3f * angle + ring * 2 + t * 4f);
                        float lift = ring == 0 ? 0.014f : 0.035f + (0.12f + 0.07f * ring) * crest * spread;
                        Vector3 next = center + Around(angle) * r * (1f - 0.08f * ring + 0.025f * Mathf.Sin(5f * angle + t * 6f)) +
                            up * lift;
                        // I = 0 only sets last, so 48 segments close each ring.
                        if (i > 0 && (ring == 0 || crest > 0.17f))
                        {
                            float w = (ring == 0 ? 0.034f : 0.021f) * fade * (0.32f + crest);
                            Stem(last, next, w, w * 0.82f, ring == 1 ? hot : hue, fade * (0.52f + crest));
                        }
                        last = next;
                    }
                }
                Glow(center + up * 0.065f, 0.26f + 0.31f * spread, hue, 0.35f * fade);
                Show(center + up * 0.23f, 1.2f * fade);
            }

            /// <summary>
            /// Splash at to that spreads to both sides across the swing direction. Side is
            /// horizontal; when the axis is vertical the cross product is zero and world right is
            /// used. StormFork draws two arcs that stop at t 0.65, Earth raises spikes, and every
            /// other kind throws curved jets, water ones on a falling path.
            /// </summary>
            private void ContactFan(float t, float q)
            {
                Vector3 side = Vector3.Cross(up, axis).normalized;
                if (side.sqrMagnitude < 0.5f) side = Vector3.right;
                float fade = 1f - t;
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 outward = side * s;
                    Vector3 tip = to + outward * (0.18f + 0.26f * q) + up * 0.06f;
                    Glow(tip, 0.16f * fade, hue, 1.8f * fade);
                    if (kind == "StormFork")
                    {
                        if (t < 0.65f)
                            Arc(to, tip + up * (0.32f + 0.12f * s), 0.047f, 1.6f * fade, s + 11 + (int)(6f * t));
                        continue;
                    }
                    for (int g = 0; g < (detail > 0f ? 3 : 2); g++)
                    {
                        float h = 0.36f + 0.19f * g + 0.055f * s;
                        if (kind == "Earth")
                        {
                            Vector3 root = to + outward * (0.23f + 0.1f * g) + axis * (g - 1) * 0.14f - up * 0.33f;
                            Vector3 spike = up * (h * (0.28f + 0.72f * q)) + outward * 0.19f;
                            Shard(root + spike * 0.48f, spike * fade, 0.095f * fade, hue, 1.4f);
                            Shard(root + spike * (0.55f + 0.58f * q), spike * 0.16f * fade, 0.032f * fade, hot, 1.5f);
                        }
                        else
                        {
                            bool water = kind == "Water";
                            Vector3 last = to;
                            for (int i = 1; i <= 12; i++)
                            {
                                float f = i / 12f;
                                float u = f * (0.34f + 0.66f * q);
                                // For water, height peaks near u 0.58 and then drops; other jets
                                // climb linearly.
                                float height = water ? h * (1.8f * u - 1.55f * u * u) : h * u;
                                Vector3 next = to + outward * ((0.43f + 0.08f * g) * Mathf.Sin(u * (water ? 1.42f : 2.2f))) +
                                    up * (height + 0.22f * t) +
                                    axis * ((g - 1) * 0.14f * u + 0.05f * Mathf.Sin(7f * u + t * 6f));
                                float w = (0.011f + 0.055f * Mathf.Sin(Mathf.PI * f)) * fade;
                                Stem(last, next, w, w * 0.75f, g == 0 ? hot : hue, 1.7f * fade, 0.48f * fade);
                                last = next;
                            }
                            Glow(last, 0.064f * fade, hot, 1.3f * fade);
                        }
                    }
                }
            }

            /// <summary>
            /// Drops falling onto a disk below to. Each drop starts at its own time from Noise,
            /// lasts 0.48 of t, falls as 1 − f² to land at f 1, and splashes from f 0.73 on.
            /// </summary>
            private void Shower(float t)
            {
                int count = detail <= 0f ? 6 : detail < 0.5f ? 13 : 24;
                for (int i = 0; i < count; i++)
                {
                    float f = (t - 0.47f * Noise(i + 15)) / 0.48f;
                    if (f < 0f || f > 1f) continue;
                    Vector3 ground = to + Around(i * 2.4f) * (0.12f + 0.31f * Noise(i + 1)) - up * 0.29f;
                    Vector3 fall = up * (1.25f + 0.46f * Noise(i + 4)) + Vector3.right * 0.15f;
                    Vector3 drop = ground + fall * (1f - f * f);
                    float w = Mathf.Sin(Mathf.PI * f);
                    Stem(drop, drop + fall * 0.17f, 0.023f * w, 0.002f, hot, 2f, 0.65f);
                    Stem(drop, drop + fall * 0.11f, 0.035f * w, 0.004f, hue, 1.1f, 0.21f);
                    if (f > 0.73f)
                    {
                        float splash = (f - 0.73f) / 0.27f;
                        Vector3 d = Around(i * 2.4f) * 0.09f + up * 0.06f;
                        Stem(ground, ground + d * (0.3f + splash), 0.022f * (1f - splash), 0.001f, hot, 1.4f, 0.5f * (1f - splash));
                    }
                }
            }

            /// <summary>
            /// Feathers fanning out along world x on both sides, rising with t; q opens their span
            /// and 1 − t fades them.
            /// </summary>
            private void Wings(float t, float q)
            {
                for (int side = -1; side <= 1; side += 2)
                    for (int i = 0; i < (detail > 0f ? 6 : 3); i++)
                    {
                        float c = i / (detail > 0f ? 5f : 2f);
                        Vector3 root = to + Vector3.right * side * 0.12f + up * (t * 0.37f - 0.14f);
                        Vector3 last = root;
                        for (int j = 1; j <= 12; j++)
                        {
                            float f = j / 12f;
                            Vector3 next = root + Vector3.right * (side * (0.32f + 0.32f * c) * (0.32f + 0.68f * q) * f) +
                                up * (f * f * (0.11f + 0.66f * c + 0.25f * t) + 0.12f * Mathf.Sin(Mathf.PI * f)) +
                                Vector3.forward * (0.24f * f * (1f - c));
                            float w = (0.006f + 0.046f * Mathf.Sin(Mathf.PI * f)) * (1f - t);
                            Stem(last, next, w, w * 0.78f, i % 3 == 0 ? hot : hue, 1.6f * (1f - t), 0.55f * (1f - t));
                            last = next;
                        }
                    }
            }

            /// <summary>
            /// Tall rift at to. Three strands trace an ellipse that stands upright, its width
            /// scaled by open = sin(π t^0.62), which peaks near t 0.33, so the rift starts and ends
            /// as a thin line.
            /// </summary>
            private void Rift(float t)
            {
                float open = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.62f));
                for (int strand = 0; strand < 3; strand++)
                {
                    Vector3 last = to;
                    for (int i = 0; i <= 24; i++)
                    {
                        float f = i / 24f;
                        float angle = (strand + f * 0.94f) * Tau / 3f + t * 4f;
                        Vector3 next = to + Vector3.right * (Mathf.Cos(angle) * (0.16f + 0.052f * Mathf.Sin(angle * 5f + t * 6f)) * open) +
                            up * (Mathf.Sin(angle) * 0.69f + 0.18f) +
                            Vector3.forward * (0.14f * Mathf.Cos(angle) + 0.048f * Mathf.Sin(4f * angle + t * 5f));
                        float w = 0.048f * open * Mathf.Sin(Mathf.PI * f);
                        if (i > 0)
                        {
                            Stem(last, next, w, w * 0.87f, hue, 2.4f * open, 0.64f * open);
                            Vector3 shift = Vector3.forward * (0.06f * Mathf.Sin(angle * 3f + t * 8f)) +
                                Vector3.right * (0.048f * Mathf.Cos(5f * angle));
                            Stem(last + shift, next + shift, w * 0.38f, w * 0.22f, hot, 1.45f * open, 0.45f * open);
                        }
                        last = next;
                    }
                }
            }

            /// <summary>
            /// Quadratic Bezier from a to b pulled toward bend, drawn as stems whose width peaks
            /// mid-curve; the 0.04 floor keeps the ends from vanishing. Fewer steps below detail
            /// 0.4.
            /// </summary>
            private void Plume(Vector3 a, Vector3 bend, Vector3 b, float width, Color color, float fade)
            {
                Vector3 last = a;
                int steps = detail > 0.4f ? 10 : 6;
                for (int i = 1; i <= steps; i++)
                {
                    float f = (float)i / steps, g = 1f - f;
                    Vector3 next = a * (g * g) + bend * (2f * f * g) + b * (f * f);
                    float w = width * (0.04f + Mathf.Sin(Mathf.PI * f));
                    Stem(last, next, w, w * 0.72f, color, 1.9f * fade, 0.52f * fade);
                    last = next;
                }
            }

            /// <summary>
            /// Energy tendrils for Drain, Mend, Surge and Mana. Drain reverses the flow and
            /// collapses tips into to, surge spreads the tips wide and turns slowly, and mend uses
            /// four tendrils with low bends. Mend and Surge cap their tips with shards.
            /// </summary>
            private void Channel(float t)
            {
                bool drain = kind == "Drain", mend = kind == "Mend", surge = kind == "Surge";
                float body = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.72f));
                float flow = drain ? 1f - t : t;
                int count = detail <= 0f ? 3 : mend ? 4 : 6;
                for (int i = 0; i < count; i++)
                {
                    float angle = Tau * i / count + flow * (surge ? 0.45f : 2.5f);
                    Vector3 d = Around(angle);
                    Vector3 root = to + d * (drain ? 0.54f : 0.32f) - up * 0.28f;
                    Vector3 tip = to + Around(angle + 0.87f) * (surge ? 0.42f : 0.075f) +
                        up * (0.22f + 0.53f * flow + 0.19f * Noise(i));
                    Vector3 bend = to + Around(angle + 0.47f) * (0.53f - 0.21f * flow) + up * (mend ? 0.12f : 0.34f * flow);
                    if (drain)
                        tip = Vector3.Lerp(to, tip, flow);
                    Plume(Vector3.Lerp(root, bend, flow * 0.72f), bend, tip, 0.056f * body, i % 3 == 0 ? hot : hue, body);
                    if (mend || surge)
                    {
                        Vector3 span = (tip - bend).normalized * (0.14f * body);
                        Shard(tip, span, 0.021f * body, hot, 1.5f * body);
                    }
                }
            }

            /// <summary>
            /// Cracks from below to. Each root-knee-tip path spreads with an ease-out and thins
            /// with fade, and a shard hops up above each tip.
            /// </summary>
            private void Fracture(float t)
            {
                float spread = 1f - Mathf.Pow(1f - t, 3f), fade = 1f - t;
                for (int i = 0; i < (detail <= 0f ? 4 : 8); i++)
                {
                    Vector3 d = Around(i * 2.4f);
                    Vector3 root = to - up * 0.29f + d * 0.06f;
                    Vector3 knee = root + d * (0.19f * spread) + Around(i * 2.4f + 1.57f) * 0.084f;
                    Vector3 tip = root + d * ((0.33f + 0.17f * Noise(i)) * spread);
                    Stem(root, knee, 0.036f * fade, 0.024f * fade, hue, 1.8f * fade);
                    Stem(knee, tip, 0.024f * fade, 0.002f, hot, 1.5f * fade);
                    Shard(tip + up * (Mathf.Sin(Mathf.PI * t) * (0.14f + 0.27f * Noise(i + 2))), d * 0.13f * fade,
                        0.044f * fade, hue, fade);
                }
            }

            /// <summary>
            /// Landed frame at progress t. Etch and Resonate replace everything, and a signature
            /// hit draws its shape plus a closing glow. Otherwise the generic layers stack by kind,
            /// sparks are added, and accents or Transfer end with a soft glow instead of the core.
            /// </summary>
            private void Impact(float t)
            {
                Clear();
                float faded = (1f - t) * (1f - t), bloom = 1f - Mathf.Pow(1f - t, 3f);
                // Clear has to run first, because Etch and Resonate draw into the lists and call
                // Show themselves.
                if (Etch(t) || Resonate(t)) return;
                if (SignatureHit(t))
                {
                    Glow(to, 0.32f, hue, 0.53f * faded);
                    Show(to, 2.1f * faded);
                    return;
                }
                if (contact) ContactFan(t, bloom);
                if (kind == "Drain" || kind == "Mend" || kind == "Surge" || kind == "Mana") Channel(t);
                if (kind == "Fracture") Fracture(t);
                if (kind == "Rain") Shower(t);
                if (kind == "Ascent") Wings(t, bloom);
                if (kind == "Rift") Rift(t);
                // Non-contact water, earth and healing kinds get three rising spirals.
                if (!contact && (kind == "Water" || kind == "Earth" || kind == "Mist" || kind == "Triage" || kind == "Restore"))
                    for (int strand = 0; strand < 3; strand++)
                    {
                        Vector3 last = to;
                        for (int i = 0; i <= 14; i++)
                        {
                            float u = i / 14f,
                                spin = strand * Tau / 3f + t * 4f + u * 2.5f;
                            Vector3 next = to + up * (-0.29f + 0.66f * t + 0.32f * u) +
                                Around(spin) * (0.19f + 0.09f * Mathf.Sin(Mathf.PI * u));
                            if (i > 0)
                                Stem(last, next, 0.018f * Mathf.Sin(Mathf.PI * u), 0.015f * Mathf.Sin(Mathf.PI * u),
                                    strand == 0 ? hot : hue, 1.5f * (1f - t));
                            last = next;
                        }
                    }
                if (kind == "StormFork" && t < 0.32f)
                    Arc(from, to, 0.038f, 1f - t / 0.32f, 53);
                if (kind == "Astral" || kind == "RuneHeal" || kind == "Mastermind")
                    Orbit(to, kind == "Mastermind" ? 0.4f * (1f - bloom) + 0.06f : 0.11f + 0.26f * bloom,
                        t * 4f, 1.65f * (1f - t), kind == "RuneHeal");
                if (kind == "Shelter")
                    for (int i = (detail > 0f ? 8 : 4); i-- > 0;)
                    {
                        Vector3 radial = Around(i * Tau / (detail > 0f ? 8 : 4) + 0.33f * t);
                        Vector3 Rib(float c) { return to + radial * (0.43f * Mathf.Cos(c * 1.46f)) + up * (0.78f * Mathf.Sin(c * 1.46f) - 0.31f); }
                        Vector3 old = Rib(0f);
                        for (int j = 1; j <= 10; j++)
                        {
                            float c = j * 0.1f * (0.24f + 0.76f * bloom);
                            Vector3 p = Rib(c);
                            Stem(old, p, 0.035f * (1f - c) + 0.009f, 0.026f * (1f - c) + 0.008f,
                                hue, 1.65f * (1f - t), 0.55f * (1f - t));
                            old = p;
                        }
                        Glow(old, 0.05f * (1f - t), hot, 1.2f * (1f - t));
                    }
                if (!contact && kind == "Earth")
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 n = Around(i * Tau / 5f);
                        Shard(to + n * 0.24f + up * (0.09f * bloom), (0.4f * up + 0.14f * n) * (1f - t), 0.065f * (1f - t), hue, 1.2f);
                    }
                if (kind == "Freeze")
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 n = (Around(i * Tau / 6f) + up * (0.32f + Noise(i))).normalized;
                        Shard(to + n * (0.12f + bloom * 0.22f), n * 0.31f * (1f - t), 0.043f * (1f - t), hue, 1.8f);
                    }
                if (kind == "Burn" && detail > 0f)
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 o = to + Around(i * 2.4f) * (0.16f * bloom) + up * (0.04f + 0.42f * t * Noise(i + 2));
                        Glow(o, 0.18f * (1f - t), hue, 1.5f * (1f - t));
                    }
                // Accent sparks number 7 with any detail and 3 at zero; full impacts get 5, 10 or
                // 21 by detail.
                int count = accentOnly
                    ? detail > 0f ? 7 : 3
                    : detail <= 0f ? 5 : detail < 0.4f ? 10 : 21;
                for (int i = 0; i < count; i++)
                {
                    Vector3 n = Around(i * 2.4f);
                    float q = Noise(i + 7);
                    n = (n + up * (q * 1.9f - 0.55f)).normalized;
                    // Mastermind sparks start spread out and converge; all others burst outward
                    // with bloom.
                    Vector3 p = to + n * (0.06f + (kind == "Mastermind" ? 1f - bloom : bloom) *
                        (0.15f + 0.31f * Noise(i)));
                    // Healing sparks rise, Burn sparks rise more slowly, and the rest fall as t².
                    p.y += healing ? 0.52f * t : kind == "Burn" ? 0.34f * t : -0.19f * t * t;
                    float rise = kind == "Freeze" ? 0.2f : kind == "Guardian" ? 0.16f : 0.105f;
                    Shard(p, (healing ? up : n) * rise * (1f - t), rise * 0.17f * (1f - t),
                        i % 4 == 0 ? hot : hue, 1.8f * (1f - t));
                }
                if (accentOnly || kind == "Transfer")
                {
                    Glow(to, 0.38f, hue, 0.48f * faded);
                    Show(to, 1.65f * faded);
                    return;
                }
                Core(to - axis * (healing ? 0f : 0.08f), 0.16f + 0.08f * bloom, faded);
                Show(to, 4f * faded);
            }

            /// <summary>
            /// Age counts seconds since landing; flight holds the last drawn flight progress;
            /// detail is the quality snapshot from Start; idle counts seconds since the last Clear.
            /// </summary>
            private float age, flight, detail, idle;
            /// <summary>
            /// Phase flags reset by Start. Landed takes priority over automatic in Tick, contact is
            /// set by Sweep, and accentOnly by Land and Print.
            /// </summary>
            private bool healing, automatic, landed, contact, accentOnly;

            /// <summary>
            /// Runs every frame for an active cast: a landed cast plays Impact over its duration,
            /// an automatic one flies, and anything else waits for a caller.
            /// </summary>
            internal void Tick()
            {
                if (landed)
                {
                    age += Time.deltaTime;
                    // Landing length in seconds per kind, for example 0.19 for Sole; contact
                    // swings last 0.44, healing kinds 0.55 and all others 0.35.
                    float j = kind == "Sole" ? 0.19f : kind == "Stamp" ? 0.28f :
                        kind == "Arrival" ? 0.385f :
                        kind == "Court seal" ? 0.46f :
                        kind == "Farewell" ? 0.42f :
                        (kind == "Rain" || kind == "Ascent" || kind == "Rift" || kind == "Drain" || kind == "Mend" || kind == "Surge" || kind == "Mana" ?
                            0.62f : (contact ? 0.44f : (healing ? 0.55f : 0.35f)));
                    // With j at 0.35 and 60 frames per second, u passes 1 after about 21 frames,
                    // and Stop hides the cast.
                    float u = age / j;
                    if (u >= 1) { Stop(); return; }
                    Impact(u);
                    return;
                }
                if (automatic)
                {
                    // Progress grows by deltaTime / 0.16, so a flight lasts about 0.16 seconds; at
                    // 60 frames per second that is about 0.104 per frame, roughly ten frames
                    // before Land.
                    float speed = flight + Time.deltaTime / 0.16f;
                    if (speed >= 1) { Land(); return; }
                    Fly(speed);
                    return;
                }
                // A prepared cast that never launched (a multi-target turn or a reaction)
                // fades out on its own so its wisps are never left stranded.
                if ((idle += Time.deltaTime) > 1f)
                    Stop();
            }
        }
    }
}
