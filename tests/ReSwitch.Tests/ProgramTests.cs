/*
 * Runs the built ReSwitch.dll as a child process through `dotnet`, feeding typed answers on
 * standard input and checking its console output. Each run gets a current size and a
 * comma-separated mode list through environment variables, and `LD_LIBRARY_PATH` points the native
 * loader at the test output directory. Slow runs are started once as static tasks and awaited by
 * separate facts, while quick runs are started inside their own test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ReSwitch.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The duplicate 1280x720 is listed once in the menu, which test output shows sorted
        /// ascending, so choice "2" means 1280 x 720.
        /// </summary>
        private const string ListedModes = "1920x1080,1280x720,1280x720,800x600";

        // Runs that wait the program's 60-second countdown start side by side when the class is first used
        private static readonly Task<string> switchAndRestore = Run("1920x1080", ListedModes, "2", "Y");
        private static readonly Task<string> switchAndKeep = Run("1920x1080", ListedModes, "1", "N");
        private static readonly Task<string> typedSize = Run("1024x768", "", "800", "600", "N");
        private static readonly Task<string> refusedSize = Run("1024x768", "", "4000", "3000");
        /// <summary>
        /// The original 2560x1440 is absent from the single listed mode, and this run expects the
        /// restore to be reported as failing.
        /// </summary>
        private static readonly Task<string> refusedRestore = Run("2560x1440", "1920x1080", "1", "Y");

        [Fact]
        public async Task ListsSwitchesAndRestores()
        {
            string output = await switchAndRestore;
            Assert.Contains("\n1. 800 x 600\n2. 1280 x 720\n3. 1920 x 1080\n\n", output);
            Assert.Contains("will take effect in 60 seconds", output);
            Assert.Contains("Resolution changed to 1280 x 720 successfully.", output);
            Assert.Contains("Original resolution restored: 1920 x 1080", output);
        }

        [Fact]
        public async Task KeepsTheNewResolution()
        {
            string output = await switchAndKeep;
            Assert.Contains("Resolution changed to 800 x 600 successfully.", output);
            Assert.Contains("Original resolution not restored. Exiting.", output);
        }

        [Fact]
        public async Task ChoosesAgainWhenAlreadySet()
        {
            // Picking 3 (the current 1920x1080) and answering Y to choose again reprints the menu;
            // the second pick of 3 followed by N leaves without a change.
            string output = await Run("1920x1080", ListedModes, "3", "Y", "3", "N");
            // Splitting on a phrase yields one more piece than its occurrences, so Length - 1
            // counts them.
            Assert.Equal(2, output.Split("is already set").Length - 1);
            Assert.Equal(2, output.Split("3. 1920 x 1080").Length - 1);
            Assert.Contains("Exiting without changes.", output);
            Assert.DoesNotContain("will take effect", output);
        }

        [Fact]
        public async Task TypesASizeWhenNoneListed()
        {
            string output = await typedSize;
            Assert.Contains("No supported resolutions were detected.", output);
            Assert.Contains("Resolution changed to 800 x 600 successfully.", output);
        }

        [Theory]
        [InlineData("1920x1080", ListedModes, "x", "Invalid selection.")]
        [InlineData("1920x1080", ListedModes, "4", "Invalid selection.")]
        [InlineData("1024x768", "", "abc", "Invalid width.")]
        [InlineData("1024x768", "", "800\n0", "Invalid height.")]
        [InlineData("", ListedModes, "", "Error: Could not get current display settings.")]
        public async Task StopsOnBadInputOrNoDisplay(string current, string modes, string typed, string expected)
        {
            Assert.Contains(expected, await Run(current, modes, typed));
        }

        [Fact]
        public async Task ReportsARefusedSize()
        {
            Assert.Contains("Error: Resolution change failed. The resolution may not be supported.", await refusedSize);
        }

        [Fact]
        public async Task ReportsARefusedRestore()
        {
            Assert.Contains("Error: Could not restore original resolution.", await refusedRestore);
        }

        private static async Task<string> Run(string current, string modes, params string[] typed)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ReSwitch.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
            start.Environment["USER32_CURRENT"] = current;
            start.Environment["USER32_MODES"] = modes;
            using Process process = Process.Start(start);
            // Every answer is sent at once, each ending with a newline.
            process.StandardInput.Write(string.Join("\n", typed) + "\n");
            // Closing stdin means no further answers can arrive.
            process.StandardInput.Close();
            // Two minutes covers the 60-second countdown; WaitAsync throws TimeoutException if
            // output has not ended by then.
            string output = await process.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromMinutes(2));
            await process.WaitForExitAsync();
            // Every case, including the error ones, must exit with code 0.
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }
}
