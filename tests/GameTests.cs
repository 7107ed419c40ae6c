/*
 * These end-to-end tests launch the packaged game through Game.Run and check its log and the files
 * left in the temporary copy. Several tests first change the copy by deleting a bundle, rewriting
 * the navigation JSON or seeding a config. They then check that the plugin refuses the bad content
 * while the game carries on.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

public class GameTests
{
    /// <summary>
    /// This console script hosts a session, forces the next scene to telaviv_city and starts a run.
    /// </summary>
    const string StartRun = "host 0\nrun_scene_override telaviv_city\npregame_start_run\n";
    /// <summary>
    /// Regex prefix of the network mod entry: id, version and 128 hex digits, each followed by a
    /// semicolon. Tests append the order and the two loop flags.
    /// </summary>
    const string ModEntry = @"com\.evtetor\.telavivstage;0\.4\.0;[0-9A-F]{128};";

    static string ConfigPath(string game) => Path.Combine(game, "BepInEx", "config", "com.evtetor.telavivstage.cfg");
    static string Config(string game) => File.ReadAllText(ConfigPath(game));

    [Fact]
    public void Start_writes_the_config_and_the_network_mod_entry()
    {
        var (log, game) = Game.Run("host 0\n");
        foreach (var entry in new[] { "StageOrder = 2", "SelectionWeight = 1", "BeforeFirstLoop = True", "AfterFirstLoop = True" })
            Assert.Contains(entry, Config(game));
        Assert.Matches(ModEntry + "2;True;True", log);
    }

    [Fact]
    public void Config_values_out_of_range_are_clamped()
    {
        var (log, game) = Game.Run("host 0\n", prepare: folder =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(folder)));
            // Order 9 and weight 20 are over range. The log then shows order 4 and the file holds
            // weight 10, so the clamped weight is also written back.
            File.WriteAllText(ConfigPath(folder), "[Rotation]\nStageOrder = 9\nSelectionWeight = 20\n");
        });
        Assert.Matches(ModEntry + "4;True;True", log);
        Assert.Contains("SelectionWeight = 10", Config(game));
    }

    [Fact]
    public void A_missing_bundle_stops_the_start_and_the_game_goes_on()
    {
        var (log, _) = Game.Run("host 0\n", prepare: folder => File.Delete(Game.Bundle(folder, "telavivassets")));
        Assert.Contains("FileNotFoundException: Tel Aviv requires both built asset bundles.", log);
        // An empty mod list after the error shows that no entry was added and that the game still
        // went on.
        Assert.Contains("Network mod list: \n", log);
        Assert.DoesNotContain("registered as independent stage", log);
    }

    [Fact]
    public void Content_load_registers_the_stage_with_the_data_counts()
    {
        var (log, game) = Game.Run("");
        var data = Game.Navigation(game);
        Assert.Contains($"Tel Aviv registered as independent stage 2; {data["ground"].Count()} ground nodes and {data["air"].Count()} air nodes", log);
    }

    [Fact]
    public void Navigation_with_39_ground_nodes_is_refused()
    {
        // Removing the last ground node leaves 39, which the plugin must reject.
        var (log, _) = Game.Run("", prepare: folder => Game.EditNavigation(folder, data => data["ground"].Last.Remove()));
        AssertRefused(log, "Tel Aviv needs valid baked ground and air navigation graphs.");
    }

    [Fact]
    public void A_scene_bundle_without_the_scene_is_refused()
    {
        var (log, _) = Game.Run("", prepare: folder =>
        {
            File.Delete(Game.Bundle(folder, "telavivscene"));
            using var bundle = ZipFile.Open(Game.Bundle(folder, "telavivscene"), ZipArchiveMode.Create);
            // The bundle is a valid zip holding only another scene name, so the refusal comes from
            // the scene check.
            bundle.CreateEntry("other_city.unity");
        });
        AssertRefused(log, "Tel Aviv scene bundle is missing telaviv_city.");
    }

    static void AssertRefused(string log, string error)
    {
        Assert.Contains("[Error  :ContentManager] Content pack provider com.evtetor.telavivstage failed: System.IO.InvalidDataException: " + error, log);
        Assert.DoesNotContain("registered as independent stage", log);
    }

    [Fact]
    public void A_run_on_the_stage_sets_it_up_and_populates_it()
    {
        var (log, game) = Game.Run(StartRun);
        var data = Game.Navigation(game);
        var bootstrap = log.IndexOf($"TELAVIV_BOOTSTRAP scene=telaviv_city server=True ground={data["ground"].Count()} air={data["air"].Count()} director=ready");
        var ready = Regex.Match(log, "TELAVIV_STAGE_READY .* entryPoints=4;").Index;
        // Bit 2 of flags marks teleporter nodes. One POPULATED line is expected per such node,
        // with its coordinates to two decimals, and Max gives the position of the latest one.
        var teleporters = data["ground"].Where(n => ((int)n["flags"] & 2) != 0).Select(n => $"TELAVIV_POPULATED teleporter=({(float)n["x"]:F2}, {(float)n["y"]:F2}, {(float)n["z"]:F2}) combatDirectors=2 ");
        var populated = teleporters.Select(line => log.IndexOf(line)).Max();
        // IndexOf gives -1 for a missing line, so 0 <= bootstrap also proves the bootstrap line
        // exists. The whole log is the failure message.
        Assert.True(0 <= bootstrap && bootstrap < ready && ready < populated, log);
    }

    [Fact]
    public void Too_few_clear_entry_nodes_fail_the_setup_and_start_no_population()
    {
        var (log, _) = Game.Run(StartRun, prepare: folder => Game.EditNavigation(folder, data =>
        {
            // Setting bit 4 on every ground node leaves no clear entry node.
            foreach (var node in data["ground"]) node["flags"] = (int)node["flags"] | 4;
        }));
        Assert.Contains("Tel Aviv scene setup failed: System.InvalidOperationException: Tel Aviv has insufficient clear entry nodes", log);
        Assert.DoesNotContain("TELAVIV_STAGE_READY", log);
        Assert.DoesNotContain("TELAVIV_POPULATED", log);
    }

    [Fact]
    public void The_smoke_test_runs_to_its_end()
    {
        var (log, game) = Game.Run("", "-telaviv-smoke");
        Assert.Contains("TELAVIV_SMOKE_INITIAL_SELECTION selected=True overrideCleared=True", log);
        Assert.Contains("TELAVIV_SMOKE_PLAYER body=", log);
        Assert.Equal(11, Regex.Matches(log, "TELAVIV_ROOF_PROBE").Count);
        var last = log.TrimEnd().Split('\n').Last();
        // The smoke run must end in TELAVIV_SMOKE_FAILED only because roofStandingProbes is False,
        // with every other check passing.
        Assert.StartsWith("[Error  :Tel Aviv] TELAVIV_SMOKE_FAILED: ", last);
        Assert.Matches(@"ground=[1-9]\d* air=[1-9]\d* stageReady=True teleporter=True progression=True ", last);
        Assert.Contains("nextOrder=3 validNext=True overrideCleared=True director=True screenshot=True localPlayer=True", last);
        Assert.EndsWith("roofStandingProbes=False", last);
        Assert.Equal(12, Directory.GetFiles(Game.Plugin(game), "smoke-*.png").Length);
    }
}
