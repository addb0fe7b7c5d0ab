using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProjectSundial
{
    // A shock front that spreads outward along the curved planet surface. A condensation crest
    // leads, followed by a trailing dust wake.
    internal sealed class SundialShockFront
    {
        /// <summary>
        /// surfaceRadius is floored at 1 because arc lengths are divided by it. range is the arc
        /// distance the front reaches at the end.
        /// </summary>
        internal SundialShockFront(Transform parent, Material material, double surfaceRadius, float range)
        {
            this.surfaceRadius = Math.Max(1.0, surfaceRadius); this.range = range;
            var owner = new GameObject("Sundial curved shock front");
            owner.transform.SetParent(parent, false);
            // The vertices field is allocated before this body runs, so the triangles set below
            // can reference it.
            mesh = new Mesh { name = "Sundial condensation crest and dust wake", vertices = vertices };
            mesh.MarkDynamic();
            owner.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = owner.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Sorted below the glow (1) and the haze (2).
            renderer.sortingOrder = -1;
            renderer.enabled = false;
            var uvs = new Vector2[vertices.Length];
            // Vertices are stored row by row: each of the 13 samples across the band is a full
            // ring of 192 segments, giving 12 strips of quads.
            var triangles = new int[(Across.Length - 1) * Segments * 6]; var tri = 0;
            for (var segment = 0; segment < Segments; segment++)
            {
                var angle = segment * Mathf.PI * 2f / Segments;
                angles[segment] = angle;
                directions[segment] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // The last segment joins back to the first, closing the ring without a seam
                // vertex.
                var nextSegment = (segment + 1) % Segments;
                for (var sample = 0; sample < Across.Length; sample++)
                {
                    var vertex = sample * Segments + segment;
                    uvs[vertex] = new Vector2(Across[sample], (float)segment / Segments);
                    if (sample == Across.Length - 1) continue;
                    var nextVertex = sample * Segments + nextSegment;
                    triangles[tri++] = vertex; triangles[tri++] = nextVertex; triangles[tri++] = vertex + Segments;
                    triangles[tri++] = nextVertex; triangles[tri++] = nextVertex + Segments; triangles[tri++] = vertex + Segments;
                }
            }
            mesh.uv = uvs; mesh.triangles = triangles;
        }

        private const int Segments = 192;
        private const float Duration = 95f;

        // Sample positions across the band, from the trailing wake (0) to the leading edge (1).
        private static readonly float[] Across =
        { 0f, .08f, .18f, .28f, .36f, .43f, .50f, .60f, .72f, .80f, .87f, .93f, 1f };

        private static readonly float[] Opacity =
        { 0f, .1f, .2f, .26f, .42f, .52f, .32f, .30f, .46f, .72f, .98f, .46f, 0f };

        // Height profile across the band, highest at the leading crest.
        private static readonly float[] Lift =
        { .08f, .12f, .17f, .22f, .40f, .52f, .30f, .30f, .52f, .82f, 1f, .58f, .13f };

        // The sample where Lift peaks: the leading crest (Across .87).
        private const int LeadingCrest = 10;

        // Position of a weaker inner band that is partly blended toward the pale crest tone.
        private const float SecondaryCrest = .43f;
        /// <summary>
        /// Static initializers run in declaration order, so Across must stay above these builder
        /// fields.
        /// </summary>
        private static readonly float[] ToneBlend = BuildToneBlend();

        private static float[] BuildToneBlend()
        {
            var values = new float[Across.Length];
            for (var sample = 0; sample < values.Length; sample++)
            {
                // SmoothStep clamps, so samples up to .61 give 0 and from .87 give 1. A sample at
                // .72 gives about .39.
                var gas = Mathf.SmoothStep(0f, 1f, (Across[sample] - .61f) / (.87f - .61f));
                // Peaks at 1 at .43 and fades to 0 at ±.10. Scaled by .55, both .36 and .50 get
                // about .17.
                var sand = Mathf.Clamp01(1f - Mathf.Abs(Across[sample] - SecondaryCrest) / .10f);
                values[sample] = Mathf.Max(gas, .55f * sand);
            }
            return values;
        }

        // Weight of the leading crest across the band.
        private static readonly float[] CrestAmount = BuildCrestAmount();

        private static float[] BuildCrestAmount()
        {
            var values = new float[Across.Length];
            for (var sample = 0; sample < values.Length; sample++)
                values[sample] = Mathf.SmoothStep(0f, 1f, (Across[sample] - .61f) / (.87f - .61f));
            return values;
        }

        internal void Draw(float elapsed, Vector3 eye, bool observeCamera)
        {
            // The exponent .62 makes the front fast early, then slow. At 10% of Duration it has
            // covered about 24% of range; at half, about 65%.
            var progress = Mathf.Clamp01(elapsed / Duration);
            var front = range * Mathf.Pow(progress, .62f);
            lastElapsed = elapsed; lastProgress = progress; lastFront = front;
            // Only an outward move is tested, so no crossing is checked before the front starts or
            // after Duration.
            if (front > previousFront) { CheckCameraCrossing(front, eye, observeCamera); previousFront = front; }
            renderer.enabled = elapsed > 0f && elapsed < Duration;
            if (!renderer.enabled) return;
            var life = Mathf.Sqrt(progress);
            // Width of the band behind the front, growing as the front travels.
            var gap = Mathf.Min(front * .78f, range * Mathf.Lerp(.02f, .20f, life));
            // Fades in over the first half second and out from 30% progress to the end.
            var envelope = Mathf.Clamp01(elapsed * 2f) * (1f - Mathf.SmoothStep(0f, 1f, (progress - .30f) / .70f)) * .82f;
            lastEnvelope = envelope;
            // The crest starts nearly flat and rises as it spreads.
            var lift = range * Mathf.Lerp(.0007f, .018f, life);
            // Over the first 14 seconds, the tones cool from hot orange toward grey dust.
            var dust = .85f * (1f - Mathf.SmoothStep(0f, 1f, elapsed / 14f));
            var gas = Color.Lerp(new Color(.69f, .59f, .46f), new Color(.98f, .66f, .38f), dust);
            var ice = Color.Lerp(new Color(.92f, .92f, .88f), new Color(1f, .90f, .74f), dust * .7f);
            for (var segment = 0; segment < Segments; segment++)
            {
                var direction = directions[segment]; var angle = angles[segment];
                var ripple = Mathf.Sin(angle * 7f + elapsed * .24f);
                var dustRipple = Mathf.Sin(angle * 19f - elapsed * .31f);
                var topFront = front + gap * (.06f * ripple + .034f * dustRipple);
                var bandWidth = gap * (.92f + .12f * ripple);
                var crestOpacity = .83f + .17f * ripple;
                for (var sample = 0; sample < Across.Length; sample++)
                {
                    var normalized = Across[sample];
                    // Arc length over radius gives the angle at the planet centre, so the band
                    // hugs a sphere centred at (0, -surfaceRadius, 0). With a radius of 600000 and
                    // an arc of 60000, the angle is 0.1, the distance about 59900 and the drop
                    // about 3000.
                    var sphereAngle = (topFront - bandWidth * (1f - normalized)) / surfaceRadius;
                    var distance = (float)(Math.Sin(sphereAngle) * surfaceRadius);
                    var rise = (float)((Math.Cos(sphereAngle) - 1.0) * surfaceRadius) + lift * Lift[sample] * (.9f + .18f * ripple + .10f * dustRipple);
                    var index = sample * Segments + segment;
                    vertices[index] = new Vector3(direction.x * distance, rise, direction.y * distance);
                    var crest = CrestAmount[sample];
                    var wakeOpacity = .66f + .25f * Mathf.Sin(angle * 13f + normalized * 12f - elapsed * .35f) + .09f * dustRipple;
                    var color = Color.Lerp(gas, ice, ToneBlend[sample]);
                    // Toward the leading crest, opacity follows the wide crestOpacity ripple; behind
                    // it, the finer wakeOpacity pattern.
                    color.a = envelope * Opacity[sample] * Mathf.Lerp(wakeOpacity, crestOpacity, crest);
                    colors[index] = color;
                }
            }
            mesh.SetVertices(vertices, 0, vertices.Length); mesh.colors32 = colors;
            // A half-extent of 1.3 range covers the farthest ripple, at about 1.02 range.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(range * 2.6f, range * 2.6f, range * 2.6f));
        }

        private void CheckCameraCrossing(float front, Vector3 eye, bool observeCamera)
        {
            if (passedCamera) return;
            // Losing sight forgets the last offset, so the next observation compares against the
            // previous front instead.
            if (!observeCamera) { observedCamera = false; return; }
            // Measured like the front: arc length along the surface to the point below the eye.
            var horizontal = Math.Sqrt((double)eye.x * eye.x + (double)eye.z * eye.z);
            var vertical = surfaceRadius + eye.y;
            var distance = (float)(surfaceRadius * Math.Atan2(horizontal, vertical));
            var offset = distance - front;
            // Without an earlier observation, compare against the previous front position.
            var previous = !observedCamera ? distance - previousFront : previousOffset;
            // Fires once, on the check where the camera goes from ahead of the front to behind it.
            if (offset <= 0f && previous >= 0f)
            {
                passedCamera = true;
                // Height above the surface, negative below it.
                var height = (float)(Math.Sqrt(horizontal * horizontal + vertical * vertical) - surfaceRadius);
                // Strongest for a camera close to the ground and near the origin.
                var altitudeNearness = Mathf.SmoothStep(1f, 0f, Mathf.Clamp01(Mathf.Abs(height) / (range * .4f)));
                // On the ground halfway out, the strength is 1 × .65.
                var feltRange = Mathf.Lerp(.92f, .38f, distance / range);
                SundialShockShake.Play(altitudeNearness * feltRange);
            }
            observedCamera = true;
            previousOffset = offset;
        }

        /// <summary>
        /// The leading crest as Draw last placed it, on the side that faces the eye: its point in the effect's local
        /// space, its size, and the band's envelope as strength. False while no front is drawn.
        /// </summary>
        internal bool TryGetCrest(Vector3 eye, out Vector3 position, out float radius, out float strength)
        {
            position = Vector3.zero; radius = 0f;
            var elapsed = lastElapsed;
            // Draw leaves lastEnvelope as it was when it draws nothing, but then elapsed is out of range.
            strength = lastEnvelope;
            if (elapsed <= 0f || elapsed >= Duration || strength <= 0f) return false;
            // Draw's band for the one direction toward the eye, with the same ripples, surface curve and lift.
            var angle = Mathf.Atan2(eye.z, eye.x);
            var life = Mathf.Sqrt(lastProgress);
            var gap = Mathf.Min(lastFront * .78f, range * Mathf.Lerp(.02f, .20f, life));
            var lift = range * Mathf.Lerp(.0007f, .018f, life);
            var ripple = Mathf.Sin(angle * 7f + elapsed * .24f);
            var dustRipple = Mathf.Sin(angle * 19f - elapsed * .31f);
            var topFront = lastFront + gap * (.06f * ripple + .034f * dustRipple);
            var bandWidth = gap * (.92f + .12f * ripple);
            var sphereAngle = (topFront - bandWidth * (1f - Across[LeadingCrest])) / surfaceRadius;
            var distance = (float)(Math.Sin(sphereAngle) * surfaceRadius);
            var rise = (float)((Math.Cos(sphereAngle) - 1.0) * surfaceRadius) + lift * Lift[LeadingCrest] * (.9f + .18f * ripple + .10f * dustRipple);
            position = new Vector3(Mathf.Cos(angle) * distance, rise, Mathf.Sin(angle) * distance);
            // The crest's weight (CrestAmount) starts at .61 of the band, so the crest spans its last .39.
            radius = bandWidth * (1f - .61f);
            return true;
        }

        internal void Release() { UnityEngine.Object.Destroy(mesh); }
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private readonly Vector2[] directions = new Vector2[Segments];
        private readonly float[] angles = new float[Segments];
        private readonly Vector3[] vertices = new Vector3[Segments * Across.Length];
        private readonly Color32[] colors = new Color32[Segments * Across.Length];
        private readonly double surfaceRadius; private readonly float range;
        private bool observedCamera, passedCamera;
        private float previousOffset, previousFront, lastElapsed, lastProgress, lastFront, lastEnvelope;
    }
}
