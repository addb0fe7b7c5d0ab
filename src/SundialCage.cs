using System.Collections.Generic;
using UnityEngine;

namespace ProjectSundial
{
    /// <summary>
    /// Draws the payload's cage as steel structure: octagonal rings stacked between a low and a high ring, eight
    /// vertical chords, alternating diagonal braces in every bay, and end struts that run in to a smaller hub ring
    /// at the base and at the top. The frame is shown only while the module reports the cage intact.
    /// </summary>
    internal sealed class SundialCage : MonoBehaviour
    {
        /// <summary>
        /// Corner index runs 0 to 7; Corner wraps index 8 back to 0, so callers may pass i + 1
        /// without taking the modulo themselves.
        /// </summary>
        private const int Sides = 8;
        private const float Radius = 2.2f;
        private const float Beam = 0.16f;
        private const float Brace = 0.10f;
        private const float BaseY = -0.23f;
        private const float TopY = 10.77f;
        private const float LowRingY = 0.50f;
        private const float HighRingY = 9.90f;
        private const float BaseHubRadius = 1.3f;
        private const float TopHubRadius = 0.65f;
        private const int Bays = 5;
        private static readonly Vector2 SteelUv = new Vector2(0.05f, 0.02f);

        private ModuleSundialPayload module;
        private GameObject frame;

        /// <summary>
        /// Calling this again for a part that already has a cage only rebinds it to the new module,
        /// so cages never stack. If the part has no renderer material and KSP/Diffuse cannot be
        /// found, no cage is built.
        /// </summary>
        internal static void Attach(ModuleSundialPayload owner)
        {
            if (owner == null || owner.part == null) return;
            // Without a child named "model", the cage hangs off the part's own transform.
            Transform artTransform = owner.part.transform.Find("model") ?? owner.part.transform;
            // Passing true also finds a cage whose objects are inactive.
            SundialCage existing = artTransform.GetComponentInChildren<SundialCage>(true);
            if (existing != null) { existing.module = owner; return; }

            Material material = null;
            // The cage borrows the shared material of the first renderer found, so it adds no
            // per-cage material instance.
            MeshRenderer artwork = artTransform.GetComponentInChildren<MeshRenderer>(true);
            if (artwork != null) material = artwork.sharedMaterial;
            if (material == null)
            {
                // Fall back to KSP's built-in diffuse shader when the part has no material to borrow.
                Shader shader = Shader.Find("KSP/Diffuse");
                if (shader == null) return;
                material = new Material(shader);
                material.color = new Color(0.60f, 0.54f, 0.32f);
            }
            int cageLayer = artTransform.gameObject.layer;
            Collider hullCollider = artTransform.GetComponentInChildren<Collider>(true);
            // The cage takes the layer of the first hull collider found, so its own collider sits
            // on that layer too.
            if (hullCollider != null) cageLayer = hullCollider.gameObject.layer;
            GameObject root = new GameObject("Sundial structural cage");
            root.layer = cageLayer;
            // Passing false keeps local coordinates, so every constant below is in the model's
            // local space.
            root.transform.SetParent(artTransform, false);
            SundialCage cage = root.AddComponent<SundialCage>();
            cage.module = owner;
            cage.Build(root, material);
        }

        /// <summary>
        /// Every beam adds 24 vertices and 36 indices. 48 ring beams, 8 chords, 40 braces and 32
        /// end and hub beams make 128 beams, or 3072 vertices.
        /// </summary>
        private void Build(GameObject root, Material material)
        {
            frame = new GameObject("Sundial cage frame");
            frame.layer = root.layer;
            frame.transform.SetParent(root.transform, false);
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Horizontal rings at every bay level.
            for (int bay = 0; bay <= Bays; bay++)
            {
                // Rings are 1.88 apart: 0.50, 2.38, 4.26, 6.14, 8.02 and 9.90.
                float y = Mathf.Lerp(LowRingY, HighRingY, bay / (float)Bays);
                for (int i = 0; i < Sides; i++)
                    AddBeam(vertices, uvs, triangles, Corner(i, y, Radius), Corner(i + 1, y, Radius), Beam);
            }
            // The eight vertical chords connect the lowest and highest rings.
            for (int i = 0; i < Sides; i++)
                AddBeam(vertices, uvs, triangles, Corner(i, LowRingY, Radius), Corner(i, HighRingY, Radius), Beam);
            // Alternating braces crossing each vertical bay.
            for (int bay = 0; bay < Bays; bay++)
            {
                float lower = Mathf.Lerp(LowRingY, HighRingY, bay / (float)Bays);
                float upper = Mathf.Lerp(LowRingY, HighRingY, (bay + 1) / (float)Bays);
                for (int i = 0; i < Sides; i++)
                {
                    // Flipping on both side and bay makes neighbouring braces zigzag around each
                    // ring and reverses each brace relative to the one beneath it.
                    bool direction = (i + bay) % 2 == 0;
                    Vector3 a = Corner(direction ? i : i + 1, lower, Radius);
                    Vector3 b = Corner(direction ? i + 1 : i, upper, Radius);
                    AddBeam(vertices, uvs, triangles, a, b, Brace);
                }
            }
            // End struts in to the smaller hub rings at the base and the top, and those hub rings.
            for (int i = 0; i < Sides; i++)
            {
                AddBeam(vertices, uvs, triangles, Corner(i, LowRingY, Radius), Corner(i, BaseY, BaseHubRadius), Beam);
                AddBeam(vertices, uvs, triangles, Corner(i, HighRingY, Radius), Corner(i, TopY, TopHubRadius), Beam);
                AddBeam(vertices, uvs, triangles, Corner(i, BaseY, BaseHubRadius), Corner(i + 1, BaseY, BaseHubRadius), Beam);
                AddBeam(vertices, uvs, triangles, Corner(i, TopY, TopHubRadius), Corner(i + 1, TopY, TopHubRadius), Beam);
            }

            Mesh mesh = new Mesh { name = "Sundial structural cage" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Each face has its own four vertices, so the recalculated normals stay flat per face.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            frame.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = frame.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            MeshCollider cageCollider = frame.AddComponent<MeshCollider>();
            // The collider is a 16-vertex convex prism, not the 3072-vertex beam mesh.
            cageCollider.sharedMesh = BuildCollisionPrism();
            cageCollider.convex = true;

            // Deactivating the frame also takes its collider out of play.
            frame.SetActive(module != null && module.cage);
        }

        // A cage already detonated before this save loaded must still draw detonated.
        private void Update()
        {
            if (module == null || frame == null) return;
            bool intact = module.cage;
            // SetActive is called only when the state actually changes.
            if (frame.activeSelf != intact) frame.SetActive(intact);
        }

        private void OnDestroy()
        {
            // A mesh made with new Mesh is not freed along with its GameObject, so the frame's and
            // the collider's are destroyed here. The material is left alone.
            if (frame != null)
            {
                MeshFilter filter = frame.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null) Destroy(filter.sharedMesh);
                MeshCollider cageCollider = frame.GetComponent<MeshCollider>();
                if (cageCollider != null && cageCollider.sharedMesh != null) Destroy(cageCollider.sharedMesh);
            }
        }

        // A corner of an octagonal ring at the given height and radius.
        private static Vector3 Corner(int index, float y, float radius)
        {
            // Example: index 2 gives an angle of π/2, which puts the corner at (0, y, radius).
            float angle = 2f * Mathf.PI * (index % Sides) / Sides;
            return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
        }

        // Appends a square-section beam from a to b, with every face wound outward.
        private static void AddBeam(List<Vector3> vertices, List<Vector2> uvs, List<int> triangles, Vector3 a, Vector3 b, float width)
        {
            Vector3 axis = b - a;
            // A zero-length beam has no axis to build a section from, so it adds nothing.
            if (axis.sqrMagnitude < 1e-6f) return;
            axis.Normalize();
            // A vertical axis crossed with Vector3.up would vanish, so near-vertical beams such as
            // the chords use Vector3.right.
            Vector3 reference = Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up;
            Vector3 u = Vector3.Cross(axis, reference).normalized * (width * 0.5f);
            // u and v are perpendicular half-widths. A Beam of 0.16 gives corners ±0.08 from the
            // line, which is a 0.16 square section.
            Vector3 v = Vector3.Cross(axis, u).normalized * (width * 0.5f);
            Vector3[] corners = {
                a - u - v, a + u - v, a + u + v, a - u + v,
                b - u - v, b + u - v, b + u + v, b - u + v,
            };
            Vector3 center = (a + b) * 0.5f;
            int[][] faces = {
                new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 },
                new[] { 3, 0, 4, 7 }, new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 },
            };
            foreach (int[] face in faces)
            {
                Vector3 p0 = corners[face[0]];
                Vector3 p1 = corners[face[1]];
                Vector3 p2 = corners[face[2]];
                Vector3 p3 = corners[face[3]];
                Vector3 normal = (p0 + p1 + p2 + p3) * 0.25f;
                // The face centroid minus the beam centre points outward. When the winding's cross
                // product points the other way, the face is reversed.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal - center) < 0f)
                {
                    // Swapping p1 and p3 reverses the winding but keeps p0 and p2 as the shared
                    // diagonal of the two triangles.
                    Vector3 tmp = p1; p1 = p3; p3 = tmp;
                }
                int first = vertices.Count;
                vertices.Add(p0); vertices.Add(p1); vertices.Add(p2); vertices.Add(p3);
                // Every vertex samples one UV point, so the whole cage shows a single spot of the
                // borrowed texture.
                for (int i = 0; i < 4; i++) uvs.Add(SteelUv);
                triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
                triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
            }
        }

        // A convex octagonal prism between the low and high rings serves as the cage's collider.
        private static Mesh BuildCollisionPrism()
        {
            Vector3[] vertices = new Vector3[16];
            for (int i = 0; i < Sides; i++)
            {
                vertices[i] = Corner(i, LowRingY, Radius);
                vertices[Sides + i] = Corner(i, HighRingY, Radius);
            }
            List<int> triangles = new List<int>();
            for (int i = 0; i < Sides; i++)
            {
                int next = (i + 1) % Sides;
                triangles.AddRange(new[] { i, Sides + i, next, next, Sides + i, Sides + next });
                // A fan over 8 corners needs 6 triangles, so only i = 1 to 6 add cap triangles.
                if (i > 0 && i < Sides - 1)
                {
                    triangles.AddRange(new[] { 0, i + 1, i });
                    triangles.AddRange(new[] { Sides, Sides + i, Sides + i + 1 });
                }
            }
            return new Mesh { name = "Sundial cage collider", vertices = vertices, triangles = triangles.ToArray() };
        }
    }
}
