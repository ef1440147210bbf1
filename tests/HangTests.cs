/*
 * Both facts share one script: the player dies with no enemy, is revived, and then dies to a
 * spawned Huntsman. The first fact expects the head to be hung from the ceiling on a rope. The
 * second runs the script twice, once with the ceiling search shortened to 1.5 m and once with the
 * feature off, and expects a normal death each time.
 */
using Xunit;

namespace UniversalCartHitch.Tests
{
    /// <summary>Job 24: Huntsman head hanging, driven through the example.</summary>
    public class HangTests
    {
        /// <summary>
        /// The first kill has no enemy. Each kill is followed by a 2 s wait before the next step or
        /// the end of the run.
        /// </summary>
        private const string Kills = "kill\nwait 2\nrevive\nwait 0.5\nspawn huntsman H 0 0 -8\nkill H\nwait 2\n";

        [Fact]
        public void HuntsmanKillUnderACeilingHangsTheHeadOnARope()
        {
            string output = ExampleRun.RunVerbose(Kills);

            // A death by nothing is a normal death.
            Assert.DoesNotContain("Huntsman kill", output.Substring(0, output.IndexOf("> kill H")));
            Assert.Contains("Huntsman kill: Player (enemy 0); their head will be hung if there is a ceiling.", output);
            Assert.Contains("Hanging rope 1: created on this game for Player", output);
            // Only the rope length may vary here; the head height is fixed at 1.50 m.
            Assert.Matches(@"Huntsman kill: Player's head HUNG from the ceiling \(rope \d\.\d\d m, head 1\.50 m above the floor\)\.", output);
            // Alone, nobody is left to rescue it.
            Assert.Contains("Hanging head RELEASED (Player): nobody is left alive to rescue it.", output);
        }

        [Fact]
        public void NoCeilingInReachOrTheFeatureOffIsANormalDeath()
        {
            string noCeiling = ExampleRun.Run(Kills, ExampleRun.NewConfigDir(
                ExampleRun.VerboseLogging + "[Huntsman Head Hanging]\nMaxCeilingSearchDistance = 1.5"));
            string off = ExampleRun.Run(Kills, ExampleRun.NewConfigDir(
                ExampleRun.VerboseLogging + "[Huntsman Head Hanging]\nEnableHuntsmanHeadHanging = false"));

            // With the 1.5 m limit the ceiling is out of reach, so no rope is created at all.
            Assert.Contains("Huntsman kill: Player's head is NOT hung: no solid ceiling within 1.5 m of the floor (outdoors, or a very high room). Normal death.", noCeiling);
            Assert.DoesNotContain("Hanging rope", noCeiling);
            Assert.Contains("> kill H", off);
            // With the feature off, even the Huntsman kill line is missing.
            Assert.DoesNotContain("Huntsman kill", off);
            Assert.DoesNotContain("Hanging rope", off);
        }
    }
}
