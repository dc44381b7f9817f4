/*
 * Replaces the system pointer with a crystal cursor drawn at one of three sizes from a packed
 * image, tinted and badged by what the pointer is over. A persistent object is created before the
 * first scene loads. Each LateUpdate derives a state code from GUI hover marks or from the battle
 * in Battle, combines it with Mode, and regenerates a texture only when that pair changes, caching
 * every variant. Mode 0 hands back the platform cursor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    internal sealed class RiftCursor : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key holding Mode; it defaults to 2 and is clamped to 0..3 on load.
        /// </summary>
        private const string Key = "Valrerex.Cursor";
        internal static BattleDirector Battle;
        /// <summary>
        /// 0 uses the system cursor; 1, 2 and 3 draw 32, 44 and 60 pixel cursors.
        /// </summary>
        internal static int Mode { get; private set; }
        /// <summary>
        /// hover holds the frame of the last GUI hover mark, and hint holds the state that mark
        /// asked for.
        /// </summary>
        private static int hover = -1, hint;
        private readonly Dictionary<int, Texture2D> cache = new Dictionary<int, Texture2D>();
        private readonly Dictionary<int, Vector2> tips = new Dictionary<int, Vector2>();
        private Texture2D source;
        /// <summary>
        /// The last Mode/state key applied; -1 forces the first update.
        /// </summary>
        private int last = -1;
        /// <summary>
        /// The hotspot found by the most recent Make.
        /// </summary>
        private Vector2 tip;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            Mode = Mathf.Clamp(PlayerPrefs.GetInt(Key, 2), 0, 3);
            DontDestroyOnLoad(new GameObject("Rift Crystal", typeof(RiftCursor)));
        }
        internal static void Set(int value)
        {
            if (value == Mode) return;
            Mode = value; PlayerPrefs.SetInt(Key, value); PlayerPrefs.Save();
        }
        /// <summary>
        /// Counts only on a repaint event while GUI is enabled and the mouse is inside r; field
        /// selects state 5 instead of 1.
        /// </summary>
        internal static void Over(Rect r, bool field = false)
        {
            if (Event.current.type != EventType.Repaint || !GUI.enabled || !r.Contains(Event.current.mousePosition)) return;
            hover = Time.frameCount; hint = field ? 5 : 1;
        }

        private int State()
        {
            // A mark from the previous frame's repaint takes priority, since LateUpdate runs
            // before this frame's OnGUI.
            if (hover == Time.frameCount - 1) return hint;
            var b = Battle;
            if (!b || !b.enabled || b.Match == null || CourtSettings.Visible || b.FinaleActive) return 0;
            // Steps through states 6 to 9 four times per unscaled second, turning the badge 45°
            // each step.
            if (b.Forfeiting || b.Busy) return 6 + (int)(Time.unscaledTime * 4) % 4;
            if (b.Selected < 0 || b.Match.Side != 0) return 0;
            int h = b.Hover;
            if (h < 0 || b.UsesPlayCard) return 2;
            if (!b.CursorTarget(h)) return 4;
            Fighter f = b.Match.At(h);
            // An empty cell gives 3, a side-0 fighter gives 10 and any other fighter gives 11.
            return f == null ? 3 : f.Side == 0 ? 10 : 11;
        }

        private void LateUpdate()
        {
            // States stay below 16, so the key is unique per pair; Mode 2 with state 11 gives 43.
            int state = Mode == 0 ? 0 : State(), key = Mode * 16 + state;
            if (key == last) return;
            last = key;
            if (Mode == 0) { Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto); return; }
            if (!cache.TryGetValue(key, out Texture2D tex))
            {
                if (!source)
                {
                    var data = Resources.Load<TextAsset>("RiftCrystal");
                    // Without the image the component disables itself and the current cursor
                    // stays.
                    if (!data) { enabled = false; return; }
                    source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    source.LoadImage(data.bytes);
                    source.wrapMode = TextureWrapMode.Clamp;
                }
                cache[key] = tex = Make(Mode == 1 ? 32 : Mode == 2 ? 44 : 60, state);
                tips[key] = tip;
            }
            Cursor.SetCursor(tex, tips[key], CursorMode.Auto);
        }

        /// <summary>
        /// Each output pixel averages a 5×5 bilinear grid of premultiplied samples, then
        /// unpremultiplies and divides alpha by 25 for a smooth downsample; rows are computed
        /// top-down and flipped when written.
        /// </summary>
        private Texture2D Make(int n, int state)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Rift Crystal" };
            Color accent = state == 4 || state == 11 ? new Color(1, .13f, .18f) : state == 3 ? Color.green : state == 10 ? new Color(.23f, .61f, 1) : state == 5 ? new Color(1, .79f, .23f) : Color.cyan;
            float crop = .82f, size = .188f;
            int tip_row = n, tip_col = n; float radius = .48f;
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float u = .105f + (x - .5f) / (n - 2) * .94f, v = .99f - (y - .5f) / (n - 2) * .94f;
                Color c = Color.clear;
                for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++)
                {
                    Color p = source.GetPixelBilinear(u + dx * size / n, v + dy * size / n);
                    c += new Color(p.r * p.a, p.g * p.a, p.b * p.a, p.a);
                }
                if (c.a > 0) c = new Color(c.r / c.a, c.g / c.a, c.b / c.a, c.a / 25);
                // Scanning from the top row, the first pixel above 0.48 alpha becomes the hotspot:
                // the leftmost such pixel of the topmost row that has one.
                if (c.a > radius && y <= tip_row) { if (y < tip_row) tip_col = x; tip_row = y; }
                // Only bluish pixels take 37% of the accent, keeping their alpha.
                if (state != 0 && c.b > c.r + .08f) c = Color.Lerp(c, new Color(accent.r, accent.g, accent.b, c.a), .37f);
                if (state == 1)
                {
                    // Eight samples 45° apart detect nearby crystal; faint pixels beside it become
                    // a cyan halo, while opaque pixels lighten.
                    float ring = 0; for (int k = 0; k < 8; k++) ring = Mathf.Max(ring, source.GetPixelBilinear(u + .033f * Mathf.Cos(k * .7854f), v + .033f * Mathf.Sin(k * .7854f)).a);
                    if (c.a < .35f && ring > .4f) c = new Color(.17f, .86f, 1, .54f);
                    else if (c.a > .6f) c = Color.Lerp(c, new Color(.78f, 1, 1, c.a), .17f);
                }
                // A badge disc of radius 0.145 sits near the lower right, with an accent rim
                // beyond 0.119 and a dark fill behind the mark.
                float cu = (x + .5f) / n - crop, cv = (y + .5f) / n - .79f, cr = Mathf.Sqrt(cu * cu + cv * cv);
                if (state >= 2 && cr < .145f)
                {
                    bool mark;
                    if (state >= 6 && state <= 9)
                    {
                        // The mark is rotated by 45° for each busy state.
                        float a = (state - 6) * Mathf.PI / 4;
                        float arm = Mathf.Abs(cu * Mathf.Cos(a) - cv * Mathf.Sin(a));
                        float across = Mathf.Abs(cu * Mathf.Sin(a) + cv * Mathf.Cos(a));
                        mark = across < .095f && (across > .066f && arm < .078f || arm < across * .8f + .012f);
                    }
                    else if (state == 4) mark = Mathf.Abs(Mathf.Abs(cu) - Mathf.Abs(cv)) < .038f && cr < .105f;
                    else if (state == 5) mark = Mathf.Abs(cu) < .022f && Mathf.Abs(cv) < .10f || Mathf.Abs(Mathf.Abs(cv) - .078f) < .016f && Mathf.Abs(cu) < .06f;
                    else if (state == 2) mark = Mathf.Abs(cu) + Mathf.Abs(cv) * .65f < .069f;
                    else mark = cr < .028f || Mathf.Abs(cr - .084f) < .016f;
                    c = mark || cr > .119f ? accent : new Color(.025f, .045f, .090f);
                }
                tex.SetPixel(x, n - 1 - y, c);
            }
            // Apply keeps the texture readable; tip stays in the field for LateUpdate to use as
            // the hotspot.
            tip = new Vector2(tip_col, tip_row); tex.Apply(false, false); return tex;
        }
        private void OnDestroy()
        {
            // Restores the platform cursor before freeing the textures it may still be using.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            foreach (var item in cache.Values) Destroy(item);
            if (source) Destroy(source);
        }
    }
}
