/*
 * Runs an automated pass over the battle scene when the process is started with -valrerexCheck
 * followed by an output folder. A static hook adds one instance of this component once a scene
 * holding a BattleDirector loads, and Start then picks one test path from further command-line
 * flags. Each path drives the match through the same director, HUD and camera calls that player
 * input reaches. It throws when the rules state and what is shown disagree, and writes
 * screenshots, frame sequences or raw audio into the folder. Any logged error or exception, a
 * moved camera or the real-time deadline sets the shared failed flag, and the next Update then
 * quits with code 2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Valrerex
{
	/// <summary>
	/// Proves the playable scene by using the same pointer, camera and UI paths a player uses.
	/// </summary>
	public sealed class PlayerCheck : MonoBehaviour
	{
		/// <summary>
		/// Set by OnLog, by the camera watch and by early exits in Start and the long check. Once
		/// it is true, the next Update quits with exit code 2.
		/// </summary>
		private bool failed;
		/// <summary>
		/// Camera that LateUpdate holds still. While it is null the watch is off: it stays null
		/// until Start reaches the general path, and ReviewSpells sets it back to null.
		/// </summary>
		private Camera watched;
		/// <summary>
		/// Supplies the impact offset. LateUpdate subtracts it from the camera position before
		/// comparing, and separately limits its size.
		/// </summary>
		private BattleCamera controls;
		/// <summary>
		/// Pose the watched camera must keep. The woodland and camera checks move the camera on
		/// purpose and then re-seat these two fields to the new pose before any frame passes.
		/// </summary>
		private Vector3 fixedPosition;
		private Quaternion fixedRotation;
		/// <summary>
		/// Real-time second after which Update gives up. OnEnable sets it to 125 seconds from now,
		/// or 600 seconds when the spell or cosmic spell flag is present.
		/// </summary>
		private float deadline;

		/// <summary>
		/// Compares all 98 tiles shown by the arena with the owner the rules record, then the
		/// displayed blue total with the rules count. It throws on the first difference; the
		/// general turn loop calls it after each turn that leaves no winner.
		/// </summary>
		private static void CheckTerritory(BattleDirector d)
		{
			Battle b = d.Match;
			for (int i = 0; i < Battle.Area; i++)
			{
				int displayed = d.Arena.DisplayedOwner(i);
				if (displayed != b.Owner[i])
					throw new InvalidOperationException("Turn " + b.Turn + " tile " + i + " shows side " + displayed + ", expected " + b.Owner[i]);
			}
			if (d.Arena.BlueTerritory != b.BlueTiles)
				throw new InvalidOperationException("Turn " + b.Turn + " shows " + d.Arena.BlueTerritory + " blue tiles, expected " + b.BlueTiles);
		}
		/// <summary>
		/// Output directory taken from the argument after -valrerexCheck; every capture path is
		/// built under it.
		/// </summary>
		private string folder;

		/// <summary>
		/// Runs once after the first scene loads. It also subscribes to every later scene load, so
		/// a reloaded battle scene gets a chance to attach again.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Attach()
		{
			SceneManager.sceneLoaded += (_, _) => AttachInArena();
			AttachInArena();
		}

		private static void AttachInArena()
		{
			// Returns early when an instance already exists, for example one kept alive by
			// DontDestroyOnLoad in the long check, so two never run at once.
			if (FindFirstObjectByType<PlayerCheck>()) return;
			var args = Environment.GetCommandLineArgs();
			// Attaches only when the flag is followed by a value and the scene holds a
			// BattleDirector. For args {exe, -valrerexCheck, out}, at is 1 and folder becomes out;
			// a trailing -valrerexCheck gives at + 1 == Length and attaches nothing.
			int at = Array.IndexOf(args, "-valrerexCheck");
			if (at >= 0 && at + 1 < args.Length && FindFirstObjectByType<BattleDirector>())
				new GameObject("Playback verification").AddComponent<PlayerCheck>().folder = args[at + 1];
		}

		private void OnEnable()
		{
			// Listening to every log message means an exception escaping any coroutine here is
			// also caught. Unity logs those as LogType.Exception, so they fail the run without a
			// separate handler.
			Application.logMessageReceived += OnLog;
			var args = Environment.GetCommandLineArgs();
			deadline = Time.realtimeSinceStartup + (args.Contains("-spellReview") || args.Contains("-cosmicSpellProof") ? 600 : 125);
		}
		private void OnDisable() => Application.logMessageReceived -= OnLog;
		private void OnLog(string msg, string stack, LogType type)
		{
			// Errors, exceptions and the mesh-combine message count as failure; warnings and
			// ordinary logs never do.
			if (type == LogType.Error || type == LogType.Exception || msg.Contains("Cannot combine mesh"))
				failed = true;
		}
		/// <summary>
		/// Looked up again on every LateUpdate in which the reference is missing or destroyed.
		/// </summary>
		private BattleHud noticeHud;
		/// <summary>
		/// Each notice kind is captured at most once per instance. The card flow check requires
		/// both capturedDraw and capturedEnemy after a full turn end.
		/// </summary>
		private bool capturedEnemy, capturedDraw, capturedDamage;
		/// <summary>
		/// Number of consecutive frames a reveal has been showing; it goes back to zero on the
		/// first frame without one.
		/// </summary>
		private int revealFrames;

		private void LateUpdate()
		{
			if (!noticeHud) noticeHud = FindFirstObjectByType<BattleHud>();
			// Takes a single screenshot the first time a damage notice shows, and never again in
			// this instance.
			if (noticeHud && noticeHud.ShowingDamage && !capturedDamage)
			{
				capturedDamage = true;
				ScreenCapture.CaptureScreenshot(Path.Combine(folder, "Damage impact.png"));
			}
			if (noticeHud && noticeHud.HasReveal)
			{
				// Nothing happens on the first two frames of a reveal. On frame 3 the first reveal
				// of each side is saved. From then on it is dismissed, on the next frame for a
				// saved one and at once for any later one.
				if (++revealFrames >= 3)
				{
					bool enemy = noticeHud.IsOpponentReveal;
					if ((enemy && !capturedEnemy) || (!enemy && !capturedDraw))
					{
						ScreenCapture.CaptureScreenshot(Path.Combine(folder, enemy ? "Opponent played.png" : "You drew.png"));
						if (enemy) capturedEnemy = true; else capturedDraw = true;
					}
					else noticeHud.DismissReveal();
				}
			}
			else revealFrames = 0;
			// The watch is skipped until watched is set and while a finale runs. It fails when the
			// impact offset exceeds its limit, when the position minus that offset drifts more
			// than 0.00001 from fixedPosition, or when the rotation drifts by more than 0.001
			// degrees.
			if (watched && (!noticeHud || !noticeHud.GetComponent<BattleDirector>().FinaleActive)
				&& (controls.ImpactOffset.magnitude > 0.0181f
					|| Vector3.Distance(watched.transform.position - controls.ImpactOffset, fixedPosition) > 0.00001f
					|| Quaternion.Angle(watched.transform.rotation, fixedRotation) > 0.001f))
			{
				failed = true;
				Debug.LogError("Battle camera moved");
			}
		}
		private void Update()
		{
			// A timeout logs its own error before quitting. That log also sets failed through
			// OnLog, although Quit(2) is reached either way.
			if (failed || Time.realtimeSinceStartup > deadline)
			{
				if (!failed) Debug.LogError("Battle verification timed out");
				Application.Quit(2);
			}
		}
		/// <summary>
		/// Static, so it keeps counting across instances of this component. EndingPlayback maps the
		/// values 0 to 7 to a winner and an ending, and 8 to the exhaustion case.
		/// </summary>
		private static int endingIndex;

		private IEnumerator TutorialRun(BattleDirector d)
		{
			// Yields one frame so the state just set is drawn before the screenshot is queued. It
			// then yields two more frames before the caller continues.
			IEnumerator Shot(string name)
			{
				yield return null;
				ScreenCapture.CaptureScreenshot(Path.Combine(folder, name + ".png"));
				yield return null;
				yield return null;
			}

			BattleHud hud = d.GetComponent<BattleHud>();
			var g = d.Guide;
			// Tutorial playback runs at three times game speed.
			Time.timeScale = 3;
			// With the tour on, every slide is set and photographed in turn. The last slide also
			// runs the jewel exercise: finding jewel 2, then 0, 1 and 2 again, must leave all
			// three complete before FinishTour.
			if (g.tour)
			{
				for (int slide = 0; slide < BattleHud.TourLength; slide++)
				{
					g.lesson = slide;
					yield return Shot("Guide" + slide);
					if (slide != BattleHud.TourLength - 1) continue;
					hud.FindJewel(2);
					for (int j = 0; j < 3; j++) hud.FindJewel(j);
					if (!hud.JewelsComplete) throw new InvalidOperationException("Card exercise failed");
					yield return Shot("Jewels");
				}
				d.FinishTour();
			}
			// Loops until the finale completes. Coaching moments are photographed and resumed,
			// reveals are dismissed, and frames where the director is busy or no step is current
			// are skipped.
			while (!d.FinaleComplete)
			{
				if (hud.Coaching)
				{
					yield return Shot("Moment" + g.index + "_" + d.Match.Turn + "_" + hud.MomentCount);
					hud.ResumeLesson();
				}
				if (hud.HasReveal) hud.DismissReveal();
				if (d.Busy || g.Current == null) { yield return null; continue; }
				var step = g.Current;
				int index = g.index;
				// Each illustrated step asserts the board numbers its text relies on. For example,
				// the gain step needs 51 blue tiles recorded before the spell and 53 now; any
				// mismatch throws before the screenshot is taken.
				if (step.illustration == "gain")
				{
					if (g.tilesBeforeSpell != 51 || d.Match.BlueTiles != 53)
						throw new InvalidOperationException("Spell territory lesson no longer matches play");
				}
				if (step.illustration == "clash")
				{
					if (d.Match.At(49)?.HP != 19) throw new InvalidOperationException("Recruit health lesson no longer matches play");
				}
				if (step.illustration == "fury")
				{
					if (d.Match.At(49)?.Attack != 4) throw new InvalidOperationException("Recruit attack before potion");
				}
				if (step.title == "The final count")
				{
					if (d.Match.At(49)?.Attack != 34 || d.Match.Turn != 9)
						throw new InvalidOperationException("Final turn lesson no longer matches play");
				}
				yield return Shot("Lesson" + index);
				// There are three ways forward. A reading step is continued, a step that allows
				// ending the turn ends it, and every other step is a card play that first probes
				// the refusals.
				if (g.Reading) g.Continue();
				else if (g.CanEnd) d.RequestEnd();
				else
				{
					// An end request during a card step must be refused, which leaves the guide
					// index unchanged.
					d.RequestEnd();
					if (g.index != index) throw new InvalidOperationException("Early end accepted");
					// Picks the card after the lesson's card, wrapping with %. For example, card 4
					// in a five-card hand picks 0. The guide must refuse it and leave Selected at
					// -1 before the correct card is picked.
					int card = d.Match.Hands[0].FindIndex(c => c.name == step.card);
					d.PickCard((card + 1) % d.Match.Hands[0].Count);
					if (d.Selected != -1) throw new InvalidOperationException("Unexpected card selected");
					d.PickCard(card);
					yield return Shot("Target" + index);
					// Global spells go through ConfirmSpell. With no discard picked it must
					// refuse; after picking the Shieldbearer as the discard it must succeed.
					if (d.UsesPlayCard)
					{
						if (d.ConfirmSpell()) throw new InvalidOperationException("Missing discard accepted");
						d.PickCard(d.Match.Hands[0].FindIndex(c => c.name == "Shieldbearer"));
						if (!d.ConfirmSpell()) throw new InvalidOperationException("Guided discard failed");
					}
					else
					{
						// Board plays must first refuse tile 0. Then the lesson tile's centre,
						// projected to the screen, has to ray-pick back to that same tile, must
						// not lie under the HUD, and must accept the deploy.
						if (d.TryDeploy(card, 0)) throw new InvalidOperationException("Wrong tile accepted");
						Vector3 targetScreen = d.Arena.View.WorldToScreenPoint(Arena.Point(step.tile));
						if (d.Arena.Pick(targetScreen) != step.tile || hud.OverUI(targetScreen) || !d.TryDeploy(card, step.tile))
							throw new InvalidOperationException("Guided target failed " + step.card);
						d.Selected = -1;
					}
				}
				// Every handled step must advance the guide by exactly one. A stalled or skipped
				// index throws here.
				if (g.index != index + 1) throw new InvalidOperationException("Tutorial stalled at " + index);
				Debug.Log("Guided step " + index + " passed");
				yield return null;
			}
			// Red's count is derived as 98 minus blue. The guided match must end with winner 0,
			// turn 10 and score turn 10, with more than 49 blue tiles and no step left; for
			// example, 50 blue gives Red 48 and passes.
			string result = "Blue " + d.Match.BlueTiles + ", Red " + (Battle.Area - d.Match.BlueTiles) + ", winner " + d.Match.Winner + ", turn " + d.Match.Turn + ", score turn " + d.Match.ScoreTurn + ", step " + g.index;
			if (d.Match.Winner != 0 || d.Match.ScoreTurn != 10 || d.Match.Turn != 10 || d.Match.BlueTiles <= 49
				|| g.Current != null) throw new InvalidOperationException("Unexpected tutorial outcome: " + result);
			// A tour run must have produced exactly six coaching moments.
			if (g.tour && hud.MomentCount != 6) throw new InvalidOperationException("Missing combat lesson");
			yield return Shot("Complete");
			// Turns the editions view on for a single screenshot and off again before quitting.
			hud.editions = true;
			yield return Shot("Editions");
			hud.editions = false;
			Debug.Log("Guided match completed: " + result);
			Application.Quit(0);
		}
		/// <summary>
		/// Captures 105 frames with captureFramerate 15 and timeScale 1, so the frames cover 7
		/// seconds of game time whatever the real frame rate. It then restores the previous time
		/// scale. The caller starts it alongside the turn loop and does not wait for it.
		/// </summary>
		private IEnumerator Film()
		{
			string dir = Path.Combine(folder, "Frames");
			Directory.CreateDirectory(dir);
			float speed = Time.timeScale;
			Time.timeScale = 1; Time.captureFramerate = 15;
			for (int i = 0; i < 105; i++)
			{
				ScreenCapture.CaptureScreenshot(Path.Combine(dir, i.ToString("D3") + ".png"));
				yield return null;
			}
			Time.captureFramerate = 0; Time.timeScale = speed;
		}
		/// <summary>
		/// Renders the battle camera off screen at 1280x800 and writes numbered JPEG frames
		/// together with 16-bit PCM from AudioRenderer. captureFramerate is fixed at 30 so each
		/// frame advances game time by the same step as its audio chunk.
		/// </summary>
		private IEnumerator RecordVanguardTurn(BattleDirector director)
		{
			string dir = Path.Combine(folder, "Vanguard film");
			Directory.CreateDirectory(dir);
			var camera = director.Arena.View;
			var old = camera.targetTexture;
			var target = RenderTexture.GetTemporary(1280, 800, 24);
			var picture = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
			// Mono speakers give one channel; any other speaker mode is recorded as two.
			// format.txt stores the sample rate and channel count needed to read the headerless
			// audio.pcm.
			int channels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
			int speed = UnityEngine.Time.captureFramerate;
			UnityEngine.Time.captureFramerate = 30;
			// Throws before the PCM file is opened if audio capture cannot start.
			if (!AudioRenderer.Start()) throw new InvalidOperationException("Could not capture battle audio.");
			File.WriteAllText(Path.Combine(dir, "format.txt"), AudioSettings.outputSampleRate + " " + channels);
			using var pcm = new BinaryWriter(File.Create(Path.Combine(dir, "audio.pcm")));
			try
			{
				for (int frame = 0; frame < 700; frame++)
				{
					// The turn ends at frame 16, so the first frames show the staged board before
					// play begins.
					if (frame == 16) director.RequestEnd();
					// After the frame has drawn, the camera renders once more into the temporary
					// texture. The previous target and active texture are then put back before the
					// next normal render.
					yield return new WaitForEndOfFrame();
					var active = RenderTexture.active;
					camera.targetTexture = target; camera.Render();
					RenderTexture.active = target;
					picture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
					picture.Apply();
					camera.targetTexture = old; RenderTexture.active = active;
					File.WriteAllBytes(Path.Combine(dir, frame.ToString("D4") + ".jpg"),
						picture.EncodeToJPG(90));
					// The per-frame sample count is multiplied by the channel count to size the
					// interleaved buffer. For example, 1600 samples in stereo fill 3200 floats.
					int count = AudioRenderer.GetSampleCountForCaptureFrame() * channels;
					using var samples = new NativeArray<float>(count, Allocator.Temp);
					if (AudioRenderer.Render(samples))
						for (int i = 0; i < count; i++) pcm.Write((short)(Mathf.Clamp(samples[i], -1f, 1f) * 32767));
					// Stops once the turn has started (after frame 16) and the director is idle.
					// Otherwise it stops at 700 frames.
					if (frame > 16 && !director.Busy) break;
				}
			}
			finally
			{
				// Runs whether the loop ends normally or throws. It stops audio capture, restores
				// the capture rate and the camera target, and releases both textures.
				AudioRenderer.Stop();
				UnityEngine.Time.captureFramerate = speed;
				camera.targetTexture = old;
				RenderTexture.ReleaseTemporary(target);
				UnityEngine.Object.Destroy(picture);
			}
		}
		/// <summary>
		/// Stages a Recruit charge against a Soldier and records the exchange. PNG frames and
		/// optional PCM are written until a fixed frame count, and the first frame where the
		/// Soldier's shown health drops is checked as the impact.
		/// </summary>
		private IEnumerator RamReview(BattleDirector d, Card[] cards)
		{
			d.Match.EndTurn(Array.Empty<int>());
			d.Match.EndTurn(Array.Empty<int>());
			var card = cards.Single(c => c.name == "Recruit");
			var soldier = cards.Single(c => c.name == "Soldier");
			// The red Soldier is added straight to the rules state with a negative id. Its queued
			// Deploy action is what lets the director later map defender.Id to a piece.
			var defender = new Fighter(soldier, 1, 50, -24);
			d.Match.Units.Add(defender);
			d.Match.Events.Add(new BattleAction(ActionKind.Deploy, defender, 50, 50, null, 0, 0, null, false));
			// Replaces hand slot 0 with the Recruit so TryDeploy(0, 48) plays that card.
			d.Match.Hands[0][0] = card;
			if (!d.TryDeploy(0, 48)) throw new InvalidOperationException("Recruit review deployment failed");
			while (d.Busy) yield return null;
			var recruit = d.Pieces[d.Match.At(48).Id];
			var target = d.Pieces[defender.Id];
			bool shoulderReview = Environment.GetCommandLineArgs().Contains("-shoulderReview");
			if (shoulderReview)
			{
				// In the shoulder variant, the Recruit's rules health and shown health are set to
				// exactly one Soldier attack, and red gets no hand or mana. The Recruit must then
				// be gone by the end of the recording.
				recruit.Unit.HP = recruit.DisplayHP = soldier.attack;
				d.Match.Hands[1].Clear();
				d.Match.Mana[1] = 0;
			}
			var hud = d.GetComponent<BattleHud>();
			// Places the inspection pointer at the HUD origin for the whole recording and clears
			// it afterwards.
			hud.InspectionPointer = new Vector2(0, 0);
			string dir = Path.Combine(folder, "Ram sequence");
			Directory.CreateDirectory(dir);
			UnityEngine.Time.captureFramerate = 30;
			int impact = -1;
			int channels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
			// Unlike the vanguard film, a failed audio start here only skips the audio and does
			// not throw.
			bool recording = AudioRenderer.Start();
			File.WriteAllText(Path.Combine(dir, "audio-format.txt"),
				AudioSettings.outputSampleRate + " " + channels);
			using var pcm = new BinaryWriter(File.Create(Path.Combine(dir, "game.pcm")));
			// The shoulder variant records 165 frames; the plain run records 86.
			for (int frame = 0; frame < (shoulderReview ? 165 : 86); frame++)
			{
				// The turn ends at frame 9. Red's hand and mana are cleared again afterwards
				// because the turn change may have refilled them.
				if (frame == 9)
				{
					d.RequestEnd();
					if (shoulderReview) { d.Match.Hands[1].Clear(); d.Match.Mana[1] = 0; }
				}
				yield return new WaitForEndOfFrame();
				// The impact is the first frame where the Soldier shows less than full health. At
				// that frame the ram tip must be within 0.22 of tile 50's centre, the Recruit must
				// stand on 49, and the shown health must equal hp minus the Recruit's attack, for
				// example 20 - 4 = 16.
				if (impact < 0 && target.DisplayHP < soldier.hp)
				{
					impact = frame;
					Vector3 tip = recruit.RamTip, core = Arena.Point(50);
					// Only x and z are compared, so the tip's height does not count toward the
					// distance.
					float distance = Vector2.Distance(new Vector2(tip.x, tip.z), new Vector2(core.x, core.z));
					if (distance > 0.22f || target.DisplayHP != soldier.hp - card.attack || recruit.Unit.Tile != 49)
						throw new InvalidOperationException("Recruit missed the staged impact: " + distance + " HP " + target.DisplayHP);
					// impact.txt records which frame number the contact fell on.
					File.WriteAllText(Path.Combine(dir, "impact.txt"), frame.ToString());
					Debug.Log("Timber contact at frame " + frame + "; horizontal distance to Soldier center " + distance + "; HP " + target.DisplayHP);
				}
				if (recording)
				{
					int count = AudioRenderer.GetSampleCountForCaptureFrame() * channels;
					using var samples = new NativeArray<float>(count, Allocator.Temp);
					if (AudioRenderer.Render(samples))
						for (int i = 0; i < count; i++) pcm.Write((short)(Mathf.Clamp(samples[i], -1f, 1f) * 32767));
				}
				ScreenCapture.CaptureScreenshot(Path.Combine(dir, frame.ToString("D3") + ".png"));
			}
			if (recording) AudioRenderer.Stop();
			// A destroyed Recruit piece tests false in Unity, so this throws only if the Recruit
			// is still on the board.
			if (shoulderReview && recruit) throw new InvalidOperationException("Recruit defeat incomplete");
			if (impact < 0) throw new InvalidOperationException("No timber impact in the recorded sequence");
			UnityEngine.Time.captureFramerate = 0;
			hud.InspectionPointer = null;
			while (d.Busy) yield return null;
		}
		/// <summary>
		/// Builds one model at an off-board stage and sets its animation fields by hand from the
		/// frame number. It renders 150 frames at 24 per second to PNGs through a disabled
		/// orthographic camera.
		/// </summary>
		private IEnumerator CreatureStudy(Card card)
		{
			Vector3 stage = new Vector3(150, 0, 150);
			var go = new GameObject("Hunter performance review");
			go.transform.position = stage;
			var piece = go.AddComponent<Miniature>();
			piece.Sculpt(new Fighter(card, 0, 0, 41), false);
			bool storm = card.name == "Thunder Ram";
			// The Thunder Ram must use the Stormhorn rig and any other card the Hunter rig;
			// otherwise it throws.
			if (storm ? !piece.UsesStormhorn : !piece.UsesHunter) throw new InvalidOperationException("Missing supplied " + card.name);
			go.transform.rotation = Quaternion.Euler(0, 146, 0);
			var cameraObject = new GameObject("Hunter inspection camera");
			var lens = cameraObject.AddComponent<Camera>();
			// The camera is disabled, so it draws only on the explicit Render calls below.
			lens.enabled = false; lens.orthographic = true; lens.orthographicSize = .68f;
			lens.clearFlags = CameraClearFlags.SolidColor; lens.backgroundColor = new Color(.16f, .18f, .19f);
			lens.transform.rotation = Quaternion.Euler(16, 0, 0);
			// The camera sits 4 units back along its own view axis from a point 0.53 above the
			// stage.
			lens.transform.position = stage + Vector3.up * .53f - lens.transform.forward * 4f;
			var rt = new RenderTexture(560, 560, 24);
			rt.Create(); lens.targetTexture = rt;
			var image = new Texture2D(560, 560, TextureFormat.RGB24, false);
			string dir = Path.Combine(folder, storm ? "Stormhorn study" : "Hunter study");
			Directory.CreateDirectory(dir);
			UnityEngine.Time.captureFramerate = 24;
			for (int frame = 0; frame < 150; frame++)
			{
				// Arrival rises over frames 0 to 13. Stride repeats a 15-frame cycle from 34 to 63
				// and is 0 otherwise; for example, frame 41 gives 7/15 ≈ 0.47.
				piece.Arrival = Mathf.Clamp01(frame / 13f);
				piece.Stride = frame < 34 || frame >= 64 ? 0 : ((frame - 34) % 15) / 15f;
				// RamReady eases up over frames 64 to 77 and back down over 85 to 98. For example,
				// frame 80 gives 1 × (1 − 0) = 1.
				piece.RamReady = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(64, 77, frame))
					* (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(85, 98, frame)));
				// The kick is a half sine over frames 77 to 83, peaking at frame 80 with sin(π/2)
				// = 1. Recoil does the same over frames 108 to 118, and the fall runs from 123 to
				// 149.
				piece.HunterKick = frame >= 77 && frame <= 83 ? Mathf.Sin((frame - 77) * Mathf.PI / 6f) : 0;
				piece.Reload = Mathf.InverseLerp(84, 102, frame);
				piece.Recoil = frame >= 108 && frame <= 118 ? Mathf.Sin((frame - 108) * Mathf.PI / 10f) : 0;
				piece.HunterFall = Mathf.InverseLerp(123, 149, frame);
				if (storm)
				{
					piece.StormFall = piece.HunterFall;
					// Before frame 77 the swing follows −0.5 × RamReady. From 77 to 81 it lerps
					// from −0.5 toward 1; frame 80 gives 0.4. From 82 it eases back to 0 by frame
					// 94.
					piece.Swing = frame < 77 ? -.5f * piece.RamReady : frame < 82 ? Mathf.Lerp(-.5f, 1, (frame - 77) / 5f) : 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(82, 94, frame));
					// Contact fires only once, at frame 82, at a point given in the model's local
					// space.
					if (frame == 82) piece.StormContact(go.transform.TransformPoint(new Vector3(0, .36f, .69f)));
				}
				yield return new WaitForEndOfFrame();
				lens.Render();
				var old = RenderTexture.active;
				RenderTexture.active = rt; image.ReadPixels(new Rect(0, 0, 560, 560), 0, 0); image.Apply();
				RenderTexture.active = old;
				File.WriteAllBytes(Path.Combine(dir, frame.ToString("D3") + ".png"), image.EncodeToPNG());
			}
			UnityEngine.Time.captureFramerate = 0;
			lens.targetTexture = null; rt.Release(); Destroy(rt); Destroy(image);
			Destroy(cameraObject); Destroy(go);
		}

		/// <summary>
		/// Places two Recruit models side by side, the left sculpted with the flag true and the
		/// right with it false. It then animates both identically and renders 96 frames to PNGs.
		/// </summary>
		private IEnumerator RecruitStudy(Card card)
		{
			string dir = Path.Combine(folder, "Recruit study");
			Directory.CreateDirectory(dir);
			var stage = new Vector3(150, 0, 150);
			var pieces = new Miniature[2];
			for (int i = 0; i < 2; i++)
			{
				var go = new GameObject("Comparison " + (i == 0 ? "Recruit" : "Recruit"));
				var p = go.AddComponent<Miniature>();
				go.transform.position = stage + Vector3.right * (i == 0 ? -.58f : .58f);
				p.Sculpt(new Fighter(card, 0, 0, 10), i == 0);
				go.transform.rotation = Quaternion.Euler(0, 155, 0);
				pieces[i] = p;
			}
			// Each model must carry a different component, TimberRecruit on the right and
			// RecruitMotion on the left; otherwise it throws.
			if (!pieces[1].GetComponentInChildren<TimberRecruit>() || !pieces[0].GetComponentInChildren<RecruitMotion>())
				throw new InvalidOperationException("Recruit comparison failed to load distinct models");
			var camera = new GameObject("Comparison camera").AddComponent<Camera>();
			camera.enabled = false;
			camera.orthographic = true; camera.orthographicSize = .7f;
			camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.115f, .145f, .16f);
			camera.transform.rotation = Quaternion.Euler(45, 0, 0);
			camera.transform.position = stage + Vector3.up * .54f - camera.transform.forward * 4f;
			var rt = new RenderTexture(960, 512, 24, RenderTextureFormat.ARGB32);
			rt.Create(); camera.targetTexture = rt;
			var picture = new Texture2D(960, 512, TextureFormat.RGB24, false);
			UnityEngine.Time.captureFramerate = 24;
			for (int frame = 0; frame < 96; frame++)
			{
				foreach (var p in pieces)
				{
					// Stride runs 0 to 1 over frames 24 to 47. Over frames 48 to 71 the swing
					// winds back to −0.5 by 30% of the window, sweeps to 1 by 54%, then falls
					// toward 0. Recoil is a half sine from frame 72 that peaks at 84.
					float local = (frame - 24) / 24f;
					p.Stride = frame >= 24 && frame < 48 ? local : 0;
					local = (frame - 48) / 24f;
					p.Swing = frame < 48 || frame >= 72 ? 0
						: local < .3f ? -.5f * local / .3f
						: local < .54f ? Mathf.Lerp(-.5f, 1, (local - .3f) / .24f)
						: 1 - (local - .54f) / .46f;
					p.Recoil = frame >= 72 ? Mathf.Sin((frame - 72) * Mathf.PI / 24f) : 0;
				}
				yield return new WaitForEndOfFrame();
				camera.Render();
				var old = RenderTexture.active;
				RenderTexture.active = rt;
				picture.ReadPixels(new Rect(0, 0, 960, 512), 0, 0);
				picture.Apply();
				RenderTexture.active = old;
				File.WriteAllBytes(Path.Combine(dir, frame.ToString("D3") + ".png"), picture.EncodeToPNG());
			}
			UnityEngine.Time.captureFramerate = 0;
			camera.targetTexture = null; rt.Release(); Destroy(rt); Destroy(picture);
			Destroy(camera.gameObject);
			foreach (var p in pieces) Destroy(p.gameObject);
		}
		/// <summary>
		/// For each card it builds the model at a fixed stage, waits a frame, and fits an
		/// orthographic camera to its bounds. It then saves one PNG. Extra flags add idle
		/// sequences, affliction states, pose frames and grip close-ups before the model is
		/// destroyed.
		/// </summary>
		private IEnumerator Portraits(Card[] cards)
		{
			string dir = Path.Combine(folder, "Portraits");
			Directory.CreateDirectory(dir);
			var cameraObject = new GameObject("Model inspection");
			var lens = cameraObject.AddComponent<Camera>();
			lens.enabled = false;
			lens.orthographic = true;
			lens.clearFlags = CameraClearFlags.SolidColor;
			lens.backgroundColor = new Color(.115f, .145f, .16f);
			lens.nearClipPlane = .05f; lens.farClipPlane = 9f;
			var rt = new RenderTexture(640, 640, 24, RenderTextureFormat.ARGB32);
			rt.Create(); lens.targetTexture = rt;
			var picture = new Texture2D(640, 640, TextureFormat.RGB24, false);
			var stage = new Vector3(150, 0, 150);
			foreach (var card in cards)
			{
				var go = new GameObject(card.name);
				go.transform.position = stage;
				var unit = go.AddComponent<Miniature>();
				unit.Sculpt(new Fighter(card, 0, 0, 7), false);
				go.transform.rotation = Quaternion.Euler(0, card.name == "Tidal Ray" ? 135 : 180, 0);
				// Waits one frame before the skinned mesh and bounds are read.
				yield return null;
				var model = go.GetComponentInChildren<SkinnedMeshRenderer>();
				lens.transform.rotation = Quaternion.Euler(45, 0, 0);
				bool idle = Environment.GetCommandLineArgs().Contains("-idleReview");
				// Idle runs and conquest models use the Miniature's inspection bounds; all others
				// use the local bounds of the first skinned mesh found.
				var geo = idle || go.GetComponent<ConquestModel>() ? unit.InspectionBounds : model.sharedMesh.bounds;
				var focus = go.transform.TransformPoint(geo.center);
				lens.transform.position = focus - lens.transform.forward * 3.5f;
				// The orthographic size is 0.6 of the largest extent; for example, an extent of
				// 1.2 gives a half-height of 0.72.
				lens.orthographicSize = Mathf.Max(geo.size.x, geo.size.z, geo.size.y) * .6f;
				if (idle)
				{
					if (!go.GetComponentInChildren<IdleVisual>()) throw new InvalidOperationException("Missing idle visuals on " + card.name);
					// Idle portraits widen by 25% with a floor of 0.48; for example, 0.3 becomes
					// 0.375 and then 0.48.
					lens.orthographicSize = Mathf.Max(.48f, lens.orthographicSize * 1.25f);
					// These two creatures also get 30 frames at 12 per second in their own folder.
					if (card.name == "Cinder Fox" || card.name == "Electric Elemental")
					{
						string frames = Path.Combine(folder, card.name);
						Directory.CreateDirectory(frames);
						UnityEngine.Time.captureFramerate = 12;
						for (int frame = 0; frame < 30; frame++)
						{
							yield return null;
							lens.Render(); var old = RenderTexture.active;
							RenderTexture.active = rt; picture.ReadPixels(new Rect(0, 0, 640, 640), 0, 0); picture.Apply();
							RenderTexture.active = old;
							File.WriteAllBytes(Path.Combine(frames, frame.ToString("D2") + ".png"), picture.EncodeToPNG());
						}
						UnityEngine.Time.captureFramerate = 0;
					}
				}
				lens.Render();
				var previous = RenderTexture.active;
				RenderTexture.active = rt; picture.ReadPixels(new Rect(0, 0, 640, 640), 0, 0); picture.Apply();
				RenderTexture.active = previous;
				File.WriteAllBytes(Path.Combine(dir, card.name + ".png"), picture.EncodeToPNG());
				if (card.name == "Pyromancer" && Environment.GetCommandLineArgs().Contains("-mageCheck"))
				{
					var status = go.AddComponent<ElementalStatus>();
					string[] states = { "Burn", "Freeze", "Both", "Clear" };
					for (int i = 0; i < states.Length; i++)
					{
						// Set(false, …) carries burn and Set(true, …) carries freeze. Burn turns
						// on only the first, Freeze only the second, Both both, and Clear neither.
						status.Set(false, states[i] == "Burn" || states[i] == "Both");
						status.Set(true, states[i] == "Freeze" || states[i] == "Both");
						yield return new WaitForEndOfFrame();
						lens.Render(); RenderTexture.active = rt;
						picture.ReadPixels(new Rect(0, 0, 640, 640), 0, 0); picture.Apply(); RenderTexture.active = previous;
						File.WriteAllBytes(Path.Combine(dir, "Afflicted " + states[i] + ".png"), picture.EncodeToPNG());
					}
				}
				// Only these traits and named cards get pose frames, and only when -fighterPoses
				// is also given.
				if (card.HasTrait("Mage") || card.name == "Villager" || card.HasTrait("Support") || card.HasTrait("Marksman") || card.HasTrait("Brawler")
					|| card.name == "Soldier" || card.name == "Pit Fighter" || card.name == "Street Fighter"
					|| card.name == "Aurelius the Warden" || card.name == "Bastion" || card.name == "Shieldbearer")
				{
				if (Environment.GetCommandLineArgs().Contains("-fighterPoses"))
				{
					go.transform.rotation = Quaternion.Euler(0, 125, 0);
					lens.transform.rotation = Quaternion.Euler(24, 0, 0);
					lens.transform.position = go.transform.TransformPoint(geo.center) - lens.transform.forward * 3.5f;
					lens.orthographicSize = .85f;
					lens.transform.position += lens.transform.right * .14f;
					// Marksmen get an extra Aim clip. Step sets stride to 0.25, Strike sets swing
					// to 1, Aim sets swing to −0.5, and the other fields are zero.
					string[] clips = card.HasTrait("Marksman") ? new[] { "Guard", "Step", "Aim", "Strike" } : new[] { "Guard", "Step", "Strike" };
					for (int i = 0; i < clips.Length; i++)
					{
						unit.Stride = clips[i] == "Step" ? .25f : 0;
						unit.Swing = clips[i] == "Strike" ? 1 : (clips[i] == "Aim" ? -.5f : 0);
						// Waits one frame for the pose to apply, then for the end of frame, before
						// rendering.
						yield return null; yield return new WaitForEndOfFrame();
						lens.Render(); RenderTexture.active = rt;
						picture.ReadPixels(new Rect(0, 0, 640, 640), 0, 0); picture.Apply(); RenderTexture.active = previous;
						File.WriteAllBytes(Path.Combine(dir, card.name + " " + clips[i] + ".png"), picture.EncodeToPNG());
						// For each FingerGrip it renders a close-up, then restores the camera pose
						// and size. The grip on bone 5 of CompanyMotion is filed as left and every
						// other grip as right.
						if (Environment.GetCommandLineArgs().Contains("-itemCheck")) foreach (var grip in go.GetComponentsInChildren<FingerGrip>())
						{
							Vector3 grasp = grip.GripCenter;
							Vector3 viewPoint = lens.transform.position; Quaternion viewRotation = lens.transform.rotation;
							bool first = grip.transform == go.GetComponentInChildren<CompanyMotion>().bones[5];
							lens.transform.position = grasp + go.transform.TransformDirection(new Vector3(first ? -1 : 1, .12f, .37f)) * 2f;
							lens.transform.LookAt(grasp); lens.orthographicSize = .125f;
							lens.Render(); RenderTexture.active = rt;
							picture.ReadPixels(new Rect(0, 0, 640, 640), 0, 0); picture.Apply(); RenderTexture.active = previous;
							File.WriteAllBytes(Path.Combine(dir, card.name + " " + clips[i] + (first ? " left" : " right") + ".png"), picture.EncodeToPNG());
							lens.transform.SetPositionAndRotation(viewPoint, viewRotation); lens.orthographicSize = .85f;
						}
						if (card.HasTrait("Marksman") && Environment.GetCommandLineArgs().Contains("-gripCheck"))
						{
							// Same weapon-space solid, viewed from model-left and model-right.
							var motion = go.GetComponentInChildren<CompanyMotion>();
							// Aims at the midpoint between bones 5 and 11 and renders it from both
							// sides (−1 and 1) before restoring the camera.
							Vector3 grasp = (motion.bones[5].position + motion.bones[11].position) * .5f;
							Vector3 viewPoint = lens.transform.position; Quaternion viewRotation = lens.transform.rotation;
							foreach (int side in new[] { -1, 1 })
							{
								lens.transform.position = grasp + motion.transform.TransformDirection(new Vector3(side, .32f, .24f)) * 2f;
								lens.transform.LookAt(grasp); lens.orthographicSize = .19f;
								lens.Render(); RenderTexture.active = rt;
								picture.ReadPixels(new Rect(0, 0, 640, 640), 0, 0); picture.Apply(); RenderTexture.active = previous;
								File.WriteAllBytes(Path.Combine(dir, card.name + " " + clips[i] + " Grip" + side + ".png"), picture.EncodeToPNG());
							}
							lens.transform.SetPositionAndRotation(viewPoint, viewRotation); lens.orthographicSize = .85f;
						}
					}
				}
				}
				// The staged model is destroyed before the next card, so only one model stands at
				// the stage at a time.
				Destroy(go);
				yield return null;
			}
			lens.targetTexture = null; rt.Release(); Destroy(rt); Destroy(picture);
			Destroy(cameraObject);
		}
		/// <summary>
		/// Draws the card art at its own size into a temporary render texture and reads it back
		/// into an RGB texture, because ReadPixels copies from the active render target.
		/// </summary>
		private void CaptureDiscardCard(Texture2D art)
		{
			int width = art.width, height = art.height;
			var target = RenderTexture.GetTemporary(width, height, 0);
			var previous = RenderTexture.active;
			RenderTexture.active = target;
			// LoadPixelMatrix(0, width, height, 0) makes y run downward from the top edge while
			// the art is drawn.
			GL.PushMatrix(); GL.LoadPixelMatrix(0, width, height, 0);
			var rect = new Rect(0, 0, width, height);
			// Only colour is cleared, so the pixels that remain are those of the drawn art.
			GL.Clear(false, true, Color.clear);
			Graphics.DrawTexture(rect, art);
			GL.PopMatrix();
			var picture = new Texture2D(width, height, TextureFormat.RGB24, false);
			picture.ReadPixels(rect, 0, 0); picture.Apply();
			File.WriteAllBytes(Path.Combine(folder, "Villager discard detail.png"), picture.EncodeToPNG());
			// The previously active render texture is put back before the temporary one is
			// released.
			Destroy(picture); RenderTexture.active = previous;
			RenderTexture.ReleaseTemporary(target);
		}
		/// <summary>
		/// For side 0 and then side 1, takes the first piece of that side and projects a point at
		/// 0.55 of its label height into HUD space. The hover there must pick that unit. The HUD is
		/// then asked to save a capture, and the method waits until it clears HandReviewPath.
		/// </summary>
		private IEnumerator InspectBothTeams(BattleDirector d, BattleHud preview)
		{
			foreach (int side in new[] { 0, 1 })
			{
				var m = d.Pieces.Values.First(p => p.Unit.Side == side);
				Vector3 label = m.transform.position + Vector3.up * m.LabelHeight * .55f;
				Vector2 hud = preview.ScreenToHud(d.Arena.View.WorldToScreenPoint(label));
				if (preview.InspectedUnit(hud) != m.Unit) throw new InvalidOperationException("Wrong unit under hover");
				preview.InspectionPointer = hud;
				preview.HandReviewPath = Path.Combine(folder, "Unit" + side + ".png");
				while (preview.HandReviewPath != null) yield return null;
			}
			preview.InspectionPointer = null;
		}

		private IEnumerator Snapshot(string name)
		{
			ScreenCapture.CaptureScreenshot(Path.Combine(folder, name + ".png"));
			// Waits 12 frames after queuing the screenshot so the capture finishes before the
			// state changes.
			for (int i = 0; i < 12; i++) yield return null;
		}

		/// <summary>
		/// Forces one of nine outcomes, chosen by the static endingIndex, directly through the
		/// rules object. It then plays the finale through the director, checks its kind and the
		/// territory totals, and saves a still. Each run restarts the scene for the next index
		/// until all nine are done.
		/// </summary>
		private IEnumerator EndingPlayback(BattleDirector d)
		{
			Directory.CreateDirectory(folder);
			Battle b = d.Match;
			Card[] pool = JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Roster").text).cards;
			RenderTexture target = null;
			Texture2D picture = null;

			void Advance()
			{
				// Ends the current side's turn, discarding the leading cards beyond eight. For
				// example, 10 cards discards indices 0 and 1, while 8 or fewer discards none.
				if (!b.EndTurn(Enumerable.Range(0, Math.Max(0, b.Hands[b.Side].Count - 8))))
					throw new InvalidOperationException("Fixture turn failed");
			}
			void Deploy(string name, int tile)
			{
				// Puts the named card at the front of the hand, gives the current side 10 mana and
				// the target tile, then plays it; throws if the rules refuse.
				Card card = pool.Single(c => c.name == name);
				b.Hands[b.Side].Insert(0, card);
				b.Mana[b.Side] = 10;
				b.Owner[tile] = b.Side;
				if (!b.Play(0, tile, null)) throw new InvalidOperationException("Fixture deployment failed");
			}
			// Renders the battle camera into the 896x560 target and writes a JPEG at quality 88.
			// The target and picture are created only just before the first call.
			void Capture(string path)
			{
				Camera view = d.Arena.View;
				var active = RenderTexture.active;
				view.targetTexture = target; view.Render();
				RenderTexture.active = target;
				picture.ReadPixels(new Rect(0, 0, 896, 560), 0, 0); picture.Apply();
				File.WriteAllBytes(path, picture.EncodeToJPG(88));
				view.targetTexture = null;
				RenderTexture.active = active;
			}

			while (d.Busy) yield return null;
			// The winner is the index's parity and the ending is the index halved. For example,
			// index 5 gives red and ending value 2. Index 8 is turned into Overtime and marked as
			// exhaustion.
			int winner = endingIndex % 2;
			Ending ending = (Ending)(endingIndex / 2);
			bool exhaustion = endingIndex == 8;
			if (exhaustion) ending = Ending.Overtime;
			// Advances until the intended winner is to act, then places ten units in two rows of
			// five on that side's half.
			if (ending == Ending.Mastermind)
			{
				while (b.Side != winner) Advance();
				int placed = 0;
				foreach (string unit in new[] { "Soldier", "Bastion", "Healer", "Pit Fighter", "Street Fighter", "Archer", "Musketeer", "Field Engineer", "Battering Ram", "Control Cannon" })
				{
					// The row is placed / 5 + 1 and the column starts at 1 for blue or 8 for red.
					// For example, blue with placed 7 gives 2 × 14 + 1 + 2 = 31.
					int spot = (placed / 5 + 1) * Battle.Width + (winner == 0 ? 1 : 8) + placed % 5;
					placed++;
					Deploy(unit, spot);
				}
				Deploy("Malachar the Mastermind", winner == 0 ? 45 : 52);
			}
			else if (ending == Ending.Domination)
			{
				while (b.Turn < 2 || b.Side != winner) Advance();
				// After turn 2, with the winner to act, every tile goes to the winner except the
				// home tile's inward neighbour. For example, blue home 47 leaves 48 red. A
				// Farmhand is then played on home and the turn ended.
				Array.Fill(b.Owner, winner);
				int home = winner == 0 ? 47 : 50;
				b.Owner[home + (winner == 0 ? 1 : -1)] = 1 - winner;
				Deploy("Farmhand", home);
				Advance();
			}
			else
			{
				while (b.Turn < 40) Advance();
				// This branch is reached after advancing to turn 40. Overtime advances once more,
				// and that must not produce a winner. The sudden-death intro must then return to
				// play on turn 41 with no finale before the next advance.
				if (ending == Ending.Overtime)
				{
					Advance();
					if (b.Winner >= 0) throw new InvalidOperationException("Tie ended match");
					yield return d.SuddenDeathIntro();
					if (d.FinaleActive || b.Turn != 41) throw new InvalidOperationException("Tie did not return to play");
					Advance();
				}
				if (exhaustion)
				{
					while (b.Winner < 0) Advance();
					// Exhaustion keeps advancing until the rules name any winner and accepts that
					// side.
					winner = b.Winner;
				}
				else
				{
					// Otherwise the winner gets one more central tile before the final advance,
					// blue 49 or red 48.
					b.Owner[winner == 0 ? 49 : 48] = winner;
					Advance();
				}
			}
			if (b.Winner != winner) throw new InvalidOperationException("Unexpected winner in " + ending);
			for (int i = 0; i < Battle.Area; i++)
				d.Arena.Paint(i, ending == Ending.Mastermind ? (i % Battle.Width < 7 ? 0 : 1) : b.Owner[i]);
			// The finale is started as a separate coroutine and this one waits for FinaleActive.
			StartCoroutine(ending == Ending.Mastermind ? d.PlayEvents() : d.TurnSequence());
			while (!d.FinaleActive) yield return null;
			if (d.Finish != ending) throw new InvalidOperationException("Wrong finale");
			string title = (winner == 0 ? "Blue" : "Red") + " " + (exhaustion ? "Exhaustion" : ending.ToString());
			bool film = Environment.GetCommandLineArgs().Contains("-endingFilm") && !exhaustion;
			string frames = Path.Combine(folder, "Frames");
			if (film)
			{
				Directory.CreateDirectory(frames);
				UnityEngine.Time.captureFramerate = 15;
			}
			// Created here because both the film frames and the final still use them.
			target = new RenderTexture(896, 560, 24, RenderTextureFormat.ARGB32);
			picture = new Texture2D(896, 560, TextureFormat.RGB24, false);
			for (int frame = 0; !d.FinaleComplete; frame++)
			{
				if (film) Capture(Path.Combine(frames, endingIndex + "-" + frame.ToString("D3") + ".jpg"));
				yield return null;
			}
			// For Reckoning, and for Overtime without exhaustion, the display must give the whole
			// board to the winner: 98 blue or 0. Otherwise it must match the rules count, and the
			// director's two tallies must add up to 98.
			int expected = (ending == Ending.Reckoning || ending == Ending.Overtime) && !exhaustion ? (winner == 0 ? Battle.Area : 0) : b.BlueTiles;
			if (d.BlueCount != b.BlueTiles || d.RedCount != Battle.Area - b.BlueTiles || d.Arena.BlueTerritory != expected)
				throw new InvalidOperationException("Final territory tally mismatch");
			Capture(Path.Combine(folder, title + ".jpg"));
			target.Release();
			Destroy(target);
			Destroy(picture);
			UnityEngine.Time.captureFramerate = 0;
			Debug.Log("Verified cinematic: " + title);
			// Below 9 the scene restarts for the next index. After the ninth it quits with 0, or
			// with 2 if anything logged an error.
			if (++endingIndex < 9) d.Restart(false, false, false);
			else
			{
				Debug.Log("All eight faction endings, overtime entry and exhaustion verified.");
				Application.Quit(failed ? 2 : 0);
			}
		}

		/// <summary>
		/// Stages Earth units through real plays and ends a turn so the rules log a Dusk Owl attack
		/// that removes the Grove Sentinel and a growth pulse on the Rootling. It then records
		/// cropped frames while the director plays those events back.
		/// </summary>
		private IEnumerator ReviewGrowth(BattleDirector director, Card[] cards)
		{
			Battle match = director.Match;
			int home = match.Side;
			// Mirrors a blue-side tile across the 14-column row when the acting side is not 0. For
			// example, 31 (row 2, column 3) becomes 28 + 13 − 3 = 38.
			int Mirror(int blueTile) => home != 0 ? blueTile / Battle.Width * Battle.Width + 13 - blueTile % Battle.Width : blueTile;
			Fighter Stage(string name, int tile)
			{
				match.Mana[match.Side] = 10;
				// Each staged card goes to the front of the hand with 10 mana so Play(0, tile)
				// plays it.
				match.Hands[match.Side].Insert(0, cards.Single(c => c.name == name));
				if (!match.Play(0, tile, null)) throw new InvalidOperationException("Cannot stage " + name);
				return match.At(tile);
			}
			// Counts the Earth pieces shown on screen rather than in the rules, so it lags until
			// the queued events have played.
			int VisibleEarth() => director.Pieces.Values.Count(p => p.Unit.Side == home && p.Unit.HasTrait("Earth"));

			Fighter root = Stage("Rootling", Mirror(31));
			Fighter grove = Stage("Grove Sentinel", Mirror(48));
			Stage("Crystal Stag", Mirror(15));
			yield return director.PlayEvents();
			match.EndTurn(Array.Empty<int>());
			yield return director.PlayEvents();
			Fighter owl = Stage("Dusk Owl", Mirror(50));
			yield return director.PlayEvents();
			// Grove health is set to 1 in both the rules and the piece so the owl's attack removes
			// it.
			grove.HP = 1;
			director.Pieces[grove.Id].DisplayHP = 1;
			if (!match.EndTurn(Array.Empty<int>())
				|| !match.Events.Any(e => e.Kind == ActionKind.Attack && e.Actor == owl && e.Target == grove)
				|| !match.Events.Any(e => e.Kind == ActionKind.ElementPulse && e.Actor == root && e.Change == 10))
				throw new InvalidOperationException("Missing staged attack or growth");
			// The rules already count 2 Earth units while 3 pieces are still shown, which proves
			// the removal has not been played yet.
			if (match.TraitCount(home, "Earth") != 2 || VisibleEarth() != 3)
				throw new InvalidOperationException("Pre-animation Earth count");
			Camera view = director.Arena.View;
			var full = RenderTexture.GetTemporary(2560, 1440, 24);
			var crop = new Texture2D(240, 240, TextureFormat.RGB24, false);
			UnityEngine.Time.captureFramerate = 18;
			// Playback runs as its own coroutine. This loop saves a crop every frame while the
			// director is busy, starting when the growth object first appears and continuing after
			// that.
			Coroutine playback = StartCoroutine(director.PlayEvents());
			int shots = 0;
			bool growing = false;
			do
			{
				yield return null;
				if (GameObject.Find("Growth shoots") || growing)
				{
					growing = true;
					var oldTarget = view.targetTexture;
					var active = RenderTexture.active;
					view.targetTexture = full;
					view.Render();
					Vector3 at = view.WorldToViewportPoint(Arena.Point(root.Tile) + Vector3.up * .36f);
					RenderTexture.active = full;
					// Takes a 240-pixel square centred on the Rootling's projected point. For
					// example, viewport (0.5, 0.5) on 2560x1440 starts the rectangle at (1160,
					// 600).
					crop.ReadPixels(new Rect(Mathf.Round(at.x * full.width - 120), Mathf.Round(at.y * full.height - 120), 240, 240), 0, 0);
					crop.Apply();
					RenderTexture.active = active;
					view.targetTexture = oldTarget;
					File.WriteAllBytes(Path.Combine(folder, "Growth" + shots.ToString("D2") + ".png"), crop.EncodeToPNG());
					shots++;
				}
			}
			while (director.Busy);
			yield return playback;
			UnityEngine.Time.captureFramerate = 0;
			RenderTexture.ReleaseTemporary(full);
			Destroy(crop);
			// Needs at least 10 crops, 2 visible Earth pieces, no Grove piece, the Rootling shown
			// at 45 health and a growth scale above 1.
			if (shots < 10 || VisibleEarth() != 2 || director.Pieces.ContainsKey(grove.Id) || director.Pieces[root.Id].DisplayHP != 45
				|| director.Pieces[root.Id].GetComponent<ConquestModel>().GrowthScale <= 1)
				throw new InvalidOperationException("Combat or growth playback incomplete");
			Debug.Log("Dusk Owl attack finished, Grove Sentinel removed, visible Earth 3 to 2, Rootling 35 to 45 HP and model growth verified.");
		}

		private IEnumerator ReviewSpells(BattleDirector d, Card[] pool)
		{
			Card Find(string n) => pool.First(p => p.name == n);

			// Runs at eight times speed and turns off the camera watch for the whole spell pass.
			UnityEngine.Time.timeScale = 8;
			watched = null;
			while (d.Busy) yield return null;
			// The edition and foil part is skipped under -spellsOnly.
			if (!Environment.GetCommandLineArgs().Contains("-spellsOnly"))
			{
				Card warden = pool.Single(c => c.name == "Aurelius the Warden");
				Card fullArt = warden.Copy();
				fullArt.variantId = "Aurelius__fullart";
				// The full-art face must exist and differ from the base face. An edition without
				// its own face must fall back to the base face.
				if (!d.Face(fullArt) || d.Face(fullArt) == d.Face(warden)) throw new Exception("Full Art Aurelius lookup failed");
				Card holo = warden.Copy();
				holo.variantId = "Aurelius__holo";
				if (d.Face(holo) != d.Face(warden)) throw new Exception("Missing edition fallback failed");
				Texture2D[] faces = Resources.LoadAll<Texture2D>("Cards/Editions");
				// All 16 faces must be present, and each must come back when its name is used as
				// the variantId, with foil on.
				if (faces.Length != 16) throw new Exception("Expected all 16 alternate faces");
				foreach (var face in faces)
				{
					Card edition = warden.Copy();
					edition.variantId = face.name;
					if (d.Face(edition) != face || !edition.HasFoil) throw new Exception("Wrong edition: " + face.name);
				}
				if (!holo.HasFoil || warden.HasFoil || !fullArt.HasFoil) throw new Exception("Wrong foil finish");
				Card secret = pool.Single(c => c.name == "Aldous the Archmage").Copy();
				secret.variantId = "Archmage__secret";
				List<Card> hand = d.Match.Hands[0];
				hand.Clear();
				hand.Add(holo);
				hand.Add(secret);
				d.Match.Mana[0] = 30;
				// Plays slot 0 twice, at 44 and then 46, so the holo card and then the secret card
				// are deployed as the hand shifts. Each piece must carry UnitFoil and a supported
				// foil shader.
				foreach (int tile in new[] { 44, 46 })
				{
					if (!d.TryDeploy(0, tile)) throw new Exception("Edition deployment failed");
					while (d.Busy) yield return null;
					Miniature piece = d.Pieces[d.Match.At(tile).Id];
					if (!piece.GetComponent<UnitFoil>() || !piece.GetComponentsInChildren<Renderer>().Any(r => r.sharedMaterial && r.sharedMaterial.shader.name == "Valrerex/Unit Foil" && r.sharedMaterial.shader.isSupported))
						throw new Exception("Missing unit finish");
				}
				hand.Add(holo);
				hand.Add(secret);
				hand.Add(fullArt);
				hand.Add(warden);
				d.Match.Mana[0] = 30;
				yield return null;
				Camera view = d.Arena.View;
				var oldTarget = view.targetTexture;
				var active = RenderTexture.active;
				var target = RenderTexture.GetTemporary(1600, 900, 24);
				var picture = new Texture2D(1600, 900, TextureFormat.RGB24, false);
				// Renders the board once with foil renderers off and once with them on, and saves
				// both images.
				Renderer[] foils = d.Pieces.Values.SelectMany(p => p.GetComponentsInChildren<Renderer>())
					.Where(r => r.sharedMaterial && r.sharedMaterial.shader.name == "Valrerex/Unit Foil").ToArray();
				view.targetTexture = target;
				foreach (bool shown in new[] { false, true })
				{
					foreach (var foil in foils) foil.enabled = shown;
					view.Render();
					RenderTexture.active = target;
					picture.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
					picture.Apply();
					File.WriteAllBytes(Path.Combine(folder, shown ? "Foil units.png" : "Base units.png"), picture.EncodeToPNG());
				}
				view.targetTexture = oldTarget;
				RenderTexture.active = active;
				RenderTexture.ReleaseTemporary(target);
				Destroy(picture);
				yield return null;
				yield return null;
				Debug.Log("Verified alternate faces and deployed holographic and secret rare units.");
			}
			// Exactly 40 spells are expected, and each must have a sound resource.
			Card[] spells = pool.Where(c => c.IsSpell).ToArray();
			if (spells.Length != 40) throw new Exception("Unexpected spell count");
			// Each spell starts from a cleared board: a blue Recruit at 30 set to 8 health and a
			// red Mana Generator at 38 with id 9999. Hand slot 0 is the spell, followed by a
			// Recruit and an Archer.
			foreach (Card spell in spells)
			{
				if (!Resources.Load<AudioClip>("Audio/Spells/" + spell.name)) throw new Exception("Missing sound " + spell.name);
				Battle match = d.Match;
				foreach (var piece in d.Pieces.Values) Destroy(piece.gameObject);
				d.Pieces.Clear();
				match.Units.Clear();
				match.Events.Clear();
				List<Card> hand = match.Hands[0];
				hand.Clear();
				match.Mana[0] = 100;
				hand.Add(Find("Recruit"));
				if (!d.TryDeploy(0, 30)) throw new Exception("Setup deploy");
				while (d.Busy) yield return null;
				match.At(30).HP = 8;
				var generator = new Fighter(Find("Mana Generator"), 1, 38, 9999);
				match.Units.Add(generator);
				match.Events.Add(new BattleAction(ActionKind.Deploy, generator, 38, 38, null, 0, 0, null, false));
				yield return d.PlayEvents();
				hand.Add(spell);
				hand.Add(Find("Recruit"));
				hand.Add(Find("Archer"));
				// Empty-target spells aim at 31; enemy and zero targets and Bomb aim at the
				// generator on 38; all others aim at the Recruit on 30.
				int tile = spell.spellTarget == "empty" ? 31 : spell.spellTarget == "enemy" || spell.spellTarget == "zero" || spell.name == "Bomb" ? 38 : 30;
				d.PickCard(0);
				// Picks the first DiscardCost cards after the spell. For example, a cost of 2
				// picks the Recruit and the Archer.
				for (int i = 1; i <= Battle.DiscardCost(spell); i++) d.PickCard(i);
				// These two spells need a second tile. The first click must not complete the cast,
				// and the destination then becomes 32 or 31.
				if (spell.name == "Volcanic Evolution")
				{
					if (d.TryDeploy(0, 31)) throw new Exception("Premature summon");
					tile = 32;
				}
				if (spell.name == "Phase Shift")
				{
					if (d.TryDeploy(0, 30)) throw new Exception("Premature teleport");
					tile = 31;
				}
				// Global spells must use the confirm action and all others a board target.
				if (d.UsesPlayCard != (spell.spellTarget == "global")) throw new Exception("Wrong hand action " + spell.name);
				if (!(d.UsesPlayCard ? d.ConfirmSpell() : d.TryDeploy(0, tile))) throw new Exception("Failed spell selection " + spell.name);
				while (d.Busy) yield return null;
				// Except for the four named spells, a cast card must have left the hand.
				if (hand.Contains(spell) && spell.name != "Potion of Clarity" && spell.name != "Blood Offering" && spell.name != "Renewed Hope" && spell.name != "Greed")
					throw new Exception("Spell remained in hand " + spell.name);
				Debug.Log("Spell playback passed: " + spell.name);
			}
			Debug.Log("Verified all forty spell casts, card art and audio resources.");
		}

		private IEnumerator Start()
		{
			// Keeps the game running when the window loses focus, then waits one frame for the
			// scene to set up.
			Application.runInBackground = true;
			yield return null;
			BattleDirector d = FindFirstObjectByType<BattleDirector>();
			// Fails before any test if the director, the logo or any card art is missing. It also
			// fails if the art count differs from the roster count.
			if (!d || !d.Logo || d.Art.Count != JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Roster").text).cards.Length || d.Art.Values.Any(a => !a))
			{
				failed = true;
				yield break;
			}
			bool territory = Environment.GetCommandLineArgs().Contains("-territoryCheck");
			bool handMana = Environment.GetCommandLineArgs().Contains("-handManaCheck");
			// Resizes the window up by eight pixels and back, one frame each, before the
			// layout-sensitive runs.
			if (territory || handMana || d.Guide != null)
			{
				Directory.CreateDirectory(folder);
				int width = Screen.width, height = Screen.height;
				Screen.SetResolution(width + 8, height + 8, FullScreenMode.Windowed);
				yield return null;
				Screen.SetResolution(width, height, FullScreenMode.Windowed);
				yield return null;
			}
			if (d.Guide != null)
			{
				yield return TutorialRun(d);
				yield break;
			}
			// Captures three HUD layouts, giving each up to 180 frames to write its file before
			// throwing.
			if (territory)
			{
				Debug.Log("Territory preview " + Screen.width + " x " + Screen.height);
				BattleHud board = d.GetComponent<BattleHud>();
				foreach (string layout in new[] { "Practice", "Matchup", "LongNames" })
				{
					board.reviewRoom = layout == "Practice" ? null
						: layout == "Matchup" ? new RankedRoom { encounter = "preview", seat = 1, players = new[] { "Pit Fighter", "Gigglesmacks" } }
						: new RankedRoom { seat = 0, players = new[] { "WWWWWWWWWWWWWWWWWWWWWWWW", "Pyromancer & Frostweaver" } };
					board.HandReviewPath = Path.Combine(folder, layout + ".png");
					for (int frame = 0; frame < 180 && board.HandReviewPath != null; frame++) yield return null;
					if (board.HandReviewPath != null) throw new InvalidOperationException("Territory capture timed out");
					Debug.Log("Captured territory " + layout);
				}
				board.reviewRoom = null;
				Application.Quit(0);
				yield break;
			}
			if (Environment.GetCommandLineArgs().Contains("-endingCheck"))
			{
				yield return EndingPlayback(d);
				yield break;
			}
			if (Environment.GetCommandLineArgs().Contains("-openingCheck"))
			{
				// -tails means side 1 opens. Both decks must hold 35 cards at turn 1.
				int first = Environment.GetCommandLineArgs().Contains("-tails") ? 1 : 0;
				if (d.Match.Side != first || d.Match.Turn != 1 || d.Match.DeckCount(0) != 35 || d.Match.DeckCount(1) != 35)
					throw new InvalidOperationException("Coin outcome and opening deck mismatch");
				BattleHud dealer = d.GetComponent<BattleHud>();
				int dealt = 0;
				while (dealer.Dealing)
				{
					// During the deal the director stays busy, the hand holds 5 cards, no pieces
					// exist, and the dealt count rises by at most one per frame. It must end at 5
					// after reaching at least 4 while dealing.
					if (!d.Busy || d.Match.Turn != 1 || d.Match.Side != first || d.Match.Hands[0].Count != 5 || d.Pieces.Count != 0 || dealer.Dealt < dealt || dealer.Dealt > dealt + 1)
						throw new InvalidOperationException("Opening hand advanced out of sequence");
					dealt = dealer.Dealt;
					yield return null;
				}
				if (dealt < 4 || dealer.Dealt != 5) throw new InvalidOperationException("Incomplete opening deal");
				foreach (var (resource, ratio) in new[] { ("CardBack", 0.71428573f), ("ValrerexLogo", 2.997275f), ("Opening/Kingdoms", 1.7768332f) })
				{
					var art = Resources.Load<Texture2D>(resource);
					// Each art texture's width-to-height ratio must stay within 0.015 of the value
					// listed.
					if (Mathf.Abs((float)art.width / art.height - ratio) > 0.015f)
						throw new InvalidOperationException("Artwork proportions changed: " + resource);
				}
				Debug.Log("Verified five sequential opening cards, initiative, deck counts and artwork proportions.");
			}
			controls = d.Arena.Controls;
			watched = d.Arena.View;
			fixedPosition = watched.transform.position;
			// The rotation is a fixed 39-degree pitch rather than the current one, so a camera not
			// at that pose fails on the next LateUpdate.
			fixedRotation = Quaternion.Euler(39, 0, 0);
			Directory.CreateDirectory(folder);
			// Every tile centre must project inside the screen and ray-pick back to the same tile;
			// otherwise the run fails and stops.
			for (int i = 0; i < Battle.Area; i++)
			{
				Vector3 screen = d.Arena.View.WorldToScreenPoint(Arena.Point(i));
				if (d.Arena.Pick(screen) != i || screen.x < 0 || screen.x >= Screen.width || screen.y < 0 || screen.y >= Screen.height)
				{
					failed = true;
					yield break;
				}
			}
			Card[] pool = JsonUtility.FromJson<Roster>(Resources.Load<TextAsset>("Roster").text).cards;
			if (handMana)
			{
				while (d.Busy) yield return null;
				// Uses a two-card hand and captures it at 0 mana and at the dearer card's cost.
				// The scene must hold exactly four braziers.
				List<Card> hand = d.Match.Hands[0];
				hand.Clear();
				hand.Add(pool.Single(c => c.name == "Shieldbearer"));
				hand.Add(pool.Single(c => c.name == "Potion of Fury"));
				int cost = hand.Max(c => d.Match.HandCost(0, c));
				BrazierFlame[] braziers = FindObjectsByType<BrazierFlame>(FindObjectsSortMode.None);
				if (braziers.Length != 4) throw new InvalidOperationException("Missing courtyard brazier");
				d.Match.Mana[0] = 0;
				d.GetComponent<BattleHud>().HandReviewPath = Path.Combine(folder, "Insufficient mana.png");
				while (d.GetComponent<BattleHud>().HandReviewPath != null) yield return null;
				d.Match.Mana[0] = cost;
				d.GetComponent<BattleHud>().HandReviewPath = Path.Combine(folder, "Affordable.png");
				while (d.GetComponent<BattleHud>().HandReviewPath != null) yield return null;
				if (Environment.GetCommandLineArgs().Contains("-battleInspectorCheck"))
				{
					// Hovers three cards in slot 0, then both teams. The hover must open no modal
					// and leave the selection unchanged.
					BattleHud inspector = d.GetComponent<BattleHud>();
					int selected = d.Selected;
					foreach (string card in new[] { "Recruit", "Ascension", "Shieldbearer" })
					{
						hand[0] = pool.Single(c => c.name == card);
						inspector.InspectionPointer = inspector.HandCenter(0);
						inspector.HandReviewPath = Path.Combine(folder, card + ".png");
						while (inspector.HandReviewPath != null) yield return null;
					}
					yield return InspectBothTeams(d, inspector);
					if (inspector.Modal || d.Selected != selected) throw new InvalidOperationException("Hover changed battle input");
					Debug.Log("Battle inspector hand and both unit sides checked.");
				}
				foreach (var brazier in braziers)
					if (brazier.GetComponent<Light>().intensity != 2.3f) throw new InvalidOperationException("Brazier spill changed");
				Debug.Log("Captured both hand states and verified steady courtyard lights.");
				Application.Quit(0);
				yield break;
			}
			if (Environment.GetCommandLineArgs().Contains("-unitVisualCheck"))
			{
				Card[] units = pool.Where(c => !c.IsSpell).ToArray();
				yield return Portraits(units);
				Debug.Log("Verified model rendering for " + units.Length + " active units.");
				Application.Quit(0);
				yield break;
			}
			if (Environment.GetCommandLineArgs().Contains("-spellReview"))
			{
				yield return ReviewSpells(d, pool);
				Application.Quit(0);
				yield break;
			}
			if (Environment.GetCommandLineArgs().Contains("-abilityReview"))
			{
				yield return ReviewGrowth(d, pool);
				Application.Quit(0);
				yield break;
			}
			if (Environment.GetCommandLineArgs().Contains("-idleReview"))
			{
				// Takes portraits of units with an idle theme, then places two creatures as loose
				// models on tiles 48 and 50. It renders the board once at 1920x1080.
				Card[] idle = pool.Where(c => !string.IsNullOrEmpty(c.idleTheme)).ToArray();
				yield return Portraits(idle);
				foreach (string creature in new[] { "Electric Elemental", "Cinder Fox" })
				{
					int tile = creature == "Cinder Fox" ? 48 : 50;
					var review = new GameObject(creature + " board review");
					review.transform.position = Arena.Point(tile);
					review.AddComponent<Miniature>().Sculpt(new Fighter(pool.Single(c => c.name == creature), 0, tile, tile), false);
				}
				yield return null;
				Camera view = d.Arena.View;
				var target = RenderTexture.GetTemporary(1920, 1080, 24);
				var oldTarget = view.targetTexture;
				var active = RenderTexture.active;
				view.targetTexture = target;
				view.Render();
				RenderTexture.active = target;
				var picture = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
				picture.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0);
				picture.Apply();
				File.WriteAllBytes(Path.Combine(folder, "Idle board.png"), picture.EncodeToPNG());
				view.targetTexture = oldTarget;
				RenderTexture.active = active;
				RenderTexture.ReleaseTemporary(target);
				Destroy(picture);
				Debug.Log("Reviewed idle visuals on " + idle.Length + " units");
				Application.Quit(0);
				yield break;
			}
			// Adds support and guardian portraits, and with -itemCheck also any card whose prefab
			// has a FingerGrip plus two named cards. This path does not quit, so the general
			// checks follow.
			if (Environment.GetCommandLineArgs().Contains("-supportCheck"))
				yield return Portraits(pool.Where(c => c.healingInsteadOfAttack || c.ability == "Guardian" || c.ability == "RuneHeal"
					|| Environment.GetCommandLineArgs().Contains("-itemCheck")
						&& (Resources.Load<GameObject>("Company/" + c.name)?.GetComponentInChildren<FingerGrip>() != null || c.name == "Bounty Hunter" || c.name == "Recruit")).ToArray());
			if (Environment.GetCommandLineArgs().Contains("-elementalCheck"))
			{
				Card[] elementals = pool.Where(c => c.elemental).ToArray();
				// Exactly 23 elementals are expected. Each must play on tile 0 of a fresh rules
				// match with 10 mana and have a model resource.
				if (elementals.Length != 23) throw new InvalidOperationException("Elemental roster incomplete");
				foreach (Card card in elementals)
				{
					var trial = new Battle(pool, 19, false, 0, null, PracticeDifficulty.Normal, null);
					trial.Mana[0] = 10;
					trial.Hands[0][0] = card;
					if (!trial.Play(0, 0, null) || !Resources.Load<GameObject>("Elemental/" + card.name + "/Model"))
						throw new InvalidOperationException(card.name);
				}
				yield return Portraits(elementals);
				while (d.Busy) yield return null;
				List<Card> hand = d.Match.Hands[0];
				hand.Clear();
				hand.AddRange(pool.Take(9));
				hand[6] = pool.Single(c => c.name == "Villager");
				// Nine cards is one above the hand limit, so ending the turn enters discard mode,
				// and picking slot 6 must select only the Villager.
				d.RequestEnd();
				d.PickCard(6);
				if (!d.Discarding || !d.Discards.SetEquals(new[] { 6 })) throw new InvalidOperationException("Villager discard selection failed");
				yield return null;
				CaptureDiscardCard(d.Art[hand[6].name]);
				Debug.Log("Verified 23 elemental deployments and model portraits, and selected Villager discard");
				Application.Quit(0);
				yield break;
			}
			// These optional passes do not quit, so the general checks follow them.
			if (Environment.GetCommandLineArgs().Contains("-conquestCheck"))
				yield return Portraits(pool.Where(c => Resources.Load<GameObject>("Conquest/" + c.name + "/Model") != null).ToArray());
			if (Environment.GetCommandLineArgs().Contains("-mageCheck"))
				yield return Portraits(pool.Where(c => c.HasTrait("Mage")).ToArray());
			if (Environment.GetCommandLineArgs().Contains("-valrerexPortraits"))
				yield return Portraits(pool);
			if (Environment.GetCommandLineArgs().Contains("-valrerexRecruitStudy"))
				yield return RecruitStudy(pool.Single(c => c.name == "Recruit"));
			if (Environment.GetCommandLineArgs().Contains("-hunterStudy"))
				yield return CreatureStudy(pool.Single(c => c.name == "Bounty Hunter"));
			if (Environment.GetCommandLineArgs().Contains("-stormStudy"))
				yield return CreatureStudy(pool.Single(c => c.name == "Thunder Ram"));
			// Every unit's model, built 50 units below the board, must have a skinned mesh with at
			// least 2 bones and 1000 vertices.
			foreach (Card card in pool.Where(c => !c.IsSpell))
			{
				var rigged = new GameObject("Rig check");
				rigged.transform.position = Vector3.down * 50;
				rigged.AddComponent<Miniature>().Sculpt(new Fighter(card, 0, 0, 0), false);
				var skin = rigged.GetComponentInChildren<SkinnedMeshRenderer>();
				if (!skin || skin.bones.Length < 2 || skin.sharedMesh.vertexCount < 1000)
				{
					failed = true;
					yield break;
				}
				Destroy(rigged);
			}
			while (d.Busy) yield return null;
			if (Environment.GetCommandLineArgs().Contains("-stormStudy"))
			{
				d.Match.Hands[0][0] = pool.Single(c => c.name == "Thunder Ram");
				if (!d.TryDeploy(0, 48)) throw new InvalidOperationException("Thunder Ram failed normal deployment");
				while (d.Busy) yield return null;
				if (!d.Pieces[d.Match.At(48).Id].UsesStormhorn) throw new InvalidOperationException("Thunder Ram rig missing");
				yield return Snapshot("Thunder Ram on board");
			}
			yield return Snapshot("Opening");
			if (Environment.GetCommandLineArgs().Contains("-conquestCheck"))
			{
				// Each card is put at the front with 10 mana and deployed on the matching tile,
				// waiting for the director between plays.
				int[] tiles = { 16, 32, 46, 60, 18, 48, 72, 34 };
				string[] names = { "Farmhand", "Pip the Messenger", "Militia Recruit", "Stone Wall", "Guardsman", "Mana Generator", "Multiplier", "Malachar the Mastermind" };
				for (int i = 0; i < names.Length; i++)
				{
					d.Match.Hands[0].Insert(0, pool.Single(c => c.name == names[i]));
					d.Match.Mana[0] = 10;
					if (!d.TryDeploy(0, tiles[i])) throw new InvalidOperationException("Deployment failed for " + names[i]);
					while (d.Busy) yield return null;
				}
				yield return Snapshot("Age of Conquest formation");
				Debug.Log("Eight Age of Conquest units verified through normal deployment.");
			}
			// The first three support cards land on tiles 30 to 32. The fourth must instead ask
			// for a ward and leave 33 empty, then accept 30 as the ward. The unit on 33 must end
			// up bonded to the unit on 30.
			if (Environment.GetCommandLineArgs().Contains("-supportCheck"))
			{
				string[] names = { "Healer", "Mist Jelly", "Runekeeper", "Seraphine, Guardian Angel" };
				for (int i = 0; i < names.Length; i++)
				{
					d.Match.Hands[0][0] = pool.Single(c => c.name == names[i]);
					d.Match.Mana[0] = 10;
					d.PickCard(0);
					int tile = 30 + i;
					bool placed = d.TryDeploy(0, tile);
					if (i == 3)
					{
						if (placed || !d.ChoosingWard || d.Match.At(tile) != null || !d.TryDeploy(0, 30))
							throw new InvalidOperationException("Guardian selection");
					}
					else if (!placed) throw new InvalidOperationException("Support deployment");
					d.Selected = -1;
					while (d.Busy) yield return null;
				}
				if (d.Match.At(33).Ward != d.Match.At(30)) throw new InvalidOperationException("Guardian bond target");
				yield return Snapshot("Support formation");
				Debug.Log("Four support deployments and player-selected guardian bond verified.");
			}
			if (Environment.GetCommandLineArgs().Contains("-woodlandCheck"))
			{
				BattleCamera orbit = d.Arena.Controls;
				var start = new Vector2(300, 320);
				foreach (int across in new[] { -1, 1 })
				{
					foreach (int tilt in new[] { -1, 1 })
					{
						// Drags with button 1 from (300, 320) by ±2200 and ±1800 and zooms out for
						// each pose. The watched pose is then re-seated so LateUpdate accepts it.
						Vector2 end = start + new Vector2(across * 2200, tilt * 1800);
						orbit.Press(1, start);
						orbit.Move(end);
						orbit.Release(1, end, 0);
						orbit.Zoom(-100);
						orbit.Tick(0, 2);
						fixedPosition = watched.transform.position;
						fixedRotation = watched.transform.rotation;
						yield return null;
						yield return new WaitForEndOfFrame();
						var target = RenderTexture.GetTemporary(1680, 800, 24);
						var active = RenderTexture.active;
						var oldTarget = watched.targetTexture;
						var picture = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
						watched.targetTexture = target;
						watched.Render();
						RenderTexture.active = target;
						picture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
						picture.Apply();
						string file = "Woodland " + (across < 0 ? "west" : "east") + (tilt < 0 ? " steep" : " low") + ".png";
						File.WriteAllBytes(Path.Combine(folder, file), picture.EncodeToPNG());
						watched.targetTexture = oldTarget;
						RenderTexture.active = active;
						RenderTexture.ReleaseTemporary(target);
						Destroy(picture);
					}
				}
			}
			BattleHud hud = d.GetComponent<BattleHud>();
			if (Environment.GetCommandLineArgs().Contains("-siegeCheck"))
			{
				// Two empty turn ends are made before staging, as in the other formation checks.
				d.Match.EndTurn(Array.Empty<int>());
				d.Match.EndTurn(Array.Empty<int>());
				int id = -1;
				// Ids count down from −1, so stationed units take −1, −2, −3 and never share an
				// id.
				Fighter Station(string card, int tile, int side)
				{
					var unit = new Fighter(pool.Single(c => c.name == card), side, tile, id--);
					d.Match.Units.Add(unit);
					d.Match.Events.Add(new BattleAction(ActionKind.Deploy, unit, tile, tile, null, 0, 0, null, false));
					return unit;
				}
				Fighter cannon = Station("360° Control Cannon", 32, 0);
				Fighter flank = Station("Control Cannon", 20, 0);
				Station("Control Cannon", 51, 1);
				d.Match.Mana[0] = 10;
				d.Match.Hands[0][0] = pool.Single(c => c.name == "Field Engineer");
				if (!d.TryDeploy(0, 33)) throw new InvalidOperationException("Engineer deployment failed");
				while (d.Busy) yield return null;
				// The cannon starts at 30 health in both the rules and the piece, and must show 50
				// after red's empty turn. The flank cannon must still be on 20, and every shown
				// health must match the rules.
				cannon.HP = 30;
				d.Pieces[cannon.Id].DisplayHP = 30;
				yield return Snapshot("Siege formation");
				d.Match.Mana[1] = 0;
				d.Match.Hands[1].Clear();
				d.RequestEnd();
				while (d.Busy) yield return null;
				if (cannon.HP != 50 || flank.Tile != 20 || d.Match.Units.Any(u => d.Pieces[u.Id].DisplayHP != u.HP))
					throw new InvalidOperationException("Siege playback diverged");
				Debug.Log("Siege formation, repair and barrage playback passed.");
			}
			if (Environment.GetCommandLineArgs().Contains("-marksmanCheck"))
			{
				d.Match.EndTurn(Array.Empty<int>());
				d.Match.EndTurn(Array.Empty<int>());
				int id = -1;
				// Stations three marksmen for blue and three targets for red with descending
				// negative ids, then deploys Vespera on 61.
				foreach (var setup in new (string card, int tile, int side)[] { ("Musketeer", 19, 0), ("Archer", 33, 0), ("Rowan the Sniper", 47, 0), ("Soldier", 21, 1), ("Villager", 36, 1), ("Pit Fighter", 52, 1) })
				{
					var unit = new Fighter(pool.Single(c => c.name == setup.card), setup.side, setup.tile, id--);
					d.Match.Units.Add(unit);
					d.Match.Events.Add(new BattleAction(ActionKind.Deploy, unit, unit.Tile, unit.Tile, null, 0, 0, null, false));
				}
				d.Match.Mana[0] = 10;
				d.Match.Hands[0][0] = pool.Single(c => c.name == "Vespera the Deadeye");
				if (!d.TryDeploy(0, 61)) throw new InvalidOperationException("Vespera deployment failed");
				while (d.Busy) yield return null;
				yield return Snapshot("Marksman formation");
				d.Match.Mana[1] = 0;
				d.Match.Hands[1].Clear();
				d.RequestEnd();
				while (d.Busy) yield return null;
				if (d.Match.Units.Any(u => d.Pieces[u.Id].DisplayHP != u.HP))
					throw new InvalidOperationException("Marksman playback diverged");
				Debug.Log("Marksman volley playback passed.");
			}
			if (Environment.GetCommandLineArgs().Contains("-brawlerCheck"))
			{
				d.Match.EndTurn(Array.Empty<int>());
				d.Match.EndTurn(Array.Empty<int>());
				int id = -1;
				void Enlist(string card, int tile, int side)
				{
					var unit = new Fighter(pool.Single(c => c.name == card), side, tile, id--);
					d.Match.Units.Add(unit);
					d.Match.Events.Add(new BattleAction(ActionKind.Deploy, unit, tile, tile, null, 0, 0, null, false));
				}
				Enlist("Kaelen the Conqueror", 20, 0);
				Enlist("Valen the Bezerker", 48, 0);
				Enlist("Villager", 49, 1);
				Enlist("Bastion", 21, 1);
				Enlist("Soldier", 77, 1);
				d.Match.Mana[0] = 10;
				d.Match.Hands[0][0] = pool.Single(c => c.name == "Primal Warrior");
				if (!d.TryDeploy(0, 76)) throw new InvalidOperationException("Primal deployment failed");
				while (d.Busy) yield return null;
				Fighter berserker = d.Match.At(48);
				d.Match.Hands[1].Clear();
				d.Match.Mana[1] = 0;
				yield return Snapshot("Brawler formation");
				d.RequestEnd();
				while (d.Busy) yield return null;
				// The berserker must have exactly one growth kill, and the territory and shown
				// health must match the rules.
				if (berserker.GrowthKills != 1 || d.Arena.BlueTerritory != d.Match.BlueTiles || d.Match.Units.Any(u => d.Pieces[u.Id].DisplayHP != u.HP))
					throw new InvalidOperationException("Brawler presentation diverged from combat");
				Debug.Log("Brawler formation playback passed.");
			}
			if (Environment.GetCommandLineArgs().Contains("-vanguardCheck"))
			{
				d.Match.EndTurn(Array.Empty<int>());
				d.Match.EndTurn(Array.Empty<int>());
				int id = -1;
				Card Find(string card) => pool.Single(c => c.name == card);
				void Enemy(string card, int tile)
				{
					var unit = new Fighter(Find(card), 1, tile, id--);
					d.Match.Units.Add(unit);
					d.Match.Events.Add(new BattleAction(ActionKind.Deploy, unit, tile, tile, null, 0, 0, null, false));
				}
				void Ally(string card, int tile)
				{
					var unit = new Fighter(Find(card), 0, tile, id--);
					d.Match.Units.Add(unit);
					d.Match.Events.Add(new BattleAction(ActionKind.Deploy, unit, tile, tile, null, 0, 0, null, false));
				}
				// Fills columns 7 to 13 of row 3 (tiles 49 to 55) with red rams.
				for (int column = 7; column < Battle.Width; column++) Enemy("Battering Ram", 42 + column);
				Enemy("Bastion", 35);
				Enemy("Shieldbearer", 63);
				bool film = Environment.GetCommandLineArgs().Contains("-vanguardFilm");
				if (film)
				{
					Ally("Recruit", 33);
					Ally("Soldier", 61);
				}
				d.Match.Mana[0] = 10;
				d.Match.Hands[0][0] = Find("Aurelius the Warden");
				if (!d.TryDeploy(0, 48)) throw new InvalidOperationException("Aurelius deployment failed");
				while (d.Busy) yield return null;
				Fighter warden = d.Match.At(48);
				d.Match.Hands[1].Clear();
				d.Match.Mana[1] = 0;
				// The film variant records the turn; the plain run ends it at double speed.
				if (film) yield return RecordVanguardTurn(d);
				else
				{
					UnityEngine.Time.timeScale = 2;
					d.RequestEnd();
				}
				while (d.Busy) yield return null;
				// Needs at least 2 kills by the Warden, one piece per rules unit, matching
				// territory, and matching health for every unit.
				if (warden.Kills < 2 || d.Pieces.Count != d.Match.Units.Count || d.Arena.BlueTerritory != d.Match.BlueTiles
					|| d.Match.Units.Any(u => !d.Pieces.ContainsKey(u.Id) || d.Pieces[u.Id].DisplayHP != u.HP))
					throw new InvalidOperationException("Vanguard formation playback diverged from the rules");
				Debug.Log("Vanguard formation playback passed with " + warden.Kills + " kills.");
			}
			if (Environment.GetCommandLineArgs().Contains("-cameraCheck"))
			{
				BattleCamera control = d.Arena.Controls;
				var point = new Vector2(300, 320);
				void Click(int button, float now)
				{
					control.Press(button, point);
					control.Release(button, point, now);
				}
				// Drags with button 1 by (120, −65), zooms in and ticks once. The camera must turn
				// at least 10 degrees and move at least 2 without exceeding the impact limit.
				// These checks run before any yield, so LateUpdate never compares the orbit
				// against the home pose.
				control.Press(1, point);
				control.Move(point + new Vector2(120, -65));
				control.Release(1, point + new Vector2(120, -65), 0);
				control.Zoom(3);
				control.Tick(0, 1);
				if (Quaternion.Angle(watched.transform.rotation, fixedRotation) < 10
					|| controls.ImpactOffset.magnitude > 0.0181f
					|| Vector3.Distance(watched.transform.position - controls.ImpactOffset, fixedPosition) < 2)
					throw new InvalidOperationException("Camera orbit and zoom failed");
				// Every tile must still ray-pick correctly from the orbited view.
				foreach (int tile in Enumerable.Range(0, Battle.Area))
				{
					Vector3 screen = watched.WorldToScreenPoint(Arena.Point(tile));
					if (d.Arena.Pick(screen) != tile) throw new InvalidOperationException("Orbited board picking failed");
				}
				Miniature sample = d.Pieces.Values.First();
				Vector2 label = hud.ScreenToHud(watched.WorldToScreenPoint(sample.transform.position + Vector3.up * sample.LabelHeight));
				// A point 6 HUD units above the label of the first piece must hover that piece's
				// unit.
				if (hud.InspectedUnit(label + Vector2.up * 6) != sample.Unit) throw new InvalidOperationException("Orbited unit inspection failed");
				Vector3 homePosition = fixedPosition;
				Quaternion homeRotation = fixedRotation;
				fixedPosition = watched.transform.position;
				fixedRotation = watched.transform.rotation;
				yield return Snapshot("Camera orbit");
				// For buttons 1 and 2, two clicks 0.15 apart trigger a reset. After 0.016 the
				// camera must not be home yet; after another second it must be home.
				for (int button = 1; button <= 2; button++)
				{
					control.Zoom(-2);
					control.Tick(1, 1);
					Click(button, 2);
					Click(button, 2.15f);
					control.Tick(2.16f, 0.016f);
					if (Vector3.Distance(watched.transform.position, homePosition) < 0.001f)
						throw new InvalidOperationException("Camera reset snapped");
					control.Tick(3, 1);
					if (Vector3.Distance(watched.transform.position, homePosition) > 0.001f || Quaternion.Angle(watched.transform.rotation, homeRotation) > 0.01f)
						throw new InvalidOperationException("Camera reset missed default");
				}
				fixedPosition = homePosition;
				fixedRotation = homeRotation;
				Debug.Log("VALREREX orbit, zoom, ray picks, hover and both camera resets passed.");
			}
			if (BattleDirector.TraitPractice)
			{
				// Two practice deploys at 34 and 62 must make the Brawler count 2 and leave the
				// unit on 34 at 33 health.
				if (!d.TryDeploy(0, 34)) throw new InvalidOperationException("Practice Vanguard deployment failed");
				while (d.Busy) yield return null;
				if (!d.TryDeploy(0, 62)) throw new InvalidOperationException("Practice Brawler deployment failed");
				while (d.Busy) yield return null;
				if (d.Match.TraitCount(0, "Brawler") != 2 || d.Match.At(34).HP != 33)
					throw new InvalidOperationException("Practice activation failed");
				yield return Snapshot("Both pairs");
				hud.InspectionPointer = hud.TraitCenter(0, 1);
				yield return Snapshot("Trait inspection");
				hud.InspectionPointer = null;
			}
			// The hand is filled to 10 from the roster in order, so two discards are needed.
			// Picking 1 and 7, then unpicking 1, must not commit. Cancelling must restore the
			// hand; picking both again commits.
			if (Environment.GetCommandLineArgs().Contains("-cardFlowCheck"))
			{
				while (d.Match.Hands[0].Count < 10) d.Match.Hands[0].Add(pool[d.Match.Hands[0].Count % pool.Length]);
				Card[] before = d.Match.Hands[0].ToArray();
				d.RequestEnd();
				d.PickCard(1);
				d.PickCard(7);
				yield return Snapshot("Discard selection");
				d.PickCard(1);
				d.RequestEnd();
				if (!d.Discarding || !d.Discards.SetEquals(new[] { 7 }) || !before.SequenceEqual(d.Match.Hands[0]))
					throw new InvalidOperationException("Incomplete selection committed");
				d.CancelDiscard();
				if (!before.SequenceEqual(d.Match.Hands[0])) throw new InvalidOperationException("Cancel changed hand");
				d.RequestEnd();
				d.PickCard(1);
				d.PickCard(7);
				d.RequestEnd();
				while (d.Busy) yield return null;
				// The first eight cards must equal the old hand without slots 1 and 7, and both
				// reveal screenshots must have been taken.
				if (!before.Where((c, i) => i != 1 && i != 7).SequenceEqual(d.Match.Hands[0].Take(8)) || !capturedDraw || !capturedEnemy)
					throw new InvalidOperationException("Card notification or discard verification failed");
			}
			bool cardCheck = Environment.GetCommandLineArgs().Contains("-valrerexCardCheck");
			if (cardCheck)
			{
				hud.InspectionPointer = hud.HandCenter(0);
				yield return Snapshot("Hand preview");
				hud.InspectionPointer = null;
			}
			if (Environment.GetCommandLineArgs().Contains("-valrerexRamReview"))
				yield return RamReview(d, pool);
			// The general match loop runs at three times speed.
			UnityEngine.Time.timeScale = 3;
			bool longCheck = Environment.GetCommandLineArgs().Contains("-valrerexLongCheck");
			// Keeps this object through the restart at the end of the long run.
			if (longCheck) DontDestroyOnLoad(gameObject);
			int deployments = 0;
			// The long run plays up to 65 turns, the short one 7, and both stop early once there
			// is a winner. The film starts at turn 3, and the long run speeds up to 9 from turn 7.
			for (int turn = 0; turn < (longCheck ? 65 : 7) && d.Match.Winner < 0; turn++)
			{
				if (turn == 3 && Environment.GetCommandLineArgs().Contains("-valrerexFilm")) StartCoroutine(Film());
				if (longCheck && turn == 7) UnityEngine.Time.timeScale = 9;
				int index, tile;
				// Plays every card the tactician chooses before ending the turn.
				while (Tactician.Choose(d.Match, out index, out tile))
				{
					d.PickCard(index);
					Card spell = d.SelectedSpell;
					if (spell != null)
					{
						List<Card> hand = d.Match.Hands[0];
						// Discards the cheapest cards other than the spell, as many as
						// DiscardCost. For example, a cost of 1 picks the lowest-cost other card.
						foreach (int discard in Enumerable.Range(0, hand.Count).Where(i => i != index).OrderBy(i => hand[i].cost).Take(Battle.DiscardCost(spell)))
							d.PickCard(discard);
						// Destination spells first click their source tile, then use the first
						// destination the rules offer.
						if (Battle.NeedsDestination(spell))
						{
							int destination = d.Match.Destinations(spell, tile).First();
							d.TryDeploy(index, tile);
							tile = destination;
						}
						if (!(d.UsesPlayCard ? d.ConfirmSpell() : d.TryDeploy(index, tile)))
							throw new InvalidOperationException("Playback could not cast " + spell.name);
					}
					else if (!d.TryDeploy(d.Selected, tile))
					{
						// A refused unit deploy is accepted only when the director asks for a
						// ward; the first blue unit's tile is then used as the ward.
						Fighter ward = d.Match.Units.FirstOrDefault(u => u.Side == 0);
						if (!d.ChoosingWard || ward == null || !d.TryDeploy(d.Selected, ward.Tile))
							throw new InvalidOperationException(string.Format("Turn {0} deployment failed at {1}, hand index {2}, selected {3}, busy {4}, discarding {5}, side {6}",
								d.Match.Turn, tile, index, d.Selected, d.Busy, d.Discarding, d.Match.Side));
					}
					d.Selected = -1;
					while (d.Busy) yield return null;
					deployments++;
					// On the first deployment, hovering 0.55 of the label height above the new
					// piece must pick it, and a preview is captured.
					if (cardCheck && deployments == 1)
					{
						Fighter placed = d.Match.At(tile);
						Miniature piece = d.Pieces[placed.Id];
						Vector3 top = piece.transform.position + Vector3.up * piece.LabelHeight * .55f;
						Vector2 pointer = hud.ScreenToHud(d.Arena.View.WorldToScreenPoint(top));
						if (hud.InspectedUnit(pointer) != placed)
						{
							Debug.LogError("Model hover picked the wrong card");
							yield break;
						}
						hud.InspectionPointer = pointer;
						yield return Snapshot("Unit preview");
						hud.InspectionPointer = null;
					}
				}
				if (turn == 4) yield return Snapshot("Battlefield");
				d.RequestEnd();
				// Discards the first Count − 8 cards so the hand ends at eight.
				if (d.Discarding)
				{
					for (int i = 0; i < d.Match.Hands[0].Count - 8; i++) d.PickCard(i);
					d.RequestEnd();
				}
				while (d.Busy) yield return null;
				// After every turn without a winner, territory, piece count and shown health must
				// match the rules.
				if (d.Match.Winner < 0) CheckTerritory(d);
				if (d.Match.Winner < 0 && (d.Pieces.Count != d.Match.Units.Count || d.Match.Units.Any(u => d.Pieces[u.Id].DisplayHP != u.HP)))
				{
					string detail = string.Join(", ", d.Match.Units
						.Where(u => !d.Pieces.ContainsKey(u.Id) || d.Pieces[u.Id].DisplayHP != u.HP)
						.Select(u => u.Card.name + " expected " + u.HP + " displayed " + (d.Pieces.TryGetValue(u.Id, out var shown) ? shown.DisplayHP.ToString() : "missing")));
					throw new InvalidOperationException(string.Format("Turn {0} board mismatch. Territory {1}/{2}, pieces {3}/{4}. {5}",
						d.Match.Turn, d.Arena.BlueTerritory, d.Match.BlueTiles, d.Pieces.Count, d.Match.Units.Count, detail));
				}
			}
			Debug.Log("VALREREX player check passed: " + deployments + " deployments, all board picks, turn " + d.Match.Turn + ".");
			if (longCheck)
			{
				// The long run must end with a winner and a completed finale. The restarted scene
				// must be on turn 1 with red mana 0, 49 blue tiles shown and no pieces.
				if (d.Match.Winner < 0 || !d.FinaleComplete)
				{
					failed = true;
					yield break;
				}
				yield return Snapshot("Victory");
				UnityEngine.Time.timeScale = 1;
				d.Restart(true, false, false);
				yield return null;
				yield return null;
				BattleDirector restarted = FindFirstObjectByType<BattleDirector>();
				if (!restarted || restarted.Match.Turn != 1 || restarted.Match.Mana[1] != 0 || restarted.Arena.BlueTerritory != 49 || restarted.Pieces.Count != 0)
				{
					failed = true;
					yield break;
				}
				Debug.Log("VALREREX full-match victory fade and Conquest restart passed.");
			}
			Application.Quit(0);
		}
	}
}
