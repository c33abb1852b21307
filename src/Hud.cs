using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SimpleTeamLives
{
    // HUD text: local decisions only, nothing to sync. Modded notices always provide a prefs key. Queued notices wait
    // while the HUD is hidden, a tip is showing or the firing animation runs, and are dropped when the HUD changes.
    internal static class Hud
    {
        /// <summary>
        /// Fixed prefs key passed to DisplayTip for every notice this class shows.
        /// </summary>
        private const string TipPrefsKey = "SimpleTeamLives_Tip";
        /// <summary>
        /// Only the newest six queued notices are kept; older ones are dropped as new ones arrive.
        /// </summary>
        private const int MaxQueued = 6;
        /// <summary>
        /// After three flush errors the HUD queue is off for the session, and notices reach only
        /// the log.
        /// </summary>
        private const int FlushFailuresBeforeOff = 3;
        internal const string OutOfLivesText = "Out of team lives";

        private struct Pending { public string Header; public string Body; public bool Warning; }
        private static readonly Queue<Pending> Queue = new Queue<Pending>();
        private static AccessTools.FieldRef<HUDManager, bool> _hudHidden;
        private static AccessTools.FieldRef<HUDManager, Coroutine> _tipsCoroutine;
        private static int _flushFailures;
        private static bool _flushOff;
        private static HUDManager _lastHud;

        // Set when the host reports the team is out of lives, so the firing screen can say what happened.
        internal static bool FiringIsOutOfLives;

        internal static void Init()
        {
            _hudHidden = Safe.Optional("Hud.Init.hudHidden",
                () => AccessTools.FieldRefAccess<HUDManager, bool>("hudHidden"), null);
            _tipsCoroutine = Safe.Optional("Hud.Init.tipsPanelCoroutine",
                () => AccessTools.FieldRefAccess<HUDManager, Coroutine>("tipsPanelCoroutine"), null);
        }

        internal static void ShowLocal(string header, string body, bool warning)
        {
            Plugin.Log?.LogInfo("Notice: " + header + " | " + body);
            // Once flushing is off nothing is queued, but the log line above still records each
            // notice.
            if (_flushOff) return;
            // A null header or body becomes an empty string, so DisplayTip never receives null.
            Queue.Enqueue(new Pending { Header = header ?? "", Body = body ?? "", Warning = warning });
            while (Queue.Count > MaxQueued) Queue.Dequeue();
        }

        internal static void TryFlush()
        {
            if (_flushOff) return;
            try
            {
                var hud = HUDManager.Instance;
                if (hud == null) return;
                // A new HUDManager instance drops notices queued for the previous one. When no HUD
                // has been seen yet (_lastHud null), the queue is kept.
                if (!ReferenceEquals(_lastHud, hud))
                {
                    if (_lastHud != null) Queue.Clear();
                    _lastHud = hud;
                }
                if (Queue.Count == 0) return;
                // The field refs are null if reflection failed in Init. The hidden and tip checks
                // are then skipped rather than blocking every notice.
                if (_hudHidden != null && _hudHidden(hud)) return;
                if (_tipsCoroutine != null && _tipsCoroutine(hud) != null) return;
                var round = StartOfRound.Instance;
                if (round != null && round.firingPlayersCutsceneRunning) return;

                // At most one notice is shown per Update call, so a queue of six takes at least
                // six frames.
                var pending = Queue.Dequeue();
                hud.DisplayTip(pending.Header, pending.Body, pending.Warning, false, TipPrefsKey);
            }
            catch (Exception e)
            {
                Safe.Fail("Hud.TryFlush", e);
                // The queue is cleared so a notice that throws is not retried every frame.
                Queue.Clear();
                if (++_flushFailures >= FlushFailuresBeforeOff)
                {
                    _flushOff = true;
                    Plugin.Log?.LogWarning("HUD messages switched off after repeated errors; lives are still tracked (see log lines starting 'Notice:')");
                }
            }
        }

        internal static void OnOutOfLives()
        {
            FiringIsOutOfLives = true;
            Queue.Clear();
            Plugin.Log?.LogInfo("Host reports the team is out of lives; firing sequence follows");
        }

        // Called when the firing screen is shown. Replaces the quota line with the out-of-lives reason, and remembers
        // the originals so they can be put back when the screen hides.
        internal static void OnFiredScreenShown(HUDManager hud)
        {
            if (hud == null || hud.playersFiredAnimator == null) return;

            // Originals are captured before the out-of-lives check, so hiding the screen has texts
            // to restore either way.
            OriginalFiredTexts.Clear();
            TMP_Text[] texts = hud.playersFiredAnimator.GetComponentsInChildren<TMP_Text>(true);
            foreach (var text in texts)
            {
                // The run stats line is kept out of the saved originals; it is only prefixed
                // below.
                if (text != null && !ReferenceEquals(text, hud.EndOfRunStatsText))
                    OriginalFiredTexts[text] = text.text;
            }

            if (!FiringIsOutOfLives) return;

            int replaced = 0;
            foreach (var text in texts)
            {
                if (text == null || ReferenceEquals(text, hud.EndOfRunStatsText)) continue;
                if (string.IsNullOrEmpty(text.text)) continue;
                // Only lines that contain "quota", in any case, are replaced.
                if (text.text.IndexOf("quota", StringComparison.OrdinalIgnoreCase) < 0) continue;
                text.text = "Out of team lives.";
                replaced++;
            }

            // No quota wording found: put the reason on the run stats line instead, which is part of the same screen.
            if (replaced == 0 && hud.EndOfRunStatsText != null)
            {
                string current = hud.EndOfRunStatsText.text ?? "";
                // The prefix check stops a second showing from adding the reason twice.
                if (!current.StartsWith(OutOfLivesText))
                    hud.EndOfRunStatsText.text = OutOfLivesText + "\n" + current;
                Safe.WarnOnce("Hud.NoQuotaLine", "Firing screen has no quota line to replace; put the reason above the run stats instead");
            }
        }

        internal static void OnFiredScreenHidden()
        {
            foreach (var pair in OriginalFiredTexts)
            {
                if (pair.Key != null) pair.Key.text = pair.Value;
            }
            OriginalFiredTexts.Clear();
            // Cleared here so a later firing screen without an out-of-lives report keeps the stock
            // wording.
            FiringIsOutOfLives = false;
        }

        private static readonly Dictionary<TMP_Text, string> OriginalFiredTexts = new Dictionary<TMP_Text, string>();
    }
}
