// The example: starts the plugin on the stand-in Torch without GUI, with its storage in the
// folder named on the command line, calls Update 60 times a second, and after each one acts
// on the lines of standard input that are due (see README). When they end, the plugin's
// queue finishes and it exits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;
using Torch;
using VRageMath;

namespace Garsadex.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args[0] is required: it names the storage folder, which is created if it is missing
            // and handed to Host as a full path.
            Directory.CreateDirectory(args[0]);
            var host = new Host(new TorchServer(), Path.GetFullPath(args[0]));
            host.Init();
            host.OpenSession();
            // site is null unless the vote API or the shop URL points at this machine. vote and
            // order lines then throw, and Do reports them as failed.
            var site = Serve(host.Config.VoteApiUrl, host.Config.EShopUrl);

            var lines = new ConcurrentQueue<string>();
            bool ended = false;
            // Input is read on its own background thread, so a blocking ReadLine never holds up
            // the update loop. ended is written and read with Volatile so that the loop sees the
            // change.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
                Volatile.Write(ref ended, true);
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            var resume = TimeSpan.Zero;
            // Tick n is due n/60 s after the start. A slow tick is made up for by skipping the
            // sleep, so the schedule does not drift.
            for (long updates = 1; ; updates++)
            {
                host.Tick();
                Print(host);
                // Lines run only once the pause returned by the last line has passed. A "run 2"
                // line lets the game tick for two seconds, while every other line returns zero, so
                // several lines run one after another within one tick.
                while (clock.Elapsed >= resume && lines.TryDequeue(out var line))
                    resume = clock.Elapsed + Do(host, site, line);
                // The loop stops only when input has ended, every line has run and the last pause
                // is over.
                if (Volatile.Read(ref ended) && lines.IsEmpty && clock.Elapsed >= resume) break;
                var wait = TimeSpan.FromSeconds(updates / 60.0) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
            // Lets the plugin's queued work finish and prints its last chat lines before the
            // process exits.
            host.WaitForQueue();
            Print(host);
            Environment.Exit(0);
        }

        private static void Print(Host host)
        {
            foreach (var line in host.NewChat()) Console.WriteLine(line);
        }

        /// <summary>The replacement of the outside sites, where the config names an address on this machine.</summary>
        private static WebSite Serve(params string[] urls)
        {
            // Only absolute URLs whose host is a loopback address count. A remote host gets no
            // local replacement.
            var local = urls.Where(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.IsLoopback).ToArray();
            return local.Length > 0 ? new WebSite(local) : null;
        }

        /// <summary>Acts on one line; returns how long the game runs on before the next.</summary>
        private static TimeSpan Do(Host host, WebSite site, string line)
        {
            var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped and take no game time.
            if (w.Length == 0 || w[0].StartsWith("#")) return TimeSpan.Zero;
            // These helpers throw on a missing or malformed word. The catch below turns that into
            // a "failed" line, and the game goes on without a pause.
            ulong Steam(int i) => ulong.Parse(w[i]);
            double Number(int i) => double.Parse(w[i], CultureInfo.InvariantCulture);
            try
            {
                switch (w[0])
                {
                    case "join":
                        // A fourth word equal to admin grants admin; any other fourth word is
                        // ignored.
                        var player = host.Join(Steam(1), w[2], w.Length > 3 && w[3] == "admin");
                        Console.WriteLine($"{player.DisplayName} joined: identity and wallet {player.Identity.IdentityId}");
                        break;
                    case "leave":
                        host.Leave(Steam(1));
                        Console.WriteLine($"{w[1]} left");
                        break;
                    case "move":
                        host.Move(Steam(1), new Vector3D(Number(2), Number(3), Number(4)));
                        break;
                    case "ship":
                        host.Ship(Steam(1));
                        Console.WriteLine($"{w[1]} sits in the cockpit of a ship with a cargo container");
                        break;
                    case "say":
                        // Everything after the Steam ID is joined back with single spaces and used
                        // as the chat text.
                        host.Command(Steam(1), string.Join(" ", w.Skip(2)));
                        break;
                    case "run":
                        return TimeSpan.FromSeconds(Number(1));
                    case "npc":
                        // The words from the eighth one on are the block names for the NPC's grid.
                        var grid = host.Npc(long.Parse(w[1]), w[2], long.Parse(w[3]), new Vector3D(Number(4), Number(5), Number(6)), w.Skip(7).ToArray());
                        Console.WriteLine($"{w[2]} appeared: identity and wallet {w[1]}, balance {w[3]}, grid of {grid.Blocks.Count} blocks");
                        break;
                    case "destroy":
                        // An optional fourth word gives the attacker's Steam ID.
                        host.Destroy(long.Parse(w[1]), w[2], w.Length > 3 ? Steam(3) : 0);
                        Console.WriteLine($"{w[2]} of {w[1]} destroyed" + (w.Length > 3 ? " by " + w[3] : ""));
                        break;
                    case "vote":
                        site.Vote(host.Config.ApiKey, Steam(1));
                        Console.WriteLine($"{w[1]} voted on the vote site");
                        break;
                    case "order":
                        site.Order(host.Config.EShopKey, Steam(1), w[2], w[3], decimal.Parse(w[4], CultureInfo.InvariantCulture));
                        Console.WriteLine($"{w[1]} ordered {w[4]} {w[2]}/{w[3]} on the web shop");
                        break;
                    case "show":
                        Console.WriteLine(host.Show(Steam(1)));
                        break;
                    default:
                        Console.WriteLine("unknown line: " + line);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"line '{line}' failed: {e.Message}");
            }
            return TimeSpan.Zero;
        }
    }
}
