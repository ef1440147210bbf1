using System.Text.RegularExpressions;
using Xunit;

namespace UniversalCartHitch.Tests
{
    /// <summary>Jobs 3 and 10 to 13: the Cart Stacker's priority, shop item, install and removal,
    /// stacking and release, and the level end, driven through the example as a player would.</summary>
    public class StackerTests
    {
        /// <summary>The stacker item S held and aimed at pocket C.A.R.T. A, from A's right.</summary>
        private const string Held = "spawn pocket A 0 0 -6\nitem S 1.5 0.3 -5 Item Cart Stacker\nwait 0.3\nplayer 2 0 -5\ngrab S\naim A\nwait 0.2\n";

        /// <summary>S put on A (on A's right, the player's side).</summary>
        private const string Installed = Held + "press E\nwait 0.2\n";

        /// <summary>Pocket C.A.R.T. B picked up on A's other side and let go there: it goes onto A.</summary>
        private const string Stacked = Installed + "spawn pocket B -1 0 -6\nplayer 2 0 -6\naim B\ngrab B\nwait 0.3\n"
            + "dump Item Info Text\nletgo\nwait 2\n";

        [Fact]
        public void HeldStackerTakesInteractAndTheHitchKey()
        {
            string output = ExampleRun.RunVerbose(Held + "dump Item Info Text\npress H\npress E\nwait 0.2\nplayer -2 0 -6\naim A\nwait 0.1\npress H\n");

            Assert.Contains("TextMeshProUGUI \"[<u><b>E</b></u>] Install Cart Stacker on POCKET C.A.R.T.\"", output);
            Assert.Contains("Stacker INSTALLED on PocketCart 'Item Cart Small' (right side) | 1 stacker(s) installed.", output);
            // H did nothing while the stacker was held; with empty hands it selects the cart.
            Match selection = Assert.Single(Regex.Matches(output, "Hitch selection: PocketCart"));
            Assert.True(selection.Index > output.IndexOf("Stacker INSTALLED"));
        }

        [Fact]
        public void OnSaleWithShopChanceBoughtAndPlacedInTheTruckNextLevel()
        {
            const string Trip = "shop\nbuy Item Cart Stacker\nlevel\n";
            string output = ExampleRun.Run(Trip, ExampleRun.NewConfigDir(ExampleRun.VerboseLogging + "[Cart Stacker]\nShopChance = 100"));
            string never = ExampleRun.Run(Trip, ExampleRun.NewConfigDir(ExampleRun.VerboseLogging + "[Cart Stacker]\nShopChance = 0"));

            Assert.Contains("Cart Stacker: shop item registered with REPOLib as 'Items/Item Cart Stacker'", output);
            Assert.Contains("Cart Stacker: shop stock roll (100% chance): on sale this visit.", output);
            Assert.Contains("Cart Stacker: placed on a shop shelf.", output);
            Assert.Contains("buy: bought", output);
            Assert.Contains("Cart Stacker persistence: PURCHASED. The team now owns 1.", output);
            Assert.Contains("Cart Stacker persistence: LEVEL START. Team owns 1; 1 due in the truck; the game placed 1.", output);
            Assert.Contains("Cart Stacker persistence: item APPEARED as an owned item", output.Substring(output.IndexOf("> level")));

            Assert.Contains("Cart Stacker: shop stock roll (0% chance): not on sale this visit.", never);
            Assert.Contains("buy: refused", never);
        }

        [Fact]
        public void InstallsShowsTheLatchRefusesScoutAndSecondAndComesOffWithALongHold()
        {
            string output = ExampleRun.RunVerbose(Installed + "dump UCH Cart Stacker\n"
                + "spawn scout C 2 0 -2.5\nitem T 1.5 0.3 -4 Item Cart Stacker\ngrab T\naim C\nwait 0.2\ndump Item Info Text\npress E\n"
                + "aim A\nwait 0.2\ndump Item Info Text\npress E\nstow T\n"
                + "aim 0.25 0.36 -6.05\nwait 0.2\ndump Item Info Text\nhold H 0.5\n"
                + "keydown H\nwait 0.6\ndump UCA Hold\nwait 0.5\nkeyup H\nwait 1\ndump UCH Cart Stacker\ndump Item Cart Stacker\n");

            Assert.Matches(@"Item Cart Small/UCH Cart Stacker 1/Lever \[active\]", output);
            Assert.Contains("TextMeshProUGUI \"Cart Stacker only fits C.A.R.T.s\"", output);
            Assert.Contains("TextMeshProUGUI \"Cart Stacker: that cart already has a stacker\"", output);
            Assert.DoesNotContain("2 stacker(s) installed", output);
            Assert.Contains("TextMeshProUGUI \"[Hold H] Remove Cart Stacker\"", output);
            Assert.Contains("UCA Hold Progress/Label [active] (0.00, 0.00, 0.00) TextMeshProUGUI \"REMOVING STACKER\"", output);
            // The half-second hold did nothing; the long one took it off.
            Match removed = Assert.Single(Regex.Matches(output, @"Stacker REMOVED from PocketCart 'Item Cart Small' \| reason: removed by a player \| 0 stacker\(s\) installed\."));
            Assert.True(removed.Index > output.IndexOf("> keydown H"));
            string after = output.Substring(removed.Index);
            Assert.DoesNotContain("UCH Cart Stacker 1", after);
            // Given back beside the cart on the stacker's side, where it stays.
            Assert.Contains("\nItem Cart Stacker [active] (0.70, 0.41, -6.05)", after);
        }

        [Fact]
        public void LetGoBesideItLoadsLocksHoldsThePairAndTheLeverReleases()
        {
            string output = ExampleRun.RunVerbose(Stacked + "aim 0.29 0.24 -6\nwait 0.1\ndump Item Info Text\n"
                + "push A 0 0 3\npress E\npush A 0 0 -3\nwait 0.2\ndump Item Cart Small\nstow B\nstow A\ndump Item Info Text\npress F6\n"
                + "aim 0.29 0.24 -5.88\npress E\nwait 1\nstow B\n");

            Assert.Contains("TextMeshProUGUI \"Let go to stack this cart\"", output);
            Assert.Contains("Stack LOADING: PocketCart 'Item Cart Small' is being lifted onto PocketCart 'Item Cart Small'.", output);
            Assert.Contains("Stack LOCKED: PocketCart 'Item Cart Small' on PocketCart 'Item Cart Small' (upper cart 1.5 kg, lower cart 1.5 kg).", output);
            // Neither cart of the stack goes into the inventory.
            Assert.Equal(2, Regex.Matches(output, "stow: refused").Count);
            Assert.Contains("TextMeshProUGUI \"Unstack this cart before storing it\"", output);
            // The lower cart carries the upper one's weight (CartMassOverride).
            Assert.Matches(@"#1 PocketCart\n[^#]*mass=3\.00", output);
            // Pushed, the upper cart went along; it is neither the lower cart's cargo nor in a cart.
            Assert.Matches(@"\nItem Cart Small \[active\] \(\S+ 0\.22, (-5\.\d\d)\)[^\n]*PhysGrabCart \(cargo: 0\)[\s\S]*?\nItem Cart Small \[active\] \(\S+ 0\.61, \1\)(?![^\n]*\(cart:)", output);
            Assert.Contains("Cart Stacker: refused: stop the cart before releasing.", output);
            Assert.Contains("TextMeshProUGUI \"[<u><b>E</b></u>] Release Cart\"", output);
            Assert.Contains("Stack RELEASING: PocketCart 'Item Cart Small' is being set down beside PocketCart 'Item Cart Small'.", output);
            Assert.Contains("Stack RELEASED: PocketCart 'Item Cart Small' is back on the ground beside PocketCart 'Item Cart Small'.", output);
            Assert.Contains("stow: stowed", output.Substring(output.IndexOf("Stack RELEASED")));
        }

        [Fact]
        public void LevelEndClearsTheStacks()
        {
            string output = ExampleRun.RunVerbose(Stacked + "changelevel\n");

            Assert.Contains("Stack LOCKED", output);
            Assert.Contains("Cart Stacker persistence: LEVEL ENDING. 1 stacker(s) installed (1 holding a cart); team owns 0. Installed stackers return as items in the truck next level.", output);
            Assert.Contains("Stackers cleared: the level is ending.", output);
        }
    }
}
