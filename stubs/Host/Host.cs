// The start: does for the plugin what BepInEx and the game do, and no more. BepInEx's part: the log listeners
// (console and BepInEx/LogOutput.log), the config folder (BepInEx/config) under the working folder, and the
// chainloader over the plugin assemblies beside this program. The game's part: its console from the start,
// the frame loop, and the bare world (one this game hosts, and a local player). Each line read from standard
// input is run as a command of the game's console; `exit` or the end of input ends it.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

public static class Host
{
    public static string LogPath { get; private set; }

    // Frames run after a line, so what it started (markers, coroutines, timers) gets going as it would in the game.
    public const int FramesPerLine = 5;

    public static void Start(string workFolder)
    {
        string bepinex = Path.Combine(workFolder, "BepInEx");
        Paths.ConfigPath = Path.Combine(bepinex, "config");
        LogPath = Path.Combine(bepinex, "LogOutput.log");
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
        BepInEx.Logging.Logger.Listeners.Add(new DiskLogListener(LogPath));

        // The game's console exists from the main menu on, before the plugins start.
        new GameObject("Console").AddComponent<global::Console>();
        Chainloader.Start(AppContext.BaseDirectory);
        EngineLoop.Frames(3);

        // The bare world: one this game hosts (its network session, objects' data and scene, with no prefabs or
        // objects), and a local player standing at the middle of the world.
        new GameObject("_ZNet").AddComponent<ZNet>();
        new ZDOMan();
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        EngineLoop.Frames(3);
    }

    // Runs a line as the game's console does; what the console prints comes back.
    public static void Run(string line)
    {
        global::Console.instance.TryRunCommand(line);
        EngineLoop.Frames(FramesPerLine);
    }

    public static void Main()
    {
        Start(Directory.GetCurrentDirectory());
        string line;
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "exit")
        {
            if (line.Trim().Length > 0) Run(line.Trim());
        }
    }
}
