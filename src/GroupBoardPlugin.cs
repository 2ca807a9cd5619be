using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GroupBoard
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class GroupBoardPlugin : BaseUnityPlugin
    {
        public const string Guid = "sylero.GroupBoard";
        public const string Name = "GroupBoard";
        public const string Version = "1.1.1";

        /// <summary>
        /// Key of the ZDO string that holds the serialized task list.
        /// </summary>
        internal const string ZdoKey = "sylero_todo";

        /// <summary>A to-do marked sign: one whose text starts with "Todo" / "To-do" / "To do"
        /// (case-insensitive), then a colon or dash, then a title. The group-board piece is
        /// always a to-do board; with the "Todo signs" switch (host-wide) any other sign with
        /// that text works as one too.</summary>
        private static readonly Regex BoardRx = new Regex(
            @"^\s*to[\s\-]?do(?![a-z])\s*[:\-]?\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);

        // Sign.m_nview, resolved once.
        private static readonly AccessTools.FieldRef<Sign, ZNetView> SignNView = AccessTools.FieldRefAccess<Sign, ZNetView>("m_nview");

        /// <summary>
        /// Set in Awake; the static helpers and patches reach the open window through it.
        /// </summary>
        internal static GroupBoardPlugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> MaxTasks, MaxLength, HoverTasks;
        internal static ConfigEntry<float> Scale, TextSize, CloseDistance;
        internal static ConfigEntry<string> BoardRecipe;
        internal static ConfigEntry<bool> TodoSigns;

        internal const string PiecePrefab = "sylero_groupboard";
        private static GameObject s_boardPrefab; // the registered piece, so the recipe can be changed later

        private Sign _sign;
        private float _nextRefresh;
        private List<TaskItem> _tasks = new List<TaskItem>();
        private string _raw = "";
        private string _input = "";
        private string _editId;     // task being edited; its text box holds the draft
        private string _editText = "";
        private bool _focusInput, _focusEdit;
        private int _openedFrame;
        private Vector2 _scroll;
        private Rect _window = new Rect(80, 80, 620, 520);
        private GUIStyle _done, _open, _small;
        private Harmony _harmony;
        // Board size the player has just asked for, shown until the ZDO catches up.
        private int _shownSize = -1;
        private float _shownText = -1f;
        private float _shownUntil;

        /// <summary>Changes that have been sent but not answered with a result, by operation id.
        /// Each is watched and sent again, possibly to a new owner, until it is answered
        /// (after the last try this game takes the board over itself).</summary>
        private readonly Dictionary<string, Sent> _sent = new Dictionary<string, Sent>();
        private const float AnswerWait = 4f; // seconds before a change is sent again
        private const int MaxTries = 3;      // the last try makes this game the owner

        /// <summary>Whether a board window is open.</summary>
        internal static bool WindowOpen
        {
            get { return Instance != null && Instance._sign != null; }
        }

        /// <summary>A task on a board.</summary>
        internal sealed class TaskItem
        {
            public string Id, Author, DoneBy, Text;
            public bool Done;
        }

        /// <summary>A change sent to the board's owner, waiting for its answer.</summary>
        private sealed class Sent
        {
            public Sign Sign;
            public BoardOps.Op Op;
            public float Due;
            public int Tries;
            public float SentAt;
        }

        // ---------------- plugin ----------------

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Board settings the host decides; they are synced from the server to everyone.
            MaxTasks = Config.Bind("1 - Host", "Max tasks", 50,
                new ConfigDescription(Host("The most tasks one board can hold."),
                    new AcceptableValueRange<int>(5, 200), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Carry(Config, MaxTasks, "1 - Board", "Max tasks");
            MaxLength = Config.Bind("1 - Host", "Max task length", 120,
                new ConfigDescription(Host("Longest task text, in characters."),
                    new AcceptableValueRange<int>(20, 300), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Carry(Config, MaxLength, "1 - Board", "Max task length");
            BoardRecipe = Config.Bind("1 - Host", "Group board recipe", "Wood:6,Coal:1",
                new ConfigDescription(Host("Cost of the buildable Group board, as Item:Amount pairs separated by commas."),
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Carry(Config, BoardRecipe, "1 - Board", "Group board recipe");
            TodoSigns = Config.Bind("1 - Host", "Todo signs", true,
                new ConfigDescription(Host("A normal sign whose text starts with Todo works as a board too. " +
                    "Off: signs are just signs; only the Group board is a board."), null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Your own way to look at one: how far away the window closes on its own.
            CloseDistance = Config.Bind("2 - Window", "Close distance", 8f,
                new ConfigDescription(Mine("The board window closes when you walk further than this from the board, in metres."),
                    new AcceptableValueRange<float>(3f, 50f)));
            Carry(Config, CloseDistance, "1 - Board", "Close distance");
            Scale = Config.Bind("2 - Window", "Scale", 1.0f,
                new ConfigDescription(Mine("Size of the board window."),
                    new AcceptableValueRange<float>(0.6f, 2.5f)));
            Carry(Config, Scale, "2 - Look", "Scale");
            HoverTasks = Config.Bind("3 - Look", "Tasks shown on hover", 3,
                new ConfigDescription(Mine("How many open tasks to show when you look at the board."),
                    new AcceptableValueRange<int>(0, 10)));
            Carry(Config, HoverTasks, "1 - Board", "Tasks shown on hover");
            TextSize = Config.Bind("3 - Look", "Board text size", 1.3f,
                new ConfigDescription(Mine("Text size on a Group board with a long list, until someone changes it with " +
                    "the board's Text size slider (1.3 = 130% on the slider). After that, everyone sees the size set " +
                    "on the board. A short list grows to fill the board."),
                    new AcceptableValueRange<float>(BoardPiece.MinText, BoardPiece.MaxText)));
            Carry(Config, TextSize, "2 - Look", "Board text size");
            BoardRecipe.SettingChanged += (s, e) => ApplyRecipe();
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipe();
            PieceManager.OnPiecesRegistered += ApplyRecipe;

            // Saved now, so the labels and defaults show up in the file.
            Config.Save();
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Patches));
            PrefabManager.OnVanillaPrefabsAvailable += AddBoardPiece;
            FileLog.Info(Logger, Name + " " + Version + " loaded.");
            Logger.LogInfo(Name + " " + Version + " loaded (details in LogOutput.log).");
        }

        private static string Host(string text)
        {
            // Appends the suffix only once, so calling it twice on the same text does not
            // duplicate it.
            return text.EndsWith("Set by the host.") ? text : text + " Set by the host.";
        }

        private static string Mine(string text)
        {
            return text.EndsWith("Each player's own setting.") ? text : text + " Each player's own setting.";
        }

        /// <summary>Older versions kept some settings under another section or key. BepInEx keeps
        /// values it loaded without a matching entry as orphans; this moves such an old value to
        /// the new entry, drops the orphan and saves.</summary>
        private static void Carry(ConfigFile cfg, ConfigEntryBase to, string oldSection, string oldKey)
        {
            // A failed lookup changes nothing: the new defaults stay.
            var orphans = typeof(ConfigFile)
                .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
            if (orphans == null) return;
            var key = new ConfigDefinition(oldSection, oldKey);
            string value;
            if (!orphans.TryGetValue(key, out value)) return;
            // An old value that does not parse is skipped, but its orphan is still removed, so it
            // is not tried again.
            try { to.SetSerializedValue(value); } catch { }
            orphans.Remove(key);
            cfg.Save();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        private void AddBoardPiece()
        {
            try
            {
                GameObject board = PrefabManager.Instance.CreateClonedPrefab(PiecePrefab, "sign");
                if (board == null)
                {
                    Logger.LogError("Cloning the vanilla sign failed; the Group board is not added.");
                    return;
                }
                var s = board.GetComponent<Sign>();
                if (s != null)
                {
                    s.m_name = "Group board";
                    s.m_defaultText = "To-do";
                    s.m_characterLimit = 40;
                }
                // Bigger than a sign: built at the middle board size.
                board.transform.localScale = Vector3.one * BoardPiece.Scales[1];
                var wnt = board.GetComponent<WearNTear>();
                if (wnt != null) wnt.m_supports = false;
                board.AddComponent<BoardPiece>();

                var config = new PieceConfig()
                {
                    Name = "Group board",
                    Description = "A big board with your group's to-do list on it. E opens the list, " +
                                  "Shift+E renames the board.",
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = CraftingStations.Workbench,
                    Icon = LoadIcon(),
                    Requirements = ParseRecipe(BoardRecipe.Value)
                };
                PieceManager.Instance.AddPiece(new CustomPiece(board, false, config));
                s_boardPrefab = board;
                FileLog.Info(Logger, "Group board added to the hammer (Misc).");
            }
            catch (Exception e)
            {
                Logger.LogError("Adding the Group board failed: " + e);
            }
            finally
            {
                // Runs once however adding ends, so a failed attempt is not repeated on later
                // events.
                PrefabManager.OnVanillaPrefabsAvailable -= AddBoardPiece;
            }
        }

        private static RequirementConfig[] ParseRecipe(string recipe)
        {
            var list = new List<RequirementConfig>();
            foreach (var part in (recipe ?? "").Split(','))
            {
                var kv = part.Split(':');
                int amount;
                // Only exact "Item:Amount" pairs with a positive whole amount are kept; anything
                // else is skipped silently.
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out amount) && amount > 0)
                    list.Add(new RequirementConfig { Item = kv[0].Trim(), Amount = amount, Recover = true });
            }
            // An empty or fully invalid recipe still gives the piece a cost.
            if (list.Count == 0)
                list.Add(new RequirementConfig { Item = "Wood", Amount = 6, Recover = true });
            return list.ToArray();
        }

        /// <summary>Rebuild the board's recipe from the BoardRecipe setting, while the game is
        /// running. New boards get it.</summary>
        private static void ApplyRecipe()
        {
            try
            {
                // Item names can only be resolved once ObjectDB exists; the calls hooked in Awake
                // repeat this later.
                if (s_boardPrefab == null || ObjectDB.instance == null) return;
                var piece = s_boardPrefab.GetComponent<Piece>();
                if (piece == null) return;
                var resources = new List<Piece.Requirement>();
                foreach (var r in ParseRecipe(BoardRecipe.Value))
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(r.Item);
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        Log.LogWarning("Group board recipe: there is no item called '" + r.Item + "', so it is left out.");
                        continue;
                    }
                    resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = r.Amount, m_recover = true });
                }
                // When no item resolves, the previous resources stay instead of leaving the board
                // free.
                if (resources.Count == 0) return;
                piece.m_resources = resources.ToArray();
            }
            catch (Exception e)
            {
                Log.LogWarning("Updating the Group board recipe failed: " + e.Message);
            }
        }

        private static Sprite LoadIcon()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream("GroupBoard.icon.png"))
                {
                    if (s == null) return null;
                    byte[] data = new byte[s.Length];
                    int off = 0;
                    // Read may return fewer bytes than asked for, so this loops until the buffer
                    // is full or the stream ends.
                    while (off < data.Length)
                    {
                        int n = s.Read(data, off, data.Length - off);
                        if (n <= 0) break;
                        off += n;
                    }
                    // The 2×2 size is only a starting point; LoadImage resizes the texture to the
                    // image.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(tex, data);
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not load the board icon: " + e.Message);
                return null;
            }
        }

        // ---------------- reading signs ----------------

        internal static bool IsBoard(Sign sign, out string title)
        {
            title = null;
            if (sign == null) return false;
            string text;
            try { text = sign.GetText(); } catch { return false; }
            // Rich-text tags are stripped first, so a coloured or sized sign text still matches.
            string clean = Tags.Replace(text ?? "", "").Trim();
            Match m = BoardRx.Match(clean);
            if (sign.GetComponent<BoardPiece>() != null)
            {
                title = m.Success ? m.Groups[1].Value.Trim() : clean;
                if (title.Length == 0) title = "To-do";
                return true;
            }
            if (!m.Success || (TodoSigns != null && !TodoSigns.Value)) return false;
            title = m.Groups[1].Value.Trim();
            if (title.Length == 0) title = "To-do";
            return true;
        }

        internal static bool IsBoardPiece(Sign sign)
        {
            return sign != null && sign.GetComponent<BoardPiece>() != null;
        }

        internal static ZNetView NView(Sign sign)
        {
            if (sign == null) return null;
            return SignNView(sign);
        }

        internal static string ReadRaw(Sign sign)
        {
            ZNetView nview = NView(sign);
            if (nview == null || !nview.IsValid()) return "";
            // Missing data reads as an empty list.
            return nview.GetZDO().GetString(ZdoKey, "") ?? "";
        }

        internal static List<TaskItem> Parse(string raw)
        {
            var list = new List<TaskItem>();
            if (string.IsNullOrEmpty(raw)) return list;
            foreach (var line in raw.Split('\n'))
            {
                var f = line.Split('\t');
                // Lines with fewer than five tab-separated fields are skipped; fields past the
                // fifth are ignored.
                if (f.Length < 5) continue;
                list.Add(new TaskItem
                {
                    Id = f[0], Done = f[1] == "1", Author = f[2], DoneBy = f[3], Text = f[4]
                });
            }
            return list;
        }

        internal static string Serialize(List<TaskItem> list)
        {
            // Id is written without Clean; Guid8 ids only contain hex digits.
            return string.Join("\n", list.Select(t => string.Join("\t",
                t.Id, t.Done ? "1" : "0", Clean(t.Author), Clean(t.DoneBy), Clean(t.Text))).ToArray());
        }

        internal static string Clean(string s)
        {
            // Tabs and newlines separate fields and tasks, so they are removed from every field
            // that is written.
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        // ---------------- adding, ticking, deleting ----------------

        /// <summary>Send a change to whoever owns the board's data and watch it until it is answered.
        /// A list change is shown here right away: read back from the board when this game owns it,
        /// applied to a copy of the list otherwise.
        /// Returns false when nothing was sent, like in a ward of someone else's.</summary>
        private bool Send(BoardOps.Op op)
        {
            try
            {
                if (_sign == null) return false;
                var zone = _sign.transform.position;
                // Someone else's ward blocks every change before anything is queued or sent.
                if (!PrivateArea.CheckAccess(zone, 0, true, false))
                {
                    Character here = Player.m_localPlayer;
                    if (here != null) here.Message(MessageHud.MessageType.Center, "This board is inside a ward you don't have access to", 0, null);
                    return false;
                }
                ZNetView nview = NView(_sign);
                if (nview == null || !nview.IsValid()) return false;
                op.OpId = Guid8();
                // Counts as try 1; CheckSent raises Tries and sends again each time Due passes
                // without a result.
                var pending = new Sent { Sign = _sign, Op = op, Tries = 1, Due = Time.time + AnswerWait, SentAt = Time.time };
                _sent[op.OpId] = pending;
                Transmit(pending, false);
                if (op.IsListChange)
                {
                    if (nview.IsOwner())
                        Reread(); // a later change in the same moment reads this one's new list
                    else
                    {
                        // Round-tripping through Serialize and Parse gives a separate copy, so a
                        // change that does not apply leaves the shown list untouched. When it does
                        // apply, the copy replaces the list until the owner's result reaches the
                        // ZDO.
                        var copy = Parse(Serialize(_tasks));
                        if (BoardOps.ApplyTo(copy, op) == BoardOps.Result.Done) _tasks = copy;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogDebug("Board change failed: " + e.Message);
                return false;
            }
        }

        private static void Transmit(Sent s, bool takeOver)
        {
            ZNetView nview = NView(s.Sign);
            // An unowned board is claimed first; the last try takes the board over.
            if (takeOver || !nview.HasOwner()) nview.ClaimOwnership();
            nview.InvokeRPC(BoardOps.RpcOp, s.Op.ToPackage());
        }

        /// <summary>An owner's note about one change: it was applied, it was already in, or this copy
        /// isn't the board's owner. The last one is answered by sending the change again soon,
        /// to whoever owns the board then; the rest drop the change.</summary>
        internal void OnResult(Sign sign, long from, string opId, BoardOps.Result result)
        {
            Sent s;
            // Results for ids this game did not send, or that are already settled, are ignored.
            if (!_sent.TryGetValue(opId ?? "", out s)) return;
            if (result == BoardOps.Result.Done || result == BoardOps.Result.NoChange)
            {
                _sent.Remove(opId);
                // NoChange means the owner did not apply this change, so anything shown for it
                // here is dropped in favour of the board's values. Done keeps the shown state until
                // the board catches up.
                if (result == BoardOps.Result.NoChange) Forget(s);
                // Answered by another game: another player owned the board.
                long me = 0;
                try { me = ZNet.GetUID(); } catch { }
                if (from != me) BoardOps.LogAnswered(
                    "Board change " + s.Op + " was made by the board's owner, another player's game (peer " + from + "): " + result + ", " +
                    string.Format("{0:0.0} s after it was sent (try {1}).", Time.time - s.SentAt, s.Tries));
                return;
            }
            if (result == BoardOps.Result.NotOwner)
            {
                s.Due = Mathf.Min(s.Due, Time.time + 1f); // sent again within a second
                BoardOps.LogProblem(
                    "Board change " + s.Op + " reached a game that doesn't own the board any more (peer " + from + "); sending it again shortly.");
                return;
            }
            _sent.Remove(opId);
            Forget(s);
            BoardOps.LogProblem("Board change " + s.Op + " was not made by the board's owner (peer " + from + "): " + result + ".");
            if (result == BoardOps.Result.Full)
            {
                ShowFull();
                // Put the task back in the empty box, so its text isn't lost.
                if (s.Op.Kind == BoardOps.Kind.Add && sign == _sign && string.IsNullOrEmpty(_input))
                    _input = s.Op.Text;
            }
        }

        /// <summary>Whatever an answered change left pending on the open window's copy goes back to
        /// the board's own values, or, for a list change, gets read again right away.
        /// Changes sent to another board don't touch the open window.</summary>
        private void Forget(Sent s)
        {
            if (s.Sign != _sign) return;
            // Setting _raw to null makes the next read differ from it, so the list is taken from
            // the board on the very next Update.
            if (s.Op.IsListChange) { _raw = null; _nextRefresh = 0; }
            else { _shownSize = -1; _shownText = -1f; }
        }

        /// <summary>Watch the changes this game sent: when one hasn't been answered in time, send it
        /// again, to whoever owns the board now. The last try claims the board and makes it ours;
        /// past that the change is dropped with a warning.</summary>
        private void CheckSent()
        {
            if (_sent.Count == 0) return;
            float now = Time.time;
            // Iterates a snapshot, since entries are removed from _sent inside the loop.
            foreach (Sent s in _sent.Values.ToList())
            {
                if (now < s.Due) continue;
                ZNetView nview = s.Sign != null ? NView(s.Sign) : null;
                // A board that has left this game cannot be sent to, so its change is dropped
                // without the give-up message.
                if (nview == null || !nview.IsValid())
                {
                    _sent.Remove(s.Op.OpId);
                    BoardOps.LogProblem("Board change " + s.Op + " dropped: the board is gone from this game (out of range or removed).");
                }
                else if (s.Tries >= MaxTries)
                {
                    _sent.Remove(s.Op.OpId);
                    Forget(s);
                    BoardOps.LogProblem("Board change " + s.Op + " gave up after " + MaxTries + " tries (owner peer " + nview.GetZDO().GetOwner() + ").");
                    Character here = Player.m_localPlayer;
                    if (here != null) here.Message(MessageHud.MessageType.Center, "The board didn't take your change. Try again.", 0, null);
                }
                else
                {
                    s.Tries++;
                    s.Due = now + AnswerWait;
                    // Only the final try claims ownership, so this game applies the change itself
                    // if nobody else answers.
                    bool takeOver = s.Tries == MaxTries;
                    BoardOps.LogProblem("Board change " + s.Op + ": no answer from the board's owner (peer " + nview.GetZDO().GetOwner() +
                        string.Format("); sending it again (try {0} of {1}{2}).", s.Tries, MaxTries, takeOver ? ", this game takes the board over" : ""));
                    Transmit(s, takeOver);
                    if (s.Sign == _sign) _nextRefresh = 0;
                }
            }
        }

        /// <summary>Take a changed list from the board's data.</summary>
        private void Reread()
        {
            if (_sign == null) return;
            string raw = ReadRaw(_sign);
            if (raw == _raw) return;
            _raw = raw;
            _tasks = Parse(raw);
        }

        private static string Me()
        {
            try { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?"; }
            catch { return "?"; }
        }

        private static void ShowFull()
        {
            Character here = Player.m_localPlayer;
            if (here != null) here.Message(MessageHud.MessageType.Center,
                string.Format("The board is full ({0} tasks). Clear finished ones first.", MaxTasks.Value), 0, null);
        }

        private void AddTask()
        {
            string text = Clean(_input).Trim();
            if (text.Length == 0) return;
            // The same limit as the text field; truncated rather than rejected.
            if (text.Length > MaxLength.Value) text = text.Substring(0, MaxLength.Value);
            _focusInput = true;
            // Checked against the local copy of the list; the owner answers Full when its own list
            // is at the limit.
            if (_tasks.Count >= MaxTasks.Value)
            {
                ShowFull();
                return;
            }
            // Clear the box up front, like Enter: fast fingers can no longer get a second
            // copy of the text queued before the first one comes back. The text is put back
            // when nothing could be sent.
            string sent = _input;
            _input = "";
            if (!Send(new BoardOps.Op { Kind = BoardOps.Kind.Add, TaskId = Guid8(), Text = text, Who = Me() })) _input = sent;
        }

        internal static string Guid8()
        {
            // 8 hex characters, the first 32 bits of a new GUID, used for both task ids and
            // operation ids.
            return System.Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Move a task one place up or down among the tasks of its own group
        /// (open or done).</summary>
        private void MoveTask(string id, int dir)
        {
            int i = _tasks.FindIndex(t => t.Id == id);
            if (i < 0) return;
            bool d = _tasks[i].Done;
            int target = i + dir;
            // Skips tasks of the other group (open vs. done), so a move only swaps with a
            // neighbour of the same state. For example, with open A, done B, open C, moving C up
            // targets A, not B. If no such neighbour exists in that direction, nothing is sent.
            while (target >= 0 && target < _tasks.Count && _tasks[target].Done != d)
                target += dir;
            if (target < 0 || target >= _tasks.Count) return;
            Send(new BoardOps.Op
            {
                Kind = BoardOps.Kind.Move, TaskId = id, Other = _tasks[target].Id, Flag = dir > 0
            });
        }

        private void SaveEdit()
        {
            string id = _editId;
            string text = Clean(_editText).Trim();
            if (text.Length > MaxLength.Value) text = text.Substring(0, MaxLength.Value);
            // Cleared before sending, so the row leaves edit mode even when the send is refused.
            _editId = null;
            if (id == null || text.Length == 0) return;
            Send(new BoardOps.Op { Kind = BoardOps.Kind.Edit, TaskId = id, Text = text });
        }

        /// <summary>The Group board's size, stored on the board itself. Only the Group board
        /// is changed from here.</summary>
        private void SetSize(int size)
        {
            if (_sign == null || !IsBoardPiece(_sign)) return;
            size = Mathf.Clamp(size, 0, BoardPiece.Scales.Length - 1);
            if (!Send(new BoardOps.Op { Kind = BoardOps.Kind.Size, Number = size })) return;
            _shownSize = size;
            // Keeps the chosen size on screen for the whole retry window: 4 s × 3 tries + 1 s = 13
            // s. That lasts past the last send, so the control does not flick back while the
            // change is still pending.
            _shownUntil = Time.time + AnswerWait * MaxTries + 1f;
        }

        /// <summary>The task text size, like the board size: stored on the board, and only for
        /// a Group board.</summary>
        private void SetTextSize(float scale)
        {
            if (_sign == null || !IsBoardPiece(_sign)) return;
            scale = Mathf.Clamp(scale, BoardPiece.MinText, BoardPiece.MaxText);
            if (!Send(new BoardOps.Op { Kind = BoardOps.Kind.TextSize, Number = scale })) return;
            _shownText = scale;
            _shownUntil = Time.time + AnswerWait * MaxTries + 1f;
        }

        // ---------------- window ----------------

        internal void Open(Sign sign)
        {
            _sign = sign;
            _raw = ReadRaw(sign);
            _tasks = Parse(_raw);
            _input = "";
            // A size still pending from an earlier window belongs to that board, not this one.
            _shownSize = -1;
            _shownText = -1f;
            _focusInput = true;
            _openedFrame = Time.frameCount;
            _nextRefresh = Time.time + 0.5f;
        }

        private void Close()
        {
            _sign = null;
            _input = "";
            _editId = null;
        }

        private void Update()
        {
            // even with the window closed: a change someone sent here must still be sent again
            // when its owner doesn't answer
            try { CheckSent(); }
            catch (Exception e) { Logger.LogDebug("Sending board changes again failed: " + e.Message); }
            // With the window open, read the board now and then, so others' changes show up.
            if (_sign == null) return;
            try
            {
                Player me = Player.m_localPlayer;
                string title;
                if (me == null || me.IsDead() || !IsBoard(_sign, out title)
                    || Vector3.Distance(me.transform.position, _sign.transform.position) > CloseDistance.Value)
                {
                    Close();
                    return;
                }
                if (Time.time >= _nextRefresh)
                {
                    _nextRefresh = Time.time + 0.5f;
                    string raw = ReadRaw(_sign);
                    if (raw != _raw)
                    {
                        _raw = raw;
                        _tasks = Parse(raw);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogDebug("Update failed: " + e.Message);
                Close();
            }
        }

        private void OnGUI()
        {
            if (_sign == null) return;
            try
            {
                Event e = Event.current;
                // Esc closes the window.
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
                {
                    e.Use();
                    Close();
                    return;
                }
                string title;
                // Read every frame so a renamed board shows its new title in the window header.
                IsBoard(_sign, out title);
                Matrix4x4 prev = GUI.matrix;
                // Smaller on small screens, so the whole window fits.
                float k = FitScale(Scale.Value, _window);
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(k, k, 1f));
                GUISkin skin = GUI.skin;
                GUI.skin = PanelSkin.Get();
                // Keep the window on the screen at the scale it is drawn at.
                _window = KeepOnScreen(_window, k);
                // Clamped before drawing so the window starts on screen, and again after, since
                // dragging can move it out.
                _window = GUILayout.Window(7014957, _window, DrawWindow, title ?? "To-do", GUI.skin.window);
                _window = KeepOnScreen(_window, k);
                GUI.skin = skin;
                GUI.matrix = prev;
            }
            catch (Exception e)
            {
                Logger.LogDebug("OnGUI failed: " + e.Message);
            }
        }

        /// <summary>Scale the window is drawn at: the Scale setting, smaller when the screen
        /// doesn't hold the window, but never below 0.3.</summary>
        private static float FitScale(float scale, Rect window)
        {
            float k = scale;
            // Example: a 1280×720 screen, the 620×520 window and Scale 2.5 give min(2.5, 2.06,
            // 1.38) = 1.38.
            if (window.width > 1) k = Mathf.Min(k, Screen.width / window.width);
            if (window.height > 1) k = Mathf.Min(k, Screen.height / window.height);
            return Mathf.Max(0.3f, k);
        }

        /// <summary>Moves the window back in where it has come out of the part of the screen
        /// it is drawn on at this scale.</summary>
        private static Rect KeepOnScreen(Rect window, float scale)
        {
            // At scale 1.38, a 1280-pixel-wide screen is about 927 GUI units wide, so x stays
            // between 0 and 307.
            float w = Screen.width / scale, h = Screen.height / scale; // GUI units at the fitted size
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, w - window.width));
            window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, h - window.height));
            return window;
        }

        private void DrawWindow(int id)
        {
            // The window's own skin is restored even when drawing throws.
            GUISkin outer = GUI.skin;
            GUI.skin = PanelSkin.Get();
            try
            {
                DrawWindowContent();
            }
            finally
            {
                GUI.skin = outer;
            }
        }

        private void DrawWindowContent()
        {
            if (_done == null)
            {
                _open = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false };
                _done = new GUIStyle(_open);
                _done.normal.textColor = new Color(0.62f, 0.62f, 0.6f);
                _small = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(11, GUI.skin.label.fontSize - 2), richText = false };
                _small.normal.textColor = new Color(0.78f, 0.76f, 0.72f);
            }
            int openCount = _tasks.Count(t => !t.Done);
            GUILayout.Label(string.Format("{0} open, {1} done. Everyone on the server sees the same list.", openCount, _tasks.Count - openCount), _small);

            // Past this height, the list scrolls.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(300));
            if (_tasks.Count == 0) GUILayout.Label("No tasks yet. Type one below and press Enter.", _open);

            // Same order as in the signs: open tasks first, then done ones.
            List<TaskItem> ordered = _tasks.Where(t => !t.Done).Concat(_tasks.Where(t => t.Done)).ToList();

            // Capture Enter before the rows below draw their text box: the box belonging to
            // the task being edited wins when the key goes down while that box has focus.
            string editing = _editId;
            Event current = Event.current;
            bool saveHotKey = editing != null
                && current.type == EventType.KeyDown
                && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
                && GUI.GetNameOfFocusedControl() == "sylero_task_edit";
            // Consuming the key here, before the edit field is drawn, keeps the text field from
            // taking Enter itself. The row below then sees saveHotKey and saves.
            if (saveHotKey) current.Use();
            for (int i = 0; i < ordered.Count; i++)
            {
                TaskItem t = ordered[i];
                string id = t.Id;
                GUILayout.BeginHorizontal();
                bool tick = GUILayout.Toggle(t.Done, "", GUILayout.Width(24));
                // Only an actual toggle sends; Who records the player who ticked or unticked the
                // task.
                if (tick != t.Done) Send(new BoardOps.Op { Kind = BoardOps.Kind.Tick, TaskId = id, Flag = tick, Who = Me() });
                GUILayout.BeginVertical();
                if (editing == id)
                {
                    GUI.SetNextControlName("sylero_task_edit");
                    _editText = GUILayout.TextField(_editText ?? "", MaxLength.Value);
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Save", GUILayout.Width(72)) || saveHotKey) SaveEdit();
                    if (GUILayout.Button("Cancel", GUILayout.Width(72))) _editId = null;
                    GUILayout.EndHorizontal();
                }
                else
                {
                    GUILayout.Label(t.Done ? "✓ " + t.Text : t.Text, t.Done ? _done : _open);
                    GUILayout.Label(t.Done && !string.IsNullOrEmpty(t.DoneBy) ? "added by " + t.Author + ", done by " + t.DoneBy : "added by " + t.Author, _small);
                }
                GUILayout.EndVertical();
                // Up and down stay inside the ticked/open groups, like the list they're in.
                bool canMoveUp = i > 0 && ordered[i - 1].Done == t.Done;
                bool canMoveDown = i < ordered.Count - 1 && ordered[i + 1].Done == t.Done;
                GUI.enabled = canMoveUp;
                if (GUILayout.Button("▲", GUILayout.Width(32))) MoveTask(id, -1);
                GUI.enabled = canMoveDown;
                if (GUILayout.Button("▼", GUILayout.Width(32))) MoveTask(id, 1);
                GUI.enabled = true;
                if (editing != id && GUILayout.Button("Edit", GUILayout.Width(56)))
                {
                    _editId = id;
                    _editText = t.Text;
                    _focusEdit = true;
                }
                if (GUILayout.Button("✕", GUILayout.Width(32)))
                {
                    // Leaves edit mode when the task being edited is deleted.
                    if (_editId == id) _editId = null;
                    Send(new BoardOps.Op { Kind = BoardOps.Kind.Delete, TaskId = id });
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            bool enter = current.type == EventType.KeyDown
                && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
                && GUI.GetNameOfFocusedControl() == "sylero_task_input";
            // Enter is consumed before the input field draws, for the same reason as the edit
            // field's Enter above.
            if (enter) current.Use();
            // The key that opened the board must not end up in the box: it stays empty
            // for the first frames after opening.
            if (Time.frameCount <= _openedFrame + 1) _input = "";
            GUI.SetNextControlName("sylero_task_input");
            _input = GUILayout.TextField(_input ?? "", MaxLength.Value);
            if (GUILayout.Button("Add", GUILayout.Width(72)) || enter) AddTask();
            GUILayout.EndHorizontal();

            if (_focusEdit)
            {
                GUI.FocusControl("sylero_task_edit");
                _focusEdit = false;
                _focusInput = false;
            }
            else if (_focusInput)
            {
                GUI.FocusControl("sylero_task_input");
                _focusInput = false;
            }

            // Only the Group board's size and text size are changed from here, never another sign's.
            if (IsBoardPiece(_sign))
            {
                // 1 is the middle size, the one a new board is built at.
                int size = 1;
                try { size = NView(_sign).GetZDO().GetInt(BoardPiece.KeySize, 1); }
                catch { }
                if (_shownSize >= 0)
                {
                    // Shows the requested size until the ZDO agrees or the retry window has
                    // passed.
                    if (size == _shownSize || Time.time > _shownUntil) _shownSize = -1;
                    else size = _shownSize;
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label("Board size", _small, GUILayout.Width(90));
                for (int i = 0; i < BoardPiece.SizeNames.Length; i++)
                {
                    if (GUILayout.Toggle(size == i, BoardPiece.SizeNames[i], "Button", GUILayout.Width(86)) && size != i)
                        SetSize(i);
                }
                GUILayout.EndHorizontal();

                // Slider in steps of 10 %; only a real move of it counts as a change.
                float textNow = BoardPiece.DefaultText;
                try { textNow = BoardPiece.TextScale(NView(_sign).GetZDO()); }
                catch { }
                if (_shownText > 0f)
                {
                    // Same pending-value display as the board size, compared with a tolerance
                    // because the value is a float.
                    if (Mathf.Abs(textNow - _shownText) < 0.001f || Time.time > _shownUntil) _shownText = -1f;
                    else textNow = _shownText;
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label("Text size", _small, GUILayout.Width(90));
                // GUI.changed is cleared so that only this slider's own change is seen. The
                // earlier value is ORed back afterwards, so controls drawn before it still report
                // their changes.
                bool wasChanged = GUI.changed;
                GUI.changed = false;
                float raw = GUILayout.HorizontalSlider(textNow, BoardPiece.MinText, BoardPiece.MaxText, GUILayout.Width(150));
                // A click on the slider that does not move the value counts as no change.
                bool slid = GUI.changed && Mathf.Abs(raw - textNow) > 0.0001f;
                GUI.changed = wasChanged || GUI.changed;
                // Snaps a dragged value to tenths, for example 1.34 to 1.3, so the slider moves in
                // 10 % steps.
                float next = slid ? Mathf.Round(raw * 10f) / 10f : textNow;
                GUILayout.Label(Mathf.RoundToInt(next * 100f) + "%", _small, GUILayout.Width(52));
                // Steps down to the next lower tenth instead of just subtracting 0.1. For example,
                // 1.25 gives ceil(12.499)/10 − 0.1 = 1.2, and 1.3 gives ceil(12.999)/10 − 0.1 =
                // 1.2. The 0.001 absorbs float error on values that are already whole tenths.
                if (GUILayout.Button("-", GUILayout.Width(32))) { next = Mathf.Ceil(textNow * 10f - 0.001f) / 10f - 0.1f; slid = true; }
                // Mirror of the minus step: 1.25 gives floor(12.501)/10 + 0.1 = 1.3, and 1.3 gives
                // floor(13.001)/10 + 0.1 = 1.4.
                if (GUILayout.Button("+", GUILayout.Width(32))) { next = Mathf.Floor(textNow * 10f + 0.001f) / 10f + 0.1f; slid = true; }
                // Clamped to the same 0.7 to 2 range as the slider and SetTextSize, and rounded
                // again so float error from the steps above never reaches the board.
                next = Mathf.Clamp(Mathf.Round(next * 10f) / 10f, BoardPiece.MinText, BoardPiece.MaxText);
                // Sends only when the value really differs from what is shown; a step that clamps
                // back onto the same value sends nothing.
                if (slid && Mathf.Abs(next - textNow) > 0.001f) SetTextSize(next);
                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Clear done"))
                Send(new BoardOps.Op { Kind = BoardOps.Kind.ClearDone });
            GUILayout.FlexibleSpace();
            GUILayout.Label("Esc closes", _small);
            if (GUILayout.Button("Close", GUILayout.Width(84))) Close();
            GUILayout.EndHorizontal();

            GUI.DragWindow();
        }

        /// <summary>Lines added to a board's hover text: the counts and the first open tasks.</summary>
        internal static string HoverInfo(Sign sign, string title)
        {
            List<TaskItem> list = Parse(ReadRaw(sign));
            int open = list.Count(t => !t.Done);
            var sb = new System.Text.StringBuilder();
            sb.Append(string.Format("\n<color=#e8c170>{0}</color>: {1} open, {2} done", title, open, list.Count - open));
            foreach (TaskItem t in list.Where(t => !t.Done).Take(HoverTasks.Value))
            {
                // Long tasks are cut to 57 characters plus an ellipsis.
                string text = t.Text.Length > 60 ? t.Text.Substring(0, 57) + "…" : t.Text;
                // Angle brackets are swapped for look-alikes, so task text cannot open rich-text
                // tags in the hover text.
                sb.Append("\n• ").Append(text.Replace("<", "‹").Replace(">", "›"));
            }
            // Counts the open tasks not listed above; nothing is added when all of them fit.
            if (open > HoverTasks.Value) sb.Append(string.Format("\n… and {0} more", open - HoverTasks.Value));
            return sb.ToString();
        }
    }
}
