/*
 * Runs scripted play sessions through ExampleRun and checks the Belt Connector's log lines and
 * object dumps in the returned output. The areas covered are shop stock, wearing and hooking to a
 * cart, rope length, unhooking and taking the belt off, the pull of a taut rope, and what level
 * changes and death do to it. Each test builds a script with one command per line, mostly starting
 * from the shared Worn setup, and asserts on exact text. Shop tests go through RunWithShopChance,
 * which fixes the stock chance so the roll always lands the same way.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace UniversalCartHitch.Tests
{
    /// <summary>Jobs 14 to 17: the Belt Connector's shop item, wearing and hooking, the rope's length,
    /// unhooking and taking it off, the pull, and what death and a level change do to it.</summary>
    public class BeltTests
    {
        /// <summary>Belt W put on and hooked to the large C.A.R.T. A, 2 m in front of the player.</summary>
        private const string Worn = "spawn cart A 0 0 -6\nitem W 1.5 0.3 -4 Item Belt Connector\nwait 0.3\nplayer 2 0 -4\n"
            + "grab W\naim A\nwait 0.2\ndump Item Info Text\npress E\nwait 0.2\n";

        /// <summary>A shop visit buying the belt, then the next level.</summary>
        private const string Bought = "shop\nbuy Item Belt Connector\nlevel\n";

        /// <summary>
        /// Appends a [Belt Connector] section with the given ShopChance to the verbose logging
        /// settings in a new config directory, so 100 puts the belt on sale every shop visit and 0
        /// never does.
        /// </summary>
        private static string RunWithShopChance(string commands, int chance) =>
            ExampleRun.Run(commands, ExampleRun.NewConfigDir(ExampleRun.VerboseLogging + $"[Belt Connector]\nShopChance = {chance}"));

        [Fact]
        public void OnSaleBoughtAndAnOwnedItemNextLevel()
        {
            string output = RunWithShopChance(Bought, 100);
            // The same script with chance 0: the roll fails, the belt is not stocked, and the buy
            // must be refused.
            string never = RunWithShopChance(Bought, 0);

            Assert.Contains("Belt Connector: shop item registered with REPOLib as 'Items/Item Belt Connector'.", output);
            Assert.Contains("Belt Connector: shop stock roll (100% chance): on sale this visit.", output);
            Assert.Contains("Belt Connector: placed on a shop shelf.", output);
            Assert.Contains("Belt Connector: item APPEARED on sale in the shop", output);
            Assert.Contains("buy: bought", output);
            // Searched only after the "> level" echo, so the owned-item line must come from the
            // next level and not from the shop visit.
            Assert.Contains("Belt Connector: item APPEARED as an owned item at", output.Substring(output.IndexOf("> level")));

            Assert.Contains("Belt Connector: shop stock roll (0% chance): not on sale this visit.", never);
            Assert.Contains("buy: refused", never);
        }

        [Fact]
        public void WornAndHookedWithHarnessClampAndRopeAndASecondOrStowingRefused()
        {
            // With the first belt still worn, stowing it and then wearing a second belt X on the
            // same cart must both be refused.
            string output = ExampleRun.RunVerbose(Worn + "dump UCH\nstow W\nwait 2.5\n"
                + "item X 1.5 0.3 -3 Item Belt Connector\ngrab X\naim A\nwait 0.2\ndump Item Info Text\npress E\n");

            Assert.Contains("TextMeshProUGUI \"[<u><b>E</b></u>] Put on Belt Connector and hook it to C.A.R.T.\"", output);
            // Exactly one WORN line, so pressing E with belt X must not put on a second belt.
            Assert.Single(Regex.Matches(output, @"Belt Connector: WORN by Player \(item '[^']+'\) \| 1 belt\(s\) worn\."));
            // The rope starts 0.10 m longer than the gap between wearer and cart.
            Assert.Contains("Belt rope HOOKED: Player -> LargeCart 'Item Cart Medium' [Front] | rope 2.78 m (gap 2.68 m) | load 4.0 kg.", output);
            Assert.Contains("/UCH Belt Harness/D-Ring Mount/D-Ring [active]", output);
            Assert.Contains("\nItem Cart Medium/UCH Rope Clamp/Clamp Body [active]", output);
            Assert.Matches(@"\nUCH Belt Rope \[active\] [^\n]*RopeVisual MeshFilter MeshRenderer", output);
            Assert.Contains("Inventory request for 'Item Belt Connector' refused: that Belt Connector is being worn.", output);
            Assert.Contains("stow: refused", output);
            Assert.Contains("TextMeshProUGUI \"You are already wearing a Belt Connector\"", output);
        }

        [Fact]
        public void RopeLengthUnhookHookAndTakenOffIntoTheInventoryOrAtTheFeet()
        {
            // The rope is aimed at by its clamp on the cart's front.
            string output = ExampleRun.RunVerbose(Worn + "wait 2.5\naim 0 0.29 -5.2\nwait 0.1\ndump Item Info Text\n"
                + "keydown LeftAlt\nscroll 1\nscroll 1\nscroll -1\ndump Item Info Text\nkeyup LeftAlt\n"
                + "press E\naim A\nwait 0.1\ndump Item Info Text\npress E\naim 0 0.29 -5.2\npress E\n"
                + "aim 2 0 -1\nwait 0.2\nhold E 1.2\nwait 0.1\ndump \"Item Belt Connector\"\n"
                + "item P 2 0.3 -3 Item Health Pack Small\nitem Q 2.5 0.3 -3 Item Health Pack Small\nstow P\nstow Q\n"
                + "item X 1.5 0.3 -3 Item Belt Connector\ngrab X\naim A\nwait 0.2\npress E\naim 0 0.29 -5.2\npress E\n"
                + "aim 2 0 -1\nwait 0.2\nhold E 1.2\ndump Item Info Text\ndump \"Item Belt Connector\"\n");

            Assert.Contains("TextMeshProUGUI \"[<u><b>E</b></u>] Unhook rope   [Hold LeftAlt + scroll] Length 2.78 m\"", output);
            // With LeftAlt the rope takes the scroll and the game reads none of it.
            Assert.Equal(3, Regex.Matches(output, "scroll: the game reads 0.00, pull/push 0.00").Count);
            // Each scroll step changes the length by 0.25 m, and scroll 1 shortens it: 2.78 to
            // 2.53 to 2.28, then scroll -1 back to 2.53, the length the info text then shows.
            Assert.Contains("Belt rope length: Player set 2.28 m (was 2.53 m).", output);
            Assert.Contains("Belt rope length: Player set 2.53 m (was 2.28 m).", output);
            Assert.Contains("TextMeshProUGUI \"Belt rope length: 2.53 m\"", output);
            // Three unhooks and three hooks: the first belt is unhooked, rehooked and unhooked
            // again, then belt X is hooked and unhooked, each time before a held E takes the belt
            // off.
            Assert.Equal(3, Regex.Matches(output, @"Belt rope UNHOOKED: Player from LargeCart 'Item Cart Medium' \| reason: unhooked by its wearer\. The belt stays on\.").Count);
            Assert.Contains("[H] Select C.A.R.T.\n[<u><b>E</b></u>] Hook belt rope", output);
            Assert.Equal(3, Regex.Matches(output, @"Belt rope HOOKED: Player -> LargeCart").Count);
            Assert.Contains("Belt Connector: TAKEN OFF by Player; returned to inventory slot 1.", output);
            // A belt taken off into the inventory is inactive while it sits there.
            Assert.Contains("\nItem Belt Connector [inactive]", output);
            Assert.Contains("Belt Connector: TAKEN OFF by Player; no free inventory slot, placed in front of them.", output);
            Assert.Contains("TextMeshProUGUI \"Inventory full - belt placed at your feet\"", output);
            // The belt lies 0.5 m from the player's (2, 0, -4) along z, towards where they aim,
            // and 0.6 m up.
            Assert.Contains("\nItem Belt Connector [active] (2.00, 0.60, -3.50)", output);
        }

        [Fact]
        public void TautRopeSlowsTheWearerAndPullsTheCartUntilTooFarUnhooks()
        {
            // Standing at z = -3, 3 m from the cart's starting z = -6, keeps the rope taut;
            // jumping to z = 4 then takes the player far enough for the rope to let go at the 9.5
            // m reported.
            string output = ExampleRun.RunVerbose(Worn + "player 2 0 -3\npress F6\nwait 0.5\ndump Item Cart Medium\n"
                + "player 2 0 4\ndump Item Info Text\n");

            // With strength x1.00 and one 4 kg load, the walking-speed factor equals the rope
            // slowdown, 0.84.
            Assert.Contains("Belt resistance: rope taut | load 4.0 kg over 1 object(s) | strength x1.00 | rope slowdown x0.84 | walking speed x0.84.", output);
            // The game's own walking speed is overridden while the rope is taut.
            Assert.Matches(@"walking speed: rope factor x0\.84 \| game speed override x0\.84 for", output);
            // The cart was pulled towards the wearer (it stood at z = -6).
            Assert.Matches(@"\nItem Cart Medium \[active\] \(\S+ \S+ -5\.[0-8]\d\)", output);
            // Unhooking for distance leaves the belt worn, and the warning is both logged and
            // shown on screen.
            Assert.Contains("Belt rope UNHOOKED: Player from LargeCart 'Item Cart Medium' | reason: it got 9.5 m away. The belt stays on.", output);
            Assert.Contains("Belt rope warning for Player (connection 1): Belt rope disconnected - too far away!", output);
            Assert.Contains("TextMeshProUGUI \"Belt rope disconnected - too far away!\"", output);
        }

        [Fact]
        public void WornBeltIsReWornNextLevelAndDroppedOnDeath()
        {
            // The belt is bought, worn and hooked, carried through two level changes, checked by
            // its harness band, and then the player is moved to (1, 0, -11) and killed.
            string output = RunWithShopChance(Bought + "spawn cart A 0 0 -10\nplayer 0 0 -13\ngrab \"Item Belt Connector\"\naim A\nwait 0.2\npress E\n"
                + "changelevel\nchangelevel\nwait 0.2\ndump UCH Belt Harness/Belt Band\nplayer 1 0 -11\nkill\nwait 0.2\ndump \"Item Belt Connector\"\n", 100);

            Assert.Contains("Belt rope HOOKED: Player -> LargeCart", output);
            // The rope does not survive the level ending; only the belt does.
            Assert.Contains("Belt rope UNHOOKED: Player from LargeCart 'Item Cart Medium' | reason: the level ended. The belt stays on.", output);
            // Two LEVEL ENDING lines, one per changelevel, so the belt stays worn across both.
            Assert.Equal(2, Regex.Matches(output, @"Belt Connector: LEVEL ENDING with 1 belt\(s\) worn; they stay on their wearers next level\.").Count);
            Assert.Contains("Belt Connector: RE-WORN by Player at the start of the level (found by name).", output);
            Assert.Contains("/UCH Belt Harness/Belt Band [active]", output);
            Assert.Contains("Belt Connector: DROPPED by Player because its wearer died; it is a normal item again where they were.", output);
            // The dropped belt lies at the x and z from "player 1 0 -11", 0.5 m up.
            Assert.Contains("\nItem Belt Connector [active] (1.00, 0.50, -11.00)", output);
        }
    }
}
