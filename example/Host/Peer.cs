// One crew member: the stand-in engine, the game and the plug-in loaded into an assembly load context
// of their own, so each member has its own statics as on its own machine. Only the network loopback
// is shared between them.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Host
{
    public sealed class Peer
    {
        private static readonly string[] Own = { "Stubs", "LannoDor", "Host", "StbImageSharp", "StbImageWriteSharp" };
        private readonly object _world;
        private readonly MethodInfo _frame, _command, _close;

        public Peer(string name, string root, ulong clientId)
        {
            var context = new Context(name);
            Type world = context.LoadFromAssemblyName(new AssemblyName("Host")).GetType("Host.World");
            _world = Activator.CreateInstance(world, name, root, clientId);
            _frame = world.GetMethod("Frame");
            _command = world.GetMethod("Command");
            _close = world.GetMethod("Close");
        }

        public void Frame(float dt) => _frame.Invoke(_world, new object[] { dt });
        public string Command(string line) => (string)_command.Invoke(_world, new object[] { line });
        public void Close() => _close.Invoke(_world, null);

        private sealed class Context : AssemblyLoadContext
        {
            public Context(string name) : base(name) { }

            protected override Assembly Load(AssemblyName name)
            {
                if (Array.IndexOf(Own, name.Name) < 0) return null;
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                if (name.Name != "LannoDor") return LoadFromAssemblyPath(path);
                // Harmony finds patch methods by module id, so each member's copy of the plug-in gets
                // an id of its own, as it would have on its own machine.
                byte[] image = File.ReadAllBytes(path);
                byte[] id = Assembly.LoadFile(path).ManifestModule.ModuleVersionId.ToByteArray();
                int at = image.AsSpan().IndexOf(id);
                Guid.NewGuid().ToByteArray().CopyTo(image, at);
                return LoadFromStream(new MemoryStream(image), new MemoryStream(File.ReadAllBytes(Path.ChangeExtension(path, ".pdb"))));
            }
        }
    }
}
