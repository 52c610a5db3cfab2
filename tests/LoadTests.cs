/*
 * Checks the state left by the one-time plugin load: the sprite and version lines in
 * TestHost.LoadLog, the config file, the level's enemy entry and the set of Harmony patches. It
 * reads only startup state, so it never calls TestHost.Fresh.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TorreMex.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ChainloaderLoadsThePlugin()
        {
            Assert.Contains("[Info   :TorreMex] Loaded 24/24 sprite frames.", TestHost.LoadLog);
            Assert.Contains("[Info   :TorreMex] TorreMex 1.1.0 loaded. TargetPlayer='kestrel'", TestHost.LoadLog);

            string cfg = File.ReadAllText(TestHost.ConfigFile);
            // Counts lines that start with "Key = ", so 32 is the number of config entries
            // written.
            Assert.Equal(32, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);

            // Rarity 40 comes from the settings file written before the load.
            var level = Resources.FindObjectsOfTypeAll<SelectableLevel>().Single();
            var entry = level.Enemies.Single(e => e.enemyType.enemyName == "Seltetro");
            Assert.Equal(40, entry.rarity);
            // The level entry must hold the same EnemyType object that the plugin exposes.
            Assert.Same(Plugin.Type, entry.enemyType);

            // Names are sorted so the comparison does not depend on the order Harmony returns them
            // in.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            Assert.Equal(new[] { "LungProp.EquipItem", "RoundManager.SpawnDaytimeEnemiesOutside", "RoundManager.SpawnEnemiesOutside",
                "RoundManager.SpawnEnemyGameObject", "RoundManager.Update", "StartOfRound.OnShipLandedMiscEvents" }, patched);
        }
    }
}
