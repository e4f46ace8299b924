/*
 * Runs a console command against the local game: the first argument picks a command from the
 * table, its remaining arguments are checked for count, and the work is passed to LocalGame.
 * Results are printed as text or JSON. Exit code 0 means success, 2 an unknown or incomplete
 * command, and 1 one of the caught exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Web.Script.Serialization;

namespace SolraBex.ShelterDesktop
{
    internal static class Program
    {
        /// <summary>
        /// Each entry is the command word plus one placeholder per required argument, so "write
        /// FILE JSON" splits into 3 parts and needs at least 3 arguments; extra arguments are
        /// ignored.
        /// </summary>
        private static readonly string[] Commands = { "status", "install", "launch", "send JSON", "read FILE", "write FILE JSON" };
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        internal static int Main(string[] args)
        {
            // No arguments behaves like status.
            if (args.Length == 0) args = new[] { "status" };
            // A command is known when its name fits and every argument it takes is given.
            if (!Array.Exists(Commands, c => c.Split(' ')[0] == args[0] && c.Split(' ').Length <= args.Length))
            { Console.Error.WriteLine("usage: ShelterDesktop.exe " + string.Join(" | ", Commands)); return 2; }
            // Only the four exception types in the filter below become a message and exit code 1;
            // others leave Main unhandled.
            try {
                switch (args[0]) {
                    case "status": string game = LocalGame.FindGame();
                        Console.WriteLine(game == null ? "Fallout Shelter was not found in your Steam libraries." : "Fallout Shelter: " + game);
                        Console.WriteLine("The game connection is " + (LocalGame.RuntimeIsInstalled(game) ? "installed." : "not installed."));
                        Console.WriteLine("Fallout Shelter is " + (LocalGame.IsRunning ? "running." : "not running."));
                        Console.WriteLine("The runtime is " + (LocalGame.HasFreshRuntime(
                            LocalGame.ReadJson("runtime-status.json")) ? "connected." : "not connected.")); break;
                    case "install": Console.WriteLine(LocalGame.InstallRuntime(LocalGame.FindGame())); break;
                    case "launch": LocalGame.LaunchGame(); break;
                    case "send": LocalGame.WriteCommand(Json(args[1])); break;
                    // The file is printed back as a single line of JSON.
                    case "read": Console.WriteLine(Serializer.Serialize(LocalGame.ReadJson(args[1]))); break;
                    case "write": LocalGame.WriteJson(args[1], Json(args[2])); break;
                }
                return 0;
            } catch (Exception e) when (e is InvalidOperationException || e is IOException || e is ArgumentException || e is Win32Exception)
            { Console.Error.WriteLine(e.Message); return 1; }
        }

        /// <summary>
        /// Both send and write parse their text argument here into a string-keyed dictionary.
        /// </summary>
        private static Dictionary<string, object> Json(string text) { return Serializer.Deserialize<Dictionary<string, object>>(text); }
    }
}
