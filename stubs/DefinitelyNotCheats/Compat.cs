// Stand-in for DefinitelyNotCheats, another plugin: only its add-team-lives action, which says that it ran.
using System.Runtime.CompilerServices;

namespace DefinitelyNotCheats
{
    public static class Compat
    {
        // Not inlined, so a Harmony patch on it runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string AddLives(int amount)
        {
            return "DefinitelyNotCheats: added " + amount + " team lives";
        }
    }
}
