/*
 * Loads the stage's two asset bundles and checks that they hold the expected scene and a baked
 * navigation graph. It then gathers base-game director and presentation assets, builds the stage's
 * SceneDef and registers it in the normal stage rotation. The content manager drives the provider
 * through LoadStaticContentAsync, then GenerateContentPackAsync, then FinalizeAsync, and the later
 * two only read what the first stored. Scene setup reads the public fields filled during loading
 * when the map loads. The constructor also hashes both bundle files, so the plugin can publish a
 * fingerprint before any loading starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TelAvivStage
{
    internal sealed class TelAvivContent : IContentPackProvider
    {
        /// <summary>
        /// Holds the AssetBundles subfolder, not the plugin folder passed to the constructor.
        /// </summary>
        private readonly string folder;
        private readonly ManualLogSource log;
        private readonly int stageOrder;
        private readonly float weight;
        private readonly bool preLoop;
        private readonly bool postLoop;
        /// <summary>
        /// Null until LoadStaticContentAsync stores the results of the completed bundle requests.
        /// </summary>
        private AssetBundle sceneBundle;
        private AssetBundle assetsBundle;
        /// <summary>
        /// Handles from the two legacy resource loads, kept so both results can be checked together
        /// once each has finished.
        /// </summary>
        private AsyncOperationHandle<GameObject> teleporterIndicatorHandle;
        private AsyncOperationHandle<GameObject> hiddenPickupHandle;

        /// <summary>
        /// Filled from the baked JSON; scene setup refuses to run while this is still null.
        /// </summary>
        internal NavigationData Navigation;
        internal DccsPool MonsterPool;
        internal DccsPool InteractablePool;
        internal SpawnCard TeleporterCard;
        internal InteractableSpawnCard LemurianEgg;
        internal SceneDef Definition;

        public string identifier => "com.evtetor.telavivstage";
        /// <summary>
        /// Uppercase hex SHA-256 of telavivscene followed by that of telavivassets, 128 characters
        /// in all.
        /// </summary>
        internal string BundleFingerprint { get; }

        internal TelAvivContent(string folder, ManualLogSource log, int stageOrder, float weight, bool preLoop, bool postLoop)
        {
            this.folder = Path.Combine(folder, "AssetBundles");
            this.log = log;
            this.stageOrder = stageOrder;
            this.weight = weight;
            this.preLoop = preLoop;
            this.postLoop = postLoop;

            using SHA256 hash = SHA256.Create();
            // Select is lazy, so the hashing really runs inside string.Join below, while the
            // shared hash object is still undisposed. A missing bundle throws
            // FileNotFoundException there, which fails construction.
            IEnumerable<string> fileHashes = new[] { "telavivscene", "telavivassets" }.Select(name =>
            {
                string path = Path.Combine(this.folder, name);
                if (!File.Exists(path)) throw new FileNotFoundException("Tel Aviv requires both built asset bundles.", path);
                using FileStream stream = File.OpenRead(path);
                // BitConverter yields text like "3F-A0-..."; removing the dashes leaves 64 hex
                // characters for each 32-byte digest.
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
            });
            BundleFingerprint = string.Join("", fileHashes);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            AssetBundleCreateRequest sceneRequest = AssetBundle.LoadFromFileAsync(Path.Combine(folder, "telavivscene"));
            yield return sceneRequest;
            sceneBundle = sceneRequest.assetBundle;
            AssetBundleCreateRequest assetRequest = AssetBundle.LoadFromFileAsync(Path.Combine(folder, "telavivassets"));
            yield return assetRequest;
            assetsBundle = assetRequest.assetBundle;
            // Fails unless both bundles loaded and some scene path's file name without extension
            // equals SceneName; for example, a path ending in telaviv_city.unity passes.
            if (!sceneBundle || !assetsBundle || !sceneBundle.GetAllScenePaths().Any(path => Path.GetFileNameWithoutExtension(path) == TelAvivPlugin.SceneName))
                throw new InvalidDataException("Tel Aviv scene bundle is missing telaviv_city.");
            TextAsset navigation = assetsBundle.LoadAsset<TextAsset>("telaviv_navigation");
            if (!navigation) throw new InvalidDataException("Tel Aviv navigation was not baked.");
            Navigation = JsonUtility.FromJson<NavigationData>(navigation.text);
            // A null graph, or fewer than 40 ground or 10 air nodes, rejects the bake before
            // anything else is loaded.
            if (Navigation == null || Navigation.ground == null || Navigation.ground.Length < 40 || Navigation.air == null || Navigation.air.Length < 10)
                throw new InvalidDataException("Tel Aviv needs valid baked ground and air navigation graphs.");
            // Bundle and navigation work counts as the first 40% of this provider's progress.
            args.ReportProgress(0.4f);

            // WaitForCompletion blocks this coroutine step until each Addressables load has
            // finished.
            MonsterPool = Addressables.LoadAssetAsync<DccsPool>("RoR2/Base/goolake/dpGooLakeMonsters.asset").WaitForCompletion();
            InteractablePool = Addressables.LoadAssetAsync<DccsPool>("RoR2/Base/goolake/dpGooLakeInteractables.asset").WaitForCompletion();
            TeleporterCard = Addressables.LoadAssetAsync<SpawnCard>("RoR2/Base/Teleporters/iscTeleporter.asset").WaitForCompletion();
            LemurianEgg = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/CU8/LemurianEgg/iscLemurianEgg.asset").WaitForCompletion();
            if (!MonsterPool || !InteractablePool || !TeleporterCard)
                throw new InvalidOperationException("Required base-game director assets are unavailable.");
            // Both legacy loads are started before either is awaited, so they can run at the same
            // time.
            teleporterIndicatorHandle = LegacyResourcesAPI.LoadAsync<GameObject>("Prefabs/PositionIndicators/TeleporterChargingPositionIndicator");
            hiddenPickupHandle = LegacyResourcesAPI.LoadAsync<GameObject>("Prefabs/PickupModels/PickupMystery");
            yield return teleporterIndicatorHandle;
            yield return hiddenPickupHandle;
            // Each handle must be valid, must have succeeded and must hold a non-null prefab; any
            // failure stops content loading with an exception.
            if (!teleporterIndicatorHandle.IsValid() || !hiddenPickupHandle.IsValid()
                || teleporterIndicatorHandle.Status != AsyncOperationStatus.Succeeded
                || hiddenPickupHandle.Status != AsyncOperationStatus.Succeeded
                || !teleporterIndicatorHandle.Result || !hiddenPickupHandle.Result)
                throw new InvalidOperationException("Required teleporter/pickup presentation assets failed to preload.");

            // Built in code rather than taken from a bundle; cachedName is what the activation
            // wait compares against SceneName.
            Definition = ScriptableObject.CreateInstance<SceneDef>();
            Definition.cachedName = TelAvivPlugin.SceneName;
            Definition.baseSceneNameOverride = TelAvivPlugin.SceneName;
            Definition.sceneType = SceneType.Stage;
            Definition.stageOrder = stageOrder;
            Definition.isOfflineScene = false;
            Definition.nameToken = "TELAVIV_NAME";
            Definition.subtitleToken = "TELAVIV_SUBTITLE";
            Definition.portalSelectionMessageString = "TELAVIV_SEER";
            Definition.loreToken = "TELAVIV_LORE";
            Definition.shouldIncludeInLogbook = false;
            Definition.validForRandomSelection = true;
            Definition.allowItemsToSpawnObjects = true;
            Definition.environmentColor = new Color(0.57f, 0.71f, 0.74f);
            Definition.mainTrack = Addressables.LoadAssetAsync<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muSong13.asset").WaitForCompletion();
            Definition.bossTrack = Addressables.LoadAssetAsync<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muSong05.asset").WaitForCompletion();
            Definition.previewTexture = assetsBundle.LoadAsset<Texture2D>("telaviv_preview");
            // The seer portal material is made only when a preview texture exists, so a bundle
            // without telaviv_preview leaves portalMaterial unset.
            if (Definition.previewTexture) Definition.portalMaterial = StageRegistration.MakeBazaarSeerMaterial(Definition.previewTexture);
            // Set by reflection through GameFields, which throws if the field is absent.
            GameFields.Set(Definition, "shouldUpdateSceneCollectionAfterLooping", true);
            // Puts the definition into the loop slot given by stageOrder, with the configured
            // weight and loop flags.
            StageRegistration.RegisterSceneDefToNormalProgression(Definition, weight, preLoop, postLoop);
            args.ReportProgress(1);
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Depends on Definition having been set by LoadStaticContentAsync; this pack
            // contributes that one SceneDef.
            args.output.sceneDefs.Add(new[] { Definition });
            args.ReportProgress(1);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            // Reads Navigation, so it also depends on static loading having completed.
            log.LogInfo($"Tel Aviv registered as independent stage {stageOrder}; {Navigation.ground.Length} ground nodes and {Navigation.air.Length} air nodes. Scene: {TelAvivPlugin.SceneName}.");
            args.ReportProgress(1);
            yield break;
        }
    }

    /// <summary>
    /// Shape of the baked navigation JSON; JsonUtility matches fields by exact name, so renaming
    /// one stops its data from being read.
    /// </summary>
    [Serializable] internal sealed class NavigationData
    {
        public int schemaVersion;
        /// <summary>
        /// Indices in each node's links and visible refer to positions in this same array.
        /// </summary>
        public GraphNode[] ground;
        public GraphNode[] air;
        public Point[] spawnPoints;
        public Point[] teleporterPoints;
        /// <summary>
        /// Opposite corners of the out-of-bounds box that scene setup builds.
        /// </summary>
        public Point boundsMin;
        public Point boundsMax;
    }

    [Serializable] internal sealed class Point { public float x, y, z; public Vector3 Vector => new Vector3(x, y, z); }
    [Serializable] internal sealed class GraphNode
    {
        public float x, y, z;
        public int flags;
        public int forbiddenHulls;
        public GraphLink[] links;
        public int[] visible;
        public Vector3 Vector => new Vector3(x, y, z);
    }
    /// <summary>
    /// index points into the owning node array, distance becomes the link's distanceScore, and
    /// hullMask is copied unchanged.
    /// </summary>
    [Serializable] internal sealed class GraphLink { public int index, hullMask; public float distance; }
}
