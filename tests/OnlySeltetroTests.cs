/*
 * Checks the Testing.OnlySeltetro switch. While it is off, a round keeps its mix of enemy types.
 * Once it is on, inside spawns become him, outside spawns are cancelled and enemies already
 * present are despawned.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TorreMex.Tests
{
    public class OnlySeltetroTests
    {
        /// <summary>
        /// Sorting the names makes the array comparisons independent of the order in which objects
        /// are found.
        /// </summary>
        private static string[] Enemies() => UnityEngine.Object.FindObjectsOfType<EnemyAI>().Select(e => e.enemyType.enemyName).OrderBy(n => n).ToArray();

        [Fact]
        public void InsideSpawnsBecomeSeltetroOutsideOnesAreCancelledAndOthersSwept()
        {
            TestHost.Fresh();
            TestHost.Run("spawn 0", "outside");
            Assert.Equal(new[] { "Drifter", "Lurker", "Prowler" }, Enemies());

            // The 2.5 s wait gives the sweep time to despawn the three enemies spawned before the
            // switch was turned on.
            string log = TestHost.Run("set Testing.OnlySeltetro true", "spawn 0", "spawn -2", "spawn -3", "outside", "wait 2.5");
            Assert.Contains("[OnlySeltetro] Lurker -> Seltetro", log);
            Assert.Equal(2, Regex.Matches(log, Regex.Escape("[OnlySeltetro] cancelled outside spawn")).Count);
            foreach (var name in new[] { "Lurker", "Prowler", "Drifter" }) Assert.Contains($"[OnlySeltetro] despawned {name}.", log);
            Assert.Equal(new[] { "Seltetro" }, Enemies());
            // The converted enemy must also be the only entry in RoundManager's spawned list, and
            // it must be a SeltetroAI.
            Assert.IsType<SeltetroAI>(Assert.Single(RoundManager.Instance.SpawnedEnemies));
        }
    }
}
