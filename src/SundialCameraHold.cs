using UnityEngine;

namespace ProjectSundial
{
    /// <summary>
    /// Holds the flight camera on an anchor that follows the detonation point. Once the followed transform is gone,
    /// the camera is handed back to the active vessel if that vessel is still loaded and alive. If the camera has
    /// been aimed elsewhere in the meantime, the anchor removes itself.
    /// </summary>
    internal sealed class SundialCameraHold : MonoBehaviour
    {
        private Transform follow;
        private bool ended;

        internal static void Pin(Transform burst)
        {
            FlightCamera camera = FlightCamera.fetch;
            if (camera == null || burst == null) return;
            GameObject anchor = new GameObject("SundialCameraAnchor");
            anchor.transform.SetPositionAndRotation(burst.position, burst.rotation);
            anchor.AddComponent<SundialCameraHold>().follow = burst;
            // Transform mode is the case WatchedVessel treats as watching no vessel.
            camera.SetTarget(anchor.transform, true, FlightCamera.TargetMode.Transform);
        }

        private void Update()
        {
            FlightCamera camera = FlightCamera.fetch;
            // Once anything retargets the camera away from this anchor, the anchor deletes itself.
            if (camera == null || camera.Target != transform)
            {
                Destroy(gameObject);
                return;
            }

            // A destroyed Transform compares equal to null in Unity, so the anchor follows the
            // burst until it is gone.
            if (follow != null)
            {
                transform.SetPositionAndRotation(follow.position, follow.rotation);
                return;
            }
            if (ended) return;

            Vessel vessel = FlightGlobals.ActiveVessel;
            bool handBack = vessel != null && vessel.loaded && vessel.state != Vessel.State.DEAD && vessel.parts != null && vessel.parts.Count > 0;
            Debug.Log("[ProjectSundial] Camera hold ended. Active vessel: "
                + (vessel == null ? "none" : vessel.vesselName + " (state " + vessel.state + ", loaded " + vessel.loaded + ", parts " + (vessel.parts == null ? -1 : vessel.parts.Count) + ")")
                + (handBack ? ", handing the camera back." : ", leaving the camera on the anchor."));
            if (handBack)
                FlightCamera.SetTarget(vessel);
            // The hand-back and its log run once. Update keeps running, so the anchor, left where the
            // burst was last seen, still removes itself once the camera is aimed elsewhere.
            ended = true;
        }
    }
}
