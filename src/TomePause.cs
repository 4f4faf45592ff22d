/*
 * Pauses the game while the tome is open and the pause setting is on, and unpauses it when either
 * stops being true. Refresh is called when the tome opens or closes and repeatedly while it is
 * open. It compares the wanted state with what this class holds and puts the pause back if
 * something else removed it. Release drops a held pause no matter what the settings say.
 */
namespace TomeOfFoods
{
    // Holds the world still while the tome is open.
    internal static class TomePause
    {
        /// <summary>
        /// Whether this class itself asked for the current pause, so it never undoes a pause it did
        /// not make.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// Whether the game was paused at the last Refresh. It lets a pause that was removed be
        /// told apart from one that never took effect.
        /// </summary>
        private static bool _wasPaused;

        internal static bool Holding { get { return _holding; } }

        internal static bool Paused
        {
            get { return ZNet.instance != null && Game.IsPaused(); }
        }

        // Called as the tome opens and closes, and while it is open.
        internal static void Refresh()
        {
            bool want = TomeOfFoodsMod.PauseWhileOpen != null && TomeOfFoodsMod.PauseWhileOpen.Value
                        && FoodPanel.IsOpen && Player.m_localPlayer != null && ZNet.instance != null;
            // On a change, pause or unpause and record the result. Re-pausing waits until a later
            // call.
            if (want != _holding)
            {
                _holding = want;
                if (want) Game.Pause(); else Game.Unpause();
                _wasPaused = Paused;
                return;
            }
            if (!_holding) { _wasPaused = false; return; }
            bool now = Paused;
            // Something else took the pause off while the tome was open: put it back.
            if (_wasPaused && !now) { Game.Pause(); now = Paused; }
            _wasPaused = now;
        }

        internal static void Release()
        {
            // Does nothing unless this class holds the pause, so a pause made elsewhere is left
            // alone.
            if (!_holding) return;
            _holding = false;
            _wasPaused = false;
            Game.Unpause();
        }
    }
}
