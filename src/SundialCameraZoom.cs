/*
 * Preserve widens the flight camera's on-destroy distance limits so they contain the current zoom
 * distance, adding this component to the camera only when the distance lies outside them. The
 * component records the limits it found, and later calls reuse it, re-extend and push back its
 * expiry. Update removes it once the window runs out, and OnDestroy restores each limit only if it
 * still holds the applied value. WatchedVessel reports which vessel the flight camera is looking
 * at, or null outside flight mode or when it tracks a plain transform.
 */
using UnityEngine;

namespace ProjectSundial
{
    /// <summary>
    /// Briefly widens the flight camera's on-destroy distance limits so the current zoom survives a vessel's
    /// destruction, then puts back any limit that nothing else has changed in the meantime.
    /// </summary>
    public sealed class SundialCameraZoom : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time the widened limits last after the latest Preserve call.
        /// </summary>
        private const float RetargetWindow = 1.25f;

        private FlightCamera flightCamera;
        private float originalMin;
        private float originalMax;
        private float appliedMin;
        private float appliedMax;
        private float until;

        internal static Vessel WatchedVessel()
        {
            CameraManager manager = CameraManager.Instance;
            FlightCamera camera = FlightCamera.fetch;
            if (manager == null || manager.currentCameraMode != CameraManager.CameraMode.Flight || camera == null) return null;
            if (camera.targetMode == FlightCamera.TargetMode.Part && camera.partTarget != null) return camera.partTarget.vessel;
            if (camera.targetMode == FlightCamera.TargetMode.Vessel && camera.vesselTarget != null) return camera.vesselTarget;
            // Part or Vessel mode with a null target falls back to the active vessel, while a
            // Transform target yields null.
            return camera.targetMode != FlightCamera.TargetMode.Transform ? FlightGlobals.ActiveVessel : null;
        }

        internal static void Preserve()
        {
            FlightCamera camera = FlightCamera.fetch;
            if (camera == null) return;
            float distance = camera.Distance;
            SundialCameraZoom zoom = camera.GetComponent<SundialCameraZoom>();
            if (zoom == null)
            {
                // Nothing to do while the current zoom already lies within the limits.
                if (distance >= camera.minDistOnDestroy && distance <= camera.maxDistOnDestroy) return;
                zoom = camera.gameObject.AddComponent<SundialCameraZoom>();
            }
            // An existing component is re-extended even when the zoom already fits, which restarts
            // its window.
            zoom.Extend(camera, distance);
        }

        private void Extend(FlightCamera camera, float distance)
        {
            if (flightCamera == null)
            {
                flightCamera = camera;
                originalMin = camera.minDistOnDestroy;
                originalMax = camera.maxDistOnDestroy;
            }
            else
            {
                // A limit changed by someone else since the last extension becomes the new one to restore.
                if (camera.minDistOnDestroy != appliedMin) originalMin = camera.minDistOnDestroy;
                if (camera.maxDistOnDestroy != appliedMax) originalMax = camera.maxDistOnDestroy;
            }
            // Example: limits 3..150 with the camera at 400 give appliedMin 3 and appliedMax 400.
            appliedMin = Mathf.Min(camera.minDistOnDestroy, distance);
            appliedMax = Mathf.Max(camera.maxDistOnDestroy, distance);
            camera.minDistOnDestroy = appliedMin;
            camera.maxDistOnDestroy = appliedMax;
            // Unscaled time keeps the window independent of Time.timeScale.
            until = Time.unscaledTime + RetargetWindow;
        }

        private void Update()
        {
            if (Time.unscaledTime >= until) Destroy(this);
        }

        private void OnDestroy()
        {
            if (flightCamera == null) return;
            // A limit no longer equal to the applied value was changed by something else and is
            // left alone.
            if (flightCamera.minDistOnDestroy == appliedMin) flightCamera.minDistOnDestroy = originalMin;
            if (flightCamera.maxDistOnDestroy == appliedMax) flightCamera.maxDistOnDestroy = originalMax;
        }
    }
}
