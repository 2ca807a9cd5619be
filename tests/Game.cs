using System;
using System.IO;
using System.Reflection;
using System.Text;
using GroupBoard.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GroupBoard.Tests
{
    /// <summary>Starts the example's world in a folder of its own, as a new run of the game.</summary>
    internal static class Game
    {
        /// <summary>Everything the world printed since it started.</summary>
        public static StringBuilder Log = new StringBuilder();

        public static World Start(string cfg = null) => Start(out _, cfg);

        public static World Start(out string folder, string cfg = null)
        {
            folder = Path.Combine(Path.GetTempPath(), "groupboard-" + Guid.NewGuid().ToString("N"));
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "sylero.GroupBoard.cfg"), cfg);
            }
            // The plug-in's statics last a whole run of the game; each test is a run of its own.
            foreach (string f in new[] { "s_appliedLogs", "s_problemLogs", "s_answeredLogs" }) Static(typeof(BoardOps), f, 0);
            Static(typeof(FileLog), "s_disk", null);
            Static(typeof(FileLog), "s_looked", false);
            Log = new StringBuilder();
            return new World(folder, line => Log.AppendLine(line));
        }

        private static void Static(Type t, string field, object value) =>
            t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        /// <summary>A Group board in front of the player, its window open, with these tasks added.</summary>
        public static World Board(params string[] tasks)
        {
            World w = Start();
            w.Do("build board");
            w.Do("use");
            foreach (string t in tasks) { w.Do("type " + t); w.Do("key Return"); }
            return w;
        }

        /// <summary>Typed keys, all in the next frame: text, with \n for Enter.</summary>
        public static void Keys(string keys)
        {
            foreach (char c in keys) Engine.Input.Add(c == '\n' ? Event.Key(KeyCode.Return) : Event.Char(c));
        }

        public static ZDO Zdo(this World w) => w.Target.GetComponent<ZNetView>().GetZDO();
    }
}
