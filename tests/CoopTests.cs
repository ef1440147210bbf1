/*
 * Runs two or three games' scripts side by side through ExampleRun.RunTogether and checks the log
 * it returns for each script, in script order; the first script's game is the host, as its
 * "hosting" and decision lines show. A script is newline-separated commands. Each "sync" step name
 * is meant to appear in every script, so the games line up at those points. Meet, HostAnswers and
 * JoinerHears build matching steps for the host's and the joiner's scripts. The assertions then
 * look for request, decision and applied-list messages in each log, and read positions and states
 * from "dump" lines.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace UniversalCartHitch.Tests
{
    /// <summary>Job 25: two players' games joined over loopback; the joiner's actions go to the host
    /// as requests, the host decides and announces, each side seen in its own log.</summary>
    public class CoopTests
    {
        /// <summary>Past the networks' first state requests (1.5 to 2 s), then the answers are in.</summary>
        private const string Meet = "wait 2.1\nsync meet\nsync met\n";

        /// <summary>The host handles what the joiner sent before the step; the joiner then has the answer.</summary>
        private static string HostAnswers(string step) => $"sync {step}\nwait 0.5\nsync {step}-answered\n";

        /// <summary>
        /// Pairs with HostAnswers for the same step name: both scripts name step and step-answered
        /// in that order. The host waits 0.5 s between the two, and the joiner passes them back to
        /// back and then waits 0.2 s. For "hitch" the host gets "sync hitch\nwait 0.5\nsync
        /// hitch-answered\n" and the joiner gets "sync hitch\nsync hitch-answered\nwait 0.2\n".
        /// </summary>
        private static string JoinerHears(string step) => $"sync {step}\nsync {step}-answered\nwait 0.2\n";

        /// <summary>
        /// Cart A stands at z -6, B at z -3 and F at z 6, all on the same line. There is a 0.3 s
        /// settle before Meet, and both scripts start with this same block.
        /// </summary>
        private const string ThreeCarts = "spawn cart A 0 0 -6\nspawn cart B 0 0 -3\nspawn cart F 0 0 6\nwait 0.3\n" + Meet;

        /// <summary>
        /// The player stands at (2.5, 0, -4.5), between A and B, and presses H once while aiming at
        /// each cart. The asserts read this as one front-to-rear hitch.
        /// </summary>
        private const string HitchAB = "player 2.5 0 -4.5\naim A\nwait 0.2\npress H\naim B\nwait 0.2\npress H\nwait 0.2\n";

        [Fact]
        public void JoinerHitchGoesThroughTheHostWhichRefusesTooFar()
        {
            // The host's script only answers. Every hitch action comes from the second script, so
            // the host's CONNECTED line and the refusal can only come from requests it received.
            string[] run = ExampleRun.RunTogether(new[]
            {
                ThreeCarts + HostAnswers("hitch") + HostAnswers("far"),
                // The joiner's game alone puts F beside B, so only the host finds it far.
                ThreeCarts + HitchAB + JoinerHears("hitch") + "move F 0 0.45 -0.6\nplayer 2.5 0 -1.5\naim B\nwait 0.2\npress H\naim F\nwait 0.2\npress H\nwait 0.2\n"
                    + JoinerHears("far") + "dump Item Info Text\n",
            });

            // These three role lines show that the first game hosts and the second game joins as a
            // client.
            Assert.Contains("Hitch sync: hosting; this game controls all hitches.", run[0]);
            Assert.Contains("Hitch CONNECTED: LargeCart 'Item Cart Medium' [Front] <-> LargeCart 'Item Cart Medium' [Rear]", run[0]);
            Assert.Contains("Hitch sync: joined as a non-host player; hitches are controlled by the host.", run[1]);
            Assert.Contains("Hitch request sent to the host: LargeCart [Front] <-> LargeCart [Rear].", run[1]);
            Assert.Contains("Hitch CONNECTED (by host): LargeCart 'Item Cart Medium' [Front] <-> LargeCart 'Item Cart Medium' [Rear]", run[1]);
            // The distance must be printed with two decimals and lie between 7.00 and 7.99 m,
            // measured on the host's game, where F never moved. The allowed limit may be any
            // decimal.
            Assert.Matches(@"Hitch request from player 2 refused: ends are 7\.\d\d m apart \(allowed [\d.]+ m\)", run[0]);
            Assert.Contains("TextMeshProUGUI \"Too far apart\"", run[1]);
            // The count is searched only after the last CONNECTED line, so the refused F request
            // must leave the joiner at exactly one hitch.
            Assert.Contains("1 hitch(es) active.", run[1].Substring(run[1].LastIndexOf("Hitch CONNECTED")));
        }

        /// <summary>The host's game keeps the carts in step: the cart it stacks sits on top in both games.</summary>
        [Fact]
        public void JoinerInstallsAStackerThroughTheHostAndBothSeeTheStack()
        {
            // Cart D stands 1.6 m beside C on the same z. The stacker item S stands near C, where
            // the joiner picks it up. Both games start from this same block.
            const string start = "spawn cart C 0 0 -6\nspawn cart D -1.6 0 -6\nitem S 1.5 0 -4.5 Item Cart Stacker\nwait 0.3\n" + Meet;
            // On the host, D is grabbed and dropped only after the install is answered, then the
            // host waits 2 s before "stacked". The joiner installs S on C with E and then only
            // waits for the result.
            string[] run = ExampleRun.RunTogether(new[]
            {
                start + HostAnswers("install") + "player 2.5 0 -6\naim D\ngrab D\nwait 0.3\nletgo\nwait 2\nsync stacked\ndump Item Cart Medium\n",
                start + "player 2.5 0 -4.5\ngrab S\naim C\nwait 0.3\npress E\nwait 0.2\n" + JoinerHears("install") + "sync stacked\nwait 0.2\ndump Item Cart Medium\n",
            });

            // The protocol number is checked literally, so the host must see the joiner's matching
            // stacker protocol before any request is handled.
            Assert.Contains("Stacker sync: player 2 ('Player 2') has Universal Cart Attachments with a matching stacker protocol (2).", run[0]);
            Assert.Contains("Stacker install request sent to the host for LargeCart 'Item Cart Medium'.", run[1]);
            Assert.Contains("Stacker request from player 2: RequestInstall.", run[0]);
            Assert.Contains("Stacker INSTALLED on LargeCart 'Item Cart Medium' (right side) | 1 stacker(s) installed.", run[0]);
            Assert.Contains("Stacker sync: received the host's list (1 stacker(s), 0 object(s) not on this game yet).", run[1]);
            Assert.Contains("Stack LOCKED: LargeCart 'Item Cart Medium' on LargeCart 'Item Cart Medium'", run[0]);
            foreach (string game in run)
            {
                // Both carts keep x 0.00 and z -6.00, and the second one sits at a height of 1.xx
                // instead of 0.45, which means it is on top. "-?" also accepts a negative zero
                // that rounds to 0.00. The check runs on both logs, so the joiner's game must show
                // the host's stack.
                Assert.Matches(@"\nItem Cart Medium \[active\] \(0\.00, 0\.45, -6\.00\)[\s\S]*\nItem Cart Medium \[active\] \(-?0\.00, 1\.\d\d, -6\.00\)", game);
            }
        }

        [Fact]
        public void JoinerWearsHooksAndTakesOffABeltThroughTheHostIntoItsOwnInventory()
        {
            // One cart and one belt item. The joiner grabs the belt near the cart and wears it
            // with E.
            const string start = "spawn cart C 0 0 -6\nitem B 1.5 0 -4.5 Item Belt Connector\nwait 0.3\n" + Meet;
            // The host's script is only four answered steps plus a dump. Wearing, unhooking (E
            // while aiming near the cart at (0, 0.29, -5.2)) and the take-off (holding E for 1.2
            // s) all come from the joiner.
            string[] run = ExampleRun.RunTogether(new[]
            {
                start + HostAnswers("wear") + HostAnswers("unhook") + HostAnswers("off") + HostAnswers("stored") + "dump Inventory Spot\n",
                start + "player 2.5 0 -4.5\ngrab B\naim C\nwait 0.3\npress E\nwait 0.2\n" + JoinerHears("wear")
                    + "aim 0 0.29 -5.2\nwait 0.1\npress E\n" + JoinerHears("unhook") + "aim 2 0 -1\nwait 0.2\nhold E 1.2\n" + JoinerHears("off")
                    + "wait 0.3\n" + JoinerHears("stored") + "dump Inventory Spot\ndump Item Belt Connector\n",
            });

            // The request numbers are counted on the joiner's game. These lines check that the
            // wear request is number 1 on both sides and that the host both wore the belt and
            // hooked its rope.
            Assert.Contains("Belt request 1 sent to the host: put on the belt (item view", run[1]);
            Assert.Contains("Belt request 1 from player 2 ('Player 2'): RequestWear.", run[0]);
            Assert.Contains("Belt Connector: WORN by Player 2 (item 'Item Belt Connector') | 1 belt(s) worn.", run[0]);
            Assert.Contains("Belt rope HOOKED: Player 2 -> LargeCart 'Item Cart Medium' [Front]", run[0]);
            Assert.Contains("Belt request 1: the host accepted: Belt worn and rope hooked.", run[1]);
            Assert.Contains("Belt rope (from the host): Player 2 -> LargeCart 'Item Cart Medium' [Front]", run[1]);
            Assert.Contains("Belt sync: applied the host's list, revision 1 (1 belt(s) worn).", run[1]);
            // The host's hiding and release reached the joiner's hand, so it takes the belt off without letting go;
            // the host stores it in the joiner's own inventory.
            Assert.Contains("Belt request 3 sent to the host: take the belt off.", run[1]);
            Assert.Contains("Belt request 3: belt taken off; asked to store it in inventory slot 1.", run[1]);
            // The belt sits in the joiner's own inventory spot 1 while its world object is
            // inactive there.
            Assert.Contains("Inventory Spot 1 [active] (0.00, 0.00, 0.00) InventorySpot (holds: Item Belt Connector)", run[1]);
            Assert.Contains("\nItem Belt Connector [inactive]", run[1]);
            // The host's inventory dump must show nothing held: the stored belt belongs to the
            // joiner alone.
            Assert.DoesNotContain("(holds:", run[0]);
        }

        [Fact]
        public void HostHangsTheKilledJoinersHeadUntilTheHostGrabsIt()
        {
            // The huntsman K stands at (0, 0, 5) turned 180°. The joiner is the one killed through
            // it, with "kill K" on the joiner's side.
            const string start = "spawn huntsman K 0 0 5 180\nwait 0.3\n" + Meet;
            // The host stays alive at (3, 0, -2) and grabs PlayerDeathHead after the head is hung,
            // then lets go. The joiner revives and is killed again before "again". The host
            // changes level after "L", while the joiner changes level before it, so the joiner's
            // clear happens on its own game.
            string[] run = ExampleRun.RunTogether(new[]
            {
                start + "player 3 0 -2\nsync killed\nwait 1.5\nsync hung\ngrab PlayerDeathHead\nwait 0.3\nsync grabbed\n"
                    + "letgo\nsync again\nwait 1.5\nsync hung2\nsync L\nlevel\nwait 0.5\n",
                start + "player 0 0 0\nkill K\nsync killed\nsync hung\nwait 0.3\nsync grabbed\nwait 0.3\n"
                    + "revive\nwait 0.3\nkill K\nsync again\nsync hung2\nlevel\nsync L\n",
            });

            // The joiner's death reaches the host's game, whose living player keeps the head hanging.
            Assert.Contains("Huntsman kill: Player 2 (enemy 0); their head will be hung if there is a ceiling.", run[0]);
            // The rope length may be any decimal; only the HUNG wording and the player are fixed.
            Assert.Matches(@"Huntsman kill: Player 2's head HUNG from the ceiling \(rope [\d.]+ m", run[0]);
            // The head's view id is checked literally, so a change in how view ids are given would
            // break this match.
            Assert.Matches(@"Hanging rope 1: state received from the host \(head view 2003,", run[1]);
            // These lines check that the joiner builds its own copy of the rope from the host's
            // state and numbers it 1. After the host's release, the revision-2 list brings the
            // count back to 0 hanging.
            Assert.Contains("Hanging rope 1: created on this game for Player 2", run[1]);
            Assert.Contains("Hanging heads: applied the host's list, revision 1 (1 hanging).", run[1]);
            Assert.Contains("Hanging head RELEASED (Player 2): a teammate grabbed the head.", run[0]);
            Assert.Contains("Hanging rope 1: the host released it.", run[1]);
            Assert.Contains("Hanging heads: applied the host's list, revision 2 (0 hanging).", run[1]);
            // Hung again, then the joiner's own level change clears its copy.
            Assert.Contains("Hanging rope 2: created on this game for Player 2", run[1]);
            // This must come from the joiner's own level step, which runs before the host's
            // "level" after "L".
            Assert.Contains("Hanging heads: 1 cleared (the level ended).", run[1]);
        }

        /// <summary>The host hands the room to player 2 while player 3 stays a client: player 3 takes the new
        /// host's belt, hanging and camera states, though their revisions count from the new host's start.</summary>
        [Fact]
        public void AClientFollowsTheNewHostAfterTheHostChanges()
        {
            // Three players meet. The camera CAM stands far from the cart and the huntsman, at
            // (15, 1, -3).
            const string start = "spawn cart C 0 0 -6\nitem B 1.5 0 -4.5 Item Belt Connector\nitem CAM 15 1 -3 Item CartCam\n"
                + "spawn huntsman K 0 0 5 180\nwait 0.3\nwait 2.1\nsync meet 2\nsync met\n";
            // Before the handover, the host presses F three times on CAM, wears the belt on C, and
            // the third player is killed for a hanging head. "master 2" then hands the room to the
            // second script's player. That player presses F on CAM after becoming host.
            string[] run = ExampleRun.RunTogether(new[]
            {
                start + "player 15 0 -1.5\ngrab CAM\npress F\nwait 0.3\npress F\nwait 0.3\npress F\nletgo\nwait 0.3\nplayer 2.5 0 -4.5\ngrab B\naim C\nwait 0.3\npress E\nwait 0.5\n"
                    + "sync worn\nsync killed\nwait 1.5\nsync hung\nmaster 2\nsync handed\nsync new-host\nsync asked\nwait 4\nsync done\n",
                start + "player 3 0 -2\nsync worn\nsync killed\nsync hung\nsync handed\nwait 3\nsync new-host\nplayer 15 0 -1.5\ngrab CAM\npress F\nletgo\nsync asked\nwait 1\nsync done\n",
                start + "player 30 0 -2\nsync worn\nplayer 0 0 0\nkill K\nsync killed\nsync hung\nsync handed\nsync new-host\nwait 4\nsync asked\nsync done\nwait 0.5\n",
            });

            // Before the handover, any positive revision is accepted, since the number depends on
            // how many list changes came first.
            Assert.Matches(@"Belt sync: applied the host's list, revision [1-9]\d* \(1 belt\(s\) worn\)\.", run[2]);
            Assert.Contains("Hanging heads: applied the host's list, revision 1 (1 hanging).", run[2]);
            // The second player, now the host, switches the camera off, so no camera is on when
            // the client reads the van monitor.
            Assert.Contains("CartCam: camera 'Item CartCam' switched OFF (F while holding it).", run[1]);
            // The logs echo each script line after "> ". Cutting from that echo keeps only what
            // the third game logged after the handover.
            string handed = run[2].Substring(run[2].IndexOf("> sync handed"));
            // The new host's lists start at revision 0 and hold no belts or heads. The client must
            // still apply them even though revision 0 is below what it applied before.
            Assert.Contains("Belt sync: applied the host's list, revision 0 (0 belt(s) worn).", handed);
            Assert.Contains("Hanging heads: applied the host's list, revision 0 (0 hanging).", handed);
            Assert.Contains("CartCam van monitor: NO SIGNAL - (1) no camera is on", handed);
        }

        [Fact]
        public void JoinerPowersAndMountsACameraThroughTheHostAndBothShowItThere()
        {
            // One camera and no cart. The joiner grabs it, powers it with F, and mounts it with E
            // while aiming at (2, 0, -1).
            const string start = "item CAM 1.5 0 -4.5 Item CartCam\nwait 0.3\n" + Meet;
            string[] run = ExampleRun.RunTogether(new[]
            {
                start + HostAnswers("mount") + "dump Item CartCam\n",
                start + "player 2 0 -2\ngrab CAM\nwait 0.3\npress F\nwait 0.3\naim 2 0 -1\nwait 0.3\npress E\nwait 0.3\n" + JoinerHears("mount") + "dump Item CartCam\n",
            });

            // The value counts 5 and 20 are the log's own numbers and are checked literally.
            Assert.Contains("CartCam diag: client sent Power for camera view 2 (5 values) to the host", run[1]);
            Assert.Contains("CartCam: camera 'Item CartCam' switched ON (Player 2 holding it).", run[0]);
            Assert.Contains("CartCam diag: client sent Mount for camera view 2 (20 values) to the host", run[1]);
            Assert.Contains("CartCam: camera 'Item CartCam' MOUNTED on the floor at (2.00, 0.08, -1.00).", run[0]);
            Assert.Contains("CartCam van monitor: host's selection received - view 2 ('Item CartCam').", run[1]);
            // This is the joiner's camera summary: one camera registered and on, the van set to
            // view 2, and this game not the host.
            Assert.Contains("registered 1, on 1, van selection 2, host=False", run[1]);
            // The host's game moved it; the joiner's game shows it there too, though the joiner's hand held it.
            Assert.All(run, game => Assert.Contains("\nItem CartCam [active] (2.00, 0.08, -1.00)", game));
        }

        [Fact]
        public void LateJoinerReceivesTheHostsHitchListAndPlace()
        {
            // The joiner's script has no hitch commands. Any hitch in its log must come from the
            // host's list received on joining.
            const string start = "spawn cart A 0 0 -6\nspawn cart B 0 0 -3\nwait 0.3\n";
            // The joiner is started only after the host's log shows "Hitch CONNECTED", so it
            // arrives late.
            string[] run = ExampleRun.RunTogether(new[]
            {
                start + "player 2.5 0 -4.5\naim A\nwait 0.2\npress H\naim B\nwait 0.2\npress H\nwait 0.2\n" + Meet,
                start + Meet + "wait 0.2\ndump Player - Player 1\n",
            }, joinAfter: "Hitch CONNECTED");

            Assert.Contains("Hitch CONNECTED: LargeCart 'Item Cart Medium' [Front] <-> LargeCart 'Item Cart Medium' [Rear]", run[0]);
            // Zero waiting means both carts already existed on the joiner when the list arrived.
            Assert.Contains("Hitch sync: received the host's list (1 hitch(es), 0 waiting for their objects to appear).", run[1]);
            Assert.Contains("Hitch CONNECTED (by host): LargeCart 'Item Cart Medium' [Front] <-> LargeCart 'Item Cart Medium' [Rear]", run[1]);
            // The host stood still since before the joiner entered.
            Assert.Contains("\nPlayer - Player 1 [active] (2.50, 0.00, -4.50)", run[1]);
        }

        /// <summary>The master's game spawns for the room: the kits it bought on two shop visits, in the truck next
        /// level, and a dev-key spawn appear on the joiner's game with the same view ids and instance names, a bought
        /// copy leaves the joiner's shelf, and each tablet shows its own kit's camera; the joiner's dev key spawns nothing.</summary>
        [Fact]
        public void HostsPurchaseAndSpawnsAppearInBothGames()
        {
            // Moves the player to (0, 0, -15), aims at a point near the van monitor, and dumps its
            // label text once the "viewed" step is reached.
            const string monitor = "sync viewed\nplayer 0 0 -15\naim -0.98 2.1 -16.9\nwait 0.5\ndump Monitor Text/Label\n";
            // Opens the held tablet's viewer with E, dumps the camera subtitle, scrolls one step
            // to the other camera, and closes the viewer with E. Then it lets go and reads the
            // monitor.
            const string viewer = "wait 0.5\npress E\nwait 0.3\ndump Camera Sub\nscroll -1\nwait 0.3\npress E\nletgo\n" + monitor;
            // The host shops and buys a CartCam on two visits, then presses F7 after the second
            // level change. The joiner presses F7 too, after "filled". Each player then powers the
            // camera with the other's instance name ("#2" on the host) and grabs a different
            // tablet.
            string[] run = ExampleRun.RunTogether(new[]
            {
                Meet + "sync shop\nshop\nbuy Item CartCam\nsync bought\nsync level\nlevel\nsync shop2\nshop\nbuy Item CartCam\nsync bought2\n"
                    + "sync level2\nlevel\npress F7\nsync filled\nsync power\ngrab \"Item CartCam#2\"\nwait 0.3\npress F\nletgo\nwait 0.5\nsync powered\n"
                    + "sync dumped\ngrab \"Item CartCam Tablet\"\n" + viewer,
                Meet + "shop\nsync shop\nsync bought\nwait 0.1\ndump Item CartCam\nlevel\nsync level\nshop\nsync shop2\nsync bought2\nwait 0.1\n"
                    + "dump Item CartCam\nlevel\nsync level2\nsync filled\nwait 0.1\npress F7\ngrab \"Item CartCam\"\nwait 0.2\npress F\nsync power\n"
                    + "sync powered\ndump Item C\nsync dumped\nletgo\nwait 0.3\ngrab \"Item CartCam Tablet#2\"\n" + viewer,
            }, hostSettings: "[CartCam Kit]\nShopChance = 100");

            Assert.Contains("CartCam Kit persistence: PURCHASED a kit. The team now owns 2 camera(s) and 2 tablet(s).", run[0]);
            // The bought copies stood on the shop shelves at z 8.50.
            Assert.DoesNotMatch(@"\nItem CartCam \[active\] \([^)]*, 8\.50\)", run[1]);
            Assert.Contains("\nItem CartCam Tablet [active] (-1.10, 0.05, -14.90)", run[1]);
            Assert.Contains("Cart Stacker test spawn: only the host can spawn items.", run[1]);
            // Exactly one stacker: the host's F7 spawn reached the joiner, while the joiner's own
            // F7 was refused.
            Assert.Single(Regex.Matches(run[1], @"\nItem Cart Stacker \[active\]"));
            Assert.Contains("CartCam: camera CAM 1 ('Item CartCam/1') switched ON (Player 2 holding it).", run[0]);
            Assert.Contains("CartCam: tablet viewer OPENED (2 camera(s) on; showing CAM 1 ('Item CartCam/1')).", run[0]);
            // Each tablet's subtitle marks its own kit's camera: 1/2 on the host and 2/2 on the
            // joiner, as the summary describes.
            Assert.Contains("Camera Sub [active] (0.00, 0.00, 0.00) Text \"1/2  YOUR KIT\"", run[0]);
            Assert.Contains("CartCam: viewer switched to CAM 2 ('Item CartCam/2').", run[0]);
            Assert.Contains("CartCam: tablet viewer OPENED (2 camera(s) on; showing CAM 2 ('Item CartCam/2')).", run[1]);
            Assert.Contains("Camera Sub [active] (0.00, 0.00, 0.00) Text \"2/2  YOUR KIT\"", run[1]);
            Assert.Contains("CartCam: viewer switched to CAM 1 ('Item CartCam/1').", run[1]);
            // Both logs must show CAM 1's label as LOOSE.
            Assert.All(run, r => Assert.Contains("TextMeshProUGUI \"CAM 1 - LOOSE\"", r));
        }

        /// <summary>Job 23: the joiner's voice, out of the host's hearing, reaches the camera the host watches
        /// next to the joiner only while the viewer is open; the copy plays through the cheap-mic filter.</summary>
        [Fact]
        public void JoinersVoiceReachesTheCameraTheHostWatchesThroughTheCheapMic()
        {
            // The camera and the tablet are 2 m apart at x 15. The host powers the camera, takes
            // the tablet, and then goes to (-18, 0, 15), far from the joiner at (15, 0, -5).
            const string start = "item CAM 15 1 -3 Item CartCam\nitem T 15 1 -1 Item CartCam Tablet\nwait 0.3\n" + Meet;
            // The joiner speaks once with the viewer closed ("spoke"), and again right after it
            // opens ("spoke-open"). It then talks for 1 s with the mic effect on ("talked") and
            // for 1 s after the host's three F12 presses ("talked-plain"). A heard-voice dump
            // follows each of the last two.
            string[] run = ExampleRun.RunTogether(new[]
            {
                start + "player 15 0 -1.5\ngrab CAM\npress F\nletgo\ngrab T\nplayer -18 0 15\nsync closed\nsync spoke\nwait 0.3\npress E\nwait 1\n"
                    + "sync open\nsync spoke-open\nwait 0.6\nsync linked\nsync talked\nwait 0.1\ndump Heard Voice\n"
                    + "press F12\npress F12\npress F12\nsync plain\nsync talked-plain\nwait 0.1\ndump Heard Voice\n",
                start + "player 15 0 -5\nsync closed\nwait 0.6\nsay 0.6\nsync spoke\nsync open\nsay 0.6\nsync spoke-open\n"
                    + "sync linked\nsay 1\nsync talked\nsync plain\nsay 1\nsync talked-plain\n",
            });

            // Nothing reached the host before it watched the camera.
            int open = run[0].IndexOf("> sync open");
            // Splitting the host's log at the echoed "> sync open" separates what happened before
            // the viewer was open from what happened after it.
            Assert.DoesNotContain("CartCam voice: linked", run[0].Substring(0, open));
            Assert.Contains("CartCam voice routing: Player 1 watching 'Item CartCam' 3 m from you - ADDED to your voice targets.", run[1]);
            Assert.Contains("CartCam voice: linked to Player 2's decoded voice stream ('Voice').", run[0].Substring(open));
            Assert.Contains("CartCam voice: Player 2 is talking 2.5 m from the camera (volume 0.75).", run[0]);
            float[] levels = Regex.Matches(run[0], @"UCA CartCam Heard Voice \[active\] .* AudioSource \(playing, level ([\d.]+)\)")
                .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
            // There is one level per dump: index 0 with the cheap-mic effect and index 1 after the
            // F12 presses.
            Assert.Equal(2, levels.Length);
            // Without the effect the copy is the tone at the camera's volume; the effect compresses it.
            Assert.Contains("audio test mode NoMicEffect", run[0]);
            // The level without the effect must be 0.25 to 0.28. The filtered level must be at
            // least 0.05 and at least 0.05 below it: with a plain level of 0.27, the filtered one
            // must lie in 0.05 to 0.22.
            Assert.InRange(levels[1], 0.25f, 0.28f);
            Assert.InRange(levels[0], 0.05f, levels[1] - 0.05f);
        }
    }
}
