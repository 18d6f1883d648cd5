// The host's part for one crew member, run inside that member's load context: it builds the stand-in
// game world (network, round, crew, camera and listener, enemy, apparatus, menus), loads the plug-in
// through the chainloader as BepInEx would, renders the cameras each frame, and turns commands into
// the game's own events. The plug-in's code does all the rest.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance.Audio.Capture;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Host
{
    public sealed class World
    {
        /// <summary>
        /// The console prints this at start and Command returns it for an unknown word; "wait",
        /// "join", "crew" and "quit" are handled by Session and Program before Command is reached,
        /// and would get that default reply if they ever arrived here.
        /// </summary>
        public const string Help = "key <Key> | land | orbit | die [cause] | crewdie | kill | mine | apparatus | fall | hit <hp> | revive | click <label> | screen | unload | wait <s> | join | crew <command> | quit";

        private readonly StartOfRound _round;
        /// <summary>
        /// _me is this member's own player and _mate the other crew member as this member sees
        /// them; both exist even before a second member joins.
        /// </summary>
        private readonly PlayerControllerB _me, _mate;
        private readonly EnemyAI _enemy;
        private readonly LungProp _apparatus;

        public World(string name, string root, ulong clientId)
        {
            // The host logs without a prefix, while a client's lines start with its name, so two
            // members sharing one console can be told apart.
            BepInEx.Logging.ManualLogSource.Prefix = clientId == 0 ? "" : name + "| ";
            // Config and saves go under this member's root, and Session gives the client
            // root/crew, so the two never share a file.
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Application.persistentDataPath = Path.Combine(root, "save");
            // Each comma-separated name in HOST_PLUGINS is registered as a loaded plug-in, so
            // presence checks such as ContainsKey("baconaudio") succeed; an unset variable
            // registers nothing, and empty entries are dropped.
            foreach (string plugin in Environment.GetEnvironmentVariable("HOST_PLUGINS")?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? new string[0])
                Chainloader.PluginInfos[plugin] = new PluginInfo();

            var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // Client id 0 starts the host; any other id joins the loopback as a client with that
            // id.
            if (clientId == 0) net.StartHost(); else net.StartClient(clientId);
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            new GameObject("Terminal").AddComponent<Terminal>();

            _round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            _round.currentLevel = new SelectableLevel { PlanetName = "41 Experimentation" };
            _round.spectateCamera = NewCamera("SpectateCamera");
            _me = NewPlayer("Employee " + (clientId + 1), clientId);
            // The mate takes the other id: for client id 1, _me is "Employee 2" with id 1 and
            // _mate is "Employee 1" with id 0.
            _mate = NewPlayer("Employee " + (clientId == 0 ? 2 : 1), clientId == 0 ? 1ul : 0ul);
            _mate.IsOwner = false;
            // The array is ordered by client id, so allPlayerScripts[id] is the player with that
            // playerClientId on both members.
            _round.allPlayerScripts = clientId == 0 ? new[] { _me, _mate } : new[] { _mate, _me };
            _round.localPlayerController = _me;
            // Only this member's own camera gets a listener, so a search for the scene's
            // AudioListener finds that one.
            _me.gameplayCamera.gameObject.AddComponent<AudioListener>();
            _me.gameObject.AddComponent<BasicMicrophoneCapture>();

            var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            menu.menuContainer = new GameObject("MenuContainer");
            menu.mainButtonsPanel = new GameObject("MainButtons");
            // The menu starts closed, so the first Escape opens it.
            menu.menuContainer.SetActive(false);
            _me.quickMenuManager = menu;

            _enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
            _enemy.enemyType.enemyName = "Thumper";
            _apparatus = new GameObject("Apparatus").AddComponent<LungProp>();

            // The plug-in loads last, so its start-up code finds the round, players, menu, enemy
            // and apparatus already in place.
            Chainloader.Load(typeof(LannoDor.Plugin));
        }

        private static Camera NewCamera(string name)
        {
            Camera camera = new GameObject(name).AddComponent<Camera>();
            // Cameras draw into an 860 x 520 render texture instead of a screen.
            camera.targetTexture = new RenderTexture(860, 520, 24);
            return camera;
        }

        private PlayerControllerB NewPlayer(string username, ulong id)
        {
            PlayerControllerB player = new GameObject(username).AddComponent<PlayerControllerB>();
            player.playerUsername = username;
            player.playerClientId = player.actualClientId = id;
            player.gameplayCamera = NewCamera(username + " camera");
            // Players stand 3 units apart by id (host at x = 0, client at x = 3), with the camera
            // 1.6 units above the feet.
            player.transform.position = new Vector3(id * 3f, 0f, 0f);
            player.gameplayCamera.transform.position = player.transform.position + Vector3.up * 1.6f;
            return player;
        }

        /// <summary>One frame: the cameras draw, then every script updates.</summary>
        public void Frame(float dt)
        {
            Time.Advance(dt);
            // Cameras are looked up afresh each frame, so any camera created since, the plug-in's
            // included, also renders.
            foreach (Camera camera in UnityEngine.Object.FindObjectsOfType<Camera>()) camera.Render();
            MonoBehaviour.RunFrame();
        }

        /// <summary>Leaves the network loopback, as when the game closes.</summary>
        public void Close() => NetworkManager.Singleton?.Shutdown();

        public string Command(string line)
        {
            // The line splits at most once: "click Save clip" gives the word "click" and the
            // argument "Save clip", spaces intact.
            string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            string arg = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "key":
                    // Key names match case-insensitively, so "escape" finds Key.Escape.
                    if (!Enum.TryParse(arg, true, out Key key)) return "no such key: " + arg;
                    if (key == Key.Escape && _round != null)
                    {
                        // The game's own pause menu opens on Escape; the plug-in reads it from there.
                        QuickMenuManager menu = _me.quickMenuManager;
                        if (menu.isMenuOpen) menu.CloseQuickMenu(); else menu.OpenQuickMenu();
                    }
                    Keyboard.current.Press(key);
                    return null;
                case "land":
                    _round.inShipPhase = false;
                    _round.shipHasLanded = true;
                    _me.isInHangarShipRoom = false;
                    return null;
                case "orbit":
                    // A dead player is not counted as inside the ship when it leaves.
                    _me.isInHangarShipRoom = !_me.isPlayerDead;
                    _round.ShipLeave();
                    return null;
                case "die":
                    // A missing or unknown cause falls back to CauseOfDeath.Unknown.
                    _me.KillPlayer(Vector3.zero, true, Enum.TryParse(arg, true, out CauseOfDeath cause) ? cause : CauseOfDeath.Unknown);
                    return null;
                case "crewdie":
                    // The mate is moved 4 units ahead of this player's camera before dying, so the
                    // death happens in view.
                    _mate.transform.position = _me.gameplayCamera.transform.position + _me.gameplayCamera.transform.forward * 4f;
                    _mate.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
                    return null;
                case "kill":
                    // The hit is credited to this member's own player id.
                    _enemy.HitEnemyClientRpc(5, (int)_me.playerClientId, true, -1);
                    return null;
                case "mine":
                    Landmine.SpawnExplosion(_me.transform.position + new Vector3(2f, 0f, 0f));
                    return null;
                case "apparatus":
                    _apparatus.playerHeldBy = _me;
                    _apparatus.EquipItem();
                    return null;
                case "fall":
                    _me.DamagePlayer(40, true, true, CauseOfDeath.Gravity, 0, true);
                    return null;
                case "hit":
                    // Without a number, or with one that doesn't parse, the hit is 10.
                    _me.DamagePlayer(int.TryParse(arg, out int hp) ? hp : 10);
                    return null;
                case "revive":
                    _me.Revive();
                    return null;
                case "click":
                    // A button labelled exactly so goes before one whose label only contains the text.
                    var button = UiQuery.ButtonsLabelled(arg).OrderBy(b => b.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == arg)).LastOrDefault();
                    // No button's label contains the text.
                    if (button == null) return "no button labelled " + arg;
                    button.OnPointerClick(new PointerEventData());
                    return null;
                case "screen":
                    // Blank labels are dropped, and the rest are joined with " | " in the order
                    // UiQuery gives them.
                    return string.Join(" | ", UiQuery.Labels().Where(t => !string.IsNullOrWhiteSpace(t)));
                case "unload":
                    // The round object is destroyed first, so the plug-in sees it gone before the
                    // scene itself unloads.
                    UnityEngine.Object.Destroy(_round.gameObject);
                    SceneManager.Unload("SampleSceneRelay");
                    return null;
                default:
                    return "unknown command; try: " + Help;
            }
        }
    }
}
