/*
 * Spawns a world-space particle system of slowly falling bubbles around the EggMeshGenerator
 * object, or around the first player when there is none, and removes it on request. Begin first
 * measures a spawn box with raycasts. It then builds one ParticleSystem, using a procedurally
 * drawn texture and a cached material, and attaches a RaveBubbleEmitter. That emitter emits
 * particles by script at Rate per second, rejecting spots inside the egg or overlapping colliders.
 * End stops and clears the particles and destroys the root. A non-null _root is what marks the
 * effect as running, so Begin does nothing until End has run.
 */
using UnityEngine;

namespace WelvoLix;

/// <summary>Soap bubbles drifting down through the room, popping on whatever they touch, for as long as the rave runs.</summary>
internal static class RaveBubbles
{
    /// <summary>
    /// The spawn band is measured from the raycast floor height, so bubbles appear between 3.5 m
    /// and 26 m above it.
    /// </summary>
    private const float MinSpawnHeight = 3.5f;
    private const float MaxSpawnHeight = 26f;
    /// <summary>
    /// Lifetime in seconds is shared by the main module default and by every EmitParams the emitter
    /// builds.
    /// </summary>
    internal const float MinLifetime = 30f;
    internal const float MaxLifetime = 55f;
    /// <summary>
    /// These bound each half-extent of the spawn box, so the box is 36 to 60 m wide on each axis.
    /// </summary>
    private const float MinRoomHalf = 18f;
    private const float MaxRoomHalf = 30f;

    /// <summary>
    /// Begin's guard and End's cleanup both key off this single root.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// Built once and reused by every later Begin, because End does not destroy it.
    /// </summary>
    private static Material _material;
    /// <summary>
    /// The emitter reads this every frame, and Configure uses it to size maxParticles, so Begin
    /// must clamp it before calling Configure.
    /// </summary>
    internal static float Rate = 20f;   // per second

    internal static void Begin(int rate)
    {
        if (_root != null)
        {
            return;
        }
        if (rate <= 0)
        {
            RavePlugin.Log?.LogInfo("[Rave] bubbles disabled by BubbleRate.");
            return;
        }
        // For example, a requested rate of 200 becomes 80 and a rate of 1 stays 1; a rate of 0 or
        // less returns earlier and leaves Rate unchanged.
        Rate = Mathf.Clamp(rate, 1, 80);
        if (!TryMeasureRoom(out Room room))
        {
            return;
        }

        _root = new GameObject("RaveBubbles");
        // Only the x and z of Center are used here; the y comes from the spawn floor.
        _root.transform.position = new Vector3(room.Center.x, room.SpawnMinY, room.Center.z);
        ParticleSystem particles = _root.AddComponent<ParticleSystem>();
        // Configure must run before Play, because it sets the modules the first particles use.
        Configure(particles);

        // Emission is disabled in Configure, so this component is the only source of bubbles.
        RaveBubbleEmitter emitter = _root.AddComponent<RaveBubbleEmitter>();
        emitter.Init(particles, room.Center, room.HalfX, room.HalfZ, room.SpawnMinY, room.SpawnMaxY, room.EggCenter, room.EggRadius, room.EggTopY);
        particles.Play();
        RavePlugin.Log?.LogInfo("[Rave] bubbles started: " + (room.HalfX * 2f).ToString("0.0") + " x " + (room.HalfZ * 2f).ToString("0.0") +
                                " m ring, heights " + room.SpawnMinY.ToString("0.0") + "-" + room.SpawnMaxY.ToString("0.0") +
                                ", egg radius " + room.EggRadius.ToString("0.0") + ", egg top " + room.EggTopY.ToString("0.0") +
                                ", rate " + Rate.ToString("0") + "/s.");
    }

    /// <summary>
    /// Returns at once when nothing is running; otherwise live particles are cleared immediately
    /// rather than left to finish their lifetimes.
    /// </summary>
    internal static void End()
    {
        if (_root == null)
        {
            return;
        }
        ParticleSystem particles = _root.GetComponent<ParticleSystem>();
        if (particles != null)
        {
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        Object.Destroy(_root);
        // Destroy is deferred to the end of the frame, so clearing the reference right away lets a
        // following Begin build a new root.
        _root = null;
        RavePlugin.Log?.LogInfo("[Rave] bubbles stopped.");
    }

    private static void Configure(ParticleSystem particles)
    {
        ParticleSystem.MainModule main = particles.main;
        main.duration = 30f;
        main.loop = true;
        main.prewarm = false;
        // This is only the default; EmitOne sets each particle's lifetime explicitly.
        main.startLifetime = new ParticleSystem.MinMaxCurve(MinLifetime, MaxLifetime);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.82f, 0.9f, 1f), new Color(0.95f, 0.82f, 1f, 1f));
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Cap is 45 seconds' worth of emission, for example Rate 20 gives 900, Rate 1 gives 45
        // raised to 100, and Rate 80 gives 3600 capped at 2000.
        main.maxParticles = Mathf.Clamp(Mathf.RoundToInt(Rate * 45f), 100, 2000);
        main.gravityModifier = 0f;
        // Keeps particles moving and colliding even when the system is off screen.
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

        ParticleSystem.EmissionModule emission = particles.emission;
        emission.enabled = false; // emitted by script (ParticleSystem.Emit)

        // Slow wander, so they don't ride an invisible conveyor belt.
        ParticleSystem.NoiseModule noise = particles.noise;
        noise.enabled = true;
        noise.strength = 0.12f;
        noise.frequency = 0.28f;
        noise.scrollSpeed = 0.16f;
        noise.damping = true;
        noise.octaveCount = 2;
        noise.quality = ParticleSystemNoiseQuality.Medium;

        ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
        color.enabled = true;
        // Alpha fades in over the first 6% of life, holds near 0.6, and fades out over the last
        // 20%; a 40 s bubble fades in for 2.4 s and out for 8 s.
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f),      // the instant they spawn
                new GradientAlphaKey(0.62f, 0.06f),
                new GradientAlphaKey(0.56f, 0.8f),
                new GradientAlphaKey(0f, 1f)
            });
        color.color = new ParticleSystem.MinMaxGradient(gradient);

        ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
        size.enabled = true;
        // Multiplies each particle's start size, easing from 0.85 to 1.1 over its life, so a 1.0
        // bubble ends at 1.1.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.85f, 1f, 1.1f));

        // Pop on contact with world geometry.
        ParticleSystem.CollisionModule collision = particles.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D;
        // Every layer except layer 4.
        collision.collidesWith = ~(1 << 4);
        collision.enableDynamicColliders = true;
        collision.quality = ParticleSystemCollisionQuality.Medium;
        // Losing the full lifetime on contact kills the particle on its first collision, which is
        // the pop.
        collision.lifetimeLoss = 1f;
        collision.radiusScale = 1f;
        collision.sendCollisionMessages = false;

        // The fallback adds a renderer only if the object lacks one.
        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
        if (renderer == null)
        {
            renderer = particles.gameObject.AddComponent<ParticleSystemRenderer>();
        }
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.minParticleSize = 0.0001f;
        renderer.maxParticleSize = 3f;
        renderer.sharedMaterial = MakeBubbleMaterial();
    }

    /// <summary>
    /// Shaders are tried in order and the first one found is used; the texture and colour are set
    /// under both built-in and URP property names, so either shader family picks them up.
    /// </summary>
    private static Material MakeBubbleMaterial()
    {
        if (_material != null)
        {
            return _material;
        }
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        }
        if (shader == null)
        {
            shader = Shader.Find("Unlit/Transparent");
        }
        _material = new Material(shader);
        _material.name = "RaveBubble";
        Texture2D texture = MakeBubbleTexture();
        _material.mainTexture = texture;
        _material.SetTexture("_MainTex", texture);
        _material.SetTexture("_BaseMap", texture);
        _material.SetColor("_BaseColor", Color.white);
        _material.color = Color.white;
        // URP particle shaders need their transparency set explicitly; without it the bubbles
        // render opaque.
        if (shader.name.StartsWith("Universal Render Pipeline", System.StringComparison.Ordinal))
        {
            _material.SetFloat("_Surface", 1f);        // transparent
            _material.SetFloat("_Blend", 0f);          // alpha blend
            _material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _material.SetFloat("_ZWrite", 0f);
            _material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }
        return _material;
    }

    /// <summary>Mostly-transparent bubble with a clear highlight and a rainbow rim.</summary>
    private static Texture2D MakeBubbleTexture()
    {
        // Draws a 256 px round sprite: each pixel centre is mapped to -1..1, pixels beyond radius
        // 0.99 are fully transparent, and alpha inside is the clamped sum of Gaussian bands.
        const int size = 256;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = "RaveBubbleSprite";
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;

        Color[] pixels = new Color[size * size];
        Color milk = new Color(1.0f, 0.82f, 0.9f);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = ((x + 0.5f) / size) * 2f - 1f;   // -1..1
                float ny = ((y + 0.5f) / size) * 2f - 1f;
                float radius = Mathf.Sqrt(nx * nx + ny * ny);
                // For example the corner pixel (0,0) maps to about (-0.996, -0.996), radius about
                // 1.41, so it stays transparent.
                if (radius > 0.99f)
                {
                    pixels[y * size + x] = new Color(1f, 1f, 1f, 0f);
                    continue;
                }
                // Soft rainbow rim: chromatic around the edge.
                float angle = Mathf.Atan2(ny, nx);
                // Hue follows the angle around the centre, offset by 0.62 of a turn; Repeat wraps
                // the result into 0..1.
                Color hue = Color.HSVToRGB(Mathf.Repeat(angle / (Mathf.PI * 2f) + 0.62f, 1f), 0.55f, 1f);
                // Rim ring (where the membrane is).
                float rim = Mathf.Exp(-Mathf.Pow((radius - 0.76f) / 0.085f, 2f));
                // Faint fresnel haze: the middle.
                float haze = Mathf.Exp(-Mathf.Pow((radius - 0.56f) / 0.11f, 2f)) * 0.35f;
                // Inner soap shimmer (barely-there).
                float shimmer = Mathf.Clamp01(1f - radius) * 0.06f;
                // Upper-left glint.
                float glintA = Mathf.Exp(-Mathf.Pow((nx + 0.26f) / 0.15f, 2f) + -Mathf.Pow((ny - 0.28f) / 0.15f, 2f)) * 0.7f;
                float alphaMask = Mathf.Clamp01(rim + haze + shimmer + glintA);
                // Where the rim dominates the pixel takes the angle hue; elsewhere it stays near
                // the milk tint. At the rim peak colorMix is about 0.96.
                float colorMix = Mathf.Clamp01(rim * 0.95f + haze * 0.7f);
                Color rgb = Color.Lerp(milk, hue, colorMix);
                rgb.a = alphaMask;
                pixels[y * size + x] = rgb;
            }
        }
        texture.SetPixels(pixels);
        // Uploads without mipmaps and drops the CPU-side copy, so the pixels cannot be read back
        // afterwards.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Origin is the first active player's position, or zero when there is none. A found egg
    /// supplies the centre, a radius scaled by the larger horizontal lossy scale (Radius 6 with
    /// scale (1.5,1,2) gives 12) and a top height. Without an egg, the egg values collapse to the
    /// origin with radius 0 and top 10 m above it.
    /// </summary>
    private static bool TryMeasureRoom(out Room room)
    {
        room = new Room();
        PlayerController[] players = Object.FindObjectsByType<PlayerController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        Vector3 origin = players.Length > 0 && players[0] != null ? players[0].transform.position : Vector3.zero;

        // The egg knows exactly where the room is: its spire, its base, and its radius.
        EggMeshGenerator egg = Object.FindFirstObjectByType<EggMeshGenerator>();
        if (egg != null)
        {
            room.EggCenter = egg.transform.position;
            float scale = Mathf.Max(Mathf.Abs(egg.transform.lossyScale.x), Mathf.Abs(egg.transform.lossyScale.z));
            room.EggRadius = Mathf.Max(0f, egg.Radius * scale);
            room.EggTopY = room.EggCenter.y + egg.Height * Mathf.Abs(egg.transform.lossyScale.y);
            if (players.Length == 0)
            {
                origin = room.EggCenter;
            }
        }
        else
        {
            room.EggCenter = origin;
            room.EggRadius = 0f;
            room.EggTopY = origin.y + 10f;
            RavePlugin.Log?.LogWarning("[Rave] bubbles: no egg found; using the player's position.");
        }

        // Floor height, for the spawn band.
        float floorY;
        // Casts 50 m down from 0.4 m above the origin on all layers, ignoring triggers; on a miss
        // the floor is taken as 1.6 m below the origin.
        if (Physics.Raycast(origin + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 50f, ~0, QueryTriggerInteraction.Ignore))
        {
            floorY = hit.point.y;
        }
        else
        {
            floorY = origin.y - 1.6f;
        }
        room.SpawnMinY = floorY + MinSpawnHeight;
        room.SpawnMaxY = floorY + MaxSpawnHeight;
        // Keeps the spawn band at least 1 m thick.
        if (room.SpawnMaxY < room.SpawnMinY + 1f)
        {
            room.SpawnMaxY = room.SpawnMinY + 1f;
        }

        // Outer ring around the crowd/building wall, measured from the egg so the
        // footprint can't drift into the facade.
        float outer = room.EggRadius + 1f;
        float probeY = floorY + 8f;
        float east = CastDistance(new Vector3(room.EggCenter.x + outer, probeY, room.EggCenter.z), Vector3.right);
        float west = CastDistance(new Vector3(room.EggCenter.x - outer, probeY, room.EggCenter.z), Vector3.left);
        float north = CastDistance(new Vector3(room.EggCenter.x, probeY, room.EggCenter.z + outer), Vector3.forward);
        float south = CastDistance(new Vector3(room.EggCenter.x, probeY, room.EggCenter.z - outer), Vector3.back);
        // Example: with egg radius 5, outer is 6; an east hit at 20 and a west miss (10) give
        // extents 26 and 16, so HalfX = 42/2 - 1 = 20, and the centre shifts (26-16)/2 = 5 m east
        // of the egg.
        float extentX = outer + east, extentNegX = outer + west, extentZ = outer + north, extentNegZ = outer + south;
        room.HalfX = Mathf.Clamp((extentX + extentNegX) * 0.5f - 1f, MinRoomHalf, MaxRoomHalf);
        room.HalfZ = Mathf.Clamp((extentZ + extentNegZ) * 0.5f - 1f, MinRoomHalf, MaxRoomHalf);
        room.Center = new Vector3(
            room.EggCenter.x + (extentX - extentNegX) * 0.5f,
            room.SpawnMinY,
            room.EggCenter.z + (extentZ - extentNegZ) * 0.5f);
        // The fallback sets Center.y to the egg's height, but only Center.x and z are read later.
        if (float.IsNaN(room.Center.x) || float.IsNaN(room.Center.z))
        {
            room.Center = room.EggCenter;
        }
        return true;
    }

    /// <summary>
    /// A hit within 30 m returns its distance, raised to at least 0.5 m; a miss returns 10 m.
    /// </summary>
    private static float CastDistance(Vector3 origin, Vector3 direction)
    {
        if (Physics.Raycast(origin, direction, out RaycastHit hit, 30f, ~0, QueryTriggerInteraction.Ignore))
        {
            return Mathf.Max(0.5f, hit.distance);
        }
        return 10f;
    }

    /// <summary>
    /// Plain value holder filled by TryMeasureRoom and copied into the emitter by Begin.
    /// </summary>
    private sealed class Room
    {
        public Vector3 Center;
        public float SpawnMinY;
        public float SpawnMaxY;
        public float HalfX;
        public float HalfZ;
        public Vector3 EggCenter;
        public float EggRadius;
        public float EggTopY;
    }
}

/// <summary>Emits bubbles at a capped rate while the rave is on.</summary>
internal sealed class RaveBubbleEmitter : MonoBehaviour
{
    private ParticleSystem _particles;
    private Vector3 _center;
    private float _halfX;
    private float _halfZ;
    private float _spawnMinY;
    private float _spawnMaxY;
    private Vector3 _eggCenter;
    /// <summary>
    /// Horizontal exclusion radius around the egg, set to 1 m beyond its measured radius.
    /// </summary>
    private float _minRadius;
    private float _eggTopY;
    /// <summary>
    /// Carries fractional bubbles between frames so low rates still emit on average.
    /// </summary>
    private float _accumulator;
    /// <summary>
    /// Time.time of the next progress log; the first is due 3 s into the game, then every 10 s.
    /// </summary>
    private float _nextReport = 3f;
    private int _emitted;

    internal void Init(ParticleSystem particles, Vector3 center, float halfX, float halfZ, float spawnMinY, float spawnMaxY, Vector3 eggCenter, float eggRadius, float eggTopY)
    {
        _particles = particles;
        _center = center;
        _halfX = halfX;
        _halfZ = halfZ;
        _spawnMinY = spawnMinY;
        _spawnMaxY = spawnMaxY;
        _eggCenter = eggCenter;
        _minRadius = eggRadius + 1f;
        _eggTopY = eggTopY;
    }

    /// <summary>
    /// Example: at Rate 20 and 60 fps each frame adds about 0.33, so one bubble is emitted every
    /// third frame. No more than 8 are emitted per frame; the rest stay in the accumulator for
    /// later frames. The report is only checked on frames that emit.
    /// </summary>
    private void Update()
    {
        if (_particles == null)
        {
            return;
        }
        _accumulator += RaveBubbles.Rate * Time.deltaTime;
        int count = Mathf.Min(8, Mathf.FloorToInt(_accumulator));
        if (count <= 0)
        {
            return;
        }
        _accumulator -= count;
        for (int i = 0; i < count; i++)
        {
            EmitOne();
        }
        if (Time.time >= _nextReport)
        {
            _nextReport = Time.time + 10f;
            RavePlugin.Log?.LogInfo("[Rave] bubbles emitted: " + _emitted + ".");
        }
    }

    /// <summary>
    /// Rejection sampling with up to 8 tries: a point is refused below 0.5 m under the egg top
    /// within _minRadius horizontally, or when a 0.16 m sphere overlaps a collider. If all tries
    /// fail, the bubble is skipped, even though Update has already counted it.
    /// </summary>
    private void EmitOne()
    {
        Vector3 position = Vector3.zero;
        bool found = false;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            float x = _center.x + Random.Range(-_halfX, _halfX);
            float z = _center.z + Random.Range(-_halfZ, _halfZ);
            float y = Random.Range(_spawnMinY, _spawnMaxY);
            float dx = x - _eggCenter.x, dz = z - _eggCenter.z;
            if (y < _eggTopY - 0.5f && dx * dx + dz * dz < _minRadius * _minRadius)
            {
                continue; // inside the egg
            }
            position = new Vector3(x, y, z);
            if (Physics.CheckSphere(position, 0.16f, ~0, QueryTriggerInteraction.Ignore))
            {
                continue; // inside geometry
            }
            found = true;
            break;
        }
        if (!found)
        {
            return;
        }

        ParticleSystem.EmitParams parameters = new ParticleSystem.EmitParams();
        // The simulation space is World, so this position is a world coordinate, not relative to
        // the root.
        parameters.position = position;
        parameters.applyShapeToPosition = false;
        // With start speed and gravity both zero, this downward 0.6 to 1.1 m/s plus noise is the
        // only motion, so a bubble 22 m up at 1.1 m/s reaches the floor in about 20 s.
        parameters.velocity = new Vector3(Random.Range(-0.07f, 0.07f), -Random.Range(0.6f, 1.1f), Random.Range(-0.07f, 0.07f));
        parameters.startLifetime = Random.Range(RaveBubbles.MinLifetime, RaveBubbles.MaxLifetime);
        // A few big ones among the many small ones — scale variety without needing a mesh.
        // 18% of bubbles are large.
        parameters.startSize = Random.value < 0.18f ? Random.Range(0.85f, 1.45f) : Random.Range(0.2f, 0.75f);
        // Each bubble gets a random blend between two pale tints.
        parameters.startColor = Color.Lerp(new Color(1f, 0.8f, 0.9f, 1f), new Color(0.93f, 0.82f, 1f, 1f), Random.value);
        _particles.Emit(parameters, 1);
        _emitted++;
    }
}
