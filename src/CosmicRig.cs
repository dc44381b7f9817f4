/*
 * Builds and drives one battle figure for a card: the constructor maps the card name to a model
 * bank, loads that model and adds the extra pieces the bank calls for, such as orbiting facets,
 * halo ribbons, lightning lines, a strike trail or a flame overlay. Begin starts an action and
 * records its start time. Sample is then called with the current time to blend that action over
 * the idle breathing clip, compute a glow level and push it into every renderer's property block.
 * Eyelids, SampleLightning and SampleDetails run inside Sample and use the same time, glow and
 * visibility. The shared state is the active pose, its normalized progress and the dying flag;
 * once dying is set, no later action can replace the death pose.
 */
using System;
using UnityEngine;

namespace Valrerex
{
    internal sealed class CosmicRig
    {
        internal const string CardName = "Hive Mind Nexus";
        internal const string Whale = "Nebula Leviathan";
        internal const string Striker = "Titanforge Striker";
        /// <summary>
        /// Scale factor that the constructor applies only to spirit models, after they are loaded.
        /// </summary>
        internal const float SwarmScale = 0.6f;
        internal readonly bool Swimming, Wild, Mechanical, Spirit;
        internal bool Mobile
        {
            // A figure counts as mobile when any of the four kind flags is set, except the
            // WildBroodSpire bank, which is excluded even though it is Wild.
            get { return bank != "WildBroodSpire" && (Swimming || Mechanical || Spirit || Wild); }
        }
        internal readonly string Tint;
        private readonly string bank;
        /// <summary>
        /// True for banks whose walk uses the later footfall times (0.37 and 0.71 instead of 0.25
        /// and 0.75) and the later walk fade-out start (0.88 instead of 0.73).
        /// </summary>
        private readonly bool plantedStride;
        private readonly Transform crest;
        private readonly TrailRenderer arc;
        private readonly Transform[] satellites;
        private readonly LineRenderer[] currents;
        private readonly LineRenderer[] bolts;
        private readonly Transform[] conductors;
        /// <summary>
        /// Counts the footfall cues already fired in the current walk, so each walk fires at most
        /// two; Begin resets it to zero.
        /// </summary>
        private int steps;
        /// <summary>
        /// A value of 0 or more overrides the clock-based progress in Sample. Begin sets it to 0
        /// for a strike and to -1 for any other key, so a strike only moves forward through
        /// StrikePose.
        /// </summary>
        private float strikeTime = -1f;
        private readonly Animation rig;
        /// <summary>
        /// Clips are keyed by the part of their name after the last '|'. A name with no '|' is
        /// stored whole, because LastIndexOf returns -1.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, AnimationState> poses =
            new System.Collections.Generic.Dictionary<string, AnimationState>();
        private readonly Transform crown;
        private readonly SkinnedMeshRenderer[] surfaces;
        /// <summary>
        /// brightness and streams are parallel to surfaces by index and are filled once in the
        /// constructor.
        /// </summary>
        private readonly float[] brightness;
        private readonly bool[] streams;
        /// <summary>
        /// One property block is reused for every renderer. Each use therefore starts with Clear,
        /// so that a value set for one mesh never carries over to the next.
        /// </summary>
        private readonly MaterialPropertyBlock light = new MaterialPropertyBlock();
        private readonly BattleEffects fx;
        private readonly float offset;
        private AnimationState current;
        private string active;
        private float started, duration;
        /// <summary>
        /// released allows one release burst per action. dying is set only by a Rupture action, and
        /// after that Begin and React return early, so it stays true.
        /// </summary>
        private bool released, dying;
        private System.Random expression;
        /// <summary>
        /// expression is created only for Spirit or Wild figures, which are also the only callers
        /// of Eyelids, the one place it is read.
        /// </summary>
        private float nextBlink, nextSpark;
        private float blinkStart = -10f, blinkLength = 0.19f;
        private float hurtAt = -10f;
        private SkinnedMeshRenderer flame;
        private bool followBlink;
        private static Material flameMaterial;

        /// <summary>
        /// Each bank lookup returns null for a name it does not know. The constructor tries Rift,
        /// Brood, Sky and then Wild, and uses the first match.
        /// </summary>
        internal static string SpiritBank(string name)
        {
            switch (name) {
            case "Earth Elemental": return "SpiritEarth";
            case "Electric Elemental": return "SpiritElectric";
            case "Fire Elemental": return "SpiritFire";
            case "Water Elemental": return "SpiritWater";
            }
            return null;
        }
        internal static string BroodBank(string name)
        {
            switch (name) {
            case "Hive Drone": return "WildBroodDrone";
            case "Hive Mender": return "WildBroodMender";
            case CardName: return "WildBroodSpire";
            case "Hive Overmind": return "WildBroodOvermind";
            case "Hive Ravager": return "WildBroodRavager";
            case "Hive Seer": return "WildBroodSeer";
            case "Hive Sentinel": return "WildBroodSentinel";
            case "Hive Stalker": return "WildBroodStalker";
            case Whale: return "WildBroodWhale";
            case "Starfall Colusus": return "WildBroodStarfall";
            }
            return null;
        }
        internal static string SkyBank(string name)
        {
            switch (name) {
            case "Astral Oracle": return "WildSkyOracle";
            case "Astral Sovereign": return "WildSkyKing";
            case "Astral Warden": return "WildSkyWarden";
            case "Astral Weaver": return "WildSkyWeaver";
            case "Celestial Acolyte": return "WildSkyAcolyte";
            case "Celestial Archon": return "WildSkyArchon";
            case "Celestial Guardian": return "WildSkyGuardian";
            case "Celestial Luminary": return "WildSkyLight";
            case "Solara, the Ascendant": return "WildSkySolara";
            case "Chrono Sentinel": return "WildSkyClock";
            }
            return null;
        }
        internal static string WildBank(string name)
        {
            switch (name) {
            case "Aetherion the Arbiter": return "WildArbiter";
            case "Earth Titan": return "WildMountain";
            case "Electric Titan": return "WildDrake";
            case "Evolved Lizard": return "WildSalamander";
            case "Fire Titan": return "WildInferno";
            case "Obsidian Behemoth": return "WildObsidian";
            case "Storm Golem": return "WildStorm";
            case "The Abyssal Leviathan": return "WildAbyss";
            case "Water Titan": return "WildTide";
            case "Coralback": return "WildReef";
            case "Cinder Fox": return "WildFox";
            case "Ash Phoenix": return "WildPhoenix";
            case "Storm Prowler": return "WildWolf";
            case "Rootling": return "WildSprout";
            case "Magma Lizard": return "WildLizard";
            case "Grove Sentinel": return "WildGrove";
            case "Granite Guard": return "WildGranite";
            case "Dusk Owl": return "WildOwl";
            case "Crystal Stag": return "WildStag";
            }
            return null;
        }

        /// <summary>
        /// True only for the Nexus card and the whale card.
        /// </summary>
        internal static bool Captures(string name)
        {
            return name == CardName || name == Whale;
        }

        internal static string RiftBank(string name)
        {
            switch (name) {
            case "Quantum Blade": return "WildRiftBlade";
            case "Quantum Phantom": return "WildRiftPhantom";
            case "Quantum Reaper": return "WildRiftReaper";
            case "Quantum Wraith": return "WildRiftWraith";
            case "Rift Marauder": return "WildRiftMarauder";
            case "Titanforge Bulwark": return "WildRiftBulwark";
            case "Titanforge Conduit": return "WildRiftConduit";
            case Striker: return "WildRiftStriker";
            case "Titanforge Titan": return "WildRiftTitan";
            case "Void Hunter": return "WildRiftHunter";
            }
            return null;
        }

        /// <summary>
        /// Returns the per-bank tint string, with a fixed default for a bank not listed. The
        /// constructor uses it only for Wild figures, where it replaces the tint chosen earlier.
        /// </summary>
        private static string WildTint(string bank)
        {
            switch (bank) {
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
            case "WildSkyOracle": return "A278FF";
            case "WildSkyKing": return "E885FF";
            case "WildSkyWarden": return "818AFF";
            case "WildSkyWeaver": return "CF87FF";
            case "WildSkyAcolyte": return "FFF0AE";
            case "WildSkyArchon": return "FFB435";
            case "WildSkyGuardian": return "FFDC80";
            case "WildSkyLight": return "FFF6BE";
            case "WildSkySolara": return "FFD15A";
            case "WildSkyClock": return "FF962D";
            case "WildArbiter": return "FFCF63";
            case "WildMountain": return "9BC563";
            case "WildDrake": return "51BFFF";
            case "WildSalamander": return "FF7324";
            case "WildInferno": return "FF9334";
            case "WildObsidian": return "B27AFF";
            case "WildStorm": return "59D6FF";
            case "WildAbyss": return "42CBCF";
            case "WildTide": return "7BEAFF";
            case "WildReef": return "56DFEF";
            case "WildFox": return "FF8037";
            case "WildPhoenix": return "FFB23D";
            case "WildWolf": return "6FBCFF";
            case "WildSprout": return "9CDE57";
            case "WildLizard": return "FF6424";
            case "WildGrove": return "80BA56";
            case "WildGranite": return "C5AE89";
            case "WildOwl": return "E2BC77";
            case "WildStag": return "A7EAE3";
            }
            return "FFFFFF";
        }

        /// <summary>
        /// True for any name that the constructor can resolve to a bank, plus the named capture and
        /// striker cards.
        /// </summary>
        internal static bool Supports(string name)
        {
            return Captures(name) || name == Striker || SpiritBank(name) != null || WildBank(name) != null ||
                SkyBank(name) != null || BroodBank(name) != null || RiftBank(name) != null;
        }

        /// <summary>
        /// Each bolt is visible for the first 31% of its cycle, unless glow is above 1.42, in which
        /// case it stays on. The cycle period is 1/1.57 s, about 0.64 s, so a bolt shows for about
        /// 0.2 s per cycle. Bolt 1 is shifted by 0.43 of a cycle so the two bolts alternate.
        /// </summary>
        private void SampleLightning(float time, float glow, bool visible)
        {
            for (int bolt = 0; bolt < bolts.Length; bolt++) {
                LineRenderer beam = bolts[bolt];
                float cycle = Mathf.Repeat(time * 1.57f + bolt * 0.43f, 1f);
                beam.enabled = visible && glow > 0.01f && (cycle < 0.31f || glow > 1.42f);
                if (!beam.enabled) { continue; }
                // Both bolts start at the head joint. Bolt 0 ends at the right limb and bolt 1 at
                // the left limb, and the bolts are pushed to opposite sides.
                Vector3 anchor = conductors[0].position;
                Vector3 end = conductors[bolt + 1].position;
                // The floor makes the jitter change 25 times a second instead of every frame,
                // which gives a stepped crackle. The bolt * 17 term keeps the two bolts' shapes
                // different.
                float flicker = Mathf.Floor(time * 25f) + bolt * 17;
                Vector3 lateral = rig.transform.right * (bolt == 0 ? 1f : -1f);
                beam.widthMultiplier = 0.029f * Mathf.Min(1.8f, glow);
                for (int sample = 0; sample < beam.positionCount; sample++) {
                    // With the 13 points set in the constructor, s runs 0, 1/12, and so on up to
                    // 1. The sine envelope is zero at both ends, so the beam stays pinned to the
                    // joints while its middle bows out.
                    float s = (float)sample / (beam.positionCount - 1);
                    float envelope = Mathf.Sin(Mathf.PI * s);
                    Vector3 jitter = lateral * (0.12f + 0.05f * Mathf.Sin(flicker * 13f + sample * 17f)) +
                        Vector3.up * (0.055f + 0.041f * Mathf.Sin(flicker * 5f + sample * 11f));
                    beam.SetPosition(sample, Vector3.Lerp(anchor, end, s) + jitter * envelope);
                }
            }
        }

        /// <summary>
        /// Creates an empty child under parent. Passing false to SetParent keeps the new object's
        /// local pose at identity relative to parent.
        /// </summary>
        private static Transform Detail(Transform parent, string name)
        {
            Transform detail = new GameObject(name).transform;
            detail.SetParent(parent, false);
            return detail;
        }

        private void SampleDetails(float time, float strength, bool visible)
        {
            if (satellites != null) {
                for (int value = 0; value < satellites.Length; value++) {
                    Transform point = satellites[value];
                    point.gameObject.SetActive(visible);
                    if (!visible) { continue; }
                    // Each facet is 2.39996 rad further along its ellipse than the one before. The
                    // ellipse has radii 0.43 by 0.36 and sits at a height of 0.78, bobbing by
                    // ±0.16, and the whole ring turns at 0.71 rad/s.
                    float angle = time * 0.71f + value * 2.39996f;
                    point.localPosition = new Vector3(0.43f * Mathf.Cos(angle), 0.78f + 0.16f * Mathf.Sin(2f * angle +
                        time), 0.36f * Mathf.Sin(angle));
                    point.localRotation = Quaternion.Euler(16f * Mathf.Sin(angle), angle * 70f, 24f * Mathf.Cos(angle));
                }
            }
            if (currents != null) {
                for (int ribbon = 0; ribbon < currents.Length; ribbon++) {
                    LineRenderer line = currents[ribbon];
                    line.enabled = visible;
                    if (!visible) { continue; }
                    // Ribbon 0 is the looped halo: a full circle of radius 0.167 in the local XY
                    // plane, centred at height 0.93 and pushed back to z = -0.095. The other two
                    // ribbons are partial spirals.
                    bool open = ribbon == 0;
                    line.widthMultiplier = (open ? 0.031f : 0.022f) * Mathf.Min(1.6f, strength);
                    for (int sample = 0; sample < line.positionCount; sample++) {
                        float s = sample / (float)(line.positionCount - 1);
                        // A spiral spans 2.35 rad of arc and rotates at 1.52 rad/s, and ribbon 2
                        // is half a turn behind ribbon 1. Its radius narrows from 0.40 to 0.34 as
                        // it rises from 0.44 to 0.76.
                        float angle = open ? 6.283185f * s : time * 1.52f + ribbon * Mathf.PI + s * 2.35f;
                        float radius = open ? 0.167f : 0.40f - 0.06f * s;
                        line.SetPosition(sample, open ?
                            new Vector3(radius * Mathf.Cos(angle), 0.93f + radius * Mathf.Sin(angle), -0.095f) :
                            new Vector3(radius * Mathf.Cos(angle), 0.44f + 0.32f * s + 0.047f *
                            Mathf.Sin(time * 2f + angle), radius * Mathf.Sin(angle)));
                    }
                }
            }
        }

        /// <summary>
        /// Returns an eyelid closure from 0 (open) to 1. It is the maximum of four sources: a timed
        /// blink, a flinch after a hit, a slight squint during a strike and a close that holds once
        /// dying.
        /// </summary>
        private float Eyelids(float now, string key, float t)
        {
            // Schedules the next blink. There is a 12% chance of a quick second blink 0.31 s
            // later; otherwise the gap is 2.2 to 6.0 s. Because the flag toggles off after a
            // follow-up, two follow-ups never happen in a row.
            if (now >= nextBlink) {
                blinkStart = now;
                blinkLength = 0.155f + 0.067f * (float)expression.NextDouble();
                followBlink = !followBlink && expression.NextDouble() < 0.12;
                nextBlink = now + (followBlink ? 0.31f : 2.20f + 3.8f * (float)expression.NextDouble());
            }
            float blink = (now - blinkStart) / blinkLength;
            // Blink progress is elapsed time divided by a length of 0.155 to 0.222 s. The lid
            // closes over the first 32% of that time, stays shut until 43%, then reopens by 100%.
            // After 100% both factors are flat, so the result is 0.
            float blinked = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.32f, blink)) *
                (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.43f, 1f, blink)));
            float flinch = now - hurtAt;
            // The flinch closes the lids fully within 0.035 s of hurtAt and holds until 0.10 s,
            // then opens by 0.23 s. For example, at 0.15 s the result is 1 × (0.08 / 0.13) ≈ 0.62.
            blinked = Mathf.Max(blinked, Mathf.Clamp01(flinch / 0.035f) *
                Mathf.Clamp01((0.23f - flinch) / 0.13f));
            if (key == "Strike") { blinked = Mathf.Max(blinked, 0.19f * Mathf.Sin(Mathf.PI * t)); }
            if (dying) { blinked = Mathf.Max(blinked, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 0.36f, t))); }
            return blinked;
        }

        /// <summary>
        /// Lets the caller drive strike progress directly. The call is ignored unless a strike is
        /// the active action.
        /// </summary>
        public void StrikePose(float t)
        {
            if (active == "Strike") { strikeTime = t; }
        }

        public void Contact()
        {
            if (fx) { fx.CharacterCue(bank, "Impact", Source); }
        }

        /// <summary>
        /// phase offsets every time-based loop, so figures built with different phases do not move
        /// in step. Requires the loaded model to have a "Breathe" clip and a bone named Crown; all
        /// but the whale also need one named Vent.
        /// </summary>
        public CosmicRig(Transform parent, float phase, string card)
        {
            bool whale = card == Whale;
            Mechanical = card == Striker;
            Spirit = SpiritBank(card) != null;
            // The bank is assigned inside this expression, so Wild is true exactly when one of the
            // four Wild tables knows the card.
            Wild = (bank = RiftBank(card) ?? BroodBank(card) ?? SkyBank(card) ?? WildBank(card)) != null;
            if (Spirit || Wild) {
                // Seeding from the parent's instance ID and the phase means the same parent and
                // phase always produce the same blink sequence. The first blink comes 0.8 to 3.5 s
                // after construction.
                expression = new System.Random(parent.GetInstanceID() ^ Mathf.RoundToInt(phase * 100f));
                nextBlink = Time.time + 0.8f + 2.7f * (float)expression.NextDouble();
            }
            bank = bank ?? SpiritBank(card) ?? (Mechanical ? "Striker" : (whale ? "Leviathan" : "Nexus"));
            plantedStride = bank == "WildSprout" || bank == "WildGranite" || bank == "WildGrove" || bank == "WildStorm" ||
                bank == "WildObsidian" || bank == "WildMountain" || bank == "WildInferno" || bank == "WildArbiter" ||
                bank == "WildBroodStarfall" || bank == "WildRiftBlade" || bank == "WildRiftBulwark" ||
                bank == "WildRiftConduit" || bank == "WildRiftHunter" || bank == "WildRiftMarauder" ||
                bank == "WildRiftPhantom" || bank == "WildRiftReaper" || bank == "WildRiftStriker" ||
                bank == "WildRiftTitan" || bank == "WildRiftWraith" || bank == "WildSkyClock" || bank == "WildSkyOracle" ||
                bank == "WildSkyKing" || bank == "WildSkyWarden" || bank == "WildSkyWeaver" || bank == "WildSkyAcolyte" ||
                bank == "WildSkyArchon" || bank == "WildSkyGuardian" || bank == "WildSkyLight" || bank == "WildSkySolara" ||
                bank == "WildBroodMender" || bank == "WildBroodOvermind" || bank == "WildBroodRavager" ||
                bank == "WildBroodSentinel";
            Tint = bank == "SpiritEarth" ? "B4CE61" : bank == "SpiritFire" ? "FF7126" : bank == "SpiritWater" ? "59DCFF" :
                bank == "SpiritElectric" ? "FFDC45" : Mechanical ? "FF9236" : whale ? "78DCFF" : "C2EC38";
            if (Wild) { Tint = WildTint(bank); }
            Swimming = whale;
            // The resource path is CosmicModels/, then the bank (with Nexus loaded as Colony),
            // then Battle.
            GameObject root = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("CosmicModels/" +
                (bank == "Nexus" ? "Colony" : bank) + "Battle"), parent, false);
            if (bank == "WildObsidian") {
                satellites = new Transform[6];
                for (int f = 0; f < satellites.Length; f++) {
                    Transform facet = Detail(root.transform, "Orbiting obsidian");
                    satellites[f] = facet;
                    // The facet heights cycle through three sizes, and the facet materials
                    // alternate between two colour strings by even and odd index.
                    facet.localScale = new Vector3(0.028f, 0.065f + 0.018f * (f % 3), 0.026f);
                    facet.gameObject.AddComponent<MeshFilter>().sharedMesh = Forge.Gem;
                    MeshRenderer shell = facet.gameObject.AddComponent<MeshRenderer>();
                    shell.sharedMaterial = Forge.Metal(f % 2 == 0 ? "61469D" : "372559", 0.66f, 0.43f);
                }
            }
            if (bank == "WildArbiter") {
                currents = new LineRenderer[3];
                for (int ring = 0; ring < currents.Length; ring++) {
                    LineRenderer line = Detail(root.transform, ring == 0 ? "Solar halo" : "Wind").gameObject.AddComponent<LineRenderer>();
                    currents[ring] = line;
                    line.useWorldSpace = false;
                    line.positionCount = 49;
                    line.loop = ring == 0;
                    line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    line.sharedMaterial = EnergySurface.Get(ring == 0 ? "FFCA65" : "BDEAFE");
                    if (ring != 0) {
                        // Only the spiral ribbons taper to zero width at both ends, widest at 63%
                        // of their length. The halo keeps a uniform width.
                        line.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.63f, 1f), new Keyframe(1f, 0f));
                    }
                }
            }
            if (Spirit) { root.transform.localScale *= SwarmScale; }
            fx = parent.GetComponentInParent<BattleEffects>();
            offset = phase;
            rig = root.GetComponent<Animation>();
            // Clips get speed 0 so they never advance by themselves. Sample sets each one's time
            // and weight and calls Animation.Sample. ClampForever holds the last frame when
            // progress reaches 1.
            rig.Stop();
            rig.cullingType = AnimationCullingType.AlwaysAnimate;
            foreach (AnimationState state in rig) {
                poses[state.clip.name.Substring(state.clip.name.LastIndexOf('|') + 1)] = state;
                state.speed = 0;
                state.wrapMode = WrapMode.ClampForever;
            }
            surfaces = root.GetComponentsInChildren<SkinnedMeshRenderer>();
            if (bank == "SpiritFire" || bank == "WildFox" || bank == "WildPhoenix" || bank == "WildLizard" ||
                    bank == "WildInferno" || bank == "WildSalamander") {
                // The flame is a second skinned renderer that shares the first surface's mesh,
                // bones and bounds, so it deforms with the body. It is created after surfaces is
                // collected, so the emission loop in Sample never writes to it. All instances
                // share one flame material, created on first use.
                SkinnedMeshRenderer source = surfaces[0];
                GameObject wisp = new GameObject("Living flame");
                wisp.layer = source.gameObject.layer;
                wisp.transform.SetParent(source.transform, false);
                flame = wisp.AddComponent<SkinnedMeshRenderer>();
                flame.sharedMesh = source.sharedMesh;
                flame.bones = source.bones;
                flame.rootBone = source.rootBone;
                flame.localBounds = source.localBounds;
                flame.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (flameMaterial == null) { flameMaterial = new Material(Resources.Load<Shader>("SpiritFlame")); }
                flame.sharedMaterial = flameMaterial;
            }
            streams = System.Array.ConvertAll(surfaces, s => s.name == "Ichor");
            brightness = System.Array.ConvertAll(surfaces, s => s.name == "Ichor" ? 1.72f : s.name == "Carapace" ? 0.12f : 1f);
            Transform[] joints = root.GetComponentsInChildren<Transform>();
            crown = Array.Find(joints, b => b.name == "Crown");
            if (bank.StartsWith("WildSky", StringComparison.Ordinal) || bank == "WildRiftWraith") {
                BattleDirector director = parent.GetComponentInParent<BattleDirector>();
                if (director != null && director.Stage != null) {
                    string key = bank;
                    Transform hand = Array.Find(joints, b => b.name == "LHand");
                    director.Stage.TrackSky(this, key, hand, Array.Find(joints, b => b.name == "RHand"));
                }
            }
            if (bank == "WildWolf" || bank == "WildDrake" || bank == "WildStorm") {
                string limb = bank == "WildStorm" ? "Wrist" : "KneeF";
                // conductors holds the head and then the right and left wrist (storm bank) or
                // front knee (others), matching the head-to-limb endpoints that SampleLightning
                // uses.
                conductors = Array.ConvertAll(new[] { "Head", limb + "R", limb + "L" }, n => Array.Find(joints, b => b.name == n));
                bolts = new LineRenderer[2];
                for (int i = 0; i < bolts.Length; i++) {
                    LineRenderer beam = Detail(root.transform, "Discharge").gameObject.AddComponent<LineRenderer>();
                    bolts[i] = beam;
                    beam.positionCount = 13;
                    beam.useWorldSpace = true;
                    beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    beam.sharedMaterial = EnergySurface.Get("75C9FF");
                }
            }
            if (Mechanical || Spirit || Wild) {
                crest = Array.Find(joints, b => b.name == "Tip");
                // The strike trail hangs on the Crown bone, is off by default, and is switched on
                // only during a strike window in Sample.
                arc = crown.gameObject.AddComponent<TrailRenderer>();
                arc.emitting = false;
                arc.time = 0.085f;
                arc.minVertexDistance = 0.008f;
                arc.startWidth = 0.095f;
                arc.endWidth = 0f;
                arc.sharedMaterial = EnergySurface.Get(Mechanical ? "FF852F" : Tint);
                arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // If the probe bone (Crown for the whale, Vent otherwise) lies at negative local z,
            // the model is turned 180° about Y so that bone ends up on the positive side.
            Transform probe = whale ? crown : Array.Find(joints, b => b.name == "Vent");
            if (root.transform.InverseTransformPoint(probe.position).z < 0f) {
                root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
            // Poses the figure once right away, so it never shows an unsampled frame before the
            // first update.
            Sample(Time.time);
        }

        /// <summary>
        /// During a strike, a pulse plays only its sound or effect cue at the crown and the strike
        /// is not cut off. Otherwise a full Pulse action starts.
        /// </summary>
        internal void React()
        {
            if (dying) { return; }
            if (active == "Strike" && current != null) {
                if (fx) { fx.CharacterCue(bank, "Pulse", Source); }
                return;
            }
            Begin("Pulse");
        }

        /// <summary>
        /// seconds overrides the clip length when it is positive. key must be a clip suffix found
        /// in poses, or the dictionary lookup throws.
        /// </summary>
        public void Begin(string key, float seconds = 0f)
        {
            if (dying) { return; }
            // The flinch time is recorded before the strike check, so the eyes still flinch even
            // when a strike absorbs the hit.
            if ((Spirit || Wild) && key == "Flinch") { hurtAt = Time.time; }
            if (active == "Strike" && current != null && key == "Flinch") {
                if (fx) { fx.CharacterCue(bank, key, rig.transform.position); }
                return;
            }
            strikeTime = key == "Strike" ? 0f : -1f;
            // The previous clip is disabled before switching, so two actions never blend on top of
            // the idle.
            if (current != null) { current.enabled = false; }
            steps = 0;
            active = key;
            current = poses[key];
            started = Time.time;
            released = false;
            dying = key == "Rupture";
            duration = seconds > 0 ? seconds : current.length;
            if (fx) { fx.CharacterCue(bank, key, rig.transform.position); }
            Sample(started);
        }

        /// <summary>
        /// Called every frame with the current time. It blends idle and action, samples the rig,
        /// and then updates effects, which read bone positions only after the rig has been sampled.
        /// </summary>
        public void Sample(float now)
        {
            AnimationState idle = poses["Breathe"];
            idle.enabled = true;
            // The phase offset shifts the breathing loop, and the base glow swings 1.08 ± 0.16
            // over one breath.
            idle.time = Mathf.Repeat(now + offset, idle.length);
            idle.weight = 1f;
            float glow = 1.08f + 0.16f * Mathf.Sin(6.283185f * idle.time / idle.length);
            if (bank == "SpiritElectric") {
                // Raising a positive-only sine to the fifth power gives short spikes instead of a
                // smooth wave.
                glow *= 0.84f + 0.39f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(19f * now + offset)), 5f);
            }
            if (bank == "SpiritFire") {
                glow *= 0.91f + 0.11f * Mathf.Sin(21f * now + offset) + 0.07f * Mathf.Sin(37f * now);
            }
            if (bank == "SpiritWater") {
                glow *= 1.26f + 0.34f * Mathf.Sin(4f * now + offset);
            }
            string key = null;
            float t = 0f;
            if (current != null) {
                // t is normalized progress. For example, a 1.2 s clip started 0.6 s ago gives t =
                // 0.5. A strike uses strikeTime instead.
                t = strikeTime >= 0 ? strikeTime : Mathf.Clamp01((now - started) / duration);
                key = active;
                // Weight fades in over the first 10% of t (except for Root) and out over the last
                // 27% (12% for a planted walk). For example, at t = 0.05 the action weight is
                // SmoothStep(0, 1, 0.5) = 0.5, and idle gets the other 0.5. A dying figure keeps
                // full weight.
                float fade = dying ? 1f : Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(plantedStride && key == "Swim" ?
                    0.88f : 0.73f, 1f, t));
                if (!dying && key != "Root") { fade *= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.10f)); }
                // Adds a glow flash: a bell curve peaking at +2.2 at t = 0.55 for a strike, and
                // +2.8 at t = 0.28 for a pulse.
                if (key == "Strike") { glow += 2.2f * Mathf.Exp(-130f * (t - 0.55f) * (t - 0.55f)); }
                idle.weight = 1f - fade;
                current.enabled = true;
                current.weight = fade;
                current.normalizedTime = t;
                if (key == "Pulse") { glow += 2.8f * Mathf.Exp(-85f * (t - 0.28f) * (t - 0.28f)); }
                // While dying, glow ignores every earlier term and fades from 1.8 to 0 between t =
                // 0.29 and 0.54.
                if (dying) { glow = Mathf.Lerp(1.8f, 0f, Mathf.InverseLerp(0.29f, 0.54f, t)); }
                if (t >= 1f) {
                    // A finished action is dropped, so the next frame shows idle only. The death
                    // clip stays enabled and clamped on its last frame.
                    if (!dying) { current.enabled = false; current = null; }
                }
            }
            rig.Sample();
            if (bolts != null) {
                SampleLightning(now + offset, glow, (CourtSettings.LeafRate > 0f) && !dying);
            }
            // Every vine/halo is a rendered transient, so a disabled leaf-particle budget also hides these organs.
            if (currents != null || satellites != null) {
                // Details are hidden after 30% of the death clip, and during Root until t = 0.41,
                // the same point where the Root burst fires.
                SampleDetails(now + offset, glow, (CourtSettings.LeafRate > 0f) &&
                    (!dying || t < 0.3f) && (key != "Root" || t > 0.41f));
            }
            if (Mechanical || Spirit || Wild) {
                // The trail emits only while a strike's t is in [0.32, 0.63).
                arc.emitting = CourtSettings.LeafRate > 0f && key == "Strike" && t >= 0.32f && t < 0.63f;
                if (Spirit && !dying && fx && CourtSettings.LeafRate > 0f && now >= nextSpark) {
                    // The timer advances for every spirit, but only fire and water spirits emit
                    // sparks at the Tip bone. Electric spirits tick every 0.49 s and the others
                    // every 0.82 s.
                    nextSpark = now + (bank == "SpiritElectric" ? 0.49f : 0.82f);
                    if (bank == "SpiritFire" || bank == "SpiritWater") {
                        fx.Burst(crest.position, Tint, 2, 0.21f);
                    }
                }
                if (key == "Swim" && steps < 2) {
                    // Each threshold fires at most once per walk because steps advances past it. A
                    // frame that jumps over both thresholds fires one footfall now and the second
                    // on the next frame.
                    if (t >= (plantedStride ? (steps == 0 ? 0.37f : 0.71f) : (steps == 0 ? 0.25f : 0.75f))) {
                        steps++;
                        if (fx) {
                            fx.CharacterCue(bank, "Step", rig.transform.position);
                            if (Spirit && CourtSettings.LeafRate > 0f) {
                                fx.Burst(rig.transform.position, Tint, 5, 0.33f);
                            }
                        }
                    }
                }
            }
            // The flame's strength follows glow, capped at 1.4, and the flame hides when glow
            // drops to zero at the end of a death.
            if (flame) {
                flame.enabled = CourtSettings.LeafRate > 0f && glow > 0.01f;
                light.Clear();
                light.SetFloat("_SpiritPhase", offset);
                light.SetFloat("_Heat", Mathf.Min(1.4f, glow));
                flame.SetPropertyBlock(light);
            }
            float blink = Spirit || Wild ? Eyelids(now, key, t) : 0f;
            for (int surface = 0; surface < surfaces.Length; surface++) {
                SkinnedMeshRenderer mesh = surfaces[surface];
                light.Clear();
                if (Spirit || Wild) {
                    light.SetFloat("_Blink", blink);
                    light.SetFloat("_SpiritPhase", offset);
                }
                if (streams[surface]) {
                    // Only Ichor surfaces get a vertical texture offset that scrolls 1.48 times a
                    // second, wrapped to [0, 1).
                    light.SetVector("_BaseMap_ST", new Vector4(1f, 1f, 0f,
                        Mathf.Repeat(now * 1.48f + offset, 1f)));
                }
                float channel = brightness[surface];
                // Emission is glow multiplied by the surface's channel factor: 1.72 for Ichor,
                // 0.12 for Carapace and 1 otherwise.
                light.SetColor("_EmissionColor", Color.white * (glow * channel));
                mesh.SetPropertyBlock(light);
            }
            // One authored release burst per action on its own bank/tint; no plasma ring or dome.
            if (!released && fx &&
                ((dying && t >= 0.32f) || (key == "Root" && t >= 0.41f) ||
                 (key == "Pulse" && t >= 0.27f))) {
                // The flag is set even when effects are off, so raising the effect rate later in
                // the same action cannot fire a late burst.
                released = true;
                if (CourtSettings.LeafRate > 0f) {
                    // Root bursts just above the figure's origin, while pulse and death burst at
                    // the crown. Death uses the larger arguments, 24 and 1.14.
                    fx.Burst(key == "Root" ? rig.transform.position + Vector3.up * 0.09f : crown.position,
                        Tint, dying ? 24 : 12, dying ? 1.14f : 0.62f);
                }
            }
        }

        /// <summary>
        /// Returns 0 once dying, 1.34 while a strike or pulse is active, and 1 otherwise.
        /// </summary>
        internal float SkyEnergy { get { return dying ? 0f : (current != null && (active == "Strike" || active == "Pulse") ? 1.34f : 1f); } }

        /// <summary>
        /// World position of the Crown bone, used as the origin for pulse and impact cues.
        /// </summary>
        public Vector3 Source
        { get { return crown.position; } }
    }
}
