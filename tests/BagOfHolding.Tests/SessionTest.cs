using System;
using System.Diagnostics;
using System.Globalization;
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

        // A host on a free loopback port, paced to the clock, for a second player to join.
        protected Session StartHosting()
        {
            Directory.CreateDirectory(Folder);
            return session = Session.Start(new SessionOptions { Folder = Folder, SaveFile = Path.Combine(Folder, "save"), RealTime = true });
        }

        // The second player: the example in a process of its own, joined to the host, taking commands.
        // It runs frames only while it has commands: it gets a quarter second of them each quarter second.
        protected sealed class Client : IDisposable
        {
            private readonly Process process;
            private readonly System.Threading.Timer feed;
            private bool closed;

            public Client(Session host, string folder)
            {
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    WorkingDirectory = Directory.CreateDirectory(folder).FullName,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };
                foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--join", host.Network.Port.ToString(CultureInfo.InvariantCulture) })
                    start.ArgumentList.Add(arg);
                process = Process.Start(start);
                process.OutputDataReceived += (sender, line) => { };
                process.BeginOutputReadLine();
                feed = new System.Threading.Timer(_ => Send("wait 0.25"), null, 0, 250);
            }

            public void Send(params string[] lines)
            {
                lock (process)
                {
                    if (closed)
                        return;
                    foreach (var line in lines)
                        process.StandardInput.WriteLine(line);
                    process.StandardInput.Flush();
                }
            }

            public void Dispose()
            {
                feed.Dispose();
                lock (process)
                {
                    closed = true;
                    process.StandardInput.Close();
                }
                if (!process.WaitForExit(10000))
                    process.Kill();
                process.Dispose();
            }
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
