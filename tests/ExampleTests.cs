/*
 * Plays the readme's session as commands to a fresh world and checks its text output: the hammer
 * entry, the board's face before and after a task, the hover text, the window's task row and the
 * config file.
 */
using System.IO;
using Xunit;

namespace GroupBoard.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void TheReadmeSession_BuildsABoardAndAddsATask()
        {
            using var w = Game.Start(out string folder);
            Assert.Contains("Misc:\n  Group board (Workbench): Wood 6, Coal 1, icon 64x64", w.Do("hammer"));
            w.Do("build board");
            Assert.Contains("  | To-do\n  | No tasks yet · press E\n", w.Do("face"));
            string look = w.Do("look");
            Assert.Contains("To-do: 0 open, 0 done", look);
            Assert.Contains("[E] Open board", look);
            w.Do("use");
            w.Do("type Buy wood");
            w.Do("key Return");
            w.Do("wait 1");
            Assert.Contains("[ ]  Buy wood  added by Alice", w.Do("screen"));
            Assert.Contains("  | - Buy wood\n", w.Do("face"));
            // Game.Start writes no config when given none, so this file must come from the
            // plug-in's run in the new folder.
            Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", "sylero.GroupBoard.cfg")));
        }
    }
}
