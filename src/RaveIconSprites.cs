/*
 * Loads one glowstick icon sprite per palette colour from PNGs embedded in the assembly, lazily on
 * the first For call, and returns them by palette index. A resource that is missing, unreadable or
 * undecodable is logged and leaves its slot null.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WelvoLix
{
    internal static class RaveIconSprites
    {
        private static Sprite[] _sprites;

        public static Sprite For(int index)
        {
            Ensure();
            if (_sprites == null) return null;
            // Indices outside the array clamp to its ends. The result is null if that colour's
            // icon failed to load, and GlowstickIconPatch then keeps the original icon.
            return _sprites[Mathf.Clamp(index, 0, _sprites.Length - 1)];
        }

        private static void Ensure()
        {
            if (_sprites != null) return;
            Assembly asm = Assembly.GetExecutingAssembly();
            // The array is assigned before loading, so Ensure's loop runs only once and a failed
            // slot is never retried.
            _sprites = new Sprite[RavePalette.Names.Length];
            for (int i = 0; i < RavePalette.Names.Length; i++)
            {
                // A palette name such as "Blue" maps to "WelvoLix.icons.glowstick-blue.png".
                // Renaming a colour therefore means renaming its embedded file.
                string resource = "WelvoLix.icons.glowstick-" + RavePalette.Names[i].ToLowerInvariant() + ".png";
                try
                {
                    using (Stream stream = asm.GetManifestResourceStream(resource))
                    {
                        if (stream == null)
                        {
                            Debug.LogWarning("[Rave] missing icon resource: " + resource);
                            continue;
                        }
                        byte[] bytes = new byte[stream.Length];
                        int offset = 0;
                        // Stream.Read may return fewer bytes than requested, so reading repeats
                        // until the buffer is full or the stream ends.
                        while (offset < bytes.Length)
                        {
                            int read = stream.Read(bytes, offset, bytes.Length - offset);
                            if (read <= 0) break;
                            offset += read;
                        }
                        // The 2x2 size is a placeholder, because LoadImage resizes the texture to
                        // the PNG's own dimensions.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!texture.LoadImage(bytes))
                        {
                            Debug.LogWarning("[Rave] icon decode failed: " + resource);
                            continue;
                        }
                        texture.filterMode = FilterMode.Bilinear;
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.name = "GlowstickIcon_" + RavePalette.Names[i];
                        // The sprite uses the full image, a centred pivot and 100 pixels per unit,
                        // so a 256-pixel icon spans 2.56 units.
                        Sprite sprite = Sprite.Create(
                            texture,
                            new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f),
                            100f);
                        sprite.name = texture.name;
                        _sprites[i] = sprite;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Rave] icon load failed (" + resource + "): " + e.Message);
                }
            }
            // Count tallies the non-null slots, so the log reports how many icons actually loaded.
            Debug.Log("[Rave] glowstick icons loaded: " + Count());
        }

        private static int Count()
        {
            int n = 0;
            if (_sprites != null)
                for (int i = 0; i < _sprites.Length; i++)
                    if (_sprites[i] != null) n++;
            return n;
        }
    }
}
