// The example start: the host's part and no more. It boots the host stand-in, has the loader load
// the plug-in from the folder it runs in (config in BepInEx/config/), starts a level and reads the
// commands of ../shared/jobs.md from standard input, one per line, running the player loop.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

static class Program
{
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static int Main()
    {
        // Set before LoadPlugin: the plug-in's base constructor builds its ConfigFile from
        // Paths.ConfigPath, so a later change would not reach it.
        BepInEx.Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Application.temporaryCachePath = Path.Combine(Path.GetTempPath(), "necromancer-example");
        Host.Boot();
        Host.LoadPlugin(typeof(CysaVel.Plugin));
        Host.Run(2f);                       // the menu, while the plug-in's sounds load
        Host.NewLevel();
        Host.Run(0.1f);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            int hash = line.IndexOf('#');
            // For example, "move Ann 4 5  # go" leaves [move, Ann, 4, 5]; runs of spaces give no
            // empty words.
            string[] a = (hash >= 0 ? line[..hash] : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) continue;
            Console.WriteLine("> " + string.Join(' ', a));
            // A missing argument throws IndexOutOfRangeException and an unknown player name throws
            // ArgumentException; both are caught and reported, so one bad line does not stop the
            // run.
            try { Command(a); }
            catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException) { Console.WriteLine($"  ? {e.Message}"); }
        }
        return 0;
    }

    static void Command(string[] a)
    {
        switch (a[0])
        {
            case "wait": Host.Run(F(a[1])); break;
            case "status":
                Console.WriteLine(Host.Status());
                foreach (var model in UnityEngine.Object.FindObjectsOfType<CysaVel.Model>())
                {
                    var head = model.Part("head");
                    // The head's direction in the model's own space; with no head part it counts
                    // as straight ahead, which prints 0 right 0 up.
                    var look = head ? model.transform.InverseTransformDirection(head.forward) : Vector3.forward;
                    var lights = model.GetComponentsInChildren<Light>(true).Where(l => l.name is "Eye light" or "Rune light" or "Staff light")
                        .Select(l => string.Create(CultureInfo.InvariantCulture, $"{l.name} {l.intensity:0.00}"));
                    // Yaw is Atan2(x, z) and pitch is Atan2(y, horizontal length); a look of (1,
                    // 0, 1) prints 45 right 0 up.
                    Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"  his model plays {model.Playing ?? "nothing"} at {model.Time:0.00} s, " +
                        $"head turned {Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg:0} right {Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg:0} up, {string.Join(", ", lights)}"));
                }
                break;
            case "level": Host.NewLevel(); Host.Run(0.1f); break;
            case "player": Host.AddPlayer(a[1], F(a[2]), F(a[3])); break;
            case "move": Host.Place(Host.Player(a[1]), F(a[2]), F(a[3])); break;
            case "face": Host.Face(Host.Player(a[1]), F(a[2]), F(a[3])); break;
            case "crouch": case "crawl": case "stand": Host.Pose(Host.Player(a[1]), a[0]); break;
            case "noise": Host.Noise(new Vector3(F(a[1]), 0f, F(a[2]))); break;
            case "leave": Host.Leave(); break;
            case "press": Host.Press(a[1]); break;
            // Parsed as an integer, so "hit 2.5" fails with a FormatException.
            case "hit": Host.Hit(int.Parse(a[1], CultureInfo.InvariantCulture)); break;
            case "stun": Host.Stun(F(a[1])); break;
            case "monster": Host.Monster(F(a[1]), F(a[2])); break;
            case "loot": Host.Loot(F(a[1]), F(a[2])); break;
            case "grab": Host.Grab(Host.Player(a[1]), Host.Player(a[2])); break;
            case "release": Host.Release(Host.Player(a[1])); break;
            case "revive": Host.Player(a[1]).Revive(); break;
            default: Console.WriteLine($"  ? unknown command {a[0]}"); break;
        }
    }
}
