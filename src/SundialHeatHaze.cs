/*
 * Draws the heat haze as a UV sphere that is rebuilt every visible frame around a given center.
 * The constructor stores each vertex's unit direction and builds the fixed triangles and UVs. Draw
 * places each vertex at the radius times a small, time-varying roll factor. It sets alpha lowest
 * on the side facing the eye, so the haze shows mostly at its rim. The renderer starts disabled
 * and stays hidden until Draw gets enough alpha and radius.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProjectSundial
{
    // A surrounding heat haze around the explosion. A plain sphere reads as one translucent ball,
    // so vertex offsets make its outline roll and breathe irregularly.
    internal sealed class SundialHeatHaze
    {
        internal SundialHeatHaze(Transform parent, Material material)
        {
            const int rings = 16, sectors = 24;
            // Each ring holds sectors + 1 vertices; the last repeats the first position with u = 1
            // so the texture wraps at the seam. That gives 17 × 25 = 425 vertices.
            var count = (rings + 1) * (sectors + 1);
            directions = new Vector3[count];
            vertices = new Vector3[count];
            colors = new Color32[count];
            var uvs = new Vector2[count];
            // There are 16 × 24 quads with two triangles each, so 2304 indices.
            var triangles = new int[rings * sectors * 6]; var tri = 0;
            for (var ring = 0; ring <= rings; ring++)
            {
                // theta runs from 0 at the +Y pole to PI at -Y, so the first and last rings
                // collapse to one repeated point.
                var theta = Mathf.PI * ring / rings; var sinTheta = Mathf.Sin(theta); var cosTheta = Mathf.Cos(theta);
                for (var sector = 0; sector <= sectors; sector++)
                {
                    var phi = Mathf.PI * 2f * sector / sectors; var index = ring * (sectors + 1) + sector;
                    directions[index] = new Vector3(sinTheta * Mathf.Cos(phi), cosTheta, sinTheta * Mathf.Sin(phi));
                    uvs[index] = new Vector2((float)sector / sectors, 1f - (float)ring / rings);
                    if (ring < rings && sector < sectors)
                    {
                        // b is the same sector on the next ring down, so each quad spans a, a+1,
                        // b+1 and b.
                        int a = index, b = index + sectors + 1;
                        triangles[tri++] = a; triangles[tri++] = a + 1; triangles[tri++] = b;
                        triangles[tri++] = a + 1; triangles[tri++] = b + 1; triangles[tri++] = b;
                    }
                }
            }
            var owner = new GameObject("Sundial heat haze");
            owner.transform.SetParent(parent, false);
            mesh = new Mesh { name = "Sundial heat haze" }; mesh.MarkDynamic();
            mesh.vertices = vertices; mesh.uv = uvs; mesh.colors32 = colors; mesh.triangles = triangles;
            owner.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = owner.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            renderer.sortingOrder = 2;
            renderer.enabled = false;
        }

        internal void Draw(Vector3 center, float radius, float alpha, Vector3 eye, float time)
        {
            // When alpha is tiny or the radius is 1 or less, the haze is hidden and the mesh
            // update is skipped entirely.
            renderer.enabled = alpha > .005f && radius > 1f;
            if (!renderer.enabled) return;
            var viewer = (eye - center).normalized;
            var color = Color.Lerp(new Color(1f, .8f, .52f), new Color(1f, .62f, .34f), Mathf.Clamp01(time / 8f));
            for (var index = 0; index < directions.Length; index++)
            {
                var direction = directions[index];
                // Two sine waves with different spatial patterns and opposite time directions keep
                // the radius within roughly ±6% of the base, so the outline rolls.
                var roll = 1f + .035f * Mathf.Sin(direction.x * 9f + direction.y * 6f - time * 2.1f) + .025f * Mathf.Sin(direction.z * 13f - direction.y * 8f + time * 2.9f);
                vertices[index] = center + direction * (radius * roll);
                // rim is 0 where a direction points straight at the viewer and 1 at the silhouette
                // and on the far side. Squared, a vertex 60° from the viewer (dot .5) gets a
                // quarter of full alpha.
                var rim = 1f - Mathf.Clamp01(Vector3.Dot(direction, viewer));
                // The variation factor ranges from .6 to 1, adding a faster flicker on top of the
                // rim fade.
                var variation = .8f + .2f * Mathf.Sin(direction.x * 17f - direction.z * 11f + time * 4.3f);
                color.a = alpha * rim * rim * variation;
                colors[index] = color;
            }
            mesh.vertices = vertices; mesh.colors32 = colors;
            // A box three radii wide around the center encloses the sphere even at the largest
            // roll.
            mesh.bounds = new Bounds(center, Vector3.one * (radius * 3f));
        }

        internal void Release() { UnityEngine.Object.Destroy(mesh); }

        private readonly Vector3[] directions;
        private readonly Vector3[] vertices;
        private readonly Color32[] colors;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
    }
}
