// The example's entry: `dotnet run --project example [-- --host PORT | --join PORT] [--with NAME,...] [--vanilla]`
// (--vanilla: a player without the plug-in). Starts a session, then runs the commands read from
// standard input, one a line, until it ends.
using System;
using System.Globalization;
using System.Linq;

namespace BagOfHolding.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new SessionOptions();
            for (int i = 0; i < args.Length; i++)
            {
                // Null for the last argument; int.TryParse then fails and the --with guard fails,
                // so a flag missing its value ends in the usage text.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    // NumberStyles.None takes only plain digits, with no sign or spaces. Hosting
                    // and joining both turn on real time, and i++ steps over the port already
                    // read.
                    case "--host" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int host):
                        options.HostPort = host;
                        options.RealTime = true;
                        i++;
                        break;
                    case "--join" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int join):
                        options.JoinPort = join;
                        options.RealTime = true;
                        i++;
                        break;
                    case "--vanilla":
                        options.Vanilla = true;
                        break;
                    // Names are split on commas and trimmed; an empty name, as from "a,,b", is
                    // kept.
                    case "--with" when value != null:
                        options.With = value.Split(',').Select(n => n.Trim()).ToArray();
                        i++;
                        break;
                    // An unknown argument or a flag with a bad or missing value exits with 2; a
                    // failed start exits with 1 and a normal end with 0.
                    default:
                        Console.Error.WriteLine("Usage: Example [--host PORT | --join PORT] [--with lethalconfig,improvedbeltbag,backmuscles] [--vanilla]");
                        return 2;
                }
            }

            Session session;
            try
            {
                session = Session.Start(options);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not start: " + e.Message);
                return 1;
            }
            // Standard input ending (ReadLine giving null) ends the loop, and the session is
            // disposed with it.
            using (session)
            {
                Console.WriteLine(session.Network.IsHost
                    ? $"Hosting on 127.0.0.1:{session.Network.Port}." : $"Joined 127.0.0.1:{session.Network.Port} as client {session.Network.LocalClientId}.");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Blank and comment lines give "", so they print nothing.
                    string output = session.Run(line);
                    if (output.Length > 0)
                        Console.WriteLine(output);
                }
            }
            return 0;
        }
    }
}
