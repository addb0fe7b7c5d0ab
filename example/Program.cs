/*
 * Runs the payload part through the editor and flight scenes from text commands, one a line, and
 * prints the part window, mass and cost, camera, status, effects and log lines as they change. The
 * editor builds the part from the cfg plus the craft it last saved, and it saves again on every
 * field change, so a later launch builds the flight payload with those values. Launch resets the
 * world and places bodies, vessels at set surface distances and the flight camera before any
 * module starts. Wait steps fixed frames and reports only what differs from what was last shown,
 * and every command ends by forwarding the lines printed while it ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ProjectSundial;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ProjectSundial.Example
{
    /// <summary>
    /// Does the game's part for the plug-in: loads the payload part from its cfg, builds the editor or the flight
    /// scene on the stand-in, runs its frames and prints what a player would see. Commands come one a line.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// One simulated frame in seconds, so 50 frames make a second: "wait 1" runs 50 frames, the
        /// 250-frame effect interval is 5 s and the 10 calm frames before a new tremor are 0.2 s.
        /// </summary>
        private const float FrameTime = 0.02f;
        /// <summary>
        /// World x and z. The active vessel sits over the pole with up along world y, so these are
        /// the horizontal directions AddVessel spreads vessels toward.
        /// </summary>
        private static readonly Vector3 East = Vector3.right;
        private static readonly Vector3 North = Vector3.forward;

        private readonly ConfigNode cfg;
        private readonly TextWriter output;
        // Each effect's number in the order they showed, and its frames so far.
        private readonly Dictionary<SundialDetonationEffect, (int Number, int Frames)> effects =
            new Dictionary<SundialDetonationEffect, (int Number, int Frames)>();
        /// <summary>
        /// Last number handed to an effect; Launch clears the table but not this count, so effect
        /// numbers keep rising across launches.
        /// </summary>
        private int effectCount;
        // The payload's persistent fields as the editor left them: the craft that is launched.
        private ConfigNode craft;
        /// <summary>
        /// Status last printed. ShowPart sets it without printing, so Wait announces only a change
        /// that comes after the part window was shown.
        /// </summary>
        private string shownStatus;
        /// <summary>
        /// The whole camera line last printed, kept so an unchanged camera prints nothing.
        /// </summary>
        private string shownCamera;
        /// <summary>
        /// Starts at 10 so the first tremor is reported at once.
        /// </summary>
        private int calmFrames = 10;

        public Part Payload;
        /// <summary>
        /// Vessels by name for switch and watch; a later vessel with the same name replaces the
        /// earlier one here.
        /// </summary>
        public readonly Dictionary<string, Vessel> Vessels = new Dictionary<string, Vessel>();

        public Host(TextWriter output)
        {
            this.output = output;
            // The game loads every plug-in in GameData before it reads the parts.
            Assembly.Load("ProjectSundial");
            // Only the PART node is kept; Editor, Launch and Reload all build payloads from it.
            cfg = ConfigNode.Load(FindCfg()).GetNode("PART");
        }

        /// <summary>
        /// Null until a part is built, and looked up again on each use, so after Reload it names
        /// the new part's module.
        /// </summary>
        public ModuleSundialPayload Module => Payload == null ? null : Payload.FindModuleImplementing<ModuleSundialPayload>();

        public static void Main()
        {
            var host = new Host(Console.Out);
            Console.WriteLine("Project Sundial on the KSP stand-in. Commands: editor, set, launch, event, action, wait, " +
                "pack, unpack, reload, switch, watch.");
            string line;
            while ((line = Console.ReadLine()) != null) host.Execute(line);
        }

        public void Execute(string line)
        {
            // Splits into the command word and the rest at the first run of spaces: "set delay 5"
            // gives "set" and "delay 5". A blank line returns before anything is echoed.
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            output.WriteLine("> " + line.Trim());
            switch (words[0])
            {
                case "editor": Editor(); break;
                case "set": Set(rest); break;
                case "launch": Launch(rest); break;
                case "event": Event(rest); break;
                case "action": Action(rest); break;
                // Seconds are parsed with the invariant culture, so "wait 1.5" means 75 frames on
                // any system; text that is not a number throws a FormatException out of Execute.
                case "wait": Wait(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
                case "pack": Pack(true); break;
                case "unpack": Pack(false); break;
                case "reload": Reload(); break;
                case "switch": Switch(rest, true); break;
                case "watch": Switch(rest, false); break;
                default: output.WriteLine("Unknown command."); break;
            }
            // Forwards whatever the command or the modules printed and nothing has said yet; the
            // list is emptied each time, so no line shows twice.
            Drain();
        }

        private static string FindCfg()
        {
            const string relative = "GameData/ProjectSundial/Parts/SundialPayload/part.cfg";
            // Tries the working folder, then the program's folder, each walking up through its
            // parents, so a program started from a nested build folder still finds the GameData
            // tree higher up.
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
                {
                    string path = Path.Combine(folder.FullName, relative);
                    if (File.Exists(path)) return path;
                }
            }
            throw new FileNotFoundException("No " + relative + " above the working folder.");
        }

        private void Editor()
        {
            // Reset first, then the scene, so the part is built and started in the editor scene;
            // building with craft brings back values set in an earlier editor session.
            StandIn.Reset();
            HighLogic.LoadedScene = GameScenes.EDITOR;
            Payload = PartLoader.Build(cfg, craft);
            Payload.ModulesOnStart(StartState.Editor);
            StandIn.Frame(FrameTime);
            output.WriteLine(Payload.partInfo.title);
            // Each module's GetInfo text, as the editor's part info lists it.
            foreach (PartModule module in Payload.Modules) output.WriteLine(module.GetInfo());
            ShowPart();
        }

        private void Set(string rest)
        {
            string[] words = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            // Fields are found by their code name, not the guiName shown in the part window; an
            // unknown name, a missing value or no payload gives null and so "No control".
            BaseField field = Module == null || words.Length < 2 ? null : Module.Fields[words[0]];
            bool flight = HighLogic.LoadedSceneIsFlight;
            // The game offers a control only where the field shows and its control's scene is the current one.
            bool control = field != null && (flight
                ? field.guiActive && field.uiControlFlight != null
                : field.guiActiveEditor && field.uiControlEditor != null);
            if (!control)
            {
                output.WriteLine("No control for that field here.");
                return;
            }
            // The text is converted to the field's own type: "true" or "false" for a bool,
            // invariant-culture numbers otherwise. Text that does not convert throws.
            field.Read(words[1]);
            StandIn.Frame(FrameTime);
            // Only editor changes reach the saved craft. A change made in flight lives on the
            // flying part alone until Reload keeps it.
            if (HighLogic.LoadedSceneIsEditor) SaveCraft();
            ShowPart();
        }

        private void SaveCraft()
        {
            // The craft is replaced whole and holds a single MODULE node with the payload module's
            // persistent fields, which PartLoader.Build matches by module name.
            craft = new ConfigNode("PART");
            Module.Save(craft.AddNode("MODULE"));
        }

        private void ShowPart()
        {
            bool editor = HighLogic.LoadedSceneIsEditor;
            var shown = new List<string>();
            foreach (PartModule module in Payload.Modules)
            {
                foreach (BaseField field in module.Fields)
                {
                    // A field is listed only where it shows in the current scene; the same field
                    // can show in the editor and not in flight.
                    if (editor ? !field.guiActiveEditor : !field.guiActive) continue;
                    object value = field.GetValue();
                    // A toggle for the current scene shows its own on and off texts in place of
                    // True or False; the cast needs the field to be a bool.
                    if ((editor ? field.uiControlEditor : field.uiControlFlight) is UI_Toggle toggle)
                        value = (bool)value ? toggle.enabledText : toggle.disabledText;
                    shown.Add(field.guiName + ": " + value);
                }
                foreach (BaseEvent e in module.Events)
                    if (e.active && (editor ? e.guiActiveEditor : e.guiActive)) shown.Add("[" + e.guiName + "]");
            }
            output.WriteLine("PAW: " + string.Join(" | ", shown));
            // Mass and cost each add what the modules report to the part's own. The format prints
            // 1.2 t as "1.2" and 1.25 t as "1.25", and rounds cost to a whole number.
            output.WriteLine(string.Format("Mass: {0:0.0##} t, cost: {1:0}",
                Payload.mass + Payload.GetModuleMass(Payload.mass), Payload.partInfo.cost + Payload.GetModuleCosts(Payload.partInfo.cost)));
            // Inactive children are searched too, so a hidden frame is still found; the name
            // printed is that of the object two levels above the renderer.
            MeshRenderer frame = Payload.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(r => r.gameObject.name == "Sundial cage frame");
            output.WriteLine(frame == null ? "Cage frame: none"
                : "Cage frame: " + (frame.gameObject.activeInHierarchy ? "shown" : "hidden") + " on " + frame.transform.parent.parent.gameObject.name);
            shownStatus = Module.status;
        }

        private void Launch(string rest)
        {
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The first word picks the body: none or "Kerbin" gives Kerbin, and any other word
            // gives the Mun. "launch Mun 5000" puts the craft 5000 m over the Mun; altitude
            // defaults to 1000 m.
            bool moon = words.Length > 0 && words[0] != "Kerbin";
            double altitude = words.Length > 1 ? double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture) : 1000;
            StandIn.Reset();
            effects.Clear();
            Vessels.Clear();
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            StandIn.UniversalTime = 5000;
            // The Sun is set far off along all three axes, and the body the craft is not over is
            // moved 12,000 km along x, so neither lies near the vessels.
            FlightGlobals.Bodies.Add(new CelestialBody { bodyName = "Sun", position = new Vector3d(1.3e10, 4e9, 2e9), Radius = 2.6e8 });
            var kerbin = new CelestialBody { bodyName = "Kerbin", Radius = 600000, atmosphere = true, atmosphereDepth = 70000 };
            var mun = new CelestialBody { bodyName = "Mun", Radius = 200000 };
            FlightGlobals.Bodies.Add(kerbin);
            FlightGlobals.Bodies.Add(mun);
            CelestialBody body = moon ? mun : kerbin;
            // The active vessel sits at the origin, over the body's pole, so local up is world up.
            body.position = new Vector3d(0, -(body.Radius + altitude), 0);
            (moon ? kerbin : mun).position = new Vector3d(1.2e7, 0, 0);

            // With arc 0 the angle is 0. AddVessel adds (0, R + altitude, 0) to the body's centre
            // at (0, -(R + altitude), 0), which puts this vessel exactly on the origin.
            Vessel sundial = AddVessel("Sundial", body, Vector3.zero, 0, altitude, VesselType.Ship);
            // Built with the editor's craft, or from the cfg alone when no editor session saved
            // one.
            Payload = AddPayload(sundial, craft);
            AddPart(sundial, "Probe core", new Vector3(0f, -4f, 0f), Vector3.one);
            // On Kerbin at 1000 m, 1000 m of arc is 1/600 rad. The pod sits about 1001.7 m north
            // of the origin and about 0.8 m lower, where the surface curves away.
            AddPart(AddVessel("Neighbour", body, North, 1000, altitude, VesselType.Ship), "Command pod", Vector3.zero, Vector3.one * 2f);
            // A second payload from the cfg alone, so it carries the cfg's values rather than the
            // editor's.
            AddPayload(AddVessel("Second Sundial", body, -East, 1500, altitude, VesselType.Ship), null);
            // A base 4 km east: a 2 × 30 × 30 m wall at its root and a probe 15 m farther east,
            // behind the wall as seen from the payload.
            Vessel bunker = AddVessel("Bunker", body, East, 4000, altitude, VesselType.Base);
            AddPart(bunker, "Blast wall", Vector3.zero, new Vector3(2f, 30f, 30f));
            AddPart(bunker, "Bunker probe", new Vector3(15f, 0f, 0f), Vector3.one);
            AddPart(AddVessel("Lander", body, -North, 5000, altitude, VesselType.Lander), "Lander can", Vector3.zero, Vector3.one * 2f);
            // These three are marked unloaded after AddVessel marked them loaded, so Switch
            // refuses them. The Relay and Flag stand at altitude 0, and the Station is 40 km above
            // the payload's height.
            AddVessel("Station", body, East, 0, altitude + 40000, VesselType.Station).loaded = false;
            AddVessel("Relay", body, East, 40000, 0, VesselType.Relay).loaded = false;
            AddVessel("Flag", body, -North, 1000, 0, VesselType.Flag).loaded = false;

            // The flight camera gets one child camera, "Camera 00", which is both the main camera
            // and the only entry in cameras. It and the CameraManager exist before the active
            // vessel is set and the modules start.
            var cameraObject = new GameObject("FlightCamera");
            FlightCamera.fetch = cameraObject.AddComponent<FlightCamera>();
            var eye = new GameObject("Camera 00");
            eye.transform.SetParent(cameraObject.transform, false);
            FlightCamera.fetch.mainCamera = eye.AddComponent<Camera>();
            FlightCamera.fetch.cameras = new[] { FlightCamera.fetch.mainCamera };
            CameraManager.Instance = new CameraManager();
            FlightGlobals.SetActiveVessel(sundial);
            // Every part of every loaded vessel is started in flight, both payloads included, and
            // one frame runs before the first report.
            foreach (Vessel vessel in FlightGlobals.VesselsLoaded)
                foreach (Part part in vessel.parts) part.ModulesOnStart(StartState.Flying);
            StandIn.Frame(FrameTime);
            output.WriteLine(string.Format("Flight: Sundial at {0:0} m over {1}; the camera watches it from {2:0} m.",
                altitude, body.bodyName, FlightCamera.fetch.Distance));
            ShowCamera();
            ShowPart();
        }

        // A vessel whose root lies arc metres along the body's surface from the origin, toward direction.
        private Vessel AddVessel(string vesselName, CelestialBody body, Vector3 direction, double arc, double altitude, VesselType type)
        {
            // The arc is measured on the surface radius but placed at radius R + altitude, so
            // horizontal spacing grows with height. Only the x and z of direction are used.
            double angle = arc / body.Radius, r = body.Radius + altitude;
            Vector3d position = body.position + new Vector3d(direction.x * Math.Sin(angle) * r, Math.Cos(angle) * r,
                direction.z * Math.Sin(angle) * r);
            var vessel = new GameObject(vesselName).AddComponent<Vessel>();
            vessel.transform.position = position;
            vessel.vesselName = vesselName;
            vessel.mainBody = body;
            vessel.loaded = true;
            vessel.vesselType = type;
            FlightGlobals.Vessels.Add(vessel);
            Vessels[vesselName] = vessel;
            return vessel;
        }

        private Part AddPayload(Vessel vessel, ConfigNode saved)
        {
            Part part = PartLoader.Build(cfg, saved);
            Join(vessel, part, Vector3.zero);
            return part;
        }

        private static void AddPart(Vessel vessel, string title, Vector3 offset, Vector3 size)
        {
            var part = new GameObject(title).AddComponent<Part>();
            part.partInfo = new AvailablePart { title = title };
            part.gameObject.AddComponent<BoxCollider>().size = size;
            Join(vessel, part, offset);
        }

        private static void Join(Vessel vessel, Part part, Vector3 offset)
        {
            // The part is parented with worldPositionStays false and then given the offset as a
            // local position, so the offset is measured from the vessel root.
            part.transform.SetParent(vessel.transform, false);
            part.transform.localPosition = offset;
            part.vessel = vessel;
            vessel.parts.Add(part);
        }

        private bool InFlight()
        {
            if (HighLogic.LoadedSceneIsFlight) return true;
            output.WriteLine("Not in flight.");
            return false;
        }

        private void Event(string guiName)
        {
            bool editor = HighLogic.LoadedSceneIsEditor;
            // The event is looked up by the name the part window shows in brackets, not by its
            // method name; with no payload it is null.
            BaseEvent e = Module?.Events.Find(x => x.guiName == guiName);
            // Only an event that the PAW shows can be clicked.
            if (e == null || !e.active || !(editor ? e.guiActiveEditor : e.guiActive))
            {
                output.WriteLine("The PAW shows no such event.");
                return;
            }
            e.Invoke();
            // Lines printed by the event come out before the part window; Execute drains again
            // afterwards.
            Drain();
            ShowPart();
        }

        private void Action(string guiName)
        {
            // Actions run only in flight, and unlike events they are not checked against the part
            // window.
            if (!InFlight()) return;
            BaseAction action = Module?.Actions.Find(x => x.guiName == guiName);
            if (action == null)
            {
                output.WriteLine("No such action.");
                return;
            }
            // Each call gets a new, empty parameter.
            action.Invoke(new KSPActionParam());
            Drain();
            ShowPart();
        }

        private void Pack(bool packed)
        {
            if (!InFlight()) return;
            FlightGlobals.ActiveVessel.packed = packed;
            output.WriteLine(FlightGlobals.ActiveVessel.vesselName + (packed ? " packed (time warp)." : " unpacked."));
        }

        // A save and a load: the payload's persistent fields kept, the part built again from its cfg and started.
        private void Reload()
        {
            if (!InFlight() || Payload == null)
            {
                output.WriteLine("Nothing to reload.");
                return;
            }
            // A new node each time; the printed text is exactly what the rebuild below receives.
            var saved = new ConfigNode("PART");
            Module.Save(saved.AddNode("MODULE"));
            output.WriteLine("Saved:\n" + saved);
            Vessel vessel = Payload.vessel;
            // The old part leaves the vessel's parts list before its object is destroyed. The new
            // one joins at the vessel root, is started in flight and gets one frame, and Payload
            // then names it.
            vessel.parts.Remove(Payload);
            Object.Destroy(Payload.gameObject);
            Payload = AddPayload(vessel, saved);
            Payload.ModulesOnStart(StartState.Flying);
            StandIn.Frame(FrameTime);
            ShowPart();
        }

        private void Switch(string vesselName, bool active)
        {
            if (!InFlight()) return;
            // A name that is unknown, or whose vessel is unloaded or dead, is refused, so Station,
            // Relay and Flag can never be picked.
            if (!Vessels.TryGetValue(vesselName, out Vessel vessel) || !vessel.loaded || vessel.state == Vessel.State.DEAD)
            {
                output.WriteLine("No such vessel here.");
                return;
            }
            // switch changes the active vessel; watch only moves the camera onto the vessel and
            // leaves the active one as it was.
            if (active) FlightGlobals.SetActiveVessel(vessel);
            else FlightCamera.fetch.SetTarget(vessel.transform, true, FlightCamera.TargetMode.Vessel);
            ShowCamera();
        }

        private void Wait(double seconds)
        {
            // Seconds become a whole number of frames: "wait 1" runs 50, and "wait 0.005" rounds
            // to 0 and runs none.
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int frame = 0; frame < frames; frame++)
            {
                StandIn.Frame(FrameTime);
                Drain();
                if (Module != null && Module.status != shownStatus)
                {
                    shownStatus = Module.status;
                    Say("Status: " + shownStatus);
                }
                // A tremor is new after a fifth of a second without one.
                if (StandIn.Tremor > 0f && calmFrames >= 10) Say(string.Format("Camera tremor: {0:0.00} degrees", StandIn.Tremor));
                // A tremor frame sets the count to 0 and a calm one adds 1. A tremor lasting five
                // frames is reported once, on its first frame, and the next one is reported only
                // after ten calm frames.
                calmFrames = StandIn.Tremor > 0f ? 0 : calmFrames + 1;
                ShowEffects();
                if (HighLogic.LoadedSceneIsFlight) ShowCamera();
            }
        }

        private void ShowEffects()
        {
            foreach (SundialDetonationEffect effect in StandIn.Live<SundialDetonationEffect>())
            {
                // A newly seen effect takes the next number and starts at 0 frames. seen keeps the
                // count from before this frame, so the effect is described at age 0, then at 5 s,
                // 10 s and so on.
                if (!effects.TryGetValue(effect, out var seen)) seen = (++effectCount, 0);
                effects[effect] = (seen.Number, seen.Frames + 1);
                // One line when it shows, then every 5 s of its life.
                if (seen.Frames % 250 == 0) Say(Describe(effect, seen.Number, seen.Frames * FrameTime));
            }
            // An effect counts as ended once it compares equal to null. The keys are copied with
            // ToList first because removing entries while enumerating a dictionary throws.
            foreach (SundialDetonationEffect gone in effects.Keys.Where(e => e == null).ToList())
            {
                // The age is frames seen times 0.02 s, so 150 frames read "3.0 s".
                Say(string.Format("Effect {0} ended after {1:0.0} s.", effects[gone].Number, effects[gone].Frames * FrameTime));
                effects.Remove(gone);
            }
        }

        private static string Describe(SundialDetonationEffect effect, int number, float age)
        {
            // Only enabled renderers and lights count. Each renderer's object needs a MeshFilter
            // with a shared mesh, whose vertex count is printed beside its name.
            IEnumerable<string> renderers = effect.GetComponentsInChildren<MeshRenderer>()
                .Where(r => r.enabled)
                .Select(r => r.gameObject.name + " (" + r.GetComponent<MeshFilter>().sharedMesh.vertexCount + ")");
            IEnumerable<string> lights = effect.GetComponentsInChildren<Light>()
                .Where(l => l.enabled)
                .Select(l => string.Format("{0} {1:0.00}", l.gameObject.name, l.intensity));
            // The veil is the greatest alpha among the colours in GUI.Drawn, or 0 when there are
            // none.
            float veil = GUI.Drawn.Count == 0 ? 0f : GUI.Drawn.Max(c => c.a);
            return string.Format("Effect {0} at {1:0.0} s: renderers [{2}]; lights [{3}]; ambient {4}; veil {5:0.00}",
                number, age, string.Join(", ", renderers), string.Join(", ", lights), RenderSettings.ambientLight, veil);
        }

        private void ShowCamera()
        {
            FlightCamera camera = FlightCamera.fetch;
            string target = camera.Target == null ? "none" : camera.Target.gameObject.name;
            string shown = string.Format("Camera: {0} ({1}), {2:0} m, on-destroy limits {3:0}-{4:0} m; active vessel {5}",
                target, camera.targetMode, camera.Distance, camera.minDistOnDestroy, camera.maxDistOnDestroy,
                FlightGlobals.ActiveVessel.vesselName);
            // The whole line is compared, so a new target, mode or active vessel prints it again;
            // a distance change that leaves the rounded metres the same does not.
            if (shown == shownCamera) return;
            shownCamera = shown;
            Say(shown);
        }

        private void Drain()
        {
            foreach (string line in StandIn.Printed) Say(line);
            StandIn.Printed.Clear();
        }

        private void Say(string line)
        {
            // In flight each line is prefixed with the universal time to two decimals; in other
            // scenes it is printed bare.
            output.WriteLine(HighLogic.LoadedSceneIsFlight
                ? string.Format("[UT {0:0.00}] {1}", Planetarium.GetUniversalTime(), line)
                : line);
        }
    }
}
