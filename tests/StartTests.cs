/*
 * Starts the example twice against one fresh config directory. The first run must load the
 * plug-in, apply every patch and write the default config file. The file is then edited to turn on
 * VerboseLogging. The second run must pick up that change, show the voice patch status and log no
 * warnings.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace UniversalCartHitch.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadsPatchesEverythingAndWritesThenReadsTheConfig()
        {
            string config = ExampleRun.NewConfigDir();
            // The "patches" command after the wait prints the patch summary checked below.
            string first = ExampleRun.Run("wait 3\npatches\n", config);

            Assert.Matches(@"\[Info   :Universal Cart Attachments\] Torvono\.UniversalCartHitch v1\.0\.0 has loaded! Build id [0-9a-f]{8} ", first);
            Assert.Matches(@"patches: \d+ applied, 0 not applied", first);
            Assert.DoesNotContain("NOT applied", first);
            // Verbose logging is off by default, so the status line stays hidden.
            Assert.DoesNotContain("CartCam voice: patches", first);

            string file = Path.Combine(config, "Torvono.UniversalCartHitch.cfg");
            string text = File.ReadAllText(file);
            // Settings are counted as lines that begin with a word followed by " = ". Adding or
            // removing a setting changes the expected 127.
            Assert.Equal(127, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);

            // The replace only works while the default line reads exactly "VerboseLogging =
            // false"; otherwise the file stays unchanged.
            File.WriteAllText(file, text.Replace("VerboseLogging = false", "VerboseLogging = true"));
            string second = ExampleRun.Run("wait 1\n", config);

            Assert.Contains("[Info   :Universal Cart Attachments] CartCam voice: patches - routing patched, speaker start patched, decoded frames patched", second);
            Assert.DoesNotContain("[Warning:", second);
            // The edited value survives the second run, so loading the config did not reset it to
            // the default.
            Assert.Contains("VerboseLogging = true", File.ReadAllText(file));
        }
    }
}
