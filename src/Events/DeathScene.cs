/*
 * Translates the game's death cause, weather and enemy types into the arcade's own enums, and
 * gathers what could have caused a death. CauseOf, WeatherOf and KindOf are plain mappings.
 * AddPossibleEnemies and AddCandidates both use KindOf to name enemies. AddPossibleEnemies walks a
 * level's spawn lists into a set of kinds. AddCandidates appends one distance-tagged Candidate per
 * nearby threat to the given DeathFacts. The class holds no state, so the methods can be called in
 * any order.
 */
using System.Collections.Generic;
using AfterlifeArcade.Core.Attribution;
using GameNetcodeStuff;
using UnityEngine;

namespace AfterlifeArcade.Events;

/// <summary>
/// The raw death and what was around it: the game's cause of death and weather mapped to the
/// arcade's own values, the kind of each enemy, the enemy kinds the level can spawn (rarity &gt; 0),
/// and the roster of things near the death point that could have killed — spawned enemies,
/// turrets, spike traps, cruisers and players holding a shotgun. Nothing is decided here.
/// </summary>
internal static class DeathScene {
    /// <summary>
    /// The int is cast straight to the game's enum. Any value with no case, including one outside
    /// the enum's range, falls to Other. Unknown keeps its own value, so "game said unknown" stays
    /// distinct from "unmapped cause".
    /// </summary>
    internal static DeathCause CauseOf(int cause) {
        switch ((CauseOfDeath)cause) {
            case CauseOfDeath.Unknown:        return DeathCause.Unknown;
            case CauseOfDeath.Bludgeoning:    return DeathCause.Bludgeoning;
            case CauseOfDeath.Gravity:        return DeathCause.Gravity;
            case CauseOfDeath.Blast:          return DeathCause.Blast;
            case CauseOfDeath.Strangulation:  return DeathCause.Strangulation;
            case CauseOfDeath.Suffocation:    return DeathCause.Suffocation;
            case CauseOfDeath.Mauling:        return DeathCause.Mauling;
            case CauseOfDeath.Gunshots:       return DeathCause.Gunshots;
            case CauseOfDeath.Crushing:       return DeathCause.Crushing;
            case CauseOfDeath.Drowning:       return DeathCause.Drowning;
            case CauseOfDeath.Abandoned:      return DeathCause.Abandoned;
            case CauseOfDeath.Electrocution:  return DeathCause.Electrocution;
            case CauseOfDeath.Kicking:        return DeathCause.Kicking;
            case CauseOfDeath.Burning:        return DeathCause.Burning;
            case CauseOfDeath.Stabbing:       return DeathCause.Stabbing;
            case CauseOfDeath.Fan:            return DeathCause.Fan;
            case CauseOfDeath.Inertia:        return DeathCause.Inertia;
            case CauseOfDeath.Snipping:       return DeathCause.Snipping;
            case CauseOfDeath.Scratching:     return DeathCause.Scratching;
            default:                          return DeathCause.Other;
        }
    }

    /// <summary>
    /// Any weather without a case, such as the game's no-weather value, becomes None.
    /// </summary>
    internal static Core.Bingo.Weather WeatherOf(LevelWeatherType w) {
        switch (w) {
            case LevelWeatherType.DustClouds: return Core.Bingo.Weather.DustClouds;
            case LevelWeatherType.Rainy:      return Core.Bingo.Weather.Rainy;
            case LevelWeatherType.Stormy:     return Core.Bingo.Weather.Stormy;
            case LevelWeatherType.Foggy:      return Core.Bingo.Weather.Foggy;
            case LevelWeatherType.Flooded:    return Core.Bingo.Weather.Flooded;
            case LevelWeatherType.Eclipsed:   return Core.Bingo.Weather.Eclipsed;
            default:                          return Core.Bingo.Weather.None;
        }
    }

    /// <summary>
    /// The checks run top to bottom and the first match decides. Null gives None, and any enemy of
    /// an unlisted type gives OtherEnemy. Two enemy types each feed Bracken and Butler.
    /// </summary>
    internal static CandidateKind KindOf(EnemyAI e) {
        if (e == null)                   return CandidateKind.None;
        if (e is FlowermanAI || e is LassoManAI) return CandidateKind.Bracken;
        if (e is SpringManAI)            return CandidateKind.CoilHead;
        if (e is MaskedPlayerEnemy)      return CandidateKind.Masked;
        if (e is ForestGiantAI)          return CandidateKind.Giant;
        if (e is NutcrackerEnemyAI)      return CandidateKind.Nutcracker;
        if (e is ClaySurgeonAI)          return CandidateKind.Barber;
        if (e is DressGirlAI)            return CandidateKind.GhostGirl;
        if (e is RadMechAI)              return CandidateKind.OldBird;
        if (e is GiantKiwiAI)            return CandidateKind.Sapsucker;
        if (e is RedLocustBees)          return CandidateKind.Bees;
        if (e is SandWormAI)             return CandidateKind.Leviathan;
        if (e is JesterAI)               return CandidateKind.Jester;
        if (e is MouthDogAI)             return CandidateKind.EyelessDog;
        if (e is CrawlerAI)              return CandidateKind.Thumper;
        if (e is SandSpiderAI)           return CandidateKind.Spider;
        if (e is CentipedeAI)            return CandidateKind.SnareFlea;
        if (e is HoarderBugAI)           return CandidateKind.HoardingBug;
        if (e is BlobAI)                 return CandidateKind.Blob;
        if (e is BaboonBirdAI)           return CandidateKind.BaboonHawk;
        if (e is BushWolfEnemy)          return CandidateKind.KidnapperFox;
        if (e is CaveDwellerAI)          return CandidateKind.Maneater;
        if (e is ButlerEnemyAI || e is ButlerBeesEnemyAI) return CandidateKind.Butler;
        if (e is PufferAI)               return CandidateKind.SporeLizard;
        if (e is PumaAI)                 return CandidateKind.Puma;
        if (e is CadaverBloomAI)         return CandidateKind.CadaverBloom;
        return CandidateKind.OtherEnemy;
    }

    /// <summary>Add every named enemy kind the level's spawn lists CAN include (rarity &gt; 0).</summary>
    internal static void AddPossibleEnemies(SelectableLevel level, HashSet<CandidateKind> into) {
        // All three lists feed one set, so a kind found in several lists is stored once. The order
        // of the calls does not change the result.
        Add(level.Enemies, into);
        Add(level.OutsideEnemies, into);
        Add(level.DaytimeEnemies, into);
    }

    private static void Add(List<SpawnableEnemyWithRarity> list, HashSet<CandidateKind> into) {
        if (list == null) return;
        foreach (var s in list) {
            // Entries with rarity zero or below cannot spawn and are skipped. So is any entry
            // missing its type or prefab.
            if (s == null || s.rarity <= 0 || s.enemyType == null || s.enemyType.enemyPrefab == null) continue;
            // Passing true also searches inactive children of the prefab. A prefab with no EnemyAI
            // at all yields null, which KindOf turns into None.
            var kind = KindOf(s.enemyType.enemyPrefab.GetComponentInChildren<EnemyAI>(true));
            // Only named kinds are kept. None and OtherEnemy never enter the set.
            if (kind == CandidateKind.None || kind == CandidateKind.OtherEnemy) continue;
            into.Add(kind);
        }
    }

    /// <summary>
    /// The death-point roster of everything that could have killed: live spawned enemies (forced
    /// when in a special animation with, or targeting, the victim), the given turrets and spike
    /// traps, every cruiser in the scene, and any other living player holding a shotgun.
    /// </summary>
    internal static void AddCandidates(DeathFacts f, PlayerControllerB victim, Vector3 at,
        IReadOnlyList<Vector3> turrets, IReadOnlyList<Vector3> spikeTraps) {
        // Candidates are appended to f.Candidates. The list is not cleared first, so repeated
        // calls add duplicates.
        RoundManager rm = RoundManager.Instance;
        if (rm != null && rm.SpawnedEnemies != null) {
            foreach (EnemyAI e in rm.SpawnedEnemies) {
                // Destroyed and dead enemies drop out. Unlike Add, unlisted enemy types still
                // enter here as OtherEnemy.
                if (e == null || e.isEnemyDead) continue;
                CandidateKind kind = KindOf(e);
                // Either link to the victim sets forced, however far away the enemy is.
                bool forced = e.inSpecialAnimationWithPlayer == victim || e.targetPlayer == victim;
                // The distance is straight-line Euclidean. For example, an enemy at (3, 0, 4) with
                // at = (0, 0, 0) gives 5.
                f.Candidates.Add(new Candidate(kind, Vector3.Distance(e.transform.position, at), forced));
            }
        }
        // Turrets come only from the caller's positions and are never forced.
        foreach (Vector3 p in turrets)
            f.Candidates.Add(new Candidate(CandidateKind.Turret, Vector3.Distance(p, at), false));
        // Spike traps likewise come only from the caller's positions and are never forced.
        foreach (Vector3 p in spikeTraps)
            f.Candidates.Add(new Candidate(CandidateKind.SpikeTrap, Vector3.Distance(p, at), false));

        // Every cruiser in the scene is searched for on each call, with unsorted results. It is
        // added whatever its distance.
        foreach (VehicleController v in UnityEngine.Object.FindObjectsByType<VehicleController>(FindObjectsSortMode.None)) {
            if (v != null) f.Candidates.Add(new Candidate(CandidateKind.Cruiser, Vector3.Distance(v.transform.position, at), false));
        }
        StartOfRound sr = StartOfRound.Instance;
        // Returning here keeps the enemy, trap and cruiser candidates already added.
        if (sr == null || sr.allPlayerScripts == null) return;
        foreach (PlayerControllerB p in sr.allPlayerScripts) {
            // The victim, dead players and slots not under player control are skipped.
            if (p == null || p == victim || p.isPlayerDead || !p.isPlayerControlled) continue;
            // Only the item currently held counts; a shotgun stowed in the inventory does not.
            if (p.currentlyHeldObjectServer is ShotgunItem)
                f.Candidates.Add(new Candidate(CandidateKind.ShotgunPlayer, Vector3.Distance(p.transform.position, at), false));
        }
    }
}
