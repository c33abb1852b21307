/*
 * Checks the plugin's pure rules one call at a time, with fixed inputs and no game objects or
 * files. They cover what a takeoff does to the lives, the quota refill, whether ship scrap stays,
 * how a stored value is shown and which save key is read.
 */
using System.Collections.Generic;
using Xunit;

namespace SimpleTeamLives.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// No deaths, uncounted company deaths, or WipeOnly with crew alive change nothing;
        /// PerDeath takes 2 lives by 4 deaths to 0, not below; at 0 a full wipe fires the crew with
        /// canFire in Fire mode, and without canFire or in Warn mode it only warns.
        /// </summary>
        [Theory]
        [InlineData(3, 0, 0, false, true, GameOverMode.Fire, true, LifeLossMode.PerDeath, 3, TakeoffResult.NoChange)]
        [InlineData(3, 2, 0, true, false, GameOverMode.Fire, true, LifeLossMode.PerDeath, 3, TakeoffResult.NoChange)]
        [InlineData(3, 1, 3, false, true, GameOverMode.Fire, true, LifeLossMode.WipeOnly, 3, TakeoffResult.NoChange)]
        [InlineData(2, 4, 1, false, true, GameOverMode.Fire, true, LifeLossMode.PerDeath, 0, TakeoffResult.Deducted)]
        [InlineData(0, 4, 0, false, true, GameOverMode.Fire, true, LifeLossMode.WipeOnly, 0, TakeoffResult.FireTeam)]
        [InlineData(0, 4, 0, false, true, GameOverMode.Fire, false, LifeLossMode.WipeOnly, 0, TakeoffResult.ZeroWarning)]
        [InlineData(0, 4, 0, false, true, GameOverMode.Warn, true, LifeLossMode.PerDeath, 0, TakeoffResult.ZeroWarning)]
        public void Takeoff(int before, int dead, int alive, bool company, bool countCompany, GameOverMode mode, bool canFire,
            LifeLossMode loss, int after, TakeoffResult result)
        {
            var outcome = Rules.Takeoff(before, dead, alive, company, countCompany, mode, canFire, loss);
            Assert.Equal((after, result), (outcome.After, outcome.Result));
        }

        /// <summary>
        /// 5 + 3 capped at 6 gives 6; 8 is already above the max of 6 and stays 8; a refill of -2
        /// leaves 4.
        /// </summary>
        [Theory]
        [InlineData(5, 3, 6, 6)]
        [InlineData(8, 1, 6, 8)]
        [InlineData(4, -2, 0, 4)]
        public void QuotaRefill(int before, int perQuota, int max, int after)
        {
            Assert.Equal(after, Rules.QuotaRefill(before, perQuota, max));
        }

        /// <summary>
        /// Kept on a full wipe when the setting is on, with lives on or off, but not when the team
        /// is fired, with the setting off, or when someone survived.
        /// </summary>
        [Theory]
        [InlineData(true, true, 4, 0, TakeoffResult.Deducted, true)]
        [InlineData(true, true, 4, 0, TakeoffResult.FireTeam, false)]
        [InlineData(false, true, 4, 0, TakeoffResult.NoChange, true)]
        [InlineData(false, false, 4, 0, TakeoffResult.NoChange, false)]
        [InlineData(false, true, 2, 1, TakeoffResult.NoChange, false)]
        public void KeepShipScrap(bool livesOn, bool setting, int dead, int alive, TakeoffResult result, bool kept)
        {
            Assert.Equal(kept, Rules.KeepShipScrap(livesOn, setting, dead, alive, result));
        }

        /// <summary>
        /// Each special stored value maps to its own view; the not-loaded value reads as off when
        /// lives are disabled.
        /// </summary>
        [Theory]
        [InlineData(0, true, LivesView.Count)]
        [InlineData(Rules.ValueOffByError, true, LivesView.OffByError)]
        [InlineData(Rules.ValueOffByConfig, true, LivesView.OffByConfig)]
        [InlineData(Rules.ValueUnknown, true, LivesView.NotLoaded)]
        [InlineData(Rules.ValueUnknown, false, LivesView.OffByConfig)]
        public void View(int value, bool on, LivesView view)
        {
            Assert.Equal(view, Rules.View(value, on));
        }

        [Fact]
        public void SaveKeysPreferTheCurrentKeyThenLegacyKeysInOrder()
        {
            // -1 stands for a key that isn't stored; from names the key the value came from, and a
            // legacy key asks for migration while the current key or none does not.
            int Load(Dictionary<string, int> stored, out string from) =>
                SaveKeys.Load(key => stored.TryGetValue(key, out int v) ? v : -1, -1, out from);

            Assert.Equal(4, Load(new Dictionary<string, int> { [SaveKeys.Lives] = 4, [SaveKeys.Legacy[0]] = 7 }, out string from));
            Assert.False(SaveKeys.NeedsMigration(from));
            Assert.Equal(7, Load(new Dictionary<string, int> { [SaveKeys.Legacy[0]] = 7, [SaveKeys.Legacy[1]] = 8 }, out from));
            Assert.True(SaveKeys.NeedsMigration(from));
            Assert.Equal(-1, Load(new Dictionary<string, int>(), out from));
            Assert.False(SaveKeys.NeedsMigration(from));
        }
    }
}
