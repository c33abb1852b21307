/*
 * Wraps three LethalNetworkAPI channels: a synced lives count, a notice message and an
 * out-of-lives event. Init connects each one on its own, so one failure leaves the others usable.
 * When a channel is null, the senders fall back to the HUD on this machine only. Only the host
 * sends. Clients receive through OnNotice and OnOutOfLives, which pass the data to Hud. A notice
 * travels as one string: header, body and urgency flag joined by Sep.
 */
using System;
using LethalNetworkAPI;
using Unity.Netcode;
using UnityEngine;

namespace SimpleTeamLives
{
    // LNAPI wrapper. The host decides, publishes the count, and shows all centre-screen messages through server events;
    // the game's own RPCs are left untouched.
    internal static class Net
    {
        /// <summary>
        /// Joins the header, body and urgency flag into one message string; OnNotice splits on the
        /// same character.
        /// </summary>
        private const char Sep = '\x1f';

        internal static LNetworkVariable<int> Lives;
        internal static LNetworkMessage<string> Notice;
        internal static LNetworkEvent OutOfLives;

        internal static void Init()
        {
            Safe.Optional("Net.Init.Lives", () =>
            {
                // Starts at Rules.ValueUnknown, so the count reads as not loaded until the host
                // publishes.
                Lives = LNetworkVariable<int>.Connect("Lives", Rules.ValueUnknown);
            });
            Safe.Optional("Net.Init.Notice", () =>
            {
                Notice = LNetworkMessage<string>.Connect("Notice", null, OnNotice);
            });
            Safe.Optional("Net.Init.OutOfLives", () =>
            {
                OutOfLives = LNetworkEvent.Connect("OutOfLives", null, OnOutOfLives);
            });

            if (Lives == null || Notice == null || OutOfLives == null)
                Plugin.Log.LogWarning("Some networking failed to set up; other players may not see lives messages");
        }

        // True only on the machine deciding outcomes: the host, running as a network server.
        internal static bool IsHost
        {
            get
            {
                var manager = NetworkManager.Singleton;
                // IsListening rules out a manager that exists but has not started or has shut
                // down.
                return manager != null && manager.IsListening && manager.IsServer;
            }
        }

        internal static void PublishLives(int value)
        {
            if (Lives == null || !IsHost) return;
            Safe.Optional("Net.PublishLives", () => Lives.Value = value);
        }

        internal static void SendNotice(string header, string body, bool urgent = false)
        {
            if (!IsHost) return;
            // Without the message channel the host still sees the notice itself; no other player
            // receives it.
            if (Notice == null) { Hud.ShowLocal(header, body, urgent); return; }
            Safe.Optional("Net.SendNotice", () => Notice.SendClients(header + Sep + body + Sep + (urgent ? "1" : "0")));
        }

        internal static void SendOutOfLives()
        {
            if (!IsHost) return;
            if (OutOfLives == null) { Hud.OnOutOfLives(); return; }
            Safe.Optional("Net.SendOutOfLives", () => OutOfLives.InvokeClients());
        }

        private static void OnNotice(string packed)
        {
            Safe.Optional("Net.OnNotice", () =>
            {
                // Missing fields default to empty text and no warning, so a short or null message
                // still reaches the HUD.
                string[] parts = (packed ?? "").Split(Sep);
                string header = parts.Length > 0 ? parts[0] : "";
                string body = parts.Length > 1 ? parts[1] : "";
                bool warning = parts.Length > 2 && parts[2] == "1";
                Hud.ShowLocal(header, body, warning);
            });
        }

        private static void OnOutOfLives()
        {
            Safe.Optional("Net.OnOutOfLives", Hud.OnOutOfLives);
        }
    }
}
