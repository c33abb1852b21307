/*
 * Installs the Harmony hooks that connect the game's takeoff, game-over, despawn, quota,
 * round-start, HUD and terminal methods to TeamLives, Hud and TerminalPage. Each target goes
 * through Patch, which logs and returns false instead of throwing, so a missing method switches
 * off only its feature. Only a failed takeoff hook turns the whole mod off, through Safe.Disable.
 * The hook bodies run inside Safe.Core, Safe.Optional or try/catch, so an error is logged and the
 * game's own method still runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SimpleTeamLives
{
    internal static class Patches
    {
        private static Harmony _harmony;
        internal static bool TakeoffHooked { get; private set; }
        internal static bool CanFire { get; private set; }

        internal static void Apply(Harmony harmony)
        {
            // Kept for PatchDncAddLives, which patches later from the terminal's Start postfix
            // rather than during Apply.
            _harmony = harmony;

            // Takeoff judgement.
            TakeoffHooked = Patch(harmony, "takeoff", typeof(StartOfRound), "EndOfGameClientRpc",
                prefix: nameof(EndOfGameClientRpc_Prefix), postfix: null, postfixPriority: Priority.Normal);

            // Game over: the lives logic decides whether the vanilla handler runs. Firing needs the vanilla firing RPC.
            bool firePatched = Patch(harmony, "game over", typeof(StartOfRound), "AllPlayersHaveRevivedClientRpc",
                prefix: nameof(AllPlayersHaveRevivedClientRpc_Prefix), postfix: null, postfixPriority: Priority.Normal);
            // Firing needs both the installed game-over prefix and a public firing RPC on
            // StartOfRound; that RPC is only looked up here, never patched.
            CanFire = firePatched && typeof(StartOfRound).GetMethod("FirePlayersAfterDeadlineClientRpc") != null;

            // Keeping the ship's scrap on a wipe.
            PatchKeepScrap(harmony);

            // Quota refill.
            Patch(harmony, "quota refill", typeof(TimeOfDay), "SetNewProfitQuota",
                prefix: null, postfix: nameof(SetNewProfitQuota_Postfix), postfixPriority: Priority.Normal);

            // Round start: clears the round's flags and announces a new run.
            Patch(harmony, "round start", typeof(StartOfRound), "StartGame",
                prefix: null, postfix: nameof(StartGame_Postfix), postfixPriority: Priority.Normal);

            // HUD messages: queued notices are shown from the HUD's update.
            Patch(harmony, "HUD messages", typeof(HUDManager), "Update",
                prefix: null, postfix: nameof(HudUpdate_Postfix), postfixPriority: Priority.Normal);

            // "lives" terminal command: runs last among postfixes so it has the final say on the result.
            Patch(harmony, "lives terminal command", typeof(Terminal), "ParsePlayerSentence",
                prefix: null, postfix: nameof(ParsePlayerSentence_Postfix), postfixPriority: Priority.Last);

            // Terminal help entry.
            Patch(harmony, "terminal help entry", typeof(Terminal), "Start",
                prefix: null, postfix: nameof(TerminalStart_Postfix), postfixPriority: Priority.Normal);

            // Move the team-lives reason onto vanilla's firing-explanation text. Prefix records what is being shown
            // (show=true); postfix restores the stock texts (show=false) so they never leak into a screen that says
            // something else.
            Patch(harmony, "firing screen text", typeof(HUDManager), "ShowPlayersFiredScreen",
                prefix: nameof(ShowPlayersFiredScreen_Prefix), postfix: nameof(ShowPlayersFiredScreen_Postfix),
                postfixPriority: Priority.Normal);

            // Returning here skips only the CanFire warning; every patch above has already been
            // installed.
            if (!TakeoffHooked)
            {
                Safe.Disable("the takeoff hook couldn't be applied (game update?)");
                return;
            }
            if (!CanFire)
                Plugin.Log.LogWarning("Firing hook unavailable: a full wipe at 0 lives will only show a warning");
        }

        private static void PatchKeepScrap(Harmony harmony)
        {
            try
            {
                var despawn = AccessTools.Method(typeof(RoundManager), "DespawnPropsAtEndOfRound");
                if (despawn == null)
                {
                    Plugin.Log.LogWarning("Couldn't find RoundManager.DespawnPropsAtEndOfRound; keeping ship scrap on a wipe is off");
                    return;
                }
                // Patched on its own because it needs a finalizer, which Patch does not take.
                harmony.Patch(despawn,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(DespawnPropsAtEndOfRound_Prefix)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(DespawnPropsAtEndOfRound_Finalizer)));
            }
            catch (Exception e)
            {
                Safe.Fail("Patch.keep ship scrap", e);
                Plugin.Log.LogWarning("Couldn't patch RoundManager.DespawnPropsAtEndOfRound; keeping ship scrap on a wipe is off");
            }
        }

        /// <summary>
        /// Resolves the target with AccessTools.Method and installs the named prefix and postfix
        /// from this class. It returns true only when harmony.Patch completes. Only the postfix
        /// takes a priority: with Priority.Last, the terminal postfix runs after the others and its
        /// __result wins.
        /// </summary>
        private static bool Patch(Harmony harmony, string feature, Type type, string method,
            string prefix = null, string postfix = null, int postfixPriority = Priority.Normal)
        {
            try
            {
                var original = AccessTools.Method(type, method);
                if (original == null)
                {
                    Plugin.Log.LogWarning("Couldn't find " + type.Name + "." + method + "; " + feature + " is off");
                    return false;
                }
                harmony.Patch(original,
                    prefix: prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                    postfix: postfix != null
                        ? new HarmonyMethod(AccessTools.Method(typeof(Patches), postfix)) { priority = postfixPriority }
                        : null);
                return true;
            }
            catch (Exception e)
            {
                Safe.Fail("Patch." + feature, e);
                Plugin.Log.LogWarning("Couldn't patch " + type.Name + "." + method + "; " + feature + " is off");
                return false;
            }
        }

        private static void EndOfGameClientRpc_Prefix(StartOfRound __instance)
        {
            Safe.Core("Takeoff", () => TeamLives.OnTakeoff(__instance));
        }

        /// <summary>
        /// Returning false skips the game's handler. If the lives logic throws, true lets the
        /// game's own game-over run unchanged.
        /// </summary>
        private static bool AllPlayersHaveRevivedClientRpc_Prefix(StartOfRound __instance)
        {
            try { return TeamLives.ContinueOrFire(__instance); }
            catch (Exception e) { Safe.Fail("ContinueOrFire", e); return true; }
        }

        // Keeping the ship's scrap on a total wipe: allPlayersDead is false only while DespawnPropsAtEndOfRound runs,
        // then restored by the finalizer, which passes any exception on; the notice fires after the despawn returns.
        private static void DespawnPropsAtEndOfRound_Prefix(out bool __state)
        {
            // __state tells the finalizer whether allPlayersDead was cleared. It starts false, so
            // an early return or a caught error leaves the flag as it was.
            __state = false;
            try
            {
                var round = StartOfRound.Instance;
                if (round == null || !round.allPlayersDead || !Net.IsHost) return;
                // Checked before allPlayersDead is touched, so a false answer leaves the despawn
                // exactly as the game runs it.
                if (!TeamLives.ConsumeShipScrapProtection()) return;
                round.allPlayersDead = false;
                __state = true;
                Plugin.Log.LogInfo(Settings.TeamLivesOn
                    ? "Keeping the ship's scrap (full wipe paid for with a life)"
                    : "Keeping the ship's scrap (full wipe, team lives off)");
            }
            catch (Exception e) { Safe.Fail("KeepShipScrap", e); }
        }

        private static Exception DespawnPropsAtEndOfRound_Finalizer(Exception __exception, bool __state)
        {
            if (__state)
            {
                try { StartOfRound.Instance.allPlayersDead = true; }
                catch (Exception e) { Safe.Fail("KeepShipScrap.Restore", e); }
                // Runs even when the despawn threw, because it depends only on __state.
                Safe.Optional("KeepShipScrap.Notice", TeamLives.OnShipScrapKept);
            }
            return __exception;
        }

        private static void SetNewProfitQuota_Postfix()
        {
            Safe.Core("QuotaMet", TeamLives.OnQuotaMet);
        }

        private static void StartGame_Postfix()
        {
            Safe.Core("RoundStart", TeamLives.OnRoundStart);
        }

        private static void HudUpdate_Postfix()
        {
            Hud.TryFlush();
        }

        private static void ParsePlayerSentence_Postfix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                var node = TerminalPage.TryHandle(__instance);
                // A null node means the sentence was not the lives command, so the game's own
                // result stays.
                if (node != null) __result = node;
            }
            catch (Exception e)
            {
                Safe.Fail("TerminalCommand", e);
            }
        }

        private static void TerminalStart_Postfix(Terminal __instance)
        {
            Safe.Optional("TerminalHelp", () => TerminalPage.AddToHelp(__instance));
            // Wrapped apart from the help entry, so a failure adding help does not stop the patch
            // attempt.
            Safe.Optional("DncAddLives", PatchDncAddLives);
        }

        // Lives-off explanation for "admin addlives" with DefinitelyNotCheats. The target type is resolved at runtime
        // because DNC isn't a compile or soft dependency here.
        private static bool _dncTried;

        internal const string DncLivesOffText = "Team lives are off (TeamLives = false in the host's talvotor.SimpleTeamLives.cfg).";

        private static void PatchDncAddLives()
        {
            // Terminal.Start can run more than once, but _dncTried limits the search to the first
            // call, so an assembly loaded after that is never patched.
            if (_dncTried || _harmony == null) return;
            _dncTried = true;

            Type compat = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Matches the assembly by simple name and stops at the first one that contains the
                // type.
                if (assembly.GetName().Name != "DefinitelyNotCheats") continue;
                compat = assembly.GetType("DefinitelyNotCheats.Compat", false);
                if (compat != null) break;
            }
            if (compat == null) return;

            // Requires a static method taking one int and returning string, the shape the prefix
            // fills through __result.
            var target = compat.GetMethod("AddLives", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(int) }, null);
            if (target == null || target.ReturnType != typeof(string)) return;

            _harmony.Patch(target, prefix: new HarmonyMethod(typeof(Patches), nameof(DncAddLives_Prefix)));
            Plugin.Log.LogInfo("DefinitelyNotCheats found: its Add team lives action says when team lives are off");
        }

        /// <summary>
        /// Returning false skips the target and hands back DncLivesOffText. With lives on, or after
        /// an error, the target runs normally.
        /// </summary>
        private static bool DncAddLives_Prefix(ref string __result)
        {
            try
            {
                if (Settings.TeamLivesOn) return true;
                __result = DncLivesOffText;
                return false;
            }
            catch (Exception e) { Safe.Fail("DncAddLives", e); return true; }
        }

        /// <summary>
        /// Harmony binds show by name to the target's own argument.
        /// </summary>
        private static void ShowPlayersFiredScreen_Prefix(HUDManager __instance, bool show)
        {
            if (show) Safe.Optional("FiredScreen.Show", () => Hud.OnFiredScreenShown(__instance));
        }

        private static void ShowPlayersFiredScreen_Postfix(bool show)
        {
            if (!show) Safe.Optional("FiredScreen.Hide", Hud.OnFiredScreenHidden);
        }
    }
}
