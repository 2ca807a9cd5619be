// BoardPiece — the board's own part.
//
// It draws the tasks on the sign itself, sized to the board, instead of
// showing the sign's plain text.
//
// It reads the tasks rather than having them pushed to it, so there is one
// place that decides what the sign says and several things that can trigger it.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GroupBoard
{
    public class BoardPiece : MonoBehaviour
    {
        // The board's size step, kept on the piece's save data.
        internal const string KeySize = "sylero_board_size";

        // The board's text scale, kept the same way.
        internal const string KeyText = "sylero_board_text";
        internal const float MinText = 0.7f;
        internal const float MaxText = 2f;

        // Each size: its name, the piece's scale, and the lines its text is
        // laid out for.
        internal static readonly string[] SizeNames = { "Small", "Medium", "Large" };
        /// <summary>
        /// Scales and Lines are indexed by the same size step and must keep the same length; size
        /// ops clamp to Scales.
        /// </summary>
        internal static readonly float[] Scales = { 1.6f, 2.3f, 3.1f };
        private static readonly int[] Lines = { 5, 8, 11 };
        internal static float DefaultText
        {
            get
            {
                float v = GroupBoardPlugin.TextSize?.Value ?? 1.3f;
                // NaN falls back to 1.3. Other values are clamped into MinText..MaxText.
                return float.IsNaN(v) ? 1.3f : Mathf.Clamp(v, MinText, MaxText);
            }
        }
        private static readonly AccessTools.FieldRef<Sign, bool> IsViewable =
            AccessTools.FieldRefAccess<Sign, bool>("m_isViewable");
        private static readonly Action<WearNTear> SetupColliders = MakeSetupColliders();

        private Sign _sign;
        private ZNetView _nview;
        /// <summary>
        /// Start refreshes with force, so the first refresh never depends on this starting value.
        /// </summary>
        private uint _revision = uint.MaxValue;
        private int _size = -1;
        private float _text = -1f;
        /// <summary>
        /// Update refreshes at most every half second.
        /// </summary>
        private float _next;
        private bool _configured;
        private string _face; // what the board last said ourselves, to spot the game taking it back

        // How far the letters may grow beyond the base size when there is
        // room to spare.
        private const float MaxGrow = 2.5f;
        private const int MaxTaskChars = 140;

        // The real size, shared with the dialog so they do not drift apart.
        internal static float TextScale(ZDO zdo)
        {
            float dflt = DefaultText;
            float v = zdo != null ? zdo.GetFloat(KeyText, dflt) : dflt;
            return float.IsNaN(v) || float.IsInfinity(v) ? dflt : Mathf.Clamp(v, MinText, MaxText);
        }

        private void Awake()
        {
            _sign = GetComponent<Sign>();
            _nview = GetComponent<ZNetView>();
        }

        private void Start() { Refresh(true); }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            Refresh(false);
        }

        private void Refresh(bool force)
        {
            try
            {
                if (_sign == null || _sign.m_textWidget == null) return;

                if (_nview == null || !_nview.IsValid())
                {
                    if (force) Show("<b>To-do</b>\n<size=75%>No tasks yet · press E</size>", 1);
                    return;
                }

                ZDO zdo = _nview.GetZDO();

                // A sign with no stored size is drawn at step 1.
                int size = Mathf.Clamp(zdo.GetInt(KeySize, 1), 0, Scales.Length - 1);
                if (size != _size)
                {
                    _size = size;
                    transform.localScale = Vector3.one * Scales[size];
                    // The board's colliders are set up before the scale
                    // changes, so they are set up again for the new one.
                    WearNTear w = GetComponent<WearNTear>();
                    // If the method could not be found, the colliders keep their old setup.
                    if (w != null && SetupColliders != null) SetupColliders(w);
                    force = true;
                }

                float t = TextScale(zdo);
                if (Mathf.Abs(t - _text) > 0.001f) { _text = t; force = true; }

                // The game may put its own text on the sign after ours; when
                // what is shown is no longer what the board wrote, write it again.
                string current = _sign.m_textWidget.text;
                // _face stays null until a Show whose text the widget kept, so a board never seen
                // drawn is not treated as overwritten.
                if (!force && _face != null && current != _face)
                {
                    force = true;
                    if (s_faceLogs < 3)
                    {
                        s_faceLogs++;
                        string c = current ?? "";
                        GroupBoardPlugin.Log?.LogInfo("Board face: the game put \""
                            + (c.Length > 40 ? c.Substring(0, 40) + "..." : c)
                            + "\" on it after the list (its check of who named the board "
                            + "finished late); showing the list again.");
                    }
                }

                if (force || zdo.DataRevision != _revision)
                {
                    _revision = zdo.DataRevision;
                    ApplyText();
                }
            }
            catch (Exception e)
            {
                GroupBoardPlugin.Log?.LogDebug("Board refresh failed: " + e.Message);
            }
        }

        private static int s_faceLogs;

        // Called whenever something decides what the board says — its own
        // refresh and the sign updating its text.
        internal void ApplyText()
        {
            if (_sign == null || _sign.m_textWidget == null) return;
            if (_nview == null || !_nview.IsValid()) return;

            // A board this player may not read shows only question marks.
            if (!Viewable(_sign))
            {
                // Before the first size is read, step 1 is used.
                Show("<b>????????????</b>", _size < 0 ? 1 : _size);
                return;
            }

            // The title from IsBoard; without one the title is "To-do".
            GroupBoardPlugin.IsBoard(_sign, out string title);
            var all = GroupBoardPlugin.Parse(GroupBoardPlugin.ReadRaw(_sign));
            int size = _size < 0 ? 1 : _size;

            // Only open tasks are listed; done ones are counted at the end.
            var pending = all.Where(t => !t.Done).ToList();
            int done = all.Count - pending.Count;
            string head = "<b>" + Safe(title ?? "To-do") + "</b>";
            if (pending.Count == 0)
                head += "\n<size=75%>"
                    + (all.Count == 0 ? "No tasks yet" : "All done!")
                    + " · press E</size>";
            string tail = done > 0 ? $"<size=75%>{done} done</size>" : null;

            var lines = pending
                .Select(t =>
                {
                    string s = t.Text ?? "";
                    // A text of 140 characters or fewer is kept whole; a longer one becomes 137
                    // characters plus "...", which is exactly 140.
                    if (s.Length > MaxTaskChars) s = s.Substring(0, MaxTaskChars - 3) + "...";
                    return "- " + Safe(s);
                })
                .ToList();

            Show(head, lines, tail, size);
        }

        private void Show(string text, int size) { Show(text, new List<string>(), null, size); }

        // The text fills the sign instead of overflowing it. What fits depends
        // on the characters, so it is asked of the widget rather than assumed.
        //
        // Tasks that do not fit at the base size come off the end and are
        // reported as "+N more", so a cut list does not read as a complete one.
        private void Show(string head, List<string> tasks, string tail, int size)
        {
            TextMeshProUGUI text = _sign.m_textWidget;
            if (!_configured)
            {
                _configured = true;
                text.richText = true;
                text.enableAutoSizing = false;
                text.alignment = TextAlignmentOptions.TopLeft;
                text.textWrappingMode = TextWrappingModes.Normal;
                text.overflowMode = TextOverflowModes.Ellipsis;
            }

            Rect rect = text.rectTransform.rect;
            Vector4 margin = text.margin;
            float width = Mathf.Abs(rect.width) - margin.x - margin.z;
            float height = Mathf.Abs(rect.height) - margin.y - margin.w;

            // The base size comes from the line count the board's size is laid
            // out for, times the text scale.
            int lines = Lines[Mathf.Clamp(size, 0, Lines.Length - 1)];
            // The divisor allows about 2.2 extra lines for the heading and tail, with line spacing
            // of 1.18. For 8 lines on a rect 120 high: 120 / (10.2 * 1.18) ≈ 9.97 per line.
            float lineSize = Mathf.Abs(rect.height) / ((lines + 2.2f) * 1.18f);
            float baseSize = lineSize * CurrentText;
            // The cap is never below the current text scale, so the search range below is never
            // inverted.
            float cap = lineSize * Mathf.Max(MaxGrow, CurrentText);

            string message = Compose(head, tasks, tasks.Count, tail);
            float fontSize = baseSize;

            try
            {
                // A rect with no area yet, as before layout, skips fitting and keeps the base
                // size.
                if (width > 0.01f && height > 0.01f)
                {
                    // The most tasks that fit at the base size, by halving.
                    if (!Fits(text, message, baseSize, width, height))
                    {
                        // The whole list already failed to fit, so the search starts at count - 1.
                        // Keep may end at 0, which leaves only the heading, "+N more" and the
                        // tail.
                        int keep = 0, hi = tasks.Count - 1;
                        while (keep < hi)
                        {
                            // Rounding up makes every trial move a bound, so the loop ends.
                            int trial = (keep + hi + 1) / 2;
                            if (Fits(text, Compose(head, tasks, trial, tail), baseSize, width, height))
                                keep = trial;
                            else hi = trial - 1;
                        }
                        message = Compose(head, tasks, keep, tail);
                    }

                    // When what is left does not need the whole height, the
                    // letters grow to fill it, up to the cap; found by halving,
                    // so it never overshoots the sign.
                    if (Fits(text, message, cap, width, height)) { fontSize = cap; }
                    else
                    {
                        float lo = baseSize, hi = cap;
                        // Ten halvings narrow the range to 1/1024 of its width, and lo always
                        // fits.
                        for (int i = 0; i < 10; i++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            if (Fits(text, message, mid, width, height)) lo = mid; else hi = mid;
                        }
                        fontSize = lo;
                    }
                }
            }
            catch (Exception e)
            {
                GroupBoardPlugin.Log?.LogDebug("Fitting the board text failed: " + e.Message);
                fontSize = baseSize;
            }

            // Fits leaves the widget at its last trial size, so the chosen size is set afterwards.
            text.fontSize = fontSize;
            text.text = message;

            // What the board says about itself, to notice when the game
            // replaces it.
            _face = text.text == message ? message : null;
        }

        // One task per line, cut to what fits, with the remainder named.
        private static string Compose(string head, List<string> tasks, int shown, string tail)
        {
            var sb = new StringBuilder(head);
            for (int i = 0; i < shown && i < tasks.Count; i++) sb.Append('\n').Append(tasks[i]);
            if (tasks.Count > shown)
                sb.Append("\n<size=75%>+").Append(tasks.Count - shown).Append(" more · press E to see all</size>");
            if (tail != null) sb.Append('\n').Append(tail);
            return sb.ToString();
        }

        // Autosizing is off, so the height the message needs at this size,
        // wrapped to the width, decides whether it fits.
        private static bool Fits(TMP_Text widget, string text, float fontSize, float width, float height)
        {
            widget.fontSize = fontSize;
            return widget.GetPreferredValues(text, width, 0f).y <= height;
        }

        // The negative sentinel means "not read yet".
        private float CurrentText => _text > 0f ? _text : DefaultText;

        // Player text is not trusted to be markup: angle brackets are swapped
        // for look-alikes, so tags show as text instead of styling the board.
        private static string Safe(string s)
        {
            return (s ?? "").Replace("<", "‹").Replace(">", "›");
        }

        private static Action<WearNTear> MakeSetupColliders()
        {
            try
            {
                return AccessTools.MethodDelegate<Action<WearNTear>>(
                    AccessTools.Method(typeof(WearNTear), "SetupColliders", null, null));
            }
            catch { return null; }
        }

        // Whether a sign's text may be read by this player.
        internal static bool Viewable(Sign sign)
        {
            // A failed read counts as readable.
            try { return IsViewable(sign); }
            catch { return true; }
        }
    }
}
