/*
 * Plays the plug-in's host and no more: sets the config folder, sets up the game, loads the
 * plug-in as BepInEx does (a GameObject with TomeOfFoodsMod added, so Awake runs), then loads the
 * world. Run takes one command line (see README.md) and runs frames with its input: each sets
 * Input and runs the engine's frame. Screen prints what is shown as text, in place of a renderer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TomeOfFoods.Example
{
    /// <summary>
    /// Holds one World and the plug-in's component, and turns each command line into frames: every
    /// Frame call sets Input for that frame, then runs one engine frame, so UI commands move the
    /// mouse first and then run a frame.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Strips rich-text tags before a shown text is compared, so a label drawn as
        /// "&lt;b&gt;Honey&lt;/b&gt;" matches the command "click Honey".
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>");
        /// <summary>
        /// The object carrying the plug-in component. It stays null until LoadPlugin, and Quit
        /// destroys it.
        /// </summary>
        private GameObject _loader;

        /// <summary>
        /// Instances come only from Start, which runs the setup steps in their required order.
        /// </summary>
        private Host()
        {
        }

        public World World { get; } = new World();

        /// <summary>
        /// Set by LoadPlugin. Set reads its Config to find settings.
        /// </summary>
        public TomeOfFoodsMod Plugin { get; private set; }

        public static Host Start(string configPath)
        {
            // Set before the plug-in is added, so the plug-in's configuration is made under this
            // folder.
            Paths.ConfigPath = configPath;
            Host host = new Host();
            // The database, canvas and singletons exist before the plug-in wakes. The world is
            // loaded only after it, as the game loads it after its mods.
            host.World.SetUpGame();
            host.LoadPlugin();
            host.World.Load();
            return host;
        }

        public void LoadPlugin()
        {
            _loader = new GameObject("BepInEx_Manager");
            // The new object is active, so adding the component runs its Awake here.
            Plugin = _loader.AddComponent<TomeOfFoodsMod>();
        }

        /// <summary>Leaves the world and unloads the plug-in.</summary>
        public void Quit()
        {
            // The world is left while the plug-in component still exists.
            World.Leave();
            UnityEngine.Object.Destroy(_loader);
        }

        /// <summary>Everything the host made goes, so that the next start begins afresh.</summary>
        public void Dispose()
        {
            Quit();
            // FindObjectsOfTypeAll also finds inactive objects, so the registry prefabs, which
            // Leave does not remove, are destroyed too. Destroying a root takes its children with
            // it.
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.transform.parent == null) UnityEngine.Object.Destroy(go);
        }

        /// <summary>One frame with the given keys held, mouse button going down (-1: none) and wheel turn.</summary>
        public void Frame(IEnumerable<KeyCode> keys = null, int button = -1, float wheel = 0f)
        {
            // Null keys become an empty set, so the frame holds no keys. A button of -1 presses
            // none.
            Input.SetFrame(keys ?? Enumerable.Empty<KeyCode>(), button);
            // Every Frame call sets the wheel, so a scroll lasts exactly one frame and the next
            // frame reads 0.
            Input.mouseScrollDelta = new Vector2(0f, wheel);
            EngineLoop.Frame();
        }

        /// <summary>Runs one command line. False once the line was quit.</summary>
        public bool Run(string line)
        {
            // Splits at the first space only. Example: "click Raw Meat 2" gives "click" and "Raw
            // Meat 2".
            string[] parts = line.Trim().Split(' ', 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "frame":
                    // "frame" alone runs one frame and "frame 5" runs five. A count of 0 or less
                    // runs none, and a word that is not a number throws out of Run.
                    for (int i = rest.Length > 0 ? int.Parse(rest, CultureInfo.InvariantCulture) : 1; i > 0; i--) Frame();
                    break;
                case "key":
                    // Key names are read case-insensitively and joined by "+". All of them are
                    // held together for a single frame.
                    Frame(rest.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray());
                    break;
                case "click":
                case "rclick":
                case "hover":
                    // The command word is passed on, and Point uses it to choose the button.
                    Point(parts[0], rest);
                    break;
                case "drag":
                    Drag(rest);
                    break;
                case "scroll":
                    Frame(wheel: float.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "console":
                    // global:: selects the game's Console class rather than System.Console, which
                    // the output lines use.
                    global::Console.instance.TryRunCommand(rest);
                    break;
                case "set":
                    Set(rest);
                    break;
                case "focus":
                    // Any word other than "chat" clears the focus.
                    Chat.instance.m_focused = rest == "chat";
                    break;
                case "players":
                    // Ignored when no ZNet exists, that is before Load or after Leave.
                    if (ZNet.instance != null) ZNet.instance.m_otherPlayers = int.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "show":
                    // Only the word "colours" adds each text's colour. Any other word prints plain
                    // text.
                    System.Console.Write(Screen(rest == "colours"));
                    break;
                case "quit":
                    Quit();
                    // False tells Program to stop reading input.
                    return false;
                default:
                    // An unknown command is reported, and Run still returns true, so reading goes
                    // on.
                    System.Console.WriteLine("unknown command: " + parts[0]);
                    break;
            }
            return true;
        }

        private void Point(string how, string rest)
        {
            string[] words = rest.Split(' ');
            int n = 1;
            // A trailing number picks the nth match, and only when there is more than one word.
            // Example: "click Honey 2" seeks the second text reading "Honey", while "click 3"
            // seeks a text reading "3".
            if (words.Length > 1 && int.TryParse(words[words.Length - 1], out int index)) { n = index; rest = string.Join(" ", words.Take(words.Length - 1)); }
            // Matches are ordered top to bottom by rounded y, so texts on the same row tie, then
            // left to right. When no text matches, the first shown object with that name is used
            // instead, and the index is ignored. An index of 0 or less skips nothing.
            GameObject target = ShownTexts().Where(t => Tags.Replace(t.text, "") == rest)
                .Select(t => (go: t.gameObject, at: t.rectTransform.ScreenRect().center))
                .OrderByDescending(t => Mathf.Round(t.at.y)).ThenBy(t => t.at.x)
                .Skip(n - 1).Select(t => t.go).FirstOrDefault() ?? Shown(World.Canvas, rest);
            if (target == null) { System.Console.WriteLine("nothing shown reads or is named \"" + rest + "\""); return; }
            // The pointer is placed before the frame, so the button goes down over the target.
            MoveTo(target);
            // A hover runs a frame with no button down.
            Frame(button: how == "click" ? 0 : how == "rclick" ? 1 : -1);
            // Read after the frame, so the tip reflects the hover.
            if (how == "hover") System.Console.WriteLine("tip: " + Indent(TipText()));
        }

        /// <summary>
        /// Expects "drag Name dx dy". The name is an object name, not a shown text.
        /// </summary>
        private void Drag(string rest)
        {
            string[] words = rest.Split(' ');
            GameObject target = Shown(World.Canvas, words[0]);
            if (target == null) { System.Console.WriteLine("nothing shown is named " + words[0]); return; }
            MoveTo(target);
            EventSystem.current.Drag(target, new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture)));
            // One frame runs after the drag, so its effect shows in the next Screen.
            Frame();
        }

        private void Set(string rest)
        {
            // Expects "set Section/Key=value".
            int eq = rest.IndexOf('=');
            // With no "=" (eq is -1), Math.Max gives 0, so the path is empty and the entry below
            // is null. The split keeps any further "/" inside the key.
            string[] path = rest.Substring(0, Math.Max(0, eq)).Trim().Split('/', 2);
            // An "=" at position 0 also gives null, so the setting is reported as missing.
            ConfigEntryBase entry = eq > 0 && path.Length == 2 ? Plugin.Config[path[0].Trim(), path[1].Trim()] : null;
            if (entry == null) { System.Console.WriteLine("no setting " + rest); return; }
            // Everything after the first "=" is passed untrimmed, and the entry parses it as its
            // own type.
            entry.SetSerializedValue(rest.Substring(eq + 1));
        }

        private static void MoveTo(GameObject go)
        {
            // The cast assumes a RectTransform, which every object made with World's Child has.
            Input.mousePosition = ((RectTransform)go.transform).ScreenRect().center;
        }

        // ----- the screen as text -------------------------------------------------------------

        /// <summary>Every text shown, in the order drawn. Commands count them from the top of the screen down, then left to right.</summary>
        public IEnumerable<TMP_Text> ShownTexts() => World.Canvas.GetComponentsInChildren<TMP_Text>();

        /// <summary>The first shown object of that name under root, or null.</summary>
        public static GameObject Shown(GameObject root, string name)
        {
            // The search stops at an inactive object, so nothing beneath a hidden parent is ever
            // found.
            if (root == null || !root.activeInHierarchy) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                // Depth-first: a match deep inside an earlier child wins over a direct child that
                // comes later.
                GameObject found = Shown(root.transform.GetChild(i).gameObject, name);
                if (found != null) return found;
            }
            return null;
        }

        public string TipText()
        {
            GameObject tip = Shown(World.Canvas, "TomeOfFoods_Tip");
            // "(none)" when no tip is shown.
            return tip != null ? tip.GetComponentInChildren<TMP_Text>().text : "(none)";
        }

        public string Screen(bool colours = false)
        {
            StringBuilder sb = new StringBuilder();
            // With colours on, each text is followed by its colour.
            string Text(TMP_Text t) => colours ? t.text + " " + t.color : t.text;
            // Joins every active text under an object with " | ".
            string Texts(GameObject go) => string.Join(" | ", go.GetComponentsInChildren<TMP_Text>().Select(Text));

            GameObject panel = Shown(World.Canvas, "TomeOfFoods_Panel");
            // A closed tome gives this one line, then only the tip and game lines follow.
            if (panel == null) sb.Append("tome: closed\n");
            else
            {
                RectTransform rt = (RectTransform)panel.transform;
                // Example: a size of (500, 300) at (-40, 12) prints "500x300 at -40,12".
                sb.Append("tome: open, ").Append(UiSize(rt.sizeDelta)).Append(" at ").Append(UiSize(rt.anchoredPosition, ",")).Append('\n');
                // Chips that share an exact anchored y form one line, and higher lines print
                // first. Within a line, chips keep their child order.
                foreach (IGrouping<float, GameObject> line in panel.GetComponentsInChildren<RectTransform>().Select(t => t.gameObject)
                             .Where(g => g.name == "Chip").GroupBy(g => ((RectTransform)g.transform).anchoredPosition.y).OrderByDescending(g => g.Key))
                    sb.Append("chips: ").Append(string.Join(" | ", line.Select(Texts))).Append('\n');
                sb.Append("count: ").Append(Texts(Shown(panel, "Count"))).Append('\n');
                sb.Append("header: ").Append(Texts(Shown(panel, "Headers"))).Append('\n');
                GameObject list = Shown(panel, "Content");
                // Rows are the direct children of Content, printed in child order.
                for (int i = 0; i < list.transform.childCount; i++)
                {
                    GameObject row = list.transform.GetChild(i).gameObject;
                    // activeSelf is checked, so a disabled row is skipped even while its parent
                    // shows.
                    if (!row.activeSelf) continue;
                    Image icon = Shown(row, "Icon")?.GetComponent<Image>();
                    // The bracketed name is the icon sprite's name, which World sets to the item's
                    // prefab name, as in "[Honey] ".
                    sb.Append("row: ").Append(icon != null && icon.enabled && icon.sprite != null ? "[" + icon.sprite.name + "] " : "").Append(Texts(row)).Append('\n');
                }
                GameObject empty = Shown(panel, "Empty");
                if (empty != null) sb.Append("empty: ").Append(Texts(empty)).Append('\n');
                GameObject pause = Shown(panel, "PauseToggle");
                // Reads the colour of the toggle's first child and whether its third child is
                // active. This depends on that child order.
                sb.Append("pause button: ").Append(pause.transform.GetChild(0).GetComponent<Image>().color)
                  .Append(pause.transform.GetChild(2).gameObject.activeSelf ? " slashed" : "").Append('\n');
                // Each menu is printed only while it is shown.
                foreach (string menu in new[] { "TomeOfFoods_Columns", "TomeOfFoods_Flag", "TomeOfFoods_Gear" })
                {
                    GameObject shown = Shown(panel, menu);
                    if (shown != null) sb.Append("menu: ").Append(Texts(shown)).Append('\n');
                }
            }
            // The tip line is printed whether or not the tome is open.
            if (Shown(World.Canvas, "TomeOfFoods_Tip") != null) sb.Append("tip: ").Append(Indent(TipText())).Append('\n');

            // With no local player, controls is null and the line reads "controls taken".
            PlayerController controls = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<PlayerController>() : null;
            sb.Append("game: cursor ").Append(ZCursor.LockState == CursorLockMode.None ? "free" : "locked")
              .Append(Game.IsPaused() ? ", paused" : ", running")
              .Append(Menu.IsActive() ? ", menu open" : ", menu closed")
              .Append(controls != null && controls.m_blocked ? ", controls blocked" : ", controls taken")
              .Append(", wheel ").Append(GameCamera.instance.m_wheel.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        private static string UiSize(Vector2 v, string between = "x")
        {
            // "0.#" keeps at most one decimal and drops a trailing ".0". Example: (500, 212.5)
            // gives "500x212.5".
            return v.x.ToString("0.#", CultureInfo.InvariantCulture) + between + v.y.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Five spaces line up continuation lines under the text that follows "tip: ", which is
        /// five characters long.
        /// </summary>
        private static string Indent(string text) => text.Replace("\n", "\n     ");
    }
}
