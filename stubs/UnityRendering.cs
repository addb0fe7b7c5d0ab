// A stand-in for the Unity engine's meshes, looks, lights, cameras, immediate GUI and ray tests (the game can't be
// had here). It keeps the data that src/ writes, checks it as the engine does, and draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] points = new Vector3[0];
        private Vector2[] texcoords = new Vector2[0];
        private Color32[] tints = new Color32[0];
        private int[] indices = new int[0];
        private int highestIndex = -1;
        private Vector3[] facing = new Vector3[0];

        public Bounds bounds;

        public int vertexCount => points.Length;

        public Vector3[] vertices
        {
            get { return (Vector3[])points.Clone(); }
            set { SetVertices(value, 0, value.Length); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])texcoords.Clone(); }
            set { SetUVs(0, value, 0, value.Length); }
        }

        public Color32[] colors32
        {
            get { return (Color32[])tints.Clone(); }
            set { SetColors(value, 0, value.Length); }
        }

        public int[] triangles
        {
            get { return (int[])indices.Clone(); }
            set { SetTriangles(value, 0, value.Length, 0); }
        }

        public Vector3[] normals => (Vector3[])facing.Clone();

        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            points = new Vector3[0];
            texcoords = new Vector2[0];
            tints = new Color32[0];
            indices = new int[0];
            highestIndex = -1;
            facing = new Vector3[0];
        }

        public void SetVertices(List<Vector3> source) => SetVertices(source.ToArray(), 0, source.Count);

        public void SetVertices(Vector3[] source, int start, int length)
        {
            // As in the engine, a vertex array shorter than the triangles need is refused.
            if (highestIndex >= length)
            {
                Debug.LogError("Mesh.vertices is too small: the triangles reference vertex " + highestIndex);
                return;
            }
            if (length != points.Length)
            {
                texcoords = Resize(texcoords, length);
                tints = Resize(tints, length);
            }
            points = Slice(source, start, length);
        }

        public void SetUVs(int channel, List<Vector2> source) => SetUVs(channel, source.ToArray(), 0, source.Count);

        public void SetUVs(int channel, Vector2[] source, int start, int length)
        {
            if (Sized("uv", length)) texcoords = Slice(source, start, length);
        }

        public void SetColors(Color32[] source, int start, int length)
        {
            if (Sized("colors", length)) tints = Slice(source, start, length);
        }

        public void SetTriangles(List<int> source, int submesh) => SetTriangles(source.ToArray(), 0, source.Count, submesh);

        /// <summary>
        /// The submesh argument is ignored: each call replaces the single index list, where Unity
        /// keeps one list per submesh. Unity also refuses an index count that is not a multiple of
        /// three, which this stub accepts.
        /// </summary>
        public void SetTriangles(int[] source, int start, int length, int submesh, bool calculateBounds = true)
        {
            int[] chosen = Slice(source, start, length);
            int highest = -1;
            foreach (int index in chosen)
            {
                if (index < 0 || index >= points.Length)
                {
                    Debug.LogError("Failed setting triangles: index " + index + " is out of bounds");
                    return;
                }
                highest = Math.Max(highest, index);
            }
            indices = chosen;
            highestIndex = highest;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (points.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = points[0], max = points[0];
            foreach (Vector3 point in points)
            {
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            // Each vertex takes the sum of its triangles' area-weighted face normals.
            var sums = new Vector3[points.Length];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Vector3 a = points[indices[i]], b = points[indices[i + 1]], c = points[indices[i + 2]];
                Vector3 normal = Vector3.Cross(b - a, c - a);
                sums[indices[i]] += normal;
                sums[indices[i + 1]] += normal;
                sums[indices[i + 2]] += normal;
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            facing = sums;
        }

        internal Mesh Copy()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.name = name + " Instance";
            return copy;
        }

        // A latitude-longitude sphere with a duplicated seam, as the engine's primitive has.
        internal static Mesh Sphere(int sectors, int rings, float radius)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
            {
                float theta = Mathf.PI * ring / rings;
                for (int sector = 0; sector <= sectors; sector++)
                {
                    float phi = 2f * Mathf.PI * sector / sectors;
                    vertices.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta),
                        Mathf.Sin(theta) * Mathf.Sin(phi)) * radius);
                    if (ring == rings || sector == sectors) continue;
                    int a = ring * (sectors + 1) + sector, b = a + sectors + 1;
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            var mesh = new Mesh { name = "Sphere" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        private bool Sized(string what, int length)
        {
            if (length == points.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds: " + length + " for " + points.Length + " vertices");
            return false;
        }

        private static T[] Slice<T>(T[] source, int start, int length)
        {
            var result = new T[length];
            Array.Copy(source, start, result, 0, length);
            return result;
        }

        private static T[] Resize<T>(T[] source, int length)
        {
            Array.Resize(ref source, length);
            return source;
        }
    }

    public sealed class MeshFilter : Component
    {
        private bool instanced;

        public Mesh sharedMesh;

        // The first read makes a copy that belongs to this object alone.
        public Mesh mesh
        {
            get
            {
                if (!instanced && sharedMesh != null)
                {
                    sharedMesh = sharedMesh.Copy();
                    instanced = true;
                }
                return sharedMesh;
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // The collider's box in its own object's space.
        internal abstract Bounds LocalBounds { get; }

        // The world-space box around the local box's corners.
        public Bounds bounds
        {
            // This box is computed even for a disabled collider or an inactive object, unlike
            // Unity, which gives an empty box there.
            get
            {
                Bounds local = LocalBounds;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 e = local.extents;
                    Vector3 offset = new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y,
                        (corner & 4) == 0 ? -e.z : e.z);
                    Vector3 world = transform.TransformPoint(local.center + offset);
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        /// <summary>
        /// The sphere is handled as its box, so non-uniform scale stretches it and rotation widens
        /// its world bounds. Unity scales the radius by the largest scale axis and keeps a sphere.
        /// </summary>
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (2f * radius));
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        internal override Bounds LocalBounds
        {
            get
            {
                // Setting a mesh's triangles already fits its bounds to its vertices.
                return sharedMesh == null ? new Bounds(Vector3.zero, Vector3.zero) : sharedMesh.bounds;
            }
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public Color color
        {
            get { return values.TryGetValue("_Color", out object value) ? (Color)value : Color.white; }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return values.TryGetValue("_MainTex", out object value) ? (Texture)value : null; }
            set { SetTexture("_MainTex", value); }
        }

        public bool HasProperty(string property) => Array.IndexOf(shader.properties, property) >= 0;

        public void SetColor(string property, Color value) => values[property] = value;

        public void SetTexture(string property, Texture value) => values[property] = value;
    }

    public sealed class Shader : Object
    {
        internal readonly string[] properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        /// <summary>
        /// This stub lets isSupported be set and reports true by default, while in Unity it is
        /// read-only and depends on the graphics hardware.
        /// </summary>
        public bool isSupported { get; set; } = true;

        /// <summary>
        /// The stand-in game's shader table: the names src/ asks for, with the properties each one has.
        /// </summary>
        public static readonly Dictionary<string, Shader> Table = BuildTable();

        private static Dictionary<string, Shader> BuildTable()
        {
            var table = new Dictionary<string, Shader>();
            foreach (string name in new[] { "KSP/Diffuse", "Unlit/Texture", "KSP/Unlit" })
                table[name] = new Shader(name, "_MainTex", "_Color");
            table["Unlit/Color"] = new Shader("Unlit/Color", "_Color");
            foreach (string name in new[] { "Legacy Shaders/Particles/Additive", "KSP/Particles/Additive",
                "Mobile/Particles/Additive", "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended",
                "KSP/Particles/Alpha Blended" })
                table[name] = new Shader(name, "_MainTex", "_TintColor");
            return table;
        }

        public static Shader Find(string name) => Table.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        private bool readable = true;

        /// <summary>
        /// The format and mipChain arguments are ignored here: every pixel is one Color32 with no
        /// mipmap levels, unlike Unity, which allocates by both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }

        public static Texture2D whiteTexture { get; } = White();

        private static Texture2D White()
        {
            var white = new Texture2D(4, 4);
            for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
            return white;
        }

        public void SetPixels32(Color32[] colors)
        {
            // As in the engine, a texture whose CPU copy was released can't be written again.
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: wrong array size");
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>
        /// Apply uploads nothing here and only honours makeNoLongerReadable, while in Unity it
        /// copies the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) readable = false;
        }
    }

    public enum TextureFormat
    {
        RGBA32,
    }

    public enum TextureWrapMode
    {
        Clamp,
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public enum LightType
    {
        Point,
    }

    public enum LightShadows
    {
        None,
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode = Rendering.AmbientMode.Flat;
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f);
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        // The first live camera stands for the one tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in StandIn.Live<Camera>()) return camera;
                return null;
            }
        }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;

        /// <summary>
        /// What was drawn this frame, with the colour it was drawn in: the stand-in draws nothing.
        /// </summary>
        public static readonly List<Color> Drawn = new List<Color>();

        /// <summary>
        /// Calls are accepted anywhere here, unlike Unity, which throws when a GUI function is
        /// called outside OnGUI.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            Drawn.Add(color);
        }
    }

    public sealed class Event
    {
        public EventType type;

        public static Event current { get; internal set; } = new Event();
    }

    public enum EventType
    {
        Repaint,
    }

    public static class Screen
    {
        /// <summary>
        /// These sizes are fixed here, while Unity reports the size of the actual window or
        /// display.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
    }

    public static class Physics
    {
        // Every layer but Ignore Raycast (2).
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// The ray against the world boxes of the enabled colliders on active objects; as in the engine, a
        /// collider that the ray starts inside is not hit.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            direction = direction.normalized;
            foreach (Collider collider in StandIn.Live<Collider>())
            {
                if (count == results.Length) break;
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                float distance;
                // Hits are tested against each collider's world box, not its shape, so a sphere or
                // mesh is hit at the corners of its box where Unity would miss.
                if (!Enter(collider.bounds, origin, direction, out distance) || distance > maxDistance) continue;
                results[count++] = new RaycastHit
                {
                    collider = collider, distance = distance, point = origin + direction * distance,
                };
            }
            return count;
        }

        private static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float distance)
        {
            float near = float.MinValue, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] min = { box.min.x, box.min.y, box.min.z }, max = { box.max.x, box.max.y, box.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far && near >= 0f;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => StandIn.Print("Log: " + message);
        public static void LogWarning(object message) => StandIn.Print("Warning: " + message);
        public static void LogError(object message) => StandIn.Print("Error: " + message);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }

    public enum AmbientMode
    {
        Flat,
    }
}
