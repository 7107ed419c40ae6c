// Stand-in for R2API: language tokens, stage registration into the game's stage groups, and legacy
// resource loads over the game's asset catalog.
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class LegacyResourcesAPI
    {
        public static AsyncOperationHandle<T> LoadAsync<T>(string path) where T : Object => Addressables.LoadAssetAsync<T>(path);
    }

    public static class StageRegistration
    {
        // The stage joins its slot's group before and after looping as asked, and leads on to the next slot.
        public static void RegisterSceneDefToNormalProgression(SceneDef sceneDef, float stageWeight = 1, bool preLoop = true, bool postLoop = true)
        {
            if (preLoop) AssetCatalog.StageGroup(sceneDef.stageOrder, false).Add(sceneDef, stageWeight);
            if (postLoop) AssetCatalog.StageGroup(sceneDef.stageOrder, true).Add(sceneDef, stageWeight);
            sceneDef.destinationsGroup = AssetCatalog.StageGroup(sceneDef.stageOrder + 1, false);
        }

        public static Material MakeBazaarSeerMaterial(Texture2D texture) => new Material { mainTexture = texture };
    }
}
