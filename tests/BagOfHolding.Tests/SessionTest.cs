using System;
using System.IO;
using BagOfHolding.Example;
using Xunit;

namespace BagOfHolding.Tests
{
    // The plug-in's statics, Harmony's patches and the engine's frame loop are process-wide: every
    // test runs in this one collection, one at a time, each from a fresh session.
    [CollectionDefinition("session", DisableParallelization = true)]
    public sealed class SessionCollection { }

    [Collection("session")]
    public abstract class SessionTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "bag-tests-" + Guid.NewGuid().ToString("N"));
        private Session session;

        // Starts the plug-in through the example's host code, offline, in a folder of its own.
        protected Session Start(string[] with = null, Action<string> beforeStart = null)
        {
            Directory.CreateDirectory(Folder);
            beforeStart?.Invoke(Folder);
            session = Session.Start(new SessionOptions
            {
                Offline = true,
                Folder = Folder,
                SaveFile = Path.Combine(Folder, "save"),
                With = with ?? new string[0],
            });
            return session;
        }

        // Runs command lines as a player would type them and returns what they printed.
        protected string Run(params string[] lines)
        {
            var output = "";
            foreach (var line in lines) output += session.Run(line);
            return output;
        }

        // The plug-in's classes are internal: tests reach them by name.
        protected static Type PluginType(string name) => typeof(Plugin).Assembly.GetType("BagOfHolding." + name, true);

        public void Dispose()
        {
            session?.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
