using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace DuelDesChateaux.Host
{
    /// <summary>
    /// Plays the Unity player's part: builds the scene that -scene names (game, server or
    /// updater) in code, then runs the player loop in real time until Application.Quit or Ctrl+C.
    /// The game scenes read typed commands on standard input.
    /// </summary>
    public static class Program
    {
        static int Main(string[] args)
        {
            string scene = DuelDedicatedServer.Argument("-scene", "game");
            // As a Unity player started headless, with -batchmode.
            Application.isBatchMode = args.Contains("-batchmode");
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Application.Quit(); };
            // A Unity player quits cleanly on SIGTERM too.
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; Application.Quit(); });
            if (scene == "game") GameScene.Build(DuelDedicatedServer.Argument("-layout", null) == "desktop");
            else if (scene == "server") ServerScene.Build(args);
            else if (scene == "updater") UpdaterScene.Build(args);
            else { Console.Error.WriteLine("Scène inconnue : " + scene + " (game, server ou updater)."); return 2; }
            return StandInPlayer.Run(scene == "server" ? null : new Commands(Console.In).Next);
        }
    }
}
