/*
 * Runs the patcher's startup against a throwaway game folder and checks what it logs and what it
 * leaves on disk. The constructor builds a fresh folder under the temp path and points BepInEx's
 * shared paths at it. Each test plants helper DLLs before calling Initialize, which captures the
 * console while the patcher runs. Dispose then deletes the whole folder.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using Xunit;

namespace Galnovo.WorldFixes.Tests
{
    // One class, so the tests run one at a time: the paths and the console are shared.
    public class PatcherTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps every test's folder apart from the others and from
        /// earlier runs.
        /// </summary>
        private readonly string game = Path.Combine(Path.GetTempPath(), "worldfixes-" + Guid.NewGuid().ToString("N"));
        private readonly string plugins;
        private readonly string cache;

        public PatcherTests()
        {
            plugins = Path.Combine(game, "BepInEx", "plugins");
            cache = Path.Combine(game, "BepInEx", "cache", "WorldFixes");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(Path.Combine(game, "Managed"));
            // These paths are static, so each test sets all three again before it runs.
            Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
            Paths.PluginPath = plugins;
            Paths.ManagedPath = Path.Combine(game, "Managed");
        }

        public void Dispose() { Directory.Delete(game, true); }

        /// <summary>
        /// Swaps the console writer so the log sources' output lands in a string. The finally
        /// restores it even if Initialize throws; otherwise later tests would write into a
        /// discarded writer.
        /// </summary>
        private static string Initialize()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { Patcher.Initialize(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        /// <summary>
        /// Writes a fake helper DLL holding the given text, so its bytes can be compared after the
        /// run.
        /// </summary>
        private string Helper(string folder, string content)
        {
            Directory.CreateDirectory(Path.Combine(plugins, folder));
            var file = Path.Combine(plugins, folder, "WesleysInteriorShenanigans.dll");
            File.WriteAllText(file, content);
            return file;
        }

        [Fact]
        public void NoHelperIsReportedAsNotInstalled()
        {
            Assert.Contains("[Info: World Fixes] Wesley helper not installed; nothing to repair.", Initialize());
        }

        [Fact]
        public void TwoCopiesAreWarnedAboutAndLeftAlone()
        {
            var first = Helper("A", "first copy");
            // The second copy sits two levels deep, so the warning must also cover nested
            // subfolders.
            var second = Helper(Path.Combine("B", "C"), "second copy");
            Assert.Contains("[Warning: World Fixes] Multiple Wesley helper DLLs found.", Initialize());
            Assert.Equal("first copy", File.ReadAllText(first));
            Assert.Equal("second copy", File.ReadAllText(second));
        }

        [Fact]
        public void UnknownBuildIsSkippedWithoutChanges()
        {
            var file = Helper("Wesley", "not the recognised build");
            Assert.Contains("[Info: World Fixes] Unrecognized Wesley helper version; skipped without changes.", Initialize());
            Assert.Equal("not the recognised build", File.ReadAllText(file));
            // A skipped build must not create the cache folder.
            Assert.False(Directory.Exists(cache));
        }

        [Fact]
        public void MissingPluginFolderIsLoggedAsError()
        {
            // With the plugin folder gone, the expected exception has to be logged as an error
            // rather than escape Initialize.
            Directory.Delete(plugins);
            Assert.Contains("[Error: World Fixes] Wesley repair could not be applied: System.IO.DirectoryNotFoundException", Initialize());
        }

        [Fact]
        public void HashIsUpperCaseHexWithoutDashes()
        {
            // The expected value is 64 uppercase hex digits for 32 bytes, with no separators.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", WesleyRepair.Hash(Encoding.ASCII.GetBytes("abc")));
        }
    }
}
