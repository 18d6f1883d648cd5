// The example host's console: reads typed commands, hands each to the crew member it names and keeps
// every member's frame loop running. "join" adds a second crew member as a client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new Session(AppContext.BaseDirectory);
            var lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            Console.WriteLine("Commands: " + World.Help);
            while (true)
            {
                session.Frame();
                if (!lines.TryTake(out string line, 33))
                {
                    if (lines.IsCompleted) break;
                    continue;
                }
                if (line.Trim() == "quit") break;
                string reply = session.Run(line);
                if (!string.IsNullOrEmpty(reply)) Console.WriteLine(reply);
            }
            session.Close();
            return 0;
        }
    }

    /// <summary>The crew on this machine: the host and, after "join", one client, each under its own folder.</summary>
    public sealed class Session
    {
        private readonly List<Peer> _peers = new List<Peer>();
        private readonly string _root;

        public Session(string root)
        {
            _root = root;
            _peers.Add(new Peer("host", root, 0));
        }

        public void Frame() { foreach (Peer p in _peers) p.Frame(1f / 30f); }

        public string Run(string line)
        {
            line = line.Trim();
            if (line == "join")
            {
                if (_peers.Count < 2) _peers.Add(new Peer("crew", System.IO.Path.Combine(_root, "crew"), 1));
                return null;
            }
            if (line.StartsWith("wait "))
            {
                int frames = (int)(float.Parse(line.Substring(5), System.Globalization.CultureInfo.InvariantCulture) * 30f);
                for (int i = 0; i < frames; i++) Frame();
                return null;
            }
            Peer target = _peers[0];
            if (line.StartsWith("crew ") && _peers.Count > 1) { target = _peers[1]; line = line.Substring(5); }
            return target.Command(line);
        }

        public void Close() { foreach (Peer p in _peers) p.Close(); }
    }
}
