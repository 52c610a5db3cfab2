/*
 * Tests how VoiceLibrary.Pick chooses a clip. It matches the target player by name or ID to a
 * folder, filters the files by category prefix and decodes the WAV. The static constructor builds
 * a temporary folder tree once. Pick sets both config values and captures anything logged during
 * the call.
 */
using System;
using System.IO;
using Xunit;

namespace TorreMex.Tests
{
    public class VoiceLibraryTests
    {
        /// <summary>
        /// A new GUID in the folder name keeps separate runs from sharing files.
        /// </summary>
        private static readonly string Mirage = Path.Combine(Path.GetTempPath(), "torremex-mirage-" + Guid.NewGuid().ToString("N"));

        static VoiceLibraryTests()
        {
            string c = Path.Combine(Mirage, "Centralizado");
            // The JSON maps IDs to names. ID 222 has no folder, and folder 333 holds only a file
            // that is not a WAV.
            foreach (var id in new[] { "111", "333", "76561198000000001" }) Directory.CreateDirectory(Path.Combine(c, id));
            File.WriteAllText(Path.Combine(c, "jugadores.json"), "{\"111\": \"ana\", \"222\": \"bo\"}");
            File.WriteAllBytes(Path.Combine(c, "111", "frase__a.wav"), Wav(1, 1000, -1000));
            File.WriteAllBytes(Path.Combine(c, "111", "risa__b.wav"), Wav(2, 1000, 3000, -500, -1500));
            File.WriteAllBytes(Path.Combine(c, "76561198000000001", "frase__yo.wav"), Wav(1, 5));
            File.WriteAllText(Path.Combine(c, "333", "frase__bad.wav"), "not a wav at all");
        }

        /// <summary>
        /// Builds a 16-bit PCM WAV at 8000 Hz with a RIFF header, a 16-byte fmt chunk and a data
        /// chunk. Stereo samples are interleaved, left then right.
        /// </summary>
        private static byte[] Wav(short channels, params short[] samples)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size is 36 plus the data bytes, so two mono samples give 36 + 4 = 40.
            w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write(channels); w.Write(8000); w.Write(16000 * channels); w.Write((short)(2 * channels)); w.Write((short)16);
            w.Write("data"u8); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
            return ms.ToArray();
        }

        private static (VoiceClip clip, string log) Pick(string target, string categories)
        {
            VoiceClip clip = null;
            string log = TestHost.Capture(() =>
            {
                Plugin.MirageFolder.Value = Mirage;
                Plugin.TargetPlayer.Value = target;
                clip = VoiceLibrary.Pick(categories);
            });
            return (clip, log);
        }

        [Theory]
        [InlineData("ana", " RISA , aviso", "risa__b.wav")]   // Steam name; categories trimmed, any case
        [InlineData("111", "frase", "frase__a.wav")]         // SteamID64
        [InlineData("yo", "", "frase__yo.wav")]              // the local player; empty = every category
        public void PicksTheTargetPlayersClipInTheCategories(string target, string categories, string file)
        {
            Assert.Equal(file, Path.GetFileName(Pick(target, categories).clip.File));
        }

        [Fact]
        public void StereoIsMixedToMono()
        {
            var clip = Pick("ana", "risa").clip;
            Assert.Equal(8000, clip.Rate);
            // The stereo frames (1000, 3000) and (-500, -1500) average to 2000 and -1000, so each
            // frame becomes one mono sample and two frames take 4 bytes.
            Assert.Equal(new short[] { 2000, -1000 }, new[] { BitConverter.ToInt16(clip.Pcm, 0), BitConverter.ToInt16(clip.Pcm, 2) });
            Assert.Equal(4, clip.Pcm.Length);
        }

        [Theory]
        [InlineData("", "", null)]                                   // empty = silent
        [InlineData("nadie", "", "TargetPlayer 'nadie' is not in")]  // unknown Steam name
        [InlineData("333", "", "Not a 16-bit PCM WAV")]              // a file that is not a WAV
        [InlineData("ana", "grito", null)]                           // no clip in the category
        public void GivesNoClip(string target, string categories, string warning)
        {
            var (clip, log) = Pick(target, categories);
            Assert.Null(clip);
            // Cases with no expected warning require that nothing at all is logged.
            if (warning == null) Assert.Equal("", log);
            else Assert.Contains("[Warning:TorreMex] " + warning, log);
        }
    }
}
