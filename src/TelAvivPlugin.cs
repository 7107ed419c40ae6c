/*
 * Entry point of the mod: it reads the rotation settings, creates the content provider and
 * advertises a compatibility string for multiplayer. It also hooks content collection and scene
 * loading and registers the stage's display text. Scene setup runs only for the stage's own scene,
 * and both hooks are removed when the plugin object is destroyed.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelAvivStage
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion), BepInDependency("com.bepis.r2api.stages"), BepInDependency("com.bepis.r2api.language")]
    public sealed class TelAvivPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.evtetor.telavivstage";
        public const string PluginName = "Tel Aviv";
        public const string PluginVersion = "0.4.0";
        public const string SceneName = "telaviv_city";
        private TelAvivContent content;

        private void Awake()
        {
            // Slot five is reserved for the primordial teleporter's boss stage.
            var order = Config.Bind("Rotation", "StageOrder", 2, new ConfigDescription(
                "Normal loop slot, 1 to 4. Restart required. Slot 5 is reserved for the primordial teleporter.",
                new AcceptableValueRange<int>(1, 4)));
            // AcceptableValueRange keeps the weight between 0.05 and 10.
            var weight = Config.Bind("Rotation", "SelectionWeight", 1f, new ConfigDescription(
                "Relative chance against other maps in the same slot. Restart required.",
                new AcceptableValueRange<float>(0.05f, 10f)));
            var preLoop = Config.Bind("Rotation", "BeforeFirstLoop", true, "Allow Tel Aviv before the first loop. Restart required.");
            var postLoop = Config.Bind("Rotation", "AfterFirstLoop", true, "Allow Tel Aviv after looping. Restart required.");
            // The folder holding the plugin assembly. The provider looks for bundles in its
            // AssetBundles subfolder, and the folder is also given to the smoke test as
            // OutputDirectory.
            string folder = Path.GetDirectoryName(Info.Location);
            // Constructing the provider hashes both bundles, so a missing bundle throws here and
            // Awake stops before any hook is added. With defaults, the network entry built next
            // reads PluginGuid;0.4.0;<128 hex characters>;2;True;True.
            content = new TelAvivContent(folder, Logger, order.Value, weight.Value, preLoop.Value, postLoop.Value);
            // The bundle fingerprint, stage order and loop settings are part of the
            // network mod entry so mismatched setups fail the multiplayer compatibility handshake.
            NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList.Append(
                $"{PluginGuid};{PluginVersion};{content.BundleFingerprint};{order.Value};{preLoop.Value};{postLoop.Value}").ToArray();
            ContentManager.collectContentPackProviders += AddProvider;
            SceneManager.sceneLoaded += OnSceneLoaded;
            LanguageAPI.Add("TELAVIV_NAME", PluginName);
            LanguageAPI.Add("TELAVIV_SUBTITLE", "The White City, Adrift");
            LanguageAPI.Add("TELAVIV_SEER", "You dream of salt, concrete, and sleepless streets.");
            LanguageAPI.Add("TELAVIV_LORE", "A city remembered in fragments: three towers above a market, pale balconies turned toward the sea, and painted alleys that never learned to sleep. The distance between neighborhoods has collapsed. The streets still know the way.");
            // Only the exact -telaviv-smoke argument adds the smoke-test component.
            if (Environment.GetCommandLineArgs().Contains("-telaviv-smoke"))
            {
                var smoke = gameObject.AddComponent<TelAvivSmokeTest>();
                smoke.Log = Logger;
                smoke.OutputDirectory = folder;
            }
        }

        /// <summary>
        /// Hands the same provider instance to the game each time content packs are collected.
        /// </summary>
        private void AddProvider(ContentManager.AddContentPackProviderDelegate addProvider) => addProvider(content);

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != SceneName) return;
            // Exceptions are logged rather than rethrown, so a failed setup leaves the scene
            // loaded without its runtime objects.
            try { TelAvivScene.Setup(scene, content, Logger); }
            catch (Exception exception) { Logger.LogError("Tel Aviv scene setup failed: " + exception); }
        }

        /// <summary>
        /// Removes exactly the handlers that Awake added.
        /// </summary>
        private void OnDestroy()
        {
            ContentManager.collectContentPackProviders -= AddProvider;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }
    }

    /// <summary>
    /// Type.GetField sees only fields the runtime type exposes, so a private field declared on a
    /// base class is not found and raises MissingFieldException.
    /// </summary>
    internal static class GameFields
    {
        // Sets a game field by reflection and fails clearly if
        // Risk of Rain 2 renames it.
        internal static void Set(object target, string field, object value)
        {
            var fieldInfo = target.GetType().GetField(field, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (fieldInfo == null) throw new MissingFieldException(target.GetType().FullName, field);
            fieldInfo.SetValue(target, value);
        }
    }
}
