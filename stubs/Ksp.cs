// A stand-in for KSP's flight types (the game can't be had here): bodies as plain spheres, vessels and parts that
// explode and die, the flight camera, and the game's statics, with only the members src/ and the example call.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates KSP's flight types with only a few members: double-precision vectors, non-rotating
/// spherical bodies, parts and vessels that die, a flight camera, and static game state. When a
/// part's explode removes the last part of its vessel, that vessel dies too.
/// FlightGlobals.SetActiveVessel points FlightCamera at the new vessel, and the camera re-places
/// itself on each LateUpdate.
/// </summary>
public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized => this / magnitude;

    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);

    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}

/// <summary>
/// A body is a sphere with no rotation: latitude runs from its equator (the x-z plane) to +90 at +y.
/// </summary>
public sealed class CelestialBody
{
    public string bodyName;
    public Vector3d position;
    public double Radius;
    public bool atmosphere;
    public double atmosphereDepth;

    public double GetAltitude(Vector3d worldPosition) => (worldPosition - position).magnitude - Radius;

    public double GetLatitude(Vector3d worldPosition)
    {
        Vector3d r = worldPosition - position;
        return Math.Asin(Math.Max(-1.0, Math.Min(1.0, r.y / r.magnitude))) * 180.0 / Math.PI;
    }

    public double GetLongitude(Vector3d worldPosition)
    {
        Vector3d r = worldPosition - position;
        return Math.Atan2(r.z, r.x) * 180.0 / Math.PI;
    }

    public Vector3d GetWorldSurfacePosition(double latitude, double longitude, double altitude)
    {
        double lat = latitude * Math.PI / 180.0, lon = longitude * Math.PI / 180.0;
        var up = new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
        return position + up * (Radius + altitude);
    }

    // The terrain is the sphere itself.
    public double TerrainAltitude(double latitude, double longitude) => 0.0;
}

public static class FlightGlobals
{
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static readonly List<Vessel> Vessels = new List<Vessel>();

    public static Vessel ActiveVessel { get; internal set; }

    public static List<Vessel> VesselsLoaded => Vessels.FindAll(v => v != null && v.loaded && v.state != Vessel.State.DEAD);

    // The camera follows the vessel made active.
    public static void SetActiveVessel(Vessel vessel)
    {
        ActiveVessel = vessel;
        FlightCamera.SetTarget(vessel);
    }
}

public enum PartStates
{
    IDLE,
    DEAD,
}

public sealed class AvailablePart
{
    public string title;
    public float cost;
}

public sealed class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public float mass;
    public Vessel vessel;
    public PartStates State = PartStates.IDLE;
    public readonly List<PartModule> Modules = new List<PartModule>();

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule module in Modules)
            if (module is T match) return match;
        return null;
    }

    // What the part's modules add to its own mass, as the game sums it for the editor and flight.
    public float GetModuleMass(float defaultMass, ModifierStagingSituation situation = ModifierStagingSituation.CURRENT)
    {
        float added = 0f;
        foreach (PartModule module in Modules)
            if (module is IPartMassModifier modifier) added += modifier.GetModuleMass(defaultMass, situation);
        return added;
    }

    public float GetModuleCosts(float defaultCost, ModifierStagingSituation situation = ModifierStagingSituation.CURRENT)
    {
        float added = 0f;
        foreach (PartModule module in Modules)
            if (module is IPartCostModifier modifier) added += modifier.GetModuleCost(defaultCost, situation);
        return added;
    }

    // What the game does when a part starts in a scene.
    public void ModulesOnStart(StartState state)
    {
        foreach (PartModule module in Modules.ToArray()) module.OnStart(state);
    }

    /// <summary>
    /// The part dies, leaves its vessel (a vessel whose last part goes dies too) and its object is destroyed.
    /// </summary>
    public void explode()
    {
        if (State == PartStates.DEAD) return;
        State = PartStates.DEAD;
        StandIn.Print("Part exploded: " + partInfo.title + (vessel != null ? " (" + vessel.vesselName + ")" : ""));
        if (vessel != null)
        {
            vessel.parts.Remove(this);
            if (vessel.parts.Count == 0) vessel.Die();
        }
        Destroy(gameObject);
    }
}

public enum VesselType
{
    SpaceObject,
    Relay,
    Lander,
    Ship,
    Station,
    Base,
    Flag,
}

public sealed class Vessel : MonoBehaviour
{
    public enum State
    {
        INACTIVE,
        ACTIVE,
        DEAD,
    }

    public string vesselName;
    public CelestialBody mainBody;
    public List<Part> parts = new List<Part>();
    public bool loaded;
    public bool packed;
    public State state = State.ACTIVE;
    public VesselType vesselType = VesselType.Ship;

    public Vector3d GetWorldPos3D() => transform.position;

    public void Die()
    {
        if (state == State.DEAD) return;
        state = State.DEAD;
        StandIn.Print("Vessel destroyed: " + vesselName);
    }
}

public sealed class CameraManager
{
    public static CameraManager Instance;

    public CameraMode currentCameraMode = CameraMode.Flight;

    public enum CameraMode
    {
        Flight,
    }
}

/// <summary>
/// Keeps its camera Distance metres from its target. When the target goes (a dead vessel or a destroyed
/// transform) the distance is brought once within the on-destroy limits, as the game does.
/// </summary>
public sealed class FlightCamera : MonoBehaviour
{
    public enum TargetMode
    {
        None,
        Vessel,
        Part,
        Transform,
    }

    private static readonly Vector3 ViewDirection = new Vector3(0.35f, 0.25f, -1f).normalized;
    private Vector3 focus;
    private bool targetLost;

    public static FlightCamera fetch;

    public Camera mainCamera;
    public Camera[] cameras;
    public Transform Target;
    public TargetMode targetMode;
    public Part partTarget;
    public Vessel vesselTarget;
    public float Distance = 400f;
    public float minDistOnDestroy = 10f;
    public float maxDistOnDestroy = 150f;

    public void SetTarget(Transform target, bool keepView, TargetMode mode)
    {
        Target = target;
        targetMode = mode;
        partTarget = mode == TargetMode.Part ? target.GetComponent<Part>() : null;
        vesselTarget = mode == TargetMode.Vessel ? target.GetComponent<Vessel>() : null;
        targetLost = false;
        Place();
    }

    public static void SetTarget(Vessel vessel)
    {
        if (fetch != null && vessel != null) fetch.SetTarget(vessel.transform, true, TargetMode.Vessel);
    }

    private void LateUpdate()
    {
        Place();
    }

    private void Place()
    {
        bool gone = Target == null || (vesselTarget != null && vesselTarget.state == Vessel.State.DEAD) ||
            (targetMode == TargetMode.Vessel && vesselTarget == null);
        if (gone && !targetLost)
        {
            targetLost = true;
            Distance = Mathf.Clamp(Distance, minDistOnDestroy, maxDistOnDestroy);
        }
        if (!gone) focus = Target.position;
        if (mainCamera == null) return;
        mainCamera.transform.SetPositionAndRotation(focus + ViewDirection * Distance,
            Quaternion.LookRotation(-ViewDirection, Vector3.up));
    }
}

public enum GameScenes
{
    LOADING,
    EDITOR,
    FLIGHT,
}

public static class HighLogic
{
    public static GameScenes LoadedScene;

    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
}

public static class Planetarium
{
    /// <summary>
    /// Reads StandIn's clock, which StandIn.Frame advances only while the flight scene is loaded.
    /// </summary>
    public static double GetUniversalTime() => StandIn.UniversalTime;
}

public enum ScreenMessageStyle
{
    UPPER_LEFT,
}

public static class ScreenMessages
{
    /// <summary>
    /// This stub only records the text through StandIn.Print and ignores the duration and style,
    /// unlike KSP, which shows the message on screen in that style for that many seconds.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        StandIn.Print("Screen: " + message);
    }
}
