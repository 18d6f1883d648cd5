// Test helper: runs the example host's crew in a fresh folder and keeps what the plug-in logs.
using System;
using System.IO;
using System.Linq;
using Host;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LannoDor.Tests
{
    public sealed class Crew : IDisposable
    {
        private static readonly StringWriter Out = new StringWriter();
        private readonly int _logStart;
        private Session _session;
        public readonly string Root;

        static Crew() => Console.SetOut(TextWriter.Synchronized(Out));

        public Crew(string root = null)
        {
            Root = root ?? Directory.CreateTempSubdirectory("lannodor").FullName;
            _logStart = Out.ToString().Length;
            _session = new Session(Root);
        }

        /// <summary>A crew whose host (or, with who "crew", whose joining member) starts with this .cfg text.</summary>
        public static Crew WithConfig(string cfg, string who = "")
        {
            string root = Directory.CreateTempSubdirectory("lannodor").FullName;
            Directory.CreateDirectory(Path.Combine(root, who, "BepInEx/config"));
            File.WriteAllText(Path.Combine(root, who, "BepInEx/config/lannodor.cfg"), cfg);
            return new Crew(root);
        }

        /// <summary>Everything logged since this crew started.</summary>
        public string Log => Out.ToString().Substring(_logStart);

        /// <summary>Runs each command, then lets the frame loop run.</summary>
        public string Run(params string[] lines)
        {
            string reply = null;
            foreach (string line in lines) reply = _session.Run(line);
            return reply;
        }

        public string Screen(string who = "") => _session.Run(who + "screen");

        public string[] Files(string folder, string pattern, string who = "") =>
            Directory.Exists(Path.Combine(Root, who, "save/LannoDor", folder))
                ? Directory.GetFiles(Path.Combine(Root, who, "save/LannoDor", folder), pattern, SearchOption.AllDirectories).OrderBy(f => f).ToArray()
                : new string[0];

        /// <summary>Closes this crew and starts it again in the same folder, as when the game restarts.</summary>
        public void Restart()
        {
            _session.Close();
            _session = new Session(Root);
        }

        public void Dispose() => _session.Close();
    }
}
