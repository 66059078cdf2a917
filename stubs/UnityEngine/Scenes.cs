// Stand-in for Unity's scene loading, the UnityAction delegates and the Input System keyboard.
// Scenes are not files here: the game stand-in registers a builder for each scene name.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>The game stand-in's scene builders, by scene name.</summary>
        internal static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Every scene object not kept by DontDestroyOnLoad is destroyed, the scene's builder runs,
        /// then sceneLoaded fires.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in EngineHost.GameObjects.ToArray())
                if (go && go.transform.parent == null && !go.keptOnLoad && !go.isAsset) EngineHost.DestroyNow(go);
            if (Builders.TryGetValue(sceneName, out Action build)) build();
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        private int _pressedFrame = -1;

        /// <summary>True during the one frame after the host pressed the key.</summary>
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;

        /// <summary>Stand-in-only: the host presses the key for the next frame.</summary>
        public void Press() => _pressedFrame = Time.frameCount + 1;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f9Key { get; } = new KeyControl();
        public KeyControl f10Key { get; } = new KeyControl();
    }
}
