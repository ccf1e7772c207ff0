using System.Collections.Generic;
using Rewired;
using UnityEngine.EventSystems;

namespace QuestTracker
{
    /// <summary>
    /// Stops mouse AND keyboard input reaching the game while a quest panel is open.
    /// Rewired players that were playing are paused, and the current UI event system (if any) is disabled;
    /// both are restored to their previous state when blocking ends.
    /// </summary>
    internal static class InputBlocker
    {
        /// <summary>
        /// Only the players paused by Block are kept here, so Unblock never resumes a player the
        /// game had already stopped.
        /// </summary>
        private readonly static List<Player> PausedPlayers = new();

        private static EventSystem _eventSystem;
        private static bool _eventSystemWasEnabled;

        public static bool Blocking { get; private set; }


        public static void Update(bool block)
        {
            // Repeated calls with the same value do nothing, so players are never paused twice and
            // the saved event-system state is not overwritten.
            if (block == Blocking) return;
            Blocking = block;
            if (block) Block();
            else       Unblock();
        }


        private static void Block()
        {
            // Only players that are currently playing are paused and remembered; Unblock restores exactly them.
            try
            {
                if (ReInput.isReady)
                {
                    ReInput.PlayerHelper allPlayers = ReInput.players;
                    for (int i = 0; i < allPlayers.playerCount; i++)
                    {
                        Player player = allPlayers.GetPlayer(i);
                        if (player == null || !player.isPlaying) continue;

                        player.isPlaying = false;
                        PausedPlayers.Add(player);
                    }
                }
            }
            catch (System.Exception e) { Plugin.Logger.LogDebug($"Input block (Rewired): {e.Message}"); }

            try
            {
                _eventSystem = EventSystem.current;
                if (_eventSystem != null)
                {
                    // The previous enabled flag is kept so that Unblock restores it rather than
                    // forcing the system on.
                    _eventSystemWasEnabled = _eventSystem.enabled;
                    _eventSystem.enabled   = false;
                }
            }
            catch (System.Exception e) { Plugin.Logger.LogDebug($"Input block (UI): {e.Message}"); }
        }


        private static void Unblock()
        {
            // Restore from our own record of what we paused.
            foreach (Player player in PausedPlayers)
            {
                // A failure on one player must not stop the rest from resuming.
                try { player.isPlaying = true; }
                catch { }
            }
            PausedPlayers.Clear();

            try
            {
                // The Unity object may have been destroyed since Block, for example by a scene
                // change, so WasCollected is checked before it is touched.
                if (_eventSystem != null && !_eventSystem.WasCollected)
                    _eventSystem.enabled = _eventSystemWasEnabled;
            }
            catch { }
            _eventSystem = null;
        }
    }
}
