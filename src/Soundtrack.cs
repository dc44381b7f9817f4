/*
 * Plays looping menu and battle music from two sources on one persistent object created before the
 * first scene loads, and keeps the saved volume settings. Scene changes pick the track, and Update
 * crossfades between the two sources and eases music down while narration is active. Music volume
 * is set on the sources, which ignore the listener, so the listener volume can carry the effects
 * level on its own. Menu music waits for SetMenuReady(true). A command-line self-test walks
 * through login, menu, battle and return, then quits with a pass or fail code.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Valrerex {
    sealed class Soundtrack : MonoBehaviour {
        const string Prefix="Valrerex.Audio.";
        static Soundtrack instance;
        AudioSource menu, battle;
        float blend, musicMix=1;
        bool inBattle, isolated, menuReady;
        static float speechMix=1;
        internal static int Narration { get; private set; }
        /// <summary>
        /// While narration is active, Update eases the music multiplier toward .28 at 3 per second,
        /// so ducking from 1 takes about a quarter second.
        /// </summary>
        internal static void Narrating(bool active) { speechMix=active?.28f:1; }
        internal static void SetNarration(int value) {
            if (value==Narration) return;
            Narration=Mathf.Clamp(value,0,100);
            if (!instance.isolated) PlayerPrefs.SetInt(Prefix+"Narration",Narration);
        }
        internal static int Music { get; private set; }
        internal static int Effects { get; private set; }
        internal static bool Muted { get; private set; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() {
            instance=new GameObject("Valrerex soundtrack").AddComponent<Soundtrack>();
            DontDestroyOnLoad(instance.gameObject);
            // In isolated mode (either check flag or batch mode), setting changes still apply but
            // are never written to PlayerPrefs.
            instance.isolated=System.Array.IndexOf(Environment.GetCommandLineArgs(),"-soundtrackCheck")>=0||Application.isBatchMode||System.Array.IndexOf(Environment.GetCommandLineArgs(),"-valrerexCheck")>=0;
            speechMix=1;
            // Defaults on first run are narration 85, music 10, effects 100 and unmuted.
            Narration=Mathf.Clamp(PlayerPrefs.GetInt(Prefix+"Narration",85),0,100);
            Music=Mathf.Clamp(PlayerPrefs.GetInt(Prefix+"Music",10),0,100);
            Effects=Mathf.Clamp(PlayerPrefs.GetInt(Prefix+"Effects",100),0,100);
            Muted=PlayerPrefs.GetInt(Prefix+"Muted",0)!=0;
            instance.menu=instance.Track("Menu");
            instance.battle=instance.Track("Battle");
            instance.ApplyVolumes();
            SceneManager.activeSceneChanged+=instance.SceneChanged;
        }
        AudioSource Track(string name) {
            AudioSource source=gameObject.AddComponent<AudioSource>();
            source.playOnAwake=false; source.loop=true; source.spatialBlend=0; source.priority=0;
            source.ignoreListenerVolume=true; source.volume=0;
            source.clip=Resources.Load<AudioClip>("Music/"+name);
            return source;
        }
        void SceneChanged(Scene previous,Scene current) {
            inBattle=current.name=="Arena";
            // Before SetMenuReady(true), a non-battle scene silences both tracks and resets the
            // crossfade, so menu music cannot start early.
            if(!inBattle&&!menuReady) { menu.Stop(); battle.Stop(); blend=0; ApplyVolumes(); return; }
            AudioSource source=inBattle?battle:menu; if(!source.isPlaying) source.Play();
        }
        void Update() {
            float target=inBattle?1:0;
            // Blend reaches its target over 0.9 s of unscaled time, so pausing or scaling game
            // time does not stall the crossfade.
            if (blend!=target||musicMix!=speechMix) {
                musicMix=Mathf.MoveTowards(musicMix,speechMix,Time.unscaledDeltaTime*3);
                blend=Mathf.MoveTowards(blend,target,Time.unscaledDeltaTime/0.9f);
                ApplyVolumes();
                // The outgoing track is stopped only once it is fully faded out.
                if (blend==target) (inBattle?menu:battle).Stop();
            }
        }
        internal static bool PlayingMenu=>instance&&instance.menu.isPlaying;
        internal static void SetMenuReady(bool ready) {
            if (!instance||instance.menuReady==ready) return;
            instance.menuReady=ready;
            // In battle only the flag is recorded; it takes effect on the next scene change.
            if (instance.inBattle) return;
            if (ready) {
                instance.menu.Play();
            } else {
                instance.menu.Stop(); instance.battle.Stop();
                instance.blend=0; instance.ApplyVolumes();
            }
        }
        void ApplyVolumes() {
            AudioListener.volume=Muted?0:Effects*.01f;
            // Example: Music 37, unmuted, no narration and blend 1 give battle .37 and menu 0.
            float level=Muted?0:Music*.01f*musicMix;
            menu.volume=(1-blend)*level; battle.volume=blend*level;
        }
        internal static void Adjust(int music,int effects,bool muted) {
            if (music==Music&&effects==Effects&&muted==Muted) return;
            // Volumes apply at once, even when isolated.
            Music=music; Effects=effects; Muted=muted; instance.ApplyVolumes();
            if (instance.isolated) return;
            PlayerPrefs.SetInt(Prefix+"Music",Music); PlayerPrefs.SetInt(Prefix+"Effects",Effects);
            PlayerPrefs.SetInt(Prefix+"Muted",Muted?1:0);
        }
        void OnDestroy() { SceneManager.activeSceneChanged-=SceneChanged; }
        IEnumerator Start() {
            // The self-test runs only with -soundtrackCheck, which also sets isolated, so its
            // slider values are never saved.
            if (System.Array.IndexOf(Environment.GetCommandLineArgs(),"-soundtrackCheck")<0) yield break;
            yield return new WaitForSecondsRealtime(1.5f);
            bool quietLogin=!menu.isPlaying&&!battle.isPlaying; SetMenuReady(true);
            yield return new WaitForSecondsRealtime(.5f);
            bool playingMenu=menu.isPlaying&&menu.timeSamples>0&&!battle.isPlaying;
            yield return SceneManager.LoadSceneAsync("Arena");
            // The 1.6 s waits outlast the 0.9 s crossfade, so each check sees settled volumes.
            yield return new WaitForSecondsRealtime(1.6f);
            Adjust(37,24,false);
            bool playingBattle=battle.isPlaying&&battle.timeSamples>0&&!menu.isPlaying&&Mathf.Approximately(battle.volume,.37f)&&Mathf.Approximately(AudioListener.volume,.24f);
            Adjust(37,24,true);
            bool silent=battle.volume==0&&AudioListener.volume==0;
            Adjust(37,24,false);
            yield return SceneManager.LoadSceneAsync("PracticeMenu");
            yield return new WaitForSecondsRealtime(1.6f);
            bool returned=menu.isPlaying&&!battle.isPlaying&&Mathf.Approximately(menu.volume,.37f); SetMenuReady(false);
            // SetMenuReady(false) runs first, so the pass also requires that both tracks are
            // stopped afterwards.
            bool quits=quietLogin&playingMenu&playingBattle&silent&returned&&!menu.isPlaying&&!battle.isPlaying;
            Debug.Log("Soundtrack check: quiet login="+quietLogin+", menu="+playingMenu+", battle and sliders="+playingBattle+", mute="+silent+", return="+returned);
            Application.Quit(quits?0:2);
        }
    }
}
