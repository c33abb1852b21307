using System;
using UnityEngine;

namespace SimpleTeamLives
{
    // The "lives" terminal page and its entry on the help page.
    internal static class TerminalPage
    {
        private const string Command = "lives";
        private const string HelpEntry = ">LIVES\nTo see the crew's team lives.\n\n";

        // Reads what the player typed as the game's parser does. Returns null for anything but "lives", so the
        // game's own result stands.
        internal static TerminalNode TryHandle(Terminal terminal)
        {
            string text = terminal.screenText.text;
            string typed = text.Substring(Math.Max(0, text.Length - terminal.textAdded)).Trim();
            if (!string.Equals(typed, Command, StringComparison.OrdinalIgnoreCase)) return null;

            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = Page() + "\n\n";
            node.clearPreviousText = true;
            return node;
        }

        // Adds the entry once, however often the terminal starts.
        internal static void AddToHelp(Terminal terminal)
        {
            foreach (var keyword in terminal.terminalNodes.allKeywords)
            {
                if (keyword.word != "help" || keyword.specialKeywordResult == null) continue;
                var help = keyword.specialKeywordResult;
                if (!help.displayText.Contains(HelpEntry)) help.displayText += HelpEntry;
            }
        }

        // The host knows the count; other players read the value it published.
        private static string Page()
        {
            int value = Net.IsHost ? TeamLives.LivesForDisplay : Net.Lives?.Value ?? Rules.ValueUnknown;
            switch (Rules.View(value, TeamLives.TeamLivesOn))
            {
                case LivesView.Count: return "Team lives: " + value;
                case LivesView.OffByConfig: return Patches.DncLivesOffText;
                case LivesView.OffByError: return "Team lives are off for this session because of an error (see the BepInEx log).";
                default: return "Team lives aren't loaded yet.";
            }
        }
    }
}
