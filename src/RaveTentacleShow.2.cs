using HarmonyLib;
using Mirror;
using UnityEngine;

namespace WelvoLix;

/// <summary>
/// Server side: starts the tentacle event non-aggressively (grabbing disabled, lifetime
/// stretched to the rave's duration). Client side: puts a glow on every tentacle tip.
/// </summary>
public static class RaveTentacleShow
{
    private static TentacleEvent? _event;
    private static bool _serverStarted;
    private static GameObject? _localRoot;

    public static void BeginServer(float duration)
    {
        // _serverStarted blocks a second start until End clears it.
        if (!NetworkServer.active || _serverStarted)
            return;

        var events = Object.FindObjectsByType<TentacleEvent>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (events.Length == 0)
        {
            Debug.Log("[Rave] no TentacleEvent in scene; skipping tentacles.");
            return;
        }

        // Only the first event found is configured and started.
        _event = events[0];
        AccessTools.FieldRefAccess<TentacleEvent, bool>("grabEnabled")(_event) = false;
        // Lifetime is never below 30 s: a 12 s rave still gets 30.
        AccessTools.FieldRefAccess<TentacleEvent, float>("lifetimeSeconds")(_event) = Mathf.Max(30f, duration);
        // Set before the director check, so later calls do nothing until End, even when the start
        // is skipped below.
        _serverStarted = true;

        var director = Object.FindFirstObjectByType<EventDirector>();
        if (director == null)
        {
            Debug.Log("[Rave] no EventDirector; skipping tentacles.");
            return;
        }

        new GameObject("RaveTentacleStarter").AddComponent<TentacleStarter>().Setup(_event, director);
    }

    /// <summary>Client side: glow on every tentacle tip (idempotent per tip).</summary>
    public static void BeginLocal()
    {
        // Only clients decorate tips, and only one glow manager exists at a time.
        if (!NetworkClient.active || _localRoot != null)
            return;
        _localRoot = new GameObject("RaveTentacleGlow");
        _localRoot.AddComponent<TentacleGlowManager>();
    }

    public static void End(bool server)
    {
        // Only the server ends the event; every peer clears its local state below.
        if (server && _event != null && NetworkServer.active)
        {
            var director = Object.FindFirstObjectByType<EventDirector>();
            if (director != null)
                director.ServerEnd(_event);
        }

        _event = null;
        _serverStarted = false;
        if (_localRoot != null)
        {
            Object.Destroy(_localRoot);
            _localRoot = null;
        }
    }

    /// <summary>
    /// Polls for up to 10 seconds until the event can run, then has the director force it
    /// non-aggressively.
    /// </summary>
    private sealed class TentacleStarter : MonoBehaviour
    {
        private TentacleEvent? _evt;
        private EventDirector? _director;
        private float _deadline;

        public void Setup(TentacleEvent evt, EventDirector director)
        {
            _evt = evt;
            _director = director;
            // The start window is 10 s from Setup.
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

            // Already running, so there is nothing left to force.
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

            // Tried every frame until the event can run or the deadline passes.
            if (_evt.ServerCanRun())
            {
                _director.ServerForceRun(_evt, false);
                Debug.Log("[Rave] tentacle event started non-aggressively.");
                Destroy(gameObject);
            }
        }
    }
}

/// <summary>
/// Client side: adds the glowstick look — rod, streak trails, point light — to every
/// found tentacle tip, cycling through the palette colours.
/// </summary>
public sealed class TentacleGlowManager : MonoBehaviour
{
    private readonly System.Collections.Generic.List<GameObject> _glows = new();
    private float _nextScan;
    private int _counter;

    private void Update()
    {
        // _nextScan starts at 0, so the first Update scans at once.
        if (Time.time < _nextScan)
            return;
        _nextScan = Time.time + 0.5f;   // tentacles arrive over seconds: scan twice a second

        var tentacles = Object.FindObjectsByType<Tentacle>(FindObjectsSortMode.None);
        for (int i = 0; i < tentacles.Length; i++)
        {
            Tentacle t = tentacles[i];
            if (t == null || t.Tip == null)
                continue;
            // A TipGlow anywhere under the tentacle, even inactive, means it is already decorated.
            if (t.GetComponentInChildren<TipGlow>(true) != null)
                continue;
            var root = new GameObject("RaveTipGlow");
            root.transform.SetParent(t.Tip, worldPositionStays: false);
            var glow = root.AddComponent<TipGlow>();
            // Colours follow creation order round the palette: the ninth tip gets cyan again.
            glow.Init(_counter++ % RavePalette.Colors.Length);
            _glows.Add(root);
        }
    }

    private void OnDestroy()
    {
        for (int i = 0; i < _glows.Count; i++)
        {
            // Glows destroyed together with their tentacle compare equal to null and are skipped.
            if (_glows[i] != null)
                Destroy(_glows[i]);
        }

        _glows.Clear();
    }
}

/// <summary>
/// The glowstick look (rod + streaks + light) on one tentacle tip. The streak bundle is
/// counter-scaled against the tip's world scale so it appears at its design size.
/// </summary>
public sealed class TipGlow : MonoBehaviour
{
    public void Init(int index)
    {
        // The clamp turns an out-of-range index into the first or last colour instead of throwing.
        Color color = RavePalette.Colors[Mathf.Clamp(index, 0, RavePalette.Colors.Length - 1)];
        Material material = GlowstickVisual.MakeMaterial(color, emissive: true);

        var rod = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        UnityEngine.Object.Destroy(rod.GetComponent<Collider>());
        rod.name = "GlowRod";
        rod.transform.SetParent(transform, worldPositionStays: false);
        rod.transform.localPosition = Vector3.zero;
        rod.transform.localScale = new Vector3(0.003f, 0.018f, 0.003f);
        rod.GetComponent<MeshRenderer>().sharedMaterial = material;

        if (GlowstickVisual.TrailsEnabled)
        {
            // Counter the tip's own scale, then build the streak bundle with GlowstickVisual's generator.
            Vector3 tipScale = transform.lossyScale;
            // A Unity cylinder is 2 units tall, so this is the rod's world height: a world y scale
            // of 0.018 gives 0.036.
            float streakHeight = Mathf.Abs(rod.transform.lossyScale.y) * 2f;   // rod long axis height — the streaks' extents follow it
            // A tip scaled to nearly zero would give invisible streaks, so 0.2 is used instead.
            if (streakHeight < 0.001f)
                streakHeight = 0.2f;
            var fxRoot = new GameObject("TipTrails");
            fxRoot.transform.SetParent(transform, worldPositionStays: false);
            // Each axis inverts the tip's world scale, floored at 0.0001 to avoid dividing by
            // zero. A tip scale of 4 gives 0.25, so the bundle's world scale stays close to 1.
            fxRoot.transform.localScale = new Vector3(
                1f / Mathf.Max(0.0001f, Mathf.Abs(tipScale.x)),
                1f / Mathf.Max(0.0001f, Mathf.Abs(tipScale.y)),
                1f / Mathf.Max(0.0001f, Mathf.Abs(tipScale.z)));
            GlowstickVisual.BuildTrailBundle(
                fxRoot.transform, color,
                streakLength: streakHeight,
                streakWidth: Mathf.Clamp(streakHeight * 0.16f, 0.012f, 0.08f));
        }

        var lightObj = new GameObject("TipLight");
        lightObj.transform.SetParent(transform, worldPositionStays: false);
        lightObj.transform.localPosition = Vector3.zero;
        var light = lightObj.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = 8f;
        light.intensity = 4f;
        light.shadows = LightShadows.None;
    }
}
