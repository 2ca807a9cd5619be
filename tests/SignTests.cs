/*
 * Covers how a sign is recognised as a board by a to-do mark in its text, and what a player sees
 * there. That includes the hover text with counts and the first open tasks, renaming through the
 * game's own input, and the refusal of every change inside a ward. Plain signs keep the game's
 * normal text input.
 */
using System.Linq;
using Xunit;

namespace GroupBoard.Tests
{
    public class SignTests
    {
        [Fact]
        public void Hover_ShowsCountsTheFirstOpenTasksAndTheHints()
        {
            using var w = Game.Board("A", "B", "C", "D", "E");
            w.Do("tick 1");
            // With A ticked, four tasks are open; three are listed and the fourth is counted as '…
            // and 1 more'.
            Assert.Contains("\"To-do\"\nTo-do: 4 open, 1 done\n• B\n• C\n• D\n… and 1 more\n[E] Open board\n[Shift + E] Rename board\n", w.Do("look"));
        }

        [Fact]
        public void HoverInfo_CutsLongTasksAndDisarmsTags()
        {
            using var w = Game.Board("<b>" + new string('x', 70), "Two");
            w.Do("set 3 - Look/Tasks shown on hover=1");
            string info = GroupBoardPlugin.HoverInfo(w.Target, "Camp");
            // The 73-character first task is cut to 57 characters plus an ellipsis, and its angle
            // brackets become ‹ › so the tag is shown rather than applied.
            Assert.Equal("\n<color=#e8c170>Camp</color>: 2 open, 0 done\n• ‹b›" + new string('x', 54) + "…\n… and 1 more", info);
            w.Do("set 3 - Look/Tasks shown on hover=0");
            Assert.EndsWith("0 done\n… and 2 more", GroupBoardPlugin.HoverInfo(w.Target, "Camp"));
        }

        [Fact]
        public void TodoSigns_AreBoardsUntilSwitchedOff_PlainSignsKeepTheGamesInput()
        {
            using var w = Game.Start();
            w.Do("build sign Todo: Base");
            Assert.Contains("[Shift + E] Edit sign", w.Do("look"));
            Assert.Contains("The window opens: == Base ==", w.Do("use"));
            w.Do("key Escape");
            w.Do("build sign Shopping");
            Assert.Contains("The game's text input opens", w.Do("use"));
            w.Do("build board");
            w.Do("set 1 - Host/Todo signs=false");
            Assert.Contains("The window opens: == To-do ==", w.Do("use"));
            w.Do("key Escape");
            w.Do("walk 5");
            w.Do("build sign Todo: Base");
            Assert.Contains("The game's text input opens", w.Do("use"));
        }

        [Theory]
        [InlineData("<color=red>TODO - Camp</color>", "Camp")]
        [InlineData("To do: Mine", "Mine")]
        [InlineData("to-do", "To-do")]
        [InlineData("Todo:", "To-do")]
        [InlineData("todolist", null)]
        [InlineData("Shopping", null)]
        public void IsBoard_ReadsTheTodoMark(string text, string title)
        {
            using var w = Game.Start();
            w.Do("build sign " + text);
            Assert.Equal(title != null, GroupBoardPlugin.IsBoard(w.Target, out string got));
            Assert.Equal(title, got);
        }

        [Fact]
        public void Rename_GoesToTheGamesInput_AndTheTitleFollows()
        {
            using var w = Game.Board();
            w.Do("key Escape");
            Assert.Contains("The game's text input opens; you write \"Todo: Camp\"", w.Do("rename Todo: Camp"));
            Assert.Contains("  | Camp\n", w.Do("face"));
            Assert.Contains("The window opens: == Camp ==", w.Do("use"));
        }

        [Fact]
        public void Ward_RefusesEveryChange_KeepsTheTypedText_AndHidesTheRenameHint()
        {
            using var w = Game.Board("A");
            w.Do("ward on");
            Assert.DoesNotContain("Rename board", w.Do("look"));
            w.Do("type wall");
            Assert.Contains("HUD: This board is inside a ward you don't have access to", w.Do("key Return"));
            w.Do("tick 1");
            string screen = w.Do("screen");
            Assert.Contains("{wall_}", screen);
            Assert.Contains("[ ]  A  added by Alice", screen);
            // Exactly two ward messages appear: one for the refused add and one for the refused
            // tick.
            Assert.Equal(2, MessageHud.instance.m_shown.Count(m => m.Contains("ward")));
            w.Do("ward off");
            w.Do("key Return");
            Assert.Contains("[ ]  wall  added by Alice", w.Do("screen"));
        }
    }
}
