using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectSundial
{
    /// <summary>
    /// Cloud billows are drawn as one dynamic mesh instead of a particle per piece. Every frame each billow's rippled
    /// sphere is placed, rotated and shaded per vertex around its centre. The billows are sorted back to front. Each
    /// vertex carries its shaded colour, with ember glow and underlighting mixed in.
    /// </summary>
    internal sealed class SundialCloudMesh
    {
        private struct Billow
        {
            public Vector3 Center;
            public float Diameter;
            public Color Color;
            public float Rotation;
            public float Glow;
            public float Underlight;
        }

        /// <summary>
        /// One billow has 2 poles plus 6 rings of 12, which is 74 vertices and 144 triangles. With
        /// Unity's default 16-bit indices, capacity must stay at or below 885 so the vertex count
        /// stays within 65535.
        /// </summary>
        private const int Sides = 12;
        private const int Bands = 7;
        private static readonly Color ShadowTone = new Color(0.40f, 0.42f, 0.55f);
        private static readonly Color LitTone = new Color(1f, 0.95f, 0.84f);
        private static readonly Color EmberTone = new Color(1f, 0.45f, 0.14f);
        // A large fixed bound, so the renderer is not culled however far the billows spread.
        private static readonly Bounds FixedBounds = new Bounds(Vector3.zero, new Vector3(300000f, 300000f, 300000f));

        private readonly Billow[] billows;
        private readonly List<Vector3> shape = new List<Vector3>();
        private readonly List<float> shapeRipples = new List<float>();
        private readonly List<Vector2> shapeUv = new List<Vector2>();
        private readonly List<int> faces = new List<int>();
        private readonly float[] depths;
        private readonly int[] order;
        private readonly Vector3[] vertices;
        private readonly Vector2[] uvs;
        private readonly Color32[] colors;
        private readonly int[] triangles;
        private Vector3[] shapeDirections;
        private float[] shapeRippleValues;
        private int vertexCount;
        /// <summary>
        /// Starting at -1 forces the first Draw to sort and to upload triangles and UVs.
        /// </summary>
        private int drawnBillows = -1;
        private int sortedCount = -1;
        private int frameCounter;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;

        /// <summary>
        /// Capacity is fixed here. Every array is sized once, and indices given to SetBillow and
        /// Draw must stay below it.
        /// </summary>
        internal SundialCloudMesh(Transform parent, Material material, int capacity)
        {
            GameObject holder = new GameObject("Sundial animated cloud");
            holder.transform.SetParent(parent, false);
            mesh = new Mesh { name = "Sundial cloud billows" };
            mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            BuildShape();
            shapeDirections = shape.ToArray();
            shapeRippleValues = shapeRipples.ToArray();
            billows = new Billow[capacity];
            depths = new float[capacity];
            order = new int[capacity];
            vertices = new Vector3[capacity * shape.Count];
            uvs = new Vector2[capacity * shape.Count];
            colors = new Color32[capacity * shape.Count];
            triangles = new int[capacity * faces.Count];
            // Triangle indices and UVs are the same for every billow slot, so they are filled in once.
            for (int b = 0; b < capacity; b++)
            {
                int vertex = b * shape.Count;
                // Indices are already offset into each slot's vertex range.
                for (int f = 0; f < faces.Count; f++) triangles[b * faces.Count + f] = vertex + faces[f];
                for (int v = 0; v < shape.Count; v++) uvs[vertex + v] = shapeUv[v];
            }
        }

        /// <summary>
        /// Draw reads only indices below its count, so live billows must be packed at the front.
        /// </summary>
        internal void SetBillow(int index, Vector3 position, float diameter, Color color, float rotation, float glow = 0f, float underlight = 0f)
        {
            billows[index] = new Billow { Center = position, Diameter = diameter, Color = color, Rotation = rotation, Glow = glow, Underlight = underlight };
        }

        internal void Draw(int count, Vector3 viewer, Vector3 sun)
        {
            // With nothing to draw the renderer is simply switched off.
            renderer.enabled = count > 0;
            if (count == 0) return;
            // The billows' depth order changes only as fast as the camera moves; sorting them every third frame is
            // imperceptible for high-contrast ordering and keeps the only per-frame work vertex building.
            if (count != sortedCount || ++frameCounter % 3 == 0)
            {
                for (int i = 0; i < count; i++)
                {
                    order[i] = i;
                    // Negative squared distance makes an ascending sort put the farthest billow
                    // first. Distances 10 and 20 give -100 and -400, so the billow at 20 draws
                    // first.
                    depths[i] = -(billows[i].Center - viewer).sqrMagnitude;
                }
                // Sorting the keys reorders order alongside depths. Between sorts the previous
                // order is reused, but billow data is read fresh.
                Array.Sort(depths, order, 0, count);
                sortedCount = count;
            }
            // Slot order is index order, which is the order in which the triangles are drawn.
            for (int place = 0; place < count; place++) AppendBillow(place, billows[order[place]], viewer, sun);
            // Triangles and UVs are uploaded to the mesh only when the billow count changes.
            if (count != drawnBillows)
            {
                // Clear drops the old triangles so none can point past a shorter vertex range.
                mesh.Clear();
                drawnBillows = count;
                vertexCount = count * shape.Count;
                // An explicit, smaller vertex count keeps the mesh's data in step with what the renderer reads, with
                // no empty tail left over from a larger draw. Faces offset by their position, so the unused capacity
                // at the back is simply never part of what is drawn.
                mesh.SetVertices(vertices, 0, vertexCount);
                mesh.SetUVs(0, uvs, 0, vertexCount);
                mesh.SetColors(colors, 0, vertexCount);
                // Bounds are not recalculated because the fixed bounds replace them on the next
                // line.
                mesh.SetTriangles(triangles, 0, count * faces.Count, 0, false);
                mesh.bounds = FixedBounds;
            }
            else
            {
                // With the count unchanged, the triangles and UVs on the mesh still match, so only
                // positions and colours change.
                mesh.SetVertices(vertices, 0, vertexCount);
                mesh.SetColors(colors, 0, vertexCount);
            }
        }

        private void AppendBillow(int slot, Billow billow, Vector3 viewer, Vector3 sun)
        {
            int vertex = slot * shape.Count;
            float radius = billow.Diameter * 0.5f;
            // Euler angles are in degrees, and pitch follows yaw at 0.29 times the rate. A
            // Rotation of 100 gives 29° pitch and 100° yaw.
            Quaternion orientation = Quaternion.Euler(billow.Rotation * 0.29f, billow.Rotation, 0f);
            Vector3 xAxis = orientation * Vector3.right;
            Vector3 yAxis = orientation * Vector3.up;
            Vector3 zAxis = orientation * Vector3.forward;
            Vector3 viewDirection = (viewer - billow.Center).normalized;
            for (int v = 0, count = shapeDirections.Length; v < count; v++)
            {
                Vector3 direction = shapeDirections[v];
                Vector3 normal = xAxis * direction.x + yAxis * direction.y + zAxis * direction.z;
                // The ripple is one fixed value per shape vertex, shared by every billow, so the surface keeps a
                // steady form instead of jittering.
                float ripple = shapeRippleValues[v];
                vertices[vertex + v] = billow.Center + normal * radius * ripple;
                float screenFacing = Mathf.Clamp01(Vector3.Dot(normal, viewDirection));
                // This maps -1..1 to 0..1, so a normal side-on to the sun gets 0.5, which the next
                // line raises to the power 1.5, giving 0.35. Ripple bumps above 1 brighten by 1.6
                // per unit and hollows darken.
                float sunFacing = Mathf.Clamp01(Vector3.Dot(normal, sun) * 0.5f + 0.5f);
                float lit = Mathf.Clamp01(sunFacing * Mathf.Sqrt(sunFacing) + (ripple - 1f) * 1.6f);
                // Underlight can only raise lit, and only on normals with y below 0.35. A
                // straight-down normal gets the full Underlight value.
                if (billow.Underlight > 0f) lit = Mathf.Max(lit, billow.Underlight * Mathf.Clamp01(0.35f - normal.y));
                Color shading = Color.Lerp(ShadowTone, LitTone, lit);
                // Glow fades on the lit side: at lit 1, only 0.35 of it remains.
                float heat = billow.Glow * (1f - 0.65f * lit);
                float red = Mathf.Clamp01(billow.Color.r * shading.r + EmberTone.r * heat);
                float green = Mathf.Clamp01(billow.Color.g * shading.g + EmberTone.g * heat);
                float blue = Mathf.Clamp01(billow.Color.b * shading.b + EmberTone.b * heat);
                // Alpha falls to zero at the silhouette and on faces turned away, which softens
                // the edges.
                colors[vertex + v] = new Color(red, green, blue, billow.Color.a * Mathf.SmoothStep(0f, 1f, screenFacing));
            }
        }

        private void BuildShape()
        {
            // The top pole, the latitude rings, and the bottom pole, in that order.
            shape.Add(Vector3.up);
            shapeUv.Add(new Vector2(0.5f, 1f));
            for (int band = 1; band < Bands; band++)
            {
                float y = band / (float)Bands;
                float angle = Mathf.PI * y;
                float ringRadius = Mathf.Sin(angle);
                for (int side = 0; side < Sides; side++)
                {
                    float u = side / (float)Sides;
                    float theta = 2f * Mathf.PI * u;
                    shape.Add(new Vector3(ringRadius * Mathf.Cos(theta), Mathf.Cos(angle), ringRadius * Mathf.Sin(theta)));
                    shapeUv.Add(new Vector2(u, 1f - y));
                }
            }
            int bottom = shape.Count;
            shape.Add(Vector3.down);
            shapeUv.Add(new Vector2(0.5f, 0f));

            // The ripple, one per shape vertex: a sum of two waves over the vertex direction, fixed for the life of the shape.
            foreach (Vector3 direction in shape)
            {
                // The ripple stays between 0.75 and 1.25 times the radius.
                shapeRipples.Add(1f + 0.15f * Mathf.Sin(8f * direction.x + 4f * direction.y) + 0.1f * Mathf.Cos(8f * direction.z - 5f * direction.y));
            }

            for (int side = 0; side < Sides; side++)
            {
                int next = (side + 1) % Sides;
                // One pole cap, then a band of quads between each pair of latitude rings, then a bottom cap.
                AddFace(0, 1 + next, 1 + side);
                // Six rings leave five gaps between them, which is Bands - 2.
                for (int band = 0; band < Bands - 2; band++)
                {
                    int lower = 1 + band * Sides;
                    int upper = lower + Sides;
                    AddFace(lower + side, lower + next, upper + side);
                    AddFace(lower + next, upper + next, upper + side);
                }
                // The last ring starts at 61, and its 12 vertices lead to the bottom pole at 73.
                int bottomRing = 1 + (Bands - 2) * Sides;
                AddFace(bottom, bottomRing + side, bottomRing + next);
            }
        }

        private void AddFace(int a, int b, int c)
        {
            faces.Add(a);
            faces.Add(b);
            faces.Add(c);
        }

        /// <summary>
        /// The mesh outlives its GameObject unless it is destroyed, so the owner must call this.
        /// </summary>
        internal void Release()
        {
            UnityEngine.Object.Destroy(mesh);
        }
    }
}
