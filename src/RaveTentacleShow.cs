/*
 * Runs the tentacle side of the rave. On the server, it reconfigures the level's tentacle event
 * and forces it to start. On each client, it decorates visible tentacle tips with colored glowing
 * rods and lights. BeginServer edits two private settings on the first TentacleEvent found, then
 * hands it to a short-lived TentacleStarter. The starter polls each frame until the event can run,
 * is already running, or ten seconds pass. BeginLocal creates one TentacleGlowManager, which
 * periodically scans for tentacles and gives each tip a TipGlow. Static state blocks repeated
 * Begin calls until End stops the event, resets that state and destroys the manager.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace WelvoLix
{
    /// <summary>
    /// Tentacle lifecycle + local visuals.
    ///
    ///  - Server: find the level TentacleEvent, configure it (no grab, 30+ s
    ///    lifetime), and start it non-aggressively via
    ///    EventDirector.ServerForceRun(evt, aggressive:false) once its
    ///    ServerCanRun gate passes.
    ///  - Client: each tentacle tip gets one TipGlow, cycling the palette
    ///    colors by index.
    /// </summary>
    public static class RaveTentacleShow
    {
        /// <summary>
        /// These static fields outlive any single component and are reset only by End: _event and
        /// _serverStarted are server state, and _localRoot holds the client's glow manager object.
        /// </summary>
        private static TentacleEvent _event;
        private static bool _serverStarted;
        private static GameObject _localRoot;

        /// <summary>
        /// Does nothing off the server or when already started. With FindObjectsSortMode.None,
        /// which event comes first among several is unspecified. The lifetime is raised to at least
        /// 30 s: a duration of 12 gives 30, while 45 stays 45.
        /// </summary>
        public static void BeginServer(float duration)
        {
            if (!NetworkServer.active || _serverStarted)
            {
                return;
            }

            var found = UnityEngine.Object.FindObjectsByType<TentacleEvent>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (found.Length == 0)
            {
                Debug.Log("[Rave] no TentacleEvent in scene; skipping tentacles.");
                return;
            }

            _event = found[0];
            AccessTools.FieldRefAccess<TentacleEvent, bool>("grabEnabled")(_event) = false;
            AccessTools.FieldRefAccess<TentacleEvent, float>("lifetimeSeconds")(_event) = Mathf.Max(30f, duration);
            // Set before the director lookup, so even when no director is found, further calls
            // return early until End.
            _serverStarted = true;

            var director = UnityEngine.Object.FindFirstObjectByType<EventDirector>();
            if (director == null)
            {
                Debug.Log("[Rave] no EventDirector; skipping tentacles.");
                return;
            }

            // Forcing is handed to a per-frame poller because the event may not pass ServerCanRun
            // right away.
            var starter = new GameObject("RaveTentacleStarter")
                .AddComponent<TentacleStarter>();
            starter.Setup(_event, director);
        }

        public static void BeginLocal()
        {
            // Client-only and single-instance: a second call while the manager exists does
            // nothing.
            if (!NetworkClient.active || _localRoot != null)
            {
                return;
            }
            _localRoot = new GameObject("RaveTentacleGlow");
            _localRoot.AddComponent<TentacleGlowManager>();
        }

        /// <summary>
        /// server selects whether the event is ended through the director. The static state is
        /// cleared in every case, so a later Begin can start over.
        /// </summary>
        public static void End(bool server)
        {
            if (server && _event != null && NetworkServer.active)
            {
                var director = UnityEngine.Object.FindFirstObjectByType<EventDirector>();
                if (director != null)
                {
                    director.ServerEnd(_event);
                }
            }
            _event = null;
            _serverStarted = false;
            if (_localRoot != null)
            {
                // Destroying the root triggers TentacleGlowManager.OnDestroy, which removes the
                // glows parented to tentacle tips.
                UnityEngine.Object.Destroy(_localRoot);
                _localRoot = null;
            }
        }

        private sealed class TentacleStarter : MonoBehaviour
        {
            private TentacleEvent _evt;
            private EventDirector _director;
            private float _deadline;

            public void Setup(TentacleEvent evt, EventDirector director)
            {
                _evt = evt;
                _director = director;
                // Gives ServerCanRun a ten-second window from Setup to pass.
                _deadline = Time.time + 10f;
            }

            private void Update()
            {
                // End clears _event, so a starter still polling then stops without forcing it.
                if (_evt == null || _director == null || _evt != _event)
                {
                    Destroy(gameObject);
                    return;
                }
                // The event is already running, so nothing is forced.
                if (_evt.IsRunning)
                {
                    Destroy(gameObject);
                    return;
                }
                if (Time.time > _deadline)
                {
                    Debug.Log("[Rave] tentacle event could not start (no usable egg recesses?).");
                    Destroy(gameObject);
                    return;
                }

                // Checked every frame until it passes or the deadline expires; after forcing once,
                // the starter destroys itself.
                if (_evt.ServerCanRun())
                {
                    _director.ServerForceRun(_evt, aggressive: false);
                    Debug.Log("[Rave] tentacle event started non-aggressively.");
                    Destroy(gameObject);
                }
            }
        }
    }

    // Client-only visual companion; idempotently ensures every observed
    // tentacle has its own glowing tip.
    public sealed class TentacleGlowManager : MonoBehaviour
    {
        private readonly List<GameObject> _glows = new List<GameObject>();
        private float _nextScan;
        private int _counter;

        private void Update()
        {
            if (Time.time < _nextScan)
            {
                return;
            }
            // Limits the scene-wide FindObjectsByType search to at most once every 0.5 s.
            _nextScan = Time.time + 0.5f;

            var tentacles = UnityEngine.Object.FindObjectsByType<Tentacle>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var t in tentacles)
            {
                if (t == null || t.Tip == null)
                {
                    continue;
                }
                // The search includes inactive children, so a tentacle that already has a glow,
                // even a disabled one, is not given a second.
                if (t.GetComponentInChildren<TipGlow>(true) != null)
                {
                    continue;
                }
                var holder = new GameObject("RaveTipGlow");
                holder.transform.SetParent(t.Tip, false);
                // Colors cycle in discovery order: with eight colors, the ninth glow gets color 0
                // again.
                holder.AddComponent<TipGlow>().Init(_counter++ % RavePalette.Colors.Length);
                // Glows are parented to tentacle tips rather than to this object, so they are
                // tracked here for removal in OnDestroy.
                _glows.Add(holder);
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _glows.Count; i++)
            {
                if (_glows[i] != null)
                {
                    UnityEngine.Object.Destroy(_glows[i]);
                }
            }
            _glows.Clear();
        }
    }

    public sealed class TipGlow : MonoBehaviour
    {
        public void Init(int index)
        {
            // Out-of-range indices take the first or last color instead of throwing.
            var color = RavePalette.Colors[Mathf.Clamp(index, 0, RavePalette.Colors.Length - 1)];
            var material = GlowstickVisual.MakeMaterial(color, true, null);

            var rod = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed so the rod has no physics presence; Destroy takes effect at
            // the end of the frame.
            UnityEngine.Object.Destroy(rod.GetComponent<Collider>());
            rod.name = "GlowRod";
            rod.transform.SetParent(transform, false);
            rod.transform.localPosition = Vector3.zero;
            // Unity's cylinder primitive is 2 units tall, so this rod is 0.036 units tall in the
            // holder's space.
            rod.transform.localScale = new Vector3(0.003f, 0.018f, 0.003f);
            rod.GetComponent<MeshRenderer>().sharedMaterial = material;

            if (GlowstickVisual.TrailsEnabled)
            {
                Vector3 parentScale = transform.lossyScale;
                // The rod's world height is its lossy Y scale times 2; if that is below 0.001, 0.2
                // is used instead.
                float length = Mathf.Abs(rod.transform.lossyScale.y) * 2f;
                if (length < 0.001f)
                {
                    length = 0.2f;
                }
                var trailRoot = new GameObject("TipTrails");
                trailRoot.transform.SetParent(transform, false);
                // Inverting the holder's world scale lets the trail bundle be built at roughly
                // unit world scale; Max stops a zero scale from dividing by zero.
                trailRoot.transform.localScale = new Vector3(
                    1f / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                    1f / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
                    1f / Mathf.Max(0.0001f, Mathf.Abs(parentScale.z)));
                // The last argument is 16% of the length, clamped to 0.012–0.08: a length of 0.036
                // gives 0.00576, which is raised to 0.012.
                GlowstickVisual.BuildTrailBundle(trailRoot.transform, color, length,
                    Mathf.Clamp(length * 0.16f, 0.012f, 0.08f));
            }

            var lightObject = new GameObject("TipLight");
            lightObject.transform.SetParent(transform, false);
            lightObject.transform.localPosition = Vector3.zero;
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 8f;
            light.intensity = 4f;
            // With shadows off, each tip light adds no shadow rendering.
            light.shadows = LightShadows.None;
        }
    }
}
