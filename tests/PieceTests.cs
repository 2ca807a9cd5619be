/*
 * Exercises the hammer piece and the face drawn on a board: recipe parsing and live recipe
 * changes, the look of the cloned sign, how the face text grows, shrinks and hides, and the
 * per-board size and text size kept in the board's shared object. Each test drives a scripted game
 * through w.Do commands, then reads back the text it reports, the sign's widget or values stored
 * under BoardPiece keys.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Jotunn.Configs;
using Xunit;

namespace GroupBoard.Tests
{
    public class PieceTests
    {
        [Fact]
        public void Hammer_ClonesTheSignAndCostsTheGoodPairsOfTheRecipe()
        {
            // Of Wood:x, Stone:3 and Coal, only Stone:3 has a whole positive count, so the hammer
            // lists just Stone 3.
            using (var w = Game.Start("[1 - Host]\nGroup board recipe = Wood:x,Stone:3,Coal\n"))
            {
                Assert.Contains("Group board (Workbench): Stone 3, icon 64x64", w.Do("hammer"));
                w.Do("build board");
                Sign s = w.Target;
                // The piece is a sign clone with its own name and default text, scaled to 2.3,
                // with supports turned off on its WearNTear.
                Assert.Equal(("Group board", "To-do", 2.3f, false),
                    (s.m_name, s.m_defaultText, s.transform.localScale.x, s.GetComponent<WearNTear>().m_supports));
            }
            // Wood:0 and a bare Coal leave no usable pair, so the recipe falls back to Wood 6, the
            // same result a null setting gives in the theory below.
            using (var w = Game.Start("[1 - Host]\nGroup board recipe = Wood:0,Coal\n"))
                Assert.Contains("Group board (Workbench): Wood 6, icon", w.Do("hammer"));
        }

        [Theory]
        [InlineData(" Stone : 3 ,FineWood:2", "Stone 3,FineWood 2")]
        [InlineData("Wood:x,Coal,Stone:1:2,Coal:-1", "Wood 6")]
        [InlineData(null, "Wood 6")]
        public void ParseRecipe_KeepsExactPositivePairs(string recipe, string expected)
        {
            // ParseRecipe is private and static, so it is reached by reflection and invoked with
            // no instance.
            var parse = typeof(GroupBoardPlugin).GetMethod("ParseRecipe", BindingFlags.NonPublic | BindingFlags.Static);
            var got = (RequirementConfig[])parse.Invoke(null, new object[] { recipe });
            Assert.Equal(expected, string.Join(",", got.Select(r => r.Item + " " + r.Amount)));
        }

        [Fact]
        public void RecipeChangedWhileRunning_TakesTheItemsTheGameHas()
        {
            using var w = Game.Start();
            w.Do("set 1 - Host/Group board recipe=Stone:4,FineWood:2");
            Assert.Contains("Group board (Workbench): Stone 4, FineWood 2, icon", w.Do("hammer"));
            Assert.Contains("[Warning:GroupBoard] Group board recipe: there is no item called 'Gold', so it is left out.",
                w.Do("set 1 - Host/Group board recipe=Gold:1,Coal:2"));
            Assert.Contains("Group board (Workbench): Coal 2, icon", w.Do("hammer"));
            // When every item named is unknown, the hammer keeps showing the last accepted cost,
            // Coal 2.
            w.Do("set 1 - Host/Group board recipe=Gold:1");
            Assert.Contains("Group board (Workbench): Coal 2, icon", w.Do("hammer"));
        }

        [Fact]
        public void Face_CountsDoneTasks_SaysAllDone_HidesFromNonReaders_AndComesBack()
        {
            using var w = Game.Board("Buy wood");
            w.Do("tick 1");
            Assert.Contains("  | To-do\n  | All done! · press E\n  | 1 done\n", w.Do("face"));
            // After a one-second wait the overwritten widget shows the board's own face again.
            w.Target.m_textWidget.text = "Hello";
            w.Do("wait 1");
            Assert.Contains("  | All done! · press E\n", w.Do("face"));
            // Once the sign is marked unviewable, the face shows question marks in place of the
            // new name.
            typeof(Sign).GetField("m_isViewable", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w.Target, false);
            w.Do("rename Secret");
            Assert.Contains("  | ????????????\n", w.Do("face"));
        }

        [Fact]
        public void Face_FewTasksGrow_ManyAreCutWithMore()
        {
            using var w = Game.Board("One");
            float few = w.Target.m_textWidget.fontSize;
            Assert.True(few > 13f, "one task grows past the base size of about 13: " + few);
            var list = Enumerable.Range(1, 30).Select(i => new GroupBoardPlugin.TaskItem
                { Id = "t" + i, Author = "Alice", DoneBy = "", Text = "Task " + i }).ToList();
            // Thirty tasks are written straight into the shared object; the face must list some of
            // them and count the rest in '+N more', so listed plus N equals 30.
            w.Zdo().Set(GroupBoardPlugin.ZdoKey, GroupBoardPlugin.Serialize(list));
            w.Do("wait 1");
            string face = w.Do("face");
            int shown = Regex.Matches(face, @"\| - Task").Count;
            Match more = Regex.Match(face, @"\+(\d+) more · press E to see all");
            Assert.True(more.Success && shown > 0);
            Assert.Equal(30, shown + int.Parse(more.Groups[1].Value));
        }

        [Fact]
        public void BoardSize_ScalesTheBoardAndItsColliders_OnlyOnAGroupBoard()
        {
            using var w = Game.Board();
            Assert.Contains("scale 1.6, colliders 1.6", (w.Do("click Small"), w.Do("face")).Item2);
            Assert.Contains("scale 3.1, colliders 3.1", (w.Do("click Large"), w.Do("face")).Item2);
            Assert.Contains("[ ] Small  [ ] Medium  [x] Large", w.Do("screen"));
            Assert.Contains("scale 2.3, colliders 2.3", (w.Do("click Medium"), w.Do("face")).Item2);
            // A change still waiting for its owner's answer doesn't show on the next board opened.
            w.Do("peer 2 joins");
            w.Do("peer 2 owns");
            w.Do("peer 2 leaves");
            // Peer 2 has left, so these size and text-size changes get no answer; the next board
            // still shows Medium and 1.3, not Large and 1.5.
            w.Do("click Large");
            w.Do("slide 1.5");
            w.Do("key Escape");
            w.Do("build board");
            w.Do("use");
            Assert.Contains("[ ] Small  [x] Medium  [ ] Large", w.Do("screen"));
            Assert.Contains("<1.3>  130%", w.Do("screen"));
            w.Do("key Escape");
            w.Do("build sign Todo: Camp");
            w.Do("use");
            Assert.DoesNotContain("Board size", w.Do("screen"));
        }

        [Fact]
        public void TextSize_SlidesAndStepsInTenthsWithinItsRange()
        {
            using var w = Game.Start("[3 - Look]\nBoard text size = 1.8\n");
            w.Do("build board");
            w.Do("use");
            Assert.Contains("<1.8>  180%", w.Do("screen"));
            // Slider values are rounded to tenths: 1.54 shows as 1.5, and one step down stores
            // 1.4.
            w.Do("slide 1.54");
            Assert.Contains("<1.5>  150%", w.Do("screen"));
            w.Do("click -");
            Assert.Equal(1.4f, w.Zdo().GetFloat(BoardPiece.KeyText), 3);
            // At 2, the top of the range, + leaves the value at 2; at 0.7, the bottom, - leaves it
            // at 0.7.
            w.Do("slide 2");
            w.Do("click +");
            Assert.Contains("<2>  200%", w.Do("screen"));
            w.Do("slide 0.7");
            w.Do("click -");
            Assert.Equal(0.7f, w.Zdo().GetFloat(BoardPiece.KeyText), 3);
            // With more tasks than fit, the face's letters follow the text size.
            w.Zdo().Set(GroupBoardPlugin.ZdoKey, string.Join("\n", Enumerable.Range(1, 30).Select(i => $"t{i}\t0\tAl\t\tTask {i}")));
            w.Do("wait 1");
            float small = w.Target.m_textWidget.fontSize;
            w.Do("slide 2");
            Assert.True(w.Target.m_textWidget.fontSize > small * 1.5f);
        }

        [Fact]
        public void TextScale_FallsBackToTheSettingAndClamps()
        {
            using var w = Game.Start("[3 - Look]\nBoard text size = 0.9\n");
            w.Do("build board");
            // With no shared object, or with NaN stored, the value is the Board text size setting,
            // 0.9; a stored 5 is clamped to 2.
            Assert.Equal(0.9f, BoardPiece.TextScale(null));
            w.Zdo().Set(BoardPiece.KeyText, float.NaN);
            Assert.Equal(0.9f, BoardPiece.TextScale(w.Zdo()));
            w.Zdo().Set(BoardPiece.KeyText, 5f);
            Assert.Equal(2f, BoardPiece.TextScale(w.Zdo()));
        }
    }
}
