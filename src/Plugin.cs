/*
 * BepInEx entry point that runs startup in a fixed order: settings, networking, HUD field access,
 * save hooks, then the Harmony patches. Each step runs through Step, so one failure does not stop
 * the steps after it. Order matters because later code relies on earlier state: Safe.Disable,
 * which Patches.Apply may call, publishes through Net.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace SimpleTeamLives
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("LethalNetworkAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("MaxWasUnavailable.LethalModDataLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.sigurd.csync", "5.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "talvotor.SimpleTeamLives";
        public const string Name = "SimpleTeamLives";
        public const string Version = "1.5.1";

        internal static ManualLogSource Log;

        private void Awake()
        {
            // Set first, because every later step logs through Plugin.Log.
            Log = Logger;

            Step("config", () => Settings.Init(Config));
            Step("networking", Net.Init);
            Step("HUD", Hud.Init);
            Step("save hooks", TeamLives.Init);
            Step("game hooks", () => Patches.Apply(new Harmony(Guid)));

            if (Safe.Disabled)
                Log.LogWarning(Name + " " + Version + " loaded but is OFF: " + Safe.DisabledReason);
            else
                Log.LogInfo(Name + " " + Version + " loaded (config " + (Settings.IsSynced ? "synced from host" : "local only")
                    + ", team lives " + (Settings.TeamLivesOn ? "on" : "off") + " in this file (the host's value applies), keep ship scrap on wipe "
                    + (Settings.KeepShipScrapOnWipe ? "on" : "off") + ", game over " + (Patches.CanFire ? "fires the crew" : "warns only") + ")");
        }

        private static void Step(string name, System.Action action)
        {
            try { action(); }
            catch (System.Exception e)
            {
                Safe.Fail("Startup." + name, e);
                // Only save-hook and game-hook failures turn the mod off. A config, networking or
                // HUD failure leaves it running without that part.
                if (name == "game hooks" || name == "save hooks") Safe.Disable("startup failed at " + name);
            }
        }
    }
}
