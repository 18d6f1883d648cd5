// Stand-in for the game's own classes that LannoDor reads and patches (players, the round, enemies,
// mines, the apparatus, the terminal and the quick menu). Not the game: the members LannoDor calls,
// with the plain state changes that the example host's commands need. Patched methods are kept out
// of inlining so Harmony's patches really run.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isInHangarShipRoom;
        public float isInGameOverAnimation;
        public Transform spectateCameraPivot;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public int health = 100;
        public DeadBodyInfo deadBody;
        public Camera gameplayCamera;
        public QuickMenuManager quickMenuManager;

        /// <summary>Kills the player: marks them dead, leaves a body, tells the crew and, when nobody is
        /// left alive, moves the spectate camera to game over.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            if (spawnBody)
            {
                var go = new GameObject(playerUsername + " body");
                go.transform.position = transform.position + positionOffset;
                deadBody = go.AddComponent<DeadBodyInfo>();
                deadBody.bodyParts = new[] { go.AddComponent<Rigidbody>() };
            }
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                KillPlayerClientRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
                if (round.allPlayersDead) round.SetSpectateCameraToGameOverMode(true, this);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0) KillPlayer(force, true, causeOfDeath);
        }

        /// <summary>Brings a dead player back, as the game does when a new day starts.</summary>
        public void Revive()
        {
            isPlayerDead = false;
            health = 100;
            if (deadBody != null) Object.Destroy(deadBody.gameObject);
            deadBody = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
    public bool detachedHead;
    public Transform detachedHeadObject;
}

public class EndOfGameStats
{
    public int daysSpent;
}

public class SelectableLevel
{
    public string PlanetName = "";
    public int levelID;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool allPlayersDead;
    public bool isChallengeFile;
    public bool firingPlayersCutsceneRunning;
    public bool overrideSpectateCamera;
    public int collidersAndRoomMaskAndDefault = 2305;
    public Camera activeCamera;
    public Camera spectateCamera;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public SelectableLevel currentLevel;

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>The ship takes off: the day is over and the ship heads back into orbit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipHasLanded = false;
        inShipPhase = true;
        gameStats.daysSpent++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null)
    {
        // Only the flag changes in this stub; the game also switches the camera and the game-over
        // display.
        overrideSpectateCamera = enableGameOver;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; set; }
    public bool displayingNewQuota;

    private void Awake() => Instance = this;

    /// <summary>
    /// Only logs in this stub; the game shows the tip on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Debug.Log($"[tip] {headerText}: {bodyText}");
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; set; }
    public int profitQuota = 130;
    public int quotaFulfilled;
    public float timeUntilDeadline = 3240f;
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;

    private void Awake() => Instance = this;
}

public class Terminal : MonoBehaviour
{
    /// <summary>
    /// Only clears the local player's terminal flag; the game's version does more on leaving the
    /// terminal.
    /// </summary>
    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        PlayerControllerB local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (local != null) local.inTerminalMenu = false;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;
    public GameObject mainButtonsPanel;

    public void OpenQuickMenu()
    {
        isMenuOpen = true;
        if (menuContainer != null) menuContainer.SetActive(true);
    }

    public void CloseQuickMenu()
    {
        isMenuOpen = false;
        if (menuContainer != null) menuContainer.SetActive(false);
    }
}

public class EnemyType
{
    public string enemyName = "";
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType = new EnemyType();
    public bool isEnemyDead;
    public int enemyHP = 3;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID)
    {
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }
}

public class Landmine : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        // Only logs in this stub; the game spawns the blast and harms players in range.
        Debug.Log($"[game] explosion at {explosionPosition}");
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public PlayerControllerB playerHeldBy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EquipItem() { }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem()
    {
        // Only clears the flag in this stub; in the game, taking the apparatus also cuts the
        // facility's power.
        isLungDocked = false;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() => Instance = this;
}
