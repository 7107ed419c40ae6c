/*
 * Turns the loaded scene into a playable stage. It builds ground and air node graphs from the
 * baked navigation data and adds scene info, stage info, director and event components under one
 * inactive root. It also places player spawn points and an out-of-bounds box, then activates the
 * root once. Population is deferred: the scene and combat directors start disabled, and
 * TelAvivDirectorActivation enables them only after the network Stage is ready. It then enables
 * TelAvivSceneMonitor, which logs a population summary a few seconds later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace TelAvivStage
{
    internal static class TelAvivScene
    {
        internal static void Setup(Scene scene, TelAvivContent content, ManualLogSource log)
        {
            // Base-game singletons initialize after every scene root has loaded.
            // Build disabled first, attach graphs, then activate once.
            if (scene.GetRootGameObjects().Any(go => go.name == "TelAviv.Runtime")) return;
            // Navigation is only set by LoadStaticContentAsync, so setup cannot run before static
            // loading finishes.
            if (content.Navigation == null) throw new InvalidOperationException("Content pack has not loaded.");
            var root = new GameObject("TelAviv.Runtime");
            // A new GameObject lands in the active scene, which need not be this one; moving it
            // here is what lets the duplicate-root check find it on a repeat call.
            SceneManager.MoveGameObjectToScene(root, scene);
            // Components added to an inactive object do not run Awake or OnEnable until
            // activation, so every field assigned below is in place when they first run.
            root.SetActive(false);

            NodeGraph ground = BuildGraph(content.Navigation.ground, "TelAvivGround", root.transform);
            NodeGraph air = BuildGraph(content.Navigation.air, "TelAvivAir", root.transform);
            var sceneObject = Child(root, "SceneInfo");
            var info = sceneObject.AddComponent<SceneInfo>();
            // These fields are set by reflection; a renamed field throws MissingFieldException,
            // which the plugin's scene hook logs.
            GameFields.Set(info, "groundNodesAsset", ground);
            GameFields.Set(info, "airNodesAsset", air);
            var classic = sceneObject.AddComponent<ClassicStageInfo>();
            GameFields.Set(classic, "monsterDccsPool", content.MonsterPool);
            GameFields.Set(classic, "interactableDccsPool", content.InteractablePool);
            classic.sceneDirectorInteractibleCredits = 360;
            classic.sceneDirectorMonsterCredits = 25;
            // Bonus credit objects and monster families are set to empty arrays rather than left
            // null.
            classic.bonusInteractibleCreditObjects = Array.Empty<ClassicStageInfo.BonusInteractibleCreditObject>();
            classic.possibleMonsterFamilies = Array.Empty<ClassicStageInfo.MonsterFamily>();

            var director = Child(root, "Director");
            director.AddComponent<DirectorCore>();
            var sceneDirector = director.AddComponent<SceneDirector>();
            // Starts disabled; TelAvivDirectorActivation enables it once the Stage is ready.
            sceneDirector.enabled = false;
            sceneDirector.teleporterSpawnCard = content.TeleporterCard;
            sceneDirector.lumerianEgg = new DirectorCard { spawnCard = content.LemurianEgg, selectionWeight = 1 };
            sceneDirector.expRewardCoefficient = .2f;
            sceneDirector.eliteBias = 1;
            sceneDirector.spawnDistanceMultiplier = 1;
            // Two directors are added: one rerolls spawns every 2.3 to 4.3 seconds and the other
            // every 22 to 30 seconds.
            ConfigureCombatDirector(director.AddComponent<CombatDirector>(), 2.3f, 4.3f);
            ConfigureCombatDirector(director.AddComponent<CombatDirector>(), 22f, 30f);
            Child(root, "GameManager").AddComponent<GlobalEventManager>();

            // Player entry nodes are picked greedily, nearest to the first baked
            // spawn point first, at least 45m from every teleporter point and 6m
            // apart; hull 2 marks nodes forbidden to large hulls.
            Vector3 entryOrigin = content.Navigation.spawnPoints[0].Vector;
            // A candidate needs flag bit 1 set, flag bit 4 clear, hull bit 2 allowed, and a
            // distance of at least 45 units from each teleporter point. All over an empty
            // teleporterPoints list is true, so no points means no distance limit.
            var entrySource = content.Navigation.ground.Where(node =>
                (node.flags & 1) != 0 && (node.flags & 4) == 0 && (node.forbiddenHulls & 2) == 0
                && content.Navigation.teleporterPoints.All(point => Vector3.Distance(node.Vector, point.Vector) >= 45))
                .OrderBy(node => (node.Vector - entryOrigin).sqrMagnitude);
            var entries = new List<GraphNode>();
            foreach (GraphNode candidate in entrySource)
            {
                // Greedy spacing skips a candidate within 6 units of any entry already chosen. For
                // example, nodes 0, 4 and 7 units out along one line give entries at 0 and 7.
                if (entries.Any(node => Vector3.Distance(node.Vector, candidate.Vector) < 6)) continue;
                entries.Add(candidate);
                if (entries.Count >= RoR2Application.maxPlayers) break;
            }
            // Fewer than maxPlayers spaced candidates abort the whole setup, and the root is left
            // inactive.
            if (entries.Count < RoR2Application.maxPlayers)
                throw new InvalidOperationException("Tel Aviv has insufficient clear entry nodes away from teleporter plazas.");
            foreach (GraphNode entry in entries)
            {
                var spawn = Child(root, "PlayerSpawn");
                // Each spawn point sits 0.15 units above its node.
                spawn.transform.position = entry.Vector + Vector3.up * .15f;
                spawn.AddComponent<SpawnPoint>();
            }

            // For example, boundsMin (-100,0,-100) and boundsMax (100,50,100) give a box centred
            // at (0,25,0) and sized 200 by 50 by 200.
            Vector3 lower = content.Navigation.boundsMin.Vector, upper = content.Navigation.boundsMax.Vector;
            var bounds = Child(root, "MapBounds");
            bounds.layer = LayerIndex.defaultLayer.intVal;
            var collider = bounds.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.center = (lower + upper) * .5f;
            collider.size = upper - lower;
            var zone = bounds.AddComponent<MapZone>();
            // The out-of-bounds zone fires on leaving the box, not on entering it.
            zone.triggerType = MapZone.TriggerType.TriggerExit;
            zone.zoneType = MapZone.ZoneType.OutOfBounds;
            var monitor = root.AddComponent<TelAvivSceneMonitor>();
            monitor.Log = log;
            // The activation component enables the monitor only after population starts, so its
            // three-second timer counts from then.
            monitor.enabled = false;
            var activation = root.AddComponent<TelAvivDirectorActivation>();
            activation.Log = log;
            activation.Director = sceneDirector;
            activation.CombatDirectors = director.GetComponents<CombatDirector>();
            activation.Monitor = monitor;

            root.SetActive(true);
            // A reflection call with two null arguments; if RebuildCards is not found, the
            // null-conditional skips it without error.
            typeof(ClassicStageInfo).GetMethod("RebuildCards", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(classic, new object[2]);
            // Unity defers Destroy until the end of the current frame.
            UnityEngine.Object.Destroy(ground);
            UnityEngine.Object.Destroy(air);
            log.LogInfo($"TELAVIV_BOOTSTRAP scene={scene.name} server={NetworkServer.active} ground={info.groundNodes.GetNodeCount()} air={info.airNodes.GetNodeCount()} director=ready");
        }

        /// <summary>
        /// Each director gets the same settings except the reroll range. The name is chosen from
        /// minReroll, so 2.3 gives fast waves and 22 gives slow waves.
        /// </summary>
        private static void ConfigureCombatDirector(CombatDirector director, float minReroll, float maxReroll)
        {
            director.enabled = false;
            director.customName = minReroll < 10 ? "Tel Aviv fast waves" : "Tel Aviv slow waves";
            director.minRerollSpawnInterval = minReroll;
            director.maxRerollSpawnInterval = maxReroll;
            director.moneyWaveIntervals = new[] { new RoR2.RangeFloat { min = .5f, max = .5f }, new RoR2.RangeFloat { min = 3, max = 4 } };
            director.creditMultiplier = .75f;
            director.expRewardCoefficient = .2f;
            director.goldRewardCoefficient = 1;
            director.spawnDistanceMultiplier = 1;
            director.maxSpawnDistance = 120;
            // Both spawn events are assigned fresh, empty instances instead of being left null.
            director.onSpawnedServer = new CombatDirector.OnSpawnedServer();
            director.onSpawnedWithDirectorServer = new CombatDirector.OnSpawnedWithDirectorServer();
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var result = new GameObject(name);
            result.transform.SetParent(parent.transform, false);
            return result;
        }

        /// <summary>
        /// Builds temporary MapNode objects under a source object and hands them to SetNodes, then
        /// destroys the source. The returned NodeGraph asset is what SceneInfo receives.
        /// </summary>
        private static NodeGraph BuildGraph(GraphNode[] data, string name, Transform parent)
        {
            var graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = name;
            var source = new GameObject(name + ".Source");
            source.transform.SetParent(parent, false);
            var nodes = new List<MapNode>(data.Length);
            var visible = new List<SerializableBitArray>(data.Length);
            // First create every waypoint and visibility row.
            for (int i = 0; i < data.Length; i++)
            {
                var node = new GameObject("Node" + i);
                node.transform.SetParent(source.transform, false);
                node.transform.position = data[i].Vector;
                var map = node.AddComponent<MapNode>();
                map.flags = (NodeFlags)data[i].flags;
                map.forbiddenHulls = (HullMask)data[i].forbiddenHulls;
                nodes.Add(map);
                var row = new SerializableBitArray(data.Length);
                // Each visible entry is an index into data; the row is data.Length bits long, with
                // one bit per node.
                foreach (int other in data[i].visible) row[other] = true;
                visible.Add(row);
            }
            // Then create explicit directed links.
            for (int i = 0; i < data.Length; i++)
                foreach (GraphLink link in data[i].links)
                    nodes[i].links.Add(new MapNode.Link { nodeB = nodes[link.index], distanceScore = link.distance, hullMask = link.hullMask,
                        jumpHullMask = 0, minJumpHeight = 0, gateName = "" });
            // Links are added only after every node exists, so a link may point to a later index.
            // Each link is one-way, so a two-way path needs an entry on both nodes.
            graph.SetNodes(nodes.AsReadOnly(), visible.AsReadOnly());
            UnityEngine.Object.Destroy(source);
            return graph;
        }
    }

    /// <summary>
    /// Waits for this scene's network Stage, then switches on the combat directors, the scene
    /// director and the monitor, once.
    /// </summary>
    internal sealed class TelAvivDirectorActivation : MonoBehaviour
    {
        internal ManualLogSource Log;
        internal SceneDirector Director;
        internal CombatDirector[] CombatDirectors;
        internal TelAvivSceneMonitor Monitor;

        private System.Collections.IEnumerator Start()
        {
            // Stage.instance is not assigned until its network object wakes. Vanilla
            // interactable/combat directors read entryDifficultyCoefficient as a
            // divisor, so activating them from scene load divides by zero.
            float deadline = Time.realtimeSinceStartup + 60;
            while ((!Stage.instance || !Stage.instance.sceneDef || Stage.instance.sceneDef.cachedName != TelAvivPlugin.SceneName || Stage.instance.entryDifficultyCoefficient <= 0) && Time.realtimeSinceStartup < deadline)
                yield return null;
            // The same test is repeated after the loop to tell a timeout from success; after a
            // timeout every director stays disabled.
            if (!Stage.instance || !Stage.instance.sceneDef || Stage.instance.sceneDef.cachedName != TelAvivPlugin.SceneName || Stage.instance.entryDifficultyCoefficient <= 0)
            {
                Log.LogError("TELAVIV_VALIDATION_FAILED: vanilla network Stage initialization timed out; population was not started.");
                yield break;
            }
            foreach (CombatDirector combat in CombatDirectors) combat.enabled = true;
            Director.enabled = true;
            Monitor.enabled = true;
            Log.LogInfo($"TELAVIV_STAGE_READY difficulty={Stage.instance.entryDifficultyCoefficient} entryPoints={SpawnPoint.readOnlyInstancesList.Count}; scene population enabled");
        }
    }

    /// <summary>
    /// On the server, logs a one-time population summary three seconds of real time after being
    /// enabled, and reports an error if no teleporter exists.
    /// </summary>
    internal sealed class TelAvivSceneMonitor : MonoBehaviour
    {
        internal ManualLogSource Log;
        private float remaining = 3;
        private void Update()
        {
            // Uses unscaled time, so slowing or pausing the game does not delay the check.
            remaining -= Time.unscaledDeltaTime;
            if (remaining > 0) return;
            // Disables itself before reporting, so the summary runs once; on clients nothing is
            // logged.
            enabled = false;
            if (NetworkServer.active)
            {
                var teleporter = TeleporterInteraction.instance;
                Log.LogInfo($"TELAVIV_POPULATED teleporter={(teleporter ? teleporter.transform.position.ToString() : "MISSING")} combatDirectors={CombatDirector.instancesList.Count} interactables={FindObjectsOfType<PurchaseInteraction>().Length} monsters={TeamComponent.GetTeamMembers(TeamIndex.Monster).Count}");
                if (!teleporter) Log.LogError("TELAVIV_VALIDATION_FAILED: no teleporter was spawned.");
            }
        }
    }
}
