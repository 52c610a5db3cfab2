/*
 * Tests when he speaks and how his voice reaches listeners. The first tests read the "Saying" and
 * audio lines in the log. Chunk builds a raw TorreMex.Voice message and delivers it as if from a
 * chosen sender, so that wrong, misfit or out-of-order chunks can be tested directly.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace TorreMex.Tests
{
    public class TalkTests
    {
        private const string Still = "set Movement.WalkSpeed 0";

        [Fact]
        public void HeSaysALineToThePlayerInFrontAndWaitsForTheCooldown()
        {
            TestHost.Fresh("set Spawn.GuaranteedSpawn true", "set Spawn.SpawnNearEntrance true", Still);
            // The player stands in front of him for 125 steps of 0.1 s, 12.5 s in all, with a look
            // after each step so the talking texture is caught.
            string log = TestHost.Run(new[] { "go seltetro" }.Concat(Enumerable.Repeat(new[] { "wait 0.1", "look" }, 125).SelectMany(c => c)).ToArray());
            var said = Regex.Match(log, @"Saying \w+__\w+\.wav \((\d+\.\d) s\) to kestrel\.");
            Assert.True(said.Success, log);
            // The clip spans several 16 KiB chunks; it arrives whole and plays once.
            var played = Regex.Matches(log, @"\[audio\] Voice: SeltetroLine (\d+\.\d+) s vol 1");
            Assert.Single(played);
            // The played length, rounded to one decimal, must match the length given in the Saying
            // line.
            Assert.Equal(said.Groups[1].Value, float.Parse(played[0].Groups[1].Value).ToString("0.0"));
            Assert.Contains("texture=Seltetro_front_idle_talking", log);
            // The cooldown must keep him quiet for the next 10 s.
            Assert.DoesNotContain("Saying", TestHost.Run("wait 10"));
        }

        [Fact]
        public void HeSaysNothingToPlayersOnTheOtherSideOrBehindAWall()
        {
            TestHost.Fresh("set Spawn.GuaranteedSpawn true", "set Spawn.SpawnNearEntrance true", Still, "set Voice.TalkRange 200");
            // A 200 m talk range rules out distance, so the silence here must come from where the
            // player stands.
            Assert.DoesNotContain("Saying", TestHost.Run("wait 15"));
            Assert.DoesNotContain("Saying", TestHost.Run("go 8 -100 10", "wait 15"));
        }

        [Fact]
        public void AloneHeSaysLinesToNobody()
        {
            // An alone interval of 10 to 20 s puts at least one line inside the 25 s wait.
            TestHost.Fresh("set Spawn.GuaranteedSpawn true", "set Voice.AloneMin 10", "set Voice.AloneMax 20");
            string log = TestHost.Run("wait 25");
            Assert.Matches(@"Saying \w+\.wav \(\d+\.\d s\) to nobody\.\s+\[audio\] Voice: SeltetroLine", log);
        }

        /// <summary>
        /// Writes the header fields in this order: NPC id, clip id, chunk index, chunk count, yaw,
        /// sample rate, total bytes and chunk bytes. Then it writes len zero bytes and returns
        /// whatever the delivery logged.
        /// </summary>
        private static string Chunk(ulong sender, int clipId, int idx, int count, int total, int len)
        {
            var npc = SpawnTests.Seltetros().Single().NetworkObjectId;
            float yaw = 0f;
            int rate = 8000;
            // The 64 spare bytes hold the 36-byte header: one 8-byte ulong plus seven 4-byte
            // values.
            var w = new FastBufferWriter(len + 64, Allocator.Temp);
            w.WriteValueSafe(in npc); w.WriteValueSafe(in clipId); w.WriteValueSafe(in idx); w.WriteValueSafe(in count);
            w.WriteValueSafe(in yaw); w.WriteValueSafe(in rate); w.WriteValueSafe(in total); w.WriteValueSafe(in len);
            w.WriteBytesSafe(new byte[len]);
            return TestHost.Capture(() => NetworkManager.Singleton.CustomMessagingManager.Deliver("TorreMex.Voice", sender, w));
        }

        [Fact]
        public void VoiceChunksPlayOnlyWhenWholeAndFromTheServer()
        {
            TestHost.Fresh("set Spawn.GuaranteedSpawn true");
            TestHost.Run("wait 0.1");
            // Sender 1 is a client, and only chunks from sender 0, the server, may play.
            Assert.Equal("", Chunk(1, 1, 0, 1, 100, 100));             // a chunk from a client
            Assert.Equal("", Chunk(0, 2, 1, 2, 20000, 4000));          // does not fit its total
            Assert.Equal("", Chunk(0, 3, 1, 2, 20000, 3616));          // the second of two chunks first
            // 16384 + 3616 = 20000, so this first chunk completes clip 3, whose second chunk was
            // kept. At 8000 Hz, 20000 bytes are 10000 16-bit samples, which is 1.25 s.
            Assert.Contains("[audio] Voice: SeltetroLine 1.25 s", Chunk(0, 3, 0, 2, 20000, 16384));
        }
    }
}
