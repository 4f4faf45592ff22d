/*
 * Reads the tome's keyboard shortcut and decides whether a key press may count as a command.
 * IsDown checks the main key and its modifiers for this frame. CanTakeInput rules out every place
 * where typing might be going on, so callers can require both before acting.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TomeOfFoods
{
    internal static class Keys
    {
        // The main key on a fresh press, while every modifier the shortcut asks for is down.
        // Modifier-free shortcuts are ignored while either Ctrl key is held.
        internal static bool IsDown(KeyboardShortcut shortcut)
        {
            // An unbound shortcut never fires.
            if (shortcut.MainKey == KeyCode.None) return false;
            // GetKeyDown is true only on the frame the key goes down, so holding the key does not
            // toggle the tome repeatedly.
            if (!ZInput.GetKeyDown(shortcut.MainKey)) return false;
            bool anyModifier = false;
            foreach (KeyCode m in shortcut.Modifiers)
            {
                anyModifier = true;
                if (!ZInput.GetKey(m)) return false;
            }
            // A bare shortcut such as F3 is refused while Ctrl is held, so Ctrl+F3 does not
            // trigger it. A shortcut defined as Ctrl+F3 still passes, because it has a modifier.
            if (!anyModifier && (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)))
                return false;
            return true;
        }

        // True when no text box, console, chat line, minimap label or build search has the
        // keyboard, so that the key is taken as a command rather than typed.
        internal static bool CanTakeInput()
        {
            // Each check is a separate place where keystrokes could be text. Any one of them being
            // active means the key press is not taken as a command.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsActive()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Minimap.instance != null && Minimap.InTextInput()) return false;
            if (BuildSearchFocused()) return false;
            if (UiKit.AnyFieldFocused()) return false;
            return true;
        }

        // The build menu's search box; any failure to ask it counts as not focused.
        private static bool BuildSearchFocused()
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_buildUi == null) return false;
            // Any exception from the build menu is treated as not focused, so a failing query
            // never blocks the key.
            try { return hud.m_buildUi.SearchFieldFocused; }
            catch { return false; }
        }
    }
}
