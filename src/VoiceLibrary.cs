/*
 * Turns the MirageFolder, TargetPlayer and Categories settings into one decoded voice clip.
 * SteamId resolves the target to a folder name. Pick keeps the .wav files whose category, the part
 * of the name before "__", is wanted, and draws one at random. ReadWav then walks that file's RIFF
 * chunks to produce mono 16-bit samples. Each case the code checks, from an unset target to a file
 * it can't parse, ends in null. Nothing is cached: every call lists the folder, rereads the name
 * file and reads the clip again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace TorreMex
{
    /// <summary>
    /// Picks a random clip of TargetPlayer's recorded voice from the Mirage data folder:
    /// &lt;Mirage&gt;/Centralizado/&lt;SteamID64&gt;/&lt;category&gt;__*.wav, with Steam names mapped to
    /// SteamID64s by Centralizado/jugadores.json.
    /// </summary>
    internal static class VoiceLibrary
    {
        /// <summary>
        /// An empty MirageFolder setting falls back to a Mirage folder under the game root.
        /// </summary>
        private static string MirageDir => string.IsNullOrEmpty(Plugin.MirageFolder.Value)
            ? Path.Combine(Paths.GameRootPath, "Mirage") : Plugin.MirageFolder.Value;

        public static VoiceClip Pick() => Pick(Plugin.Categories.Value);

        /// <summary>A random clip in one of the comma-separated categories (empty = all), or null.</summary>
        public static VoiceClip Pick(string categories)
        {
            string id = SteamId();
            string dir = id == null ? null : Path.Combine(MirageDir, "Centralizado", id);
            if (dir == null || !Directory.Exists(dir)) return null;
            // "voice, laugh,," gives voice and laugh; null or blank text gives no filter. Matching
            // is case-insensitive.
            var wanted = (categories ?? "").Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
            var files = Directory.GetFiles(dir, "*.wav")
                .Where(f => wanted.Count == 0 || wanted.Contains(Category(f), StringComparer.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (files.Length == 0) return null;
            string file = files[UnityEngine.Random.Range(0, files.Length)];
            var clip = ReadWav(file);
            // A file that fails to parse is not replaced by another pick; the call returns null.
            if (clip == null) Plugin.Log.LogWarning("Not a 16-bit PCM WAV: " + file);
            return clip;
        }

        private static string Category(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            // "laugh__003" is category "laugh"; a name without "__" is its own category.
            int cut = name.IndexOf("__", StringComparison.Ordinal);
            return cut < 0 ? name : name.Substring(0, cut);
        }

        /// <summary>TargetPlayer as a SteamID64: empty = none, "yo" = the local player, digits as they are, else a Steam name.</summary>
        private static string SteamId()
        {
            string target = Plugin.TargetPlayer.Value;
            if (string.IsNullOrEmpty(target)) return null;
            if (target == "yo") return GameNetworkManager.Instance?.localPlayerController?.playerSteamId.ToString();
            if (target.All(char.IsDigit)) return target;
            string json = Path.Combine(MirageDir, "Centralizado", "jugadores.json");
            // Each quoted digit key is paired with its quoted string value, with backslash escapes
            // allowed. The unescaped value must equal the target exactly, case included, and the
            // first match wins.
            if (File.Exists(json))
                foreach (Match m in Regex.Matches(File.ReadAllText(json), "\"(\\d+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                    if (Regex.Unescape(m.Groups[2].Value) == target) return m.Groups[1].Value;
            Plugin.Log.LogWarning($"TargetPlayer '{target}' is not in {json}.");
            return null;
        }

        /// <summary>A RIFF/WAVE file of 16-bit PCM, mono or stereo (mixed to mono), or null.</summary>
        private static VoiceClip ReadWav(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string chunk = Encoding.ASCII.GetString(b, at, 4);
                int body = at + 8, size = BitConverter.ToInt32(b, at + 4);
                // A streamed WAV leaves its sizes unset, so a chunk never runs past the file's end.
                if (size < 0 || size > b.Length - body) size = b.Length - body;
                if (chunk == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (chunk == "data")
                {
                    // A data chunk met before a usable fmt chunk finds format still 0 and returns
                    // null.
                    if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate <= 0) return null;
                    // Stereo data of 1000 bytes is 250 frames and becomes 500 bytes of mono; a
                    // partial last frame is dropped.
                    int frames = size / (2 * channels);
                    var pcm = new byte[frames * 2];
                    for (int i = 0; i < frames; i++)
                    {
                        // Summing in int cannot overflow: (32767 + 32767) / 2 gives 32767.
                        int s = channels == 1 ? BitConverter.ToInt16(b, body + 2 * i)
                            : (BitConverter.ToInt16(b, body + 4 * i) + BitConverter.ToInt16(b, body + 4 * i + 2)) / 2;
                        // Each sample is written back low byte first.
                        pcm[2 * i] = (byte)s;
                        pcm[2 * i + 1] = (byte)(s >> 8);
                    }
                    return new VoiceClip { Rate = rate, Pcm = pcm, File = file };
                }
                // Odd-sized chunks carry a pad byte: a 7-byte chunk starting at 12 moves the
                // cursor to 28.
                at = body + size + (size & 1);
            }
            return null;
        }
    }
}
