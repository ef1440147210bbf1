/*
 * Each fact composes short command strings. TwoCarts places two large carts end to end with the
 * player beside them, and HitchAB selects A and then B with H to connect them. Each run's output
 * is checked for selection, connect, refusal and disconnect log lines, for dumped joint and visual
 * objects, and for the count of active hitches.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace UniversalCartHitch.Tests
{
    /// <summary>Jobs 4 to 7 and 9: detection, hitch, refusals, spacing, unhitch and the hitch
    /// visuals, driven through the example as a player would.</summary>
    public class HitchTests
    {
        /// <summary>Two large C.A.R.T.s 3 m apart end to end, the player beside them.</summary>
        private const string TwoCarts = "spawn cart A 0 0 -6\nspawn cart B 0 0 -3\nwait 0.3\nplayer 2.5 0 -4.5\n";

        /// <summary>
        /// Each aim is followed by a short wait before H. The first H selects A, and the H on B
        /// connects the pair.
        /// </summary>
        private const string HitchAB = "aim A\nwait 0.2\npress H\naim B\nwait 0.2\npress H\nwait 0.2\n";

        [Fact]
        public void DetectsAndClassifiesEachKind()
        {
            // The four kinds are spawned apart from each other, and F6 then prints the detection
            // report.
            string output = ExampleRun.RunVerbose(
                "spawn cart A 0 0 -6\nspawn pocket P 3 0 -6\nspawn scout S -3 0 -6\nspawn hauler U -6 0 -2\nwait 0.3\npress F6\n");

            Assert.Contains("detection report: 4 object(s)", output);
            // Each kind is matched to its object name: LargeCart to "Item Cart Medium", PocketCart
            // to "Item Cart Small", Scout to "Item Semiscooter Small" and Hauler to "Item
            // Semiscooter".
            Assert.Matches(@"#\d LargeCart\s+object name: ""Item Cart Medium""", output);
            Assert.Matches(@"#\d PocketCart\s+object name: ""Item Cart Small""", output);
            Assert.Matches(@"#\d Scout\s+object name: ""Item Semiscooter Small""", output);
            Assert.Matches(@"#\d Hauler\s+object name: ""Item Semiscooter""", output);
        }

        [Fact]
        public void HitchesTwoCartsWithJointVisualsAndPreview()
        {
            string output = ExampleRun.RunVerbose(TwoCarts
                + "aim A\nwait 0.2\ndump Item Info Text\npress H\naim B\nwait 0.2\n"
                + "dump UniversalCartHitch Hitch Preview\ndump UniversalCartHitch Selection Marker\n"
                + "press H\nwait 0.2\ndump Item Cart Medium\ndump UniversalCartHitch Hitch Visual\n");

            Assert.Contains("TextMeshProUGUI \"[H] Select C.A.R.T.\"", output);
            Assert.Contains("Hitch selection: LargeCart 'Item Cart Medium'.", output);
            Assert.Contains("UniversalCartHitch Hitch Preview [active]", output);
            // The marker sits on A, at x 0 and z about -6 where A was spawned, while B is aimed
            // at.
            Assert.Matches(@"UniversalCartHitch Selection Marker \[active\] \(0\.00, [\d.]+, -6\.\d\d\)", output);
            Assert.Contains("Hitch CONNECTED: LargeCart 'Item Cart Medium' [Front] <-> LargeCart 'Item Cart Medium' [Rear]", output);
            // The host body (the first selection, from z = -6, reeling in) carries the joint.
            Assert.Matches(@"\nItem Cart Medium \[active\] \(0\.00, 0\.45, -5\.\d\d\)[^\n]* ConfigurableJoint", output);
            Assert.Contains("UniversalCartHitch Hitch Visual/Bar [active]", output);
            // One hook is drawn for each connected end, so there are two for one hitch.
            Assert.Equal(2, Regex.Matches(output, @"UniversalCartHitch Hitch Visual/Hook \[active\]").Count);
        }

        [Fact]
        public void ChainsThreeObjectsThroughAScout()
        {
            string output = ExampleRun.RunVerbose("spawn scout S 0 0 -0.6\n" + TwoCarts + HitchAB
                + "player 2.5 0 -1.5\naim B\nwait 0.2\npress H\naim S\nwait 0.2\npress H\nwait 0.2\n");

            Assert.Contains("Hitch CONNECTED: LargeCart 'Item Cart Medium' [Front] <-> Scout 'Item Semiscooter Small' [Rear]", output);
            Assert.Contains("2 hitch(es) active.", output);
        }

        [Fact]
        public void RefusesNothingSameObjectTooFarAndSameChain()
        {
            // H at empty space finds nothing, and H twice on A selects and then cancels. A then F
            // is refused, since the Front ends of carts at x 0 and x 6 are 6.00 m apart. A stays
            // selected, so the H on B connects A and B. Selecting A and B again trips the
            // same-chain check.
            string output = ExampleRun.RunVerbose("spawn cart F 6 0 -6\n" + TwoCarts
                + "aim 2.5 0.5 2\npress H\n"
                + "aim A\nwait 0.2\npress H\npress H\n"
                + "aim A\nwait 0.2\npress H\naim F\nwait 0.2\npress H\n"
                + "aim B\nwait 0.2\npress H\nwait 0.2\n"
                + "aim A\nwait 0.2\npress H\naim B\nwait 0.2\npress H\ndump Item Info Text\n");

            Assert.Contains("Hitch key: nothing under the crosshair within 4.0 m.", output);
            Assert.Contains("Hitch selection cancelled (LargeCart 'Item Cart Medium').", output);
            Assert.Matches(@"Hitch refused between [^\n]*: the Front end of the first and the Front end of the second are 6\.00 m apart \(max 1\.50 m\)", output);
            Assert.Contains("are already part of the same chain (duplicate or circular hitch). The first object stays selected.", output);
            Assert.Contains("\"Already in the same chain\"", output);
            Assert.Contains("1 hitch(es) active.", output);
            // The same-chain attempt must not add a second hitch.
            Assert.DoesNotContain("2 hitch(es) active", output);

            // The first object moved to the other side after the preview was drawn: the key asks again.
            string moved = ExampleRun.RunVerbose(TwoCarts + "aim A\nwait 0.2\npress H\naim B\nwait 0.2\nmove A 0 0 0\npress H\nwait 0.2\npress H\n");
            Assert.Contains("the closest ends changed since the preview was drawn. Press the key again to confirm the updated preview.", moved);
            Assert.Contains("Hitch CONNECTED: LargeCart 'Item Cart Medium' [Rear] <-> LargeCart 'Item Cart Medium' [Front]", moved);
        }

        [Fact]
        public void SpacingTakesTheScrollThenTheKeyUnhitches()
        {
            // The aim at z -4.5 falls between the carts, on the hitch. scroll 1 without LeftAlt
            // goes to the game. With LeftAlt held, scroll 1 shortens the spacing from 0.40 to 0.30
            // m and scroll -1 brings it back. H aimed at the hitch then disconnects it.
            string output = ExampleRun.RunVerbose(TwoCarts + HitchAB
                + "aim 0 0.29 -4.5\nwait 0.2\nscroll 1\nkeydown LeftAlt\nscroll 1\nscroll -1\n"
                + "dump Item Info Text\nkeyup LeftAlt\nwait 0.2\npress H\nwait 0.2\n"
                + "dump Item Cart Medium\ndump UniversalCartHitch Hitch Visual\n");

            // Without the modifier the game keeps its scroll; with it the hitch takes it.
            Assert.Contains("scroll: the game reads 1.00, pull/push 1.00", output);
            // Both scrolls made with LeftAlt held read 0.00 for the game and for pull/push.
            Assert.Equal(2, Regex.Matches(output, "scroll: the game reads 0.00, pull/push 0.00").Count);
            Assert.Contains("set to 0.30 m (was 0.40 m)", output);
            Assert.Contains("set to 0.40 m (was 0.30 m)", output);
            Assert.Contains("TextMeshProUGUI \"Hitch spacing: 0.40 m\"", output);
            Assert.Contains("Hitch DISCONNECTED: LargeCart 'Item Cart Medium' [Front] <-> LargeCart 'Item Cart Medium' [Rear] | reason: hitch key, aimed at this hitch | 0 hitch(es) active.", output);
            // Cutting from the disconnect line shows that the later dumps contain no joint and no
            // hitch visual.
            Assert.DoesNotContain("ConfigurableJoint", output.Substring(output.IndexOf("Hitch DISCONNECTED")));
            Assert.DoesNotContain("UniversalCartHitch Hitch Visual [", output.Substring(output.IndexOf("Hitch DISCONNECTED")));
        }
    }
}
