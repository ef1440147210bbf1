/*
 * Runs one shared script that presses every developer F key once, in two setups. With RunVerbose
 * each key must spawn or report what it names. Under a config carrying only the verbose logging
 * setting, none of the keys may act.
 */
using Xunit;

namespace UniversalCartHitch.Tests
{
    /// <summary>Job 26: the developer keys, only with DeveloperMode.</summary>
    public class DevKeyTests
    {
        /// <summary>
        /// The script ends with dump (Clone) so that every spawned object appears in one listing
        /// with its active state.
        /// </summary>
        private const string Keys = "aim 0 1 -8\npress F7\npress F11\npress F2\npress F9\npress F10\npress F8\npress F5\n"
            + "press F4\npress F3\npress F12\npress F6\ndump (Clone)\n";

        [Fact]
        public void EachKeySpawnsWhatItSays()
        {
            // A second F4 press after the shared keys, followed by a wait, places the camera again
            // while the viewer opened by the first F4 is still up. This lets the viewer screen be
            // dumped.
            string output = ExampleRun.RunVerbose(Keys + "press F4\nwait 0.2\ndump Screen/Picture\n");

            Assert.Contains("Cart Stacker test spawn: created 'Item Cart Stacker(Clone)' in front of the player.", output);
            Assert.Contains("Belt Connector test spawn: created one in front of the player.", output);
            Assert.Contains("CartCam Kit test spawn: camera created, tablet created. Team now owns 1 kit(s).", output);
            Assert.Contains("Test cart: spawned a Large C.A.R.T. in front of the player.", output);
            Assert.Contains("Test cart: spawned a Pocket C.A.R.T. in front of the player.", output);
            Assert.Contains("Test cube: spawned (built from 'Valuable Small Vase'", output);
            Assert.Contains("Test Huntsman: spawned 6.0 m in front of the player.", output);
            Assert.Matches(@"CartCam test: camera placed [^\n]* effects ON\.", output);
            Assert.Contains("CartCam test: viewer opened.", output);
            // The open viewer shows the camera placed again.
            Assert.Contains("UCA CartCam Viewer/Tablet/Screen/Picture [active] (0.00, 0.00, 0.00) RawImage (shows UCA CartCam View)", output);
            Assert.Contains("detection report: 2 object(s)", output);
            foreach (string spawned in new[] { "Item Cart Stacker", "Item Belt Connector", "Item CartCam", "Item CartCam Tablet",
                         "Item Cart Medium", "Item Cart Small", "Valuable Small Vase", "Enemy - Hunter" })
            {
                // The leading newline forces the spawned name to begin a dump line, so a mention
                // inside a log message cannot satisfy the check.
                Assert.Contains("\n" + spawned + "(Clone) [active]", output);
            }
        }

        [Fact]
        public void NoKeyActsWithoutDeveloperMode()
        {
            string output = ExampleRun.Run(Keys, ExampleRun.NewConfigDir(ExampleRun.VerboseLogging));

            // Finding the last key's command shows that the script ran to its end, so the absences
            // below are not caused by an early stop.
            Assert.Contains("> press F6", output);
            Assert.DoesNotContain("test spawn", output);
            Assert.DoesNotContain("Test c", output);
            Assert.DoesNotContain("Test Huntsman", output);
            Assert.DoesNotContain("CartCam test", output);
            Assert.DoesNotContain("isolation mode", output);
            Assert.DoesNotContain("detection report", output);
            // No clone listed as active means none of the keys spawned anything.
            Assert.DoesNotContain("(Clone) [active]", output);
        }
    }
}
