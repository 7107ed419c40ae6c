/*
 * Runs an automated in-game smoke test of the telaviv_city stage: it waits for the game to load,
 * hosts a local session, turns cheats on and starts a run forced onto that stage. It then checks
 * node counts, stage readiness, the next-stage choice and a screenshot. OnRunStarted is subscribed
 * just before the run starts. It records whether the forced stage was picked, then clears the
 * override so the following stage is chosen normally. When a local body exists, RoofProbes
 * teleports it to fixed spots, aims a SurveyCamera at each one and captures a view. All results
 * are tagged log lines, ending in one COMPLETE or FAILED summary.
 */
using System.IO;
using System.Collections;
using BepInEx.Logging;
using RoR2;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;

namespace TelAvivStage;

sealed class TelAvivSmokeTest : MonoBehaviour
{
    /// <summary>
    /// Log and OutputDirectory must be assigned before Start reaches its first log call or
    /// screenshot path; the null! initializers only silence nullability checks.
    /// </summary>
    internal ManualLogSource Log = null!;
    internal string OutputDirectory = null!;
    /// <summary>
    /// Set by OnRunStarted and RoofProbes and all required by the final pass check, so each stays
    /// false, and the test fails, if its code never runs.
    /// </summary>
    bool initialSceneSelected;
    bool overrideCleared;
    bool roofProbesPassed;

    /// <summary>
    /// Unsubscribes itself first so it reacts only to the first run. It reads nextStageScene while
    /// the override is still active, then empties the private static cvRunSceneOverride through
    /// reflection so the next destination comes from the destinations group. If the field is not
    /// found, overrideCleared stays false.
    /// </summary>
    void OnRunStarted(Run run)
    {
        Run.onRunStartGlobal -= OnRunStarted;
        initialSceneSelected = run.nextStageScene
            && run.nextStageScene.cachedName == "telaviv_city";
        var overrideVar = typeof(Run).GetField(
            "cvRunSceneOverride",
            System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.NonPublic);
        if (overrideVar?.GetValue(null) is StringConVar conVar)
        {
            conVar.SetString(string.Empty);
            overrideCleared = conVar.GetString() == string.Empty;
        }
        // Submitted here and again after the stage loads in Start.
        Console.instance.SubmitCmd(null, "run_prevent_gameover 1", false);
        Log.LogInfo(
            "TELAVIV_SMOKE_INITIAL_SELECTION "
            + $"selected={initialSceneSelected} overrideCleared={overrideCleared}");
    }

    /// <summary>
    /// Covers the case where the component is destroyed before any run starts.
    /// </summary>
    void OnDestroy() => Run.onRunStartGlobal -= OnRunStarted;

    /// <summary>
    /// Every wait uses a deadline on realtimeSinceStartup or WaitForSecondsRealtime, so the
    /// timeouts (180, 60, 90 and 10 seconds) are measured in real time.
    /// </summary>
    IEnumerator Start()
    {
        var deadline = Time.realtimeSinceStartup + 180f;
        while ((!RoR2Application.loadFinished || !Console.instance)
            && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }
        // The loop exits on success or at the deadline; only an unfinished load aborts here.
        if (!RoR2Application.loadFinished)
        {
            Log.LogError("TELAVIV_SMOKE_FAILED: application startup timeout");
            yield break;
        }
        yield return new WaitForSecondsRealtime(3f);
        Log.LogInfo("TELAVIV_SMOKE: starting a non-listening local test session");
        // Per the log line, host 0 starts a session that does not listen for other players.
        Console.instance.SubmitCmd(null, "gamemode ClassicRun; host 0", false);
        deadline = Time.realtimeSinceStartup + 60f;
        while ((!NetworkServer.active || !PreGameController.instance)
            && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }
        if (!PreGameController.instance)
        {
            Log.LogError("TELAVIV_SMOKE_FAILED: local pregame timeout");
            yield break;
        }
        // Cheats are set both through the private _boolValue field and through SetString before
        // the scene-override command is sent.
        GameFields.Set(Console.CheatsConVar.instance, "_boolValue", true);
        Console.CheatsConVar.instance.SetString("1");
        // Subscribed before pregame_start_run so the handler sees the run's first nextStageScene.
        Run.onRunStartGlobal += OnRunStarted;
        Console.instance.SubmitCmd(
            null, "run_scene_override telaviv_city; pregame_start_run", false);
        deadline = Time.realtimeSinceStartup + 90f;
        while ((!SceneInfo.instance
            || SceneInfo.instance.gameObject.scene.name != "telaviv_city")
            && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }
        if (!SceneInfo.instance
            || SceneInfo.instance.gameObject.scene.name != "telaviv_city")
        {
            Log.LogError("TELAVIV_SMOKE_FAILED: stage load timeout");
            yield break;
        }
        if (Run.instance)
        {
            Console.instance.SubmitCmd(null, "run_prevent_gameover 1", false);
        }
        // Waits so the stage finishes starting before its state is read.
        yield return new WaitForSecondsRealtime(8f);
        var def = SceneInfo.instance.sceneDef;
        // A missing node graph counts as 0, which fails the final check.
        var groundCount = SceneInfo.instance.groundNodes?.GetNodeCount() ?? 0;
        var airCount = SceneInfo.instance.airNodes?.GetNodeCount() ?? 0;
        var next = Run.instance?.nextStageScene;
        var stageReady = Stage.instance && Stage.instance.sceneDef == def
            && Stage.instance.entryDifficultyCoefficient > 0f;
        // A normal run destination group can reference either scene because
        // availability can differ by expansion ownership.
        var containsNext = false;
        if (def && def.destinationsGroup && next)
        {
            foreach (var entry in def.destinationsGroup.sceneEntries)
            {
                if (entry.sceneDef == next
                    || entry.fallbackSceneDef == next) containsNext = true;
            }
        }
        // For example, with def.stageOrder 1 the next scene must be a different Stage-type scene
        // with stageOrder 2, listed as an entry or fallback in def's group.
        var validNextStage = def && next && next != def
            && next.sceneType == SceneType.Stage
            && next.stageOrder == def.stageOrder + 1 && containsNext;

        // With no local user or body, the probes are skipped and roofProbesPassed stays false, so
        // the run is reported as failed.
        var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        if (body && body.currentVehicle)
        {
            // ExitPassenger can delegate back to the vehicle and leave the
            // player mounted. Eject through the vehicle seat contract itself.
            body.currentVehicle.EjectPassenger();
            yield return new WaitForSecondsRealtime(1f);
        }
        Log.LogInfo(body
            ? $"TELAVIV_SMOKE_PLAYER body={body.name}"
            : "TELAVIV_SMOKE_NO_LOCAL_PLAYER: screenshot records the current camera; this is not a player gameplay capture.");
        var screenshotPath = Path.Combine(
            OutputDirectory, "smoke-telaviv.png");
        var screenshotRequested = false;
        // Deleting first stops ScreenshotExists from passing on a file from an earlier run. The
        // capture is only requested here, so the file is polled for after the frame ends.
        try
        {
            if (File.Exists(screenshotPath)) File.Delete(screenshotPath);
            ScreenCapture.CaptureScreenshot(screenshotPath);
            screenshotRequested = true;
        }
        catch (System.Exception error)
        {
            Log.LogError($"TELAVIV_SMOKE_SCREENSHOT_FAILED: {error.Message}");
        }
        if (screenshotRequested)
        {
            yield return new WaitForEndOfFrame();
            yield return null;
            deadline = Time.realtimeSinceStartup + 10f;
            while (!ScreenshotExists(screenshotPath)
                && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
        }
        var screenshotWritten = screenshotRequested
            && ScreenshotExists(screenshotPath);
        Log.LogInfo(
            $"TELAVIV_SMOKE_SCREENSHOT written={screenshotWritten} "
            + $"localPlayer={(bool)body} path={screenshotPath}");
        // Yielding the enumerator runs RoofProbes as a nested coroutine; Start resumes after it
        // finishes.
        if (body) yield return RoofProbes(body);
        var summary =
            $"ground={groundCount} air={airCount} stageReady={stageReady} "
            + $"teleporter={(bool)TeleporterInteraction.instance} "
            + $"progression={def && def.hasAnyDestinations} "
            + $"next={next?.cachedName} nextOrder={next?.stageOrder} "
            + $"validNext={validNextStage} overrideCleared={overrideCleared} "
            + $"director={DirectorCore.instance != null} "
            + $"screenshot={screenshotWritten} localPlayer={(bool)body}";
        summary +=
            "; teleporter charging and stage exit were not exercised";
        summary +=
            $"; roofStandingProbes={roofProbesPassed}";
        // Every check must hold; any false value sends the same summary to the error log instead.
        if (initialSceneSelected && overrideCleared && stageReady
            && groundCount > 0 && airCount > 0
            && TeleporterInteraction.instance && validNextStage
            && DirectorCore.instance && screenshotWritten
            && roofProbesPassed)
        {
            Log.LogInfo("TELAVIV_SMOKE_COMPLETE: " + summary);
        }
        else
        {
            Log.LogError("TELAVIV_SMOKE_FAILED: " + summary);
        }
    }

    /// <summary>
    /// The four arrays are parallel and indexed by the same i, so they must keep the same length as
    /// positions, which bounds the loop.
    /// </summary>
    IEnumerator RoofProbes(CharacterBody body)
    {
        var positions = new[]
        {
            new Vector3(100f, 20f, -27f),   // The Market fourth floor
            new Vector3(-142f, 16.46f, 32f), // White City Library
            new Vector3(158f, 32f, 155f),   // Azrieli Top Of The City
            new Vector3(53f, 0f, -59f),     // Jasmino
            new Vector3(-64.5f, 0.41f, 55f), // Hakosem
            new Vector3(-99f, 0f, -160f),   // Levinsky
            new Vector3(102f, 0f, -123f),   // Abulafia
            new Vector3(-118f, 0f, -48f),   // Abu Hassan
            new Vector3(96f, 4f, 56f),      // Miznon balcony
            new Vector3(-60f, 5.8f, 165f),  // Anita Bar balcony
            new Vector3(-52.5f, 0f, -174f)  // Puaa
        };
        var names = new[]
        {
            "market-roof", "white-city-roof", "azrieli-lookout", "jasmino",
            "hakosem", "levinsky", "abulafia", "abuhassan", "miznon", "anita",
            "puaa"
        };
        var views = new[]
        {
            new Vector3(85f, 26f, -42f),
            new Vector3(-161f, 23f, 12f),
            new Vector3(165f, 38f, 163f),
            new Vector3(62f, 6f, -48f),
            new Vector3(-69f, 4.5f, 43f),
            new Vector3(-94f, 3.8f, -165f),
            new Vector3(102f, 5.8f, -133f),
            new Vector3(-118f, 4f, -59f),
            new Vector3(96f, 8.5f, 43f),
            new Vector3(-62f, 8.6f, 156f),
            new Vector3(-48f, 4f, -186f)
        };
        var targets = new[]
        {
            new Vector3(132f, 20f, 65f),
            new Vector3(-110f, 16f, 30f),
            new Vector3(80f, 12f, 45f),
            new Vector3(52.5f, 3.4f, -73f),
            new Vector3(-64.5f, 3.2f, 64f),
            new Vector3(-99f, 2.5f, -151f),
            new Vector3(102f, 4.5f, -112f),
            new Vector3(-118f, 2.4f, -40f),
            new Vector3(96f, 6.8f, 62f),
            new Vector3(-60f, 8.6f, 173f),
            new Vector3(-52.5f, 2.8f, -167f)
        };
        // The first live rig with a local viewer is used; with none, probes still run and capture
        // whatever camera is active.
        CameraRigController? rig = null;
        foreach (var candidate in CameraRigController.readOnlyInstancesList)
        {
            if (candidate && candidate.localUserViewer != null)
            {
                rig = candidate;
                break;
            }
        }
        var survey = new GameObject("Tel Aviv diagnostic camera")
            .AddComponent<SurveyCamera>();
        // God mode protects the body while it is dropped onto each spot; the earlier value and
        // start position are restored after the loop.
        var previousGod = body.healthComponent.godMode;
        var start = body.footPosition;
        body.healthComponent.godMode = true;
        // Starts true and is ANDed with each spot's support and screenshot result, so one failure
        // fails the whole probe set.
        roofProbesPassed = true;
        for (var i = 0; i < positions.Length; i++)
        {
            // The body is dropped 2 units above the spot and given 2 seconds to land.
            TeleportHelper.TeleportBody(body, positions[i] + Vector3.up * 2f, true);
            survey.Position = views[i];
            survey.Target = targets[i];
            if (rig) rig.SetOverrideCam(survey, 0f);
            yield return new WaitForSecondsRealtime(2f);
            var feet = body.footPosition;
            // Example: expected (100, 20, -27) with feet at (100.5, 19.6, -26) gives a height gap
            // of 0.4 < 0.8 and a flat distance of about 1.12 < 2, so it counts as supported;
            // falling through to y 12 gives a gap of 8 and fails.
            var supported = Mathf.Abs(feet.y - positions[i].y) < 0.8f
                && Vector3.Distance(
                    new Vector3(feet.x, positions[i].y, feet.z),
                    positions[i]) < 2f;
            roofProbesPassed &= supported;
            Log.LogInfo(
                $"TELAVIV_ROOF_PROBE {names[i]} supported={supported} "
                + $"feet={feet} expected={positions[i]}");
            var path = Path.Combine(
                OutputDirectory, $"smoke-view-{names[i]}.png");
            if (File.Exists(path)) File.Delete(path);
            ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForEndOfFrame();
            yield return null;
            // Each view screenshot gets 5 seconds to appear.
            var deadline = Time.realtimeSinceStartup + 5f;
            while (!ScreenshotExists(path)
                && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            roofProbesPassed &= ScreenshotExists(path);
        }
        // Hands the camera back to the normal view before the diagnostic object is destroyed.
        if (rig) rig.SetOverrideCam(null, 0f);
        Destroy(survey.gameObject);
        TeleportHelper.TeleportBody(body, start + Vector3.up * 2f, true);
        body.healthComponent.godMode = previousGod;
    }

    /// <summary>
    /// A file that exists but is still empty counts as not written, and an IOException while the
    /// file is being written is treated the same way.
    /// </summary>
    static bool ScreenshotExists(string path)
    {
        try { return File.Exists(path) && new FileInfo(path).Length > 0; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Supplies a fixed camera pose that looks from Position toward Target with a 68-degree field
    /// of view. It blocks user look and control but keeps the HUD, so the captures show the scene
    /// as framed.
    /// </summary>
    sealed class SurveyCamera : MonoBehaviour, ICameraStateProvider
    {
        internal Vector3 Position;
        internal Vector3 Target;
        public void GetCameraState(
            CameraRigController rig, ref CameraState state)
        {
            state.position = Position;
            state.rotation = Quaternion.LookRotation(Target - Position);
            state.fov = 68f;
        }
        public bool IsUserLookAllowed(CameraRigController rig) => false;
        public bool IsUserControlAllowed(CameraRigController rig) => false;
        public bool IsHudAllowed(CameraRigController rig) => true;
    }
}
