/*
 * Runs the scanner part of the rave light show. On the server, BeginServer finds the scanner rig
 * and adds a RaveScannerAim object that nudges the rig's aim every frame. On each client,
 * BeginLocal reads the first ScannerArm's lens through reflection and builds one root holding
 * RaveScannerLaser, which draws raycast-clipped coloured beams from the lens, and
 * RaveScannerNoise, which scales the arms' motor-loop volume ranges to 10%. The two static roots
 * record which halves are running: each Begin returns early while its root exists, and End
 * destroys and nulls both. The laser steps through eight tint/pattern modes, nine seconds each.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace WelvoLix;

/// <summary>
/// The light show: the server keeps the scanner rig turning for the duration, and every
/// client turns its lens into a fan of coloured laser beams synced to the rave palette.
/// </summary>
public static class RaveScannerShow
{
    /// <summary>
    /// Non-null while the server aim director exists; BeginServer checks it to avoid a second
    /// director, and End clears it.
    /// </summary>
    private static GameObject? _serverRoot;
    private static GameObject? _localRoot;

    public static void BeginServer()
    {
        // Only an active server drives the rig, and only once until End.
        if (!NetworkServer.active || _serverRoot != null)
            return;
        // Prefer the rig's static instance; if it is unset, search the scene.
        var rig = ScannerRig.instance;
        if (rig == null)
            rig = Object.FindFirstObjectByType<ScannerRig>();
        if (rig == null)
        {
            Debug.Log("[Rave] no ScannerRig in the scene; scanner show skipped.");
            return;
        }

        // The director gets its own object so that End can stop it by destroying that object.
        _serverRoot = new GameObject("RaveScannerAim");
        _serverRoot.AddComponent<RaveScannerAim>().Init(rig);
        Debug.Log("[Rave] scanner aim director started.");
    }

    public static void BeginLocal()
    {
        if (_localRoot != null)
            return;
        // Beams come only from the first arm found, while the noise step below covers every arm.
        var arm = Object.FindFirstObjectByType<ScannerArm>();
        if (arm == null)
        {
            Debug.Log("[Rave] no ScannerArm in the scene; laser show skipped.");
            return;
        }

        // The lens is read by field name; if the field is absent or not a Transform, the result is
        // null and the show is skipped.
        Transform? lens = AccessTools.Field(typeof(ScannerArm), "lens")?.GetValue(arm) as Transform;
        if (lens == null)
        {
            Debug.Log("[Rave] scanner has no lens transform; laser show skipped.");
            return;
        }

        _localRoot = new GameObject("RaveScannerLaser");
        _localRoot.AddComponent<RaveScannerLaser>().Init(lens);

        // Servo noise: turn the motor loops down to 10% while the show runs.
        var arms = Object.FindObjectsByType<ScannerArm>(FindObjectsSortMode.None);
        // The noise component shares the laser's root, so one destroy in End ends both and
        // restores the motor ranges.
        _localRoot.AddComponent<RaveScannerNoise>().Init(arms);
        Debug.Log("[Rave] scanner laser show started.");
    }

    /// <summary>
    /// A root that was never created is skipped. Destroying the local root runs
    /// RaveScannerNoise.OnDestroy, which puts the motor ranges back at once, so a BeginLocal right
    /// after saves the game's own ranges.
    /// </summary>
    public static void End()
    {
        if (_serverRoot != null)
        {
            // Plain Destroy takes effect at the end of the frame rather than at once.
            Object.Destroy(_serverRoot);
            _serverRoot = null;
        }

        if (_localRoot != null)
        {
            Object.DestroyImmediate(_localRoot);
            _localRoot = null;
        }
    }
}

/// <summary>
/// Server side: keeps the rig turning steadily in azimuth with a slow latitude wobble.
/// </summary>
public sealed class RaveScannerAim : MonoBehaviour
{
    private ScannerRig? _rig;
    /// <summary>
    /// Seconds this director has run; it drives the latitude wobble.
    /// </summary>
    private float _time;
    private float _nextLog;

    public void Init(ScannerRig rig)
    {
        _rig = rig;
    }

    private void Update()
    {
        if (_rig == null || !NetworkServer.active)
            return;

        float dt = UnityEngine.Time.deltaTime;
        // The azimuth step scales with frame time, so it totals 24 per second at any frame rate,
        // for example 0.4 per frame at 60 fps.
        float daz = 24f * dt;
        // The latitude step swings between +0.055 and -0.055 per second with a period of about 14
        // s (2π/0.45). Summed over time this gives a sway of roughly ±0.12 around the start
        // latitude.
        float dlat = Mathf.Cos(_time * 0.45f) * 0.055f * dt;

        _rig.ServerDriveAim(daz, dlat, 0f, 0f, false);
        // Time advances after the step, so the first frame uses cos(0) = 1.
        _time += dt;

        // _nextLog starts at 0, so the first frame logs and later logs come every 5 s.
        if (Time.time >= _nextLog)
        {
            _nextLog = Time.time + 5f;
            Debug.Log($"[Rave] scanner aim az={_rig.Azimuth:0} lat={_rig.Latitude:0.00}");
        }
    }
}

/// <summary>
/// Turns every rig motor loop (rotation and lift, per arm) down to 10% of its volume range
/// while the show runs, and restores the saved ranges exactly on destroy.
/// </summary>
public sealed class RaveScannerNoise : MonoBehaviour
{
    /// <summary>
    /// If this field is not found, Lower saves nothing, so OnDestroy never reaches its SetValue
    /// call with a null field.
    /// </summary>
    private static readonly FieldInfo? RangeField =
        AccessTools.Field(typeof(BotMotorLoop), "volumeRange");

    /// <summary>
    /// Each entry pairs a loop with its range before lowering, so OnDestroy can write back the
    /// exact value.
    /// </summary>
    private readonly List<Saved> _saved = new();

    public void Init(ScannerArm[] arms)
    {
        for (int i = 0; i < arms.Length; i++)
        {
            if (arms[i] == null)
                continue;
            // Fields that are missing or hold something other than a BotMotorLoop give null, and
            // Lower skips them.
            Lower(AccessTools.Field(typeof(ScannerArm), "rotateLoop")?.GetValue(arms[i]) as BotMotorLoop);
            Lower(AccessTools.Field(typeof(ScannerArm), "liftLoop")?.GetValue(arms[i]) as BotMotorLoop);
        }

        Debug.Log($"[Rave] scanner motor volume at 10% ({_saved.Count} loops).");
    }

    private void Lower(BotMotorLoop? loop)
    {
        if (loop == null || RangeField == null)
            return;
        // Unboxes the stored range; this assumes the field's type is Vector2.
        Vector2 cur = (Vector2)RangeField.GetValue(loop)!;
        _saved.Add(new Saved { Loop = loop, Range = cur });
        // Both ends of the range are scaled, so (0.2, 0.8) becomes (0.02, 0.08).
        RangeField.SetValue(loop, cur * 0.1f);   // 10% — a quiet background servo hum
    }

    private sealed class Saved
    {
        public BotMotorLoop? Loop;
        public Vector2 Range;
    }

    private void OnDestroy()
    {
        for (int i = 0; i < _saved.Count; i++)
        {
            var s = _saved[i];
            // Loops destroyed during the show compare equal to null under Unity's rules and are
            // skipped.
            if (s.Loop != null)
                RangeField!.SetValue(s.Loop, s.Range);
        }

        Debug.Log($"[Rave] scanner motor volume restored ({_saved.Count} loops).");
        _saved.Clear();
    }
}

/// <summary>
/// Client side: beams fan out from the lens, cycling through tint/pattern modes.
/// </summary>
public sealed class RaveScannerLaser : MonoBehaviour
{
    private const int FanBeams = 11;
    private const int GridSide = 5;
    private const int GridBeams = GridSide * GridSide;
    private const int FloorBeams = 11;
    /// <summary>
    /// Size of the beam pool. It must be at least the largest pattern (Grid at 25, Spread at 24),
    /// because Draw indexes _beams directly.
    /// </summary>
    private const int TotalBeams = 30;
    /// <summary>
    /// With eight modes the full cycle lasts 72 s.
    /// </summary>
    private const float ModeSeconds = 9f;

    private enum Tint { Rainbow, Green, Blue, White }
    private enum Pattern { Fan, Grid, FigureEight, Spread, Floor }

    private readonly struct Mode
    {
        public readonly Tint Tint;
        public readonly Pattern Pattern;

        /// <summary>Pattern picks how the beams spread; Tint picks what colour they are.</summary>
        public Mode(Tint tint, Pattern pattern)
        {
            Tint = tint;
            Pattern = pattern;
        }
    }

    /// <summary>
    /// Update indexes this array with floor(_time / 9) mod 8. For example, _time = 20 gives index
    /// 2, which is Blue FigureEight.
    /// </summary>
    private static readonly Mode[] Modes =
    {
        new(Tint.Rainbow, Pattern.Fan),
        new(Tint.Green, Pattern.Grid),
        new(Tint.Blue, Pattern.FigureEight),
        new(Tint.White, Pattern.Spread),
        new(Tint.Green, Pattern.Floor),
        new(Tint.Blue, Pattern.Spread),
        new(Tint.White, Pattern.Fan),
        new(Tint.Green, Pattern.FigureEight),
    };

    // Spread: a 6x4 grid of beam directions.
    private static readonly float[] SpreadYaw = { -85f, -62f, -40f, 40f, 62f, 85f };
    /// <summary>
    /// Combined with SpreadYaw this gives 6 × 4 = 24 directions. There are no yaws between -40 and
    /// 40, so the centre stays empty.
    /// </summary>
    private static readonly float[] SpreadPitch = { -32f, -11f, 11f, 32f };

    private static readonly Color Green = new(0.06f, 1f, 0.18f);
    private static readonly Color Blue = new(0.10f, 0.30f, 1f);
    private static readonly Color White = new(1f, 1f, 1f);

    private sealed class Beam
    {
        public LineRenderer? Line;
        public Material? Material;
    }

    /// <summary>
    /// Filled once in Init with TotalBeams entries; patterns use a prefix of this list, and Update
    /// hides the rest.
    /// </summary>
    private readonly List<Beam> _beams = new();
    private Transform? _lens;
    private Transform? _orb;
    private GameObject? _glow;
    private Material? _orbMaterial;
    private Material? _material;
    private float _time;
    /// <summary>
    /// Starts at -1 so the first Update always logs its mode.
    /// </summary>
    private int _lastMode = -1;

    public void Init(Transform lens)
    {
        _lens = lens;
        // Serves as a template only; each beam gets its own copy below, so setting one beam's
        // colour leaves the others unchanged.
        _material = MakeLaserMaterial();
        Debug.Log($"[Rave] laser material shader: {(_material != null && _material.shader != null ? _material.shader.name : "missing")}");
        for (int i = 0; i < TotalBeams; i++)
        {
            var beam = new GameObject("Laser" + i);
            // Beams are children of this object, so destroying the show root removes them; their
            // positions are in world space.
            beam.transform.SetParent(transform, worldPositionStays: false);
            var line = beam.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.055f;
            line.endWidth = 0.022f;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            var mat = new Material(_material);
            line.sharedMaterial = mat;
            // Hidden until a pattern first calls Draw for this index.
            line.enabled = false;
            _beams.Add(new Beam { Line = line, Material = mat });
        }

        AddLensGlow();
    }

    private void AddLensGlow()
    {
        var lightObj = new GameObject("LensGlow");
        // Under the lens, not this object, so OnDestroy removes it.
        lightObj.transform.SetParent(_lens!, worldPositionStays: false);
        _glow = lightObj;
        var light = lightObj.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.35f, 0.9f, 1f);
        light.range = 6f;
        light.intensity = 3f;
        light.shadows = LightShadows.None;

        var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Removing the collider keeps the orb out of physics, including the beam raycasts.
        UnityEngine.Object.Destroy(orb.GetComponent<Collider>());
        orb.name = "LensOrb";
        // Parented to this object rather than the lens; Update moves it to the lens every frame.
        orb.transform.SetParent(transform, worldPositionStays: false);
        orb.transform.localScale = Vector3.one * 0.1f;
        _orbMaterial = GlowstickVisual.MakeMaterial(new Color(0.4f, 0.95f, 1f), emissive: true);
        orb.GetComponent<MeshRenderer>().sharedMaterial = _orbMaterial;
        _orb = orb.transform;
    }

    /// <summary>
    /// The lens glow lives outside this object and the materials were made here, so all of them
    /// are destroyed with it.
    /// </summary>
    private void OnDestroy()
    {
        Destroy(_glow);
        Destroy(_material);
        Destroy(_orbMaterial);
        for (int i = 0; i < _beams.Count; i++)
            Destroy(_beams[i].Material);
    }

    private void Update()
    {
        // Does nothing until Init has supplied a lens, or after the lens is destroyed.
        if (_lens == null)
            return;
        _time += UnityEngine.Time.deltaTime;

        // Lock the orb to the lens instead of nailing it to the world origin.
        if (_orb != null)
        {
            // The orb sits 0.05 ahead of the lens, and the beams start further out at 0.15.
            _orb.position = _lens.position + (_lens.forward * 0.05f);
            _orb.rotation = _lens.rotation;
        }

        // Mode is derived from total running time, so a slow frame can skip ahead but never
        // desyncs the cycle length.
        int mode = Mathf.FloorToInt(_time / ModeSeconds) % Modes.Length;
        if (mode != _lastMode)
        {
            _lastMode = mode;
            Debug.Log($"[Rave] laser mode: {Modes[mode].Tint} {Modes[mode].Pattern}");
        }

        var m = Modes[mode];
        Vector3 origin = _lens.position + (_lens.forward * 0.15f);
        Vector3 fwd = _lens.forward;
        Vector3 right = _lens.right;
        Vector3 up = _lens.up;
        int drawn = 0;

        // Every pattern sets its own beam count. The Floor pattern aims along the lens's
        // horizontal heading and pitches each beam down by a swaying 20-44 degrees, so the
        // beams land on the floor; Draw raycasts from the lens, so obstacles block them.
        switch (m.Pattern)
        {
            case Pattern.Fan:
                drawn = FanBeams;
                for (int i = 0; i < drawn; i++)
                {
                    // Spaces the beams evenly from 0 to 1; the check for one beam prevents a
                    // division by zero. With 11 beams, the yaws are -55, -44, …, 55, plus a shared
                    // sway of ±12.
                    float t = drawn == 1 ? 0.5f : i / (float)(drawn - 1);
                    float yaw = Mathf.Lerp(-55f, 55f, t) + (Mathf.Sin(_time * 1.2f) * 12f);
                    float pitch = Mathf.Sin(_time * 2.1f + (i * 0.8f)) * 9f;
                    // Pitch turns forward about the lens's right axis first, then yaw turns the
                    // result about the lens's up axis.
                    Vector3 dir = (Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, right)) * fwd;
                    Draw(i, origin, dir, BeamColor(m.Tint, i));
                }
                break;

            case Pattern.Grid:
                drawn = GridBeams;
                for (int i = 0; i < drawn; i++)
                {
                    // col and row each run from 0 to 4, and subtracting 2 centres the grid. For
                    // example, i = 13 gives col 3 and row 2, which is yaw 11 and pitch 0 before
                    // sway.
                    int col = i % GridSide;
                    int row = i / GridSide;
                    float yaw = ((col - 2) * 11f) + (Mathf.Sin(_time * 0.8f) * 9f);
                    float pitch = ((row - 2) * 6.5f) + (Mathf.Cos(_time * 0.65f) * 5f);
                    Vector3 dir = (Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, right)) * fwd;
                    Draw(i, origin, dir, BeamColor(m.Tint, i));
                }
                break;

            case Pattern.FigureEight:
                // Three beams trail each other by 0.055 rad of phase. A yaw of sin(p) with a pitch
                // of sin(2p) traces a figure eight spanning ±38 by ±20 degrees.
                drawn = 3;
                float lissajous = _time * 1.25f;
                for (int i = 0; i < drawn; i++)
                {
                    float phase = lissajous + (i * 0.055f);
                    float yaw = Mathf.Sin(phase) * 38f;
                    float pitch = Mathf.Sin(phase * 2f) * 20f;
                    Vector3 dir = (Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, right)) * fwd;
                    Draw(i, origin, dir, BeamColor(m.Tint, i));
                }
                break;

            case Pattern.Spread:
                // This evaluates to 24, since the table has fewer directions than the pool.
                drawn = Mathf.Min(TotalBeams, SpreadYaw.Length * SpreadPitch.Length);
                for (int i = 0; i < drawn; i++)
                {
                    // i mod 6 picks the column yaw and i / 6 picks the pitch row; for example, i =
                    // 23 gives yaw 85 and pitch 32. The + i term gives each beam its own sway
                    // phase.
                    float yaw = SpreadYaw[i % SpreadYaw.Length] + (Mathf.Sin(_time * 0.7f + i) * 8f);
                    float pitch = SpreadPitch[i / SpreadYaw.Length] + (Mathf.Cos(_time * 0.9f + i * 0.4f) * 6f);
                    Vector3 dir = (Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, right)) * fwd;
                    Draw(i, origin, dir, BeamColor(m.Tint, i));
                }
                break;

            case Pattern.Floor:
                drawn = FloorBeams;
                // Drops the lens's vertical component. If the lens points almost straight up or
                // down, the heading is too short to normalise, so it falls back to the lens's
                // right axis.
                Vector3 azimuth = Vector3.ProjectOnPlane(fwd, Vector3.up);
                if (azimuth.sqrMagnitude < 0.0001f)
                    azimuth = Vector3.ProjectOnPlane(right, Vector3.up);
                azimuth.Normalize();

                for (int i = 0; i < drawn; i++)
                {
                    float t = drawn == 1 ? 0.5f : i / (float)(drawn - 1);
                    float yaw = Mathf.Lerp(-80f, 80f, t) + (Mathf.Sin(_time * 0.6f) * 18f);
                    float depression = 32f + (Mathf.Sin(_time * 0.9f + (t * 2.5f)) * 12f);
                    Vector3 dir = Quaternion.AngleAxis(yaw, Vector3.up) * azimuth;
                    // Mixes the horizontal heading with straight down by cosine and sine of the
                    // depression; at 32° this is about 0.85 across and 0.53 down.
                    dir = (dir * Mathf.Cos(depression * Mathf.Deg2Rad) +
                           Vector3.down * Mathf.Sin(depression * Mathf.Deg2Rad)).normalized;
                    Draw(i, origin, dir, BeamColor(m.Tint, i));
                }
                break;
        }

        // Hides beams left over from a larger pattern; for example, going from Grid (25) to
        // FigureEight (3) hides 22.
        for (int i = drawn; i < _beams.Count; i++)
            _beams[i].Line!.enabled = false;
    }

    private Color BeamColor(Tint tint, int index)
    {
        switch (tint)
        {
            case Tint.Green:
                return Green;
            case Tint.Blue:
                return Blue;
            case Tint.White:
                return White;
            default:
            {
                // The rainbow shifts one palette step every 1/0.35 ≈ 2.9 s. For example, index 3
                // at _time 6 gives (3 + 2) mod 8 = 5.
                int palette = (index + Mathf.FloorToInt(_time * 0.35f)) % RavePalette.Colors.Length;
                return RavePalette.Colors[palette];
            }
        }
    }

    private void Draw(int index, Vector3 origin, Vector3 dir, Color color)
    {
        Beam beam = _beams[index];
        // Each beam ends where it first hits geometry, so walls and people cut it short.
        Vector3 end = Raycast(origin, dir);
        beam.Line!.SetPosition(0, origin);
        beam.Line.SetPosition(1, end);
        beam.Line.enabled = true;

        // Set both colour properties so either shader variant picks up the beam colour.
        beam.Material!.SetColor("_BaseColor", color);
        beam.Material.SetColor("_Color", color);
        // The vertex colour stays white and only its alpha fades from 0.95 to 0.08 along the beam,
        // so the hue comes from the material.
        beam.Line.startColor = new Color(1f, 1f, 1f, 0.95f);
        beam.Line.endColor = new Color(1f, 1f, 1f, 0.08f);
    }

    private static Vector3 Raycast(Vector3 origin, Vector3 dir)
    {
        // Casts against all layers up to 60 units and ignores triggers. The directions passed in
        // are unit length, so a miss ends the beam exactly 45 units out.
        if (Physics.Raycast(origin, dir, out RaycastHit hit, 60f, ~0,
                QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }

        return origin + (dir * 45f);
    }

    private static Material MakeLaserMaterial()
    {
        // Tries the particle unlit shader, then plain unlit, and falls back to the glowstick trail
        // material if neither is found.
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader == null)
            shader = Shader.Find("Universal Render Pipeline/Unlit");
        Material mat;
        if (shader != null)
        {
            mat = new Material(shader);
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 2f);   // Additive.
            // One/One blending adds each beam's light to what is behind it, so overlapping beams
            // brighten; with ZWrite off, beams do not hide each other.
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetColor("_BaseColor", Color.white);
            mat.SetColor("_Color", Color.white);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }
        else
        {
            mat = GlowstickVisual.MakeTrailMaterial();
        }

        return mat;
    }
}
