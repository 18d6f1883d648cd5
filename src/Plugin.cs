/*
 * BepInEx entry point. When the baconrpg plugin is present it stands down entirely. Otherwise it
 * binds settings, loads the store, calls Share.CleanSessionTemp, applies the Harmony patches and
 * the mic hook, and creates a hidden, persistent Runner. Runner drives every module's per-frame
 * Tick in a fixed order and registers networking again when the NetworkManager changes or starts
 * listening. A scene unload that leaves no StartOfRound resets session state across the modules.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LannoDor;

/// <summary>Timed LannoDor capture, replay, manifest, and UI code is available here.</summary>
[BepInPlugin(Guid, "LannoDor", Version)]
[BepInDependency("baconrpg", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("baconaudio", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "lannodor";
    internal const string Version = "1.1.1";
    internal static ManualLogSource Log;
    /// <summary>
    /// Set only when standing down. Runner checks it every frame, so no Tick runs against settings
    /// or a store that were never loaded.
    /// </summary>
    internal static bool Yielded;

    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;

        // BaconRPG bundles this same capture, reel and death-cam code; stand down when it is
        // installed so nothing runs twice.
        if (Chainloader.PluginInfos.ContainsKey("baconrpg"))
        {
            Yielded = true;
            Log.LogInfo("LannoDor: BaconRPG is already installed (includes clips, reel & death cam); standing down so nothing doubles up.");
            return;
        }

        Settings.Bind(Config);
        Store.Load();
        Share.CleanSessionTemp();

        // Patches are applied only after Settings and Store are ready, so patched code that runs
        // right away can read them.
        _harmony = new Harmony(Guid);
        _harmony.PatchAll();
        ClipAudio.RegisterMicHook(_harmony);

        GameObject runner = new GameObject("LannoDor Runner");
        // Hidden and marked DontDestroyOnLoad, so it stays out of the hierarchy and keeps ticking
        // through every scene change.
        runner.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(runner);
        runner.AddComponent<Runner>();

        // Fires on every unload; OnSceneGone itself keeps only the ones that leave no round
        // running.
        SceneManager.sceneUnloaded += _ => OnSceneGone();

        Log.LogInfo($"LannoDor {Version} ready (gallery: {Settings.GalleryKey.Value}, manual clip: {Settings.ManualClipKey.Value}, audio: {(Settings.RecordAudio.Value ? "ON" : "OFF")})");
    }

    private static void OnSceneGone()
    {
        // Back at the title screen rather than the ship: release the session's state
        // and stop whatever it was doing.
        if (StartOfRound.Instance == null)
        {
            ClipAudio.Stop();
            DeathCam.End();
            ClipReel.SceneGone();
            Gallery.CloseImmediate();
            PauseButton.SceneGone();
            Share.Clear();
            ServerArchive.ClearSession();
            Net.Reset();
        }
    }
}

/// <summary>Every scene job this mod has, on one object that survives scene loads.</summary>
internal sealed class Runner : MonoBehaviour
{
    private NetworkManager _lastNet;

    private void Update()
    {
        if (Plugin.Yielded)
        {
            return;
        }

        // Registration happens once per connection, and only while actually connected.
        // The network singleton can change at any time, so it is polled.
        NetworkManager network = NetworkManager.Singleton;
        // Runs again when the singleton is swapped, or when the same one is listening but Net
        // reports it is not registered, for example after Net.Reset.
        if (network != _lastNet || (network != null && network.IsListening && !Net.Registered))
        {
            _lastNet = network;
            if (network != null && network.IsListening)
            {
                Net.Register();
            }
            else if (network == null || !network.IsListening)
            {
                Net.Reset();
            }
        }

        // These ticks run every frame in this fixed order. PauseButton comes after Gallery and
        // ClipReel, so it reads their IsOpen values from the same frame.
        ClipAudio.Tick();
        Clips.Tick();
        ClipMoments.Tick();
        DayClips.Tick();
        Net.Tick();
        ServerArchive.Tick();
        Gallery.Tick();
        ClipReel.Tick();
        PauseButton.Tick();
    }
}
