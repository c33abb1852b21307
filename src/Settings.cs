/*
 * Loads the mod's settings and answers every read with a usable value. Init first builds
 * StlConfig, which binds nine CSync entries and registers them. If that throws, Init binds the
 * same sections and keys as plain BepInEx entries; if that throws too, the fields stay unset. Each
 * getter hands Read three sources, and Read picks the synced entry when one exists, else the local
 * entries, else the Defaults constant. Integer results then go through Rules.Clamp and enum
 * results through an Enum.IsDefined check, and getters called before Init return the defaults.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;
using HarmonyLib;

namespace SimpleTeamLives;

/// <summary>
/// CSync form of the settings: the constructor fills each SyncedEntryField below, and the base call
/// passes Plugin.Guid to CSync.
/// </summary>
public class StlConfig : SyncedConfig2<StlConfig>
{
    [SyncedEntryField] public SyncedEntry<bool> TeamLives;

    [SyncedEntryField] public SyncedEntry<int> StartingLives;
    [SyncedEntryField] public SyncedEntry<int> LivesPerQuota;
    [SyncedEntryField] public SyncedEntry<int> MaxLives;
    [SyncedEntryField] public SyncedEntry<bool> CountCompanyMoonDeaths;

    [SyncedEntryField] public SyncedEntry<GameOverMode> GameOverMode;

    [SyncedEntryField] public SyncedEntry<bool> ShowLivesOnTakeoff;
    [SyncedEntryField] public SyncedEntry<bool> KeepShipScrapOnWipe;

    [SyncedEntryField] public SyncedEntry<LifeLossMode> LifeLossMode;

    public StlConfig(ConfigFile cfg) : base(Plugin.Guid)
    {
        // Sections and keys here must stay identical to the cfg.Bind calls in Settings.Init, or
        // the synced and local paths would read different entries of the same file.
        TeamLives = cfg.BindSyncedEntry(
            Settings.Section.General,
            "TeamLives",
            Settings.Defaults.TeamLives,
            Settings.Descriptions.TeamLives);
        StartingLives = cfg.BindSyncedEntry(
            Settings.Section.Lives,
            "StartingLives",
            Settings.Defaults.StartingLives,
            Settings.Descriptions.StartingLives);
        LivesPerQuota = cfg.BindSyncedEntry(
            Settings.Section.Lives,
            "LivesPerQuota",
            Settings.Defaults.LivesPerQuota,
            Settings.Descriptions.LivesPerQuota);
        MaxLives = cfg.BindSyncedEntry(
            Settings.Section.Lives,
            "MaxLives",
            Settings.Defaults.MaxLives,
            Settings.Descriptions.MaxLives);
        CountCompanyMoonDeaths = cfg.BindSyncedEntry(
            Settings.Section.Lives,
            "CountCompanyMoonDeaths",
            Settings.Defaults.CountCompanyMoonDeaths,
            Settings.Descriptions.CountCompanyMoonDeaths);
        GameOverMode = cfg.BindSyncedEntry(
            Settings.Section.GameOver,
            "GameOverMode",
            Settings.Defaults.GameOverMode,
            Settings.Descriptions.GameOverMode);
        ShowLivesOnTakeoff = cfg.BindSyncedEntry(
            Settings.Section.Display,
            "ShowLivesOnTakeoff",
            Settings.Defaults.ShowLivesOnTakeoff,
            Settings.Descriptions.ShowLivesOnTakeoff);
        LifeLossMode = cfg.BindSyncedEntry(
            Settings.Section.Lives,
            "LifeLossMode",
            Settings.Defaults.LifeLossMode,
            Settings.Descriptions.LifeLossMode);
        KeepShipScrapOnWipe = cfg.BindSyncedEntry(
            Settings.Section.Lives,
            "KeepShipScrapOnWipe",
            Settings.Defaults.KeepShipScrapOnWipe,
            Settings.Descriptions.KeepShipScrapOnWipe);

        // Registration runs only after every entry above is bound; an exception anywhere in this
        // constructor propagates to Settings.Init, which then leaves _synced null.
        ConfigManager.Register(this);
    }
}

/// <summary>
/// Settings accessor.
///
/// With CSync running, values come from the synced config (the host's values on clients).
/// If CSync failed to start, values come from local config entries instead, and if those
/// could not be read either, the built-in defaults apply.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Shared by both binding paths, so the file text and allowed ranges are the same whichever
    /// path runs.
    /// </summary>
    internal static class Descriptions
    {
        public static readonly ConfigDescription TeamLives = new(
            "Team lives on or off. The host's setting applies to everyone. " +
            "true = the crew shares a pool of lives: a full wipe costs one (see LifeLossMode), and a wipe with none left ends the run (fired, save reset). " +
            "false = vanilla rules for deaths and game over: no lives are counted, shown or saved. " +
            "Lives already saved on a file are left alone and carry on if you switch this back on. " +
            "KeepShipScrapOnWipe works either way.");

        /// <summary>
        /// The 0 to 99 range is attached to the entry itself; the StartingLives getter still runs
        /// Rules.Clamp on whatever Read returns.
        /// </summary>
        public static readonly ConfigDescription StartingLives = new(
            "Team lives at the start of a new run. Changing this applies to the next new run, not the current one.",
            new AcceptableValueRange<int>(0, 99));

        public static readonly ConfigDescription LivesPerQuota = new(
            "Lives added each time a quota is met.",
            new AcceptableValueRange<int>(0, 99));

        public static readonly ConfigDescription MaxLives = new(
            "Cap on the team pool. 0 means no cap.",
            new AcceptableValueRange<int>(0, 99));

        public static readonly ConfigDescription CountCompanyMoonDeaths = new(
            "Whether deaths on the Company moon cost lives.");

        public static readonly ConfigDescription GameOverMode = new(
            "Fire = vanilla firing sequence and save reset when the crew wipes with 0 lives left. Warn = message only, for testing.");

        public static readonly ConfigDescription LifeLossMode = new(
            "WipeOnly = a life is only used when the whole crew is dead at takeoff (1 life per wipe); " +
            "single deaths are free. " +
            "PerDeath = every player still dead at takeoff costs a life, even if someone survived. " +
            "Either way, a full wipe with 0 lives left ends the run.");

        public static readonly ConfigDescription KeepShipScrapOnWipe = new(
            "When the whole crew dies, keep the scrap already in the ship (vanilla deletes it on any full wipe). " +
            "Works with team lives on or off. With team lives on it applies when a life pays for the wipe; " +
            "a wipe that ends the run is unchanged. Items left on the moon or held by the dead are still lost, as normal.");

        public static readonly ConfigDescription ShowLivesOnTakeoff = new(
            "Show the before and after lives count when the ship leaves a moon and someone died.");
    }

    /// <summary>
    /// Used as the default when an entry is first bound, in both binding paths, and as Read's last
    /// fallback.
    /// </summary>
    internal static class Defaults
    {
        public const bool TeamLives = false;
        public const int StartingLives = 3;
        public const int LivesPerQuota = 1;
        public const int MaxLives = 5;
        public const bool CountCompanyMoonDeaths = true;
        /// <summary>
        /// The global:: prefix names the enum type unambiguously, since the constant being declared
        /// shares its name.
        /// </summary>
        public const GameOverMode GameOverMode = global::SimpleTeamLives.GameOverMode.Fire;
        public const bool ShowLivesOnTakeoff = true;

        public const LifeLossMode LifeLossMode = global::SimpleTeamLives.LifeLossMode.WipeOnly;

        public const bool KeepShipScrapOnWipe = true;
    }

    /// <summary>
    /// Section names shared by StlConfig and the local fallback, so both read the same entries
    /// from the file.
    /// </summary>
    internal static class Section
    {
        /// <summary>
        /// Renaming a section moves its entries in the file: values stored under the old name are
        /// not read and the defaults are bound instead.
        /// </summary>
        public const string General = "General";
        public const string Lives = "Lives";
        /// <summary>
        /// The space is part of the section name as written to the file.
        /// </summary>
        public const string GameOver = "Game over";
        public const string Display = "Display";
    }

    /// <summary>
    /// Synced config over CSync. Null when CSync failed to start (the mod then reads local config).
    /// </summary>
    private static StlConfig? _synced;

    /// <summary>
    /// Local-only entries, bound just when CSync setup fails; otherwise they stay null, and Read
    /// never touches them while _synced is set.
    /// </summary>
    private static ConfigEntry<int> _startingLives = null!;
    private static ConfigEntry<int> _livesPerQuota = null!;
    private static ConfigEntry<int> _maxLives = null!;
    private static ConfigEntry<bool> _teamLives = null!;
    private static ConfigEntry<bool> _countCompany = null!;
    private static ConfigEntry<bool> _showOnTakeoff = null!;

    private static ConfigEntry<bool> _keepScrap = null!;

    private static ConfigEntry<GameOverMode> _gameOverMode = null!;
    private static ConfigEntry<LifeLossMode> _lifeLossMode = null!;

    /// <summary>True when the synced config protocol is up (CSync loaded with this mod).</summary>
    internal static bool IsSynced => _synced is not null;

    /// <summary>
    /// Create the CSync config first; only if that fails, bind local-only config entries instead.
    /// </summary>
    internal static void Init(ConfigFile cfg)
    {
        try
        {
            _synced = new StlConfig(cfg);
            // Success returns at once, so the local fields below remain unbound.
            return;
        }
        catch (Exception e)
        {
            _synced = null;
            Safe.Fail("Settings.CSync", e);
            Plugin.Log.LogWarning("CSync setup failed; using local config values only (not synced from host)");
        }

        // Reached only after the CSync attempt threw; binds the same section and key pairs as
        // StlConfig.
        try
        {
            // Bound first because Read treats a non-null _teamLives as the sign that local entries
            // exist; if a later Bind throws, the entries after it stay null, their local delegates
            // throw inside Read, and those settings fall back to Defaults.
            _teamLives = cfg.Bind(Section.General, "TeamLives", Defaults.TeamLives, Descriptions.TeamLives);

            _startingLives = cfg.Bind(Section.Lives, "StartingLives", Defaults.StartingLives, Descriptions.StartingLives);
            _livesPerQuota = cfg.Bind(Section.Lives, "LivesPerQuota", Defaults.LivesPerQuota, Descriptions.LivesPerQuota);
            _maxLives = cfg.Bind(Section.Lives, "MaxLives", Defaults.MaxLives, Descriptions.MaxLives);
            _countCompany = cfg.Bind(Section.Lives, "CountCompanyMoonDeaths", Defaults.CountCompanyMoonDeaths, Descriptions.CountCompanyMoonDeaths);

            _gameOverMode = cfg.Bind(Section.GameOver, "GameOverMode", Defaults.GameOverMode, Descriptions.GameOverMode);

            _showOnTakeoff = cfg.Bind(Section.Display, "ShowLivesOnTakeoff", Defaults.ShowLivesOnTakeoff, Descriptions.ShowLivesOnTakeoff);

            _lifeLossMode = cfg.Bind(Section.Lives, "LifeLossMode", Defaults.LifeLossMode, Descriptions.LifeLossMode);

            _keepScrap = cfg.Bind(Section.Lives, "KeepShipScrapOnWipe", Defaults.KeepShipScrapOnWipe, Descriptions.KeepShipScrapOnWipe);
        }
        catch (Exception e)
        {
            Safe.Fail("Settings.Local", e);
            Plugin.Log.LogWarning("Config could not be read; using built-in defaults");
        }
    }

    /// <summary>
    /// Example: with CSync up on a client this is the host's TeamLives; with CSync down and the
    /// file readable, the local entry; with neither, false.
    /// </summary>
    internal static bool TeamLivesOn => Read(() => _synced!.TeamLives.Value, () => _teamLives.Value, Defaults.TeamLives);

    /// <summary>
    /// Clamped after Read, so a default or a value from either source passes through Rules.Clamp;
    /// LivesPerQuota and MaxLives below work the same way.
    /// </summary>
    internal static int StartingLives => Rules.Clamp(Read(() => _synced!.StartingLives.Value, () => _startingLives.Value, Defaults.StartingLives));

    internal static int LivesPerQuota => Rules.Clamp(Read(() => _synced!.LivesPerQuota.Value, () => _livesPerQuota.Value, Defaults.LivesPerQuota));

    internal static int MaxLives => Rules.Clamp(Read(() => _synced!.MaxLives.Value, () => _maxLives.Value, Defaults.MaxLives));

    internal static bool CountCompanyMoonDeaths => Read(() => _synced!.CountCompanyMoonDeaths.Value, () => _countCompany.Value, Defaults.CountCompanyMoonDeaths);

    internal static bool KeepShipScrapOnWipe => Read(() => _synced!.KeepShipScrapOnWipe.Value, () => _keepScrap.Value, Defaults.KeepShipScrapOnWipe);

    internal static bool ShowLivesOnTakeoff => Read(() => _synced!.ShowLivesOnTakeoff.Value, () => _showOnTakeoff.Value, Defaults.ShowLivesOnTakeoff);

    internal static LifeLossMode LifeLossMode
    {
        get
        {
            var raw = Read(
                () => _synced!.LifeLossMode.Value,
                () => _lifeLossMode.Value,
                Defaults.LifeLossMode);
            // Example: if Read yields (LifeLossMode)7, which no member names, Enum.IsDefined is
            // false and the getter returns WipeOnly.
            return Enum.IsDefined(typeof(LifeLossMode), raw) ? raw : Defaults.LifeLossMode;
        }
    }

    internal static GameOverMode GameOverMode
    {
        get
        {
            // Clamped like LifeLossMode: an undefined value falls back to the default.
            var raw = Read(
                () => _synced!.GameOverMode.Value,
                () => _gameOverMode.Value,
                Defaults.GameOverMode);
            return Enum.IsDefined(typeof(GameOverMode), raw) ? raw : Defaults.GameOverMode;
        }
    }

    /// <summary>
    /// Sources arrive as delegates, so a null field fails inside this try instead of at the caller;
    /// the order is synced, then local, then fallback.
    /// </summary>
    private static T Read<T>(Func<T> synced, Func<T> local, T fallback)
    {
        try
        {
            // When CSync is up, a throw from synced goes straight to the catch and returns
            // fallback; the local entries are not tried.
            if (_synced is not null) return synced();
            if (_teamLives is not null) return local();
        }
        catch (Exception e)
        {
            Safe.Fail("Settings.Read", e);
        }

        // Also reached without any exception when neither source is set, such as before Init or
        // after both binding paths failed.
        return fallback;
    }
}
