using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace UniversalCartHitch.Tests
{
    public class TowingTests
    {
        private const string Connected = "Hitch CONNECTED";

        /// <summary>Spawns A (behind) and B, runs before, hitches them with H, then runs the rest; F6 reports on.</summary>
        private static string RunHitched(string a, string b, string player, string rest, string before = "")
        {
            return ExampleRun.RunVerbose($"spawn {a}\nspawn {b}\nwait 0.3\nplayer {player}\n{before}aim A\nwait 0.2\npress H\n" +
                $"wait 0.2\naim B\nwait 0.2\npress H\nwait 0.5\n{rest}");
        }

        /// <summary>What the pattern's group catches in object #n's block of each F6 report.</summary>
        private static string[] Report(string output, int n, string pattern) =>
            Regex.Matches(output, $@"#{n} \w+\n[\s\S]*?{pattern}").Select(m => m.Groups[1].Value).ToArray();

        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        [Fact]
        public void PullingOneEndTowsTheOtherUntilBreakDistanceLetsGo()
        {
            string output = RunHitched("cart A 0 0 -6", "cart B 0 0 -3", "2.5 0 -4.5",
                "aim A\ngrab A\nplayer 2.5 0 -8.5\nwait 1\npush B 2 0 0\nwait 0.5\npress F6\nmove A 0 0 -15\nwait 0.2\npress F6\n", "press F6\n");

            Assert.Contains(Connected, output);
            // A, led 4 m back by the hand, pulled B after it: 1.7 m of cart and the 0.4 m spacing apart.
            float a = Num(Report(output, 1, @"position: \(\S+ \S+ (-?[\d.]+)\)")[1]);
            Assert.True(a < -9f);
            Assert.InRange(Num(Report(output, 2, @"position: \(\S+ \S+ (-?[\d.]+)\)")[1]) - a, 2f, 2.2f);
            // Towed: the plug-in's drag overrides on B and its sideways slide gripped away; after the release, its own drag again.
            string[] drag = Report(output, 2, @"drag=(\S+ \| angularDrag=\S+)");
            Assert.Equal("0.50 | angularDrag=0.50", drag[1]);
            Assert.Equal(drag[0], drag[2]);
            Assert.NotEqual(drag[0], drag[1]);
            Assert.True(Math.Abs(Num(Report(output, 2, @"velocity=\((-?[\d.]+),")[1])) < 0.2f);
            Assert.Matches(@"\[Warning:Universal Cart Attachments\] Hitch DISCONNECTED: .* reason: safety release, hitch pivots were \d+\.\d\d m apart \(limit 4\.00 m\)", output);
        }

        [Fact]
        public void StowingAHitchedPocketCartLetsGo()
        {
            string output = RunHitched("pocket A 0 0 -4.5", "pocket B 0 0 -3", "2 0 -3.8", "stow B\n");

            Assert.Contains(Connected, output);
            Assert.Contains("stow: stowed", output);
            Assert.Matches(@"\[Warning:Universal Cart Attachments\] Hitch DISCONNECTED: .* reason: 'Item Cart Small' is being put into an inventory \| 0 hitch\(es\) active", output);
        }

        [Fact]
        public void TowedUngrabbedScoutSkipsItsOwnFixedUpdateAndSlowsDown()
        {
            string output = RunHitched("scout A 0 0 -5.3", "cart B 0 0 -3", "2.5 0 -4.5",
                "drive A 4\nwait 0.1\ngrab B\ndrive A 0\nwait 0.3\npress F6\nmove B 0 0 5\npress F6\n");

            Assert.Contains(Connected, output);
            // Towed: its own FixedUpdate (which would drive it on against the held cart, the pivots about
            // 0.8 m apart) does not run.
            Assert.InRange(Num(Regex.Match(output, @"horizontal ([\d.]+) m\)").Groups[1].Value), 0f, 0.3f);
            // Let go by the teleport, it drives itself again: its speed fell at twice its deceleration meanwhile
            // (its own would leave about 2.1 m/s).
            Assert.InRange(Num(Report(output, 1, @"\(speed ([\d.]+) m/s\)")[1]), 0.1f, 1.5f);
        }

        [Fact]
        public void HaulersHurtColliderIgnoresItsChain()
        {
            string output = RunHitched("hauler A 0 0 -5.5", "cart B 0 0 -3", "2.5 0 -4.5", "drive A 1\nwait 0.2\ndump Hurt\n");

            Assert.Contains(Connected, output);
            Assert.Matches(@"Item Semiscooter/Hurt Collider \[active\] .* HurtCollider \(ignores: Item Semiscooter, Item Cart Medium\)", output);
        }
    }
}
