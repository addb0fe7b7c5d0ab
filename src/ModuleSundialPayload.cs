/*
 * Lets a KSP part be armed, counted down and detonated in flight, destroying nearby parts and, in
 * vacuum, distant unloaded or packed vessels as well. The persistent fields armed and
 * detonationTime (negative when no countdown runs) carry the state across saves, while detonated
 * is kept only for the session and blocks a second blast. Player events and action groups go
 * through Arm, StartCountdown and Disarm, and each of these calls RefreshControls to sync button
 * visibility and the status text. OnUpdate checks universal time every frame and calls Detonate
 * once the deadline has passed on an unpacked vessel. Detonate gathers its victims before
 * destroying anything, then sets off any other payloads caught in range. In the editor an optional
 * cage adds mass and cost through the part modifier interfaces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProjectSundial
{
    /// <summary>
    /// Adds a Sundial payload part with a player-controlled countdown and a
    /// simplified but greatly exaggerated destructive effect in Kerbal Space Program.
    /// </summary>
    public sealed class ModuleSundialPayload : PartModule, IPartMassModifier, IPartCostModifier
    {
        [KSPField(isPersistant = true)]
        public bool armed;

        [KSPField(isPersistant = true, guiActive = false, guiActiveEditor = true,
            guiName = "Structural cage"), UI_Toggle(disabledText = "Off", enabledText = "On", scene = UI_Scene.Editor)]
        public bool cage;

        /// <summary>
        /// Absolute universal time of the blast, not a remaining duration, so the countdown keeps
        /// running through time warp and saves. For example, a start at UT 1000 with a 10 s
        /// countdown stores 1010.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double detonationTime = -1;

        /// <summary>
        /// Not persisted. It makes InFlight false after the blast, so every event becomes a no-op,
        /// and it stops a chained Detonate from running twice.
        /// </summary>
        private bool detonated;

        [KSPField]
        public float countdownSeconds = 10f;

        /// <summary>
        /// Detonate uses this value, not fireballRadius, as the inner radius where every part is
        /// hit regardless of shielding. fireballRadius only goes to the visual effect.
        /// </summary>
        [KSPField]
        public float blastRadius = 2200f;

        [KSPField]
        public float visualRadius = 12000f;

        [KSPField]
        public float fireballRadius = 2800f;

        /// <summary>
        /// In vacuum the damage sphere grows to the larger of this value and the fireball radius.
        /// </summary>
        [KSPField]
        public float vacuumBlastRadius = 100000f;

        /// <summary>
        /// When true, parts between the fireball radius and the damage radius are spared if another
        /// part lies on the ray from the bomb to them.
        /// </summary>
        [KSPField]
        public bool vacuumShielding = true;

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Proposed yield")]
        public string proposedYield = "10,000 Mt TNT (10 Gt)";

        [KSPField(guiActive = true, guiName = "Sundial")]
        public string status = "Safe";

        [KSPField]
        public float cageMass = 3.0f;          // tons added when the cage is installed (VAB)

        [KSPField]
        public float cageCost = 2500f;         // funds added when the cage is installed (VAB)

        /// <summary>
        /// The last whole-second count written to status. -1 makes the next ShowTime rewrite the
        /// text.
        /// </summary>
        private int displayedSeconds = -1;

        public override string GetInfo()
        {
            string cageNote = string.Format(
                "\nOptional structural cage (VAB): +{0:0.#} t, +{1:0} funds", cageMass, cageCost);
            // Distances come from the configured fields. fireballRadius is divided by 1000 for
            // kilometres, so 2800 shows as 2.8 km.
            return "July 1954 proposal. Sundial was never built or tested.\n" +
                string.Format("Proposed yield: {0}\n\n", proposedYield) +
                string.Format("KSP countdown: {0:0} s\n", countdownSeconds) +
                string.Format("KSP fireball radius in atmosphere: {0:0.#} km\n", fireballRadius / 1000f) +
                string.Format("KSP damage radius in atmosphere: {0:0} m\n", blastRadius) +
                string.Format("KSP damage radius in vacuum: {0:0} m",
                    vacuumBlastRadius) +
                (vacuumShielding ? " (parts behind other parts are shielded)" : string.Empty) +
                cageNote;
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Restores button visibility and status from the persisted armed and detonationTime
            // after a flight scene loads.
            if (HighLogic.LoadedSceneIsFlight) RefreshControls();
            if (HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor)
                SundialCage.Attach(this);
        }

        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            // Returns only the extra mass for the cage, which is added on top of defaultMass. With
            // the cage off it returns zero.
            return cage ? cageMass : 0f;
        }

        public ModifierChangeWhen GetModuleMassChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
        {
            return cage ? cageCost : 0f;
        }

        public ModifierChangeWhen GetModuleCostChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        private bool CountingDown
        {
            get { return detonationTime >= 0; }
        }

        private bool InFlight
        {
            get { return HighLogic.LoadedSceneIsFlight && !detonated && vessel != null; }
        }

        public override void OnUpdate()
        {
            // Nothing happens unless the part is armed, a deadline is set, and the part is still
            // in flight and not yet detonated.
            if (!InFlight || !armed || !CountingDown) return;

            double remaining = detonationTime - Planetarium.GetUniversalTime();

            // While the craft is packed the countdown only shows its state;
            // detonation waits until the craft is unpacked again.
            if (vessel.packed)
            {
                if (remaining > 0) ShowTime(remaining);
                else
                {
                    displayedSeconds = -1;
                    status = "Detonation pending";
                }
                return;
            }

            // On the first unpacked frame after the deadline the part detonates, even if the
            // deadline passed long before, for example during time warp.
            if (remaining <= 0) Detonate();
            else ShowTime(remaining);
        }

        [KSPEvent(guiActive = true, guiName = "Arm Sundial")]
        public void Arm()
        {
            // A repeated press does nothing, and a packed vessel cannot be armed.
            if (!InFlight || armed || vessel.packed) return;
            armed = true;
            RefreshControls();
        }

        [KSPEvent(guiActive = true, guiName = "Start Detonation Countdown")]
        public void StartCountdown()
        {
            // A countdown already running is left alone, so a second press cannot push the
            // deadline back.
            if (!InFlight || CountingDown || vessel.packed) return;
            if (!armed)
            {
                ScreenMessages.PostScreenMessage("Arm the Sundial before starting the countdown.",
                    3f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            detonationTime = Planetarium.GetUniversalTime() + countdownSeconds;
            RefreshControls();
            ScreenMessages.PostScreenMessage(
                string.Format("Sundial countdown started ({0:0} s).", countdownSeconds),
                3f, ScreenMessageStyle.UPPER_LEFT);
        }

        [KSPEvent(guiActive = true, guiName = "Disarm / Cancel Countdown")]
        public void Disarm()
        {
            // Disarming also clears the deadline. Without that, OnUpdate would still see a
            // countdown once the part was armed again.
            if (!InFlight || !armed) return;
            armed = false;
            detonationTime = -1;
            RefreshControls();
        }

        [KSPAction("Arm Sundial")]
        public void ArmAction(KSPActionParam parameter)
        {
            // Action groups go through the same event methods, so the same guards apply.
            Arm();
        }

        [KSPAction("Start Sundial Countdown")]
        public void CountdownAction(KSPActionParam parameter)
        {
            StartCountdown();
        }

        [KSPAction("Disarm Sundial")]
        public void DisarmAction(KSPActionParam parameter)
        {
            Disarm();
        }

        private void RefreshControls()
        {
            // The string keys must match the event method names.
            Events["Arm"].active = !armed;
            Events["StartCountdown"].active = armed && !CountingDown;
            Events["Disarm"].active = armed;
            // Shows the time straight away instead of waiting for the next OnUpdate.
            if (armed && CountingDown) ShowTime(detonationTime - Planetarium.GetUniversalTime());
            else
            {
                displayedSeconds = -1;
                status = armed ? "Armed" : "Safe";
            }
        }

        private void ShowTime(double remaining)
        {
            // Rounds up, so 9.2 s left shows 10 and the display reads 1 until zero. A negative
            // remainder shows as 0.
            int seconds = Mathf.CeilToInt(Mathf.Max(0f, (float)remaining));
            // The string is rebuilt only when the whole-second count changes, not on every frame.
            if (seconds == displayedSeconds) return;
            displayedSeconds = seconds;
            status = string.Format("Detonation in {0} s", seconds);
        }

        /// <summary>
        /// Finds the point on the segment closest to the body centre, using t = dot(centre − from,
        /// d) / |d|² clamped to 0..1. For a segment from (−2R,0,0) to (2R,0,0) around a centre at
        /// the origin, t is 0.5 and p is the centre, so the segment counts as blocked. Segments
        /// shorter than 1 m are never blocked.
        /// </summary>
        private static bool BlockedByPlanet(CelestialBody body, Vector3d from, Vector3d to)
        {
            Vector3d d = to - from;
            double len2 = d.sqrMagnitude;
            if (len2 < 1) return false;
            double t = Math.Max(0, Math.Min(1,
                Vector3d.Dot(body.position - from, d) / len2));
            Vector3d p = from + d * t;
            // The spherical terrain: just shy of the radius, so nothing
            // buried or grazing the surface vanishes.
            return (p - body.position).magnitude < body.Radius - 5;
        }

        // A scratch buffer for the line-of-sight ray, to keep GC quiet.
        private static readonly RaycastHit[] ShieldHits = new RaycastHit[256];

        /// <summary>
        /// Casts one ray from the blast centre to the target part. Any collider belonging to a
        /// third part shields the target. Colliders with no Part parent are ignored, and a target
        /// within 0.5 m is never shielded.
        /// </summary>
        private bool IsShielded(Vector3 center, Part target)
        {
            Vector3 direction = target.transform.position - center;
            float distance = direction.magnitude;
            if (distance < 0.5f) return false;
            int hits = Physics.RaycastNonAlloc(center, direction / distance, ShieldHits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = ShieldHits[i];
                Part between = hit.collider != null
                    ? hit.collider.GetComponentInParent<Part>()
                    : null;
                if (between != null && between != part && between != target) return true;
            }
            return false;
        }

        private void Detonate()
        {
            // Re-entry guard for chained blasts.
            if (detonated || vessel == null) return;
            detonated = true;

            CelestialBody planet = vessel.mainBody;
            Vector3 center = part.transform.position;

            bool vacuum = SundialDetonationEffect.IsVacuum(
                planet, planet.GetAltitude(center));
            // The fireball radius is at least 1 m. With blastRadius 2200 and vacuumBlastRadius
            // 100000, damage reaches 100000 m in vacuum and 2200 m in an atmosphere.
            float fireball = Mathf.Max(1f, blastRadius);
            float fireballSqr = fireball * fireball;
            float damage = vacuum
                ? Mathf.Max(fireball, vacuumBlastRadius)
                : fireball;
            float damageSqr = damage * damage;

            Vessel watched = SundialCameraZoom.WatchedVessel();
            bool watchingBlast = watched != null && watched == vessel;

            // Collect first, then destroy.
            List<Part> parts = new List<Part>();
            List<ModuleSundialPayload> chainedPayloads = new List<ModuleSundialPayload>();
            foreach (Vessel other in FlightGlobals.VesselsLoaded)
            {
                // Only loaded, unpacked vessels around the same body are tested part by part.
                // Distances are compared squared, so no square root is needed.
                if (other == null || other.packed || other.mainBody != planet) continue;
                foreach (Part otherPart in other.parts)
                {
                    if (otherPart == null || otherPart == part) continue;
                    float distanceSqr = (otherPart.transform.position - center).sqrMagnitude;
                    if (distanceSqr > damageSqr) continue;
                    // Farther parts shelter behind whatever lies between them and
                    // the bomb; the charge's own case never shelters anything.
                    if (distanceSqr > fireballSqr
                        && vacuumShielding
                        && IsShielded(center, otherPart)) continue;
                    watchingBlast |= other == watched;
                    // Payloads in range that have not yet detonated are held back rather than
                    // exploded, so they go off later with their own blast.
                    ModuleSundialPayload payload = otherPart.FindModuleImplementing<ModuleSundialPayload>();
                    if (payload != null && !payload.detonated) chainedPayloads.Add(payload);
                    else parts.Add(otherPart);
                }
            }

            List<Vessel> othersToDestroy = new List<Vessel>();
            // Only in vacuum are the other vessels tested as whole vessels by position, with the
            // planet as the only thing that can block them.
            if (vacuum)
            {
                foreach (Vessel other in FlightGlobals.Vessels)
                {
                    if (other == null || other == vessel || other.mainBody != planet) continue;
                    if (other.state == Vessel.State.DEAD) continue;
                    // Loaded, unpacked vessels were handled part by part above.
                    if ((other.loaded && !other.packed)
                        || other.vesselType == VesselType.SpaceObject
                        || other.vesselType == VesselType.Flag) continue;

                    Vector3d worldPos = other.GetWorldPos3D();
                    Vector3d delta = worldPos - (Vector3d)center;
                    if (delta.sqrMagnitude > damageSqr) continue;
                    if (BlockedByPlanet(planet, center, worldPos)) continue;
                    othersToDestroy.Add(other);
                }
            }

            if (watchingBlast) SundialCameraZoom.Preserve();
            var effect = SundialDetonationEffect.Spawn(
                center,
                planet,
                visualRadius,
                fireballRadius);
            // Pins only when the watched vessel is the bomb's own, not when it is another vessel
            // that was hit.
            if (effect != null && watched != null && watched == vessel)
                SundialCameraHold.Pin(effect.transform);

            // The bomb part explodes first. The DEAD check skips parts already destroyed by an
            // earlier explosion in the loop.
            part.explode();
            foreach (Part p in parts)
            {
                if (p != null && p.State != PartStates.DEAD) p.explode();
            }

            int destroyedOthers = 0;
            foreach (Vessel other in othersToDestroy)
            {
                // Each vessel is wrapped separately, so one failure only logs a warning, is not
                // counted, and does not stop the rest.
                try
                {
                    if (other != null && other.state != Vessel.State.DEAD)
                    {
                        other.Die();
                        destroyedOthers++;
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[ProjectSundial] Could not destroy distant vessel: " +
                        exception.Message);
                }
            }

            string message = vacuum
                ? "Sundial detonated in vacuum"
                : "Sundial detonated";
            // One vessel gives "(1 distant vessel destroyed)"; three give "vessels".
            if (destroyedOthers > 0) message += " (" + destroyedOthers + " distant vessel" +
                (destroyedOthers == 1 ? string.Empty : "s") + " destroyed)";
            ScreenMessages.PostScreenMessage(message, 4f, ScreenMessageStyle.UPPER_LEFT);

            // Other payloads caught in the blast go off as well.
            foreach (ModuleSundialPayload payload in chainedPayloads)
            {
                // Runs after this blast has finished destroying things. Each chained payload uses
                // its own position and radii, and its own guard stops it from going off twice.
                if (payload != null && payload.part != null && payload.part.State != PartStates.DEAD)
                    payload.Detonate();
            }
        }
    }
}
