/*
 * Copies the built game folder into a new temporary directory, lets a test change that copy, then
 * starts Game.dll through dotnet with piped input and returns its standard output along with the
 * copy's path. The navigation helpers read and rewrite telaviv_navigation.json inside the
 * telavivassets bundle, opened as a zip archive. Tests call EditNavigation from the prepare
 * callback, so the edit is in place before the game starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

// Runs the stand-in game as a user does, on a fresh copy of its game folder.
static class Game
{
    /// <summary>
    /// Single throws during type initialization unless exactly one GameFolder metadata attribute
    /// exists.
    /// </summary>
    internal static readonly string Folder = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GameFolder").Value;

    internal static string Plugin(string game) => Path.Combine(game, "BepInEx", "plugins", "TelAvivStage");
    internal static string Bundle(string game, string name) => Path.Combine(Plugin(game), "AssetBundles", name);

    internal static (string log, string folder) Run(string input, string arguments = "", Action<string> prepare = null)
    {
        var folder = Path.Combine(Path.GetTempPath(), "telaviv-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(Folder, file);
            // Leaving out the config folder means every run starts with no saved config. Leaving
            // out .png files keeps earlier screenshots out of the copy.
            if (relative.StartsWith(Path.Combine("BepInEx", "config")) || relative.EndsWith(".png")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, relative)));
            File.Copy(file, Path.Combine(folder, relative));
        }
        prepare?.Invoke(folder);
        var start = new ProcessStartInfo("dotnet", "Game.dll " + arguments) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var game = Process.Start(start);
        // Closing standard input after writing the whole script tells the game that input has
        // ended. ReadToEnd then returns only when the game closes its output.
        game.StandardInput.Write(input);
        game.StandardInput.Close();
        var log = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return (log, folder);
    }

    internal static JObject Navigation(string game)
    {
        using var bundle = ZipFile.OpenRead(Bundle(game, "telavivassets"));
        using var reader = new StreamReader(bundle.GetEntry("telaviv_navigation.json").Open());
        return JObject.Parse(reader.ReadToEnd());
    }

    internal static void EditNavigation(string game, Action<JObject> edit)
    {
        var data = Navigation(game);
        edit(data);
        using var bundle = ZipFile.Open(Bundle(game, "telavivassets"), ZipArchiveMode.Update);
        // The entry is deleted and created again so that shorter new JSON cannot leave old bytes
        // behind.
        bundle.GetEntry("telaviv_navigation.json").Delete();
        // The writer is disposed before the archive, so the new entry is flushed before the
        // archive is saved.
        using var writer = new StreamWriter(bundle.CreateEntry("telaviv_navigation.json").Open());
        writer.Write(data.ToString());
    }
}
