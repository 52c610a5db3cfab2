/*
 * Tests the panic run that a pulled apparatus starts: he heads for the main entrance, goes out and
 * walks to the ship. The first test follows the normal run. The second moves the agent far away to
 * reach the door timeout, then destroys the entrance to test the case with no exit.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TorreMex.Tests
{
    public class MeltdownTests
    {
        [Fact]
        public void PullingTheApparatusSendsHimOutOfTheMainEntranceIntoTheShip()
        {
            TestHost.Fresh("set Spawn.GuaranteedSpawn true");
            string log = TestHost.Run("wait 1", "pull", "wait 40", "pull", "look");
            // The second pull must not start a second panic, so each message appears exactly once.
            Assert.Single(Regex.Matches(log, Regex.Escape("Apparatus pulled: meltdown panic starts.")));
            Assert.Single(Regex.Matches(log, @"Dovi panics \(meltdown\) at \(.*\), outside=False\."));
            Assert.Matches(@"Panic: \w+__\w+\.wav \(\d+\.\d s\)\s+\[audio\] Voice: SeltetroLine", log);
            // The (.|\n)* part lets the match span the lines between the door sound and his
            // arrival.
            Assert.Matches(@"\[audio\] MainEntrance: DoorOpen(.|\n)*Dovi reached the ship\.", log);
            Assert.Matches(@"look: Seltetro \(.*\) outside", log);

            // The next landing clears the panic.
            Assert.DoesNotContain("panics", TestHost.Fresh("set Spawn.GuaranteedSpawn true") + TestHost.Run("wait 10"));
        }

        [Fact]
        public void HeGivesUpOnAnEntranceOutOfReachAndStaysWhenThereIsNone()
        {
            // Walk speed 0 keeps him still until the pull. Run speed 1 with a 10 s door timeout
            // means the 15 s wait runs past the timeout before he can cover the way from (10,
            // -100, 50).
            TestHost.Fresh("set Spawn.GuaranteedSpawn true", "set Movement.WalkSpeed 0", "set Meltdown.RunSpeed 1", "set Meltdown.DoorTimeout 10");
            TestHost.Run("wait 0.1");
            var ai = SpawnTests.Seltetros().Single();
            ai.agent.Warp(new Vector3(10f, -100f, 50f));
            Assert.Contains("Could not reach the main entrance in time; using it anyway.", TestHost.Run("pull", "wait 15"));
            Assert.True(ai.isOutside);

            TestHost.Fresh("set Spawn.GuaranteedSpawn true");
            // With no main entrance he has no exit, so the position taken 3 s after the pull must
            // not change during the next 20 s.
            Object.Destroy(RoundManager.FindMainEntranceScript(true).gameObject);
            string log = TestHost.Run("pull", "wait 3");
            ai = SpawnTests.Seltetros().Single();
            Vector3 stopped = ai.transform.position;
            log += TestHost.Run("wait 20");
            Assert.Contains("panics", log);
            Assert.DoesNotContain("reached the ship", log);
            Assert.Equal(stopped, ai.transform.position);
            Assert.False(ai.isOutside);
        }
    }
}
