/*
 * Builds the battle screen's trait display with immediate-mode GUI. ReadTraits recounts fielded
 * units per trait and side whenever the roster or rule revision changes, stores the counts, fires
 * Celebrate on tier changes and reorders the rows by count. DrawTraits then draws those rows on
 * every GUI pass, runs DrawNotices for queued banners and flying emblems, and opens TraitDetails
 * for the hovered row, whose text comes from Bonus, Live and the wording that LoadTraitWording
 * loads once. The narration half maps the guide's state to a cue name, loads a matching voice clip
 * when the cue changes, and keeps its volume in step with the soundtrack settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using static Valrerex.Battle;
using Random = System.Random;

namespace Valrerex {

public sealed partial class BattleHud : MonoBehaviour {
  public static void LoadTraitWording() {
    if (descriptions != null) return;
    var entries = new Dictionary<string, string>();
    string section = "";
    foreach (string line in Resources.Load<TextAsset>("TraitWording").text
        .Split('\n')) {
      string trimmed = line.Trim();
      if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
      if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) {
        section = trimmed.Substring(1, trimmed.Length - 2); continue;
      }
      int split = trimmed.IndexOf('=');
      // An empty value is accepted only for the Overview key. A line with no = sign, with = as its
      // first character, or with any other empty value throws FormatException, which names the
      // section and the line.
      if (split < 1 || trimmed.Substring(split + 1).Trim().Length == 0
          && trimmed.Substring(0, split).Trim() != "Overview")
        throw new FormatException("Check TraitWording in " + section
          + " near " + trimmed);
      // Dictionary.Add throws on a repeated key, so each section may define a given key only once.
      entries.Add(section + "/" + trimmed.Substring(0, split).Trim(),
                  trimmed.Substring(split + 1).Trim());
    }
    // Every trait needs an Overview entry, or the indexer throws KeyNotFoundException. An Overview
    // of (none), in any letter case, becomes an empty string, so TraitDetails draws no overview
    // lines for it.
    explanations = traitNames
      .Select(n => entries[n + "/Overview"])
      .Select(s => string.Equals(s, "(none)", StringComparison.OrdinalIgnoreCase) ? "" : s)
      .ToArray();
    // descriptions[i][k] holds the text for threshold k of trait i, looked up by the threshold's
    // number, as in Fire/7. Because it is assigned last, a throw anywhere above leaves
    // descriptions null, and the next call parses the file again.
    descriptions = traitNames.Select((n, i) => thresholds[i]
      .Select(t => entries[n + "/" + t]).ToArray()).ToArray();
  }

  /// <summary>
  /// Returns the one-line effect text for trait i on a side at tier n. Here n is the threshold
  /// value reached, not a unit count, and n of zero yields Inactive. Most branches pick their
  /// figures by exact threshold, so for Siege an n of 6 gives 50% capture chance and any unlisted n
  /// falls through to 10%.
  /// </summary>
  string Bonus(int side, int i, int n) {
    if (n == 0) return "Inactive";
    // Read once up front because the Astral branch scales both of its figures by it. For example,
    // 3 spells at tier 3 give +21 Attack and +45 HP.
    int spells = d.Match.SpellCount(side);
    // The Quantum and Titanforge texts depend on side compared with Match.Side and on board and
    // hand contents, not on n alone. Below tier 4, Titanforge tells apart a living Titan on the
    // field, a Titan in the acting side's hand, and neither.
    return traitNames[i] switch {
      "Vanguard" => "+" + VanguardPercent(n) + "% maximum HP",
      "Brawler" => n == 6 ? "Full drain, +50 HP, +20 Attack"
                          : "Heal " + BrawlerPercent(n) + "% of damage",
      "Support" => n == 4 ? "Double healing" : "+50% healing",
      "Siege" => (n == 8 ? 100 : n == 6 ? 50 : n == 4 ? 25 : 10) + "% capture chance",
      "Marksman" => n == 5 ? "+150% damage, +3 Range"
                           : "+" + (n == 4 ? 100 : n == 3 ? 50 : 25) + "% damage",
      "Mage" => n == 7 ? "Double cast · Shared abilities"
                        : n == 5 ? "Two full casts" : "Two casts at 60%",
      "Earth" => "+" + (n == 8 ? 50 : 10) + " permanent HP on Earth",
      "Water" => n == 7 ? "Free cards · Team healing" : "Mana cap removed",
      "Electric" => n == 7 ? "Half Attack · Immobilized" : "Half enemy Attack",
      "Fire" => "+" + (n == 7 ? 50 : 20) + "% damage on Fire",
      "Swarm" => n == 4 ? "Copy two units each turn" : "Copy one unit each turn",
      "Astral" => "+" + (spells * (n == 4 ? 10 : n == 3 ? 7 : 5))
                  + " Attack · +" + (spells * (n == 4 ? 25 : n == 3 ? 15 : 10)) + " HP",
      "Celestial" => "Heal allies for " + (n == 5 ? 20 : 10) + " HP",
      "Hive Mind" => "Shared bonuses ×" + d.Match.HiveScale(side),
      "Quantum" => side != d.Match.Side ? "One shift on your turn"
                   : d.Match.CanShift ? "One shift available" : "Shift used this turn",
      "Titanforge" => n < 4
        ? (d.Match.Units.Any(u => u.Side == side && u.HP > 0
            && u.Card.name == "Titanforge Titan")
            ? "Rebuild the three parts"
            : side == d.Match.Side
              && d.Match.Hands[side].Any(c => c.name == "Titanforge Titan")
              ? "Titan in hand · Forge ready"
              : "Components ready · Requires Titan in hand")
        : (side == 0 ? "Barrage ready next turn" : "Enemy barrage next turn"),
      _ => ""
    };
  }

  /// <summary>
  /// Builds the live status text shown at the top of the hover panel from the tier reached by the
  /// count stored in fielded. It returns an empty string when no threshold is met, so TraitDetails
  /// then draws no live lines.
  /// </summary>
  string Live(int side, int i, Fighter[] units) {
    var b = d.Match;
    int tier = Level(i, fielded[side, i]);
    if (tier == 0) return "";
    string key = traitNames[i];
    string bonus = Bonus(side, i, tier);
    if (key == "Astral")
      return b.SpellCount(side) + " distinct spells played. " + bonus + " per Astral unit.";
    if (key == "Hive Mind") {
      int s = b.HiveScale(side);
      string when = side == 0 ? " at the start of your turn" : " at the start of the enemy turn";
      var contributions = new List<string>();
      // Each distinct card name among the members adds its own bonus, scaled by HiveScale times
      // its copy count. For example, two Hive Drones at scale 2 give linked 4 and +20 Attack.
      foreach (var kind in units.GroupBy(u => u.Card.name)) {
        int count = kind.Count(), linked = s * count;
        // The Nexus entry counts every other member, units.Length - 1. With 4 members, one Nexus
        // and scale 1, it reports 6 capture attempts.
        string value = kind.Key switch {
          "Hive Drone" => "+" + (5 * linked) + " Attack",
          "Hive Ravager" => "+" + (10 * linked) + " Attack",
          "Hive Sentinel" => "+" + (10 * linked) + " HP",
          "Hive Stalker" => "+" + linked + " Movement",
          "Hive Seer" => "+" + linked + " Range",
          "Hive Mender" => "Heal " + (5 * linked) + " HP" + when,
          "Hive Mind Nexus" => 2 * s * (units.Length - 1) * count + " capture attempts" + when,
          "Hive Overmind" => "Doubles bonuses",
          _ => null };
        // Names with no listed bonus are skipped. The [5..] slice drops the first five characters,
        // so Hive Drone is listed as Drone.
        if (value != null)
          contributions.Add(kind.Key[5..] + (count > 1 ? " ×" + count : "") + " " + value);
      }
      return bonus + ". Each source excludes itself. "
        + string.Join(" · ", contributions);
    }
    if (key == "Marksman" && tier == 5) return bonus + ". The outline shows combined range.";
    // For element traits, this appends how many tile indices from 0 to 97 MarkedBy reports for
    // this side and element.
    if (ElementTraits.Contains(key))
      return bonus + " · " + Enumerable.Range(0, Battle.Area)
        .Count(t => b.MarkedBy(side, t, key)) + " enchanted tiles";
    return bonus;
  }

  /// <summary>
  /// Starts the feedback for a trait that changes on one side. It sets a 1.45 second row pulse that
  /// DrawTraits reads, queues a notice that replaces any earlier one for the same side and trait,
  /// and plays a cue at each member piece. A refresh call never counts as reaching the maximum
  /// tier.
  /// </summary>
  void Celebrate(int side, int i, int old, int tier, bool refresh = false) {
    string key = traitNames[i];
    bool broken = tier < old;
    bool max = tier == thresholds[i][^1] && !refresh;
    lit[side, i] = Time.time + 1.45f;
    faded[side, i] = broken;
    notices.RemoveAll(x => x.Item1 == side && x.Item2 == i);
    notices.Add((side, i, tier, Time.time, broken));
    Vector3? shared = null;
    int animate = 0;
    foreach (Miniature p in d.Pieces.Values) {
      if (!p || p.Unit.Side != side) continue;
      // Support and Celestial cue on every piece of the side. Other traits cue only on pieces that
      // TraitStage.Member accepts.
      if (!TraitStage.Member(p.Unit, key, side) && key != "Support" && key != "Celestial")
        continue;
      // The cue sits above the piece at 65% of its label height, capped at .68. A label height of
      // 2 gives .68, and one of .5 gives .325.
      Vector3 at = p.transform.position
        + Vector3.up * Mathf.Min(.68f, p.LabelHeight * .65f);
      bool shares = key is "Hive Mind" or "Astral";
      // For Hive Mind and Astral, each cue after the first starts from the previous piece's point,
      // chaining the effect from piece to piece. Only the first cue receives true as its last
      // argument, because animate++ == 0 holds once.
      d.Stage.CueAt(key, shares && shared.HasValue ? shared.Value : at, at,
        max, broken, max ? 1.14f : .75f, animate++ == 0);
      shared = at;
    }
    // When a broken trait has no pieces left to show it on, Lost plays for the trait instead.
    if (animate == 0 && broken) d.Stage.Lost(key, side);
  }

  void DrawNotices() {
    // Expiry runs before the Repaint check, so stamps and notices age out on every GUI event,
    // while drawing happens only during Repaint.
    stamps.RemoveAll(s => Time.time - s.Item3 > .86f);
    notices.RemoveAll(x => Time.time - x.Item4 > 1.85f);
    if (Event.current.type != EventType.Repaint) return;
    Color prior = GUI.color;
    // Each stamp rises 18 pixels over its .86 second life and, when toMana is set, eases toward
    // the mana display. Alpha stays at 1 until the final quarter, then fades, so at step .9 it is
    // .4.
    foreach ((string key, Vector3 world, float started, bool toMana) in stamps) {
      float step = (Time.time - started) / .86f;
      Vector2 p = ScreenToHud(d.Arena.View.WorldToScreenPoint(world));
      p.y -= 16 + 18 * step;
      Vector2 mana = ManaBounds.center;
      if (toMana) p = Vector2.Lerp(p, mana, Mathf.SmoothStep(0, 1, step));
      GUI.color = new Color(1, 1, 1, Mathf.Clamp01((1 - step) * 4));
      TeamEmblems.Draw(R(p.x - 12, p.y - 12, 24, 24), key);
    }
    // Only the two newest notices are drawn, the newest at y 73 and the next one 52 pixels below.
    // Each starts 6 pixels higher, settles within a sixth of a second, and fades over its last
    // quarter second.
    for (int j = 0; j < Mathf.Min(2, notices.Count); j++) {
      var n = notices[^(j + 1)];
      float age = Time.time - n.Item4;
      GUI.color = new Color(1, 1, 1, Mathf.Clamp01((1.85f - age) * 4));
      var r = R(W * .5f - 142, 73 + j * 52 - 6 * Mathf.Clamp01(1 - age * 6), 284, 47);
      string key = traitNames[n.Item2];
      FieldPanel(r); Edge(r, n.Item5 ? Muted : Gold);
      Fill(R(r.x, r.y, 3, r.height), n.Item1 == 0 ? Blue : Red);
      TeamEmblems.Draw(R(r.x + 9, r.y + 4, 39, 39), key);
      // A broken notice reads Reduced. Otherwise, reaching the last threshold reads Maximum, and a
      // zero tier leaves out the number.
      bool max = n.Item3 == thresholds[n.Item2][^1];
      HudText(R(r.x + 54, r.y + 1, 225, 22), key + (n.Item3 > 0 ? " " + n.Item3 : "")
        + (n.Item5 ? " · Reduced" : max ? " · Maximum" : ""), 15, n.Item5 ? Muted : Gold,
        TextAnchor.MiddleLeft);
      HudText(R(r.x + 54, r.y + 21, 226, 22), Bonus(n.Item1, n.Item2, n.Item3),
        12, Pale, TextAnchor.MiddleLeft);
    }
    GUI.color = prior;
  }

  /// <summary>
  /// Static lookup for trait text, loading the wording if needed. For an unknown name it returns
  /// false, with an empty overview and null arrays.
  /// </summary>
  internal static bool TraitGuide(string name, out string overview, out int[] levels,
      out string[] lines) {
    LoadTraitWording();
    int index = Array.IndexOf(traitNames, name);
    overview = index < 0 ? "" : explanations[index];
    levels = index < 0 ? null : thresholds[index];
    lines = index < 0 ? null : descriptions[index];
    return index >= 0;
  }

  /// <summary>
  /// Recomputes only when the visible roster revision or the match's trait revision differs from
  /// the last read.
  /// </summary>
  void ReadTraits() {
    if (d == null || traitRevision == d.VisibleRosterRevision
        && seenRules == d.Match.TraitRevision) return;
    // A read made while seenRules is -1 only records counts and calls no Celebrate.
    bool refreshNotices = seenRules != -1;
    seenRules = d.Match.TraitRevision;
    traitRevision = d.VisibleRosterRevision;
    var units = d.Pieces.Values.Select(piece => piece.Unit).ToArray();
    for (int i = 0; i < traitNames.Length; i++)
      for (int side = 0; side < 2; side++) {
        int count = CountTrait(units, side, traitNames[i]);
        // Old and new counts are compared through Level, so a count change that keeps the same
        // Level raises no notice on its own.
        int old = Level(i, fielded[side, i]), tier = Level(i, count);
        bool stackAdded = false;
        // Astral also celebrates when SpellCount grows, and Hive Mind when HiveScale changes in
        // either direction. Both can fire at an unchanged tier and are then passed to Celebrate as
        // a refresh.
        if (traitNames[i] == "Astral") {
          int spells = d.Match.SpellCount(side);
          stackAdded = spells > spellHistory[side];
          spellHistory[side] = spells;
        }
        if (traitNames[i] == "Hive Mind") {
          int level = d.Match.HiveScale(side);
          stackAdded = level != hivePower[side];
          hivePower[side] = level;
        }
        if (refreshNotices && (tier != old || tier > 0 && stackAdded))
          Celebrate(side, i, old, tier, tier == old);
        // fielded is written after the comparison, so the next read treats this count as the old
        // one.
        fielded[side, i] = count;
      }
    // rowCount counts every trait with at least one fielded member, active or not, and TraitRow
    // uses it to size the rows.
    for (int side = 0; side < 2; side++)
      rowCount[side] = Enumerable.Range(0, traitNames.Length)
        .Count(i => fielded[side, i] > 0);
    SortTraits();
  }

  /// <summary>
  /// Row height splits the height left after 238 pixels among the side's rows, capped at 40. The
  /// section starts at 32.5% of the height, is raised so the rows end 162 pixels above the bottom,
  /// and never starts above 72. With H at 1000 and 20 rows, rows are 38.1 tall and start at 76.
  /// </summary>
  Rect TraitRow(int side, int slot) {
    int count = Mathf.Max(1, rowCount[side]);
    float rowHeight = Mathf.Min(40f, (H - 238f) / count);
    float sectionTop = Mathf.Max(72, Mathf.Min(H * .325f, H - 162 - count * rowHeight));
    return R(side == 0 ? 10 : W - TraitInset,
      sectionTop + slot * rowHeight, 130, rowHeight - 3);
  }

  internal Vector2 TraitCenter(int side, int slot) => TraitRow(side, slot).center;

  /// <summary>
  /// Orders trait indices by descending fielded count. OrderByDescending is stable, so ties keep
  /// traitNames order. Traits with a zero count sort last, and the drawing and hit-test loops skip
  /// them.
  /// </summary>
  void SortTraits() {
    for (int side = 0; side < 2; side++)
      orderedTraits[side] = Enumerable.Range(0, traitNames.Length)
        .OrderByDescending(i => fielded[side, i]).ToArray();
  }

  /// <summary>
  /// Hit-tests the same rows that DrawTraits draws, refreshing the counts first so the layout
  /// matches this frame.
  /// </summary>
  bool OverTraits(Vector2 cursor) {
    ReadTraits();
    for (int side = 0; side < 2; side++)
      for (int slot = 0; slot < orderedTraits[side].Length; slot++) {
        if (fielded[side, orderedTraits[side][slot]] == 0) continue;
        if (TraitRow(side, slot).Contains(cursor)) return true;
      }
    return false;
  }

  /// <summary>
  /// Draws the texture scaled to fit under the given tint, then leaves GUI.color set to white.
  /// </summary>
  static void Tint(Rect rect, Texture texture, Color tint) {
    GUI.color = tint;
    MacInterface.DrawTexture(rect, texture, ScaleMode.ScaleToFit);
    GUI.color = Color.white;
  }

  /// <summary>
  /// Remembers the hovered row while drawing and opens its detail panel only after every row is
  /// drawn, so the panel lands on top.
  /// </summary>
  void DrawTraits() {
    ReadTraits();
    DrawNotices();
    int hoverSide = -1, hoverTrait = -1;
    var hoverArea = new Rect();
    for (int side = 0; side < 2; side++) {
      var ordered = orderedTraits[side];
      for (int slot = 0; slot < ordered.Length; slot++) {
        int i = ordered[slot];
        int count = fielded[side, i];
        if (count == 0) continue;
        var r = TraitRow(side, slot);
        // A trait is active once the count reaches its first threshold. Rows still show while
        // inactive, as long as at least one member is fielded.
        bool active = count >= thresholds[i][0];
        var accent = side == 0 ? Blue : Red;
        float x = side == 0 ? r.x + 6 : r.xMax - 34f;
        float labelX = side == 0 ? r.x + 55 : r.x + 10;
        var muted = new Color(.73f, .78f, .82f);
        FieldPanel(r);
        Edge(r, active ? Gold : new Color(.35f, .41f, .45f));
        Fill(R(side == 0 ? r.x : r.xMax - 2, r.y + 1, 2, r.height - 2), accent);
        // pulse falls from 1 to 0 over the 1.45 seconds set by Celebrate. It tints the row,
        // enlarges the emblem by up to 3 pixels per side, and greys the emblem for a broken trait.
        float pulse = Mathf.Clamp01((lit[side, i] - Time.time) / 1.45f);
        if (pulse > 0) Fill(r, new Color(1f, .68f, .22f, .26f * pulse));
        // Rows of 35 pixels or more get the full layout with emblem, count and threshold list.
        // Shorter rows, used when many traits crowd the column, get a compact single line.
        if (r.height >= 35) {
          float grow = 3 * pulse;
          Color b = GUI.color;
          if (faded[side, i])
            GUI.color = Color.Lerp(b, Color.gray, pulse);
          TeamEmblems.Draw(R(x - 2 - grow, r.y + 2 - grow, 32 + 2 * grow, 32 + 2 * grow),
            traitNames[i]);
          GUI.color = b;
          if (active) {
            HudText(R(side == 0 ? r.x + 35 : r.xMax - 52, r.y + 2, 17, 32), count.ToString(),
              15, Pale, TextAnchor.MiddleCenter);
            HudText(R(labelX, r.y + 2, 69, 17), traitNames[i], 12, Pale, TextAnchor.MiddleLeft);
            // tier becomes the index of the highest threshold the count reaches. Thresholds 2, 4
            // and 6 with a count of 5 give index 1, and that number is drawn in gold and grows
            // with the pulse.
            int tier = 0;
            while (tier + 1 < thresholds[i].Length && count >= thresholds[i][tier + 1]) ++tier;
            for (int k = 0; k < thresholds[i].Length; k++)
              HudText(R(labelX + k * 15, r.y + 19, 14, 14), thresholds[i][k].ToString(),
                k == tier ? 11 + Mathf.RoundToInt(3 * pulse) : 11,
                k == tier ? Gold : muted, TextAnchor.MiddleCenter);
          } else {
            float inactiveX = side == 0 ? r.x + 41 : labelX;
            HudText(R(inactiveX, r.y + 2, 80, 17), traitNames[i], 12, muted, TextAnchor.MiddleLeft);
            // Shows progress toward the first threshold, for example 1 / 2.
            HudText(R(inactiveX, r.y + 19, 74, 14), count + " / " + thresholds[i][0],
              10, muted, TextAnchor.MiddleLeft);
          }
          if (r.Contains(Pointer)) { hoverSide = side; hoverTrait = i; hoverArea = r; }
        } else {
          float equalEmblem = r.height - 2;
          TeamEmblems.Draw(R(r.x + 3, r.y + 1, equalEmblem, equalEmblem), traitNames[i]);
          HudText(R(r.x + equalEmblem + 6, r.y, 97 - equalEmblem, r.height),
            traitNames[i], 12, active ? Pale : muted, TextAnchor.MiddleLeft);
          HudText(R(r.x + 102, r.y, 23, r.height), count.ToString(),
            14, active ? Gold : muted, TextAnchor.MiddleCenter);
          if (r.Contains(Pointer)) { hoverSide = side; hoverTrait = i; hoverArea = r; }
        }
      }
    }
    if (hoverSide >= 0) TraitDetails(hoverSide, hoverTrait, hoverArea);
  }

  /// <summary>
  /// Writes the hovered trait, side and frame into d.Stage, then lays out a 360-pixel-wide panel
  /// beside the row: to the right of it for side 0 and to the left for side 1.
  /// </summary>
  void TraitDetails(int side, int trait, Rect row) {
    d.Stage.inspect = traitNames[trait];
    d.Stage.side = side;
    d.Stage.hoverFrame = Time.frameCount;
    LoadTraitWording();
    const float width = 360;
    float x = side == 0 ? row.xMax + 5 : row.x - width - 5;
    string key = traitNames[trait];
    Fighter[] all = d.Pieces.Values.Select(p => p.Unit).ToArray();
    // Members are living units on their home side that carry the trait. For element traits, the
    // card named Aetherion the Arbiter also counts.
    Fighter[] qualifying = all.Where(u => u.Side == side && u.HomeSide == side && u.HP > 0
      && (u.HasTrait(key) || (ElementTraits.Contains(key)
        && u.Card.name == "Aetherion the Arbiter"))).ToArray();
    var boosted = qualifying.Where(u => u.Blessings.Contains(key)).Select(u => u.Card.name)
      .ToHashSet();
    // Joins the present members' names, sorted, with demoNames for this trait, removing duplicates
    // so each name appears once.
    string[] belong = qualifying.Select(u => u.Card.name).Distinct()
      .OrderBy(n => n).Concat(demoNames[trait]).Distinct().ToArray();
    const float bottom = 22;
    string live = Live(side, trait, qualifying);
    string[] livePart = live.Length == 0 ? Array.Empty<string>() : WrapLines(live, width - 38);
    string[] overview = string.IsNullOrEmpty(explanations[trait])
      ? Array.Empty<string>() : WrapLines(explanations[trait], width - 38);
    string[][] wrapped = descriptions[trait].Select(t => WrapLines(t, width - 74)).ToArray();
    float gap = overview.Length == 0 ? 0 : 10;
    // content is the height above the name list. It adds a 52-pixel header, 20 pixels per wrapped
    // line, the gap, 7 pixels after each threshold block, and 29 pixels for the caption.
    float content = 52 + 20 * livePart.Length + 20 * overview.Length + gap + 2
      + wrapped.Sum(t => t.Length * 20 + 7) + 29;
    int columns = (belong.Length + 1) / 2;
    // Names sit two per line, and each line gets up to 25 pixels, shrinking so the panel fits the
    // screen. For example, 9 names take 5 lines.
    float line = Mathf.Min(25, (H - content - bottom) / Mathf.Max(1, columns));
    float height = content + line * columns + 12;
    var r = R(x, Mathf.Clamp(row.y - 24, 5, H - height - 5), width, height);
    FieldPanel(r);
    Edge(r, Gold);
    int count = fielded[side, trait];
    TeamEmblems.Draw(R(x + 10, r.y + 7, 38, 38), key);
    Heading(R(x + 57, r.y + 5, width - 72, 24), key, 17, Gold, TextAnchor.MiddleLeft);
    // Trait index 3 is described as counting copies. Every other trait's count is described as
    // distinct names.
    string countText = trait == 3 ? count + " in play, including copies"
      : count + " different " + (count == 1 ? "name" : "names") + " in play";
    HudText(R(x + 57, r.y + 28, width - 72, 20), countText, 13,
      side == 0 ? Blue : Red, TextAnchor.MiddleLeft);
    float fy = r.y + 52;
    foreach (string text in livePart) {
      HudText(R(x + 15, fy, width - 30, 20), text, 14, Gold, TextAnchor.MiddleLeft);
      fy += 20;
    }
    foreach (string text in overview) {
      HudText(R(x + 15, fy, width - 30, 20), text, 14, Pale, TextAnchor.MiddleLeft);
      fy += 20;
    }
    fy += gap;
    for (int i = 0; i < wrapped.Length; i++) {
      // Only the block for the highest threshold reached is highlighted. Block i needs a count of
      // at least its own threshold and below the next one, and the last block needs only its own.
      bool unlocked = count >= thresholds[trait][i]
        && (i + 1 == wrapped.Length || count < thresholds[trait][i + 1]);
      Color accent = unlocked ? Gold : new Color(.78f, .82f, .86f);
      if (unlocked) Fill(R(x + 9, fy - 1, 2, 20 * wrapped[i].Length + 2), Gold);
      HudText(R(x + 13, fy, 28, 20), thresholds[trait][i].ToString(), 15,
              accent, TextAnchor.MiddleCenter);
      foreach (string text in wrapped[i]) {
        HudText(R(x + 47, fy, width - 60, 20), text, 14, accent, TextAnchor.MiddleLeft);
        fy += 20;
      }
      fy += 7;
    }
    HudText(R(x + 15, fy + 3, width - 30, 19),
      boosted.Count == 0 ? "Units with this trait" : "Gold names gained this trait from a Blessing",
      12, Gold, TextAnchor.MiddleLeft);
    foreach (var entry in belong.Select((name, index) => (name, index))) {
      bool present = qualifying.Any(u => u.Card.name == entry.name);
      // Any name starting with Seraphine is shown simply as Seraphine.
      string label = entry.name.StartsWith("Seraphine") ? "Seraphine" : entry.name;
      // Entries fill two columns 169 pixels apart, with even indexes on the left. Each underline
      // is coloured by side only for names present on the board.
      HudText(R(x + 12 + (entry.index % 2) * 169, r.y + content + line * (entry.index / 2),
          164, line), label + (boosted.Contains(entry.name) ? " ✦" : ""),
        13, boosted.Contains(entry.name) ? Gold : present ? Pale : new Color(.73f, .78f, .82f),
        TextAnchor.MiddleLeft);
      Fill(R(x + 12 + (entry.index % 2) * 169, r.y + content - 1 + line * (1 + entry.index / 2),
        155, 2), present ? (side == 0 ? Blue : Red) : Ink);
    }
  }

  /// <summary>
  /// True during the tour, or while the guide is reading and nothing is busy.
  /// </summary>
  bool GuideReading => d != null && d.Guide != null
    && (d.Guide.tour || !d.Busy && d.Guide.Reading);

  Rect GuideBanner => R(W / 2 - 312, 73, 624, 66);

  internal bool JewelsComplete => found == jewels.Length;

  /// <summary>
  /// Shows the message for 1.5 seconds of unscaled time, so it still expires when the time scale is
  /// zero, and records the guide step it belongs to.
  /// </summary>
  internal void GuideHint(string message) {
    hintStep = d.Guide.index;
    hint = message;
    hintUntil = Time.unscaledTime + 1.5f;
  }

  /// <summary>
  /// Maps the guide's state to a voice clip name, checking cases in priority order, and returns
  /// null when there is no narration. Guide index 2 on a play step with a card selected gives
  /// battle-03-target, or battle-03-confirm when UsesPlayCard is set and payments exist.
  /// </summary>
  string CurrentCue() {
    FirstBattle guide = d.Guide;
    if (menu || chapterPicker || HasReveal) return null;
    if (guide.tour) return "card-" + (guide.lesson + 1).ToString("00");
    if (Coaching) return "moment-" + momentNumber.ToString("00");
    if (d.FinaleComplete) return editions ? "editions" : "victory";
    if (d.Busy || guide.Current == null) return null;
    string value = "battle-" + (guide.index + 1).ToString("00");
    if (guide.Current.kind == FirstBattle.Kind.Play && d.Selected >= 0)
      value += d.UsesPlayCard && d.SpellPayments.Count > 0 ? "-confirm" : "-target";
    return value;
  }

  /// <summary>
  /// Acts only when the cue name changes. The old clip is stopped, and the AudioSource is created
  /// the first time a clip is actually found, so a missing clip simply stays silent.
  /// </summary>
  void UpdateNarration() {
    string value = CurrentCue();
    if (value != cue) {
      cue = value;
      if (voice) { voice.Stop(); voice.clip = null; }
      AudioClip clip = cue == null ? null
        : Resources.Load<AudioClip>("TutorialVoice/" + cue);
      if (clip) {
        if (!voice) {
          voice = gameObject.AddComponent<AudioSource>();
          voice.playOnAwake = false;
          // These settings make the voice play flat, in 2D, and independent of
          // AudioListener.volume.
          voice.ignoreListenerVolume = true;
          voice.spatialBlend = 0;
        }
        // Narration is treated as a percentage, so a value of 80 gives a volume of .8.
        voice.volume = Soundtrack.Muted ? 0 : Soundtrack.Narration * .01f;
        voice.clip = clip;
        voice.Play();
      }
    }
    if (!voice) return;
    // Volume is reapplied on every call so mute and narration changes take effect mid-clip.
    // Narrating reports whether narration is audibly playing.
    voice.volume = Soundtrack.Muted ? 0 : Soundtrack.Narration * .01f;
    Soundtrack.Narrating(voice.isPlaying && voice.volume > 0);
  }

  void ReplayVoice(Rect r) {
    // The replay link appears only while a clip is loaded, and Play restarts that clip from the
    // beginning.
    if (voice && voice.clip && GuideLink(r, "Replay Voice")) voice.Play();
  }

  void Frame(Rect r) {
    // Loads the texture on first use and caches it in the field.
    if (!practiceFrame)
      practiceFrame = Resources.Load<Texture2D>("MainMenu/dailyFrame");
    MacInterface.DrawTexture(r, practiceFrame);
  }

  void Rule(Rect r) {
    // Loads the texture on first use and caches it in the field, as Frame does.
    if (!lessonRule)
      lessonRule = Resources.Load<Texture2D>("MainMenu/rule");
    MacInterface.DrawTexture(r, lessonRule);
  }

  void Center(Rect r, string text, int size, Color color) {
    HudText(r, text, size, color, TextAnchor.MiddleCenter);
  }

  void Title(Rect r, string text, int size) {
    PracticeOpening.NumberedCaption(r, text, size, Amber, TextAnchor.MiddleCenter, display);
  }
}

}
