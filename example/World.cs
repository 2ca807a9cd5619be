// The host's part: the game's world with GroupBoard loaded as BepInEx loads it, the frame loop,
// and the player's actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GroupBoard.Example
{
    /// <summary>
    /// Each action follows one path: Do parses the line, Act runs it, and ten frames follow. Frame
    /// is the only place new HUD messages are picked up. Say writes every line out and, while Do
    /// runs, also collects it for Do's return value.
    /// </summary>
    public sealed class World : IDisposable, ILogListener
    {
        private readonly Action<string> _write;
        /// <summary>
        /// This is non-null only while Do runs, so lines logged or shown between actions are
        /// written out but not collected.
        /// </summary>
        private StringBuilder _said;
        public readonly Player Player;
        public readonly List<Sign> Signs = new List<Sign>();
        private readonly BaseUnityPlugin _plugin;
        /// <summary>
        /// Holds each HUD message seen so far, with the Time.time at which it appeared. Its count
        /// is also the index of the next unread entry in MessageHud.instance.m_shown.
        /// </summary>
        private readonly List<(float time, string text)> _hud = new List<(float, string)>();
        /// <summary>
        /// Holds the ward placed by the ward action, or null; the ward action adds no second ward
        /// while this holds one.
        /// </summary>
        private PrivateArea _ward;

        public World(string folder, Action<string> write)
        {
            _write = write;
            StandIns.Reset();
            // This must be set before the plug-in is added below, because BaseUnityPlugin's
            // constructor builds its config file path from the game root.
            Paths.GameRootPath = folder;
            // The disk listener empties LogOutput.log when it is created, so each World starts a
            // fresh log under its folder.
            BepInEx.Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(folder, "BepInEx", "LogOutput.log")));
            // The World listens too, so every line the plug-in logs goes through Say.
            BepInEx.Logging.Logger.Listeners.Add(this);

            // ZNet's Awake sets ZNet.instance, which GetUID reads for the owner of every new
            // object's data and which the peer action uses.
            new GameObject("_NetworkManager").AddComponent<ZNet>();
            MessageHud.instance = new MessageHud();
            Localization.instance = new Localization();
            TextInput.instance = new TextInput();
            ObjectDB.instance = new ObjectDB();
            // Prefab leaves each item inactive, as a template, and ObjectDB finds it by its
            // GameObject name, which the hammer action also prints.
            foreach (string item in new[] { "Wood", "Coal", "Stone", "FineWood" })
                ObjectDB.instance.m_items.Add(Prefab(item, typeof(ItemDrop)));
            // The game's sign: its text on a widget 260 by 120 across the front.
            GameObject sign = Prefab("sign", typeof(ZNetView), typeof(Sign), typeof(TextMeshProUGUI), typeof(WearNTear), typeof(Piece));
            ((RectTransform)sign.transform).rect = new Rect(-130, -60, 260, 120);
            // Sign.UpdateText writes to m_textWidget, so the widget is linked on the prefab and
            // every copy made from it carries the link.
            sign.GetComponent<Sign>().m_textWidget = sign.GetComponent<TextMeshProUGUI>();
            sign.GetComponent<Piece>().m_name = "Sign";
            ZNetScene.instance = new ZNetScene();
            ZNetScene.instance.m_prefabs.Add(sign);
            Player = new GameObject("Player").AddComponent<Player>();
            // Alice is the local player: Interact receives her, Target measures from her position
            // and walk moves her.
            Player.m_name = "Alice";
            Player.m_localPlayer = Player;

            // As BepInEx loads a plug-in: its [BepInPlugin] class on a new GameObject, then the
            // game starts and Jotunn's events follow.
            Type type = typeof(GroupBoardPlugin).Assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // The plug-in's constructor runs here, binding its ConfigFile and log source before
            // the Jotunn events below.
            _plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
            PrefabManager.VanillaPrefabsAvailable();
            PieceManager.RegisterPieces();
            // A first frame runs before any action, so the first Do does not also carry the
            // start-up's frame.
            Frame();
        }

        /// <summary>
        /// Makes an inactive template with the given components; the build action copies it into a
        /// live object with Object.Instantiate.
        /// </summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Calls the same reset the constructor starts with, so worlds created one after another in
        /// one process each begin from it.
        /// </summary>
        public void Dispose() { StandIns.Reset(); }

        /// <summary>
        /// Every log line goes through Say, so it is both written out and, during Do, collected.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e) { Say(e.ToString()); }

        private void Say(string text)
        {
            _write(text);
            _said?.AppendLine(text);
        }

        /// <summary>
        /// Advances one frame, then says only the HUD messages added since the last call. For
        /// example, with 2 recorded and 3 shown, only m_shown[2] is said and recorded.
        /// </summary>
        public void Frame()
        {
            Engine.Frame();
            for (int i = _hud.Count; i < MessageHud.instance.m_shown.Count; i++)
            {
                _hud.Add((Time.time, MessageHud.instance.m_shown[i]));
                Say("HUD: " + MessageHud.instance.m_shown[i]);
            }
        }

        /// <summary>The sign in front of the player: the nearest within reach, the newest of equals.</summary>
        public Sign Target => Signs.AsEnumerable().Reverse().Where(s => s.GetComponent<ZNetView>().IsValid())
            .Select(s => (s, d: Vector3.Distance(s.transform.position, Player.transform.position)))
            .Where(x => x.d <= 3f).OrderBy(x => x.d).Select(x => x.s).FirstOrDefault();

        /// <summary>One player action; half a second passes after it. Returns all that it showed.</summary>
        public string Do(string line)
        {
            // Say appends to this until it is set back to null at the end.
            _said = new StringBuilder();
            // The line splits at the first space only: "build sign Hi there" gives the verb
            // "build" and the rest "sign Hi there".
            string[] w = line.TrimStart().TrimEnd('\r', '\n').Split(new[] { ' ' }, 2);
            string rest = w.Length > 1 ? w[1] : "";
            // The first drawn row is taken as the window's title; comparing it before and after
            // the action tells whether a window opened, closed or changed.
            string title = Engine.Drawn.FirstOrDefault();
            // A failing action is reported as "Can't: " plus its message instead of being thrown,
            // and the frames below still run.
            try { Act(w[0], rest); }
            catch (Exception e) { Say("Can't: " + e.Message); }
            // Ten frames pass after every action, failed ones included, so messages queued for the
            // next frame are delivered before the result is read.
            for (int i = 0; i < 10; i++) Frame();
            string now = Engine.Drawn.FirstOrDefault();
            if (now != title) Say(now == null ? "The window closes." : "The window opens: " + now);
            string said = _said.ToString();
            _said = null;
            return said;
        }

        private void Act(string verb, string typed)
        {
            // The target is taken before the action runs, so a sign that build places can be aimed
            // at only by later actions.
            Sign target = Target;
            string rest = typed.Trim();
            switch (verb)
            {
                case "hammer":
                    foreach (var category in PieceManager.Instance.GetPieceTable(PieceTables.Hammer))
                    {
                        Say(category.Key + ":");
                        foreach (var p in category.Value)
                            Say("  " + p.Piece.m_name + " (" + p.Config.CraftingStation + "): "
                                + string.Join(", ", p.Piece.m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount))
                                + (p.Piece.m_icon == null ? ", no icon" : $", icon {p.Piece.m_icon.texture.width}x{p.Piece.m_icon.texture.height}"));
                    }
                    break;
                case "build":
                    // Because rest is trimmed, "board" must match exactly. Any rest starting with
                    // "sign" builds the game's sign, and Substring(4) drops that word, so "sign
                    // Hi" writes "Hi".
                    bool board = rest == "board";
                    if (!board && !rest.StartsWith("sign")) throw new ArgumentException("build board, or build sign <text>");
                    // The board is found by its piece name across all hammer categories; First
                    // throws if none is named "Group board", and Do reports that.
                    GameObject prefab = board
                        ? PieceManager.Instance.GetPieceTable(PieceTables.Hammer).Values.SelectMany(l => l)
                            .First(p => p.Piece.m_name == "Group board").PiecePrefab
                        : ZNetScene.instance.GetPrefab("sign");
                    // The piece is placed 2 units along +z; walk moves the player along -z. After
                    // "walk 1" the sign is 3 away and still the target, while after "walk 2" it is
                    // 4 away and out of reach.
                    GameObject placed = Object.Instantiate(prefab, Player.transform.position + Vector3.forward * 2f, Quaternion.identity);
                    Signs.Add(placed.GetComponent<Sign>());
                    if (!board) placed.GetComponent<Sign>().SetText(rest.Substring(4).Trim());
                    Say("You build a " + placed.GetComponent<Piece>().m_name + ".");
                    break;
                case "look":
                    Say(target == null ? "Nothing in front of you." : Plain(target.GetHoverText()));
                    break;
                case "use":
                case "rename":
                    Need(target).Interact(Player, false, verb == "rename");
                    // If nothing opened the text input, for example because a ward blocked access,
                    // the action ends here. rename passes alt as true.
                    if (TextInput.instance.m_sign == null) break;
                    Say("The game's text input opens" + (rest.Length > 0 ? "; you write \"" + rest + "\" and press Enter." : "; you press Esc."));
                    // Given text is submitted as if Enter were pressed; with no text, null closes
                    // the box as Esc does and the sign keeps its text.
                    TextInput.instance.Close(rest.Length > 0 ? rest : null);
                    break;
                case "type":
                    // typed is not trimmed, so spaces after the first separating one are sent as
                    // characters too: "type  a" sends a space and then "a".
                    foreach (char c in typed) Engine.Input.Add(Event.Char(c));
                    break;
                case "key":
                    // Key names are parsed ignoring case, so "key escape" gives KeyCode.Escape; an
                    // unknown name throws and is reported as "Can't".
                    Engine.Input.Add(Event.Key((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)));
                    break;
                case "click":
                    // A trailing number after whitespace is split off as the second argument,
                    // default 1: "click OK 3" gives "OK" and 3, while "click OK" gives "OK" and 1.
                    Match m = Regex.Match(rest, @"^(.+?)(?:\s+(\d+))?$");
                    Engine.Input.Add(Event.Click(m.Groups[1].Value, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1));
                    break;
                case "tick":
                    Engine.Input.Add(Event.Click("", int.Parse(rest)));
                    break;
                case "slide":
                    // The invariant culture makes '.' the decimal point whatever the machine's
                    // settings are.
                    Engine.Input.Add(Event.Slide(float.Parse(rest, CultureInfo.InvariantCulture)));
                    break;
                case "screen":
                    foreach (string row in Engine.Drawn) Say(row);
                    if (Engine.Drawn.Count == 0) Say("(no window)");
                    // Only HUD messages less than four seconds old by Time.time are repeated.
                    foreach (var h in _hud.Where(h => Time.time - h.time < 4f)) Say("HUD: " + h.text);
                    Say("Text input visible: " + (TextInput.IsVisible() ? "yes" : "no"));
                    break;
                case "face":
                    TextMeshProUGUI face = Need(target).m_textWidget;
                    // The face is shown as the player reads it, with tags removed, followed by the
                    // x scale and the size the colliders were last set up for.
                    foreach (string l in Plain(face.text).Split('\n')) Say("  | " + l);
                    Say(string.Format(CultureInfo.InvariantCulture, "font size {0:0.0}, scale {1:0.0}, colliders {2:0.0}",
                        face.fontSize, target.transform.localScale.x, target.GetComponent<WearNTear>().m_colliderSize.x));
                    break;
                case "walk":
                    Player.transform.position = Player.transform.position - Vector3.forward * float.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "wait":
                    // Frames run until 0.05 or less remains. For example, "wait 1" with a frame
                    // time of 0.1 runs 10 frames.
                    for (float t = float.Parse(rest, CultureInfo.InvariantCulture); t > 0.05f; t -= Engine.FrameTime) Frame();
                    break;
                case "set":
                    // The form is "Section/Key=Value": the section runs to the first slash, the
                    // key to the first '=', and the rest is the value. An unknown pair throws from
                    // the config indexer.
                    Match s = Regex.Match(rest, @"^([^/]+)/([^=]+)=(.*)$");
                    var entry = _plugin.Config[s.Groups[1].Value.Trim(), s.Groups[2].Value.Trim()];
                    entry.SetSerializedValue(s.Groups[3].Value);
                    // Echoes the value as stored, after any clamping by the entry's acceptable
                    // range.
                    Say(entry.Definition.Section + "/" + entry.Definition.Key + " = " + entry.GetSerializedValue());
                    break;
                case "peer":
                    string[] p2 = rest.Split(' ');
                    // "peer 5 joins" lets messages addressed to game 5 be delivered; "peer 5 owns"
                    // makes game 5 the owner of the sign in front, so messages sent to the owner
                    // go there.
                    long id = long.Parse(p2[0]);
                    if (p2[1] == "joins") ZNet.instance.m_peers.Add(id);
                    else if (p2[1] == "leaves") ZNet.instance.m_peers.Remove(id);
                    else if (p2[1] == "owns") Need(target).GetComponent<ZNetView>().GetZDO().SetOwner(id);
                    break;
                case "ward":
                    // off removes the ward first. on adds a ward only when none is placed, at the
                    // sign in front, so everything within its radius refuses writes.
                    if (rest == "off" && _ward != null) { Object.Destroy(_ward.gameObject); _ward = null; }
                    if (rest != "on" || _ward != null) break;
                    _ward = new GameObject("ward").AddComponent<PrivateArea>();
                    _ward.transform.position = Need(target).transform.position;
                    break;
                default:
                    throw new ArgumentException("no such action: " + verb);
            }
        }

        /// <summary>
        /// Actions that need a sign fail with this message when none is within reach.
        /// </summary>
        private static Sign Need(Sign target) => target ?? throw new InvalidOperationException("nothing in front of you");

        /// <summary>As the player reads it: rich-text tags aside.</summary>
        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");
    }
}
