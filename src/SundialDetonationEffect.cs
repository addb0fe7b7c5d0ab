/*
 * Draws a timed detonation pinned to a point on a celestial body, in one of two looks chosen once
 * at spawn. Inside an atmosphere it shows a lit fireball sphere, glow flares, a mushroom cloud
 * built from puffs, a shock front, heat haze and a wave light. In vacuum it shows a burst of
 * billboard flashes, rings, streaks and wisps. Spawn stores the anchor as latitude, longitude and
 * altitude, builds the materials and helper objects, and draws the first frame at once; LateUpdate
 * then advances age, re-anchors and redraws until the lifetime ends. Positions and colours come
 * from age, the camera and a seeded table of puff parameters, and a static counter shares the
 * scene's flat ambient colour among overlapping effects.
 */
using System;
using UnityEngine;

namespace ProjectSundial
{
    /// <summary>
    /// Lives on its own GameObject created by Spawn; destroying that object ends the effect and
    /// triggers cleanup in OnDestroy.
    /// </summary>
    public sealed class SundialDetonationEffect : MonoBehaviour
    {
        /// <summary>
        /// Searched in order for the vacuum burst; the first shader that exists and is supported is
        /// used, and if none qualifies the burst falls back to the general transparency shader.
        /// </summary>
        static readonly string[] AdditiveShaderNames =
        {
            "Legacy Shaders/Particles/Additive",
            "KSP/Particles/Additive",
            "Mobile/Particles/Additive"
        };

        /// <summary>
        /// Searched the same way for the smoke, glow, haze and shock-front material; if none is
        /// usable, InitializeVisuals skips every transparent visual and only the lights and
        /// fireball core remain.
        /// </summary>
        static readonly string[] ShaderNames =
        {
            "Sprites/Default",
            "Legacy Shaders/Particles/Alpha Blended",
            "KSP/Particles/Alpha Blended"
        };

        /// <summary>
        /// Puff counts per atmospheric layer. Each layer reads its own slice of distribution in
        /// this order, so changing one count shifts the slices of every later layer; FirePuffs
        /// includes the glow's main flare in slot 0.
        /// </summary>
        const int FirePuffs = 14;
        const int ColumnPuffs = 120;
        const int CapPuffs = 200;
        const int CrownPuffs = 110;
        const int UndersidePuffs = 110;
        const int DustPuffs = 30;
        /// <summary>
        /// Lifetime in seconds of an atmospheric effect; LateUpdate destroys the object once age
        /// reaches it.
        /// </summary>
        const float AtmosphereDuration = 100f;
        const float CloudLife = 80f;
        /// <summary>
        /// Cloud opacity starts dropping at this age and reaches zero 18 s later, at age 80.
        /// </summary>
        const float CloudFadeStart = 62f;
        /// <summary>
        /// Seconds over which the cap grows from its early size to full size, starting at age 7;
        /// also the timescale of the wave light's colour shift.
        /// </summary>
        const float CloudGrowthTime = 40f;
        /// <summary>
        /// Full cap radius as a multiple of its top height, e.g. a top of 11000 gives a radius of
        /// 13750.
        /// </summary>
        const float CapRadiusRatio = 1.25f;
        const float ShockRangeScale = 3f;
        /// <summary>
        /// Multiplies visualRadius to size the vacuum burst and the reach of the camera jolt.
        /// </summary>
        const float VacuumSizeScale = 0.7083333f;
        /// <summary>
        /// Upper bound on the cloud top's height above the anchor; Spawn lowers it for shallow
        /// remaining atmospheres.
        /// </summary>
        const float KerbinCloudTop = 11000f;
        /// <summary>
        /// Cap top and radius before growth begins at age 7; the top is still limited by
        /// cloudTopRise.
        /// </summary>
        const float EarlyCloudTop = 2800f;
        const float EarlyCapRadius = 1350f;
        const float FireballPeakTime = 5f;
        /// <summary>
        /// The fireball blends into the cap between these two ages; from CloudHandoffEnd on, the
        /// core and glow stop drawing.
        /// </summary>
        const float CloudHandoffStart = 6f;
        const float CloudHandoffEnd = 16f;
        const float VacuumDuration = 30f;
        /// <summary>
        /// Streaks use distribution slots 0 to 55 and wisps 56 to 69. One frame of
        /// RenderVacuumBurst issues at most 75 quads (five flashes and rings, 56 streaks, 14
        /// wisps), within the capacity of 76.
        /// </summary>
        const int VacuumStreaks = 56;
        const int VacuumWisps = 14;
        const int VacuumParticles = VacuumStreaks + VacuumWisps;
        const int BurstQuadCapacity = 3 + VacuumParticles + 3;
        const float VacuumRingTime = 9f;
        const float VacuumSecondRingTime = 11f;
        const float VacuumRingReach = 1.45f;
        /// <summary>
        /// Lifetime in seconds of a vacuum effect.
        /// </summary>
        const float VacuumLife = 42f;

        /// <summary>
        /// Cap dimensions at the current age in the anchor's local frame, where y is height above
        /// the anchor and Depth is the slab's thickness below Top.
        /// </summary>
        struct CloudCap
        {
            public float Top;
            public float Radius;
            public float Depth;

            /// <summary>
            /// Mid-height of the cap slab; the fireball moves toward this height during the
            /// handoff.
            /// </summary>
            public float CenterHeight
            {
                get { return Top - Depth * 0.5f; }
            }
        }

        /// <summary>
        /// The anchor is kept in body coordinates rather than world space so UpdateAnchor can
        /// rebuild the world pose every frame.
        /// </summary>
        CelestialBody body;
        double latitude;
        double longitude;
        double altitude;
        /// <summary>
        /// Set once in Spawn and never changed; it selects every branch between the atmospheric and
        /// vacuum looks.
        /// </summary>
        bool inAtmosphere;
        /// <summary>
        /// Seconds since spawn, advanced in LateUpdate; it is zero during the first RenderFrame.
        /// </summary>
        float age;
        float visualRadius;
        float fireballRadius;
        /// <summary>
        /// Final cloud top height above the anchor; it stays 0 for vacuum effects, which never
        /// build the cloud.
        /// </summary>
        float cloudTopRise;
        /// <summary>
        /// Full-screen overlay opacity, computed in RenderFrame and painted in OnGUI.
        /// </summary>
        float veilAlpha;
        Light waveLight;
        SundialHeatHaze haze;
        /// <summary>
        /// The colour this effect puts back: a copy of the shared sceneAmbient, not of whatever
        /// ambient was current when it started tinting.
        /// </summary>
        Color ambientBefore;
        /// <summary>
        /// True while this effect has counted itself into ambientTints, which keeps increments and
        /// decrements paired.
        /// </summary>
        bool ambientApplied;
        /// <summary>
        /// How many effects have their tint on the scene, and the colour the first of them found.
        /// </summary>
        static int ambientTints;
        /// <summary>
        /// Scene ambient captured when ambientTints went from 0 to 1.
        /// </summary>
        static Color sceneAmbient;
        Light flash;
        Transform fireballCore;
        Material fireballMaterial;
        Texture2D fireballTexture;
        Mesh fireballMesh;
        /// <summary>
        /// fireballSphere keeps the primitive's original vertices, and fireballVertices is the
        /// buffer rebuilt from them each frame, so the deformation never compounds. fireballMottle
        /// holds per-texel noise that AnimateFireballSurface maps through fireballGradient into
        /// fireballPixels.
        /// </summary>
        Vector3[] fireballSphere;
        Vector3[] fireballVertices;
        float[] fireballMottle;
        Color32[] fireballPixels;
        readonly Color32[] fireballGradient = new Color32[256];
        /// <summary>
        /// The last 1/12-second step at which the texture was recoloured; -1 forces a recolour on
        /// the first frame, which is also when the texture first gets its pixels.
        /// </summary>
        int fireballColorStep = -1;
        SundialCloudMesh cloud;
        SundialFireballGlow glow;
        Material glowMaterial;
        Texture2D glowTexture;
        /// <summary>
        /// Per-puff random parameters: x and z form a horizontal unit vector, and y and w are
        /// uniform in [0, 1).
        /// </summary>
        Vector4[] distribution;
        SundialShockFront shockFront;
        Material cloudMaterial;
        SundialBurstQuads burst;
        Material burstMaterial;
        Texture2D burstTexture;
        /// <summary>
        /// Vacuum only: the anchor's height above the terrain, or above sea level, used to place
        /// the ground glow.
        /// </summary>
        float groundDrop;
        /// <summary>
        /// Set when a vacuum blast sits above the surface of a body with an atmosphere, within four
        /// atmosphere depths.
        /// </summary>
        bool lightsAtmosphere;
        /// <summary>
        /// Makes JoltCamera run at most once per effect.
        /// </summary>
        bool shaken;

        internal static bool IsVacuum(CelestialBody body, double altitude)
        {
            // A null body counts as vacuum, and an altitude exactly at atmosphereDepth already
            // counts as outside the atmosphere.
            return body == null || !body.atmosphere || altitude >= body.atmosphereDepth;
        }

        /// <summary>
        /// Creates a new object carrying the effect, clamps the radii (visual at least 100,
        /// fireball at least 1), and renders the first frame before returning so the flash shows on
        /// the spawn frame. With a null body it returns null and creates nothing.
        /// </summary>
        internal static SundialDetonationEffect Spawn(Vector3 center, CelestialBody body, float visualRadius,
            float fireballRadius)
        {
            if (body == null)
            {
                return null;
            }
            var gameObject = new GameObject("Project Sundial detonation");
            var effect = gameObject.AddComponent<SundialDetonationEffect>();
            effect.body = body;
            effect.latitude = body.GetLatitude(center);
            effect.longitude = body.GetLongitude(center);
            effect.altitude = body.GetAltitude(center);
            effect.inAtmosphere = !IsVacuum(body, effect.altitude);
            effect.visualRadius = Mathf.Max(100f, visualRadius);
            effect.fireballRadius = Mathf.Max(1f, fireballRadius);
            if (effect.inAtmosphere)
            {
                // Takes 90% of the atmosphere remaining above the blast, capped at KerbinCloudTop;
                // e.g. depth 70000 at altitude 1000 gives min(11000, 62100) = 11000, while
                // altitude 60000 gives 9000.
                effect.cloudTopRise = (float)Math.Min(
                    KerbinCloudTop, 0.9 * (body.atmosphereDepth - effect.altitude));
            }
            else if (body.atmosphere && effect.altitude < 4.0 * body.atmosphereDepth)
            {
                // Terrain below sea level is treated as sea level, so over oceans groundDrop is
                // the altitude itself; a blast at or below the terrain gets 0 and no ground glow.
                var terrain = Math.Max(0.0, body.TerrainAltitude(effect.latitude, effect.longitude));
                effect.groundDrop = (float)Math.Max(0.0, effect.altitude - terrain);
                effect.lightsAtmosphere = effect.groundDrop > 0f;
            }
            // The transform must be placed before RenderFrame converts the camera into local
            // coordinates, and RenderFrame needs the visuals to exist.
            effect.UpdateAnchor();
            effect.InitializeVisuals();
            effect.RenderFrame();
            return effect;
        }

        void UpdateAnchor()
        {
            // Rebuilt from latitude, longitude and altitude so the effect stays on the same
            // surface point as the body moves or rotates. Local up is the outward surface normal,
            // which all the height calculations rely on.
            var worldPosition = body.GetWorldSurfacePosition(latitude, longitude, altitude);
            var normal = (Vector3)(worldPosition - body.position).normalized;
            transform.SetPositionAndRotation(
                worldPosition, Quaternion.FromToRotation(Vector3.up, normal));
        }

        void InitializeVisuals()
        {
            // The flash light is created in both modes and before the shader check, so it survives
            // even when no transparency shader is found; RenderFrame does nothing without it.
            flash = gameObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = new Color(1f, 0.94f, 0.8f);
            // The range follows visualRadius but never exceeds 12000.
            flash.range = Mathf.Min(12000f, visualRadius);
            flash.shadows = LightShadows.None;
            if (inAtmosphere)
            {
                // The core uses its own unlit shader chain, independent of the transparency shader
                // found below.
                InitializeFireballCore();
            }
            var shader = FindShader();
            if (shader == null)
            {
                Debug.LogWarning("[ProjectSundial] No usable transparency shader found; " +
                                 "smoke and shock fronts are unavailable.");
                return;
            }
            if (!inAtmosphere)
            {
                // Vacuum path: builds only the burst quads and a 70-entry distribution, then
                // returns, leaving glow, cloud, haze and shockFront null; the vacuum branch of
                // RenderFrame uses none of them.
                var burstShader = FindShader(AdditiveShaderNames) ?? shader;
                burstTexture = SundialBurstQuads.CreateAtlas();
                burstMaterial = new Material(burstShader) { mainTexture = burstTexture };
                burst = new SundialBurstQuads(transform, burstMaterial, BurstQuadCapacity);
                InitializeDistribution(VacuumParticles);
                return;
            }
            // The cloud, haze and shock front share one material with a plain white texture.
            cloudMaterial = new Material(shader) { mainTexture = Texture2D.whiteTexture };
            haze = new SundialHeatHaze(transform, cloudMaterial);
            var waveObject = new GameObject("Sundial shock wave light");
            waveObject.transform.SetParent(transform, false);
            waveLight = waveObject.AddComponent<Light>();
            waveLight.type = LightType.Point;
            waveLight.shadows = LightShadows.None;
            // Starts disabled; UpdateWaveLight enables it only while the shock front reports a
            // crest.
            waveLight.enabled = false;
            glowTexture = CreateGlowTexture();
            glowMaterial = new Material(shader) { mainTexture = glowTexture };
            glow = new SundialFireballGlow(transform, glowMaterial, FirePuffs);
            InitializeCloud();
            // The shock radius is measured from the body's centre, as planet radius plus blast
            // altitude, and its range is three times visualRadius.
            shockFront = new SundialShockFront(transform, cloudMaterial,
                body.Radius + altitude, visualRadius * ShockRangeScale);
        }

        void InitializeFireballCore()
        {
            // Explicit unlit fallback chain: optional textures and pixels so
            // KSP's reduced GPU profile cannot make the effect disappear.
            var shader = Shader.Find("Unlit/Texture");
            if (shader == null || !shader.isSupported)
            {
                shader = Shader.Find("KSP/Unlit");
            }
            if (shader == null || !shader.isSupported)
            {
                shader = Shader.Find("Unlit/Color");
            }
            if (shader == null || !shader.isSupported)
            {
                Debug.LogWarning("[ProjectSundial] No usable unlit shader found " +
                                 "for the fireball core.");
                return;
            }
            // Textured shaders get the mottled texture; colour-only shaders get a flat tint, which
            // AnimateFireballSurface later updates through _Color.
            fireballMaterial = new Material(shader);
            if (fireballMaterial.HasProperty("_MainTex"))
            {
                fireballTexture = CreateFireballTexture();
                fireballMaterial.SetTexture("_MainTex", fireballTexture);
            }
            else if (fireballMaterial.HasProperty("_Color"))
            {
                fireballMaterial.SetColor("_Color", new Color(1f, 0.93f, 0.68f));
            }
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "Luminous fireball";
            go.transform.SetParent(transform, false);
            // The primitive comes with a collider, which is disabled at once and then destroyed so
            // the ball has no physics presence even before the destruction takes effect.
            var collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                Destroy(collider);
            }
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = fireballMaterial;
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            fireballCore = go.transform;
            // Reading .mesh gives this renderer its own mesh instance, so rewriting vertices
            // leaves the shared sphere primitive untouched; OnDestroy destroys this instance.
            fireballMesh = go.GetComponent<MeshFilter>().mesh;
            fireballMesh.MarkDynamic();
            fireballSphere = fireballMesh.vertices;
            fireballVertices = new Vector3[fireballSphere.Length];
        }

        Texture2D CreateFireballTexture()
        {
            // Equirectangular layout: rows map polar angle 0..π and columns map longitude 0..2π.
            // Noise is sampled at the 3D point on the sphere, and the first and last columns share
            // a longitude, so neither the seam nor the poles show.
            const int width = 192;
            const int height = 96;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            // Only the mottle values are computed here; the texture gets its pixels on the first
            // AnimateFireballSurface call.
            fireballMottle = new float[width * height];
            fireballPixels = new Color32[width * height];
            const float scale = 3.9f;
            for (var row = 0; row < height; row++)
            {
                var latitude = Mathf.PI * row / (height - 1);
                var sin = Mathf.Sin(latitude);
                var cos = Mathf.Cos(latitude);
                for (var column = 0; column < width; column++)
                {
                    var longitude = 2f * Mathf.PI * column / (width - 1);
                    var x = sin * Mathf.Cos(longitude);
                    var y = sin * Mathf.Sin(longitude);
                    var coarse = Mathf.PerlinNoise(5f + scale * (x + 0.4f * cos),
                        5f + scale * y);
                    var fine = Mathf.PerlinNoise(13f + 16f * y,
                        13f + 16f * (cos + 0.3f * x));
                    // Ridged term: 1 at coarse = 0.5, falling to 0 at 0 or 1, then cubed so only
                    // narrow ridges stay bright; e.g. coarse 0.6 gives 0.8³ = 0.512.
                    var wisp = 1f - Mathf.Abs(2f * coarse - 1f);
                    wisp = wisp * wisp * wisp;
                    fireballMottle[row * width + column] = Mathf.Clamp01(
                        0.45f * coarse + 0.20f * fine + 0.45f * wisp);
                }
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        void AnimateFireballSurface(float cooling, float handoff)
        {
            // Each vertex is scaled along its own direction from the centre. The original
            // positions are reused every frame, so the wobble does not accumulate.
            for (var index = 0; index < fireballSphere.Length; index++)
            {
                var vertex = fireballSphere[index];
                var scale = FireballSurfaceScale(vertex, age, handoff);
                fireballVertices[index] = vertex * scale;
            }
            fireballMesh.vertices = fireballVertices;
            fireballMesh.RecalculateBounds();
            // Recolouring costs a full texture upload, so it happens at most once per 1/12 s step,
            // while the geometry still animates every frame.
            var step = Mathf.FloorToInt(age * 12f);
            if (step == fireballColorStep)
            {
                return;
            }
            fireballColorStep = step;
            // Never fade to transparent, which would read as the blast ending.
            var hot = Color.Lerp(new Color(1f, 0.78f, 0.4f),
                new Color(0.93f, 0.5f, 0.16f), cooling);
            var core = Color.Lerp(new Color(1f, 0.99f, 0.93f),
                new Color(1f, 0.88f, 0.55f), cooling);
            if (fireballTexture == null)
            {
                if (fireballMaterial.HasProperty("_Color"))
                {
                    fireballMaterial.SetColor("_Color", core);
                }
                return;
            }
            for (var level = 0; level < fireballGradient.Length; level++)
            {
                fireballGradient[level] = Color.Lerp(
                    hot, core, level / 255f);
            }
            // A mottle of 0.48 maps to the constant level, and cooling lowers that level while
            // widening the contrast. E.g. cooling 0 and mottle 0.48 give 0.88, which is gradient
            // entry 224, near the core colour; cooling 1 and mottle 0.2 give about −0.02, clamped
            // to 0, the hot edge colour.
            var constant = Mathf.Lerp(0.88f, 0.38f, cooling);
            var amount = Mathf.Lerp(0.75f, 1.44f, cooling);
            for (var index = 0; index < fireballPixels.Length; index++)
            {
                var level = Mathf.Clamp01(constant + (fireballMottle[index] - 0.48f) * amount);
                // Adding 0.5 rounds to the nearest of the 256 entries, and the clamp keeps the
                // index within 0..255.
                fireballPixels[index] = fireballGradient[(int)(level * 255f + 0.5f)];
            }
            fireballTexture.SetPixels32(fireballPixels);
            fireballTexture.Apply(false, false);
        }

        /// <summary>
        /// Two interfering wave patterns in vertex position and time make the surface boil. The
        /// amplitude ramps in over the first 2 s and drops by 31% at full handoff, so the scale
        /// stays within 1 ± 0.133.
        /// </summary>
        static float FireballSurfaceScale(Vector3 vertex, float time, float handoff)
        {
            var phase = time * 1.35f + vertex.y * 4f;
            var wave = Mathf.Sin(vertex.x * 13f + vertex.z * 7f - phase) *
                Mathf.Cos(vertex.y * 11f - vertex.z * 9f + phase * 0.83f);
            var ripple = Mathf.Sin(vertex.x * 29f - vertex.y * 24f +
                vertex.z * 17f + phase * 1.22f);
            var amplitude = Mathf.Clamp01(time / 2f) *
                (1f - handoff * 0.31f);
            return 1f + (0.095f * wave + 0.038f * ripple) * amplitude;
        }

        float FireballCooling()
        {
            // Stays 0 until age 2.5 and eases to 1 at age 16, which coincides with
            // CloudHandoffEnd.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 2.5f) / 13.5f));
        }

        // The active dome stays pinned to the blast gap above the ground
        // until the cap has swallowed it; rising earlier looked like a
        // balloon rather than the fireball turning into smoke.
        float FireballCenterHeight(float radius, float capCenter, float handoff)
        {
            // rise goes from 0.06 at ignition to 0.30 at FireballPeakTime, so the centre sits 6%
            // to 30% of the current radius above the anchor, then moves to the cap's centre as
            // handoff goes from 0 to 1.
            var rise = Mathf.SmoothStep(
                0.06f, 0.30f, Mathf.Clamp01(age / FireballPeakTime));
            return Mathf.Lerp(radius * rise, capCenter, handoff);
        }

        void RenderFireballCore()
        {
            // Once the core is deactivated at CloudHandoffEnd it is never reactivated, so every
            // later frame returns here.
            if (fireballCore == null || !fireballCore.gameObject.activeSelf)
            {
                return;
            }
            if (age >= CloudHandoffEnd)
            {
                // Reaching zero avoids a pointless shader upload every frame.
                fireballCore.gameObject.SetActive(false);
                return;
            }
            var radius = FireballVisualRadius();
            var handoff = FireballToCloudBlend();
            var cap = GetCloudCap();
            var height = FireballCenterHeight(radius, cap.CenterHeight, handoff);
            // Book: the ball finishes expanding about 5-6 s after ignition,
            // hovers on the updraft, then cools into the cap over ~10 s.
            var scale = Mathf.SmoothStep(1f, 0f, Mathf.Clamp01((age - 12f) / 4f));
            // The sphere flattens from a 1.8r ball into a wide disc matching the cap (1.4 by 0.54
            // of the cap radius), while the 12–16 s scale term shrinks it to nothing.
            var visibleWidth = Mathf.Lerp(1.8f * radius, 1.4f * cap.Radius, handoff) * scale;
            var visibleHeight = Mathf.Lerp(1.8f * radius, 0.54f * cap.Radius, handoff) * scale;
            fireballCore.localPosition = Vector3.up * height;
            fireballCore.localScale = new Vector3(visibleWidth, visibleHeight, visibleWidth);
            AnimateFireballSurface(FireballCooling(), handoff);
        }

        float FireballToCloudBlend()
        {
            // Stays 0 before age 6 and eases to 1 at age 16.
            return Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((age - CloudHandoffStart) /
                    (CloudHandoffEnd - CloudHandoffStart)));
        }

        CloudCap GetCloudCap()
        {
            // Cap formation is compressed to the book's main-phase timing.
            var growth = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((age - 7f) / CloudGrowthTime));
            // Before age 7 the cap keeps its early size, and by age 47 it is full size. E.g. with
            // cloudTopRise 11000: early it has top 2800, radius 1350, depth 742.5 and centre
            // 2428.75; at full growth it has top 11000, radius 13750, depth 5500 and centre 8250.
            var top = Mathf.Lerp(
                Mathf.Min(EarlyCloudTop, cloudTopRise), cloudTopRise, growth);
            // The radius never exceeds CapRadiusRatio times the current top, so a low cloudTopRise
            // cannot get a cap wider than its height allows.
            var radius = Mathf.Min(
                Mathf.Lerp(EarlyCapRadius, cloudTopRise * CapRadiusRatio, growth),
                top * CapRadiusRatio);
            // Limiting depth to half the top keeps the cap's underside at least halfway up the
            // cloud.
            var depth = Mathf.Min(radius * 0.55f, top * 0.5f);
            return new CloudCap { Top = top, Radius = radius, Depth = depth };
        }

        float FireballVisualRadius()
        {
            var start = inAtmosphere ? fireballRadius : fireballRadius * 0.11f;
            var duration = inAtmosphere ? FireballPeakTime : 2.5f;
            // Ease-out: growth is fast and slows near the peak, starting from 1.5% of the full
            // radius; e.g. halfway through, progress = 1 − 0.5^2.4 ≈ 0.81.
            var progress = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / duration), 2.4f);
            return Mathf.Lerp(start * 0.015f, start, progress);
        }

        static Shader FindShader()
        {
            return FindShader(ShaderNames);
        }

        /// <summary>
        /// Returns the first listed shader that exists and is supported, or null when none is.
        /// </summary>
        static Shader FindShader(string[] names)
        {
            foreach (var name in names)
            {
                var shader = Shader.Find(name);
                if (shader != null && shader.isSupported)
                {
                    return shader;
                }
            }
            return null;
        }

        void InitializeCloud()
        {
            // 584 slots in all. The glow takes the first FirePuffs, and the cloud mesh gets the
            // remaining 570, which is exactly what RenderAtmosphericCloud writes when every layer
            // is visible.
            const int total = FirePuffs + ColumnPuffs + CapPuffs +
                CrownPuffs + UndersidePuffs + DustPuffs;
            cloud = new SundialCloudMesh(transform, cloudMaterial, total - FirePuffs);
            InitializeDistribution(total);
        }

        void InitializeDistribution(int capacity)
        {
            distribution = new Vector4[capacity];
            // The seed is fixed, so every effect gets the same puff layout.
            var random = new System.Random(1954);
            for (var index = 0; index < capacity; index++)
            {
                var angle = (float)random.NextDouble() * 2f * Mathf.PI;
                distribution[index] = new Vector4(Mathf.Cos(angle),
                    (float)random.NextDouble(), Mathf.Sin(angle),
                    (float)random.NextDouble());
            }
        }

        static Texture2D CreateGlowTexture()
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Pixel centres in 0..1; distance is 0 at the centre and 1 at the edge of the
                    // inscribed circle.
                    var u = (x + 0.5f) / size;
                    var v = (y + 0.5f) / size;
                    var distance = 2f * Vector2.Distance(
                        new Vector2(u, v), new Vector2(0.5f, 0.5f));
                    var noise = 0.58f * Mathf.PerlinNoise(9f * u, 9f * v) +
                        0.42f * Mathf.PerlinNoise(21f * u + 5f, 21f * v);
                    // Alpha is zero outside the circle, ramps up over the outer ~31% of the radius
                    // (1/3.2), and is modulated by noise so the disc looks fluffy.
                    var alpha = Mathf.Clamp01((1f - distance) * 3.2f) *
                        Mathf.Lerp(0.35f, 0.94f, 1f - distance) *
                        (0.35f + 0.65f * noise);
                    var gray = (byte)Mathf.Lerp(151f, 255f, noise);
                    pixels[y * size + x] = new Color32(
                        gray, gray, gray, (byte)(255f * alpha));
                }
            }
            texture.SetPixels32(pixels);
            texture.wrapMode = TextureWrapMode.Clamp;
            // Passing true for makeNoLongerReadable drops the CPU copy, since these pixels never
            // change after this.
            texture.Apply(false, true);
            return texture;
        }

        void LateUpdate()
        {
            // Lifetime is checked before drawing, so the frame that passes the lifetime draws
            // nothing and OnDestroy then cleans up.
            age += Time.deltaTime;
            var duration = inAtmosphere ? AtmosphereDuration : VacuumLife;
            if (body == null || age >= duration)
            {
                Destroy(gameObject);
                return;
            }
            UpdateAnchor();
            RenderFrame();
        }

        void RenderFrame()
        {
            // Without the flash light nothing else is drawn.
            if (flash == null)
            {
                return;
            }
            // Quadratic fade: e.g. in atmosphere at age 0.7 the fade is 0.5 and the intensity 9 ·
            // 0.25 = 2.25. It is zero from 1.4 s on, or from 0.9 s in vacuum.
            var flashFade = 1f - Mathf.Clamp01(age / (inAtmosphere ? 1.4f : 0.9f));
            flash.intensity = (inAtmosphere ? 9f : 14f) * flashFade * flashFade;
            flash.enabled = flashFade > 0f;
            RenderFireballCore();
            UpdateAmbientFlash();
            // Prefers the flight camera. With no camera at all, the eye is placed visualRadius
            // behind the anchor and the camera axes fall back to local right and up.
            var camera = FlightCamera.fetch != null
                ? FlightCamera.fetch.mainCamera
                : Camera.main;
            var eye = camera != null
                ? transform.InverseTransformPoint(camera.transform.position)
                : Vector3.back * visualRadius;
            var manager = CameraManager.Instance;
            // flightView gates the screen veil, the shock front's camera-dependent drawing and the
            // jolt.
            bool flightView = camera != null && manager != null &&
                manager.currentCameraMode == CameraManager.CameraMode.Flight;
            UpdateFlashVeil(eye, flightView);
            var right = camera != null
                ? transform.InverseTransformDirection(camera.transform.right)
                : Vector3.right;
            var up = camera != null
                ? transform.InverseTransformDirection(camera.transform.up)
                : Vector3.up;
            if (!inAtmosphere)
            {
                if (burst != null)
                {
                    RenderVacuumBurst(eye, right, up);
                }
                // The jolt fires on the first frame seen in flight view, whatever the age.
                if (flightView && !shaken)
                {
                    JoltCamera(eye);
                }
                return;
            }
            // A null glow means the transparent visuals were never built because no shader was
            // found.
            if (glow == null)
            {
                return;
            }
            glow.Draw(RenderFireball(), eye, right, up);
            // Cloud slots start at 0 because the cloud mesh has its own buffer, separate from the
            // glow's.
            cloud.Draw(RenderAtmosphericCloud(0), eye, LocalSunDirection());
            shockFront.Draw(age, eye, flightView);
            UpdateHaze(eye);
            UpdateWaveLight(eye);
        }

        void UpdateHaze(Vector3 eye)
        {
            if (haze == null)
            {
                return;
            }
            // Zero strength switches the haze off once the core is gone or was never created.
            if (fireballCore == null || !fireballCore.gameObject.activeSelf)
            {
                haze.Draw(Vector3.zero, 0f, 0f, eye, age);
                return;
            }
            // Strength rises over 0.3–1.8 s and fades over 4–13 s, peaking at 0.34.
            var rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.3f) / 1.5f));
            var fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 4f) / 9f));
            var strength = 0.34f * rise * fade;
            // Distinct and hot but never white: the ball's own surface and
            // luminous halo stay the visually brightest features.
            haze.Draw(fireballCore.localPosition, fireballCore.localScale.x * 0.5f * 1.22f,
                strength, eye, age);
        }

        void UpdateWaveLight(Vector3 eye)
        {
            if (waveLight == null || shockFront == null)
            {
                return;
            }
            Vector3 position;
            float radius;
            float strength;
            if (!shockFront.TryGetCrest(eye, out position, out radius, out strength))
            {
                waveLight.enabled = false;
                return;
            }
            waveLight.transform.localPosition = position;
            // The range is 2.8 times the crest radius but at least 1500, and the intensity follows
            // the crest strength up to 2.4.
            waveLight.range = Mathf.Max(1500f, radius * 2.8f);
            waveLight.intensity = 2.4f * strength;
            // Warm crown, reverting to the cap's neutral grey as it fades.
            waveLight.color = Color.Lerp(new Color(1f, 0.74f, 0.46f),
                new Color(1f, 0.9f, 0.78f),
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / CloudGrowthTime)));
            waveLight.enabled = true;
        }

        float SkyPulse()
        {
            var scale = inAtmosphere ? 3.6f : 2.2f;
            // Rises to 1 in 0.08 s, holds until 0.15 s, then eases to 0 over 3.6 s in atmosphere
            // or 2.2 s in vacuum; e.g. it is zero from age 3.75 in atmosphere.
            var rise = Mathf.Clamp01(age / 0.08f);
            var fall = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.15f) / scale));
            return rise * fall;
        }

        void UpdateAmbientFlash()
        {
            // Flat ambient only; skybox and trilight ambient are left alone.
            var pulse = SkyPulse();
            // Below 1% the tint is dropped. This also runs at age 0, when the pulse is 0, and
            // RestoreAmbient then returns early because nothing was applied.
            if (pulse <= 0.01f)
            {
                RestoreAmbient();
                return;
            }
            // Non-flat ambient modes are neither tinted nor counted, so RestoreAmbient later has
            // nothing to undo.
            if (RenderSettings.ambientMode != UnityEngine.Rendering.AmbientMode.Flat)
            {
                return;
            }
            // The scene's own colour is captured only on the first tinted frame of the first effect
            // to tint. Capturing again while tinted, by this effect or a chained one, would take the
            // tint as the new baseline, and it would compound and never be restored.
            if (!ambientApplied)
            {
                if (ambientTints++ == 0) sceneAmbient = RenderSettings.ambientLight;
                ambientBefore = sceneAmbient;
            }
            // Vacuum: hard blue-white; atmosphere: warm amber-white.
            var target = inAtmosphere
                ? new Color(1f, 0.9f, 0.72f)
                : new Color(0.8f, 0.88f, 1f);
            // At peak pulse the blend reaches 50% toward the target, measured from the shared
            // scene colour so overlapping effects do not compound.
            RenderSettings.ambientLight = Color.Lerp(ambientBefore, target, 0.5f * pulse);
            ambientApplied = true;
        }

        void RestoreAmbient()
        {
            if (!ambientApplied)
            {
                return;
            }
            // The flag is cleared before the decrement so a second call cannot count down twice.
            ambientApplied = false;
            // Only the last tint to go puts the scene's colour back.
            if (--ambientTints == 0) RenderSettings.ambientLight = ambientBefore;
        }

        void JoltCamera(Vector3 eye)
        {
            shaken = true;
            // Size-scaled and range-falloff amplitude.
            var distance = eye.magnitude;
            var reach = visualRadius * VacuumSizeScale * 3f;
            // Full strength at the anchor, easing to none at three times the burst scale; e.g.
            // visualRadius 1200 gives a reach of 2550, and a viewer at 1275 gets falloff 0.5 and
            // amplitude 0.275.
            var falloff = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distance / reach));
            SundialShockShake.Play(0.55f * falloff, 0.7f, 1.2f);
        }

        // The burst's own direction toward the local sun. Falls back to a
        // fixed diagonal before the Sun exists.
        Vector3 LocalSunDirection()
        {
            var fallback = new Vector3(0.6f, 0.65f, 0.3f).normalized;
            if (FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0 ||
                FlightGlobals.Bodies[0] == null)
            {
                return fallback;
            }
            // Bodies[0] is taken as the Sun. A near-zero vector cannot be normalised, so it takes
            // the fallback.
            var direction = FlightGlobals.Bodies[0].position - (Vector3d)transform.position;
            if (direction.sqrMagnitude < 1.0)
            {
                return fallback;
            }
            // Converted into the anchor's local frame, where the cloud mesh does its shading.
            return transform.InverseTransformDirection(direction.normalized).normalized;
        }

        void UpdateFlashVeil(Vector3 eye, bool flightView)
        {
            if (!flightView)
            {
                veilAlpha = 0f;
                return;
            }
            // Room scale, sky-saturation veil, and a fast exposure dip:
            // vacuum veils read light-blue/white with no amber; the
            // atmospheric blast keeps a plain warm overlay.
            var range = Mathf.Max(1000f, fireballRadius * 1.5f);
            // Full strength near the anchor, falling to none beyond max(1000, 1.5 ×
            // fireballRadius).
            var range01 = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(eye.magnitude / range));
            var riseTime = inAtmosphere ? 0.08f : 0.04f;
            var fadeTime = inAtmosphere ? 1.6f : 0.50f;
            var pulse = Mathf.Clamp01(age / riseTime) *
                (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.15f) / fadeTime)));
            var flashAlpha = (inAtmosphere ? 0.9f : 0.8f) * range01 * pulse;
            var skyAlpha = (inAtmosphere ? 0.22f : 0.10f) * SkyPulse();
            // Takes the stronger of the close-range flash and the sky pulse. The sky term ignores
            // distance, so distant viewers still see a faint veil.
            veilAlpha = Mathf.Max(flashAlpha, skyAlpha);
        }

        void OnGUI()
        {
            // Drawn only on Repaint, since OnGUI also runs for layout and input events; very low
            // alpha skips the draw.
            if (veilAlpha <= 0.01f || Event.current.type != EventType.Repaint)
            {
                return;
            }
            var previous = GUI.color;
            // The low depth value puts this overlay above other GUI. The previous colour is
            // restored so later GUI is unaffected.
            GUI.depth = -1000;
            GUI.color = inAtmosphere
                ? new Color(1f, 0.97f, 0.88f, veilAlpha)
                : new Color(0.88f, 0.93f, 1f, veilAlpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previous;
        }

        // Uniformly distributed even in U (no polar clustering).
        static Vector3 SphereDirection(Vector4 puff)
        {
            // y is mapped to a uniform height in [-1, 1), and x, z are scaled by the ring radius
            // at that height; uniform height on a sphere gives uniform area. E.g. y = 0.5 gives
            // the equatorial direction (x, 0, z).
            var z = 2f * puff.y - 1f;
            var ring = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(puff.x * ring, z, puff.z * ring);
        }

        void RenderVacuumBurst(Vector3 eye, Vector3 right, Vector3 up)
        {
            var distance = Mathf.Max(1f, eye.magnitude);
            var scale = visualRadius * VacuumSizeScale;
            // Close viewers must not inflate the artificial flash.
            var flashSize = Mathf.Max(scale * 0.55f,
                Mathf.Min(distance * 0.075f, scale * 6f));
            // Every quad of the frame is issued between Begin and End, and the total must stay
            // within BurstQuadCapacity.
            burst.Begin();
            if (lightsAtmosphere)
            {
                // Gradient between a blue-white glow at the ground and a
                // purple tint.
                var groundPulse = Mathf.Clamp01(age / 0.25f) *
                    (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.5f) / 8f)));
                var groundColor = Color.Lerp(
                    new Color(0.6f, 0.76f, 1f), new Color(0.78f, 0.62f, 1f),
                    Mathf.Clamp01(age / 5f));
                groundColor.a = 0.38f * groundPulse;
                burst.Flat(Vector3.down * groundDrop, flashSize * 3.2f,
                    SundialBurstQuads.GlowRegion, groundColor);
            }
            var flashTime = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 2.8f));
            var burstColor = Color.Lerp(new Color(0.8f, 0.9f, 1f),
                new Color(0.72f, 0.6f, 1f), Mathf.Clamp01(age / 9f));
            // Alpha ramps in over 0.05 s, so the frame at age 0 starts transparent.
            burstColor.a = 0.55f * flashTime * Mathf.Clamp01(age / 0.05f);
            burst.Billboard(Vector3.zero, flashSize * (0.9f + 0.9f * Mathf.Clamp01(age / 2.5f)),
                SundialBurstQuads.GlowRegion, burstColor, right, up);
            // The brief, near-white instantaneous flash laid over it.
            var peak = Mathf.Clamp01(age / 1.5f);
            var peakColor = Color.Lerp(Color.white, new Color(1f, 0.9f, 0.72f), peak);
            // Squared decay to zero at 1.5 s, while the size shrinks toward half but never below
            // 60.
            peakColor.a = (1f - peak) * (1f - peak) * Mathf.Clamp01(age / 0.03f);
            burst.Billboard(Vector3.zero,
                Mathf.Max(60f, flashSize * 0.55f * (1f - 0.5f * peak)),
                SundialBurstQuads.GlowRegion, peakColor, right, up);
            // One shallow ring, not a comic energy shell.
            var ringPhase = Mathf.Clamp01(age / VacuumRingTime);
            // Eases out to 1.45 × flashSize over 9 s. Rings under 1 unit are skipped, so the first
            // frame draws none.
            var ringRadius = flashSize * VacuumRingReach *
                (1f - Mathf.Pow(1f - ringPhase, 2.4f));
            var ringColor = Color.Lerp(new Color(0.78f, 0.88f, 1f),
                new Color(0.8f, 0.58f, 1f), Mathf.Clamp01(age / 14f));
            ringColor.a = 0.95f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 2f) / VacuumDuration))) *
                Mathf.Clamp01(age / 0.05f);
            if (ringRadius > 1f)
            {
                burst.Billboard(Vector3.zero, ringRadius / 0.9f,
                    SundialBurstQuads.RingRegion, ringColor, right, up);
            }
            // One faint second ring so the air seems to flex twice.
            var ringTime = age - 0.4f;
            if (ringTime > 0f)
            {
                var phase = Mathf.Clamp01(ringTime / VacuumSecondRingTime);
                var radius = flashSize * VacuumRingReach * 0.78f *
                    (1f - Mathf.Pow(1f - phase, 2.4f));
                var color = new Color(0.82f, 0.62f, 1f);
                color.a = 0.45f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ringTime - 1f) / 26f)));
                if (radius > 1f)
                {
                    burst.Billboard(Vector3.zero, radius / 0.9f,
                        SundialBurstQuads.RingRegion, color, right, up);
                }
            }
            // The width has a distance-based floor, so far viewers still see streaks at least
            // about 0.12% of the view distance wide.
            var streakWidth = Mathf.Max(flashSize * 0.012f,
                distance * 0.0012f);
            for (var index = 0; index < VacuumStreaks; index++)
            {
                var particle = distribution[index];
                // Each streak takes its own reach (35–95% of flashSize) and timing from its
                // distribution entry. The front eases out over 12–18 s, and colorClock runs from
                // hot white through orange to dark red over 10–14 s.
                var reach = flashSize * (0.35f + 0.6f * particle.w);
                var colorClock = Mathf.Clamp01(age / (10f + 4f * particle.y));
                var front = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / (12f + 6f * particle.y)), 2.4f);
                var head = reach * front;
                if (head < 1f)
                {
                    continue;
                }
                // Tail length shrinks as the front slows, from up to 28% of reach down to 4% at
                // rest.
                var length = reach * (0.04f + 0.24f * Mathf.Sqrt(1f - front));
                var direction = SphereDirection(particle);
                var tip = direction * head;
                var tail = direction * Mathf.Max(0f, head - length);
                var streakColor = Color.Lerp(new Color(1f, 0.97f, 0.88f),
                    new Color(1f, 0.55f, 0.18f), Mathf.Clamp01(colorClock * 2f));
                streakColor = Color.Lerp(streakColor,
                    new Color(0.55f, 0.14f, 0.08f),
                    Mathf.Clamp01(colorClock * 2f - 1f));
                // Fades as colorClock goes from 0.55 to 1, and ramps in over the first 0.08 s.
                streakColor.a = 0.9f * (1f - Mathf.SmoothStep(0f, 1f, (colorClock - 0.55f) / 0.45f)) *
                    Mathf.Clamp01(age / 0.08f);
                burst.Streak(tail, tip,
                    streakWidth * (0.7f + 0.6f * particle.y), eye, streakColor);
            }
            // Wisps fade in over 0.3–1.8 s and fade out from 6 s over 24 s.
            var wispPhase = Mathf.Clamp01((age - 0.3f) / 1.5f) *
                (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 6f) / 24f)));
            for (var index = 0; index < VacuumWisps; index++)
            {
                var particle = distribution[VacuumStreaks + index];
                var progress = 1f - Mathf.Pow(
                    1f - Mathf.Clamp01(age / VacuumDuration), 2f);
                var position = SphereDirection(particle) * (flashSize * 0.24f *
                    (0.3f + 0.7f * particle.w) * progress);
                var color = Color.Lerp(new Color(1f, 0.62f, 0.3f),
                    new Color(0.55f, 0.28f, 0.22f), Mathf.Clamp01(age / 9f));
                color.a = 0.13f * wispPhase;
                burst.Billboard(position,
                    flashSize * (0.1f + 0.08f * particle.y) * (0.6f + 0.8f * progress),
                    SundialBurstQuads.GlowRegion, color, right, up);
            }
            burst.End();
        }

        int RenderFireball()
        {
            // Past CloudHandoffEnd the glow gets zero flares.
            if (age >= CloudHandoffEnd)
            {
                return 0;
            }
            var growthTime = inAtmosphere ? FireballPeakTime : 2.5f;
            var radius = FireballVisualRadius();
            var color01 = Mathf.Clamp01((age - growthTime * 0.55f) /
                (CloudHandoffEnd - growthTime * 0.55f));
            var fade = 1f - Mathf.Clamp01((age - growthTime) / (CloudHandoffEnd - growthTime));
            var center = Vector3.zero;
            var width = radius;
            var height = radius;
            // In the atmosphere the centre, colour and fade follow the same handoff and cooling
            // clocks as the core, so the glow stays aligned with the sphere.
            if (inAtmosphere)
            {
                var handoff = FireballToCloudBlend();
                var cloudCap = GetCloudCap();
                center = Vector3.up *
                    FireballCenterHeight(radius, cloudCap.CenterHeight, handoff);
                // One cooling clock owns both this colour and the gradient
                // in AnimateFireballSurface.
                color01 = FireballCooling();
                width = Mathf.Lerp(radius, cloudCap.Radius * 0.93f, handoff);
                height = Mathf.Lerp(radius, cloudCap.Radius * 0.36f, handoff);
                fade = 1f - handoff;
            }
            var color = Color.Lerp(new Color(1f, 0.92f, 0.69f),
                new Color(0.95f, 0.6f, 0.28f), color01);
            color.a = fade * 0.92f;
            // Slot 0 is one large flare whose diameter matches the ellipse's area; e.g. width 400
            // and height 100 give 2·√40000 = 400.
            glow.SetFlare(0, center, 2f * Mathf.Sqrt(width * height), color, 0f);
            var particleColor = Color.Lerp(new Color(1f, 0.99f, 0.91f),
                new Color(0.95f, 0.66f, 0.34f), color01);
            particleColor.a = fade;
            // Slots 1 to 13 orbit the centre at per-puff speeds. The offset rotates each puff's
            // horizontal unit vector by angle and scales it by half times a breathing factor of
            // ±16%.
            for (var index = 1; index < FirePuffs; index++)
            {
                var unit = distribution[index];
                var half = width * unit.w * 0.53f;
                var angle = age * (0.37f + 0.14f * unit.w);
                var sin = Mathf.Sin(angle);
                var cos = Mathf.Cos(angle);
                var breath = 1f + 0.16f * Mathf.Sin(
                    age * 1.15f + unit.y * Mathf.PI * 2f);
                var offset = new Vector3(
                    (unit.x * cos - unit.z * sin) * half * breath,
                    (unit.y - 0.5f) * height * 0.6f,
                    (unit.x * sin + unit.z * cos) * half * breath);
                glow.SetFlare(index, center + offset, height * (0.36f + 0.35f * unit.y),
                    particleColor, unit.w * 360f);
            }
            return FirePuffs;
        }

        int RenderAtmosphericCloud(int count)
        {
            // response rises between ages 8 and 18 and falls to 0 between 62 and 80; at 0 nothing
            // is written and the incoming count is returned.
            var response = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((age - 8f) / 10f)) *
                (1f - Mathf.Clamp01((age - CloudFadeStart) / 18f));
            if (response <= 0f)
            {
                return count;
            }
            var cap = GetCloudCap();
            var top = cap.Top;
            var radius = cap.Radius;
            var depth = cap.Depth;
            var crownTop = top - depth;
            // seconds starts counting at age 5 and drives every swirl and scroll phase below.
            var seconds = Mathf.Max(0f, age - 5f);
            // Dust fades between ages 20 and 40. handoffReveal grows from 16 to 44 s, flattening
            // the cap and widening the crown.
            var riseVisibility = response * (1f - Mathf.Clamp01((age - 20f) / 20f));
            var handoffReveal = Mathf.SmoothStep(
                0f, 1f, Mathf.Clamp01((age - CloudHandoffEnd) / 28f));
            // The glow term dims from 1 to 0.55 between ages 10 and 60.
            var lightness = Mathf.Lerp(1f, 0.55f, Mathf.Clamp01((age - 10f) / 50f));
            var dirty = new Color(0.62f, 0.4f, 0.3f);
            var mid = new Color(0.8f, 0.62f, 0.5f);
            var bright = new Color(1f, 0.98f, 0.94f);
            var sunlit = new Color(1f, 0.86f, 0.68f);
            for (var index = 0; index < ColumnPuffs; index++)
            {
                var unit = distribution[FirePuffs + index];
                // (index + 0.5) / ColumnPuffs spreads the column puffs evenly over 0..1 of the
                // column height, and the time term then scrolls them upward, wrapping back to the
                // base.
                var height01 = Mathf.Repeat((index + 0.5f) / ColumnPuffs + seconds *
                    (0.02f + 0.01f * unit.w), 1f);
                var swirl = Mathf.Atan2(unit.z, unit.x) + height01 * 1.6f + seconds * 0.1f;
                // (1 - height01)^4 widens the base and height01^6 the top. ratio is about 0.30 at
                // the base, 0.16 halfway and 0.22 at the top.
                var basis = (1f - height01) * (1f - height01);
                basis *= basis;
                var outer = height01 * height01 * height01;
                outer *= outer;
                var ratio = 0.15f + 0.15f * basis + 0.07f * outer;
                var horizontal = radius * ratio * Mathf.Sqrt(unit.w);
                var waveRadius = radius * 0.03f * height01 *
                    (Mathf.Sin(height01 * 8f - seconds * 0.3f) + 1f);
                // Column puffs rise from the anchor to just above the crown's underside (crownTop
                // plus 12% of depth), with a height-dependent sideways wave.
                var position = new Vector3(
                    Mathf.Cos(swirl) * horizontal + waveRadius,
                    (crownTop + depth * 0.12f) * height01,
                    Mathf.Sin(swirl) * horizontal);
                var color = Color.Lerp(dirty, mid, height01 * 0.4f);
                color.a = response * (0.8f + 0.15f * Mathf.Sin(height01 * Mathf.PI));
                var size = radius * (0.17f + 0.11f * unit.y + 0.08f * basis);
                WritePuff(count++, position, size, color,
                    unit.w * 360f + seconds * 8f,
                    lightness * (0.3f + 0.55f * unit.y), 0f);
            }
            for (var index = 0; index < CapPuffs; index++)
            {
                var unit = distribution[FirePuffs + ColumnPuffs + index];
                // Cap puffs sit on a rolling torus: elevation carries each puff around the
                // cross-section over time, across moves it in and out, and radialShell moves it up
                // and down.
                var angle = Mathf.Atan2(unit.z, unit.x) + seconds * (0.02f + 0.02f * unit.y);
                var elevation = unit.y * 2f * Mathf.PI - seconds * (0.22f + 0.08f * unit.w);
                var lobe = 0.92f + 0.08f * Mathf.Sin(angle * 5f + seconds * 0.15f);
                var across = Mathf.Cos(elevation);
                var radialShell = Mathf.Sin(elevation);
                var normalEllipsoid = 0.55f + 0.45f * unit.w;
                var normalHeight = 0.7f + 0.28f * across * normalEllipsoid;
                var centered = Mathf.Clamp01((normalHeight - 0.42f) / 0.56f);
                var horizontal = radius * lobe * normalHeight;
                // compression pulls the outer puffs downward as handoffReveal grows.
                var compression = 0.12f * handoffReveal * centered * centered;
                var capHeight = depth * (0.24f + 0.3f * unit.w);
                // Keep every bulge below the top of the cap.
                var center = crownTop + depth *
                    (0.5f + 0.4f * radialShell * (0.6f + 0.4f * unit.w) - compression);
                center = Mathf.Min(center, top - capHeight * 0.5f);
                var position = new Vector3(
                    Mathf.Cos(angle) * horizontal, center,
                    Mathf.Sin(angle) * horizontal);
                var color = bright;
                color.a = response * (0.82f + 0.15f * unit.w);
                // lit stays 0 for per-puff values up to 0.55 and reaches 1 at 0.95, so only some
                // puffs glow; puffs on the lower half of the torus also get underlight.
                var lit = Mathf.SmoothStep(0f, 1f, (Mathf.Repeat(unit.w * 37.1f + unit.y * 11.7f, 1f) - 0.55f) / 0.4f);
                // Subsurface: base-adjacent bulges lit from within.
                WritePuff(count++, position, capHeight, color,
                    unit.w * 360f + seconds * 15f,
                    lightness * (0.08f + 0.75f * lit),
                    Mathf.Clamp01(-radialShell) * 0.75f);
            }
            // The crown appears between ages 10 and 19.
            var crownReveal = response * Mathf.Clamp01((age - 10f) / 9f);
            var crownRadius = radius * (0.62f + 0.22f * handoffReveal);
            for (var index = 0; index < CrownPuffs && crownReveal > 0f; index++)
            {
                var unit = distribution[FirePuffs + ColumnPuffs + CapPuffs + index];
                var area = Mathf.Sqrt(unit.w);
                var angle = Mathf.Atan2(unit.z, unit.x) + seconds * 0.02f;
                var reach = crownRadius * area;
                var thickness = depth * (0.3f + 0.32f * unit.y);
                // Puffs farther out sit lower, by up to 24% of depth, which gives the crown a
                // domed top.
                var centerHeight = top - thickness * 0.5f
                    - depth * (0.24f * area * area + 0.06f * (1f - unit.y));
                var position = new Vector3(Mathf.Cos(angle) * reach, centerHeight,
                    Mathf.Sin(angle) * reach);
                var color = bright;
                color.a = crownReveal * (0.8f + 0.15f * unit.y);
                var lit = Mathf.SmoothStep(
                    0f, 1f, (Mathf.Repeat(unit.y * 29.3f + unit.w * 7.9f, 1f) - 0.6f) / 0.35f);
                WritePuff(count++, position, thickness, color,
                    unit.y * 360f + seconds * 6f, lightness * 0.6f * lit, 0f);
            }
            // Underside: a bulge hanging off the crown.
            var undersideReveal = response * Mathf.Clamp01((age - 14f) / 10f);
            for (var index = 0; index < UndersidePuffs && undersideReveal > 0f; index++)
            {
                var unit = distribution[FirePuffs + ColumnPuffs + CapPuffs + CrownPuffs + index];
                var spread = Mathf.Sqrt(unit.w);
                var angle = Mathf.Atan2(unit.z, unit.x) + seconds * 0.03f;
                var reach = radius * (0.14f + 0.78f * spread);
                var thickness = depth * (0.2f + 0.22f * unit.y);
                var position = new Vector3(Mathf.Cos(angle) * reach,
                    crownTop + depth * (0.1f + 0.1f * unit.y - 0.05f * spread
                        + 0.04f * Mathf.Sin(angle * 7f + seconds * 0.2f)),
                    Mathf.Sin(angle) * reach);
                var color = sunlit;
                color.a = undersideReveal * (0.8f + 0.15f * unit.w);
                WritePuff(count++, position, thickness, color, unit.y * 360f + seconds * 9f,
                    lightness * (0.35f + 0.25f * unit.w), 0.9f);
            }
            // Dust skirt hugging the ground, 1–4% of the radius above the anchor.
            for (var index = 0; index < DustPuffs && riseVisibility > 0f; index++)
            {
                var unit = distribution[FirePuffs + ColumnPuffs + CapPuffs +
                    CrownPuffs + UndersidePuffs + index];
                var reach = radius * (0.12f + 0.3f * unit.w);
                var position = new Vector3(unit.x * reach,
                    radius * (0.01f + 0.03f * unit.y), unit.z * reach);
                var color = new Color(0.52f, 0.42f, 0.34f,
                    riseVisibility * (0.35f + 0.3f * unit.w));
                WritePuff(count++, position, radius * (0.07f + 0.08f * unit.y),
                    color, unit.y * 360f, 0f, 0f);
            }
            // Returns the number of cloud slots written, which cloud.Draw uses as its count.
            return count;
        }

        void WritePuff(int index, Vector3 position, float size, Color color, float rotation,
            float glow, float underlight)
        {
            cloud.SetBillow(index, position, size, color, rotation, glow, underlight);
        }

        /// <summary>
        /// Runs however the object is destroyed. It releases the helper objects and destroys the
        /// meshes, textures and materials this effect created, checking each for null because the
        /// vacuum and atmospheric paths create different sets.
        /// </summary>
        void OnDestroy()
        {
            // The flash may still hold the shared flat ambient colour and
            // must not leak its tint afterwards.
            RestoreAmbient();
            if (haze != null)
            {
                haze.Release();
            }
            if (fireballMesh != null)
            {
                Destroy(fireballMesh);
            }
            if (fireballTexture != null)
            {
                Destroy(fireballTexture);
            }
            if (fireballMaterial != null)
            {
                Destroy(fireballMaterial);
            }
            if (cloud != null)
            {
                cloud.Release();
            }
            if (glow != null)
            {
                glow.Release();
            }
            if (burst != null)
            {
                burst.Release();
            }
            if (burstMaterial != null)
            {
                Destroy(burstMaterial);
            }
            if (burstTexture != null)
            {
                Destroy(burstTexture);
            }
            if (glowMaterial != null)
            {
                Destroy(glowMaterial);
            }
            if (glowTexture != null)
            {
                Destroy(glowTexture);
            }
            if (cloudMaterial != null)
            {
                Destroy(cloudMaterial);
            }
            if (shockFront != null)
            {
                shockFront.Release();
            }
        }
    }
}
