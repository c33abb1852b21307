// The start: does BepInEx's and the game's part for the plugin, and no more. It loads the plugins as BepInEx does,
// then plays one game action a line from standard input on the game's stand-in objects.
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;

namespace SimpleTeamLives.Example
{
    public static class Program
    {
        private const string Usage = "usage: host SAVE [PLAYERS] | land MOON | die N | leave | quota | save | type WORDS | dnc N";

        public static Plugin Plugin;
        /// <summary>
        /// Null until the first host line, so Play turns every other action away before that.
        /// </summary>
        public static StartOfRound Round;
        private static RoundManager _roundManager;
        private static TimeOfDay _timeOfDay;
        public static Terminal Terminal;

        public static void Main()
        {
            Load();
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim().Length > 0) Play(line);
        }

        // BepInEx loads every plugin in its folder, then Unity calls each plugin's Awake.
        public static void Load()
        {
            // Loads the DefinitelyNotCheats assembly before Awake runs, as BepInEx has every
            // plugin loaded first; Assembly.Load throws if it isn't found.
            Assembly.Load("DefinitelyNotCheats");
            Plugin = new Plugin();
            // Awake is a private instance method, so it is called by reflection, as Unity calls it
            // by name.
            typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);
        }

        // One game action, then a few HUD frames so queued notices show.
        public static void Play(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int n = 0, players = 4;
            // True only for exactly two words with a whole number of zero or more, so "die -1"
            // prints the usage.
            bool number = words.Length == 2 && int.TryParse(words[1], out n) && n >= 0;
            // Checked first: before a host line every action prints only the hint. A host crew
            // count must be above zero; without one it stays 4.
            if (words[0] != "host" && Round == null) Console.WriteLine("host a game first; " + Usage);
            else if (words[0] == "host" && (words.Length == 2 || words.Length == 3 && int.TryParse(words[2], out players) && players > 0)) Host(words[1], players);
            else if (words[0] == "land" && words.Length == 2) Land(words[1]);
            else if (words[0] == "die" && number) Die(n);
            else if (line.Trim() == "leave") Leave();
            else if (line.Trim() == "quota") _timeOfDay.SetNewProfitQuota();
            else if (line.Trim() == "save") GameNetworkManager.Instance.SaveGame();
            else if (words[0] == "type" && words.Length > 1) Terminal.OnSubmit(string.Join(" ", words.Skip(1)));
            else if (words[0] == "dnc" && number) Console.WriteLine(DefinitelyNotCheats.Compat.AddLives(n));
            else Console.WriteLine(Usage);
            // The tests show one queued notice per frame, so six frames show up to six; before any
            // host the HUD is null and this is skipped.
            for (int frame = 0; frame < 6; frame++) HUDManager.Instance?.Update();
        }

        // The network starts as host, the HUD and the terminal start, then the save loads.
        private static void Host(string save, int players)
        {
            var game = new GameNetworkManager { isHostingGame = true, currentSaveFileName = save };
            new NetworkManager().StartHost();
            new HUDManager();
            // At least four slots, of which the first players are controlled: "host s 2" gives
            // four slots with two crew.
            Round = new StartOfRound
            {
                currentLevel = new SelectableLevel { sceneName = "Orbit" },
                allPlayerScripts = Enumerable.Range(0, Math.Max(4, players))
                    .Select(i => new PlayerControllerB { isPlayerControlled = i < players }).ToArray()
            };
            Revive();
            _roundManager = new RoundManager();
            _timeOfDay = new TimeOfDay();
            Terminal = new Terminal();
            Terminal.Start();
            // Last, as LoadGame reads StartOfRound.Instance, which the new round set.
            game.LoadGame();
        }

        private static void Land(string moon)
        {
            Round.currentLevel = new SelectableLevel { sceneName = moon };
            Revive();
            Round.StartGame();
        }

        private static void Die(int count)
        {
            // Takes the first count living crew, so "die 10" with four crew kills all four; living
            // players are then recounted, not subtracted.
            foreach (var player in Round.allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead).Take(count))
                player.isPlayerDead = true;
            Round.livingPlayers = Round.allPlayerScripts.Count(p => p.isPlayerControlled && !p.isPlayerDead);
            Round.allPlayersDead = Round.livingPlayers == 0;
            Console.WriteLine("[Game] " + Round.livingPlayers + " of the crew alive");
        }

        private static void Leave()
        {
            // Takeoff counts the dead and the despawn reads allPlayersDead before Revive clears
            // both; the autosave comes last, after takeoff.
            Round.EndOfGameClientRpc();
            _roundManager.DespawnPropsAtEndOfRound();
            Revive();
            Round.AllPlayersHaveRevivedClientRpc();
            GameNetworkManager.Instance.AutoSave();
        }

        private static void Revive()
        {
            foreach (var player in Round.allPlayerScripts) player.isPlayerDead = false;
            // Only controlled slots count: two crew in four slots gives 2.
            Round.livingPlayers = Round.allPlayerScripts.Count(p => p.isPlayerControlled);
            Round.allPlayersDead = false;
        }
    }
}
