using System;

namespace SimpleTeamLives
{
    // Save-key read used by TeamLives. Older keys are read as a fallback so their value can be migrated to the current key.
    public static class SaveKeys
    {
        public const string Lives = "SimpleTeamLives.TeamLives";

        public static readonly string[] Legacy = { "talvotor.SimpleTeamLives.TeamLives", "Unknown.TeamLives" };

        public static int Load(Func<string, int> load, int noValue, out string fromKey)
        {
            fromKey = null;
            int value = load(Lives);
            // A negative value means no stored value. The current key wins, then the legacy keys
            // in array order.
            if (value >= 0) { fromKey = Lives; return value; }
            foreach (string key in Legacy)
            {
                value = load(key);
                if (value >= 0) { fromKey = key; return value; }
            }
            return noValue;
        }

        public static bool NeedsMigration(string fromKey)
        {
            // Only a value read from a legacy key needs rewriting; null means nothing was found.
            return fromKey != null && fromKey != Lives;
        }
    }
}
