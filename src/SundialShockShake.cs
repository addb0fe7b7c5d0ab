/*
 * Plays one decaying tremor on the flight cameras. Play creates a host GameObject and ignores new
 * requests while a tremor is active. Before each flight camera culls, the component saves the
 * camera's local rotation and adds a sine-driven pitch, yaw and roll offset; after the camera
 * renders, it restores the saved rotation. Update destroys the host once the duration has passed,
 * and OnDisable unhooks the camera events, restores any rotation still saved and clears the active
 * slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectSundial
{
    // A short flight camera tremor. The camera rotation changes before a camera renders and is
    // restored immediately afterward, so the scene itself is never moved.
    internal sealed class SundialShockShake : MonoBehaviour
    {
        internal static void Play(float strength, float duration = DefaultDuration, float peakAngle = DefaultPeakAngle)
        {
            // A Play call while a tremor is running is dropped, not stacked or strengthened.
            if (strength <= 0f || active != null) return;
            var owner = new GameObject("Sundial camera tremor");
            active = owner.AddComponent<SundialShockShake>();
            // Unscaled time keeps the tremor's length fixed while game time is paused or scaled.
            active.start = Time.unscaledTime;
            active.strength = Mathf.Clamp01(strength);
            // The duration is floored at .1 so the elapsed / duration ratio stays finite.
            active.duration = Mathf.Max(.1f, duration);
            active.peakAngle = peakAngle;
        }

        private const float DefaultDuration = 1.05f;
        private const float DefaultPeakAngle = 1.6f;
        private static SundialShockShake active;
        private float start, strength;
        private readonly Dictionary<Camera, Quaternion> rotations = new Dictionary<Camera, Quaternion>();
        private float duration = DefaultDuration, peakAngle = DefaultPeakAngle;

        private void OnEnable() { Camera.onPreCull += BeforeRender; Camera.onPostRender += AfterRender; }

        private void Update() { if (Time.unscaledTime - start >= duration) Destroy(gameObject); }

        private void BeforeRender(Camera camera)
        {
            var manager = CameraManager.Instance; var flight = FlightCamera.fetch;
            if (manager == null || manager.currentCameraMode != CameraManager.CameraMode.Flight || flight == null) return;
            // Only the flight main camera or one listed in flight.cameras is shaken.
            if (camera != flight.mainCamera && (flight.cameras == null || Array.IndexOf(flight.cameras, camera) < 0)) return;
            // A camera that is already offset and not yet restored is not offset a second time.
            if (rotations.ContainsKey(camera)) return;
            var elapsed = Time.unscaledTime - start;
            // decay falls smoothly from 1 to 0 over the duration. For example, with strength .5,
            // elapsed .1 and duration 1.05, decay is about .975, so the angle is about 1.6 × .5 ×
            // .975 ≈ .78 degrees.
            var decay = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            // Ease in over the first few hundredths of a second so the first frame does not jump.
            var angle = peakAngle * strength * decay * Mathf.Clamp01(elapsed / .045f);
            // When there is no offset, nothing is saved, so AfterRender leaves this camera alone.
            if (angle <= 0f) return;
            // Three unrelated frequencies keep the axes out of step, and yaw and roll are scaled
            // to .69 and .36 of pitch.
            var pitch = Mathf.Sin(elapsed * 34f) * angle;
            var yaw = Mathf.Sin(elapsed * 47f) * angle * .69f;
            var roll = Mathf.Sin(elapsed * 27f) * angle * .36f;
            var transform = camera.transform;
            // The rotation is saved before the offset is applied, so AfterRender restores exactly
            // the pre-shake rotation.
            rotations.Add(camera, transform.localRotation);
            transform.localRotation *= Quaternion.Euler(pitch, yaw, roll);
        }

        private void AfterRender(Camera camera)
        {
            if (!rotations.TryGetValue(camera, out var rotation)) return;
            // The camera may have been destroyed between the two callbacks; its entry is still
            // removed.
            if (camera != null) camera.transform.localRotation = rotation;
            rotations.Remove(camera);
        }

        private void OnDisable()
        {
            Camera.onPreCull -= BeforeRender; Camera.onPostRender -= AfterRender;
            // Cameras still offset when the component is disabled between the two callbacks get
            // their saved rotations back here.
            foreach (var saved in rotations) if (saved.Key != null) saved.Key.transform.localRotation = saved.Value;
            rotations.Clear();
            if (active == this) active = null;
        }
    }
}
