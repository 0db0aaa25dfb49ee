using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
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

        // The other player: the example in a child process, its output collected as it comes.
        protected sealed class Peer : IDisposable
        {
            private readonly Process process;
            private readonly List<string> lines = new List<string>();
            private Timer feed;
            private bool closed;

            public int Port { get; private set; }

            public Peer(string folder, params string[] args)
            {
                Directory.CreateDirectory(folder);
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    WorkingDirectory = folder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
                foreach (string arg in args.Where(a => a != null))
                    start.ArgumentList.Add(arg);
                process = Process.Start(start);
                process.OutputDataReceived += (_, e) => Collect(e.Data);
                process.ErrorDataReceived += (_, e) => Collect(e.Data);
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // A host on a free port, kept running.
            public static Peer Host(string folder, params string[] args)
            {
                var peer = new Peer(folder, new[] { "--host", "0" }.Concat(args).ToArray());
                string hosting = peer.WaitFor("Hosting on 127.0.0.1:");
                peer.Port = int.Parse(hosting.Substring(hosting.LastIndexOf(':') + 1).TrimEnd('.'), CultureInfo.InvariantCulture);
                peer.KeepRunning();
                return peer;
            }

            // The example runs frames only while it has commands: it gets a quarter second of them
            // each quarter second (it keeps to the clock).
            public void KeepRunning() => feed = new Timer(_ => Send("wait 0.25"), null, 0, 250);

            private void Collect(string line)
            {
                if (line != null)
                    lock (lines)
                        lines.Add(line);
            }

            public string WaitFor(string text)
            {
                for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(10))
                {
                    lock (lines)
                    {
                        string found = lines.FirstOrDefault(l => l.Contains(text));
                        if (found != null)
                            return found;
                    }
                    if (process.HasExited)
                        break;
                }
                lock (lines)
                    throw new TimeoutException($"The other player never printed \"{text}\":\n" + string.Join("\n", lines));
            }

            public void Send(params string[] lines)
            {
                lock (process)
                {
                    try
                    {
                        if (!closed && !process.HasExited)
                        {
                            foreach (string line in lines)
                                process.StandardInput.WriteLine(line);
                            process.StandardInput.Flush();
                        }
                    }
                    catch (IOException)
                    {
                        // It has just ended: its output tells why.
                    }
                }
            }

            public void Dispose()
            {
                feed?.Dispose();
                lock (process)
                {
                    closed = true;
                    process.StandardInput.Close();
                }
                if (!process.WaitForExit(5000))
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
