// Stand-in for the game's own classes (Assembly-CSharp): plain objects with no engine or network behind them,
// which print what the game would show. The methods that the plugin patches are not inlined, so its patches run.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LethalModDataLib.Events;
using TMPro;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public bool disconnectedMidGame;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string sceneName;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public bool allPlayersDead;
    public bool firingPlayersCutsceneRunning;
    public bool isChallengeFile;
    public SelectableLevel currentLevel;
    public int livingPlayers;
    public PlayerControllerB[] allPlayerScripts;

    // Counted for the end of the run: days, scrap collected (none here), deaths and steps (none here).
    private int daysSpent, scrapCollected, deaths, stepsTaken;

    public StartOfRound() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        daysSpent++;
        Console.WriteLine("[Game] The ship lands on " + currentLevel.sceneName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGameClientRpc()
    {
        deaths += allPlayerScripts.Count(p => p.isPlayerDead);
        Console.WriteLine("[Game] The ship takes off from " + currentLevel.sceneName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AllPlayersHaveRevivedClientRpc()
    {
        Console.WriteLine("[Game] The crew is back on the ship");
    }

    /// <summary>
    /// Runs the whole firing sequence at once, showing and hiding the screen in one call, where the
    /// game plays it as a timed cutscene.
    /// </summary>
    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats, bool abridgedVersion)
    {
        var hud = HUDManager.Instance;
        firingPlayersCutsceneRunning = true;
        hud.EndOfRunStatsText.text = "Days on the job: " + endGameStats[0] + "\nScrap collected: " + endGameStats[1]
            + "\nDeaths: " + endGameStats[2] + "\nSteps taken: " + endGameStats[3];
        hud.ShowPlayersFiredScreen(true);
        GameNetworkManager.Instance.ResetSavedGameValues();
        daysSpent = scrapCollected = deaths = stepsTaken = 0;
        hud.ShowPlayersFiredScreen(false);
        firingPlayersCutsceneRunning = false;
    }

    private int[] GetEndgameStatsInOrder()
    {
        return new[] { daysSpent, scrapCollected, deaths, stepsTaken };
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    private bool hudHidden;
    private Coroutine tipsPanelCoroutine;

    public Animator playersFiredAnimator = new Animator();
    public TextMeshProUGUI EndOfRunStatsText = new TextMeshProUGUI { text = "" };

    public HUDManager()
    {
        Instance = this;
        playersFiredAnimator.components.Add(new TextMeshProUGUI { text = "Fired." });
        playersFiredAnimator.components.Add(new TextMeshProUGUI { text = "The crew did not meet the profit quota in time." });
        playersFiredAnimator.components.Add(EndOfRunStatsText);
    }

    /// <summary>
    /// Prints every tip and ignores useSave and prefsKey, where the game, with useSave, skips a tip
    /// already shown under that key.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine("[Tip" + (isWarning ? ", warning" : "") + "] " + headerText + " | " + bodyText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPlayersFiredScreen(bool show)
    {
        if (!show) return;
        foreach (var text in playersFiredAnimator.GetComponentsInChildren<TMP_Text>(true))
            Console.WriteLine("[Firing screen] " + text.text);
    }
}

public class TimeOfDay : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewProfitQuota()
    {
        Console.WriteLine("[Game] Quota met: a new profit quota is set");
    }
}

public class RoundManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        Console.WriteLine(StartOfRound.Instance.allPlayersDead
            ? "[Game] The whole crew died: the scrap in the ship is lost"
            : "[Game] The scrap in the ship stays");
    }
}

// Loading, saving, autosaving and resetting raise LethalModDataLib's events, as that library does in the game.
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public bool isHostingGame;
    public string currentSaveFileName;

    public GameNetworkManager() { Instance = this; }

    public void LoadGame() => SaveLoadEvents.PostLoadGameEvent?.Invoke(StartOfRound.Instance.isChallengeFile, currentSaveFileName);

    /// <summary>
    /// These only raise LethalModDataLib's events; unlike the game, SaveGame writes no save file of
    /// its own.
    /// </summary>
    public void SaveGame() => SaveLoadEvents.PostSaveGameEvent?.Invoke(StartOfRound.Instance.isChallengeFile, currentSaveFileName);

    public void AutoSave() => SaveLoadEvents.PostAutoSaveEvent?.Invoke(StartOfRound.Instance.isChallengeFile, currentSaveFileName);

    public void ResetSavedGameValues()
    {
        Console.WriteLine("[Game] The save " + currentSaveFileName + " is reset for a new run");
        SaveLoadEvents.PostResetSavedGameValuesEvent?.Invoke();
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText = new TMP_InputField();
    public int textAdded;
    public TerminalNodesList terminalNodes = new TerminalNodesList
    {
        allKeywords = new[]
        {
            new TerminalKeyword
            {
                word = "help",
                specialKeywordResult = new TerminalNode { displayText = ">HELP\nTo see this list of commands.\n\n", clearPreviousText = true }
            }
        }
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    // The player typed text and pressed enter: the page the parse returns is shown.
    public void OnSubmit(string typed)
    {
        screenText.text += typed;
        textAdded = typed.Length;
        Console.WriteLine(ParsePlayerSentence().displayText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim().ToLowerInvariant();
        var keyword = terminalNodes.allKeywords.FirstOrDefault(k => k.word == typed.Split(' ')[0]);
        return keyword?.specialKeywordResult
            ?? new TerminalNode { displayText = typed + " is not a valid command.\n\n" };
    }
}
