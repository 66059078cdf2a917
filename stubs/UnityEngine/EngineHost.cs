// Stand-in for Unity's player loop. EngineHost is a stand-in-only entry that the host program
// drives: each Frame advances simulated time, delivers network messages, gives new behaviours
// their Start, calls Update, steps coroutines, simulates particles and carries out the frame's
// destroys. Also here: Time, Debug, Resources and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of Time.deltaTime simulated seconds.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Mirror.NetworkClient.ProcessQueued();

            MonoBehaviour[] behaviours = LiveBehaviours();
            foreach (MonoBehaviour mb in behaviours)
            {
                if (mb.started || !mb.awoken || !mb || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                if (Invoke(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
            // Only Start and Update are sent as messages. Unlike Unity's player loop, Frame never
            // calls FixedUpdate, LateUpdate, OnEnable or OnDisable.
            foreach (MonoBehaviour mb in behaviours)
                if (mb.started && mb && mb.isActiveAndEnabled) Invoke(mb, "Update");

            foreach (Coroutine c in Coroutines.ToArray()) c.Step();
            Coroutines.RemoveAll(c => c.finished);

            foreach (Component c in Find<Component>(includeInactive: false, includeAssets: false).ToArray())
                if (c) c.EngineUpdate();

            FlushDestroys();
        }

        /// <summary>Runs frames until the given simulated seconds have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.CeilToInt(seconds / Time.deltaTime - 0.001f);
            for (int i = 0; i < frames; i++) Frame();
        }

        internal static void FlushDestroys()
        {
            while (PendingDestroys.Count > 0)
            {
                Object[] batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        private static MonoBehaviour[] LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObjects.ToArray())
                if (go && go.activeInHierarchy && !go.IsAssetObject)
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour mb) list.Add(mb);
            return list.ToArray();
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive, bool includeAssets)
        {
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (!go || (!includeAssets && go.IsAssetObject) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self) yield return self;
                foreach (Component c in go.components.ToArray())
                    if (c is T t && c) yield return t;
            }
        }

        /// <summary>Calls a message method (Awake, Start, Update, OnDestroy) the way the engine does.</summary>
        internal static object Invoke(MonoBehaviour target, string method)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            if (info == null) return null;
            try
            {
                return info.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        /// <summary>
        /// Passing a Transform does nothing and logs nothing here. Unity refuses to destroy a
        /// Transform component and logs an error.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                GameObjects.Remove(go);
            }
            else if (obj is Component component && !(component is Transform))
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
            else if (!(obj is Component))
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken) Invoke(mb, "OnDestroy");
            c.destroyed = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>Fixed: the stand-in simulates 20 frames a second.</summary>
        public static float deltaTime { get; internal set; } = 0.05f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info: Unity] " + message);

        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity] " + message);

        public static void LogError(object message) => Console.WriteLine("[Error: Unity] " + message);

        public static void LogException(Exception exception) => LogError(exception);
    }

    public static class Resources
    {
        /// <summary>Also returns inactive objects and prefab assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineHost.Find<T>(includeInactive: true, includeAssets: true).ToArray();
    }
}
