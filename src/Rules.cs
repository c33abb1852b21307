namespace SimpleTeamLives
{
    // Pure decision logic, no Unity/BepInEx references.
    public static class Rules
    {
        /// <summary>
        /// Stored counts are always clamped to 0..999.
        /// </summary>
        public const int MaxStoredLives = 999;

        // Lives closed because of an error.
        public const int ValueOffByError = -1;
        // The stored count has not been loaded yet.
        public const int ValueUnknown = -2;
        // Lives off by configuration.
        public const int ValueOffByConfig = -3;

        public static TakeoffOutcome Takeoff(int before, int dead, int alive, bool onCompanyMoon,
            bool countCompanyMoonDeaths, GameOverMode mode, bool canFire)
        {
            // This overload keeps per-death loss.
            return Takeoff(before, dead, alive, onCompanyMoon, countCompanyMoonDeaths, mode, canFire, LifeLossMode.PerDeath);
        }

        // At 0 lives with nobody back on the ship the crew is fired (or warned when firing isn't possible). Deaths on
        // the Company moon can be left uncounted.
        public static TakeoffOutcome Takeoff(int before, int dead, int alive, bool onCompanyMoon,
            bool countCompanyMoonDeaths, GameOverMode mode, bool canFire, LifeLossMode lossMode)
        {
            before = Clamp(before);
            dead = System.Math.Max(0, dead);
            alive = System.Math.Max(0, alive);
            var result = new TakeoffOutcome { Before = before, After = before, Dead = dead, Result = TakeoffResult.NoChange };

            // With no deaths nothing changes, even at 0 lives.
            if (dead == 0) { result.Result = TakeoffResult.NoChange; return result; }

            if (onCompanyMoon && !countCompanyMoonDeaths)
            {
                result.Result = TakeoffResult.NoChange;
                return result;
            }

            bool nobodyOnShip = alive == 0;
            // At 0 lives a wipe deducts nothing; it fires or warns. Example: before 0, dead 4,
            // alive 0 gives FireTeam only with mode Fire and canFire.
            if (nobodyOnShip && before == 0)
            {
                result.Result = (mode == GameOverMode.Fire && canFire) ? TakeoffResult.FireTeam : TakeoffResult.ZeroWarning;
                return result;
            }

            // Wipe-only mode costs one life only when nobody made it back.
            if (lossMode == LifeLossMode.WipeOnly)
            {
                // Example: before 3 with nobody on the ship gives 2. Deaths with a survivor aboard
                // give NoChange.
                if (nobodyOnShip) { result.After = System.Math.Max(0, before - 1); result.Result = TakeoffResult.Deducted; }
                return result;
            }

            // Example: before 3, dead 4 gives 0. Reaching 0 here does not fire the crew; only a
            // later wipe at 0 does.
            result.After = System.Math.Max(0, before - dead);
            result.Result = TakeoffResult.Deducted;
            return result;
        }

        // Quota refill: adds perQuota lives. Optional ceiling (0 = no ceiling) that never lowers the count; clamped to
        // 0..MaxStoredLives.
        public static int QuotaRefill(int before, int perQuota, int maxLives)
        {
            before = Clamp(before);
            // A negative perQuota counts as 0. Example: before 5, perQuota 3, maxLives 6 gives 6;
            // before 8 with maxLives 6 stays 8.
            int after = Clamp(before + System.Math.Max(0, perQuota));
            if (maxLives > 0) after = System.Math.Max(before, System.Math.Min(after, maxLives));
            return after;
        }

        public static int Clamp(int lives)
        {
            return System.Math.Max(0, System.Math.Min(MaxStoredLives, lives));
        }

        // Composite for the real flow: team lives off means a total wipe may keep the ship's scrap without deducting or
        // firing anything; team lives on gets the normal takeoff outcome first.
        public static TakeoffDecision Decide(bool teamLivesOn, bool keepShipScrapOnWipe, int before, int dead, int alive,
            bool onCompanyMoon, bool countCompanyMoonDeaths, GameOverMode mode, bool canFire, LifeLossMode lossMode)
        {
            var decision = new TakeoffDecision { TeamLivesOn = teamLivesOn };
            if (teamLivesOn)
            {
                decision.Outcome = Takeoff(before, dead, alive, onCompanyMoon, countCompanyMoonDeaths, mode, canFire, lossMode);
            }
            else
            {
                // With lives off, Before and After are reported as 0 and only Dead is real.
                decision.Outcome = new TakeoffOutcome { Result = TakeoffResult.NoChange, Before = 0, After = 0, Dead = System.Math.Max(0, dead) };
            }
            decision.KeepShipScrap = KeepShipScrap(teamLivesOn, keepShipScrapOnWipe, dead, alive, decision.Outcome.Result);
            return decision;
        }

        // The ship's scrap is kept only on a total wipe when the setting is on, and with team lives on only when a life
        // was paid for it.
        public static bool KeepShipScrap(bool teamLivesOn, bool keepShipScrapOnWipe, int dead, int alive, TakeoffResult result)
        {
            if (!keepShipScrapOnWipe) return false;
            if (!IsFullWipe(dead, alive)) return false;
            // With lives on, only Deducted qualifies, so a FireTeam or ZeroWarning wipe still
            // loses the scrap.
            return !teamLivesOn || result == TakeoffResult.Deducted;
        }

        // Full wipe means at least one player lost and nobody still standing on the ship.
        public static bool IsFullWipe(int dead, int alive)
        {
            // A negative alive count is treated as nobody on the ship.
            return dead > 0 && !(alive > 0);
        }

        public static bool ShouldLoadLives(bool teamLivesOn, bool hosting)
        {
            return teamLivesOn && hosting;
        }

        // sameSaveFile is whether the save that was loaded is still the one in use.
        public static bool ShouldWriteLives(bool teamLivesOn, bool hosting, bool livesReady, bool saveBlocked, bool sameSaveFile)
        {
            return teamLivesOn && hosting && livesReady && !saveBlocked && sameSaveFile;
        }

        // What the team-lives terminal page shows for a stored count.
        public static LivesView View(int value, bool teamLivesOnSetting)
        {
            if (value == ValueOffByError) return LivesView.OffByError;
            if (value == ValueOffByConfig) return LivesView.OffByConfig;
            if (value >= 0) return LivesView.Count;
            // Any other negative value, such as ValueUnknown, reads as off by config when the
            // setting is off, otherwise as not loaded.
            if (!teamLivesOnSetting) return LivesView.OffByConfig;
            return LivesView.NotLoaded;
        }
    }
}
