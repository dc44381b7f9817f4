// Generated skeleton of the Unity API stand-in (from survey/unity-api-used.md): replace with real behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public partial class SceneManager
    {
        public static UnityAction<Scene, Scene> activeSceneChanged;
        public static UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() { return default; }
        public static void LoadScene(int sceneBuildIndex) { }
        public static void LoadScene(string sceneName) { }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return default; }
    }
}
