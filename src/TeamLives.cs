using System;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalModDataLib.Enums;
using LethalModDataLib.Events;
using LethalModDataLib.Features;
using LethalNetworkAPI.Utils;
using UnityEngine;

namespace SimpleTeamLives;

/// <summary>
/// Lives bookkeeping. Decisions and save writes are made on the host; clients only see what
/// Net.PublishLives sends.
/// </summary>
internal static class TeamLives
{
    /// <summary>
    /// Sentinel for "this save has no lives recorded".
    /// </summary>
    private const int NoSavedValue = -1;

    /// <summary>
    /// Compared with currentLevel.sceneName to mark a Company moon takeoff, which Rules.Decide
    /// receives as onCompanyMoon.
    /// </summary>
    private const string CompanySceneName = "CompanyBuilding";

    /// <summary>
    /// Repeated OnShipLeave calls for one takeoff within this window are ignored.
    /// </summary>
    private const float SameRoundSeconds = 60f;

    /// <summary>
    /// A pending game over that nobody reports is dropped after this long, so the next takeoff
    /// processes normally.
    /// </summary>
    private const float GameOverPendingMaxSeconds = 600f;

    internal static int Lives; // host authoritative when team lives are on

    private static bool _livesReady; // lives were read OR initialised this session for the current save
    private static string? _livesFile; // which save _livesReady applies to
    private static bool _saveBlocked; // writes are off for this session (reading the save failed)

    /// <summary>
    /// Together with _lastTakeoffTime this is the repeat guard for OnTakeoff. Round start and save
    /// load clear it.
    /// </summary>
    private static bool _takeoffProcessedThisRound;
    private static bool _gameOverPending;
    /// <summary>
    /// Only meaningful while _gameOverPending is set; ContinueOrFire compares it with
    /// GameOverPendingMaxSeconds.
    /// </summary>
    private static float _gameOverPendingSince;
    private static bool _announceNewRun;

    /// <summary>
    /// Set at takeoff when the ship's scrap should survive a full wipe; consumed once by
    /// ConsumeShipScrapProtection.
    /// </summary>
    private static bool _protectShipScrap;

    private static Func<StartOfRound, int[]>? _getEndgameStatsInOrder;

    /// <summary>
    /// Rules.ValueOffByConfig means team lives are off, and Rules.ValueUnknown means they are on
    /// but not yet loaded for the save now open. Zero and up is the count.
    /// </summary>
    internal static int LivesForDisplay
    {
        get
        {
            if (Settings.TeamLivesOn)
            {
                return _livesReady && _livesFile == CurrentSaveFile ? Lives : Rules.ValueUnknown;
            }

            return Rules.ValueOffByConfig;
        }
    }

    internal static bool TeamLivesOn => Settings.TeamLivesOn;

    /// <summary>Save and network hooks.</summary>
    internal static void Init()
    {
        Safe.Optional("TeamLives.Init.SaveEvents", () =>
        {
            // The challenge argument is not used here; challenge files are skipped at takeoff and
            // at quota time instead.
            SaveLoadEvents.PostLoadGameEvent += (challenge, file) => Safe.Core("OnLoadGame", () => OnLoadGame(file));
            SaveLoadEvents.PostSaveGameEvent += (challenge, file) => Safe.Core("OnSaveGame", Save);
            SaveLoadEvents.PostAutoSaveEvent += (challenge, file) => Safe.Core("OnAutoSave", Save);
            SaveLoadEvents.PostResetSavedGameValuesEvent += () => Safe.Core("OnSaveReset", OnSaveReset);
        });

        Safe.Optional("TeamLives.Init.NetworkStart", () =>
        {
            // Host only: publish the current lives (or "off") to every client on network start.
            LNetworkUtils.OnNetworkStart += isServer =>
            {
                if (!isServer) return;
                if (!Settings.TeamLivesOn)
                {
                    Net.PublishLives(Rules.ValueOffByConfig);
                    return;
                }

                // Nothing is published before lives are loaded; LoadOrInitialise publishes once
                // they are.
                if (_livesReady) Net.PublishLives(Lives);
            };
        });

        // Resolved once and cached; null when the method can't be found.
        _getEndgameStatsInOrder = Safe.Optional<Func<StartOfRound, int[]>>(
            "TeamLives.Init.EndgameStats",
            () =>
            {
                // Looked up by name. If it is missing, the delegate is null and ContinueOrFire
                // sends a zero stats array.
                var methodInfo = AccessTools.Method(typeof(StartOfRound), "GetEndgameStatsInOrder");
                return methodInfo is null
                    ? null
                    : AccessTools.MethodDelegate<Func<StartOfRound, int[]>>(methodInfo);
            },
            null);
    }

    private static bool IsHosting =>
        GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame;

    // ---- Save events ----

    private static void OnLoadGame(string saveFileName)
    {
        // Cleared before the host check so clients also drop round flags left over from another
        // save.
        ResetRoundState();

        if (!IsHosting) return; // clients get lives from the host's published value

        if (!Rules.ShouldLoadLives(Settings.TeamLivesOn, IsHosting))
        {
            SetLivesOff();
            Plugin.Log.LogInfo("Team lives are off (TeamLives = false): vanilla rules on " + saveFileName
                + "; nothing is read or written for lives"
                + (Settings.KeepShipScrapOnWipe ? ". The ship's scrap is kept on a full wipe" : ""));
            return;
        }

        LoadOrInitialise(saveFileName);
    }

    /// <summary>Clear the lives state and tell clients team lives are off.</summary>
    private static void SetLivesOff()
    {
        _livesReady = false;
        _livesFile = null;
        _announceNewRun = false;
        Net.PublishLives(Rules.ValueOffByConfig);
    }

    private static void LoadOrInitialise(string saveFileName)
    {
        // -1 stays in loaded both when no key is stored and when reading threw; blocked tells the
        // two apart.
        var loaded = NoSavedValue;
        var blocked = false;
        string? source = null;
        try
        {
            loaded = SaveKeys.Load(
                k => SaveLoadHandler.LoadData<int>(k, SaveLocation.CurrentSave, NoSavedValue),
                NoSavedValue,
                out source);
        }
        catch (Exception e)
        {
            Safe.Fail("LoadLives", e);
            blocked = true;
        }

        // Set on every load, so a clean read on a later load turns writing back on.
        _saveBlocked = blocked;

        if (loaded < 0)
        {
            Lives = Settings.StartingLives;
            _announceNewRun = true;
            _livesReady = true;
            _livesFile = CurrentSaveFile;
            // Writes StartingLives at once so the new run is on file. This is skipped when
            // blocked, so an unreadable stored value is not overwritten.
            if (!blocked) Save();
            Plugin.Log.LogInfo(blocked
                ? $"Couldn't read saved lives on {saveFileName}; using StartingLives {Lives} for now"
                : $"New run on {saveFileName}: team lives {Lives}");
        }
        else
        {
            // Stored values are clamped on the way in as well as on the way out.
            Lives = Rules.Clamp(loaded);
            Plugin.Log.LogInfo($"Loaded team lives {Lives} from {saveFileName}");
        }

        _livesReady = true;
        _livesFile = CurrentSaveFile;
        // Rewrites under the current key only when a value was actually found under an older one.
        if (!blocked && loaded >= 0 && SaveKeys.NeedsMigration(source)) // lives were found under an old save key
        { Save(); Plugin.Log.LogInfo($"Moved team lives on {saveFileName} from the 1.4.0 save key ({source}) to SimpleTeamLives.TeamLives"); }

        if (blocked)
        {
            Plugin.Log.LogWarning("Team lives won't be written to this save this session, to protect the stored value");
        }

        Net.PublishLives(Lives);
    }

    private static string? CurrentSaveFile =>
        GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.currentSaveFileName;

    /// <summary>Store lives in the save file. Host only, valid values only.</summary>
    private static void Save()
    {
        // The _livesFile check stops one save's count from being written into a different save
        // that is now open.
        if (!Rules.ShouldWriteLives(Settings.TeamLivesOn, IsHosting, _livesReady, _saveBlocked, _livesFile == CurrentSaveFile)) return;
        // Keep this key in step with the one named in the migration message in LoadOrInitialise.
        if (!SaveLoadHandler.SaveData(Lives, SaveKeys.Lives, SaveLocation.CurrentSave))
        {
            Safe.WarnOnce("SaveLives", "LethalModDataLib reported it couldn't save team lives (further save failures not logged)");
        }
    }

    private static void OnSaveReset()
    {
        // Fires when the saved game values are reset, e.g. after the crew is fired.
        ResetRoundState();

        if (!IsHosting) return;

        if (!Settings.TeamLivesOn)
        {
            SetLivesOff();
            return;
        }

        // Always a new run: the stored count is not consulted after a reset.
        Lives = Settings.StartingLives;
        _livesReady = true;
        _livesFile = CurrentSaveFile;
        _saveBlocked = false; // the fresh file is clean, so writing is safe again
        _announceNewRun = true;
        Save();
        Net.PublishLives(Lives);
        Plugin.Log.LogInfo($"Save reset after firing: team lives back to {Lives}");
    }

    /// <summary>
    /// Clear the round-scoped flags: the takeoff repeat guard, a pending game over and the
    /// ship scrap protection.
    /// </summary>
    private static void ResetRoundState()
    {
        _takeoffProcessedThisRound = false;
        _gameOverPending = false;
        _lastTakeoffTime = -1000f; // so the repeat window doesn't suppress a fresh round
        _protectShipScrap = false;
    }

    /// <summary>
    /// Make sure the current save's lives are in memory before anything decides or shows a
    /// number. Normally done at game load; this loads them late if that didn't happen.
    /// </summary>
    private static bool EnsureLivesReady()
    {
        if (!Settings.TeamLivesOn) return false;
        // A value loaded for another save does not count; the save names must match.
        if (_livesReady && _livesFile == CurrentSaveFile) return true;

        Safe.WarnOnce("LateLoad", "Team lives weren't loaded with this save; loading them now");
        LoadOrInitialise(CurrentSaveFile ?? "current save");
        // LoadOrInitialise always sets _livesReady, so this is true once it has run, even with
        // writing blocked.
        return _livesReady;
    }

    // ---- Round events ----

    internal static void OnRoundStart()
    {
        if (!Net.IsHost) return;

        _takeoffProcessedThisRound = false;
        _gameOverPending = false;
        _protectShipScrap = false;

        // Announced once, at the first round start after a new run or a reset.
        if (_announceNewRun && _livesReady && Settings.TeamLivesOn)
        {
            _announceNewRun = false;
            Net.SendNotice($"Team lives: {Lives}", "Shared by the whole crew for this run.");
        }
    }

    /// <summary>
    /// The ship is leaving a moon: count the dead and alive, decide what that costs and tell
    /// the crew.
    /// </summary>
    internal static void OnTakeoff(StartOfRound sor)
    {
        if (!Net.IsHost || sor == null) return;

        // The same takeoff can be reported more than once; ignore repeats within SameRoundSeconds.
        var now = Time.realtimeSinceStartup;
        // Example: takeoffs reported at 100 s and 130 s count once, but a report at 170 s is 70 s
        // after the first and is processed again.
        if (_takeoffProcessedThisRound && now - _lastTakeoffTime < SameRoundSeconds) return;
        _takeoffProcessedThisRound = true;
        _lastTakeoffTime = now;

        // Cleared before the challenge and lives checks so no earlier decision carries into this
        // takeoff.
        _gameOverPending = false;
        _protectShipScrap = false;

        // Challenge files get no lives and no scrap protection; the flags above are already clear.
        if (sor.isChallengeFile) return;

        CountPlayers(sor, out var dead, out var alive);

        var onCompanyMoon = sor.currentLevel != null && sor.currentLevel.sceneName == CompanySceneName;

        if (!Settings.TeamLivesOn)
        {
            // KeepShipScrapOnWipe still works with team lives off; nothing else does.
            var vanillaDecide = Rules.Decide(
                teamLivesOn: false,
                keepShipScrapOnWipe: Settings.KeepShipScrapOnWipe,
                before: 0,
                dead: dead,
                alive: alive,
                onCompanyMoon: onCompanyMoon,
                countCompanyMoonDeaths: Settings.CountCompanyMoonDeaths,
                mode: Settings.GameOverMode,
                canFire: Patches.CanFire,
                lossMode: Settings.LifeLossMode);
            // Only the scrap decision is used here; no lives change and no notice is sent.
            _protectShipScrap = vanillaDecide.KeepShipScrap;

            if (dead > 0)
                Plugin.Log.LogInfo($"Takeoff (team lives off): {dead} dead, {alive} alive (vanilla living={sor.livingPlayers})"
                    + (vanillaDecide.KeepShipScrap
                        ? ": full wipe, keeping the scrap in the ship"
                        : (Rules.IsFullWipe(dead, alive) ? ": full wipe, KeepShipScrapOnWipe is off so vanilla clears the ship" : "")));

            return;
        }

        if (!EnsureLivesReady()) return; // never decide (or show a number) against lives we don't know

        var decide = Rules.Decide(
            teamLivesOn: true,
            keepShipScrapOnWipe: Settings.KeepShipScrapOnWipe,
            Lives, dead, alive,
            onCompanyMoon,
            Settings.CountCompanyMoonDeaths,
            Settings.GameOverMode,
            Patches.CanFire,
            Settings.LifeLossMode);

        var o = decide.Outcome;

        Plugin.Log.LogInfo($"Takeoff ({Settings.LifeLossMode}): {dead} dead, {alive} alive (vanilla living={sor.livingPlayers}), "
            + $"lives {o.Before} -> {o.After}, {o.Result}"
            + (onCompanyMoon ? " (Company moon)" : ""));

        switch (o.Result)
        {
            case TakeoffResult.NoChange:
                return; // no one told

            case TakeoffResult.FireTeam:
                // The firing sequence runs later, from ContinueOrFire.
                _gameOverPending = true;
                // Stored so a game over that nobody acts on can expire in ContinueOrFire.
                _gameOverPendingSince = now;
                return;

            case TakeoffResult.ZeroWarning:
                var body = Patches.CanFire
                    ? "Warn mode: the run would have ended here."
                    : "The run should have ended here, but firing isn't available in this game version.";
                Net.SendNotice("Out of team lives", body, urgent: true);
                return;

            case TakeoffResult.Deducted:
                // Scrap is protected only when a life paid for the wipe. Both game over branches
                // leave the flag clear, so a run-ending wipe clears the ship as usual.
                if (decide.KeepShipScrap)
                {
                    _protectShipScrap = true;
                    Plugin.Log.LogInfo("Full wipe paid for with a life: keeping the scrap in the ship");
                }

                // Lives change before the notice so the published value and the message agree.
                Lives = o.After;
                Net.PublishLives(Lives);
                SendTakeoffNotice(o);
                return;

            default:
                return;
        }
    }

    /// <summary>
    /// Returns whether the ship's scrap is protected for this wipe, and clears the flag so the
    /// protection is used only once.
    /// </summary>
    internal static bool ConsumeShipScrapProtection()
    {
        // One-shot: a second call for the same wipe returns false.
        if (!_protectShipScrap) return false;

        _protectShipScrap = false;
        return true;
    }

    /// <summary>
    /// Tell the crew the ship's scrap survived a full wipe. Only with team lives off.
    /// </summary>
    internal static void OnShipScrapKept()
    {
        if (Settings.TeamLivesOn) return;

        Net.SendNotice("Ship's scrap kept", "The whole crew died, but the scrap already in the ship is safe.");
    }

    private static void SendTakeoffNotice(TakeoffOutcome o)
    {
        // The line about ending is sent whether or not the count line is wanted.
        var ending = o.After == 0 ? "No lives left. The next full wipe ends the run." : null;

        if (Settings.ShowLivesOnTakeoff)
        {
            var header = o.Before == o.After
                ? $"Team lives: {o.After}"
                : $"Team lives: {o.Before} -> {o.After}";

            var body = ending ?? (o.Dead == 1 ? "1 crew member didn't make it back." : $"{o.Dead} crew members didn't make it back.");

            Net.SendNotice(header, body, urgent: o.After == 0);
        }
        else if (ending != null)
        {
            Net.SendNotice("Team lives: 0", ending, urgent: true);
        }
    }

    internal static void OnQuotaMet()
    {
        if (!Net.IsHost) return; // clients get updated lives from the host

        if (!Settings.TeamLivesOn) return;

        if (StartOfRound.Instance != null && StartOfRound.Instance.isChallengeFile) return;

        if (_gameOverPending) return; // game over already decided, don't stack a quota refill

        if (!EnsureLivesReady()) return; // never write back or announce lives we don't know

        var before = Lives;
        var after = Rules.QuotaRefill(Lives, Settings.LivesPerQuota, Settings.MaxLives);

        Lives = after;
        Net.PublishLives(Lives);
        Plugin.Log.LogInfo($"Quota met: team lives {before} -> {after}");

        var description = after == before
            ? $"Team lives: {after} (max)"
            : $"Team lives: {before} -> {after}";
        Net.SendNotice("Quota met", description);
    }

    /// <summary>
    /// Run the vanilla firing sequence if a game over is pending.
    ///
    /// Returns true when the game should go on as usual: nothing pending, the mod disabled, not
    /// the host, team lives switched off after the decision, the pending game over expired, or
    /// firing failed. Returns false when the firing sequence started.
    /// </summary>
    internal static bool ContinueOrFire(StartOfRound sor)
    {
        if (!_gameOverPending) return true;
        // Cleared before any check, so each pending game over is acted on at most once, whichever
        // way this returns.
        _gameOverPending = false;

        if (Safe.Disabled || !Net.IsHost || sor == null) return true;

        // Team lives switched off after the game over was decided: don't fire the crew.
        if (!Settings.TeamLivesOn)
        {
            Plugin.Log.LogWarning("Team lives were switched off before the run could end; the run continues");
            return true;
        }

        // A pending game over that was never acted on is dropped after GameOverPendingMaxSeconds.
        if (Time.realtimeSinceStartup - _gameOverPendingSince > GameOverPendingMaxSeconds)
        {
            // The 10 minutes in this message reflect GameOverPendingMaxSeconds = 600; keep the two
            // in step.
            Plugin.Log.LogWarning("Dropped a stale game over (older than 10 minutes); the run continues");
            return true;
        }

        // The firing RPC gets a four entry stats array; fall back to zeros if the stats can't be read.
        int[] stats;
        try
        {
            stats = _getEndgameStatsInOrder?.Invoke(sor) ?? new int[4];
        }
        catch (Exception e)
        {
            Safe.Fail("GetEndgameStatsInOrder", e);
            stats = new int[4];
        }

        // A shorter array is replaced, not padded: three entries become four zeros.
        if (stats.Length < 4) stats = new int[4];

        Plugin.Log.LogInfo("Out of team lives: starting the vanilla firing sequence");
        // Sent before the RPC, so clients hear about it even if firing then throws.
        Net.SendOutOfLives();

        try
        {
            sor.FirePlayersAfterDeadlineClientRpc(stats, false);
            return false; // the firing RPC owns the run from here
        }
        catch (Exception e)
        {
            Safe.Fail("FirePlayers", e);
            Plugin.Log.LogError("Couldn't fire the crew; the run continues instead");
            Net.SendNotice("Out of team lives", "Firing failed, so the run continues. See the BepInEx log.", urgent: true);
            return true;
        }
    }

    /// <summary>
    /// Count dead and alive players: skip empty and disconnected slots, count dead players,
    /// and count the living only if they are player controlled.
    /// </summary>
    internal static void CountPlayers(StartOfRound sor, out int dead, out int alive)
    {
        dead = 0;
        alive = 0;

        // Out values are zeroed first, so a missing player list gives 0 dead and 0 alive.
        if (sor.allPlayerScripts == null) return;

        foreach (var p in sor.allPlayerScripts)
        {
            if (p == null || p.disconnectedMidGame) continue;

            // Dead players count whether or not they are controlled, but the living must be
            // controlled, so unused slots don't count as alive. Example: 2 controlled living
            // players, 1 dead player and 1 unused slot give dead 1, alive 2.
            if (p.isPlayerDead) dead++;
            else if (p.isPlayerControlled) alive++;
        }
    }

    /// <summary>
    /// Time of the last processed takeoff, by Time.realtimeSinceStartup.
    /// </summary>
    private static float _lastTakeoffTime = -1000f;
}
