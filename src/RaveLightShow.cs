/*
 * RaveLightShow owns one root object carrying optional sign and cart effect components, and Begin
 * always tears down any previous show first. RaveSignShow collects renderers whose materials are
 * named like signs, groups them by rounded position and sorts the groups spatially. Each frame it
 * drives their emission colour through property blocks, running a 20 s cycle of four patterns that
 * moves to the next of three palettes every cycle. On destroy it clears those blocks so the signs
 * return to their own material settings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelvoLix;

public static class RaveLightShow
{
    private static GameObject _root;
    private static RaveSignShow _signs;
    private static RaveCartLights _carts;

    public static void Begin(bool signs, bool carts)
    {
        // Calling End first means repeated Begin calls never leave a second root behind.
        End();
        _root = new GameObject("RaveLightShow");
        if (signs)
        {
            _signs = _root.AddComponent<RaveSignShow>();
            _signs.Init();
        }
        if (carts)
        {
            _carts = _root.AddComponent<RaveCartLights>();
            _carts.Init();
        }
    }

    public static void End()
    {
        _signs = null;
        _carts = null;
        if (_root != null)
        {
            // Destroying the root also destroys the components on it, which runs
            // RaveSignShow.OnDestroy.
            Object.Destroy(_root);
            _root = null;
        }
    }
}

public sealed class RaveSignShow : MonoBehaviour
{
    /// <summary>
    /// Three palettes of three colours each; Update picks a hot colour and the next one as cool.
    /// </summary>
    private static readonly Color[][] Profiles = new[]
    {
        new[] { new Color(1f, 0.03f, 0.02f), new Color(0.55f, 0.05f, 1f), new Color(0.05f, 0.2f, 1f) },
        new[] { new Color(1f, 0.05f, 0.75f), new Color(1f, 0.85f, 0.02f), new Color(1f, 0.9f, 0.85f) },
        new[] { new Color(0.2f, 1f, 0.05f), new Color(0.02f, 0.9f, 1f), new Color(0.05f, 0.2f, 1f) }
    };

    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
    private List<SignGroup> _groups;
    private float _start;

    private sealed class SignGroup
    {
        public readonly List<Renderer> Renderers = new List<Renderer>();
        public Vector3 Center;
        public int Count;
    }

    public void Init()
    {
        Renderer[] all = Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        Dictionary<string, SignGroup> map = new Dictionary<string, SignGroup>();
        for (int i = 0; i < all.Length; i++)
        {
            Renderer r = all[i];
            if (r == null || !IsSignRenderer(r))
            {
                continue;
            }
            Vector3 p = r.transform.position;
            // Positions are rounded to a 0.5 m grid, so renderers at x 1.1 and 1.2 (2.2 and 2.4
            // round to 2) share a group.
            string key = Mathf.RoundToInt(p.x * 2f) + "_" + Mathf.RoundToInt(p.y * 2f) + "_" + Mathf.RoundToInt(p.z * 2f);
            if (!map.TryGetValue(key, out SignGroup g))
            {
                g = new SignGroup();
                map[key] = g;
            }
            g.Renderers.Add(r);
            g.Center += p;
            g.Count++;
        }
        _groups = new List<SignGroup>();
        foreach (SignGroup g in map.Values)
        {
            g.Center /= Mathf.Max(1, g.Count);
            _groups.Add(g);
        }
        // Sorting by z, then x, gives the chase a spatial order.
        _groups.Sort((a, b) =>
        {
            int z = a.Center.z.CompareTo(b.Center.z);
            return z != 0 ? z : a.Center.x.CompareTo(b.Center.x);
        });
        _start = Time.time;
        Debug.Log("[Rave] sign groups: " + _groups.Count);
    }

    private static bool IsSignRenderer(Renderer renderer)
    {
        bool emissivePanel = false;
        foreach (Material m in renderer.sharedMaterials)
        {
            if (m == null)
            {
                continue;
            }
            // Any material whose name contains "Sign", in any case, qualifies.
            if (m.name.IndexOf("EmissiveSign", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.name.IndexOf("Sign", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                emissivePanel = true;
                break;
            }
        }
        if (!emissivePanel)
        {
            return false;
        }
        // Walks up the hierarchy, excluding the renderer if it or any ancestor is named with Ghost
        // or GolfCart.
        for (Transform t = renderer.transform; t != null; t = t.parent)
        {
            string n = t.name;
            if (n.IndexOf("Ghost", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("GolfCart", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
        }
        return true;
    }

    private void Update()
    {
        if (_groups == null || _groups.Count == 0)
        {
            return;
        }
        // Example: t = 47 s gives palette 2, cycle 7, phase 1 (7 / 6.67), step 14, and chase head
        // 14.
        float t = Time.time - _start;
        int profile = ((int)(t / 20f)) % Profiles.Length;
        float cycle = t % 20f;
        int phase = Mathf.Clamp((int)(cycle / (20f / 3f)), 0, 2);
        Color[] c = Profiles[profile];
        Color hot = c[phase];
        Color cool = c[(phase + 1) % 3];
        int n = _groups.Count;
        float stepsPerSecond = 2f;
        int step = Mathf.FloorToInt(cycle * stepsPerSecond);
        int head;
        float intensity = 3f;

        // In order: chase moves the head 2 groups per second for 8 s; pulse holds head 16 with
        // intensity 2.4 to 4.0; unwind steps back from 16 to 9; finale jumps between 16 and 16 +
        // n/2 every half second.
        if (cycle < 8f) // chase
        {
            head = step;
        }
        else if (cycle < 12f) // pulse
        {
            head = 16;
            intensity = 2.4f + 1.6f * (0.5f + 0.5f * Mathf.Sin(cycle * 10f));
        }
        else if (cycle < 16f) // unwind
        {
            head = 16 - Mathf.FloorToInt((cycle - 12f) * stepsPerSecond);
        }
        else // finale: alternate halves
        {
            int k = Mathf.FloorToInt((cycle - 16f) * stepsPerSecond);
            head = 16 + ((k % 2 == 0) ? 0 : Mathf.Max(1, n / 2));
            intensity = 2.2f + 1.4f * (step % 2 == 0 ? 1f : 0f);
        }
        // Wraps head into 0..n-1, including negative values.
        head = ((head % n) + n) % n;
        int hotWidth = Mathf.Min(3, n);
        for (int i = 0; i < n; i++)
        {
            // d counts groups forward from the head with wraparound, so with n = 10 and head 8,
            // groups 8, 9 and 0 are hot.
            int d = ((i - head) % n + n) % n;
            Color col = d < hotWidth ? hot : cool;
            SetGroup(_groups[i], col, intensity);
        }
    }

    private void SetGroup(SignGroup group, Color color, float intensity)
    {
        // Scaling the colour above 1 brightens the emission.
        Color emit = color * intensity;
        for (int i = 0; i < group.Renderers.Count; i++)
        {
            Renderer r = group.Renderers[i];
            if (r == null)
            {
                continue;
            }
            // Reading the block first keeps any other per-renderer overrides already set.
            r.GetPropertyBlock(_block);
            _block.SetColor(EmissionColor, emit);
            r.SetPropertyBlock(_block);
        }
    }

    private void OnDestroy()
    {
        if (_groups == null)
        {
            return;
        }
        for (int i = 0; i < _groups.Count; i++)
        {
            SignGroup g = _groups[i];
            for (int j = 0; j < g.Renderers.Count; j++)
            {
                if (g.Renderers[j] != null)
                {
                    // A null block clears this renderer's overrides, restoring its material's own
                    // emission.
                    g.Renderers[j].SetPropertyBlock(null);
                }
            }
        }
    }
}
