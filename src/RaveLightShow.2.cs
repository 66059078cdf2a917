/*
 * Runs a temporary light show over the scene. RaveLightShow.Begin creates one root GameObject and
 * attaches a sign animator, a cart light installer, or both. Each of these scans the scene once in
 * Init and then animates from Update. RaveSignShow recolours sign renderers through a shared
 * MaterialPropertyBlock, while RaveCartLights adds a CartPoliceBar to each matching cart renderer,
 * and that bar swaps in its own material copies. End destroys the root at once, and the OnDestroy
 * handlers undo the visual changes, so a second Begin (which calls End first) replaces the running
 * show.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WelvoLix
{
    // The club glow behind the rave: flashing signs and golf cart police bars.
    public static class RaveLightShow
    {
        /// <summary>
        /// Owner of the show components, and null while no show is running; Begin and End are the
        /// only writers.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// References to the components on the root, cleared by End before the root is destroyed.
        /// </summary>
        private static RaveSignShow _signs;
        private static RaveCartLights _carts;

        /// <summary>
        /// Init must follow AddComponent because each component does its scene scan there; with
        /// both flags false the root is created empty.
        /// </summary>
        public static void Begin(bool signs, bool carts)
        {
            // Tearing down the previous show first keeps a single root and strips the old
            // CartPoliceBars, which RaveCartLights.Init would otherwise skip as already handled.
            End();
            _root = new GameObject("RaveLightShow");
            if (signs) { _signs = _root.AddComponent<RaveSignShow>(); _signs.Init(); }
            if (carts) { _carts = _root.AddComponent<RaveCartLights>(); _carts.Init(); }
        }

        /// <summary>
        /// Only clears the fields when no show is running.
        /// </summary>
        public static void End()
        {
            _signs = null;
            _carts = null;
            if (_root != null)
            {
                // Destroying the root also destroys the attached RaveSignShow and RaveCartLights,
                // whose OnDestroy handlers put the signs and cart materials back at once, so a
                // Begin right after finds the carts free.
                UnityEngine.Object.DestroyImmediate(_root);
                _root = null;
            }
        }
    }

    // Sign renderers are grouped by position (half-metre cells) and sorted along the wall; a
    // 20-second cycle then chases, holds and sweeps colours from three profiles over the groups.
    public sealed class RaveSignShow : MonoBehaviour
    {
        /// <summary>
        /// One block is reused for every renderer; SetGroup reads the renderer's current block into
        /// it first, so other properties already set on that renderer are kept.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private List<SignGroup> _groups;
        private float _start;

        private sealed class SignGroup
        {
            /// <summary>
            /// Holds the sum of member positions while Init runs and becomes their mean afterwards.
            /// </summary>
            public Vector3 Center;
            public int Count;
            public readonly List<Renderer> Renderers = new List<Renderer>();
        }

        /// <summary>
        /// Each profile supplies three colours. A cycle uses one profile and steps through its
        /// colours in thirds of the 20 seconds, pairing each colour with the next one (wrapping) as
        /// the background.
        /// </summary>
        private static readonly Color[][] Profiles = new Color[][]
        {
            new[] { new Color(1.0f, 0.03f, 0.02f), new Color(0.55f, 0.05f, 1.0f), new Color(0.05f, 0.2f, 1.0f) },   // red / violet / blue
            new[] { new Color(1.0f, 0.05f, 0.75f), new Color(1.0f, 0.85f, 0.02f), new Color(1.0f, 0.9f, 0.85f) },   // pink / yellow / white
            new[] { new Color(0.2f, 1.0f, 0.05f), new Color(0.02f, 0.9f, 1.0f), new Color(0.05f, 0.2f, 1.0f) },     // green / cyan / blue
        };

        public void Init()
        {
            // Inactive objects are included, so signs that are disabled now are still grouped and
            // get animated if they are enabled later.
            Renderer[] all = FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var byCell = new Dictionary<string, SignGroup>();
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null || !IsSignRenderer(r))
                    continue;

                Vector3 pos = r.transform.position;
                // The cell key rounds each coordinate to the nearest half metre. x = 3.3 gives
                // RoundToInt(6.6) = 7, and x = 3.6 gives RoundToInt(7.2) = 7, so the two renderers
                // share a group and flash together.
                string cell =
                    Mathf.RoundToInt(pos.x * 2f) + "_" +
                    Mathf.RoundToInt(pos.y * 2f) + "_" +
                    Mathf.RoundToInt(pos.z * 2f);

                if (!byCell.TryGetValue(cell, out SignGroup g))
                {
                    g = new SignGroup();
                    byCell[cell] = g;
                }
                g.Renderers.Add(r);
                g.Center += pos;
                g.Count++;
            }

            _groups = new List<SignGroup>();
            foreach (SignGroup g in byCell.Values)
            {
                // Every stored group has at least one renderer; Max only guards the division.
                g.Center /= Mathf.Max(1, g.Count);
                _groups.Add(g);
            }

            // Sort into a reading order, so "position in the sequence" follows the wall rather than
            // scene-hierarchy luck.
            _groups.Sort((a, b) =>
            {
                // Ties on z fall back to x. Groups with equal z and x have no fixed order between
                // them, because List.Sort is not stable.
                int byZ = a.Center.z.CompareTo(b.Center.z);
                return byZ != 0 ? byZ : a.Center.x.CompareTo(b.Center.x);
            });

            // Update measures cycle time from here, so each show starts on the first profile at
            // the start of a chase.
            _start = Time.time;
            UnityEngine.Debug.Log("[Rave] sign groups: " + _groups.Count);
        }

        /// <summary>
        /// A renderer qualifies when any of its shared materials has Sign in its name (any case)
        /// and the ancestor check below passes.
        /// </summary>
        private static bool IsSignRenderer(Renderer renderer)
        {
            bool isSign = false;
            Material[] mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m != null &&
                    (m.name.IndexOf("EmissiveSign", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     m.name.IndexOf("Sign", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    isSign = true;
                    break;
                }
            }
            if (!isSign)
                return false;

            // Skip placement ghosts and anything parented under a cart.
            for (Transform t = renderer.transform; t != null; t = t.parent)
            {
                string n = t.name;
                if (n.IndexOf("Ghost", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("GolfCart", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Nothing happens until Init has found at least one group, which also keeps the modulo by
        /// n below from dividing by zero.
        /// </summary>
        private void Update()
        {
            if (_groups == null || _groups.Count == 0)
                return;

            float elapsed = Time.time - _start;

            // A 20-second cycle per profile, with three colour steps across it:
            //   0-8s   a three-group window chases along the wall
            //   8-12s  the window holds while the brightness pulses
            //   12-16s the window chases back
            //   16-20s the window jumps between the two halves of the wall, flashing
            int cycle = (int)(elapsed / 20f) % Profiles.Length;
            float cycleTime = elapsed % 20f;

            // Clamp keeps the colour step at 2 up to the end. For example, cycleTime 14 gives 14 /
            // 6.67 = 2.1, so step 2 is used: colorA is the third colour and colorB wraps to the
            // first.
            int phase = Mathf.Clamp((int)(cycleTime / (20f / 3f)), 0, 2);
            Color colorA = Profiles[cycle][phase];
            Color colorB = Profiles[cycle][(phase + 1) % 3];

            int n = _groups.Count;
            // Two steps per second, so the chase moves one group every half second.
            int chaseStep = Mathf.FloorToInt(cycleTime * 2f);

            int active;
            float intensity = 3.0f;
            int windowSize;
            if (cycleTime < 8f)
            {
                active = chaseStep;
            }
            else if (cycleTime < 12f)
            {
                // The forward chase reaches step 15 just before 8 s, so holding at 16 parks the
                // window one step on, and the back chase starts from there.
                active = 16;
                // A sine pulse between 2.4 and 4.0 at 10 rad/s.
                intensity = 2.4f + 1.6f * (0.5f + 0.5f * Mathf.Sin(cycleTime * 10f));
            }
            else if (cycleTime < 16f)
            {
                // Counts back from 16 to 9 over the four seconds.
                active = 16 - Mathf.FloorToInt((cycleTime - 12f) * 2f);
            }
            else
            {
                int sweep = Mathf.FloorToInt((cycleTime - 16f) * 2f);
                // Every half second the window alternates between 16 and 16 + n/2. With n = 10
                // that is 16 and 21, which wrap to groups 6 and 1. Max keeps the jump at 1 when n
                // is 1.
                active = 16 + (sweep % 2 == 0 ? 0 : Mathf.Max(1, n / 2));
                // sweep and chaseStep differ by exactly 32, so they share parity: the window sits
                // at 16 with brightness 3.6 and at the far half with 2.2.
                intensity = 2.2f + 1.4f * (chaseStep % 2 == 0 ? 1f : 0f);
            }
            // The double modulo maps active into 0..n-1 even when it is negative; with n = 5, 16
            // becomes 1.
            active = ((active % n) + n) % n;

            // With fewer than three groups every group is inside the window and shows colorA only.
            windowSize = Mathf.Min(3, n);
            for (int i = 0; i < n; i++)
            {
                // offset is the forward, wrapping distance from the window start. With n = 5 and
                // active = 4, groups 4, 0 and 1 get offsets 0, 1 and 2 and take colorA.
                int offset = (((i - active) % n) + n) % n;
                Color color = offset < windowSize ? colorA : colorB;
                SetGroup(_groups[i], color, intensity);
            }
        }

        private void SetGroup(SignGroup group, Color color, float intensity)
        {
            // Intensity runs from 2.2 to 4.0, so the emission values exceed 1.
            Color emission = color * intensity;
            for (int i = 0; i < group.Renderers.Count; i++)
            {
                Renderer r = group.Renderers[i];
                // Renderers destroyed since Init are skipped.
                if (r == null)
                    continue;
                r.GetPropertyBlock(_block);
                _block.SetColor(EmissionColor, emission);
                r.SetPropertyBlock(_block);
            }
        }

        private void OnDestroy()
        {
            // Clear the property blocks so the signs go back to their own materials.
            if (_groups == null)
                return;
            for (int i = 0; i < _groups.Count; i++)
            {
                SignGroup g = _groups[i];
                for (int j = 0; j < g.Renderers.Count; j++)
                    if (g.Renderers[j] != null)
                        g.Renderers[j].SetPropertyBlock(null);
            }
        }

        /// <summary>
        /// The property id is looked up once for the class and reused by SetGroup every frame.
        /// </summary>
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    }

    // Puts a police bar on every flash-bulb renderer that belongs to a golf cart (ghosts excluded).
    public sealed class RaveCartLights : MonoBehaviour
    {
        /// <summary>
        /// The bars this component created; OnDestroy destroys exactly these.
        /// </summary>
        private readonly List<CartPoliceBar> _bars = new List<CartPoliceBar>();

        public void Init()
        {
            // Only active renderers are scanned, unlike the sign search, so carts that are
            // inactive at Begin get no bar.
            MeshRenderer[] renderers = FindObjectsByType<MeshRenderer>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            int flashBulbs = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer r = renderers[i];
                // Renderers that already carry a bar are skipped, so one renderer never gets two
                // bars swapping its materials.
                if (r == null || r.GetComponent<CartPoliceBar>() != null || !HasFlashBulb(r))
                    continue;

                // The count includes flash-bulb renderers that are not on carts, so the log shows
                // how many were filtered out.
                flashBulbs++;
                if (!UnderGolfCart(r.transform) || UnderGhost(r.transform))
                    continue;

                CartPoliceBar bar = r.gameObject.AddComponent<CartPoliceBar>();
                // Init returns false when no flash-bulb slot had both _OnColor and _Step; the
                // unused component is then removed.
                if (bar.Init(r))
                    _bars.Add(bar);
                else
                    Destroy(bar);
            }
            Debug.Log("[Rave] cart police bars: " + _bars.Count + " of " + flashBulbs + " flash-bulb renderer(s).");
        }

        private static bool UnderGolfCart(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name.IndexOf("GolfCart", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Besides the name check, a PlacementGhost component anywhere up the chain marks the
        /// renderer as a ghost.
        /// </summary>
        private static bool UnderGhost(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name.IndexOf("Ghost", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.GetComponent<PlacementGhost>() != null)
                    return true;
            return false;
        }

        private static bool HasFlashBulb(Renderer renderer)
        {
            Material[] mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] != null && mats[i].name.IndexOf("FlashBulb", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        private void OnDestroy()
        {
            // DestroyImmediate runs each bar's OnDestroy during the root's own teardown, so the
            // cart materials are back before End returns.
            for (int i = 0; i < _bars.Count; i++)
                if (_bars[i] != null)
                    DestroyImmediate(_bars[i]);
        }
    }

    // Drives one cart's flash-bulb materials through red -> dark -> blue -> dark once a second,
    // via their _OnColor. Per-renderer copies of the materials are swapped in so the shared
    // materials stay untouched; the originals are restored and the copies destroyed on teardown.
    public sealed class CartPoliceBar : MonoBehaviour
    {
        private const float CycleSeconds = 1f;
        private const float OnSeconds = 0.42f;

        private sealed class SlotBackup
        {
            public int Index;
            public Material Original;
        }

        /// <summary>
        /// Unknown is used only before the first Update, so the first frame always writes a colour.
        /// </summary>
        private enum Phase { Unknown = -1, Dark, Red, Blue }

        /// <summary>
        /// The slot index and original material for each replaced slot, used to undo the swap.
        /// </summary>
        private readonly List<SlotBackup> _slots = new List<SlotBackup>();
        /// <summary>
        /// The per-renderer copies: Update recolours them and OnDestroy destroys them.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        private MeshRenderer _renderer;
        private Phase _phase = Phase.Unknown;

        // HDR colours, scaled up so the flashes bloom.
        private static readonly Color Red = new Color(1.0f, 0.02f, 0.02f) * 20f;
        private static readonly Color Blue = new Color(0.03f, 0.12f, 1.0f) * 36f;
        private static readonly Color Off = new Color(0.02f, 0.02f, 0.02f);

        public bool Init(MeshRenderer renderer)
        {
            _renderer = renderer;
            // Index i walks this snapshot, while each swap reads a fresh array from the renderer,
            // so earlier swaps on the same renderer are kept.
            Material[] originals = renderer.sharedMaterials;
            for (int i = 0; i < originals.Length; i++)
            {
                Material m = originals[i];
                if (m == null || m.name.IndexOf("FlashBulb", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                if (!m.HasProperty("_OnColor") || !m.HasProperty("_Step"))
                {
                    Debug.LogWarning("[Rave] police bar: '" + m.name + "' has no _OnColor/_Step; skipped.");
                    continue;
                }

                var copy = new Material(m);
                copy.name = m.name + " (RavePolice)";
                // These values are fixed on the copy; after this only _OnColor changes, written by
                // Update.
                copy.SetFloat("_CycleSpeed", 0f);
                copy.SetFloat("_Step", 1f);
                copy.SetColor("_OnColor", Off);   // start dark
                _materials.Add(copy);

                Material[] mats = renderer.sharedMaterials;
                mats[i] = copy;
                renderer.sharedMaterials = mats;

                _slots.Add(new SlotBackup { Index = i, Original = m });
            }

            // With no usable slot, no copies were made and nothing was swapped, so the caller can
            // discard the component.
            if (_slots.Count == 0)
                return false;

            Debug.Log("[Rave] police bar on '" + renderer.name + "': " + _slots.Count + " flash-bulb slot(s).");
            return true;
        }

        private void Update()
        {
            if (_materials.Count == 0)
                return;

            // Within each 1 s period: 0 to 0.42 is red, 0.42 to 0.5 dark, 0.5 to 0.92 blue, and
            // 0.92 to 1 dark. For example, Time.time 7.6 gives t = 0.6, which is blue.
            float t = Mathf.Repeat(Time.time, CycleSeconds);
            Phase phase;
            Color color;
            if (t < OnSeconds)
            {
                phase = Phase.Red;
                color = Red;
            }
            else if (t < CycleSeconds * 0.5f)
            {
                phase = Phase.Dark;
                color = Off;
            }
            else if (t < CycleSeconds * 0.92f)
            {
                phase = Phase.Blue;
                color = Blue;
            }
            else
            {
                phase = Phase.Dark;
                color = Off;
            }

            // Colours are written only when the phase changes. The two dark gaps share Phase.Dark,
            // but a coloured phase lies between them, so each gap still triggers a write.
            if (phase == _phase)
                return;
            _phase = phase;

            for (int i = 0; i < _materials.Count; i++)
                if (_materials[i] != null)
                    _materials[i].SetColor("_OnColor", color);
        }

        private void OnDestroy()
        {
            // Put the original materials back.
            if (_renderer != null)
            {
                for (int i = 0; i < _slots.Count; i++)
                {
                    SlotBackup s = _slots[i];
                    // The array is fetched again for each slot so each restore builds on the
                    // previous one; an index beyond the current material count is skipped.
                    Material[] mats = _renderer.sharedMaterials;
                    if (s.Index < mats.Length)
                    {
                        mats[s.Index] = s.Original;
                        _renderer.sharedMaterials = mats;
                    }
                }
            }
            _slots.Clear();

            // The copies are destroyed only after the originals are back on the renderer.
            for (int i = 0; i < _materials.Count; i++)
                if (_materials[i] != null)
                    Destroy(_materials[i]);
            _materials.Clear();
        }
    }
}
