/*
 * Pins down the edge cases under the job tests: countdown rounding, refusal while packed, and
 * where vacuum begins. It also covers shielding, which distant targets are chosen, camera zoom
 * restore and anchor cleanup, and the order and limits of the effect meshes. Each fact builds its
 * own Session and changes one value, such as the blast radius, a vessel type, a zoom limit or the
 * watched vessel.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ProjectSundial.Tests
{
    // The rules that the jobs rest on, where they can go wrong.
    public sealed class CountdownRuleTests
    {
        [Fact]
        public void ShownSecondsRoundUpAreRewrittenOnlyOnANewSecondAndClampAtZero()
        {
            var session = Session.CountingDown("Kerbin", 1000);
            session.Run("wait 0.5");
            // 9.5 s left rounds up to 10.
            Assert.Equal("Detonation in 10 s", session.Module.status);

            session.Module.status = "unchanged";
            // At 0.7 s, 9.3 s still rounds to 10, so the status is not rewritten and the marker
            // stays.
            session.Run("wait 0.2");
            Assert.Equal("unchanged", session.Module.status);
            session.Run("wait 0.4");
            // At 1.1 s, 8.9 s rounds to 9, a new second, so the status is rewritten.
            Assert.Equal("Detonation in 9 s", session.Module.status);

            session.Run("pack");
            session.Module.detonationTime = Planetarium.GetUniversalTime() - 5;
            // Starting again with a deadline 5 s in the past shows 0 rather than a negative count.
            session.Module.OnStart(StartState.Flying);
            Assert.Equal("Detonation in 0 s", session.Module.status);
        }

        [Fact]
        public void ArmingAndStartingAreRefusedWhilePacked()
        {
            var session = new Session("launch Kerbin 1000", "pack");
            // While packed, the arm event leaves the part safe.
            Assert.Contains("Sundial: Safe", session.Run("event Arm Sundial"));

            session.Run("unpack", "event Arm Sundial", "pack");
            // Arming while unpacked and then packing still refuses the start, and the deadline
            // stays -1.
            Assert.DoesNotContain("countdown started", session.Run("action Start Sundial Countdown"));
            Assert.Equal(-1, session.Module.detonationTime);
        }
    }

    public sealed class BlastRuleTests
    {
        [Fact]
        public void VacuumBeginsAtTheTopOfTheAtmosphere()
        {
            // The first message is the active vessel's payload; the other payload lies a little higher.
            Assert.StartsWith("Sundial detonated in vacuum", FirstMessage(Session.CountingDown("Kerbin", 70000).Run("wait 10.1")));
            // 70000 m counts as vacuum and 69990 m as atmosphere, so the boundary lies between
            // them.
            Assert.Equal("Sundial detonated", FirstMessage(Session.CountingDown("Kerbin", 69990).Run("wait 10.1")));
        }

        private static string FirstMessage(string shown)
        {
            // Group 1 captures the first detonation message up to its line end, without the
            // "Screen: " prefix.
            return System.Text.RegularExpressions.Regex.Match(shown, "Screen: (Sundial detonated[^\n]*)").Groups[1].Value;
        }

        [Fact]
        public void NothingIsShieldedWithinBlastRadius()
        {
            var session = Session.CountingDown("Mun", 1000);
            // A 5000 m blast radius puts the Bunker inside it, where the wall no longer shields
            // the probe.
            session.Module.blastRadius = 5000;

            session.Run("wait 10.1");

            Assert.False(session.Alive("Bunker"));
        }

        [Fact]
        public void DistantVesselsInSightGoButFlagsAndSpaceObjectsAreSpared()
        {
            var session = Session.CountingDown("Kerbin", 80000);
            // Marking the Station as a space object takes it out of the distant targets.
            session.Host.Vessels["Station"].vesselType = VesselType.SpaceObject;

            // At 80000 m above Kerbin the blast is in vacuum. Only the Relay is counted as
            // destroyed, while the Flag and the space object are spared.
            Assert.Contains("(1 distant vessel destroyed)", session.Run("wait 10.1"));
            Assert.False(session.Alive("Relay"));
            Assert.True(session.Alive("Station") && session.Alive("Flag"));
        }
    }

    public sealed class CameraRuleTests
    {
        [Fact]
        public void ZoomRestoreLeavesALimitThatWasChangedMeanwhile()
        {
            var session = Session.CountingDown("Mun", 1000, "watch Neighbour");
            session.Run("wait 10.1");
            FlightCamera camera = FlightCamera.fetch;
            // With the Neighbour watched, the target is not replaced by an anchor, yet the 400 m
            // distance is still held.
            Assert.Equal("Neighbour", camera.Target.gameObject.name);
            Assert.Equal(400f, camera.Distance);

            // Because the limit is changed during the hold, the restore must leave 250 in place;
            // the lower limit ends at 10.
            camera.maxDistOnDestroy = 250f;
            session.Run("wait 2");

            Assert.Equal(250f, camera.maxDistOnDestroy);
            Assert.Equal(10f, camera.minDistOnDestroy);
        }

        [Fact]
        public void HoldStaysOnTheAnchorWhenTheActiveVesselIsGone()
        {
            var session = Session.CountingDown("Mun", 1000);

            // The active vessel here is the Sundial's own, gone in the blast. So when the hold
            // ends, 43 s after the blast, the camera stays on the anchor.
            Assert.Contains("leaving the camera on the anchor", session.Run("wait 53"));
            Assert.Equal("SundialCameraAnchor", FlightCamera.fetch.Target.gameObject.name);
        }

        [Fact]
        public void AnchorRemovesItselfOnceTheCameraIsRetargeted()
        {
            var session = Session.CountingDown("Mun", 1000);
            // Retargeting to the Bunker 0.1 s after the blast removes the hold object within
            // another 0.1 s.
            session.Run("wait 10.1", "watch Bunker", "wait 0.1");

            Assert.Empty(StandIn.Live<SundialCameraHold>());
            // With the hold gone, its end message never appears and the camera stays on the
            // Bunker.
            Assert.DoesNotContain("Camera hold ended", session.Run("wait 33"));
            Assert.Equal("Bunker", FlightCamera.fetch.Target.gameObject.name);
        }
    }

    public sealed class EffectRuleTests
    {
        [Fact]
        public void ShockFrontShakesTheCameraOnceWhenItPassesIt()
        {
            var session = Session.CountingDown("Kerbin", 1000, "watch Lander");

            // With the Lander watched, the front has not reached the camera 3 s after the blast.
            // It passes between 3 and 5 s, and the camera shakes only once.
            Assert.DoesNotContain("Camera tremor", session.Run("wait 13"));
            Assert.Contains("Camera tremor", session.Run("wait 2"));
            Assert.DoesNotContain("Camera tremor", session.Run("wait 10"));
        }

        [Fact]
        public void BillowsAndFlaresAreDrawnBackToFront()
        {
            var session = Session.CountingDown("Kerbin", 1000);
            session.Run("wait 22");
            SundialDetonationEffect effect = Session.Effects().First();
            Vector3 eye = effect.transform.InverseTransformPoint(FlightCamera.fetch.mainCamera.transform.position);

            // Halo flares are quads of 4 vertices and cloud billows are 74 vertices each. Each
            // group's centroid distance from the eye must not grow along the mesh, so farther
            // groups are drawn first.
            foreach (var (name, size) in new[] { ("Sundial textured fireball halo", 4), ("Sundial animated cloud", 74) })
            {
                Vector3[] vertices = Session.Named<MeshFilter>(effect, name).sharedMesh.vertices;
                float[] distances = Enumerable.Range(0, vertices.Length / size)
                    .Select(i => (vertices.Skip(i * size).Take(size).Aggregate((a, b) => a + b) / size - eye).magnitude)
                    .ToArray();
                Assert.True(distances.Length > 1);
                // A billow's ripples move its centroid a little off its centre.
                for (int i = 1; i < distances.Length; i++) Assert.True(distances[i] <= distances[i - 1] + 20f, name + " " + i);
            }
        }

        [Fact]
        public void VacuumBurstLaysAGroundGlowOnlyOverAnAtmosphere()
        {
            int Quads(string body, int altitude)
            {
                Session.CountingDown(body, altitude).Run("wait 13");
                Vector3[] vertices = Session.Named<MeshFilter>(Session.Effects().First(), "Sundial vacuum burst").sharedMesh.vertices;
                // A quad counts as used if any of its vertices is off the origin, so unused
                // capacity left at zero is not counted.
                return Enumerable.Range(0, vertices.Length / 4).Count(q => vertices.Skip(q * 4).Take(4).Any(v => v.sqrMagnitude > 0f));
            }

            // Bursting at 80000 m over Kerbin adds exactly one quad over the Mun case: the ground
            // glow.
            Assert.Equal(Quads("Mun", 1000) + 1, Quads("Kerbin", 80000));
        }

        [Fact]
        public void BurstQuadsPastCapacityAreDropped()
        {
            new Session("launch Mun 1000");
            var host = new GameObject("burst test");
            // Capacity is 2 quads. Three billboards are laid at 100, 200 and 300 on every axis,
            // but only the first two fit.
            var quads = new SundialBurstQuads(host.transform, null, 2);

            quads.Begin();
            for (int i = 1; i <= 3; i++)
                quads.Billboard(Vector3.one * (100f * i), 1f, SundialBurstQuads.GlowRegion, Color.white, Vector3.right, Vector3.up);
            quads.End();

            Vector3[] vertices = host.transform.GetComponentInChildren<MeshFilter>().sharedMesh.vertices;
            // 8 vertices make two quads, and no vertex past x 250 means the third billboard, at
            // 300, was dropped.
            Assert.Equal(8, vertices.Length);
            Assert.DoesNotContain(vertices, v => v.x > 250f);
        }

        [Fact]
        public void CageIsAttachedOncePerPart()
        {
            var session = new Session("editor");

            // An extra OnStart call before the toggle must still leave exactly one cage among the
            // payload's children, inactive ones included.
            session.Module.OnStart(StartState.Editor);
            string shown = session.Run("set cage true");

            Assert.Single(session.Host.Payload.GetComponentsInChildren<SundialCage>(true));
            Assert.Contains("Cage frame: shown", shown);
        }
    }
}
