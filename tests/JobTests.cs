/*
 * Plays whole jobs end to end by swapping Console.Out for a StringWriter around each run and
 * reading back what was printed. A test first sets the settings it relies on through the plugin's
 * own ConfigFile, then feeds command lines to Program.Play. Results are checked on the caught
 * text, on the save file under ModData, or on the plugin's static values. Every test reuses the
 * one plugin instance and Program's static round, HUD and terminal, so each hosts a fresh save
 * name rather than sharing one.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SimpleTeamLives.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleTeamLives.Tests
{
    // One test a job, through the start: the plugin loaded once as BepInEx does, then game actions played on the
    // game's stand-ins, each test on its own save. Checked on what the game shows or keeps.
    public class JobTests
    {
        private static readonly string LoadLog;

        static JobTests()
        {
            // Removes config and saves left by earlier runs, so the plugin loads with default
            // settings and no save exists yet.
            foreach (string dir in new[] { "BepInEx", "ModData" })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            LoadLog = Capture(Program.Load);
        }

        private static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            // The old writer is put back even when the action throws, so one failing test doesn't
            // swallow the output of the rest.
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        private static string Run(params string[] lines) => Capture(() => { foreach (string line in lines) Program.Play(line); });

        /// <summary>
        /// Bind returns the entry already bound under that section and key, so the value is also
        /// assigned; that assignment is what changes it, clamped to its range.
        /// </summary>
        private static void Set<T>(string section, string key, T value) => Program.Plugin.Config.Bind(section, key, value).Value = value;

        /// <summary>
        /// Called first by each test, so settings left by an earlier test don't leak into it;
        /// company moon deaths count unless a test turns them off.
        /// </summary>
        private static void Configure(bool teamLives, LifeLossMode loss = LifeLossMode.WipeOnly, GameOverMode mode = GameOverMode.Fire)
        {
            Set(Settings.Section.General, "TeamLives", teamLives);
            Set(Settings.Section.Lives, "LifeLossMode", loss);
            Set(Settings.Section.Lives, "CountCompanyMoonDeaths", true);
            Set(Settings.Section.GameOver, "GameOverMode", mode);
        }

        private static string SaveFile(string save) => Path.Combine("ModData", save + ".txt");

        private static void Store(string save, string line)
        {
            Directory.CreateDirectory("ModData");
            File.WriteAllText(SaveFile(save), line + "\n");
        }

        private static string Saved(string save) => File.Exists(SaveFile(save)) ? File.ReadAllText(SaveFile(save)).Trim() : "";

        [Fact]
        public void PluginLoadsWithItsHooksOn()
        {
            Assert.Contains("SimpleTeamLives 1.5.1 loaded (config synced from host", LoadLog);
            Assert.Contains("game over fires the crew", LoadLog);
            Assert.DoesNotContain("OFF", LoadLog);
        }

        [Fact]
        public void ConfigFileIsReadWithRangesAndEnumFallback()
        {
            // Out-of-range and unreadable values: StartingLives 150 ends as 99, LivesPerQuota -4
            // as 0, MaxLives "many" falls back to 5 and GameOverMode 7 ends as Fire; the clamped
            // 99 is written back because Bind saves the file.
            File.WriteAllText("job2.cfg", "[General]\nTeamLives = true\n[Lives]\nStartingLives = 150\nLivesPerQuota = -4\n"
                + "MaxLives = many\nCountCompanyMoonDeaths = false\nLifeLossMode = PerDeath\nKeepShipScrapOnWipe = false\n"
                + "[Game over]\nGameOverMode = 7\n[Display]\nShowLivesOnTakeoff = false\n");
            try
            {
                Settings.Init(new ConfigFile("job2.cfg"));
                Assert.True(Settings.TeamLivesOn);
                Assert.Equal((99, 0, 5), (Settings.StartingLives, Settings.LivesPerQuota, Settings.MaxLives));
                Assert.False(Settings.CountCompanyMoonDeaths || Settings.KeepShipScrapOnWipe || Settings.ShowLivesOnTakeoff);
                Assert.Equal(LifeLossMode.PerDeath, Settings.LifeLossMode);
                Assert.Equal(GameOverMode.Fire, Settings.GameOverMode);
                Assert.Contains("StartingLives = 99", File.ReadAllText("job2.cfg"));
            }
            finally { Settings.Init(Program.Plugin.Config); }
        }

        [Fact]
        public void TeamLivesOffKeepsVanillaRules()
        {
            Configure(false);
            string output = Run("host off", "land Titan", "die 1", "leave", "save");
            Assert.False(File.Exists(SaveFile("off")));
            Assert.Equal(Rules.ValueOffByConfig, Net.Lives.Value);
            Assert.DoesNotContain("[Tip", output);
        }

        [Fact]
        public void NewRunGetsStartingLivesAndAnnouncesThem()
        {
            Configure(true);
            Assert.DoesNotContain("[Tip", Run("host newrun"));
            Assert.Equal("SimpleTeamLives.TeamLives=3", Saved("newrun"));
            Assert.Contains("[Tip] Team lives: 3 | Shared by the whole crew for this run.", Run("land Titan"));
        }

        [Fact]
        public void SavedLivesLoadAndMoveFromAnOlderKey()
        {
            Configure(true);
            Store("old", "talvotor.SimpleTeamLives.TeamLives=7");
            Assert.Contains("Team lives: 7", Run("host old", "type lives"));
            Assert.Contains("SimpleTeamLives.TeamLives=7", File.ReadAllLines(SaveFile("old")));
        }

        [Fact]
        public void SaveAndAutosaveWriteTheLives()
        {
            Configure(true);
            // WipeOnly: four dead of four is a wipe, 3 -> 2, written by the autosave on leave; the
            // quota then adds one and save writes 3.
            Run("host saves", "land Titan", "die 4", "leave");
            Assert.Equal("SimpleTeamLives.TeamLives=2", Saved("saves"));
            Run("quota", "save");
            Assert.Equal("SimpleTeamLives.TeamLives=3", Saved("saves"));
        }

        [Fact]
        public void TakeoffCountsDeathsOnceAndTellsTheCrew()
        {
            Configure(true, LifeLossMode.PerDeath);
            Set(Settings.Section.Lives, "CountCompanyMoonDeaths", false);
            // The two deaths on CompanyBuilding cost nothing because they are not counted; the two
            // on Titan take 3 to 1. Takeoff is then called once more, and lives must stay 1.
            string output = Run("host takeoff", "land CompanyBuilding", "die 2", "leave", "land Titan", "die 2", "leave");
            Capture(Program.Round.EndOfGameClientRpc);
            Assert.Contains("[Tip] Team lives: 3 -> 1 | 2 crew members didn't make it back.", output);
            Assert.Equal(1, TeamLives.Lives);
        }

        [Fact]
        public void FullWipeAtZeroFiresOrWarns()
        {
            Configure(true, LifeLossMode.PerDeath);
            // PerDeath: the first wipe costs four lives and takes three to 0; the second, at 0,
            // fires the crew, and the reset after firing brings the save back to the starting 3.
            string output = Run("host fired", "land Titan", "die 4", "leave", "land Titan", "die 4", "leave");
            Assert.Contains("[Firing screen] Out of team lives.", output);
            Assert.Contains("The whole crew died: the scrap in the ship is lost", output);
            Assert.Equal("SimpleTeamLives.TeamLives=3", Saved("fired"));
            Assert.Contains("[Tip] Team lives: 3 | Shared by the whole crew for this run.", Run("land Titan"));

            Configure(true, LifeLossMode.PerDeath, GameOverMode.Warn);
            output = Run("host warned", "land Titan", "die 4", "leave", "land Titan", "die 4", "leave");
            Assert.Contains("[Tip, warning] Out of team lives | Warn mode: the run would have ended here.", output);
            Assert.DoesNotContain("[Firing screen]", output);
        }

        [Fact]
        public void ShipScrapIsKeptOnAPaidWipeOrWithLivesOff()
        {
            Configure(true);
            // With lives on, a wipe paid with a life keeps the scrap; with lives off the scrap
            // stays too and a tip says so.
            Assert.Contains("The scrap in the ship stays", Run("host scrap", "land Titan", "die 4", "leave"));
            Configure(false);
            string output = Run("host scrapoff", "land Titan", "die 4", "leave");
            Assert.Contains("The scrap in the ship stays", output);
            Assert.Contains("[Tip] Ship's scrap kept", output);
        }

        [Fact]
        public void QuotaAddsLivesAndTellsTheCrew()
        {
            Configure(true);
            Assert.Contains("[Tip] Quota met | Team lives: 3 -> 4", Run("host quota", "quota"));
        }

        [Fact]
        public void NoticesWaitForTheHudAndShowOnePerFrame()
        {
            Configure(true);
            Run("host hud");
            var hud = HUDManager.Instance;
            // Two notices are queued; while the private hudHidden field is set, Update shows
            // neither, then each Update shows exactly one, in the order sent.
            Net.SendNotice("one", "first");
            Net.SendNotice("two", "second");
            AccessTools.FieldRefAccess<HUDManager, bool>("hudHidden")(hud) = true;
            Assert.DoesNotContain("[Tip", Capture(hud.Update));
            AccessTools.FieldRefAccess<HUDManager, bool>("hudHidden")(hud) = false;
            Assert.Equal("[Tip] one | first", Capture(hud.Update).Trim());
            Assert.Equal("[Tip] two | second", Capture(hud.Update).Trim());
        }

        [Fact]
        public void TerminalShowsTheLivesPageAndHelpEntry()
        {
            Configure(true);
            Run("host terminal");
            // Start runs a second time, and >LIVES must still appear exactly once in the output.
            Program.Terminal.Start();
            string output = Run("type lives", "type help", "type moons");
            Assert.Contains("Team lives: 3", output);
            Assert.Single(output.Split(">LIVES").Skip(1));
            Assert.Contains("moons is not a valid command.", output);
            Configure(false);
            Assert.Contains(Patches.DncLivesOffText, Run("type lives"));
        }

        [Fact]
        public void DefinitelyNotCheatsSaysWhenTeamLivesAreOff()
        {
            Configure(false);
            // With lives off, dnc answers with the plugin's off text; with lives on it adds the
            // lives.
            Assert.Contains(Patches.DncLivesOffText, Run("host dnc", "dnc 2"));
            Configure(true);
            Assert.Contains("added 2 team lives", Run("dnc 2"));
        }

        [Fact]
        public void UnreadableSavedLivesAreKeptAndNotOverwritten()
        {
            Configure(true);
            Store("broken", "SimpleTeamLives.TeamLives=lots");
            // The unreadable value shows as the starting 3, and neither the save nor the autosave
            // on leave replaces the stored line.
            Assert.Contains("Team lives: 3", Run("host broken", "type lives", "save", "land Titan", "die 4", "leave"));
            Assert.Equal("SimpleTeamLives.TeamLives=lots", Saved("broken"));
        }
    }
}
