/*
 * Stand-in for the game's input and interface classes, in the global namespace: ZInput (reading
 * the engine's Input), ZCursor, GameCamera and PlayerController (whose LateUpdate makes the game's
 * own per-frame calls: the cursor capture, the wheel the camera reads, whether the player's
 * controls are blocked as for an open inventory), Menu (Escape opens it when nothing else has the
 * keyboard, and closes it), Terminal with its console commands, Console, Chat, Minimap, Hud with
 * its build menu, TextInput with its prompt panel, and MessageHud, which prints its messages. The
 * methods the plug-in patches are NoInlining so the patches take hold.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;

    public static bool Visible { get; private set; }

    public static void Show() => Visible = true;

    public static void Hide() => Visible = false;
}

/// <summary>Whether something of the game's own has the keyboard: the menu, the console, the prompt or the chat line.</summary>
internal static class GameFocus
{
    internal static bool Taken() => Menu.IsActive() || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    /// <summary>The wheel as the camera read it this frame.</summary>
    public float m_wheel;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        UpdateMouseCapture();
        m_wheel = ZInput.GetMouseScrollWheel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = GameFocus.Taken();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }
}

public class PlayerController : MonoBehaviour
{
    /// <summary>Whether the player's controls were blocked this frame.</summary>
    public bool m_blocked;

    private void LateUpdate() => m_blocked = InInventoryEtc();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InInventoryEtc() => GameFocus.Taken();
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsActive() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;

    private void LateUpdate()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) Hide();
        else if (!GameFocus.Taken()) Show();
    }
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    /// <summary>A command typed into the console; making one registers it.</summary>
    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public void AddString(string text) => System.Console.WriteLine("console: " + text);

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0], out ConsoleCommand command)) { AddString("Unknown command " + words[0]); return; }
        command.RunAction(new ConsoleEventArgs { Context = this });
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    /// <summary>A map label is being typed.</summary>
    public bool m_inTextInput;

    private void Awake() => instance = this;

    public static bool InTextInput() => instance != null && instance.m_inTextInput;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildHud m_buildUi = new BuildHud();

    private void Awake() => instance = this;
}

/// <summary>The build menu, with its search box.</summary>
public class BuildHud
{
    public bool SearchFieldFocused { get; set; }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    /// <summary>The prompt panel, shown while the game asks for a text.</summary>
    public GameObject m_panel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeInHierarchy;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        Center,
    }

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool stack = false, bool replace = false)
    {
        System.Console.WriteLine("message: " + text);
    }
}
