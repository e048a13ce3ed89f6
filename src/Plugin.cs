/*
 * BepInEx entry point that loads the config, sets up input, networking and the session, then
 * applies the Harmony patches and starts the runner. Awake runs these steps in that order and
 * handles failure step by step: a config failure stops the plugin entirely, while failures in
 * input, a patch class or the runner are logged and the rest continues.
 */
using System;
using AfterlifeArcade.Core;
using AfterlifeArcade.Events;
using AfterlifeArcade.Input;
using AfterlifeArcade.Net;
using AfterlifeArcade.Patches;
using AfterlifeArcade.Session;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Lc.Common;

namespace AfterlifeArcade
{
    /// <summary>
    /// BepInEx treats the version in this hard dependency as a minimum. The soft dependencies only
    /// make loading wait for those plugins when they are present.
    /// </summary>
    [BepInPlugin("dev.valronex.AfterlifeArcade", "AfterlifeArcade", "0.7.1")]
    [BepInDependency("LethalNetworkAPI", "3.4.2")]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("io.daxcess.lcvr", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private const string LnapiGuid = "LethalNetworkAPI";
        private const string TestedLnapiVersion = "3.4.2";

        private Harmony _harmony;

        private void Awake()
        {
            // Logging is set up first so every later failure, including a config failure, can be
            // reported.
            LogBepInEx.Init(Logger);

            ArcadeConfig cfg;
            try
            {
                cfg = new ArcadeConfig(Config);
                Log.DebugEnabled = cfg.DebugLog.Value;
            }
            catch (System.Exception ex)
            {
                Log.Error("AfterlifeArcade config failed, plugin disabled: " + ex);
                return;
            }

            // Stays null if the factory throws, and the session is still initialised with that
            // null.
            IArcadeInput input = null;
            try
            {
                input = ArcadeInputFactory.Create(cfg);
            }
            catch (System.Exception ex)
            {
                Log.Error("AfterlifeArcade input setup failed (overlay keys disabled): " + ex);
            }

            LogLnapiVersion();
            ArcadeNet.Init();
            ArcadeSession.Init(cfg, input, "0.7.1");

            _harmony = new Harmony("dev.valronex.AfterlifeArcade");
            Patch(typeof(SpectatorInputPatches));
            Patch(typeof(RoundEndPatches));
            Patch(typeof(TerminalPatches));
            PatchSideGames(cfg);

            try { ArcadeRunner.Ensure(); }
            catch (Exception ex) { Log.Error("AfterlifeArcade runner failed, plugin inactive: " + ex); }
            Log.Info("AfterlifeArcade 0.7.1 loaded (" + CoreInfo.Describe() + ")");
        }

        private static void LogLnapiVersion()
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(LnapiGuid, out var info) || info?.Metadata == null)
                {
                    Log.Warn("AfterlifeArcade: LethalNetworkAPI plugin info not found; networking may not work.");
                    return;
                }

                var ver = info.Metadata.Version;
                // Exact string match, so any other version, newer or older, only logs a warning
                // and loading continues.
                if (ver.ToString() == TestedLnapiVersion)
                    Log.Info("Using LethalNetworkAPI " + ver);
                else
                    Log.Warn("AfterlifeArcade was tested with LethalNetworkAPI 3.4.2, this game runs " + ver +
                             ". If the arcade misbehaves, include this line in the report.");
            }
            catch (System.Exception ex)
            {
                Log.Warn("AfterlifeArcade: could not read the LethalNetworkAPI version: " + ex.Message);
            }
        }

        private void PatchSideGames(ArcadeConfig cfg)
        {
            // With both side features off, none of the detector patches are applied at load, so
            // turning either one on later needs a game restart.
            if (!cfg.BetsEnabled.Value && !cfg.BingoEnabled.Value)
            {
                Log.Info("AfterlifeArcade: bets and bingo are off in the config; their detectors are not patched");
                return;
            }

            // Returns without logging when RpcStage reports it is unavailable.
            if (!RpcStage.Available) return;

            foreach (var t in new[]
                     {
                         typeof(DeathPatches), typeof(SettlementPatches), typeof(LandminePatches),
                         typeof(TurretPatches), typeof(RoundManagerPatches), typeof(StormyWeatherPatches),
                         typeof(ShipTeleporterPatches), typeof(EntranceTeleportPatches), typeof(TimeOfDayPatches),
                         typeof(EnemyPatches), typeof(CompanyPatches)
                     })
                Patch(t);
        }

        private void Patch(System.Type patchClass)
        {
            // Each class is patched in its own try block, so a class that fails to patch leaves
            // the others applied.
            try { _harmony.CreateClassProcessor(patchClass).Patch(); }
            catch (System.Exception ex) { Log.Error("AfterlifeArcade: patching " + patchClass.Name + " failed, that feature is disabled: " + ex); }
        }
    }
}
