/*
 * Drives the payload's player-facing jobs end to end. Each fact builds a Session from text
 * commands, runs more commands, and checks both the returned text and the live state of the
 * module, vessels, camera, lights and meshes. Most facts reach a running countdown through
 * Session.CountingDown. They then step simulated time with "wait", so each assertion lands a known
 * number of seconds after the 10 s countdown ends.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ProjectSundial.Tests
{
    // One test a job of ../shared/jobs.md, run through the example host as a player runs it.
    public sealed class JobTests
    {
        [Fact]
        public void J1_EditorShowsThePartInfo()
        {
            // Each expected line is matched as a substring, so extra lines or a different order in
            // the shown info do not fail the test.
            string shown = new Session().Run("editor");

            Assert.Contains("Sundial Payload", shown);
            Assert.Contains("Proposed yield: 10,000 Mt TNT (10 Gt)", shown);
            Assert.Contains("KSP countdown: 10 s", shown);
            Assert.Contains("KSP fireball radius in atmosphere: 2.8 km", shown);
            Assert.Contains("KSP damage radius in atmosphere: 2200 m", shown);
            Assert.Contains("KSP damage radius in vacuum: 100000 m (parts behind other parts are shielded)", shown);
            Assert.Contains("Optional structural cage (VAB): +3 t, +2500 funds", shown);
        }

        [Fact]
        public void J2_CageIsToggledInTheEditorAndFlownAsBuilt()
        {
            var session = new Session("editor");

            string on = session.Run("set cage true");
            Assert.Contains("Structural cage: On", on);
            // The cage adds the advertised +3 t and +2500 funds: 20.0 t and 12000 become 23.0 t
            // and 14500.
            Assert.Contains("Mass: 23.0 t, cost: 14500", on);
            Assert.Contains("Cage frame: shown on model", on);
            string off = session.Run("set cage false");
            Assert.Contains("Mass: 20.0 t, cost: 12000", off);
            Assert.Contains("Cage frame: hidden on model", off);

            session.Run("set cage true");
            // Launching with the cage on carries the editor choice into flight, so mass, cost and
            // the shown frame stay as built.
            string flight = session.Run("launch Kerbin 1000");
            Assert.Contains("Mass: 23.0 t, cost: 14500", flight);
            Assert.Contains("Cage frame: shown on model", flight);
            // In flight the cage field has no control, so the command is refused and the module's
            // cage flag stays true.
            Assert.Contains("No control for that field here.", session.Run("set cage false"));
            Assert.True(session.Module.cage);
        }

        [Fact]
        public void J3_ArmingTurnsTheEventsOver()
        {
            var session = new Session();
            // Before arming, the part action window offers only the arm event.
            Assert.Contains("Sundial: Safe | [Arm Sundial]", session.Run("launch Kerbin 1000"));

            string armed = session.Run("action Arm Sundial");

            Assert.Contains("Sundial: Armed | [Start Detonation Countdown] | [Disarm / Cancel Countdown]", armed);
            // Once armed, the arm event is no longer in the window, so invoking it by name fails
            // rather than arming again.
            Assert.Contains("The PAW shows no such event.", session.Run("event Arm Sundial"));
        }

        [Fact]
        public void J4_CountdownStartsOnlyArmedAndShowsWholeSeconds()
        {
            var session = new Session("launch Kerbin 1000");
            // Starting from an action while safe is refused, and the deadline keeps its unset
            // value of -1.
            Assert.Contains("Arm the Sundial before starting the countdown.", session.Run("action Start Sundial Countdown"));
            Assert.Equal(-1, session.Module.detonationTime);

            session.Run("event Arm Sundial");
            double now = Planetarium.GetUniversalTime();
            string started = session.Run("event Start Detonation Countdown");
            Assert.Contains("Sundial countdown started (10 s).", started);
            // The deadline is stored as absolute universal time, now plus 10 s, compared to six
            // decimal places.
            Assert.Equal(now + 10, session.Module.detonationTime, 6);

            string waited = session.Run("wait 4");
            // Status is rewritten once per new whole second, so four simulated seconds give
            // exactly four lines. Counting down from 10 with time rounded up, the lines read 9, 8,
            // 7 and 6 as each second passes.
            Assert.Equal(4, Session.Count(waited, "Status: Detonation in"));
            foreach (int seconds in new[] { 9, 8, 7, 6 }) Assert.Contains("Status: Detonation in " + seconds + " s", waited);
        }

        [Fact]
        public void J5_DisarmCancelsTheCountdown()
        {
            var session = Session.CountingDown("Kerbin", 1000);
            // Two seconds into the ten, disarming must return the part to safe and clear the
            // deadline.
            session.Run("wait 2");

            Assert.Contains("Sundial: Safe | [Arm Sundial]", session.Run("event Disarm / Cancel Countdown"));
            Assert.Equal(-1, session.Module.detonationTime);
            // Waiting well past the old deadline shows nothing was left scheduled.
            Assert.DoesNotContain("detonated", session.Run("wait 15"));
            Assert.True(session.Alive("Sundial"));
        }

        [Fact]
        public void J6_DeadlineWaitsWhilePackedAndSurvivesAReload()
        {
            var session = Session.CountingDown("Kerbin", 1000);
            double deadline = session.Module.detonationTime;
            // While packed the deadline passes without a blast, and the status reads pending
            // instead of a seconds count.
            session.Run("pack");

            Assert.Contains("Status: Detonation pending", session.Run("wait 12"));
            Assert.True(session.Alive("Sundial"));
            ModuleSundialPayload before = session.Module;
            // A reload makes a new module instance, which must restore both the armed flag and the
            // exact absolute deadline.
            session.Run("reload");
            Assert.NotSame(before, session.Module);
            Assert.True(session.Module.armed);
            Assert.Equal(deadline, session.Module.detonationTime);
            Assert.True(session.Alive("Sundial"));

            session.Run("unpack");
            // Once unpacked, the overdue deadline fires on the next short step.
            Assert.Contains("Screen: Sundial detonated", session.Run("wait 0.02"));
            Assert.False(session.Alive("Sundial"));
        }

        [Fact]
        public void J7_AtmosphericBlastTakesWhatIsInBlastRadiusAndSetsOffTheOtherPayload()
        {
            var session = Session.CountingDown("Kerbin", 1000);

            // 10.1 s covers the 10 s countdown plus a margin, so the blast falls inside this one
            // wait.
            string shown = session.Run("wait 10.1");

            // There are two detonation messages: this payload's and the second payload's, which
            // the blast set off. On Kerbin at 1000 m neither carries the vacuum suffix.
            Assert.Equal(2, Session.Count(shown, "Screen: Sundial detonated\n"));
            Assert.DoesNotContain("vacuum", shown);
            Assert.False(session.Alive("Sundial"));
            Assert.False(session.Alive("Neighbour"));
            Assert.False(session.Alive("Second Sundial"));
            // The Bunker keeps both parts, and Lander, Station and Relay survive, so the
            // atmospheric damage radius reaches none of them from here.
            Assert.True(session.HasPart("Bunker", "Blast wall") && session.HasPart("Bunker", "Bunker probe"));
            Assert.True(session.Alive("Lander") && session.Alive("Station") && session.Alive("Relay"));
        }

        [Fact]
        public void J8_VacuumBlastReachesFarButNotBehindCoverOrTheHorizon()
        {
            var session = Session.CountingDown("Mun", 1000);

            string shown = session.Run("wait 10.1");

            // On the Mun the vacuum rule applies, and the message reports how many distant vessels
            // were destroyed.
            Assert.Contains("Screen: Sundial detonated in vacuum (1 distant vessel destroyed)", shown);
            Assert.False(session.Alive("Lander"));
            // The blast wall is lost but the probe behind it stays, which is the shielding rule at
            // work.
            Assert.False(session.HasPart("Bunker", "Blast wall"));
            Assert.True(session.HasPart("Bunker", "Bunker probe"));
            Assert.False(session.Alive("Station"));
            Assert.True(session.Alive("Relay"));
            Assert.True(session.Alive("Flag"));
        }

        [Fact]
        public void J9_AtmosphericEffectPlaysItsPartsAndEndsAt100Seconds()
        {
            var session = Session.CountingDown("Kerbin", 1000);
            // Time after the blast adds up across waits: 0.1 s here, 3.1 s after the next wait,
            // 13.1 s after the one after, and 100.1 s at the end.
            string blast = session.Run("wait 10.1");
            SundialDetonationEffect effect = Session.Effects().First();
            Assert.True(Session.Named<Light>(effect, "Project Sundial detonation").intensity > 0f);
            // Right after the blast, the ambient red has left its resting 0.2, and a GUI flash is
            // drawn with alpha above 0.1.
            Assert.NotEqual(0.2f, RenderSettings.ambientLight.r);
            Assert.True(GUI.Drawn.Max(c => c.a) > 0.1f);

            string early = session.Run("wait 3");
            // The tremor is counted over both outputs, so exactly one shake is required in the
            // first 3.1 s.
            Assert.Equal(1, Session.Count(blast + early, "Camera tremor"));
            Assert.Equal(new[] { "Luminous fireball", "Sundial curved shock front", "Sundial heat haze",
                "Sundial textured fireball halo" }, Session.Shown(effect).OrderBy(n => n).ToArray());
            Assert.True(Session.Named<Light>(effect, "Sundial shock wave light").enabled);
            // Three seconds in, the front holds its full strength and its gas still glows orange.
            Assert.Equal(2.4f * .82f, Session.Named<Light>(effect, "Sundial shock wave light").intensity, 3);
            Color32[] tones = Session.Named<MeshFilter>(effect, "Sundial curved shock front").sharedMesh.colors32;
            // Orange shows as some vertex colour of the front mesh whose red exceeds its blue by
            // more than 100.
            Assert.True(tones.Max(c => c.r - c.b) > 100);

            session.Run("wait 10");
            Assert.Contains("Sundial animated cloud", Session.Shown(effect));
            // By 13.1 s the animated cloud has appeared and the ambient red is back at 0.2.
            Assert.Equal(0.2f, RenderSettings.ambientLight.r, 3);
            session.Run("wait 87");
            // At 100.1 s every effect is gone.
            Assert.Empty(Session.Effects());
        }

        [Fact]
        public void J10_VacuumBurstJoltsOnceAndEndsAt42Seconds()
        {
            var session = Session.CountingDown("Mun", 1000);

            // On the Mun, 13 s puts the check 3 s after the blast, when only the vacuum burst mesh
            // is shown.
            string shown = session.Run("wait 13");
            SundialDetonationEffect effect = Session.Effects().First();
            Assert.Equal(new[] { "Sundial vacuum burst" }, Session.Shown(effect));
            // 304 vertices are 76 quads of four.
            Assert.Equal(304, Session.Named<MeshFilter>(effect, "Sundial vacuum burst").sharedMesh.vertexCount);
            Assert.Equal(1, Session.Count(shown, "Camera tremor"));
            Assert.Equal(0.2f, RenderSettings.ambientLight.r, 3);

            session.Run("wait 38.5");
            // At 41.5 s after the blast two effects remain; one second later, at 42.5 s, none do.
            Assert.Equal(2, Session.Effects().Length);
            session.Run("wait 1");
            Assert.Empty(Session.Effects());
        }

        [Fact]
        public void J11_CameraKeepsItsZoomFollowsTheBurstAndGoesBackToALivingActiveVessel()
        {
            // The player switches to the Bunker but watches the Sundial, so the camera's target is
            // lost in the blast.
            var session = Session.CountingDown("Mun", 1000, "switch Bunker", "watch Sundial");
            FlightCamera camera = FlightCamera.fetch;

            session.Run("wait 10.1");
            // The camera moves to an anchor object but keeps its 400 m distance. The zoom-out
            // limit is raised to 400, then drops back to 150 after 1.5 s.
            Assert.Equal("SundialCameraAnchor", camera.Target.gameObject.name);
            Assert.Equal(400f, camera.Distance);
            Assert.Equal(400f, camera.maxDistOnDestroy);
            session.Run("wait 1.5");
            Assert.Equal(150f, camera.maxDistOnDestroy);

            string ended = session.Run("wait 41");
            // About 42.6 s after the blast the hold ends, and the camera targets the active Bunker
            // again in vessel mode.
            Assert.Contains("Camera hold ended. Active vessel: Bunker", ended);
            Assert.Equal(FlightCamera.TargetMode.Vessel, camera.targetMode);
            Assert.Same(session.Host.Vessels["Bunker"], camera.vesselTarget);
        }

        [Fact]
        public void WaveLightSitsOnTheShockFrontsCrestUntilTheFrontEnds()
        {
            var session = Session.CountingDown("Kerbin", 1000);
            // 13 s puts the shock front 3 s into its run.
            session.Run("wait 13");
            SundialDetonationEffect effect = Session.Effects().First();
            Light light = Session.Named<Light>(effect, "Sundial shock wave light");
            Vector3[] front = Session.Named<MeshFilter>(effect, "Sundial curved shock front").sharedMesh.vertices;
            // The camera position is moved into the effect's local space to compare with the local
            // mesh vertices. The crest is then picked by its cosine to the eye in the horizontal
            // x–z plane, ignoring height.
            Vector3 eye = effect.transform.InverseTransformPoint(FlightCamera.fetch.mainCamera.transform.position);

            // The leading crest is the band's eleventh ring of 192; its vertex nearest the eye's direction.
            Vector3 crest = front.Skip(10 * 192).Take(192)
                .OrderByDescending(v => (v.x * eye.x + v.z * eye.z) / Mathf.Sqrt(v.x * v.x + v.z * v.z)).First();
            Assert.True(light.enabled);
            // The light must sit within 3% of the crest's distance from the effect centre, so the
            // tolerance grows as the front expands.
            Assert.True((light.transform.localPosition - crest).magnitude < 0.03f * crest.magnitude);
            Assert.True(light.range >= 1500f && light.intensity > 0f);

            // At 97 s the effect object still exists, since it lasts until 100 s, but the wave
            // light is already off.
            session.Run("wait 94");
            Assert.True(effect != null);
            Assert.False(light.enabled);
        }
    }
}
