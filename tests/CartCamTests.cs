/*
 * Each fact builds a newline-separated command script and runs it once through ExampleRun,
 * sometimes with its own config directory. It then checks the single text output of that run,
 * using exact log lines, dumped object states and regex counts. Several checks cut the output at a
 * marker such as "> changelevel", so that a line is only looked for after that command ran. No
 * state is shared between facts: each run starts from its own script and config.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace UniversalCartHitch.Tests
{
    /// <summary>Jobs 18 to 23: the CartCam kit in the shop, mounts, the BodyCam, the tablet viewer,
    /// the van monitor and the camera's sound, driven through the example as a player would.</summary>
    public class CartCamTests
    {
        [Fact]
        public void KitOnSaleBoughtAndPlacedInTheTruck()
        {
            // ShopChance = 100 makes the stock roll always put the kit on sale. The script buys
            // one kit and changes level so that truck placement runs. It powers the camera with F
            // and opens the tablet with E. It then changes level, buys a second kit and changes
            // level again, which overflows the truck shelves.
            string output = ExampleRun.Run("shop\ndump Item CartCam/CartCam\nbuy Item CartCam\nchangelevel\ndump Item CartCam/CartCam\n"
                + "grab \"Item CartCam\"\npress F\nletgo\ngrab \"Item CartCam Tablet\"\nwait 0.5\npress E\n"
                + "changelevel\nbuy Item CartCam\nchangelevel\n",
                ExampleRun.NewConfigDir(ExampleRun.VerboseLogging + "[CartCam Kit]\nShopChance = 100"));

            // The 100% in the message comes straight from the ShopChance value in the config
            // above.
            Assert.Contains("CartCam Kit: shop stock roll (100% chance): on sale this visit.", output);
            // In the shop it is a blister package with the camera model hidden.
            Assert.Contains("\nItem CartCam/CartCam Kit Package [active]", output);
            Assert.Contains("\nItem CartCam/CartCam Camera Model [inactive]", output);
            Assert.Contains("PURCHASED a kit. The team now owns 1 camera(s) and 1 tablet(s).", output);
            Assert.Contains("1 camera(s) due in the truck; the game placed 1.", output);
            Assert.Contains("1 tablet(s) due in the truck; the game placed 1.", output);
            // Cutting from the first "> changelevel" drops the shop dump, so the camera state and
            // the absent package below are checked only after the level change.
            string level = output.Substring(output.IndexOf("> changelevel"));
            Assert.Contains("\nItem CartCam/CartCam Camera Model [active]", level);
            // A package line from the earlier shop dump does not count, because it lies before the
            // cut.
            Assert.DoesNotContain("CartCam Kit Package", level);
            // The placed camera and tablet are a numbered pair.
            Assert.Contains("CartCam: camera CAM 1 ('Item CartCam/1') switched ON (F while holding it).", output);
            Assert.Contains("CartCam: tablet viewer OPENED (1 camera(s) on; showing CAM 1 ('Item CartCam/1')).", output);
            // A second kit overflows the truck's small shelves: the plug-in puts the tablet on the floor.
            Assert.Contains("no free truck shelf for 1 tablet(s); placed on the truck floor instead.", output);
            // The count runs over the whole output, so it covers both level changes and the floor
            // placement together. A placement that is missing or repeated changes it.
            Assert.Equal(3, Regex.Matches(output, "CartCam: tablet APPEARED at").Count);
        }

        [Fact]
        public void MountsOnAWallAndAsADashcamRefusesATakenEndAndTakesDown()
        {
            // C is aimed near the end of cart A at z -6 and mounted as a dashcam. D is then tried
            // on the same cart end and refused, and is mounted instead on the wall that the aim at
            // x 20 hits. stow D must be refused while D is on the wall. The last two aims take D
            // off the wall and C off the cart.
            string output = ExampleRun.RunVerbose("spawn cart A 17.5 0 -6\nitem C 18 1 -3 Item CartCam\nitem D 18 1 -4 Item CartCam\n"
                + "player 18.5 0 -3.5\nwait 0.3\ngrab C\naim 17.5 0.7 -5.2\nwait 0.2\npress E\nletgo\n"
                + "grab D\nwait 0.5\npress E\naim 20 1.6 -3.5\nwait 0.2\npress E\nletgo\nstow D\n"
                + "aim D\nwait 0.5\npress E\naim C\nwait 0.5\npress E\n");

            Assert.Contains("CartCam: camera 'Item CartCam' MOUNTED as a dashcam on 'Item Cart Medium' (C.A.R.T. FRONT).", output);
            // This refusal comes from D, because C already holds the cart's front spot.
            Assert.Contains("E pressed: C.A.R.T. FRONT dashcam not allowed (the C.A.R.T. FRONT spot already has a camera)", output);
            // x is matched as 19.9 plus one digit because the mount point sits just in front of
            // the wall hit at x 20. y and z equal the aimed 1.60 and -3.50.
            Assert.Matches(@"CartCam: camera 'Item CartCam' MOUNTED on a wall at \(19\.9\d, 1\.60, -3\.50\)\.", output);
            Assert.Contains("stow: refused", output);
            Assert.Contains("TAKEN DOWN from on a wall (taken down by the player). It is the same item; power stays on.", output);
            Assert.Contains("TAKEN DOWN from C.A.R.T. FRONT (taken down by the player).", output);
        }

        [Fact]
        public void BodyCamWornByHoldingLeftAltPoweredWithFAndTakenOff()
        {
            // A 0.5 s hold of LeftAlt is too short to wear the camera, while the 1.1 s hold wears
            // it. F then switches the worn camera off and on again, and the last 1.1 s hold takes
            // it off. The tape is dumped once while worn and once after removal.
            string output = ExampleRun.RunVerbose("item C 0.5 1 -11 Item CartCam\nwait 0.2\ngrab C\nhold LeftAlt 0.5\nwait 0.1\n"
                + "hold LeftAlt 1.1\ndump BodyCam Tape\npress F\nwait 0.4\npress F\nwait 0.4\nhold LeftAlt 1.1\ndump BodyCam Tape\n");

            // The index of the first 1.1 s hold marks where wearing may begin.
            int worn = output.IndexOf("> hold LeftAlt 1.1");
            // A short hold does nothing.
            Assert.DoesNotContain("WORN", output.Substring(0, worn));
            Assert.Contains("CartCam: BodyCam fitted to Player: chest 'mesh_body_top'", output);
            Assert.Contains("CartCam: camera 'Item CartCam' WORN as a BodyCam by Player.", output);
            Assert.Contains("switched OFF (F on the worn BodyCam)", output);
            Assert.Contains("switched ON (F on the worn BodyCam)", output);
            Assert.Contains("TAKEN OFF as a BodyCam (taken off by the player).", output);
            // Exactly one active tape line: the tape shows only in the dump made while the camera
            // is worn, not in the one after it is taken off.
            Assert.Single(Regex.Matches(output, @"\nItem CartCam/CartCam BodyCam Tape \[active\]"));
        }

        [Fact]
        public void TabletViewerSwitchesAndClosesWithEMenuDropAndDeath()
        {
            // Two cameras are mounted on the wall at x 20 and powered, and the tablet viewer is
            // opened. Scroll -1 moves from camera 1/2 to 2/2. The viewer is then closed four ways
            // in turn: with E, by opening a game menu, by dropping the tablet with letgo, and by
            // kill while it is open.
            string output = ExampleRun.RunVerbose("player 18.5 0 0\nitem C 18.5 1 1 Item CartCam\nitem D 18.5 1 -1 Item CartCam\n"
                + "item T 18 1 0.5 Item CartCam Tablet\nwait 0.2\ngrab C\naim 20 1.6 0\npress E\nletgo\ngrab D\naim 20 1.6 -1\nwait 0.5\npress E\nletgo\n"
                + "grab T\nwait 0.5\npress E\nwait 0.2\ndump Camera Sub\nscroll -1\nwait 0.2\ndump Camera Sub\npress E\nwait 0.3\n"
                + "press E\nwait 0.3\nmenu open\nmenu close\npress E\nwait 0.3\nletgo\ngrab T\nwait 0.3\npress E\nwait 0.3\nkill\n");

            Assert.Contains("CartCam: tablet viewer OPENED (2 camera(s) on; showing 'Item CartCam').", output);
            Assert.Contains("UCA CartCam Viewer/Tablet/Screen/Camera Sub [active] (0.00, 0.00, 0.00) Text \"1/2\"", output);
            // Scroll switches the camera and the game's pull/push reads nothing meanwhile.
            Assert.Contains("CartCam: viewer switched to 'Item CartCam'.", output);
            Assert.Contains("UCA CartCam Viewer/Tablet/Screen/Camera Sub [active] (0.00, 0.00, 0.00) Text \"2/2\"", output);
            // While the viewer is open, the game still reads the scroll as -1.00 but the hitch's
            // pull/push reads 0.00, so switching cameras does not change a hitch.
            Assert.Contains("scroll: the game reads -1.00, pull/push 0.00", output);
            Assert.Contains("CartCam: tablet viewer CLOSED (closed with E).", output);
            Assert.Contains("CartCam: tablet viewer CLOSED (a game menu was opened).", output);
            Assert.Contains("CartCam: tablet viewer CLOSED (the tablet is no longer in your hands or inventory).", output);
            Assert.Contains("CartCam: tablet viewer CLOSED (you died).", output);
        }

        [Fact]
        public void VanMonitorShowsNoSignalThenTheCameraSavesItsSpotAndOpensEnlarged()
        {
            // The directory is kept so that the config file written during the run can be read
            // back afterwards.
            string config = ExampleRun.NewConfigDir(ExampleRun.VerboseLogging);
            // The monitor is dumped once with no camera on and once after a loose camera is
            // powered. Insert is then pressed alone and again with LeftControl held, aimed at a
            // wall point, and E opens the enlarged view.
            string output = ExampleRun.Run("player 0 0 -15\naim -0.98 2.1 -16.9\nwait 0.3\ndump Monitor Text/Label\n"
                + "item C 0.5 1 -14 Item CartCam\ngrab C\npress F\nletgo\naim -0.98 2.1 -16.9\nwait 0.5\ndump Monitor Text/Label\n"
                + "aim 1.55 1.6 -15\npress Insert\nkeydown LeftControl\npress Insert\nkeyup LeftControl\nwait 0.3\npress E\n", config);

            Assert.Contains("Truck/UCA Van Security Monitor/Monitor Text/Label [active] (-0.98, 2.10, -16.85) TextMeshProUGUI \"NO SIGNAL\"", output);
            Assert.Contains("CartCam van monitor: NO SIGNAL - (1) no camera is on", output);
            // Any camera number is accepted; what matters is that the powered, unmounted camera is
            // shown as LOOSE.
            Assert.Matches(@"Monitor Text/Label \[active\] [^\n]* TextMeshProUGUI ""CAM \d+ - LOOSE""", output);
            // Insert alone does nothing; with Ctrl the spot is saved to the config and the monitor moves there.
            Assert.Single(Regex.Matches(output, "PLACE-HERE key"));
            // The anchor value is captured from the log, so the next check can require the very
            // same value on its own line in the config file.
            string anchor = Regex.Match(output, @"custom spot saved as \[CartCam Van Monitor\] WallAnchor = (\S+) ").Groups[1].Value;
            Assert.Contains("WallAnchor = " + anchor + "\n", File.ReadAllText(Path.Combine(config, "Torvono.UniversalCartHitch.cfg")));
            Assert.Contains("=> mounted on your custom spot (WallAnchor)", output);
            Assert.Contains("CartCam van monitor: enlarged view OPENED (host - can switch).", output);
        }

        [Fact]
        public void SoundNearALiveCameraIsCopiedToTheViewerAndF12StepsIsolationModes()
        {
            // The camera is on the east wall; the hitch sound of A+B plays 2 m from it, that of E+F 28 m away.
            string output = ExampleRun.RunVerbose("player 18.5 0 0\nitem C 18.5 1 1 Item CartCam\nitem T 18.5 1 -1 Item CartCam Tablet\n"
                + "spawn cart A 17 0 -5\nspawn cart B 17 0 -2\nspawn cart E -8 0 -5\nspawn cart F -8 0 -2\nspawn valuable V 18 0.2 0\n"
                + "wait 0.2\ngrab C\naim 20 1.6 0\npress E\nletgo\ngrab T\nwait 0.5\npress E\nstow T\ngrab V\n"
                + "player -6 0 -3.5\naim E\nwait 0.2\npress H\naim F\nwait 0.2\npress H\nwait 0.5\n"
                + "player 15 0 -3.5\naim A\nwait 0.2\npress H\naim B\nwait 0.2\npress H\nwait 0.5\n"
                + "press F12\npress F12\npress F12\npress F12\npress F12\n");

            // The tablet is stowed after the viewer opens, so the camera keeps feeding audio while
            // E and F are hitched far away first and A and B near the camera second.
            Assert.Contains("CartCam: tablet viewer OPENED (1 camera(s) on", output);
            Assert.Equal(2, Regex.Matches(output, "Hitch CONNECTED").Count);
            // Only the near one is copied (MonitorRange 25 m).
            Assert.Single(Regex.Matches(output, "CartCam audio diag: copying 'Sound One Shot' clip 'Cart Handled'"));
            // The copy must be logged after the second hitch line, which ties it to A+B rather
            // than E+F.
            Assert.True(output.IndexOf("copying 'Sound One Shot'") > output.IndexOf("2 hitch(es) active"));
            // Five F12 presses step through these modes in order: voices only, environment only,
            // both with the cheap-mic effect off, all off, and back to normal. Each regex also
            // requires the matching monitor stop or start line straight after the mode line.
            Assert.Matches(@"isolation mode = voices only \(environment copier off\) \(this session only\)\.\n[^\n]*CartCam audio: monitoring stopped \(at most 1 sounds heard at once\)", output);
            Assert.Contains("isolation mode = environment only (voice monitor off)", output);
            Assert.Contains("isolation mode = both, cheap-mic effect off", output);
            Assert.Contains("isolation mode = ALL camera audio off", output);
            Assert.Matches(@"isolation mode = normal \(this session only\)\.\n[^\n]*CartCam voice: monitor started[^\n]*\n[^\n]*CartCam audio: monitoring started", output);
        }
    }
}
