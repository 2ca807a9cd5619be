/*
 * Starts the game with a config written in the old section layout, then reads the saved config
 * file and the log back from the game folder. It checks that values move to their new sections,
 * that a bad old value gives way to its default, and that the plugin has patched Sign.Awake and
 * logged that it loaded.
 */
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace GroupBoard.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_SavesSettingsInTheirSections_CarriesOldKeys_PatchesAndLogs()
        {
            using var w = Game.Start(out string folder, "[1 - Board]\nMax tasks = 12\nClose distance = x\n\n[2 - Look]\nScale = 1.5\n");
            string cfg = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "sylero.GroupBoard.cfg"));
            // Eight '# Setting type:' lines mean each setting is written exactly once, with no
            // copy left under an old section.
            Assert.Equal(8, Regex.Matches(cfg, "# Setting type:").Count);
            Assert.Contains("[1 - Host]\n\n## The most tasks one board can hold. Set by the host.\n# Setting type: Int32\n"
                + "# Default value: 50\n# Acceptable value range: From 5 to 200\nMax tasks = 12\n", cfg);
            Assert.Contains("[2 - Window]", cfg);
            Assert.Contains("## Size of the board window. Each player's own setting.", cfg);
            Assert.Contains("Scale = 1.5", cfg);
            Assert.Contains("[3 - Look]", cfg);
            // An old value that does not parse is dropped, and the default stays.
            Assert.Contains("Close distance = 8\n", cfg);
            Assert.DoesNotContain("[1 - Board]", cfg);
            Assert.DoesNotContain("[2 - Look]", cfg);
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Sign), "Awake")));
            Assert.Contains("GroupBoard 1.1.1 loaded.", File.ReadAllText(Path.Combine(folder, "BepInEx", "LogOutput.log")));
        }
    }
}
