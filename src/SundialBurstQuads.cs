using UnityEngine;

namespace ProjectSundial
{
    /// <summary>
    /// A fixed pool of quads in one dynamic mesh, refilled every frame
    /// between Begin and End. Quads are billboards, flat quads or streaks,
    /// each textured from a region of a shared atlas.
    /// </summary>
    internal sealed class SundialBurstQuads
    {
        // Radius of the ring's brightest band in the atlas' ring disc.
        internal const float RingPeak = 0.9f;

        private readonly Vector3[] vertices;
        private readonly Vector2[] uvs;
        private readonly Color32[] colors;
        private readonly int capacity;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private int count;

        internal SundialBurstQuads(Transform parent, Material material, int capacity)
        {
            this.capacity = capacity;
            // Four vertices and six indices per quad; Unity's default 16-bit index format limits
            // capacity to 16383 quads.
            vertices = new Vector3[capacity * 4];
            uvs = new Vector2[capacity * 4];
            colors = new Color32[capacity * 4];

            int[] triangles = new int[capacity * 6];
            for (int i = 0; i < capacity; i++)
            {
                int v = i * 4;
                int t = i * 6;
                // Each quad splits into (v, v+2, v+1) and (v, v+3, v+2), so vertices must go round
                // the quad in order, as Quad and Streak write them.
                triangles[t] = v;
                triangles[t + 1] = v + 2;
                triangles[t + 2] = v + 1;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 3;
                triangles[t + 5] = v + 2;
            }

            GameObject host = new GameObject("Sundial vacuum burst");
            host.transform.SetParent(parent, false);
            mesh = new Mesh();
            mesh.name = "Sundial vacuum burst quads";
            // Marks the mesh for frequent updates, since End re-uploads it every frame.
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors32 = colors;
            mesh.triangles = triangles;
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.sortingOrder = 1;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        internal void Begin()
        {
            count = 0;
        }

        /// <summary>One world-space quad billboarded to face the camera.</summary>
        internal void Billboard(Vector3 center, float radius, Rect region, Color color,
            Vector3 right, Vector3 up)
        {
            Quad(center - right * radius - up * radius,
                 center + right * radius - up * radius,
                 center + right * radius + up * radius,
                 center - right * radius + up * radius, region, color);
        }

        /// <summary>One world-space quad lying flat in the y = 0 plane.</summary>
        internal void Flat(Vector3 center, float radius, Rect region, Color color)
        {
            Quad(center + new Vector3(-radius, 0, -radius),
                center + new Vector3(radius, 0, -radius),
                center + new Vector3(radius, 0, radius),
                center + new Vector3(-radius, 0, radius), region, color);
        }

        /// <summary>
        /// Texture row 0 is the bottom, so the upper half holds glow (left) and ring (right) and
        /// the lower half holds the streak.
        /// </summary>
        internal static readonly Rect GlowRegion = new Rect(0f, 0.5f, 0.5f, 0.5f);
        internal static readonly Rect RingRegion = new Rect(0.5f, 0.5f, 0.5f, 0.5f);
        internal static readonly Rect StreakRegion = new Rect(0f, 0f, 1f, 0.5f);

        /// <summary>
        /// A long quad from tail to head, turned across the line of sight
        /// from the given eye point. Half-width is in world metres.
        /// </summary>
        internal void Streak(Vector3 tail, Vector3 head, float halfWidth, Vector3 eye, Color color)
        {
            Vector3 axis = head - tail;
            if (axis.sqrMagnitude < 1e-4f) return;
            // Perpendicular to both the streak and the line to the eye, so the quad stays as wide
            // as possible when viewed.
            Vector3 across = Vector3.Cross(axis, eye - (head + tail) * 0.5f);
            // Skipped when the eye lies on the streak's line and no width direction exists.
            if (across.sqrMagnitude < 1e-8f) return;
            across = across.normalized * halfWidth;
            Rect r = StreakRegion;
            int v = count * 4;
            // Quads beyond capacity are dropped silently, here and in Quad.
            if (count >= capacity) return;
            vertices[v] = tail - across;
            vertices[v + 1] = head - across;
            vertices[v + 2] = head + across;
            vertices[v + 3] = tail + across;
            uvs[v] = new Vector2(r.xMin, r.yMin);
            uvs[v + 1] = new Vector2(r.xMax, r.yMin);
            uvs[v + 2] = new Vector2(r.xMax, r.yMax);
            uvs[v + 3] = new Vector2(r.xMin, r.yMax);
            Color32 c = color;
            colors[v] = c;
            colors[v + 1] = c;
            colors[v + 2] = c;
            colors[v + 3] = c;
            count++;
        }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Rect r, Color color)
        {
            if (count >= capacity) return;
            int v = count * 4;
            vertices[v] = a;
            vertices[v + 1] = b;
            vertices[v + 2] = c;
            vertices[v + 3] = d;
            uvs[v] = new Vector2(r.xMin, r.yMin);
            uvs[v + 1] = new Vector2(r.xMax, r.yMin);
            uvs[v + 2] = new Vector2(r.xMax, r.yMax);
            uvs[v + 3] = new Vector2(r.xMin, r.yMax);
            Color32 cl = color;
            colors[v] = cl;
            colors[v + 1] = cl;
            colors[v + 2] = cl;
            colors[v + 3] = cl;
            count++;
        }

        internal void End()
        {
            // Stale slots collapse to zero area instead of clearing the mesh.
            for (int v = count * 4; v < vertices.Length; v++)
            {
                vertices[v] = Vector3.zero;
                colors[v] = new Color32(0, 0, 0, 0);
            }
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors32 = colors;
            // Bounds must follow the new vertices, or the mesh is culled by stale extents.
            mesh.RecalculateBounds();
            // With no quads the renderer is switched off instead of drawing collapsed slots.
            renderer.enabled = count > 0;
        }

        internal void Release()
        {
            // Meshes created in code are not freed with their GameObject, so the owner must call
            // this.
            Object.Destroy(mesh);
        }

        /// <summary>
        /// Builds the shared alpha atlas: a soft glow disc in the upper-left
        /// quarter, a noisy ring peaking at RingPeak in the upper-right
        /// quarter, and across the lower half a streak that brightens toward
        /// its head.
        /// </summary>
        internal static Texture2D CreateAtlas()
        {
            int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float a = 0f;
                    if (y >= 128)
                    {
                        int q = x % 128;
                        // Maps each 128-texel quarter to -1..1 on both axes, centred on the
                        // quarter.
                        float u = (q + 0.5f - 64f) / 64f;
                        float v = (y - 128 + 0.5f - 64f) / 64f;
                        float r = Mathf.Sqrt(u * u + v * v);
                        if (x < 128)
                        {
                            // Glow disc: denser toward its core, transparent at the rim.
                            float f = Mathf.Clamp01(1f - r);
                            // Full alpha at the centre; at r = 0.5 it is 0.25 * 0.725, about 0.18.
                            a = f * f * (0.45f + 0.55f * f);
                        }
                        else
                        {
                            // Ring: a band around RingPeak, softer inside than
                            // outside, its brightness varied by noise around
                            // the circle, with a faint fill inside.
                            float angle = Mathf.Atan2(v, u);
                            // Sampling Perlin noise on a circle of radius 2.6 makes the pattern
                            // wrap seamlessly at the angle seam; noise spans roughly 0.8 to 1.2.
                            float noise = 0.8f + 0.4f * Mathf.PerlinNoise(
                                4f + 2.6f * Mathf.Cos(angle), 4f + 2.6f * Mathf.Sin(angle));
                            float inside = (r - RingPeak) / 0.05f;
                            // The narrower outer width makes the ring's outer edge sharper than
                            // its inner one.
                            float outside = (r - RingPeak) / 0.022f;
                            float band = Mathf.Exp(-(r < RingPeak ? inside * inside : outside * outside));
                            float fill = r < RingPeak ? 0.1f * r * r * r : 0f;
                            // Fades to zero between r = 0.955 and 0.985, so the ring never reaches
                            // its quarter's edge.
                            a = Mathf.Clamp01((band * noise + fill)
                                * Mathf.Clamp01((0.985f - r) / 0.03f));
                        }
                    }
                    else
                    {
                        // uu runs 0 at the tail to 1 at the head; vv runs 0 to 1 across the
                        // streak's 128 rows.
                        float uu = (x + 0.5f) / size;
                        float vv = (y + 0.5f) / 128f;
                        float e = (vv - 0.5f) / 0.13f;
                        float limb = Mathf.Exp(-e * e) * Mathf.Pow(uu, 1.7f);
                        // A round glow at the head end.
                        float hu = (1f - uu) / 0.06f;
                        float hv = (vv - 0.5f) / 0.3f;
                        float head = Mathf.Exp(-hu * hu - hv * hv);
                        // Both ends and both edges fade to nothing.
                        float ends = Mathf.Clamp01(uu / 0.03f) * Mathf.Clamp01((0.985f - uu) / 0.03f);
                        // The last factor fades the outer 2.5% on either side edge.
                        a = Mathf.Clamp01(limb + head) * ends
                            * Mathf.Clamp01((1f - Mathf.Abs(2f * vv - 1f)) / 0.05f);
                    }
                    px[y * size + x] = new Color32(255, 255, 255,
                        (byte)(255f * Mathf.Clamp01(a) + 0.5f));
                }
            }
            tex.SetPixels32(px);
            tex.wrapMode = TextureWrapMode.Clamp;
            // No mipmaps are built, and the CPU copy of the pixels is released once they are
            // uploaded.
            tex.Apply(false, true);
            return tex;
        }
    }
}
