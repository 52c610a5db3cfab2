using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorreMex.Tests
{
    /// <summary>The example host, started once per run (Harmony patches are process-wide) on a game
    /// folder in the test output that holds the sample Mirage data.</summary>
    internal static class TestHost
    {
        public static readonly string Root = Path.Combine(AppContext.BaseDirectory, "game");
        public static readonly string ConfigFile = Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg");
        public static readonly string LoadLog;

        static TestHost()
        {
            if (Directory.Exists(Path.GetDirectoryName(ConfigFile))) Directory.Delete(Path.GetDirectoryName(ConfigFile), true);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            // A value already in the settings file is the one the plug-in uses.
            File.WriteAllText(ConfigFile, "[Spawn]\nRarity = 40\n");
            LoadLog = Capture(() => Host.Start(Root));
        }

        public static string Capture(Action action)
        {
            var old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(old); }
            return output.ToString();
        }

        /// <summary>Runs host commands and returns what they printed; a command or a frame that threw fails the test.</summary>
        public static string Run(params string[] commands)
        {
            string output = Capture(() => { foreach (var c in commands) Host.Do(c); });
            Assert.DoesNotMatch(@" failed: |\[engine\]", output);
            return output;
        }

        /// <summary>Every setting back to its default and the same random draws, then these commands,
        /// then a new landing with the local player back at the ship.</summary>
        public static string Fresh(params string[] commands)
        {
            UnityEngine.Random.InitState(7);
            foreach (var entry in Chainloader.PluginInfos[Plugin.Guid].Instance.Config.Entries) entry.BoxedValue = entry.DefaultValue;
            return Run(commands.Append("land").Append("go -1 0 -2").ToArray());
        }
    }
}
