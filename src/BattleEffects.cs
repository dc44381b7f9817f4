/*
 * Plays pooled, rate-limited sound cues and spawns short visual effects for battle events. Awake
 * builds a fixed pool of audio voices and sorts battle clips into banks of up to three variations
 * keyed by name. Every sound entry point (footfalls, hits, actions, traits, faction performances,
 * character cues) picks a key and a gain and sends it to Play. Play keeps per-key state that all
 * callers share: the last play time for throttling, a variation counter and a rotating voice
 * cursor. The visual effects create temporary objects, animate them over a fraction of a second
 * and destroy them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    /// <summary>
    /// Needs an Arena on the same GameObject for screen-based panning and gain. Without one, cues
    /// still play, but centred and without screen-height scaling.
    /// </summary>
    public sealed class BattleEffects : MonoBehaviour
    {
        /// <summary>
        /// Fixed pool of twelve voices. A cue that finds every voice busy is dropped, unless it is
        /// one of the two decisive nuke keys.
        /// </summary>
        private readonly AudioSource[] voices = new AudioSource[12];
        /// <summary>
        /// Variation banks keyed by lane or cue name, as "Stomp" or "Traits/XPeak". Slots can be
        /// null when a variation clip is absent.
        /// </summary>
        private readonly Dictionary<string, AudioClip[]> clips = new Dictionary<string, AudioClip[]>();
        /// <summary>
        /// Next variation index per key. It can grow past the bank size because Play reduces it
        /// with a modulo when reading.
        /// </summary>
        private readonly Dictionary<string, int> sequence = new Dictionary<string, int>();
        /// <summary>
        /// Per-key dspTime of the last cue that actually started. Play ignores repeats of the same
        /// key closer together than its interval.
        /// </summary>
        private readonly Dictionary<string, double> lastCue = new Dictionary<string, double>();
        private readonly System.Random traitRandom = new System.Random();
        private readonly System.Random performanceRandom = new System.Random();
        /// <summary>
        /// Rotating start point for the free-voice scan, so successive cues spread across the pool
        /// instead of always reusing the first idle voice.
        /// </summary>
        private int nextVoice;
        private Arena arena;

        private void Awake()
        {
            arena = GetComponent<Arena>();
            // The voices start fully 2D. Play later switches individual voices to a partial 3D
            // blend for localized cues.
            for (int i = 0; i < voices.Length; i++)
            {
                var voice = new GameObject("Battle voice");
                voice.transform.SetParent(transform, false);
                var source = voice.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.dopplerLevel = 0f;
                voices[i] = source;
            }
            foreach (var clip in Resources.LoadAll<AudioClip>("Audio/Battle"))
            {
                // The last character of the clip name is the variation digit and the rest is the
                // lane, so "Boot0", "Boot1" and "Boot2" share the lane "Boot". Names must end in
                // 0, 1 or 2 to fit the three-slot bank.
                string lane = clip.name.Substring(0, clip.name.Length - 1);
                if (!clips.TryGetValue(lane, out var bank)) clips[lane] = bank = new AudioClip[3];
                bank[clip.name[clip.name.Length - 1] - '0'] = clip;
            }
        }

        internal void Trait(string trait, Vector3 point, bool peak, bool lost)
        {
            // Spaces are removed from the trait name and Loss takes precedence over Peak in the
            // key. A lost trait "Iron Will" becomes "Traits/IronWillLoss".
            string key = "Traits/" + trait.Replace(" ", "") + (lost ? "Loss" : peak ? "Peak" : "Rise");
            // The bank is loaded only once per key. Missing variations stay null, and Play returns
            // silently when the chosen slot is null.
            if (!clips.ContainsKey(key))
            {
                var bank = new AudioClip[3];
                for (int i = 0; i < 3; i++) bank[i] = Resources.Load<AudioClip>("Audio/" + key + i);
                clips[key] = bank;
                // A random starting variation means the first cue of each trait does not always
                // use slot 0.
                sequence[key] = traitRandom.Next(3);
            }
            // The gain checks peak before lost, and repeats of the same trait cue are held back
            // for 0.31 s.
            Play(key, peak ? 0.47f : lost ? 0.21f : 0.31f, point, 0.31);
        }

        /// <summary>
        /// Resolves a key to a clip, finds a voice, then sets priority, pan, 3D placement, pitch
        /// and volume before playing. The default interval of 0.052 s throttles only the same key;
        /// different keys never block each other.
        /// </summary>
        private void Play(string key, float gain, Vector3? position = null, double interval = 0.052)
        {
            double time = AudioSettings.dspTime;
            // dspTime is the audio clock, so throttling follows audio time rather than frame time.
            if (lastCue.TryGetValue(key, out double last) && time - last < interval) return;
            if (!clips.TryGetValue(key, out var variations))
            {
                // Keys starting with "Conquest/" are treated as full resource paths; all others
                // are looked up under Audio/. A failed load is not cached, so the next call tries
                // again.
                AudioClip loaded = Resources.Load<AudioClip>(key.StartsWith("Conquest/") ? key : "Audio/" + key);
                if (!loaded) return;
                variations = clips[key] = new[] { loaded };
            }
            // A key without a counter starts at variation 0. Example: a bank of 3 with a counter
            // of 4 plays slot 1.
            int variation = sequence.TryGetValue(key, out int count) ? count : 0;
            AudioClip clip = variations[variation % variations.Length];
            int active = 0;
            AudioSource choice = null;
            // One pass over all twelve voices does two things. It counts voices still playing,
            // which sets the overlap attenuation below, and it takes the first idle voice in
            // rotation order from nextVoice.
            for (int i = 0; i < voices.Length; i++)
            {
                AudioSource candidate = voices[(nextVoice + i) % voices.Length];
                if (candidate.isPlaying) active++;
                else if (choice == null) choice = candidate;
            }
            bool decisive = key == "Spells/Nuke Descent" || key == "Spells/Nuke Impact";
            if (choice == null && decisive)
            {
                foreach (var source in voices)
                    if (choice == null || source.priority > choice.priority) choice = source;
                choice.Stop();
            }
            if (choice == null || clip == null) return;
            bool trait = key.StartsWith("Traits/");
            bool regalia = key.StartsWith("Regalia", StringComparison.Ordinal);
            // The time is recorded only once the cue is certain to play, so cues dropped for lack
            // of a voice or clip do not start a throttle window.
            lastCue[key] = time;
            // Regalia cues step by a random 1 or 2 within the bank, trait cues by a random 1 or 2,
            // and all others by exactly 1. Example: regalia at variation 2 in a bank of 3 moves to
            // 0 or 1.
            sequence[key] = regalia ? (variation + performanceRandom.Next(1, 3)) % variations.Length : variation + (trait ? traitRandom.Next(1, 3) : 1);
            // The cursor advances on every played cue, even when the chosen voice came from later
            // in the scan.
            nextVoice = (nextVoice + 1) % voices.Length;
            choice.clip = clip;
            // Preserve unrelated voices when a cue must override a saturated pool.
            // They still fade quickly, but the confirmed move is no longer what gets
            // sacrificed if concurrent victory cues arrive together.
            choice.priority = decisive ? 64 : trait && key.Contains("Peak") ? 80 :
                regalia ? key.EndsWith("Impact", StringComparison.Ordinal) ? 91 :
                key.EndsWith("Step", StringComparison.Ordinal) ? 143 : 114 : 128;
            // Reset first, because a reused voice may still carry a shifted pitch from an earlier
            // localized cue.
            choice.pitch = 1f;
            // Anchor the sound in its battlefield directions. Face materials and
            // attackers can otherwise sound as though they belong to an off-camera
            // speaker, which makes confirmed play and its consequence feel unrelated.
            choice.panStereo = position.HasValue && arena && arena.View ?
                Mathf.Clamp((arena.View.WorldToViewportPoint(position.Value).x - .5f) * 1.15f, -.63f, .63f) : 0f;
            // Only these families get 3D placement; other cues are panned only. A cue without a
            // position is never localized.
            bool localized = position.HasValue && (trait || regalia || key.StartsWith("Nexus") ||
                key.StartsWith("Leviathan") || key.StartsWith("Striker") || key.StartsWith("Spirit"));
            // A blend of 0.48 mixes the 2D pan with 3D distance rolloff instead of making the
            // voice fully 3D.
            choice.spatialBlend = localized ? 0.48f : 0f;
            if (localized)
            {
                choice.transform.position = position.Value;
                choice.minDistance = 10f;
                // Keep these tactical sounds at least as small as the battlefield.
                // A wider field previously placed them beyond the usable range and
                // the Audio Listener could correctly report ordinary play as silent.
                choice.maxDistance = 32f;
                choice.rolloffMode = AudioRolloffMode.Linear;
                // Subtle source pitch keeps Regalia arrivals and landings from
                // flattening together while leaving the source audio untouched.
                choice.pitch = .984f + .016f * (variation % 3);
            }
            // Many small faction cues arrive together during Regalia turn changes.
            // Reserve a Nuke detonation's peak for that unmistakable event and
            // moderate ordinary overlap so the mix remains balanced when loud.
            choice.volume = decisive ? gain : gain / Mathf.Sqrt(1f + .63f * active);
            choice.Play();
        }

        /// <summary>
        /// Returns false when the school has no faction or no clip for the key is already loaded,
        /// so the caller can fall back to another sound. True means the cue was issued, though Play
        /// may still throttle or drop it.
        /// </summary>
        internal bool Performance(string school, string phase, Vector3 position)
        {
            string faction = school switch { "Astral" => "Aldous", "BrawlerConquest" => "Kaelen", "Charge" => "Warden", "Burn" => "Ember",
                "Freeze" => "Frost", _ => null };
            if (faction == null) return false;
            string key = "Regalia" + faction + phase;
            // Regalia keys are checked against what Awake loaded from Audio/Battle, so these clips
            // must sit there with digit-suffixed names.
            if (!clips.ContainsKey(key)) return false;
            bool warden = faction == "Warden";
            bool kaelen = faction == "Kaelen";
            // Warden is loudest and Kaelen next in every phase, and Release distinguishes only
            // Frost. Any phase not listed, such as an impact, falls to the last row.
            float gain = phase == "Step" ? (warden ? .46f : kaelen ? .34f : .27f) :
                phase == "Arrive" ? (warden ? .52f : kaelen ? .46f : .44f) :
                phase == "Receive" ? (warden ? .33f : kaelen ? .31f : .27f) :
                phase == "Depart" ? (warden ? .57f : kaelen ? .5f : .47f) :
                phase == "Gather" ? (warden ? .424f : kaelen ? .375f : .336f) :
                phase == "Release" ? (faction == "Frost" ? .398f : .46f) :
                (warden ? .845f : kaelen ? .71f : faction == "Frost" ? .588f : .68f);
            // Steps get a shorter throttle window, 0.055 s, than the other phases, 0.087 s, so
            // quick footfalls can repeat.
            Play(key, gain, position, phase == "Step" ? .055 : .087);
            return true;
        }

        internal void CharacterCue(string bank, string key, Vector3 position)
        {
            // Flinch is quiet, Rupture is loud, and every other key uses 0.4.
            float gain = key == "Flinch" ? .27f : key == "Rupture" ? .49f : .4f;
            if (arena && arena.View)
            {
                Vector3 viewport = arena.View.WorldToViewportPoint(position);
                // Cues near the bottom of the screen keep full gain, while those at the top drop
                // to 84 %. Example: a Rupture at viewport y = 0.75 gives 0.49 × Lerp(0.84, 1,
                // 0.25) = 0.49 × 0.88 ≈ 0.431.
                gain *= Mathf.Lerp(.84f, 1f, Mathf.Clamp01(1f - viewport.y));
            }
            // The former answering callouts were bursty and masked the deliberate
            // footfalls and swimming readouts the player relies on.
            if (key == "Swim" || key == "Step") gain = .22f;
            // Wild banks need all three variations under Audio/Wild/. If any is missing, nothing
            // is cached or played. Other banks go straight to Play's single-clip fallback.
            if (bank.StartsWith("Wild", StringComparison.Ordinal) && !clips.ContainsKey(bank + key))
            {
                var bankClips = new AudioClip[3];
                for (int i = 0; i < bankClips.Length; i++)
                {
                    bankClips[i] = Resources.Load<AudioClip>("Audio/Wild/" + bank + key + i);
                    if (!bankClips[i]) return;
                }
                clips[bank + key] = bankClips;
            }
            Play(bank + key, gain, position, .065);
        }

        /// <summary>
        /// General cues are scaled to 81 % of the requested volume and use Play's default throttle.
        /// </summary>
        public void Foley(string name, float volume, Vector3? position = null) => Play(name, volume * .81f, position);
        /// <summary>
        /// No position is passed, so the cue is centred and never localized. Side 0 plays
        /// "Standard" and any other value plays "Banner".
        /// </summary>
        public void Handoff(int side) => Play(side == 0 ? "Standard" : "Banner", 0.29f);

        /// <summary>
        /// Matches the card name exactly. Names that are not listed fall back to a plain boot step.
        /// </summary>
        public void Footfall(Card card, Vector3 position)
        {
            switch (card.name)
            {
                case "Aurelius the Warden": Play("Stomp", 0.58f, position); break;
                case "Primal Warrior": case "Valen the Bezerker": Play("Stomp", 0.41f, position); break;
                // Kaelen layers a quiet armour clink, throttled separately at 0.14 s, under the
                // boot.
                case "Kaelen the Conqueror": ArmorStep(position); Play("Boot", 0.38f, position); break;
                case "Mist Jelly": Play("MistWash", 0.24f, position); break;
                case "Healer": Play("Flutter", 0.34f, position); break;
                case "Seraphine, Guardian Angel": Play("FeatherBurst", 0.24f, position); break;
                // The two-key layers here play on separate voices; each key is throttled on its
                // own.
                case "Runekeeper": Play("Boot", 0.26f, position); Play("BrassClack", 0.09f, position); break;
                case "Field Engineer": Play("Boot", 0.36f, position); Play("BrassClack", 0.13f, position); break;
                case "Battering Ram": Play("Wheel", 0.39f, position); break;
                case "Tidal Ray": case "Tide Otter": case "Muddle": Play("Drip", 0.19f, position); break;
                case "Pebble Pup": Play("Stone", 0.24f, position); break;
                case "Razorback": case "Thunder Ram": Play("Stomp", 0.32f, position); break;
                case "Spark Hare": Play("Paw", 0.18f, position); break;
                default: Play("Boot", 0.28f, position); break;
            }
        }

        /// <summary>
        /// Action kinds that are not listed play nothing.
        /// </summary>
        public void Sound(ActionKind kind, Vector3 position)
        {
            switch (kind)
            {
                case ActionKind.Capture: Play("Banner", 0.14f, position, 0.18); break;
                case ActionKind.Deploy: Play("Boot", 0.39f, position); break;
                case ActionKind.Heal: Play("Drip", 0.27f, position); break;
                case ActionKind.Push: Play("Slide", 0.33f, position); break;
                case ActionKind.Defeat: case ActionKind.Eject: Play("Fall", 0.46f, position); break;
            }
        }

        public void LooseBolt(Vector3 position) => Play("String", 0.47f, position);

        public void Hit(Card attacker, Card defender, Vector3 position, bool dedicated = false)
        {
            // Retaliation is already represented by the defender's animation and
            // impact. Do not stack a full duplicate attack effect on that beat.
            switch (defender.ability)
            {
                case "Mist": Play("Splash", 0.32f, position); Burst(position + Vector3.up * .47f, "85EFF2", 9, .58f); break;
                case "Triage": Play("Flutter", .24f, position); Burst(position + Vector3.up * .47f, "EDDE81", 7, .53f); break;
                // Ring is a coroutine, so it is started here rather than awaited; it runs on this
                // component.
                case "RuneHeal": StartCoroutine(Ring(position, "E1BE67")); break;
                case "Guardian": Burst(position + Vector3.up * .56f, "FFF3CB", 10, .73f); break;
            }
            // Dedicated hits add only a light steel layer for armoured defenders and skip the
            // attacker's sound entirely.
            if (dedicated)
            {
                if (defender.name == "Soldier" || defender.name == "Bastion" || defender.name == "Shieldbearer")
                    Play("Steel", 0.169f, position);
                return;
            }
            string sound;
            switch (attacker.name)
            {
                case "Seraphine, Guardian Angel": sound = "SunLance"; break;
                case "Runekeeper": sound = "RuneCrack"; break;
                case "Valen the Bezerker": Play("AirRush", 0.28f, position); sound = "Steel"; break;
                case "Kaelen the Conqueror": Play("Steel", 0.29f, position); sound = "Fist"; break;
                case "Primal Warrior": Play("FuryRoar", 0.29f, position); sound = "Stone"; break;
                case "Archer": case "Musketeer": case "Vespera the Deadeye": case "Rowan the Sniper": case "Bounty Hunter": sound = "Bolt"; break;
                case "Bastion": case "Shieldbearer": sound = "Shield"; break;
                case "Soldier": sound = "Steel"; break;
                case "Battering Ram": case "Recruit": case "Villager": sound = "Timber"; break;
                case "Aurelius the Warden": case "Razorback": sound = "Stomp"; break;
                case "Pebble Pup": sound = "Stone"; break;
                case "Spark Hare": case "Thunder Ram": sound = "Storm"; break;
                case "Tidal Ray": case "Tide Otter": case "Muddle": sound = "Splash"; break;
                default: sound = "Fist"; break;
            }
            // Attackers with attack 15 or more hit at 0.72 instead of 0.61. Some cases above have
            // already layered an extra cue before this one.
            Play(sound, attacker.attack >= 15 ? 0.72f : 0.61f, position);
            // Armoured defenders get a steel layer unless the main sound is already Steel.
            if (sound != "Steel" && (defender.name == "Soldier" || defender.name == "Bastion" || defender.name == "Shieldbearer"))
                Play("Steel", 0.22f, position);
        }

        /// <summary>
        /// Five puffs drift out along the direction, spread apart by a fixed angle per index, rise,
        /// grow and fade out over about 0.38 s.
        /// </summary>
        public IEnumerator PowderSmoke(Vector3 origin, Vector3 direction)
        {
            Material fade = Resources.Load<Material>("MetalFade");
            var puffs = new Transform[5];
            var block = new MaterialPropertyBlock();
            for (int i = 0; i < puffs.Length; i++)
                puffs[i] = Forge.Part(transform, "Powder smoke", Forge.Gem, Vector3.zero, Vector3.one, fade);
            for (float t = 0; t < 1; t += Time.deltaTime / .38f)
            {
                for (int i = 0; i < puffs.Length; i++)
                {
                    var puff = puffs[i];
                    float angle = i * 2.4f;
                    // Puff i starts 0.025 × (i + 1) along the direction and moves 0.2 further. Its
                    // sideways offset and 0.13 rise grow with t.
                    puff.position = origin + direction * (.025f + i * .025f + .2f * t) +
                        new Vector3(Mathf.Cos(angle) * .062f * t, .13f * t, Mathf.Sin(angle) * .062f * t);
                    puff.localScale = Vector3.one * (.035f + .105f * t);
                    // The alpha falls from 0.32 to 0. One property block is reused for every puff,
                    // with the colour set each frame.
                    block.SetColor("_BaseColor", new Color(.68f, .66f, .61f, .32f * (1 - t)));
                    puff.GetComponent<Renderer>().SetPropertyBlock(block);
                }
                yield return null;
            }
            foreach (var puff in puffs) Destroy(puff.gameObject);
        }

        public IEnumerator Debris(Vector3 pos, bool dust = true)
        {
            // Timber materials stay isolated, so the fade ramp is the one shared shader.
            Material fadeMaterial = Resources.Load<Material>("MetalFade");
            // Without the fade material the coroutine ends before creating anything.
            if (!fadeMaterial) yield break;
            // Dust uses nine pieces over 0.56 s, bark five chips over 0.24 s.
            int count = dust ? 9 : 5;
            var objects = new GameObject[count];
            var renderers = new Renderer[count];
            var props = new MaterialPropertyBlock();
            for (int i = 0; i < count; i++)
            {
                var chip = objects[i] = new GameObject(dust ? "Stone dust" : "Bark chip");
                // Parenting under the effect keeps the battlefield clear if a
                // result transition or late animation coroutine is interrupted.
                chip.transform.SetParent(transform);
                chip.AddComponent<MeshFilter>().sharedMesh = Forge.Gem;
                renderers[i] = chip.AddComponent<MeshRenderer>();
                renderers[i].sharedMaterial = fadeMaterial;
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            for (float t = 0; t < 1; t += Time.deltaTime / (dust ? .56f : .24f))
            {
                for (int i = 0; i < count; i++)
                {
                    // A fixed angle step per index fans the pieces around the point on the ground
                    // plane.
                    float angle = i * 2.39996f;
                    var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    Transform chip = objects[i].transform;
                    // Dust rises steadily from 0.023 while spreading 0.29. Bark chips spread 0.2
                    // and hop in a sine arc that peaks at 0.1 when t = 0.5 and lands at t = 1.
                    chip.position = pos + direction * (dust ? .29f : .2f) * t +
                        Vector3.up * (dust ? .023f + .1f * t : .1f * Mathf.Sin(Mathf.PI * t));
                    chip.localScale = dust ? new Vector3(.13f, .063f, .12f) * (.4f + t) : new Vector3(.048f, .012f, .016f);
                    // Only bark chips tumble, turning 180 degrees about x; dust keeps a fixed
                    // orientation.
                    chip.rotation = Quaternion.Euler(0, i * 71, dust ? 0f : 180f * t);
                    // Bark stays opaque until it fades over the whole run, while dust never
                    // exceeds 0.34 alpha.
                    Color color = dust ? new Color(.46f, .37f, .26f, .34f * (1 - t)) : new Color(.29f, .16f, .07f, 1 - t);
                    props.SetColor("_BaseColor", color);
                    renderers[i].SetPropertyBlock(props);
                }
                yield return null;
            }
            foreach (var chip in objects) Destroy(chip);
        }

        public void Contact(Card target, Vector3 position, Vector3 direction)
        {
            // Gold decides the colour first, so a target that is both gold and stone uses the gold
            // colour but the stone block mesh.
            bool gold = target.HasTrait("Vanguard") || target.HasTrait("Siege");
            bool stone = target.HasTrait("Earth") || target.name == "Stone Wall";
            // The surface colour communicates whether the target was plated, earth,
            // or an unarmored body.
            var impact = new GameObject("Directional impact");
            impact.transform.position = position;
            var particles = impact.AddComponent<ParticleSystem>();
            // The system starts stopped and empty, and emission stays off. Only the manual Emit
            // calls below produce particles.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startSpeed = 0;
            main.startLifetime = .25f;
            main.gravityModifier = stone ? .85f : .48f;
            var emission = particles.emission;
            emission.enabled = false;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = stone ? Forge.Block : Forge.Gem;
            renderer.sharedMaterial = Forge.Metal(gold ? "D6B77D" : stone ? "A99B83" : "A5957B", gold ? .58f : .05f, gold ? .46f : 0f);
            particles.Play();
            // A horizontal perpendicular to the hit direction. It is zero when the direction is
            // vertical, which removes the lateral spread.
            var side = Vector3.Cross(Vector3.up, direction).normalized;
            int fragments = gold ? 4 : 3;
            for (int i = 0; i < fragments; i++)
            {
                // With three fragments the lateral offsets are -0.56, -0.16 and 0.24. Gold's
                // fourth fragment adds 0.64, so the spray leans to one side.
                float lateral = (i - 1.4f) * .4f;
                var emitParams = new ParticleSystem.EmitParams
                {
                    velocity = direction * (.4f + i * .14f) + side * lateral + Vector3.up * (.76f + .19f * (i % 3)),
                    startSize3D = gold ? new Vector3(.014f, .043f, .013f) : Vector3.one * (.02f + .005f * i),
                    startLifetime = .16f + .033f * i,
                    rotation = i * 31f
                };
                particles.Emit(emitParams, 1);
            }
            Destroy(impact, .45f);
        }

        public void Burst(Vector3 pos, string color, int count, float force) => EnergySurface.Sparks(pos, color, count, force);
        public void ShieldPlant(Vector3 at) => Play("Shield", 0.48f, at, 0.14);
        public void ArmorStep(Vector3 at) => Play("Steel", 0.12f, at, 0.14);
        public void ConquestImpact(Vector3 at) => Play("Stone", 0.24f, at, 0);

        /// <summary>
        /// The flight takes the first 46 % of 0.36 s, then lands. The impact callback fires exactly
        /// once, at landing.
        /// </summary>
        public IEnumerator RoyalTrace(Vector3 from, Vector3 to, bool ward, bool fury = false, string tint = null, string style = null, Action impact = null, bool waitForFade = true)
        {
            string color = tint ?? (fury ? "ED7151" : ward ? "7ABAF5" : "EDBD67");
            // The style defaults to "Burn" for fury and "Transfer" otherwise; an explicit tint or
            // style overrides the colour default.
            var cast = SpellRadiance.For(gameObject).Begin(style ?? (fury ? "Burn" : "Transfer"), from, to, color);
            bool arrived = false;
            for (float t = 0; t < 1; t += Time.deltaTime / .36f)
            {
                // Flight progress is rescaled so the trace reaches the target at 0 to 1 while t
                // runs only to 0.46.
                if (t < .46f) cast.Fly(t / .46f);
                else if (!arrived)
                {
                    cast.Land(false);
                    arrived = true;
                    impact?.Invoke();
                    // With waitForFade off, the caller resumes right after the impact instead of
                    // waiting out the rest of the 0.36 s.
                    if (!waitForFade) yield break;
                }
                yield return null;
            }
            // A large frame step can carry t from below 0.46 to 1 or more, skipping the landing
            // branch. This ensures the land and impact still happen.
            if (!arrived)
            {
                cast.Land(false);
                impact?.Invoke();
            }
        }

        public IEnumerator BladeSweep(Transform blade)
        {
            if (!blade) yield break;
            var filter = blade.GetComponent<MeshFilter>();
            if (!filter) yield break;
            Bounds bounds = filter.sharedMesh.bounds;
            // The tip is the end of the mesh bounds along local y, on the same side as the bounds
            // centre, so blades modelled pointing down still trail from the tip.
            Vector3 tip = bounds.center + Vector3.up * (bounds.center.y < 0 ? -bounds.extents.y : bounds.extents.y);
            var obj = new GameObject("Sword edge trail");
            obj.transform.position = blade.TransformPoint(tip);
            var trail = obj.AddComponent<TrailRenderer>();
            trail.time = .085f;
            trail.minVertexDistance = .012f;
            trail.startWidth = .085f;
            trail.endWidth = 0;
            trail.sharedMaterial = EnergySurface.Get("D5E8F3");
            // The trail follows the tip for about 0.19 s, or stops early if the blade is
            // destroyed.
            for (float t = 0; t < .19f && blade; t += Time.deltaTime)
            {
                obj.transform.position = blade.TransformPoint(tip);
                yield return null;
            }
            trail.emitting = false;
            // The delay outlasts the 0.085 s trail time, so the trail's tail can fade before
            // removal.
            Destroy(obj, .11f);
        }

        public IEnumerator Ring(Vector3 pos, string color, float radius = .51f)
        {
            var wave = SpellRadiance.For(gameObject).Begin("Wave", pos, pos, color);
            // The wave expands over about 1 / 3.5 ≈ 0.29 s before it is stopped.
            for (float t = 0; t < 1; t += Time.deltaTime * 3.5f)
            {
                wave.Wave(pos, radius, t);
                yield return null;
            }
            wave.Stop();
        }
    }
}
