/*
 * Drives the plugin through TestHost text commands and checks the log for hits, death and the
 * scanner. Each test starts a round with TestHost.Fresh and its settings lines, then chains Run
 * calls in that same round, so later assertions see the state left by earlier commands.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace TorreMex.Tests
{
    public class HitTests
    {
        /// <summary>
        /// These settings give one guaranteed spawn at the node nearest the inside of the main
        /// entrance, with walk speed 0, so he stays at (0, -100, 10) as the position checks
        /// require.
        /// </summary>
        private static readonly string[] NearEntranceStill =
            { "set Spawn.GuaranteedSpawn true", "set Spawn.SpawnNearEntrance true", "set Movement.WalkSpeed 0" };

        [Fact]
        public void HitsHurtHimUntilHeDiesAndLiesFaceDown()
        {
            TestHost.Fresh(NearEntranceStill);
            string hurt = TestHost.Run("wait 0.1", "go seltetro", "hit", "wait 0.5", "look");
            Assert.Contains("[audio] Voice: SeltetroLine", hurt);
            // One hit leaves hp at 5, so the five further hits below bring him to exactly 0.
            Assert.Contains("hp=5 dead=False", hurt);

            string death = TestHost.Run("hit 5", "wait 1", "look");
            Assert.Matches(@"Dovi died at \(0\.00, -100\.00, 10\.00\)\.\s+\[audio\] Voice: SeltetroLine 0\.90 s", death);
            Assert.Contains("(0.00, -100.00, 10.00) inside hp=0 dead=True", death);
            // Dead, he shows the back view laid flat, with pitch 90 and a lift of 0.12.
            Assert.Matches(@"texture=Seltetro_back_idle_quiet height=\d\.\d\d lift=0\.12 pitch=90", death);

            // Further hits change nothing, and the body stays where it fell.
            string after = TestHost.Run("hit", "wait 10", "look");
            Assert.DoesNotContain("[audio]", after);
            Assert.Contains("(0.00, -100.00, 10.00) inside hp=0 dead=True", after);
        }

        [Fact]
        public void TheKillingBlowGetsNoHurtShout()
        {
            // HP 1 makes the first hit fatal, and the death scream is off, so any audio here could
            // only come from a hurt shout.
            TestHost.Fresh("set Spawn.GuaranteedSpawn true", "set Health.HP 1", "set Health.DeathScream false");
            string log = TestHost.Run("wait 0.1", "go seltetro", "hit", "wait 1");
            Assert.Contains("Dovi died at", log);
            Assert.DoesNotContain("[audio]", log);
        }

        [Fact]
        public void TheScannerShowsHimInRangeAndInView()
        {
            TestHost.Fresh(NearEntranceStill);
            // The player is left 3.0 m from him, which is the distance the scanner must report.
            Assert.Contains("scan: Dovi / Classmate (3.0 m)", TestHost.Run("wait 0.1", "go seltetro", "scan"));
            Assert.DoesNotContain("scan:", TestHost.Run("go 8 -100 10", "scan"));   // behind the wall
            Assert.DoesNotContain("scan:", TestHost.Run("go 0 -100 40", "scan"));   // farther than 25 m
        }
    }
}
