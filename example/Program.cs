/*
 * Drives the plug-in from a script on standard input. It fills a table of versions to report,
 * serves that table from a local version service, and puts the service's address into the
 * QUESTTRACKER_UPDATE_API environment variable. It then builds the world, starts the host and runs
 * one command per line until input ends. Each command is echoed after "> " and handed to Run,
 * which either changes the world and then calls Host.Frame, or acts on the host directly. A bad
 * argument prints "? " with the message, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Assets.Scripts._Data.MapsAndStages;
using Stubs;
using UnityEngine;

namespace QuestTracker.Example;

/// <summary>
/// Starts the plug-in in a small game world and reads commands from standard input, one a line.
/// `--latest 1.3.0` makes the version service list that version for the plug-in.
/// </summary>
public static class Program
{
    // The mod site's ids for the game and this plug-in, as the update check asks for them.
    private const int GameId = 7674, ModId = 192;

    public static int Main(string[] args)
    {
        var versions = new Dictionary<(int Game, int Mod), string>();
        var latest = Array.IndexOf(args, "--latest");
        // The version is the word after --latest; a --latest with nothing after it is ignored and
        // the table stays empty.
        if (latest >= 0 && latest + 1 < args.Length)
            versions[(GameId, ModId)] = args[latest + 1];

        // The update check always asks this machine: the version service's stand-in.
        using var service = new VersionService(FreePort(), versions);
        Environment.SetEnvironmentVariable("QUESTTRACKER_UPDATE_API", service.Url);

        World.Build();
        Host.Start(Directory.GetCurrentDirectory());

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Empty words are dropped and each word is trimmed, so "  click  10 20" gives click,
            // 10 and 20.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Blank lines and lines whose first word starts with # are skipped without an echo.
            if (words.Length == 0 || words[0].StartsWith("#"))
                continue;
            Console.WriteLine("> " + line.Trim());
            try
            {
                Run(words, line.Trim());
            }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or KeyNotFoundException)
            {
                Console.WriteLine($"? {e.Message}");
            }
        }
        return 0;
    }

    private static void Run(string[] w, string line)
    {
        // Reads numbers with the invariant culture, so 1.5 always takes a point.
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        switch (w[0])
        {
            case "key": Host.Key(Enum.Parse<KeyCode>(w[1], true)); break;
            // Types the trimmed line minus "type " as it stands, inner spaces kept; "type" alone
            // makes Substring throw ArgumentOutOfRangeException, which the ArgumentException
            // filter catches.
            case "type": Host.Type(line.Substring(5)); break;
            case "mouse": Host.Mouse(F(1), F(2)); break;
            case "click": Host.Click(F(1), F(2)); break;
            case "drag": Host.Drag(F(1), F(2), F(3), F(4)); break;
            case "scroll": Host.Scroll(F(1)); break;
            case "wait": Host.Wait(F(1)); break;
            case "run":
                // Map names match regardless of case; with no name given, the run starts on
                // Forest.
                World.Run(w.Length > 1 ? Enum.Parse<EMap>(w[1], true) : EMap.Forest);
                Host.Frame();
                break;
            case "stage": World.Stage(); Host.Frame(); break;
            case "boss": World.Boss(); Host.Frame(); break;
            case "bosskill": World.BossKill(); Host.Frame(); break;
            case "hit": World.Hit(); Host.Frame(); break;
            // int.Parse here uses the current culture, unlike F.
            case "progress": World.Quests[w[1]].currentValue = int.Parse(w[2]); Host.Frame(); break;
            case "complete": World.Quests[w[1]].completed = true; Host.Frame(); break;
            case "menu": World.Menu(); Host.Frame(); break;
            case "screen":
                foreach (var d in Host.Texts)
                    Console.WriteLine($"  {d.Rect.x,6:0} {d.Rect.y,5:0}  {d.Text.Replace("\n", " / ")}");
                World.Describe();
                break;
            default: Console.WriteLine($"? unknown command {w[0]}"); break;
        }
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back from the bound endpoint
        // before the listener closes.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
