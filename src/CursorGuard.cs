using UnityEngine;

namespace QuestTracker
{
    /// <summary>
    /// While the quest panel (or the picker) is open we hold the cursor free and visible so it is usable,
    /// then hand control back to the game the instant it closes.
    ///
    ///   In a run    -> the cursor is locked and hidden again, as gameplay expects.
    ///   Otherwise   -> we restore the game's own state, so menu buttons stay clickable.
    /// </summary>
    internal static class CursorGuard
    {
        /// <summary>
        /// _held makes repeated Hold calls keep the state saved by the first one, so Release
        /// restores the game's own state rather than the freed cursor.
        /// </summary>
        private static bool _held;
        private static CursorLockMode _lock;
        private static bool _visible;

        public static void Hold()
        {
            if (!_held)
            {
                _lock    = Cursor.lockState;
                _visible = Cursor.visible;
                _held    = true;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible   = true;
        }

        public static void Release()
        {
            if (!_held) return;
            _held = false;

            // A zero timeScale counts as paused, so the saved state is restored even in a run.
            if (Tracker.InRun && Time.timeScale > 0f)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible   = false;
            }
            else
            {
                Cursor.lockState = _lock;
                Cursor.visible   = _visible;
            }
        }
    }
}
