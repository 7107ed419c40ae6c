// Stand-in for the game: its asset catalog and stage groups, content loading, language table, console,
// run and stage, and the components the plug-in builds its stage from. Monsters and interactables are
// the real game's: this stand-in spawns none.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BepInEx.Logging;
using RoR2.ContentManagement;
using RoR2.ConVar;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RoR2
{
    // The base-game assets the plug-in names, and one stage group a slot before and after looping.
    internal static class AssetCatalog
    {
        internal static readonly Dictionary<string, Object> assets = Build();

        internal static string StageGroupKey(int slot, bool looped) => $"RoR2/Base/SceneGroups/{(looped ? "loopSgStage" : "sgStage")}{slot}.asset";
        internal static SceneCollection StageGroup(int slot, bool looped) => Addressables.LoadAssetAsync<SceneCollection>(StageGroupKey(slot, looped)).WaitForCompletion();

        static Dictionary<string, Object> Build()
        {
            var teleporter = Prefab("Teleporter");
            teleporter.AddComponent<TeleporterInteraction>();
            var result = new Dictionary<string, Object>
            {
                ["RoR2/Base/goolake/dpGooLakeMonsters.asset"] = new DccsPool(),
                ["RoR2/Base/goolake/dpGooLakeInteractables.asset"] = new DccsPool(),
                ["RoR2/Base/Teleporters/iscTeleporter.asset"] = new InteractableSpawnCard { prefab = teleporter },
                ["RoR2/CU8/LemurianEgg/iscLemurianEgg.asset"] = new InteractableSpawnCard { prefab = Prefab("LemurianEgg") },
                ["RoR2/Base/Common/MusicTrackDefs/muSong13.asset"] = new MusicTrackDef(),
                ["RoR2/Base/Common/MusicTrackDefs/muSong05.asset"] = new MusicTrackDef(),
                ["Prefabs/PositionIndicators/TeleporterChargingPositionIndicator"] = Prefab("TeleporterChargingPositionIndicator"),
                ["Prefabs/PickupModels/PickupMystery"] = Prefab("PickupMystery")
            };
            foreach (var stage in SceneCatalog.allSceneDefs.ToList())
                foreach (var looped in new[] { false, true })
                    result[StageGroupKey(stage.stageOrder, looped)] = new SceneCollection().Add(stage, 1);
            return result;
        }

        // Prefabs are inactive, so their components wake only in instances.
        static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            return prefab;
        }
    }

    public static class SceneCatalog
    {
        // One base stage a slot to start with; content packs add theirs.
        internal static readonly List<SceneDef> allSceneDefs = Enumerable.Range(1, 5)
            .Select(slot => new SceneDef { cachedName = "basestage" + slot, sceneType = SceneType.Stage, stageOrder = slot }).ToList();
        public static SceneDef GetSceneDefFromSceneName(string name) => allSceneDefs.FirstOrDefault(d => d.cachedName == name);
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class NetworkModCompatibilityHelper
    {
        public static IEnumerable<string> networkModList { get; set; } = Array.Empty<string>();
    }

    public static class RoR2Application
    {
        public static readonly int maxPlayers = 4;
        internal static readonly System.Random random = new System.Random();
        public static bool loadFinished { get; private set; }

        // After the plug-ins have loaded: content, then the console.
        internal static void Boot()
        {
            ContentManager.Load();
            loadFinished = true;
            var console = new GameObject("Console");
            Object.DontDestroyOnLoad(console);
            console.AddComponent<Console>();
        }
    }

    public class Console : MonoBehaviour
    {
        static readonly ManualLogSource log = new ManualLogSource("Console");
        internal static bool quitRequested;
        string gameMode = "ClassicRun";
        public static Console instance { get; private set; }
        void Awake() => instance = this;

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (var command in cmd.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0))
            {
                var words = command.Split(' ');
                var argument = words.Length > 1 ? words[1] : "";
                // Only these few commands are understood here, and any other is logged as unknown;
                // the game's console has many more.
                switch (words[0])
                {
                    case "gamemode": gameMode = argument; break;
                    case "host":
                        NetworkServer.active = true;
                        new GameObject("PreGameController").AddComponent<PreGameController>();
                        // What the compatibility handshake sends to joining players.
                        log.LogInfo("Network mod list: " + string.Join(", ", NetworkModCompatibilityHelper.networkModList));
                        break;
                    case "run_scene_override": Run.sceneOverride.SetString(argument); break;
                    case "pregame_start_run": if (PreGameController.instance) PreGameController.instance.StartRun(gameMode); break;
                    // There is no game over in this stand-in to prevent.
                    case "run_prevent_gameover": break;
                    case "quit": quitRequested = true; break;
                    default: log.LogError("Unknown command: " + command); break;
                }
            }
        }

        public sealed class CheatsConVar
        {
            public static readonly CheatsConVar instance = new CheatsConVar();
            bool _boolValue;
            public void SetString(string value) => _boolValue = value == "1";
        }
    }

    public class NetworkUser : MonoBehaviour { }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        void Awake() => instance = this;

        internal void StartRun(string gameMode)
        {
            var run = new GameObject(gameMode);
            Object.DontDestroyOnLoad(run);
            run.AddComponent<Run>();
        }
    }

    public class Run : MonoBehaviour
    {
        static readonly ManualLogSource log = new ManualLogSource("Run");
        static readonly StringConVar cvRunSceneOverride = new StringConVar();
        internal static StringConVar sceneOverride => cvRunSceneOverride;
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public SceneDef nextStageScene;
        void Awake() => instance = this;

        IEnumerator Start()
        {
            nextStageScene = PickNextStage(AssetCatalog.StageGroup(1, false));
            onRunStartGlobal?.Invoke(this);
            var sceneDef = nextStageScene;
            SceneManager.LoadScene(sceneDef.cachedName);
            log.LogInfo($"Title card: {Language.GetString(sceneDef.nameToken)} - {Language.GetString(sceneDef.subtitleToken)}");
            yield return null;
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = sceneDef;
            stage.entryDifficultyCoefficient = 1;
            SpawnPlayer();
            nextStageScene = PickNextStage(sceneDef.destinationsGroup);
        }

        // The override wins while it is set; otherwise a stage of the group is drawn by weight.
        static SceneDef PickNextStage(SceneCollection group)
        {
            var chosen = SceneCatalog.GetSceneDefFromSceneName(cvRunSceneOverride.GetString());
            if (chosen || !group) return chosen;
            var roll = RoR2Application.random.NextDouble() * group.sceneEntries.Sum(e => (double)e.weight);
            return group.sceneEntries.FirstOrDefault(e => (roll -= e.weight) < 0).sceneDef;
        }

        static void SpawnPlayer()
        {
            var point = SpawnPoint.readOnlyInstancesList.FirstOrDefault();
            if (!point)
            {
                log.LogError("No spawn point in this scene: the player was not spawned.");
                return;
            }
            var body = new GameObject("SurvivorBody(Clone)").AddComponent<CharacterBody>();
            body.gameObject.AddComponent<HealthComponent>();
            var pod = new GameObject("SurvivorPod(Clone)").AddComponent<VehicleSeat>();
            pod.transform.position = body.footPosition = point.transform.position;
            (pod.passenger, body.currentVehicle) = (body, pod);
            LocalUserManager.GetFirstLocalUser().cachedBody = body;
            new GameObject("CameraRig").AddComponent<CameraRigController>().localUserViewer = LocalUserManager.GetFirstLocalUser();
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public SceneDef sceneDef;
        public float entryDifficultyCoefficient;
        void Awake() => instance = this;
    }

    public static class LocalUserManager
    {
        static readonly LocalUser firstLocalUser = new LocalUser();
        public static LocalUser GetFirstLocalUser() => firstLocalUser;
    }

    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public class CharacterBody : MonoBehaviour
    {
        public VehicleSeat currentVehicle;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Vector3 footPosition { get => transform.position; set => transform.position = value; }
    }

    public class HealthComponent : MonoBehaviour
    {
        public bool godMode;
    }

    public class VehicleSeat : MonoBehaviour
    {
        internal CharacterBody passenger;

        public void EjectPassenger()
        {
            if (passenger) passenger.currentVehicle = null;
            passenger = null;
        }
    }

    public static class TeleportHelper
    {
        // Moves the body's feet; with no physics nothing holds the body up or lets it fall.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            if (forceOutOfVehicle && body.currentVehicle) body.currentVehicle.EjectPassenger();
            body.footPosition = targetFootPosition;
        }
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();
        public LocalUser localUserViewer;
        ICameraStateProvider overrideCam;
        CameraState cameraState;
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        void Update() => overrideCam?.GetCameraState(this, ref cameraState);
        /// <summary>
        /// The lerp duration is ignored here, so the new camera takes over at once; the game blends
        /// to the new camera over that duration.
        /// </summary>
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1) => overrideCam = newOverrideCam;
    }

    public enum SceneType { Invalid, Menu, Stage }

    public class SceneDef : ScriptableObject
    {
        public string cachedName, baseSceneNameOverride, nameToken, subtitleToken, portalSelectionMessageString, loreToken;
        public SceneType sceneType;
        public int stageOrder;
        public bool isOfflineScene, shouldIncludeInLogbook, validForRandomSelection, allowItemsToSpawnObjects;
        public Color environmentColor;
        public MusicTrackDef mainTrack, bossTrack;
        public Texture2D previewTexture;
        public Material portalMaterial;
        public SceneCollection destinationsGroup;
        bool shouldUpdateSceneCollectionAfterLooping;
        public bool hasAnyDestinations => destinationsGroup && destinationsGroup.sceneEntries.Length > 0;
    }

    public class SceneCollection : ScriptableObject
    {
        public SceneEntry[] sceneEntries = Array.Empty<SceneEntry>();

        internal SceneCollection Add(SceneDef sceneDef, float weight)
        {
            sceneEntries = sceneEntries.Append(new SceneEntry { sceneDef = sceneDef, weight = weight }).ToArray();
            return this;
        }

        public struct SceneEntry
        {
            public SceneDef sceneDef, fallbackSceneDef;
            public float weight;
        }
    }

    public class MusicTrackDef : ScriptableObject { }
    public class DccsPool : ScriptableObject { }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
    }

    public class InteractableSpawnCard : SpawnCard { }

    public struct DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
    }

    public struct RangeFloat
    {
        public float min, max;
    }

    [Flags] public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    public class SerializableBitArray
    {
        readonly BitArray bits;
        public SerializableBitArray(int length) => bits = new BitArray(length);
        public bool this[int index] { get => bits[index]; set => bits[index] = value; }
    }

    public struct LayerIndex
    {
        public int intVal;
        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 };
    }

    // Holds the stage's node graphs; on Awake it works on copies of the graph assets it was given.
    public class SceneInfo : MonoBehaviour
    {
        NodeGraph groundNodesAsset, airNodesAsset;
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes { get; private set; }
        public NodeGraph airNodes { get; private set; }
        public SceneDef sceneDef => SceneCatalog.GetSceneDefFromSceneName(gameObject.scene.name);

        void Awake()
        {
            instance = this;
            groundNodes = Instantiate(groundNodesAsset);
            airNodes = Instantiate(airNodesAsset);
        }
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        DccsPool monsterDccsPool, interactableDccsPool;
        public int sceneDirectorInteractibleCredits, sceneDirectorMonsterCredits;
        public BonusInteractibleCreditObject[] bonusInteractibleCreditObjects;
        public MonsterFamily[] possibleMonsterFamilies;
        public struct BonusInteractibleCreditObject { }
        public struct MonsterFamily { }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        void Awake() => instance = this;
    }

    // Once enabled on the server, places the teleporter on a ground node that allows one.
    public class SceneDirector : MonoBehaviour
    {
        public SpawnCard teleporterSpawnCard;
        public DirectorCard lumerianEgg;
        public float expRewardCoefficient, eliteBias, spawnDistanceMultiplier;

        void Start()
        {
            if (!NetworkServer.active || !teleporterSpawnCard) return;
            var spots = SceneInfo.instance.groundNodes.nodes.Where(n => (n.flags & NodeFlags.TeleporterOK) != 0).ToArray();
            if (spots.Length > 0) Instantiate(teleporterSpawnCard.prefab).transform.position = spots[RoR2Application.random.Next(spots.Length)].position;
        }
    }

    public class CombatDirector : MonoBehaviour
    {
        public static readonly List<CombatDirector> instancesList = new List<CombatDirector>();
        public string customName;
        public float minRerollSpawnInterval, maxRerollSpawnInterval, creditMultiplier, expRewardCoefficient, goldRewardCoefficient, spawnDistanceMultiplier, maxSpawnDistance;
        public RangeFloat[] moneyWaveIntervals;
        public OnSpawnedServer onSpawnedServer;
        public OnSpawnedWithDirectorServer onSpawnedWithDirectorServer;
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
        public class OnSpawnedServer { }
        public class OnSpawnedWithDirectorServer { }
    }

    public class SpawnPoint : MonoBehaviour
    {
        static readonly List<SpawnPoint> instancesList = new List<SpawnPoint>();
        public static readonly ReadOnlyCollection<SpawnPoint> readOnlyInstancesList = instancesList.AsReadOnly();
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);
    }

    public class MapZone : MonoBehaviour
    {
        public TriggerType triggerType;
        public ZoneType zoneType;
        public enum TriggerType { TriggerExit, TriggerEnter }
        public enum ZoneType { OutOfBounds, KickOutPlayers }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        void OnEnable() => instance = this;
    }

    public enum TeamIndex { Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent> members = new List<TeamComponent>();
        public TeamIndex teamIndex;
        void OnEnable() => members.Add(this);
        void OnDisable() => members.Remove(this);
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => members.Where(m => m.teamIndex == teamIndex).ToList().AsReadOnly();
    }

    public class PurchaseInteraction : MonoBehaviour { }
    public class GlobalEventManager : MonoBehaviour { }
}

namespace RoR2.Navigation
{
    [Flags] public enum NodeFlags { None = 0, NoCeiling = 1, TeleporterOK = 2, NoCharacterSpawn = 4 }

    public class MapNode : MonoBehaviour
    {
        public NodeFlags flags;
        public HullMask forbiddenHulls;
        public List<Link> links = new List<Link>();

        public struct Link
        {
            public MapNode nodeB;
            public float distanceScore, minJumpHeight;
            public int hullMask, jumpHullMask;
            public string gateName;
        }
    }

    // Keeps its own copy of the nodes, so the MapNodes it was built from may be destroyed.
    public class NodeGraph : ScriptableObject
    {
        internal Node[] nodes = Array.Empty<Node>();

        internal struct Node
        {
            internal Vector3 position;
            internal NodeFlags flags;
            internal HullMask forbiddenHulls;
            internal (int node, float distanceScore, int hullMask)[] links;
            internal SerializableBitArray lineOfSight;
        }

        public void SetNodes(ReadOnlyCollection<MapNode> mapNodes, ReadOnlyCollection<SerializableBitArray> lineOfSightMasks)
        {
            nodes = mapNodes.Select((m, i) => new Node { position = m.transform.position, flags = m.flags, forbiddenHulls = m.forbiddenHulls,
                links = m.links.Select(l => (mapNodes.IndexOf(l.nodeB), l.distanceScore, l.hullMask)).ToArray(), lineOfSight = lineOfSightMasks[i] }).ToArray();
        }

        public int GetNodeCount() => nodes.Length;
    }
}

namespace RoR2.ConVar
{
    public class StringConVar
    {
        string value = "";
        public void SetString(string newValue) => value = newValue;
        public string GetString() => value;
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ContentPackProgressArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = value;
    }

    public class LoadStaticContentAsyncArgs : ContentPackProgressArgs { }
    public class FinalizeAsyncArgs : ContentPackProgressArgs { }

    public class GetContentPackAsyncArgs : ContentPackProgressArgs
    {
        public readonly ContentPack output = new ContentPack();
    }

    public class ContentPack
    {
        public readonly NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
    }

    public class NamedAssetCollection<T>
    {
        internal readonly List<T> items = new List<T>();
        public void Add(T[] newAssets) => items.AddRange(newAssets);
    }

    public static class ContentManager
    {
        static readonly ManualLogSource log = new ManualLogSource("ContentManager");
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        internal static void Load()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var provider in providers) LoadPack(provider);
        }

        // Runs a provider's three steps in order; one that throws is logged and its pack dropped.
        internal static bool LoadPack(IContentPackProvider provider)
        {
            var args = new GetContentPackAsyncArgs();
            try
            {
                Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                Drain(provider.GenerateContentPackAsync(args));
                Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            }
            catch (Exception exception)
            {
                log.LogError($"Content pack provider {provider.identifier} failed: {exception}");
                return false;
            }
            SceneCatalog.allSceneDefs.AddRange(args.output.sceneDefs.items);
            return true;
        }

        static void Drain(IEnumerator step)
        {
            while (step.MoveNext())
                if (step.Current is IEnumerator inner) Drain(inner);
        }
    }
}
