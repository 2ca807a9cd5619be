/*
 * Drives the board window through opening and closing, adding, ticking, editing, moving, deleting
 * and clearing tasks, and checks the stored list after each step. It also calls the list rules
 * directly: which result ApplyTo returns for each kind of change, how rows are written to and read
 * from their tab-separated text, and how an Op is cleaned and cut when read back from a package.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static GroupBoard.BoardOps;

namespace GroupBoard.Tests
{
    public class WindowTests
    {
        [Fact]
        public void Window_OpensOnE_ClosesOnEscCloseAndDistance()
        {
            using var w = Game.Board();
            Assert.Contains("Text input visible: yes", w.Do("screen"));
            Assert.Contains("The window closes.", w.Do("key Escape"));
            Assert.Contains("(no window)\nText input visible: no", w.Do("screen"));
            w.Do("use");
            Assert.Contains("The window closes.", w.Do("click Close"));
            w.Do("use");
            // A walk of 5 keeps the window open, and a further walk of 2 closes it.
            Assert.DoesNotContain("closes", w.Do("walk 5"));
            Assert.Contains("The window closes.", w.Do("walk 2"));
        }

        [Fact]
        public void Add_ByEnterOrButton_IgnoresEmpty_CutsLongText_RefusesAFullBoard()
        {
            using var w = Game.Board("A");
            w.Do("type B");
            w.Do("click Add");
            // After the Add click the box is empty, so Return adds nothing, and only B and the c
            // row join A.
            w.Do("key Return");
            w.Do("set 1 - Host/Max task length=20");
            w.Do("type " + new string('c', 25));
            w.Do("key Return");
            string screen = w.Do("screen");
            Assert.Contains("[ ]  B  added by Alice", screen);
            Assert.Contains("[ ]  " + new string('c', 20) + "  added by Alice", screen);
            Assert.Contains("3 open, 0 done", screen);
            Assert.Contains("{_}  [Add]", screen);
            w.Do("set 1 - Host/Max tasks=5");
            // With the limit at 5 and three tasks stored, D and E fill the board and F is refused
            // with a HUD message.
            foreach (string t in new[] { "D", "E", "F" }) { w.Do("type " + t); w.Do("key Return"); }
            Assert.Contains("HUD: The board is full (5 tasks). Clear finished ones first.", Game.Log.ToString());
            Assert.Equal(5, GroupBoardPlugin.Parse(GroupBoardPlugin.ReadRaw(w.Target)).Count);
        }

        [Fact]
        public void Tick_MarksDoneByThePlayer_AndAgainReopens()
        {
            using var w = Game.Board("A", "B");
            w.Do("tick 1");
            // A ticked task is listed below the open ones; arrows in parentheses are not offered,
            // so B, the only open task, can move neither way.
            Assert.Contains("[ ]  B  added by Alice  (▲)  (▼)  [Edit]  [✕]\n[x]  ✓ A  added by Alice, done by Alice", w.Do("screen"));
            w.Do("tick 2");
            Assert.Contains("[ ]  A  added by Alice  (▲)  [▼]", w.Do("screen"));
        }

        [Fact]
        public void Edit_SavesByButtonOrEnter_CancelAndEmptyLeaveTheTask()
        {
            using var w = Game.Board("A");
            w.Do("click Edit");
            Assert.Contains("{A_}  |  [Save]  [Cancel]", w.Do("screen"));
            w.Do("type  b");
            w.Do("click Save");
            w.Do("click Edit");
            w.Do("type  c");
            w.Do("key Return");
            w.Do("click Edit");
            w.Do("type  d");
            w.Do("click Cancel");
            w.Do("click Edit");
            // Six backspaces clear the five characters of 'A b c'; saving an empty text, like
            // Cancel, leaves the task unchanged.
            for (int i = 0; i < 6; i++) w.Do("key Backspace");
            w.Do("key Return");
            Assert.Contains("[ ]  A b c  added by Alice", w.Do("screen"));
        }

        [Fact]
        public void DeleteMoveAndClearDone_ChangeTheList()
        {
            using var w = Game.Board("A", "B", "C", "D");
            w.Do("click ✕ 4");
            w.Do("click ▼ 1");
            w.Do("click ▲ 3");
            // Deleting D, then moving A down and C up, turns A B C D into B C A.
            Assert.Equal("B C A", string.Join(" ", Tasks(w)));
            w.Do("tick 1");
            w.Do("tick 1");
            // Ticked B and C are listed after open A, so row 2 is B; moving it down swaps it with
            // C, giving the stored order C B A.
            Assert.Contains("[x]  ✓ B  added by Alice, done by Alice  (▲)  [▼]", w.Do("screen"));
            w.Do("click ▼ 2");
            Assert.Equal("C B A", string.Join(" ", Tasks(w)));
            w.Do("click Clear done");
            Assert.Equal("A", string.Join(" ", Tasks(w)));
        }

        private static IEnumerable<string> Tasks(Example.World w) =>
            GroupBoardPlugin.Parse(GroupBoardPlugin.ReadRaw(w.Target)).Select(t => t.Text);

        [Fact]
        public void ApplyTo_AnswersEachCase()
        {
            using var w = Game.Start("[1 - Host]\nMax tasks = 5\n");
            var list = GroupBoardPlugin.Parse("a\t0\tAl\t\tA\nb\t1\tAl\tBo\tB");
            Result Apply(Kind kind, string id = "", string other = "", string text = "x", bool flag = false) =>
                ApplyTo(list, new Op { Kind = kind, TaskId = id, Other = other, Text = text, Flag = flag, Who = "Cy" });

            // Adding an id already on the list gives NoChange, even on a full board as the n4 case
            // shows; empty text fails.
            Assert.Equal(Result.NoChange, Apply(Kind.Add, "a"));
            Assert.Equal(Result.Failed, Apply(Kind.Add, "c", text: ""));
            Assert.Equal(Result.NotFound, Apply(Kind.Edit, "z"));
            Assert.Equal(Result.NotFound, Apply(Kind.Tick, "z"));
            Assert.Equal(Result.NotFound, Apply(Kind.Delete, ""));
            // Moving a task onto itself or onto a missing id gives NotFound; a Size change is not
            // a list change and fails.
            Assert.Equal(Result.NotFound, Apply(Kind.Move, "a", "a"));
            Assert.Equal(Result.NotFound, Apply(Kind.Move, "a", "z"));
            Assert.Equal(Result.Failed, Apply(Kind.Size));
            // With Flag set, a goes after b; ticking it then records Cy as the finisher.
            Assert.Equal(Result.Done, Apply(Kind.Move, "a", "b", flag: true));
            Assert.Equal("b a", string.Join(" ", list.Select(t => t.Id)));
            Assert.Equal(Result.Done, Apply(Kind.Tick, "a", flag: true));
            Assert.Equal("Cy", list[1].DoneBy);
            // Both tasks are done by now, so ClearDone empties the list and a second call changes
            // nothing.
            Assert.Equal(Result.Done, Apply(Kind.ClearDone));
            Assert.Equal(Result.NoChange, Apply(Kind.ClearDone));
            for (int i = 0; i < 5; i++) Apply(Kind.Add, "n" + i);
            Assert.Equal(Result.Full, Apply(Kind.Add, "n9"));
            Assert.Equal(Result.NoChange, Apply(Kind.Add, "n4"));
        }

        [Fact]
        public void ParseAndSerialize_KeepTabsAndNewlinesOutOfTheFields()
        {
            var list = new List<GroupBoardPlugin.TaskItem>
            {
                new GroupBoardPlugin.TaskItem { Id = "a", Done = true, Author = "A\tl", DoneBy = "B\nb", Text = "x\ty\r\nz" },
                new GroupBoardPlugin.TaskItem { Id = "b", Author = "Al", DoneBy = "", Text = "two" }
            };
            string raw = GroupBoardPlugin.Serialize(list);
            // Tabs and newlines inside fields turn into spaces, so a carriage return and newline
            // become two spaces, and done is written as 1 or 0.
            Assert.Equal("a\t1\tA l\tB b\tx y  z\nb\t0\tAl\t\ttwo", raw);
            var back = GroupBoardPlugin.Parse(raw + "\nbroken\tline");
            Assert.Equal(2, back.Count);
            Assert.True(back[0].Done && back[0].Text == "x y  z" && !back[1].Done);
        }

        [Fact]
        public void OpRead_CleansCutsAndChecksTheFormat()
        {
            using var w = Game.Start("[1 - Host]\nMax task length = 20\n");
            var op = new Op { OpId = "op", Kind = Kind.Edit, TaskId = "id\twith\nbreaks-and-more", Text = " a\tb " + new string('c', 30), Who = "Al\n" };
            Op back = Op.Read(op.ToPackage());
            // The task id is cut to 16 characters, and the text is trimmed and cut to the
            // 20-character Max task length: 'a b ' plus 16 c's.
            Assert.Equal(("op", Kind.Edit, "id with breaks-a"), (back.OpId, back.Kind, back.TaskId));
            Assert.Equal("a b " + new string('c', 16), back.Text);
            Assert.Equal("Al", back.Who);

            var other = new ZPackage();
            other.Write(2);
            other.Write("op2");
            other.Write((int)Kind.Add);
            // For a package led by 2, Read keeps the op id but leaves Kind at 0, which ApplyTo
            // answers with Failed.
            Op refused = Op.Read(other);
            Assert.Equal(("op2", (Kind)0), (refused.OpId, refused.Kind));
            Assert.Equal(Result.Failed, ApplyTo(new List<GroupBoardPlugin.TaskItem>(), refused));
        }
    }
}
