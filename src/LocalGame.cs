/*
 * Locates a Steam install of the game, installs a BepInEx plugin DLL into it, launches it, and
 * exchanges JSON files with the running plugin through a per-user data folder. FindGame supplies
 * the game folder that RuntimeIsInstalled and InstallRuntime take. Installation refuses unless the
 * game is closed, its managed assembly hashes to GameHash and BepInEx is present. ReadJson,
 * WriteJson and WriteCommand share the Data folder, and HasFreshRuntime judges a status read from
 * it by the file's age and a live process id. Writes go to a temp file that is then swapped in by
 * AtomicBytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SolraBex.ShelterDesktop
{
    internal static class LocalGame
    {
        /// <summary>
        /// InstallRuntime compares this SHA-256 of the game's managed assembly with HashFile
        /// output, ignoring case.
        /// </summary>
        internal const string GameHash = "DB6B3FD9533B0164D807CE83FC897E696D12A122BCB0F386E39BBD356006D10D";
        internal const string PluginFile = "calrafenShelter.Runtime.dll";
        /// <summary>
        /// Per-user folder where this class and the plugin exchange status and command JSON files.
        /// </summary>
        internal static readonly string Data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calrafen Labs", "calrafen Shelter");
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        internal static string FindGame()
        {
            string steam = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null) as string;
            // Falls back to Program Files (x86)\Steam when the registry value is absent or blank.
            if (string.IsNullOrWhiteSpace(steam)) steam = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFilesX86), "Steam");
            var libs = new List<string> { steam }; string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            // Each "path" entry in libraryfolders.vdf names another library; the file escapes
            // backslashes, so D:\\\\Games in the text becomes D:\Games.
            if (File.Exists(vdf)) foreach (Match m in
                Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    libs.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            // Duplicates are dropped case-insensitively because the main folder may also be
            // listed; the first library holding the executable wins, and null means none did.
            foreach (string lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
            { string p = Path.Combine(lib, "steamapps", "common", "Fallout Shelter");
              if (File.Exists(Path.Combine(p, "FalloutShelter.exe"))) return Path.GetFullPath(p); }
            return null;
        }
        internal static Process[] GameProcesses() { return Process.GetProcessesByName("FalloutShelter"); }
        /// <summary>
        /// The array is needed only for its count; each Process is disposed in finally after the
        /// count is taken.
        /// </summary>
        internal static bool IsRunning { get { Process[] ps = GameProcesses(); try { return ps.Length > 0; } finally
        { foreach (Process p in ps) p.Dispose(); } } }

        internal static bool RuntimeIsInstalled(string game)
        {
            return game != null && File.Exists(PluginPath(game));
        }

        internal static string InstallRuntime(string game)
        {
            if (game == null) throw new InvalidOperationException("Fallout Shelter was not found in your Steam libraries.");
            if (IsRunning) throw new InvalidOperationException("Close Fallout Shelter before installing or updating the connection.");
            string managed = Path.Combine(game, "FalloutShelter_Data", "Managed", "Assembly-CSharp.dll");
            // HashFile throws if the managed assembly is missing, so a damaged install fails here
            // instead of at the hash comparison.
            if (!string.Equals(HashFile(managed), GameHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This Fallout Shelter build is not supported by calrafen Shelter yet.");
            string bep = Path.Combine(game, "BepInEx", "core");
            // The plugin needs the BepInEx core, Harmony and the winhttp.dll loader in the game
            // folder.
            if (!File.Exists(Path.Combine(bep, "BepInEx.dll")) || !File.Exists(Path.Combine(bep, "0Harmony.dll")) ||
                !File.Exists(Path.Combine(game, "winhttp.dll")))
                throw new InvalidOperationException("Install BepInEx 5 for Unity Mono in Fallout Shelter first.");
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginFile);
            if (!File.Exists(source)) throw new FileNotFoundException("The calrafen Shelter runtime DLL must be next to the app.", source);
            string target = PluginPath(game);
            // An identical plugin (same hash) is left in place, so repeating the install changes
            // nothing.
            if (File.Exists(target) && HashFile(source) == HashFile(target))
                return "The game connection is already installed.";
            AtomicBytes(target, File.ReadAllBytes(source));
            return "Game connection installed. Launch Fallout Shelter to connect.";
        }

        private static string PluginPath(string game)
        {
            return Path.Combine(game, "BepInEx", "plugins", "calrafen Shelter", PluginFile);
        }

        internal static void LaunchGame()
        {
            // Does nothing while a game process exists, so a second instance is not started.
            if (!IsRunning) Process.Start(new ProcessStartInfo("steam://rungameid/588430") { UseShellExecute = true });
        }

        internal static Dictionary<string, object> ReadJson(string filename)
        {
            // Missing, oversized (over 64 KiB) or unparsable files yield null instead of throwing;
            // the share flags let the plugin keep writing or replacing the file during the read.
            try { string path = Path.Combine(Data, filename);
                  using (var stream = new FileStream(
                      path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    if (stream.Length > 65536L) return null;
                    using (var reader = new StreamReader(stream, Utf8)) return Serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                } } catch (IOException) { return null; } catch (ArgumentException) { return null; }
              catch (InvalidOperationException) { return null; }
        }
        internal static void WriteJson(string filename, object value)
        { AtomicBytes(Path.Combine(Data, filename), Utf8.GetBytes(Serializer.Serialize(value))); }
        /// <summary>
        /// With replace false the command file is only created: File.Move throws while an earlier
        /// command file still exists.
        /// </summary>
        internal static void WriteCommand(Dictionary<string, object> value)
        { AtomicBytes(Path.Combine(Data, "runtime-command.json"), Utf8.GetBytes(Serializer.Serialize(value)), false); }

        internal static object Value(Dictionary<string, object> json, string key)
        { object value; return json != null && json.TryGetValue(key, out value) ? value : null; }
        /// <summary>
        /// A null dictionary or missing key gives "".
        /// </summary>
        internal static string StringValue(Dictionary<string, object> json, string key)
        { return Convert.ToString(Value(json, key)) ?? ""; }
        /// <summary>
        /// Only a real boolean true counts; the string "true" gives false.
        /// </summary>
        internal static bool BoolValue(Dictionary<string, object> json, string key)
        { return Value(json, key) is bool && (bool)Value(json, key); }

        internal static bool HasFreshRuntime(Dictionary<string, object> status)
        {
            // Fresh means the pid parses, the status file was written within the last 9 seconds
            // (or up to 2 seconds ahead, allowing clock skew), sandbox is not true, and the pid is
            // a live process with the game's name. Example: a file written 12 seconds ago fails
            // even with a live pid.
            int pid; if (!int.TryParse(StringValue(status, "pid"), out pid)) return false;
            string statusPath = Path.Combine(Data, "runtime-status.json");
            // A missing file reports a write time in 1601, so its age fails the check.
            TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(statusPath);
            if (age.TotalSeconds > 9 || age.TotalSeconds < -2 || BoolValue(status, "sandbox")) return false;
            try {
                using (Process game = Process.GetProcessById(pid))
                    return !game.HasExited && game.ProcessName.Equals("FalloutShelter", StringComparison.OrdinalIgnoreCase);
            } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Returns 64 uppercase hex digits without dashes.
        /// </summary>
        private static string HashFile(string path)
        { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path))
          { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); } }
        private static void AtomicBytes(string path, byte[] bytes, bool replace = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique temp name per call keeps concurrent writers apart.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally deletes the temp file when writing, replacing or moving failed.
            try { File.WriteAllBytes(temp, bytes); if (replace && File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
