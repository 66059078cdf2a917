/*
 * Turns a held item into a procedurally built glowstick: an emissive coloured tube with dark end
 * caps, a carry loop, a coloured point light and an optional bundle of fading trails. Attach is
 * the entry point. On the first call it hides the item's own renderers and lights and builds the
 * parts. After that, only SetColor changes them, clamping the palette index and recolouring the
 * body, light and trails. The material helpers here are shared with NecklaceVisual.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelvoLix
{
    public sealed class GlowstickVisual : MonoBehaviour
    {
        /// <summary>
        /// _color is always a clamped palette index written by SetColor, and both the name and the
        /// icon follow it.
        /// </summary>
        public string DisplayName => RavePalette.Names[_color] + " Glowstick";
        public Sprite Icon => RaveIconSprites.For(_color);

        // Fling multiplier applied at the HeldItem.ModifyDropVelocity hook.
        internal static float ThrowMultiplier = 3f;

        /// <summary>
        /// The trail settings are read only while a stick is being built, so changing them later
        /// affects only sticks built afterwards.
        /// </summary>
        internal static bool TrailsEnabled = true;
        // Per-strand trail width (world units) and the vertical span the strands
        // are spread across.
        internal static float TrailWidth = 0.09f;
        internal static float TrailSpan = 0.55f;
        internal static int TrailStrands = 7;

        private Material _body;
        private Light _light;
        private int _color;
        /// <summary>
        /// The trails are parented to the root, not to the GlowstickVisual child, and are kept here
        /// only so SetColor can recolour them.
        /// </summary>
        private readonly List<TrailRenderer> _trails = new List<TrailRenderer>();

        /// <summary>
        /// The first call on an object builds the glowstick and later calls only recolour it. On
        /// that first call SetColor runs twice, at the end of Build and again here, with the same
        /// result.
        /// </summary>
        public static void Attach(GameObject root, byte colorIndex)
        {
            if (root == null) return;
            GlowstickVisual visual = root.GetComponent<GlowstickVisual>();
            if (visual == null)
            {
                visual = root.AddComponent<GlowstickVisual>();
                visual.Build(root, colorIndex);
            }
            visual.SetColor(colorIndex);
        }

        private void Build(GameObject root, byte colorIndex)
        {
            // Renderers and lights, including inactive children, are disabled before any new part
            // exists, so the glowstick's own meshes and light stay on. The first material is kept
            // only as a shader fallback for MakeMaterial.
            Renderer[] existing = root.GetComponentsInChildren<Renderer>(true);
            Material template = existing.Length > 0 ? existing[0].sharedMaterial : null;
            for (int i = 0; i < existing.Length; i++) existing[i].enabled = false;
            foreach (Light light in root.GetComponentsInChildren<Light>(true)) light.enabled = false;

            GameObject visual = new GameObject("GlowstickVisual");
            visual.transform.SetParent(root.transform, false);

            // Clamped as SetColor does, so an unknown index builds in the last colour.
            colorIndex = (byte)Mathf.Clamp(colorIndex, 0, RavePalette.Colors.Length - 1);
            _body = MakeMaterial(RavePalette.Colors[colorIndex], true, template);
            Material cap = MakeMaterial(new Color(0.025f, 0.028f, 0.034f), false, template);

            GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Removing the primitive's collider keeps the visual from adding physics shapes to the
            // item; Destroy takes effect at the end of the frame.
            Object.Destroy(tube.GetComponent<Collider>());
            tube.name = "Tube";
            tube.transform.SetParent(visual.transform, false);
            // The Unity cylinder primitive is 2 units tall with radius 0.5, so this tube is 0.56
            // tall and 0.066 across, spanning y from -0.28 to 0.28.
            tube.transform.localScale = new Vector3(0.066f, 0.28f, 0.066f);
            tube.GetComponent<MeshRenderer>().sharedMaterial = _body;

            // Colored trail bundle.
            if (TrailsEnabled)
                _trails.AddRange(BuildTrailBundle(root.transform, RavePalette.Colors[colorIndex], TrailSpan, TrailWidth));

            // Each cap is 0.052 tall, so a cap centred at ±0.306 covers 0.28 to 0.332 and sits
            // flush on the tube end, slightly wider at 0.074.
            AddCap(visual.transform, cap, 0.306f);
            AddCap(visual.transform, cap, -0.306f);
            AddLoop(visual.transform, cap);

            GameObject lightObject = new GameObject("GlowLight");
            lightObject.transform.SetParent(visual.transform, false);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            // The item's own lights are disabled above, so this shadowless point light is the
            // stick's only light.
            _light.range = 15f;
            _light.intensity = 10f;
            SetColor(colorIndex);
        }

        private static void AddCap(Transform parent, Material material, float y)
        {
            GameObject cap = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(cap.GetComponent<Collider>());
            cap.name = "Cap";
            cap.transform.SetParent(parent, false);
            cap.transform.localPosition = new Vector3(0f, y, 0f);
            cap.transform.localScale = new Vector3(0.074f, 0.026f, 0.074f);
            cap.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        private static Mesh _loopMesh;

        private static void AddLoop(Transform parent, Material material)
        {
            // Carry loop: a small upright ring above the top cap.
            if (_loopMesh == null) _loopMesh = TorusMesh.Create(0.026f, 0.0045f, 20, 8);
            GameObject loop = new GameObject("Loop");
            loop.transform.SetParent(parent, false);
            loop.transform.localPosition = new Vector3(0f, 0.365f, 0f);
            // TorusMesh lies in the XZ plane, and rotating 90 degrees about X stands it upright.
            // With an outer radius of 0.0305, its lowest point is 0.3345, just above the top cap's
            // 0.332.
            loop.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            loop.AddComponent<MeshFilter>().sharedMesh = _loopMesh;
            loop.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        private void SetColor(byte colorIndex)
        {
            // A byte index past the palette's end, such as 255, becomes Length - 1. A byte is
            // never negative, so the lower bound never applies.
            int index = Mathf.Clamp(colorIndex, 0, RavePalette.Colors.Length - 1);
            _color = index;
            Color color = RavePalette.Colors[index];
            if (_body != null) SetMaterialColor(_body, color, true);
            if (_light != null) _light.color = color;
            for (int i = 0; i < _trails.Count; i++)
                if (_trails[i] != null) _trails[i].colorGradient = MakeTrailGradient(color);
        }

        internal static Gradient MakeTrailGradient(Color color)
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        // A bundle of strands spread vertically along the stick, each fading
        // out along its length.
        internal static List<TrailRenderer> BuildTrailBundle(Transform parent, Color color, float span, float strandWidth)
        {
            List<TrailRenderer> trails = new List<TrailRenderer>();
            int strands = Mathf.Clamp(TrailStrands, 1, 15);
            // Each call creates one material and one gradient, and every strand of the bundle
            // shares them.
            Material material = MakeTrailMaterial();
            Gradient fade = MakeTrailGradient(color);
            for (int i = 0; i < strands; i++)
            {
                // t runs from -0.5 to 0.5, centring the strands on the root. With 7 strands and a
                // span of 0.55, i = 0, 3 and 6 sit at y -0.275, 0 and 0.275, about 0.092 apart. A
                // single strand sits at 0.
                float t = strands == 1 ? 0f : (i / (float)(strands - 1)) - 0.5f;
                GameObject trail = new GameObject("Trail" + i);
                trail.transform.SetParent(parent, false);
                trail.transform.localPosition = new Vector3(0f, t * span, 0f);
                TrailRenderer tr = trail.AddComponent<TrailRenderer>();
                // Each trail point lives 0.45 s behind the stick.
                tr.time = 0.45f;
                tr.startWidth = strandWidth;
                // Width tapers from strandWidth at the head to 0.006 at the tail, and View
                // alignment keeps each strand facing the camera.
                tr.endWidth = 0.006f;
                tr.minVertexDistance = 0.03f;
                tr.numCapVertices = 4;
                tr.alignment = LineAlignment.View;
                tr.textureMode = LineTextureMode.Stretch;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                tr.material = material;
                tr.colorGradient = fade;
                trails.Add(tr);
            }
            return trails;
        }

        internal static Material MakeTrailMaterial()
        {
            // Unlit white material: the vertex gradient carries the glowstick
            // color, fading along the length.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            Material material = new Material(shader);
            // Whichever of the built-in _Color and URP _BaseColor exists is set to white, so the
            // gradient's vertex colour shows through unchanged.
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            // These are URP Lit/Unlit properties. _Surface 1 selects transparent and _Blend 0
            // alpha blending, and the transparent queue makes the alpha fade actually visible.
            if (material.HasProperty("_Surface")) { material.SetFloat("_Surface", 1f); material.SetFloat("_Blend", 0f); material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent; material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); }
            return material;
        }

        internal static Material MakeMaterial(Color color, bool emissive, Material template = null)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            // The template's shader is used only when all three lookups fail; with no template,
            // Unlit/Color is tried again.
            Material material = shader != null
                ? new Material(shader)
                : new Material(template != null ? template.shader : Shader.Find("Unlit/Color"));
            SetMaterialColor(material, color, emissive);
            return material;
        }

        internal static void SetMaterialColor(Material material, Color color, bool emissive)
        {
            if (material == null) return;
            // Setting both the URP (_BaseColor) and built-in (_Color) properties when present lets
            // one method serve every shader MakeMaterial can pick.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.35f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.1f);
            if (emissive)
            {
                material.EnableKeyword("_EMISSION");
                // Emission is tripled into HDR range, so (1, 0.5, 0) becomes (3, 1.5, 0) and the
                // body glows brighter than its albedo. The keyword is enabled even when
                // _EmissionColor is absent.
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * 3.0f);
            }
        }
    }
}
