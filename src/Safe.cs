/*
 * Core and Optional run a callback and send any exception to Fail, which keeps a failure count for
 * each site. Core also counts failures across all sites and calls Disable at the third. Disable
 * lasts for the rest of the session: Core skips its callbacks from then on, the error value is
 * published through Net, and a HUD notice is shown on this machine.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace SimpleTeamLives
{
    // A bug may lose information (a message) but never game functions. Each site is logged in full once, the same root
    // error from several sites only once, with an inner-exception line and stack trace.
    internal static class Safe
    {
        private static readonly Dictionary<string, int> FailureCounts = new Dictionary<string, int>();
        private static readonly HashSet<string> WarnedOnce = new HashSet<string>();
        private static readonly HashSet<string> LoggedErrors = new HashSet<string>();
        private const int CoreFailuresBeforeDisable = 3;

        internal static bool Disabled { get; private set; }
        internal static string DisabledReason { get; private set; }
        private static int _coreFailures;

        internal static void Core(string site, Action action)
        {
            if (Disabled) return;
            try { action(); }
            catch (Exception e)
            {
                Fail(site, e);
                // The count is shared by all sites, so three different sites failing once each
                // also turns the mod off.
                if (++_coreFailures >= CoreFailuresBeforeDisable)
                    Disable(_coreFailures + " errors in the lives logic (last in " + site + ")");
            }
        }

        internal static void Optional(string site, Action action)
        {
            try { action(); }
            catch (Exception e) { Fail(site, e); }
        }

        internal static T Optional<T>(string site, Func<T> func, T fallback)
        {
            try { return func(); }
            catch (Exception e) { Fail(site, e); return fallback; }
        }

        internal static int Fail(string site, Exception e)
        {
            // TryGetValue leaves count at 0 for a new site, so a site's first failure stores 1.
            FailureCounts.TryGetValue(site, out int count);
            FailureCounts[site] = ++count;
            if (count == 1)
            {
                // The signature comes from the innermost exception, so different wrappers around
                // the same cause count as one logged error.
                Exception inner = e;
                while (inner.InnerException != null) inner = inner.InnerException;
                string signature = inner.GetType().FullName + ": " + inner.Message;
                if (LoggedErrors.Add(signature))
                {
                    Plugin.Log?.LogError("[" + site + "] " + e.GetType().Name + ": " + e.Message
                        + (ReferenceEquals(inner, e) ? "" : "\n  caused by " + inner.GetType().Name + ": " + inner.Message)
                        + "\n" + inner.StackTrace);
                }
                else Plugin.Log?.LogDebug("[" + site + "] same error as above (" + inner.GetType().Name + ")");
            }
            else if (count == 2)
            {
                Plugin.Log?.LogError("[" + site + "] failed again; further errors from here are not logged");
            }
            // Returns the site's running count; Core ignores it.
            return count;
        }

        internal static void WarnOnce(string key, string message)
        {
            if (WarnedOnce.Add(key)) Plugin.Log?.LogWarning(message);
        }

        internal static void Disable(string reason)
        {
            // A later call keeps the first reason and publishes and notifies nothing more.
            if (Disabled) return;
            Disabled = true;
            DisabledReason = reason;
            Plugin.Log?.LogError("SimpleTeamLives is OFF for this session: " + reason
                + ". The game continues with vanilla rules and no lives are tracked.");
            // The error value reaches other players only when this machine is host, because
            // PublishLives returns early otherwise.
            Optional("Safe.DisablePublish", () => Net.PublishLives(Rules.ValueOffByError));
            Optional("Safe.DisableNotice", () => Hud.ShowLocal("SimpleTeamLives off",
                "An error switched team lives off for this session. See the BepInEx log.", true));
        }
    }
}
