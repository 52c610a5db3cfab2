/*
 * Covers where and how often he spawns, how he wanders, which sprite frame he shows and the
 * periodic debug log. Seltetros() returns every live SeltetroAI and is also used by other test
 * classes. The string that Fresh returns holds the landing messages, which the spawn checks read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static System.FormattableString;

namespace TorreMex.Tests
{
    public class SpawnTests
    {
        internal static SeltetroAI[] Seltetros() => UnityEngine.Object.FindObjectsOfType<SeltetroAI>();

        [Fact]
        public void LandingSpawnsTheGuaranteedCount()
        {
            string log = TestHost.Fresh("set Spawn.GuaranteedSpawn true", "set Spawn.GuaranteedSpawnCount 2", "set Spawn.SpawnNearEntrance true");
            // The first stands at the node nearest the inside of the main entrance.
            Assert.Contains("Guaranteed spawn #1 at (0.00, -100.00, 10.00).", log);
            Assert.Matches(@"Guaranteed spawn #2 at \(-?\d+\.00, -100\.00, \d+\.00\)\.", log);
            Assert.Equal(2, Seltetros().Length);

            TestHost.Fresh();
            // Guaranteed spawns are off by default, so a fresh landing with no settings has none.
            Assert.Empty(Seltetros());
        }

        [Fact]
        public void RandomInsideSpawnsFollowRarity()
        {
            TestHost.Fresh();
            TestHost.Run(Enumerable.Repeat("spawn -1", 300).ToArray());
            // Every command must spawn exactly one enemy of some kind, and only the split between
            // kinds varies.
            Assert.Equal(300, UnityEngine.Object.FindObjectsOfType<EnemyAI>().Length);
            // Rarity 40 (from the settings file) against the plain inside enemy's 50: 133 expected.
            Assert.InRange(Seltetros().Length, 100, 170);
        }

        [Fact]
        public void HeWandersBetweenInsideNodesAndPauses()
        {
            TestHost.Fresh("set Spawn.GuaranteedSpawn true");
            var ai = Seltetros().Single();
            var nodes = GameObject.FindGameObjectsWithTag("AINode").Select(n => n.transform.position).ToList();
            var stops = new List<Vector3>();
            Vector3 last = ai.transform.position;
            // Samples his position every 0.5 s for 60 s. The still counter tracks unchanged
            // samples in a row, and a pause is recorded when it reaches 2, so a pause must last
            // about 1 s and is recorded only once.
            for (int i = 0, still = 0; i < 120; i++, last = ai.transform.position)
            {
                TestHost.Run("wait 0.5");
                still = ai.transform.position == last ? still + 1 : 0;
                if (still == 2) stops.Add(last);
            }
            Assert.True(stops.Count >= 2);
            // Each pause must be within 1 m of an AINode, and pauses that follow each other must
            // be 4.6 to 41.4 m apart.
            Assert.All(stops, s => Assert.Contains(nodes, n => Vector3.Distance(n, s) < 1f));
            for (int i = 1; i < stops.Count; i++) Assert.InRange(Vector3.Distance(stops[i - 1], stops[i]), 4.6f, 41.4f);
        }

        [Fact]
        public void SpriteShowsTheViewThePoseAndTheHeight()
        {
            TestHost.Fresh("set Spawn.GuaranteedSpawn true", "set Movement.WalkSpeed 0", "set Sprite.MatchPlayerEyeHeight false");
            TestHost.Run("set Sprite.Height 3.2");
            var t = Seltetros().Single().transform;
            // This is his local right axis. Standing 3 m out along each of the four directions
            // must select the matching view.
            Vector3 right = t.rotation * new Vector3(1f, 0f, 0f);
            foreach (var (side, view) in new[] { (t.forward, "front"), (-t.forward, "back"), (right, "right"), (-right, "left") })
            {
                Vector3 you = t.position + side * 3f;
                // Invariant formats the coordinates with a dot as the decimal separator, so the go
                // command reads them the same way in any culture.
                Assert.Contains($"texture=Seltetro_{view}_idle_quiet height=3.20", TestHost.Run(Invariant($"go {you.x} {you.y} {you.z}"), "wait 0.5", "look"));
            }
            // A player standing inside has eyes 1.6 up, so he is 1.6 / 0.912 tall.
            Assert.Contains("height=1.75", TestHost.Run("set Sprite.MatchPlayerEyeHeight true", "wait 0.1", "look"));

            TestHost.Fresh("set Spawn.GuaranteedSpawn true");
            // Thirty looks taken 0.3 s apart while he walks must catch the idle pose and both step
            // frames.
            string walk = TestHost.Run(Enumerable.Repeat(new[] { "wait 0.3", "look" }, 30).SelectMany(c => c).ToArray());
            foreach (var pose in new[] { "_idle_", "_step-a_", "_step-b_" }) Assert.Contains(pose, walk);
        }

        [Fact]
        public void DebugLogReportsEveryTenSeconds()
        {
            string log = TestHost.Fresh("set Testing.DebugLog true", "set Spawn.GuaranteedSpawn true") + TestHost.Run("wait 21");
            Assert.Contains("[Debug] Start: pos=", log);
            // Three position reports within 21 s match one report every ten seconds.
            Assert.Equal(3, Regex.Matches(log, @"\[Debug\] pos=").Count);
        }
    }
}
