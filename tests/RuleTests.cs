/*
 * Runs the plugin's content and scene code inside this process, checking stage group registration,
 * the need for a base director asset, entry node choice, map zone bounds and the activation
 * timeout. Capture swaps Console.Out around an action to read what was logged.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using RoR2.ContentManagement;
using TelAvivStage;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The rules the jobs rest on, run in this process on the built plug-in folder.
public class RuleTests
{
    /// <summary>
    /// The defaults match the generated config: order 2, weight 1, both loop flags true.
    /// </summary>
    static TelAvivContent Content(int order = 2, float weight = 1, bool postLoop = true)
        => new TelAvivContent(Game.Plugin(Game.Folder), new ManualLogSource("Tel Aviv"), order, weight, true, postLoop);

    static string Capture(Action action)
    {
        var log = new StringWriter();
        var previous = System.Console.Out;
        System.Console.SetOut(log);
        // Console.Out is restored in finally, so later tests still write to the real console when
        // the action throws.
        try { action(); }
        finally { System.Console.SetOut(previous); }
        return log.ToString();
    }

    [Theory]
    [InlineData(2, 1f, true)]
    [InlineData(3, 2.5f, false)]
    public void The_stage_joins_its_slot_groups_by_the_loop_flags(int order, float weight, bool postLoop)
    {
        var content = Content(order, weight, postLoop);
        Assert.True(ContentManager.LoadPack(content));
        Assert.Equal(weight, AssetCatalog.StageGroup(order, false).sceneEntries.Single(e => e.sceneDef == content.Definition).weight);
        // When postLoop is false, the looped group must hold no entry at all for the stage.
        Assert.Equal(postLoop ? new[] { weight } : new float[0], AssetCatalog.StageGroup(order, true).sceneEntries.Where(e => e.sceneDef == content.Definition).Select(e => e.weight));
    }

    [Fact]
    public void A_missing_director_asset_leaves_the_stage_unregistered()
    {
        const string key = "RoR2/Base/goolake/dpGooLakeMonsters.asset";
        var pool = AssetCatalog.assets[key];
        // AssetCatalog is shared across tests, so the asset is put back in finally.
        AssetCatalog.assets.Remove(key);
        try
        {
            var content = Content();
            Assert.Contains("Required base-game director assets are unavailable.", Capture(() => Assert.False(ContentManager.LoadPack(content))));
            Assert.Null(content.Definition);
        }
        finally { AssetCatalog.assets[key] = pool; }
    }

    static GraphNode Node(float x, int flags = 1, int forbiddenHulls = 0)
        => new GraphNode { x = x, flags = flags, forbiddenHulls = forbiddenHulls, links = new GraphLink[0], visible = new int[0] };

    static Point At(float x, float y, float z) => new Point { x = x, y = y, z = z };

    // On a line from the spawn point at 0, with a teleporter point at -50: the node at 4 is too near
    // the one at 0, and those at 14 (ceiling), 21 (no spawn), 28 (large hulls forbidden) and -8 (near
    // the teleporter) are not clear.
    static void SetUpStage()
    {
        var content = Content();
        content.Navigation = new NavigationData
        {
            spawnPoints = new[] { At(0, 0, 0) },
            teleporterPoints = new[] { At(-50, 0, 0) },
            boundsMin = At(-10, 0, -20),
            boundsMax = At(30, 50, 20),
            ground = new[] { Node(49), Node(14, 0), Node(0), Node(28, 1, 2), Node(42), Node(-8), Node(4), Node(21, 5), Node(35), Node(7) },
            air = new[] { Node(0) }
        };
        TelAvivScene.Setup(SceneManager.LoadScene(TelAvivPlugin.SceneName), content, new ManualLogSource("Tel Aviv"));
    }

    [Fact]
    public void Entry_nodes_follow_the_greedy_rule_and_the_map_zone_holds_the_bounds()
    {
        SetUpStage();
        // Worked through by distance from the spawn point: 0 is taken, 4 is too near it, then 7.
        // Next 14, 21 and 28 are not clear, then 35 and 42 are taken. Four points are taken, so 49
        // is left.
        Assert.Equal(new[] { 0f, 7f, 35f, 42f }, SpawnPoint.readOnlyInstancesList.Select(point => point.transform.position.x));
        Assert.All(SpawnPoint.readOnlyInstancesList, point => Assert.Equal(.15f, point.transform.position.y, 4));
        var box = Object.FindObjectsOfType<BoxCollider>().Single();
        // Center and size are the midpoint and extent of boundsMin (-10, 0, -20) and boundsMax
        // (30, 50, 20).
        Assert.Equal((10f, 25f, 0f), (box.center.x, box.center.y, box.center.z));
        Assert.Equal((40f, 50f, 40f), (box.size.x, box.size.y, box.size.z));
    }

    [Fact]
    public void Without_a_stage_the_activation_times_out_after_60_seconds()
    {
        var log = Capture(() =>
        {
            SetUpStage();
            // At 60 frames to a second, 59 * 60 frames stays short of the timeout, and the next
            // 120 frames pass it.
            for (var frame = 0; frame < 59 * 60; frame++) Engine.Frame();
        });
        Assert.DoesNotContain("TELAVIV_VALIDATION_FAILED", log);
        log = Capture(() => { for (var frame = 0; frame < 2 * 60; frame++) Engine.Frame(); });
        Assert.Contains("TELAVIV_VALIDATION_FAILED: vanilla network Stage initialization timed out", log);
        // After the timeout, every combat director and the single scene director must be disabled.
        Assert.All(Object.FindObjectsOfType<CombatDirector>(), director => Assert.False(director.enabled));
        Assert.False(Object.FindObjectsOfType<SceneDirector>().Single().enabled);
    }
}
