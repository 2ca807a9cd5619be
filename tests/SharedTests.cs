/*
 * Checks how a change to a board owned by another player's game travels. The change is sent to the
 * owner's game, applied there and answered with a result such as Done, Full or not found, and this
 * game then acts on that answer or resends when none comes. Peers joining, owning and leaving are
 * scripted, and the shared object is edited directly to set up races.
 */
using Xunit;
using Object = UnityEngine.Object;

namespace GroupBoard.Tests
{
    public class SharedTests
    {
        [Fact]
        public void AChange_IsMadeByTheOwnersGame_AndAnswered()
        {
            using var w = Game.Board();
            w.Do("peer 2 joins");
            w.Do("peer 2 owns");
            w.Do("type Feed pigs");
            Assert.Contains("Board change 'add ", w.Do("key Return"));
            Assert.Contains("was made by the board's owner, another player's game (peer 2): Done", Game.Log.ToString());
            Assert.Contains("[ ]  Feed pigs  added by Alice", w.Do("screen"));
            Assert.Contains("  | - Feed pigs\n", w.Do("face"));
        }

        [Fact]
        public void NoAnswer_SendsAgain_AndTheThirdTryTakesTheBoardOver()
        {
            using var w = Game.Board();
            w.Do("peer 2 joins");
            w.Do("peer 2 owns");
            w.Do("peer 2 leaves");
            w.Do("type Lost one");
            w.Do("key Return");
            Assert.Contains("[ ]  Lost one  added by Alice", w.Do("screen"));
            // With peer 2 gone, the change is resent within three seconds; on the third try this
            // game takes ownership, which the owner id 1 below confirms.
            Assert.Contains("no answer from the board's owner (peer 2); sending it again (try 2 of 3).", w.Do("wait 3"));
            Assert.Contains("(try 3 of 3, this game takes the board over)", w.Do("wait 4"));
            Assert.Equal(1, w.Zdo().GetOwner());
            // The task appears once, so applying it after the takeover does not add a second copy
            // of the row already shown.
            Assert.Single(GroupBoardPlugin.Parse(GroupBoardPlugin.ReadRaw(w.Target)));
        }

        [Fact]
        public void NotOwner_SendsAgainWithinASecond_ToTheNewOwner()
        {
            using var w = Game.Board();
            w.Do("peer 2 joins");
            w.Do("peer 3 joins");
            w.Do("peer 2 owns");
            // Typing x and Enter in one frame sends the add to peer 2 just before ownership moves
            // to peer 3.
            Game.Keys("x\n");
            w.Frame();
            w.Do("peer 3 owns");
            w.Do("wait 0.5");
            string log = Game.Log.ToString();
            Assert.Contains("reached a game that doesn't own the board any more (peer 2); sending it again shortly.", log);
            Assert.Contains("another player's game (peer 3): Done", log);
        }

        [Fact]
        public void Full_PutsTheTextBackInTheBox()
        {
            using var w = Game.Start("[1 - Host]\nMax tasks = 5\n");
            w.Do("build board");
            w.Do("use");
            foreach (string t in new[] { "A", "B", "C", "D" }) { w.Do("type " + t); w.Do("key Return"); }
            Game.Keys("E\n");
            w.Frame();
            // After A to D are added, E is sent while another player's row is written in, so the
            // board already holds five tasks when E is applied and the typed E goes back into the
            // box.
            w.Zdo().Set(GroupBoardPlugin.ZdoKey, GroupBoardPlugin.ReadRaw(w.Target) + "\nz\t0\tBo\t\tOther's");
            string said = w.Do("wait 1");
            Assert.Contains("was not made by the board's owner (peer 1): Full.", said);
            Assert.Contains("HUD: The board is full (5 tasks).", said);
            Assert.Contains("{E_}", w.Do("screen"));
        }

        [Fact]
        public void NotFound_DropsTheLocalChange_AndReadsTheBoardAgain()
        {
            using var w = Game.Board("A");
            w.Do("peer 2 joins");
            w.Do("peer 2 owns");
            UnityEngine.Engine.Input.Add(UnityEngine.Event.Click("", 1));
            w.Frame();
            // Emptying the stored list before the answer arrives removes the clicked task, so the
            // answer says it is gone and the window reads the board again.
            w.Zdo().Set(GroupBoardPlugin.ZdoKey, "");
            string said = w.Do("wait 1");
            Assert.Contains("The task is gone (someone else removed it first).", said);
            Assert.Contains("No tasks yet.", w.Do("screen"));
        }

        [Fact]
        public void ABoardGoneFromTheGame_DropsItsChange()
        {
            using var w = Game.Board();
            w.Do("peer 2 owns");
            w.Do("type Lost");
            w.Do("key Return");
            Object.Destroy(w.Target.gameObject);
            Assert.Contains("dropped: the board is gone from this game (out of range or removed).", w.Do("wait 4"));
        }
    }
}
