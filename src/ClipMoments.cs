using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LannoDor;

/// <summary>
/// Outer-moon moments recorded as clip headlines:
///
///   SAW <NAME> DIE / KILLED <MONSTER> / CLOSE CALL (<HP>) / BAD LANDING /
///   MINE BLAST / PULLED APPARATUS.
///
/// The death observation is KillPlayerClientRpc (it arrives everywhere),
/// re-checked at the camera: in range and with line of sight, or you didn't see it.
/// </summary>
[HarmonyPatch]
internal static class ClipMoments
{
    /// <summary>Never two moment clips back-to-back (deaths bunch).</summary>
    private const float GlobalCooldown = 4f;

    /// <summary>A "kill" credit is only claimed within this window after hitting a monster.</summary>
    private const float KillWindow = 6f;

    /// <summary>A moment this far away from your camera is not yours.</summary>
    private const float WitnessRange = 24f;

    /// <summary>Inside this range no cone or line-of-sight test is needed.</summary>
    private const float WitnessClose = 9f;

    /// <summary>A blast has to be this close for "that was a mine".</summary>
    private const float MineRange = 16f;

    /// <summary>
    /// Category to the unscaledTime at which that category may fire again.
    /// </summary>
    private static readonly Dictionary<string, float> Cooldowns = new();

    /// <summary>Monsters you hit, stamped with when. Kill credit must follow a hit of yours.</summary>
    private static readonly Dictionary<EnemyAI, float> LocalHits = new();

    /// <summary>Kills already clipped, so one monster is one clip.</summary>
    private static readonly HashSet<EnemyAI> ClippedKills = new();

    /// <summary>
    /// Starts far in the past so the first moment is never held back by the global cooldown.
    /// </summary>
    private static float _lastAny = -100f;
    private static float _nextTick;
    private static StartOfRound _round;

    private static bool ActiveMoon(out PlayerControllerB local)
    {
        local = Store.LocalPlayer;
        StartOfRound sor = StartOfRound.Instance;
        return Settings.Enabled.Value
               && sor != null
               && !sor.inShipPhase
               && sor.shipHasLanded
               && local != null
               && local.isPlayerControlled
               && !local.isPlayerDead;
    }

    private static bool CanTrigger(string category, float cooldown)
    {
        float now = Time.unscaledTime;
        // The global gate is checked before the category, and nothing is stamped on a refusal. A
        // witness clip at t=10 blocks every moment until 14 and another witness until 18.
        if (now - _lastAny < GlobalCooldown) return false;
        if (Cooldowns.TryGetValue(category, out float until) && now < until) return false;
        Cooldowns[category] = now + cooldown;
        _lastAny = now;
        return true;
    }

    /// <summary>A 4 Hz beat. Crewmate deaths are observed by patch (below); monster kills
    /// are observed here because there is no patchable kill RPC — a monster you hit that
    /// turns up dead counts, once.</summary>
    internal static void Tick()
    {
        StartOfRound sor = StartOfRound.Instance;
        // A new round or any ship-phase frame resets state and returns, so the first frame of a
        // round is always skipped and hits never carry across rounds.
        if (sor != _round || (sor != null && sor.inShipPhase))
        {
            _round = sor;
            if (sor == null || sor.inShipPhase) { LocalHits.Clear(); ClippedKills.Clear(); Cooldowns.Clear(); }
            return;
        }

        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 0.25f;

        if (!ActiveMoon(out PlayerControllerB local) || LocalHits.Count == 0) return;

        // Hit stamps are in scaled Time.time to match AfterEnemyHit, while the beat and the
        // cooldowns run on unscaledTime.
        float now = Time.time;
        // Removals are collected separately because the dictionary cannot be changed while it is
        // being enumerated.
        var drop = new List<EnemyAI>();

        foreach (KeyValuePair<EnemyAI, float> hit in LocalHits)
        {
            EnemyAI ai = hit.Key;
            // A destroyed monster compares equal to null through Unity's operator, so it is
            // dropped along with stale hits.
            if (ai == null || now - hit.Value > KillWindow)
            {
                drop.Add(ai);
                continue;
            }

            if (!ai.isEnemyDead) continue;
            // HashSet.Add returns false for a monster already clipped, and the kill is used up
            // here even when the setting is off or the cooldown refuses, so a blocked kill is
            // never retried.
            if (!ClippedKills.Add(ai)) continue;
            drop.Add(ai); // one clip per monster, ever

            if (!Settings.ClipKills.Value) continue;
            if (!CanTrigger("kill", 12f)) continue;

            string monster = CleanMonster(ai.enemyType != null ? ai.enemyType.enemyName : "MONSTER");
            Photo.Take(local, "KILLED " + monster, 0.8f, false);
            Plugin.Log.LogInfo($"ClipMoments: captured monster kill ({monster})");
        }

        foreach (EnemyAI ai in drop) LocalHits.Remove(ai);
    }

    // ------------------------------------------------ witnessed deaths

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
    [HarmonyPostfix]
    private static void AfterCrewmateDeath(int playerId)
    {
        if (!Settings.ClipWitness.Value) return;
        if (!ActiveMoon(out PlayerControllerB local)) return;

        StartOfRound sor = StartOfRound.Instance;
        // The index comes from the RPC, so it is bounds-checked before use.
        if (sor == null || playerId < 0 || playerId >= sor.allPlayerScripts.Length) return;
        PlayerControllerB victim = sor.allPlayerScripts[playerId];
        if (victim == null || victim == local || local.gameplayCamera == null) return;

        Transform cam = local.gameplayCamera.transform;
        // Without a ragdoll, 1.2 units above the player's origin is used as the aim point.
        Vector3 at = victim.deadBody != null ? victim.deadBody.transform.position : victim.transform.position + Vector3.up * 1.2f;
        Vector3 toVictim = at - cam.position;
        float distance = toVictim.magnitude;
        if (distance > WitnessRange) return;

        if (distance > WitnessClose)
        {
            // A little cone slack covers the body's own sway/ragdoll; a wall between you and it doesn't.
            if (Vector3.Dot(cam.forward, toVictim / Mathf.Max(0.01f, distance)) < 0.28f) return;
            // Any hit on the mask between camera and body counts as blocked, and trigger colliders
            // are ignored.
            if (Physics.Linecast(cam.position, at, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;
        }

        if (!CanTrigger("witness", 8f)) return;
        string name = CleanName(victim.playerUsername);
        Photo.Take(local, "SAW " + name + " DIE", 1f, false);
        Plugin.Log.LogInfo($"ClipMoments: witnessed {name}'s death from {distance:0.0} m");
    }

    // ------------------------------------------------ monster kills (hits are the observation)

    [HarmonyPatch(typeof(EnemyAI), "HitEnemyClientRpc")]
    [HarmonyPostfix]
    private static void AfterEnemyHit(EnemyAI __instance, int playerWhoHit)
    {
        // The clip itself is recorded when it shows up dead (Tick); kill credit must be yours.
        if (__instance == null) return;
        if (!ActiveMoon(out PlayerControllerB local)) return;
        if (playerWhoHit != (int)local.playerClientId) return;
        LocalHits[__instance] = Time.time;
    }

    // ------------------------------------------------ close call / fall

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    [HarmonyPrefix]
    private static void BeforeDamage(PlayerControllerB __instance, out int __state)
    {
        // -1 marks a hit on someone else or on a dead player, and the postfix ignores it.
        __state = __instance != null && __instance == Store.LocalPlayer && !__instance.isPlayerDead
            ? __instance.health : -1;
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    [HarmonyPostfix]
    private static void AfterDamage(PlayerControllerB __instance, int damageNumber, bool fallDamage, int __state)
    {
        if (!Settings.ClipCloseCalls.Value) return;
        if (__state <= 0 || __instance == null || __instance != Store.LocalPlayer || __instance.isPlayerDead) return;
        if (!ActiveMoon(out PlayerControllerB local)) return;

        // Loss is measured from health before and after, not from damageNumber. 100 to 15 is a
        // loss of 85 and a close call.
        int loss = __state - __instance.health;
        if (loss < 25) return;

        // If the close-call cooldown refuses, the same hit can still count as a bad landing below.
        if (__instance.health <= 20 && CanTrigger("closecall", 30f))
        {
            Photo.Take(local, $"CLOSE CALL ({__instance.health} HP)", 0.8f, false);
            Plugin.Log.LogInfo($"ClipMoments: close call at {__instance.health} HP");
            return;
        }

        if (fallDamage && loss >= 35 && CanTrigger("fall", 25f))
        {
            Photo.Take(local, "BAD LANDING", 0.8f, false);
            Plugin.Log.LogInfo($"ClipMoments: bad landing (-{loss} HP)");
        }
    }

    // ------------------------------------------------ mines

    [HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
    [HarmonyPostfix]
    private static void AfterExplosion(Vector3 explosionPosition)
    {
        if (!Settings.ClipMines.Value) return;
        if (!ActiveMoon(out PlayerControllerB local)) return;

        // Measured from the player's body, not the camera, and with no line-of-sight test.
        float distance = Vector3.Distance(local.transform.position, explosionPosition);
        if (distance > MineRange) return;
        if (!CanTrigger("mine", 20f)) return;

        Photo.Take(local, "MINE BLAST", 0.9f, false);
        Plugin.Log.LogInfo($"ClipMoments: survived explosion {distance:0.0} m away");
    }

    // ------------------------------------------------ apparatus

    [HarmonyPatch(typeof(LungProp), nameof(LungProp.EquipItem))]
    [HarmonyPrefix]
    private static void BeforeApparatus(LungProp __instance, out bool __state)
    {
        // Docked state has to be read before EquipItem runs, so only the pull out of the dock is
        // clipped.
        __state = __instance != null && __instance.isLungDocked;
    }

    [HarmonyPatch(typeof(LungProp), nameof(LungProp.EquipItem))]
    [HarmonyPostfix]
    private static void AfterApparatus(LungProp __instance, bool __state)
    {
        if (!Settings.ClipSpecial.Value) return;
        if (!__state) return; // was not docked: already pulled
        if (__instance == null) return;
        if (!ActiveMoon(out PlayerControllerB local)) return;
        if (__instance.playerHeldBy != local) return; // you are the one holding it

        if (!CanTrigger("apparatus", 30f)) return;
        Photo.Take(local, "PULLED APPARATUS", 1f, false);
        Plugin.Log.LogInfo("ClipMoments: pulled apparatus");
    }

    // ------------------------------------------------ round-stats priority

    /// <summary>Where a headline sits on the priority ladder: a witnessed death highest among
    /// these moments, then sole survivor, kills, mines, apparatus, close calls and bad landings.
    /// An empty headline is 50, any other headline 100.</summary>
    internal static int Priority(string why)
    {
        if (string.IsNullOrEmpty(why)) return 50;
        if (why.StartsWith("SAW ", System.StringComparison.OrdinalIgnoreCase)) return 95; // a death, witnessed
        // Exact matches are case-sensitive, while the prefix tests ignore case.
        if (why == "SOLE SURVIVOR") return 88;
        if (why.StartsWith("KILLED ", System.StringComparison.OrdinalIgnoreCase)) return 85;
        if (why == "MINE BLAST") return 82;
        if (why == "PULLED APPARATUS") return 76;
        if (why.StartsWith("CLOSE CALL", System.StringComparison.OrdinalIgnoreCase)) return 72;
        if (why == "BAD LANDING") return 68;
        // Unrecognised headlines rank above all of these moments.
        return 100;
    }

    /// <summary>Player names are upper-cased, stripped of markup and separators and cut to 14 characters.</summary>
    private static string CleanName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "CREWMATE";
        name = name.Trim().ToUpperInvariant().Replace("<", "").Replace(">", "").Replace(",", "").Replace(";", "");
        // Truncation happens after stripping, so the limit counts only the remaining characters.
        return name.Length > 14 ? name.Substring(0, 14) : name;
    }

    /// <summary>Monster names are upper-cased, stripped of markup and separators and cut to 18 characters.</summary>
    private static string CleanMonster(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "MONSTER";
        name = name.Trim().ToUpperInvariant().Replace("<", "").Replace(">", "").Replace(",", "").Replace(";", "");
        return name.Length > 18 ? name.Substring(0, 18) : name;
    }
}
