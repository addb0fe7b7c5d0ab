/*
 * Draws up to capacity camera-facing flare quads as one dynamic mesh. The constructor fixes the
 * triangle indices and UVs once. Callers fill slots with SetFlare, then call Draw with the number
 * of filled slots and the camera's eye, right and up vectors. Draw orders those flares farthest
 * first, writes their corners and colors into the shared arrays, and uploads only the used part of
 * each array to the mesh.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProjectSundial
{
    // One mesh quad per flare. Every quad faces the camera. Quads are sorted back to front so the
    // overlapping translucent flares blend into one glow.
    internal sealed class SundialFireballGlow
    {
        internal SundialFireballGlow(Transform parent, Material material, int capacity)
        {
            var owner = new GameObject("Sundial textured fireball halo");
            owner.transform.SetParent(parent, false);
            mesh = new Mesh { name = "Sundial fireball quads" };
            mesh.MarkDynamic();
            owner.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = owner.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.sortingOrder = 1;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Every buffer is sized from capacity, with 4 vertices and 6 indices per flare, so
            // SetFlare indices must stay below capacity and Draw counts must not exceed it.
            flares = new Flare[capacity];
            depth = new float[capacity];
            order = new int[capacity];
            vertices = new Vector3[capacity * 4];
            uvs = new Vector2[capacity * 4];
            colors = new Color32[capacity * 4];
            triangles = new int[capacity * 6];
            for (var flare = 0; flare < capacity; flare++)
            {
                var vertex = flare * 4;
                var index = flare * 6;
                // Each quad is two triangles, corners 0-2-1 and 0-3-2; for flare 1 the indices are
                // 4,6,5 and 4,7,6. This winding decides which side of the quad faces front.
                triangles[index] = vertex;
                triangles[index + 1] = vertex + 2;
                triangles[index + 2] = vertex + 1;
                triangles[index + 3] = vertex;
                triangles[index + 4] = vertex + 3;
                triangles[index + 5] = vertex + 2;
                // UVs are set once here and never rewritten, because each quad keeps its corners
                // in the Corners order; Draw only changes positions and colors.
                for (var corner = 0; corner < 4; corner++) uvs[vertex + corner] = Corners[corner];
            }
        }

        internal void SetFlare(int index, Vector3 center, float diameter, Color color, float rotation)
        {
            flares[index] = new Flare { Center = center, Diameter = diameter, Color = color, Rotation = rotation };
        }

        internal void Draw(int count, Vector3 eye, Vector3 right, Vector3 up)
        {
            renderer.enabled = count > 0;
            if (!renderer.enabled) return;
            for (var flare = 0; flare < count; flare++)
            {
                // The squared distance is negated so that an ascending sort puts the farthest
                // flare first. For example, flares 10 and 3 units away get keys -100 and -9, so
                // the 10-unit flare is drawn first.
                depth[flare] = -(flares[flare].Center - eye).sqrMagnitude; order[flare] = flare;
            }
            // The sort moves order along with depth, and only over the first count entries, so
            // order maps each draw slot to its flare.
            Array.Sort(depth, order, 0, count);

            for (var sorted = 0; sorted < count; sorted++)
            {
                var flare = flares[order[sorted]];
                // Quads are written in sorted order, so a quad's slot in the mesh is its draw
                // position, not its flare index.
                var vertex = sorted * 4;
                var radians = flare.Rotation * Mathf.Deg2Rad; var cos = Mathf.Cos(radians); var sin = Mathf.Sin(radians);
                // Spin each flare within the screen plane of its camera-facing quad.
                var axisU = (right * cos + up * sin) * flare.Diameter;
                var axisV = (up * cos - right * sin) * flare.Diameter;
                var color = (Color32)flare.Color;
                for (var corner = 0; corner < 4; corner++)
                {
                    // Subtracting .5 centers the quad: corner (0,0) lands at Center - axisU/2 -
                    // axisV/2, so Diameter is the full edge length.
                    vertices[vertex + corner] = flare.Center + axisU * (Corners[corner].x - .5f) + axisV * (Corners[corner].y - .5f);
                    colors[vertex + corner] = color;
                }
            }
            var usedVertices = count * 4;
            // Triangles and UVs are uploaded only when the flare count changes. drawnFlares starts
            // at -1, so the first Draw always does the full setup; later frames with the same
            // count only refresh vertices and colors.
            if (count != drawnFlares)
            {
                mesh.Clear(); drawnFlares = count;
                mesh.SetVertices(vertices, 0, usedVertices); mesh.SetUVs(0, uvs, 0, usedVertices);
                mesh.SetColors(colors, 0, usedVertices); mesh.SetTriangles(triangles, 0, count * 6, 0, false);
                // These fixed, very large bounds around the local origin keep the mesh from being
                // frustum-culled wherever the flares move, without recomputing bounds each frame.
                mesh.bounds = new Bounds(Vector3.zero, new Vector3(300000f, 300000f, 300000f));
            }
            else { mesh.SetVertices(vertices, 0, usedVertices); mesh.SetColors(colors, 0, usedVertices); }
        }

        internal void Release() { UnityEngine.Object.Destroy(mesh); }

        private static readonly Vector2[] Corners = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        private struct Flare { public Vector3 Center; public float Diameter; public Color Color; public float Rotation; }
        private readonly Flare[] flares;
        private readonly float[] depth;
        private readonly int[] order;
        private readonly Vector3[] vertices;
        private readonly Vector2[] uvs;
        private readonly Color32[] colors;
        private readonly int[] triangles;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        private int drawnFlares = -1;
    }
}
