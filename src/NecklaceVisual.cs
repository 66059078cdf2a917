/*
 * Turns a held item into a glowing ring: an emissive torus in one palette colour plus a small
 * point light, built like the glowstick and reusing GlowstickVisual's material helpers. Attach
 * builds the ring once per object and afterwards only recolours it through SetColor, which clamps
 * the palette index.
 */
using UnityEngine;

namespace WelvoLix
{
    public sealed class NecklaceVisual : MonoBehaviour
    {
        private Material _ring;
        private Light _light;
        private int _color;

        public static void Attach(GameObject root, byte colorIndex)
        {
            if (root == null) return;
            NecklaceVisual visual = root.GetComponent<NecklaceVisual>();
            if (visual == null)
            {
                visual = root.AddComponent<NecklaceVisual>();
                visual.Build(root, colorIndex);
            }
            visual.SetColor(colorIndex);
        }

        private void Build(GameObject root, byte colorIndex)
        {
            // Original renderers and lights, including inactive ones, are disabled before the ring
            // is created so the new parts stay on. The first material serves only as a shader
            // fallback.
            Renderer[] existing = root.GetComponentsInChildren<Renderer>(true);
            Material template = existing.Length > 0 ? existing[0].sharedMaterial : null;
            for (int i = 0; i < existing.Length; i++) existing[i].enabled = false;
            foreach (Light light in root.GetComponentsInChildren<Light>(true)) light.enabled = false;

            GameObject visual = new GameObject("NecklaceVisual");
            visual.transform.SetParent(root.transform, false);

            colorIndex = (byte)Mathf.Clamp(colorIndex, 0, RavePalette.Colors.Length - 1);
            _ring = GlowstickVisual.MakeMaterial(RavePalette.Colors[colorIndex], true, template);
            // One torus mesh, with ring radius 0.13 and tube radius 0.009, is built lazily and
            // shared by every necklace. It is not rotated, so the ring lies flat in the XZ plane.
            if (_necklaceMesh == null) _necklaceMesh = TorusMesh.Create(0.13f, 0.009f, 32, 10);
            GameObject ring = new GameObject("Ring");
            ring.transform.SetParent(visual.transform, false);
            ring.transform.localPosition = new Vector3(0f, 0.02f, 0f);
            ring.AddComponent<MeshFilter>().sharedMesh = _necklaceMesh;
            ring.AddComponent<MeshRenderer>().sharedMaterial = _ring;

            GameObject lightObject = new GameObject("GlowLight");
            lightObject.transform.SetParent(visual.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.range = 8f;
            // This light is dimmer and shorter than the glowstick's: range 8 and intensity 3,
            // against 15 and 10.
            _light.intensity = 3f;
            SetColor(colorIndex);
        }

        private static Mesh _necklaceMesh;

        private void SetColor(byte colorIndex)
        {
            // Clamping works as in GlowstickVisual.SetColor, so out-of-range bytes fall to the
            // last colour.
            int index = Mathf.Clamp(colorIndex, 0, RavePalette.Colors.Length - 1);
            _color = index;
            Color color = RavePalette.Colors[index];
            if (_ring != null) GlowstickVisual.SetMaterialColor(_ring, color, true);
            if (_light != null) _light.color = color;
        }

        /// <summary>
        /// Builds the same white trail material as GlowstickVisual.MakeTrailMaterial, step for
        /// step, switching to transparent when the shader has URP surface properties.
        /// </summary>
        internal static Material MakeTrailMaterial()
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            Material material = new Material(shader);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Surface")) { material.SetFloat("_Surface", 1f); material.SetFloat("_Blend", 0f); material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent; material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); }
            return material;
        }
    }
}
