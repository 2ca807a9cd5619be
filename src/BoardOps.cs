// BoardOps — changing a board's tasks works the same on everyone's client.
//
// Only the peer that owns a sign's save data may write it. So a change is
// never made by copying the text: it is sent as an order to that peer, which
// applies it once and answers the asker with the result.
//
// The size settings live on the sign, in the same part of the save as the
// tasks, so they hand over with the sign.

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GroupBoard
{
    internal static class BoardOps
    {
        /// <summary>
        /// Both names have to match on every client, or requests and answers find no handler on the
        /// other side.
        /// </summary>
        internal const string RpcOp = "sylero_todo_op";
        internal const string RpcResult = "sylero_todo_result";
        /// <summary>
        /// Written first in every package; a reader with another value reads only the op id and
        /// stops, so the answer can still name the request.
        /// </summary>
        private const int Format = 1;

        internal enum Kind
        {
            Add = 1,
            Edit = 2,
            Tick = 3,
            Delete = 4,
            Move = 5,
            ClearDone = 6,
            Size = 7,
            TextSize = 8
        }

        // One requested change, as it travels between peers. Whatever arrives
        // is cleaned and cut to length on reading, and checked again where it
        // is applied.
        internal sealed class Op
        {
            public string OpId = "";
            public Kind Kind;
            public string TaskId = "";
            public string Other = "";
            public string Text = "";
            public string Who = "";
            public bool Flag;
            public float Number;

            /// <summary>
            /// Size and text size live in their own save keys, not in the task list, so they skip
            /// list parsing on the owner.
            /// </summary>
            internal bool IsListChange => Kind != Kind.Size && Kind != Kind.TextSize;

            internal ZPackage ToPackage()
            {
                ZPackage p = new ZPackage();
                p.Write(Format);
                p.Write(OpId ?? "");
                p.Write((int)Kind);
                p.Write(TaskId ?? "");
                p.Write(Other ?? "");
                p.Write(Text ?? "");
                p.Write(Who ?? "");
                p.Write(Flag);
                p.Write(Number);
                return p;
            }

            internal static Op Read(ZPackage pkg)
            {
                int format = pkg.ReadInt();
                Op op = new Op { OpId = pkg.ReadString() };
                // The op id is read before the check so the refusal can go back under it. Kind
                // stays 0, which no case handles, so ApplyTo answers Failed.
                if (format != Format) return op; // recognisable, then refused
                op.Kind = (Kind)pkg.ReadInt();
                op.TaskId = Id(pkg.ReadString());
                op.Other = Id(pkg.ReadString());
                string text = GroupBoardPlugin.Clean(pkg.ReadString()).Trim();
                // The config entry may not be bound yet, so 120 is the fallback cap.
                int max = GroupBoardPlugin.MaxLength?.Value ?? 120;
                op.Text = text.Length > max ? text.Substring(0, max) : text;
                op.Who = GroupBoardPlugin.Clean(pkg.ReadString()).Trim();
                op.Flag = pkg.ReadBool();
                op.Number = pkg.ReadSingle();
                return op;
            }

            private static string Id(string s)
            {
                s = GroupBoardPlugin.Clean(s).Trim();
                // Ids are cleaned and capped at 16 characters, so an id longer than that on the
                // asker no longer matches after a round trip.
                return s.Length > 16 ? s.Substring(0, 16) : s;
            }

            public override string ToString()
            {
                return "'" + Kind.ToString().ToLowerInvariant()
                    + (string.IsNullOrEmpty(TaskId) ? "" : " " + TaskId) + "'";
            }
        }

        internal enum Result
        {
            Done,       // the task list was changed
            NoChange,   // nothing to change (e.g. deleting a task already gone)
            NotFound,   // a task this list no longer has
            Full,       // the board is at its limit
            NotOwner,   // reached the sign's owner and they no longer own it
            NotBoard,   // not a board any more
            Failed      // malformed request, or something went wrong
        }

        // Counted and capped per session, so a busy board does not flood the
        // log; the last one allowed says that no more will follow.
        internal static void LogApplied(string text)
        {
            // The counters are never reset here, so the cap holds for the whole session.
            if (s_appliedLogs >= 10) return;
            s_appliedLogs++;
            GroupBoardPlugin.Log?.LogInfo(text
                + (s_appliedLogs == 10 ? " (no more of these this session)" : ""));
        }

        internal static void LogAnswered(string text)
        {
            if (s_answeredLogs >= 10) return;
            s_answeredLogs++;
            GroupBoardPlugin.Log?.LogInfo(text
                + (s_answeredLogs == 10 ? " (no more of these this session)" : ""));
        }

        internal static void LogProblem(string text)
        {
            if (s_problemLogs >= 20) return;
            s_problemLogs++;
            GroupBoardPlugin.Log?.LogWarning(text
                + (s_problemLogs == 20 ? " (no more of these this session)" : ""));
        }

        private static int s_appliedLogs;
        private static int s_problemLogs;
        private static int s_answeredLogs;

        // Both sides have to be registered. On the owner it is someone asking;
        // on the asker it is the answer coming back. It is on every sign
        // because a sign nobody has touched is not yet a board, and it has to
        // be ready before anyone can ask.
        internal static void Register(Sign sign)
        {
            ZNetView nview = GroupBoardPlugin.NView(sign);
            // Without a ZDO no handler is registered, and requests to this sign go unanswered.
            if (nview == null || nview.GetZDO() == null) return;

            nview.Register<ZPackage>(RpcOp,
                (long sender, ZPackage pkg) => OnOp(sign, sender, pkg));
            nview.Register<string, int>(RpcResult,
                (long sender, string opId, int result) =>
                    GroupBoardPlugin.Instance?.OnResult(sign, sender, opId, (Result)result));
        }

        // Runs on the peer that got the request; only the sign's owner applies
        // it, anyone else answers NotOwner.
        private static void OnOp(Sign sign, long sender, ZPackage pkg)
        {
            ZNetView nview = GroupBoardPlugin.NView(sign);
            if (nview == null || !nview.IsValid()) return;

            Op op = null;
            Result result;
            // -1 means the list was never read, and the log line then leaves out the count.
            int count = -1;
            try
            {
                op = Op.Read(pkg);
                result = nview.IsOwner()
                    ? ApplyOnOwner(sign, nview.GetZDO(), op, out count)
                    : Result.NotOwner;
            }
            catch (Exception e)
            {
                result = Result.Failed;
                LogProblem("Making a board change failed: " + e.Message);
            }

            // Op is null only when reading threw; with no op id to answer under, nothing is sent
            // back.
            if (op == null) return;

            string detail = string.Format("Board change {0} from peer {1}{2}: {3}",
                op, sender, op.Who.Length > 0 ? " (" + op.Who + ")" : "", result)
                + (count >= 0 ? $", {count} tasks on the board." : ".");

            if (result == Result.Done || result == Result.NoChange)
                LogApplied(detail);
            else
                LogProblem(detail + (result == Result.NotFound
                    ? " The task is gone (someone else removed it first)." : ""));

            try
            {
                // The answer goes only to the peer that asked.
                nview.InvokeRPC(sender, RpcResult, op.OpId, (int)result);
            }
            catch (Exception e)
            {
                LogProblem("Answering a board change failed: " + e.Message);
            }
        }

        private static Result ApplyOnOwner(Sign sign, ZDO zdo, Op op, out int count)
        {
            count = -1;

            if (op.Kind == Kind.Size || op.Kind == Kind.TextSize)
            {
                if (!GroupBoardPlugin.IsBoardPiece(sign)) return Result.NotBoard;

                if (op.Kind == Kind.Size)
                {
                    // The number is rounded and clamped to a valid size step; with three scales,
                    // 1.6 becomes 2 and -5 becomes 0.
                    int want = Mathf.Clamp(Mathf.RoundToInt(op.Number),
                        0, BoardPiece.Scales.Length - 1);
                    // The default of -1 never equals a step, so the first size set on a sign is
                    // always written.
                    if (zdo.GetInt(BoardPiece.KeySize, -1) == want) return Result.NoChange;
                    zdo.Set(BoardPiece.KeySize, want);
                    return Result.Done;
                }

                // NaN and infinity are refused before clamping, so no such value ends up in the
                // save.
                if (float.IsNaN(op.Number) || float.IsInfinity(op.Number)) return Result.Failed;
                float text = Mathf.Clamp(op.Number, BoardPiece.MinText, BoardPiece.MaxText);
                // Values within 0.0001 of the stored one count as unchanged and are not written
                // again.
                if (Mathf.Abs(zdo.GetFloat(BoardPiece.KeyText, -1f) - text) < 0.0001f)
                    return Result.NoChange;
                zdo.Set(BoardPiece.KeyText, text);
                return Result.Done;
            }

            string raw = zdo.GetString(GroupBoardPlugin.ZdoKey, "") ?? "";
            List<GroupBoardPlugin.TaskItem> list = GroupBoardPlugin.Parse(raw);
            Result result = ApplyTo(list, op);
            // The count is taken after the change, even when the result is not Done.
            count = list.Count;
            if (result != Result.Done) return result;

            string serialized = GroupBoardPlugin.Serialize(list);
            // A change that leaves the text identical, such as an edit to the same words, is not
            // written, so the sign's data is not touched.
            if (serialized == raw) return Result.NoChange;

            zdo.Set(GroupBoardPlugin.ZdoKey, serialized);
            return Result.Done;
        }

        // The list alone, which is the whole of what an op can say about itself.
        internal static Result ApplyTo(List<GroupBoardPlugin.TaskItem> list, Op op)
        {
            // An empty task id matches nothing, so every case that needs a task sees null.
            GroupBoardPlugin.TaskItem t = op.TaskId.Length == 0
                ? null
                : list.FirstOrDefault(x => x.Id == op.TaskId);

            switch (op.Kind)
            {
                case Kind.Add:
                    // An id the asker made is what makes a resend harmless:
                    // the same add arriving twice is not added twice.
                    if (op.TaskId.Length == 0 || op.Text.Length == 0) return Result.Failed;
                    if (t != null) return Result.NoChange;
                    // The duplicate check comes before the limit, so a resent add on a full board
                    // still answers NoChange.
                    if (list.Count >= GroupBoardPlugin.MaxTasks.Value) return Result.Full;
                    list.Add(new GroupBoardPlugin.TaskItem
                    {
                        Id = op.TaskId, Done = false, Author = op.Who, DoneBy = "",
                        Text = op.Text
                    });
                    return Result.Done;

                case Kind.Edit:
                    if (t == null) return Result.NotFound;
                    if (op.Text.Length == 0) return Result.Failed;
                    t.Text = op.Text;
                    return Result.Done;

                case Kind.Tick:
                    if (t == null) return Result.NotFound;
                    t.Done = op.Flag;
                    t.DoneBy = op.Flag ? op.Who : "";
                    return Result.Done;

                case Kind.Delete:
                    if (t == null) return Result.NotFound;
                    // Every task with this id is removed, not just the first.
                    list.RemoveAll(x => x.Id == op.TaskId);
                    return Result.Done;

                case Kind.Move:
                    // Both tasks must exist, and moving a task onto itself counts as NotFound.
                    if (t == null || op.Other == op.TaskId
                        || !list.Any(x => x.Id == op.Other)) return Result.NotFound;
                    list.Remove(t);
                    // The target's index is found after the removal, because removing shifts later
                    // positions. For [A,B,C] with A moved after C: removing gives [B,C], i is 1,
                    // and inserting at 2 gives [B,C,A].
                    int i = list.FindIndex(x => x.Id == op.Other);
                    list.Insert(op.Flag ? i + 1 : i, t);
                    return Result.Done;

                case Kind.ClearDone:
                    return list.RemoveAll(x => x.Done) > 0 ? Result.Done : Result.NoChange;

                default:
                    return Result.Failed;
            }
        }
    }
}
