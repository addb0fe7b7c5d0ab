using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ProjectSundial;
using ProjectSundial.Example;
using UnityEngine;
using Xunit;

// The stand-in's game state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectSundial.Tests
{
    /// <summary>
    /// The example host driven with typed commands, as a player drives it; each call returns what it printed.
    /// </summary>
    internal sealed class Session
    {
        private readonly StringWriter output = new StringWriter();

        internal Session(params string[] commands)
        {
            Host = new Host(output);
            Run(commands);
        }

        internal Host Host { get; }

        internal ModuleSundialPayload Module => Host.Module;

        internal string Run(params string[] commands)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string command in commands) Host.Execute(command);
            return output.ToString().Substring(start);
        }

        // A flight over body with the payload armed and counting down from its 10 s.
        internal static Session CountingDown(string body, int altitude, params string[] before)
        {
            var session = new Session("launch " + body + " " + altitude);
            session.Run(before);
            session.Run("event Arm Sundial", "event Start Detonation Countdown");
            return session;
        }

        internal bool Alive(string vessel) => Host.Vessels[vessel].state != Vessel.State.DEAD;

        internal bool HasPart(string vessel, string title) => Host.Vessels[vessel].parts.Any(p => p.partInfo.title == title);

        internal static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

        internal static SundialDetonationEffect[] Effects() => StandIn.Live<SundialDetonationEffect>().ToArray();

        internal static string[] Shown(Component effect) =>
            effect.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).Select(r => r.gameObject.name).ToArray();

        internal static T Named<T>(Component root, string name) where T : Component =>
            root.GetComponentsInChildren<T>(true).Single(c => c.gameObject.name == name);
    }
}
