/*
 * Holds an eight-entry palette of names and colors, and turns it into glowstick icon sprites read
 * from PNG resources embedded in the executing assembly. The first call to RaveIconSprites.For
 * triggers a single load that fills one sprite slot per palette name. Later calls serve the cached
 * sprites by clamped index. An icon that is missing, fails to decode or throws stays null, so
 * callers must handle a null sprite.
 */
using System.Reflection;
using UnityEngine;

namespace WelvoLix
{
    public static class RavePalette
    {
        /// <summary>
        /// Names and Colors are parallel by index. Names also form the icon resource names, so
        /// "Cyan" maps to WelvoLix.icons.glowstick-cyan.png.
        /// </summary>
        public static readonly string[] Names =
        {
            "Cyan",
            "Magenta",
            "Lime",
            "Orange",
            "Yellow",
            "Red",
            "Blue",
            "Violet",
        };

        // Eight vivid colors: cyan, hot pink, lime, orange, yellow, red,
        // blue, and violet.
        public static readonly Color[] Colors =
        {
            new Color(0.00f, 0.85f, 1.00f), // cyan
            new Color(1.00f, 0.05f, 0.75f), // magenta / hot pink
            new Color(0.25f, 1.00f, 0.05f), // lime
            new Color(1.00f, 0.25f, 0.02f), // orange
            new Color(1.00f, 0.85f, 0.02f), // yellow
            new Color(1.00f, 0.02f, 0.03f), // red
            new Color(0.05f, 0.25f, 1.00f), // blue
            new Color(0.55f, 0.05f, 1.00f), // violet
        };
    }

    // Glowstick icons, one per palette color, loaded from embedded resources.
    internal static class RaveIconSprites
    {
        /// <summary>
        /// Null until Ensure first runs; afterwards it has one slot per palette name, with null in
        /// any slot whose icon did not load.
        /// </summary>
        private static Sprite[] _sprites;

        /// <summary>
        /// Out-of-range indices are clamped rather than rejected: with eight icons, For(-3) returns
        /// slot 0 and For(12) returns slot 7. The result is null when that slot failed to load.
        /// </summary>
        public static Sprite For(int index)
        {
            Ensure();
            if (_sprites == null)
            {
                return null;
            }
            return _sprites[Mathf.Clamp(index, 0, _sprites.Length - 1)];
        }

        private static void Ensure()
        {
            // Once the array exists the load is never repeated, so icons that failed on the first
            // attempt stay null for the rest of the session.
            if (_sprites != null)
            {
                return;
            }

            var assembly = Assembly.GetExecutingAssembly();
            _sprites = new Sprite[RavePalette.Names.Length];
            for (int i = 0; i < RavePalette.Names.Length; i++)
            {
                // ToLowerInvariant keeps the resource name independent of the current culture's
                // casing rules.
                var resource = "WelvoLix.icons.glowstick-" + RavePalette.Names[i].ToLowerInvariant() + ".png";
                try
                {
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    {
                        if (stream == null)
                        {
                            Debug.LogWarning("[Rave] missing icon resource: " + resource);
                            continue;
                        }
                        var bytes = new byte[stream.Length];
                        int count = 0;
                        // Stream.Read may return fewer bytes than requested, so reading loops
                        // until the buffer is full or the stream reports no more data.
                        while (count < bytes.Length)
                        {
                            int read = stream.Read(bytes, count, bytes.Length - count);
                            if (read <= 0)
                            {
                                break;
                            }
                            count += read;
                        }

                        // The 2x2 size is only a placeholder; LoadImage replaces the texture's
                        // size and pixels with those of the decoded PNG.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!tex.LoadImage(bytes))
                        {
                            Debug.LogWarning("[Rave] icon decode failed: " + resource);
                            continue;
                        }
                        tex.filterMode = FilterMode.Bilinear;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.name = "GlowstickIcon_" + RavePalette.Names[i];
                        // The sprite covers the whole texture, with a centered pivot at 100 pixels
                        // per unit.
                        _sprites[i] = Sprite.Create(tex,
                            new Rect(0f, 0f, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f), 100f);
                        _sprites[i].name = tex.name;
                    }
                }
                catch (System.Exception e)
                {
                    // A failure on one icon is logged and skipped, so the remaining icons still
                    // load.
                    Debug.LogWarning("[Rave] icon load failed (" + resource + "): " + e.Message);
                }
            }
            Debug.Log("[Rave] glowstick icons loaded: " + Count());
        }

        /// <summary>
        /// Counts the non-null sprites; used only for the summary log line.
        /// </summary>
        private static int Count()
        {
            int n = 0;
            if (_sprites != null)
            {
                for (int i = 0; i < _sprites.Length; i++)
                {
                    if (_sprites[i] != null)
                    {
                        n++;
                    }
                }
            }
            return n;
        }
    }
}
