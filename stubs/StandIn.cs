// The stand-in game's own entry (KSP and Unity can't be had here): the frame loop that the engine and the game
// would run, the live object registry, deferred destroys, and the lines a player would see.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StandIn
{
    private static readonly List<Component> components = new List<Component>();
    private static readonly List<GameObject> objects = new List<GameObject>();
    private static readonly List<Object> pending = new List<Object>();
    private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

    /// <summary>
    /// Screen messages, log lines, and parts and vessels destroyed, in order, for the host to print.
    /// </summary>
    public static readonly List<string> Printed = new List<string>();

    public static double UniversalTime;

    /// <summary>
    /// The largest angle, in degrees, by which a camera was turned away from its own rotation while it rendered
    /// in the last frame: a camera tremor.
    /// </summary>
    public static float Tremor { get; private set; }

    public static void Print(string line)
    {
        Printed.Add(line);
    }

    internal static void Register(Object target)
    {
        if (target is Component component) components.Add(component);
        else objects.Add((GameObject)target);
    }

    public static IEnumerable<T> Live<T>() where T : Component
    {
        foreach (Component component in components.ToArray())
        {
            if (component is T match && !component.destroyed && component.gameObject.activeInHierarchy &&
                (!(component is Behaviour behaviour) || behaviour.enabled))
                yield return match;
        }
    }

    /// <summary>
    /// One frame of dt seconds: Update, the flight parts' modules' OnUpdate, LateUpdate, the cameras' callbacks,
    /// OnGUI with a Repaint event, then the destroys asked for.
    /// </summary>
    public static void Frame(float dt = 0.02f)
    {
        Time.deltaTime = dt;
        Time.unscaledTime += dt;
        if (HighLogic.LoadedSceneIsFlight) UniversalTime += dt;
        GUI.Drawn.Clear();
        Broadcast("Update");
        if (HighLogic.LoadedSceneIsFlight)
        {
            foreach (Vessel vessel in FlightGlobals.VesselsLoaded)
            {
                foreach (Part part in vessel.parts.ToArray())
                {
                    if (part == null || part.State == PartStates.DEAD) continue;
                    foreach (PartModule module in part.Modules.ToArray())
                        if (module != null && module.enabled) Guard(module, "OnUpdate", module.OnUpdate);
                }
            }
        }
        Broadcast("LateUpdate");
        Tremor = 0f;
        foreach (Camera camera in Live<Camera>())
        {
            Quaternion rest = camera.transform.localRotation;
            Camera.onPreCull?.Invoke(camera);
            Tremor = Math.Max(Tremor, Quaternion.Angle(rest, camera.transform.localRotation));
            Camera.onPostRender?.Invoke(camera);
        }
        Event.current = new Event { type = EventType.Repaint };
        Broadcast("OnGUI");
        FlushDestroys();
    }

    /// <summary>
    /// Destroys everything and sets the clocks and the game's state back, for a new scene.
    /// </summary>
    public static void Reset()
    {
        foreach (GameObject gameObject in objects.ToArray())
            if (gameObject.transform.parent == null) Object.Destroy(gameObject);
        FlushDestroys();
        components.Clear();
        objects.Clear();
        Printed.Clear();
        Time.deltaTime = Time.unscaledTime = 0f;
        UniversalTime = 0;
        Tremor = 0f;
        FlightGlobals.Bodies.Clear();
        FlightGlobals.Vessels.Clear();
        FlightGlobals.ActiveVessel = null;
        FlightCamera.fetch = null;
        CameraManager.Instance = null;
        HighLogic.LoadedScene = GameScenes.LOADING;
        RenderSettings.ambientLight = new Color(0.2f, 0.2f, 0.2f);
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
    }

    internal static void QueueDestroy(Object target)
    {
        if (!target.destroyed && !pending.Contains(target)) pending.Add(target);
    }

    private static void FlushDestroys()
    {
        // A destroy asked for while destroying is carried out in the same pass.
        while (pending.Count > 0)
        {
            Object target = pending[0];
            pending.RemoveAt(0);
            if (target.destroyed) continue;
            if (target is GameObject gameObject) DestroyObject(gameObject);
            else if (target is Component component) DestroyComponent(component, true);
            else target.destroyed = true;
        }
    }

    private static void DestroyObject(GameObject gameObject)
    {
        // As in the engine, a parent's OnDestroy runs before its children's, so it still finds them.
        foreach (Component component in gameObject.components.ToArray())
            if (!(component is Transform)) DestroyComponent(component, gameObject.activeInHierarchy);
        foreach (Transform child in gameObject.transform.children.ToArray()) DestroyObject(child.gameObject);
        gameObject.transform.SetParent(null, false);
        gameObject.transform.destroyed = true;
        gameObject.destroyed = true;
        components.Remove(gameObject.transform);
        objects.Remove(gameObject);
    }

    private static void DestroyComponent(Component component, bool live)
    {
        if (component.destroyed) return;
        if (component is Behaviour behaviour && behaviour.enabled && live && component.gameObject.activeInHierarchy)
            Send(component, "OnDisable");
        Send(component, "OnDestroy");
        component.destroyed = true;
        component.gameObject.components.Remove(component);
        components.Remove(component);
    }

    private static void Broadcast(string message)
    {
        foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
            if (!behaviour.destroyed) Send(behaviour, message);
    }

    /// <summary>
    /// Calls a behaviour's message method, private ones too, as the engine does; an exception is logged and the
    /// frame goes on.
    /// </summary>
    internal static void Send(Component target, string message)
    {
        MethodInfo method = Find(target.GetType(), message);
        if (method != null) Guard(target, message, () => method.Invoke(target, null));
    }

    private static void Guard(Component target, string message, Action call)
    {
        try
        {
            call();
        }
        catch (Exception exception)
        {
            if (exception is TargetInvocationException && exception.InnerException != null)
                exception = exception.InnerException;
            Print("Exception in " + target.GetType().Name + "." + message + ": " + exception);
        }
    }

    private static MethodInfo Find(Type type, string message)
    {
        string key = type.FullName + "." + message;
        if (messages.TryGetValue(key, out MethodInfo found)) return found;
        for (Type at = type; at != null && found == null; at = at.BaseType)
            found = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        messages[key] = found;
        return found;
    }
}
