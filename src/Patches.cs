/*
 * Provides host-to-client networking and Harmony hooks for the SeltetroAI enemy. Net sends
 * teleports and voice clips from the server as named custom messages. Voice PCM is split into 16
 * KiB chunks and paced over realtime. Receivers reassemble the chunks per NPC network id and hand
 * the finished clip to SeltetroAI. Patches guarantee spawns at landing, raise
 * SeltetroAI.PanicActive when a docked apparatus is equipped, and, in OnlySeltetro mode, rewrite
 * or cancel enemy spawns and despawn other enemies every two seconds.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

namespace TorreMex
{
    internal static class Net
    {
        private const string VoiceMsg = "TorreMex.Voice";
        private const string TeleportMsg = "TorreMex.Teleport";
        /// <summary>
        /// Sender and receiver both place chunk idx at byte offset idx * ChunkSize (16384), so the
        /// two sides must agree on this value.
        /// </summary>
        internal const int ChunkSize = 16 * 1024;
        /// <summary>
        /// Caps the total byte count a receiver will allocate for one clip, since the size comes
        /// from the message header.
        /// </summary>
        private const int MaxPcm = 2000000;

        /// <summary>
        /// Reassembly state for one clip: Got counts arriving chunks and is compared with Count,
        /// and Pcm is sized to the clip's total length.
        /// </summary>
        private sealed class Pending
        {
            public int ClipId, Count, Got, Rate;
            public float Yaw;
            public byte[] Pcm;
        }
        /// <summary>
        /// Keyed by NPC network object id, so each NPC has at most one clip in progress; a chunk
        /// with a different clip id replaces it.
        /// </summary>
        private static readonly Dictionary<ulong, Pending> pending = new Dictionary<ulong, Pending>();

        // ---------------- registration per NetworkManager instance ----------------
        private static CustomMessagingManager registeredOn;
        /// <summary>
        /// Incremented per SendVoice call so receivers can tell a new clip for the same NPC from
        /// leftovers of an older one.
        /// </summary>
        private static int nextClipId;

        /// <summary>Host: push the NPC to a new place on every client.</summary>
        public static void SendTeleport(ulong npcId, Vector3 pos, bool outside)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            EnsureRegistered();
            // 64 bytes holds the ulong id (8), the Vector3 (12) and the bool.
            using (var w = new FastBufferWriter(64, Allocator.Temp, -1))
            {
                w.WriteValueSafe(in npcId);
                w.WriteValueSafe(in pos);
                w.WriteValueSafe(in outside);
                // Sequenced delivery keeps successive teleports of the same NPC in send order.
                nm.CustomMessagingManager.SendNamedMessageToAll(TeleportMsg, w, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnTeleport(ulong sender, FastBufferReader r)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                // Only messages whose sender is the server client id are applied.
                if (nm == null || sender != NetworkManager.ServerClientId) return;
                r.ReadValueSafe(out ulong npcId);
                r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out bool outside);
                // If the NPC is not spawned on this client, the teleport is silently dropped.
                if (nm.SpawnManager.SpawnedObjects.TryGetValue(npcId, out var obj) && obj != null &&
                    obj.TryGetComponent<SeltetroAI>(out var ai))
                    ai.ApplyTeleport(pos, outside);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Teleport message: " + e.Message); }
        }

        public static void EnsureRegistered()
        {
            var nm = NetworkManager.Singleton;
            var cmm = nm?.CustomMessagingManager;
            // A new network session brings a new CustomMessagingManager, so handlers are
            // registered again only when the reference changes; repeated calls on the same manager
            // return here.
            if (cmm == null || ReferenceEquals(cmm, registeredOn)) return;
            cmm.RegisterNamedMessageHandler(VoiceMsg, OnVoice);
            cmm.RegisterNamedMessageHandler(TeleportMsg, OnTeleport);
            registeredOn = cmm;
            // Partial clips from the previous session are discarded because their chunks can no
            // longer complete.
            pending.Clear();
        }

        private static void OnVoice(ulong sender, FastBufferReader r)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || sender != NetworkManager.ServerClientId) return;
                r.ReadValueSafe(out ulong npcId);
                r.ReadValueSafe(out int clipId);
                r.ReadValueSafe(out int idx);
                r.ReadValueSafe(out int count);
                r.ReadValueSafe(out float yaw);
                r.ReadValueSafe(out int rate);
                r.ReadValueSafe(out int total);
                r.ReadValueSafe(out int len);
                // Rejects bad headers before allocating. Example: total 40000, count 3, idx 2, len
                // 7232 gives 2*16384+7232 = 40000, which is not above total, so the chunk is
                // accepted.
                if (total <= 0 || total > MaxPcm || rate < 4000 || rate > 96000 ||
                    count <= 0 || idx < 0 || idx >= count || len < 0 ||
                    idx * ChunkSize + len > total) return;
                // Count, rate and yaw come from whichever chunk of a new clip arrives first.
                if (!pending.TryGetValue(npcId, out var p) || p.ClipId != clipId)
                {
                    p = new Pending { ClipId = clipId, Count = count, Rate = rate, Yaw = yaw, Pcm = new byte[total] };
                    pending[npcId] = p;
                }
                var data = new byte[len];
                r.ReadBytesSafe(ref data, len);
                // The offset depends only on idx, so chunks can be written in any arrival order.
                System.Buffer.BlockCopy(data, 0, p.Pcm, idx * ChunkSize, len);
                // The clip is complete once Got reaches Count; the entry is removed before
                // playback so a later clip starts fresh.
                if (++p.Got < p.Count) return;
                pending.Remove(npcId);
                if (nm.SpawnManager.SpawnedObjects.TryGetValue(npcId, out var obj) && obj != null &&
                    obj.TryGetComponent<SeltetroAI>(out var ai))
                    ai.PlayVoice(p.Yaw, p.Rate, p.Pcm);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Voice message: " + e.Message); }
        }

        /// <summary>Host: stream a clip to every client, paced so chunk bursts do not flood.</summary>
        public static System.Collections.IEnumerator SendVoice(ulong npcId, float yaw, VoiceClip clip)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) yield break;
            EnsureRegistered();
            int clipId = ++nextClipId;
            int total = clip.Pcm.Length;
            // Ceiling division; 40000 bytes gives (40000+16383)/16384 = 3 chunks of 16384, 16384
            // and 7232. Empty PCM gives zero chunks and nothing is sent.
            int count = (total + ChunkSize - 1) / ChunkSize;
            for (int i = 0; i < count; i++)
            {
                // The coroutine spans frames, so the manager is fetched again each chunk and
                // sending stops if the session ended or this peer is no longer server.
                nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) yield break;
                // Only the last chunk is short: len is whatever remains after off.
                int off = i * ChunkSize, len = System.Math.Min(ChunkSize, total - off);
                // The extra 64 bytes leave room for the fixed header fields written before the PCM
                // bytes.
                using (var w = new FastBufferWriter(len + 64, Allocator.Temp, -1))
                {
                    w.WriteValueSafe(in npcId);
                    w.WriteValueSafe(in clipId);
                    w.WriteValueSafe(in i);
                    w.WriteValueSafe(in count);
                    w.WriteValueSafe(in yaw);
                    w.WriteValueSafe(in clip.Rate);
                    w.WriteValueSafe(in total);
                    w.WriteValueSafe(in len);
                    w.WriteBytesSafe(clip.Pcm, len, off);
                    // Fragmented delivery lets a chunk exceed a single transport packet.
                    nm.CustomMessagingManager.SendNamedMessageToAll(VoiceMsg, w, NetworkDelivery.ReliableFragmentedSequenced);
                }
                // Waits 50 ms of realtime between chunks but not after the last, so a 3-chunk clip
                // takes about 0.1 s.
                if (i + 1 < count) yield return new WaitForSecondsRealtime(0.05f);
            }
        }
    }

    [HarmonyPatch]
    internal static class Patches
    {
        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        // -------- guaranteed interior spawn on landing --------
        [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
        [HarmonyPostfix]
        private static void SpawnOnLanding()
        {
            // Reset on every landing, before any early return, so panic never carries over from a
            // previous moon.
            SeltetroAI.PanicActive = false;
            try
            {
                if (!Plugin.GuaranteedSpawn.Value || !IsHost) return;
                var rm = RoundManager.Instance;
                if (rm == null) return;
                // Nodes tagged AINode serve as the test for whether the moon has an interior.
                var nodes = GameObject.FindGameObjectsWithTag("AINode");
                if (nodes == null || nodes.Length == 0)
                {
                    Plugin.Log.LogInfo("No interior on this moon; no guaranteed spawn.");
                    return;
                }
                int existing = Object.FindObjectsOfType<SeltetroAI>().Length;
                // This tops the count up to at least one, counting Seltetro already present. If
                // enough exist, want is zero or negative and nothing spawns.
                int want = Mathf.Max(1, Plugin.GuaranteedSpawnCount.Value) - existing;
                for (int s = 0; s < want; s++)
                {
                    // Each spawn picks an independent random node, so several spawns may share
                    // one.
                    Vector3 p = nodes[Random.Range(0, nodes.Length)].transform.position;
                    // Only the first spawn is moved toward the main entrance.
                    if (s == 0 && Plugin.SpawnNearEntrance.Value) p = NearMainEntrance(nodes, p);
                    // Snaps the point onto the navmesh within 5 units.
                    p = rm.GetNavMeshPosition(p, default, 5f);
                    // This call reaches the ReplaceSpawn prefix, which passes it through unchanged
                    // because the type is already Plugin.Type.
                    rm.SpawnEnemyGameObject(p, Random.Range(0f, 360f), -1, Plugin.Type);
                    Plugin.Log.LogInfo($"Guaranteed spawn #{s + 1} at {p}.");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("Guaranteed spawn failed: " + e); }
        }

        // -------- meltdown panic when the apparatus is pulled --------
        [HarmonyPatch(typeof(LungProp), nameof(LungProp.EquipItem))]
        [HarmonyPrefix]
        private static void ApparatusPulled(LungProp __instance)
        {
            try
            {
                // As a prefix this reads isLungDocked before EquipItem runs; the PanicActive check
                // makes the log and flag fire once per landing.
                if (!IsHost || !__instance.isLungDocked || SeltetroAI.PanicActive) return;
                SeltetroAI.PanicActive = true;
                Plugin.Log.LogInfo("Apparatus pulled: meltdown panic starts.");
            }
            catch (System.Exception e) { Plugin.Log.LogError("Apparatus hook failed: " + e); }
        }

        /// <summary>Main entrance is the ExitPoint; its far end (entrancePoint) is
        /// where players come out inside. The node with the lowest score
        /// (horizontal distance plus six times the height difference) is picked,
        /// skipping nodes closer than 2 m horizontally.</summary>
        private static Vector3 NearMainEntrance(GameObject[] nodes, Vector3 fallback)
        {
            // Among entrances that are not the building entrance, the first with id 0 is used.
            var ep = Object.FindObjectsOfType<EntranceTeleport>()
                .FirstOrDefault(t => !t.isEntranceToBuilding && t.entranceId == 0);
            if (ep == null) return fallback;
            Vector3 inside = ep.entrancePoint != null ? ep.entrancePoint.position : ep.transform.position;
            Vector3 best = fallback;
            float bestScore = float.MaxValue;
            foreach (var n in nodes)
            {
                Vector3 p = n.transform.position;
                float hDist = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(inside.x, inside.z));
                float vDist = Mathf.Abs(p.y - inside.y);
                if (hDist < 2f) continue; // do not spawn on top of the entrance
                // Height weighs six times as much: a node 10 m away and 1 m up scores 16, so one
                // 14 m away on the same floor (score 14) wins.
                float score = hDist + vDist * 6f;
                if (score < bestScore) { bestScore = score; best = p; }
            }
            // If every node is within 2 m, best stays the fallback and bestScore logs
            // float.MaxValue.
            Plugin.Log.LogInfo($"Main entrance (inside) at {inside}; nearest node {bestScore:0.0} m away.");
            return best;
        }

        // -------- redirect every other enemy spawn to Seltetro --------
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnEnemyGameObject))]
        [HarmonyPrefix]
        private static bool ReplaceSpawn(RoundManager __instance, ref int enemyNumber, ref EnemyType enemyType,
            ref NetworkObjectReference __result)
        {
            // Passes through when the mode is off, on clients, or when the request is already for
            // Seltetro, which keeps this mod's own spawns untouched.
            if (!Plugin.OnlySeltetro.Value || !__instance.IsServer || enemyType == Plugin.Type) return true;
            EnemyType type = enemyType;
            if (type == null)
            {
                // Enemy numbers -2 and -3 with no type are cancelled as outside or daytime spawns.
                // An index outside the level's list is turned into Seltetro.
                if (enemyNumber == -2 || enemyNumber == -3) type = null;
                else type = enemyNumber >= 0 && enemyNumber < __instance.currentLevel.Enemies.Count
                    ? __instance.currentLevel.Enemies[enemyNumber].enemyType
                    : Plugin.Type;
            }
            if (type == null || type.isOutsideEnemy || type.isDaytimeEnemy)
            {
                Plugin.Log.LogInfo("[OnlySeltetro] cancelled outside spawn (" + (type?.enemyName ?? "random outside/daytime") + ").");
                // A default reference is returned to the caller, and returning false skips the
                // original spawn entirely.
                __result = default;
                return false;
            }
            Plugin.Log.LogInfo("[OnlySeltetro] " + type.enemyName + " -> Seltetro");
            // The original method then runs and spawns Seltetro in place of the requested enemy.
            enemyType = Plugin.Type;
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnEnemiesOutside))]
        [HarmonyPrefix]
        private static bool NoOutside() => !Plugin.OnlySeltetro.Value;

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnDaytimeEnemiesOutside))]
        [HarmonyPrefix]
        private static bool NoDaytime() => !Plugin.OnlySeltetro.Value;

        /// <summary>
        /// Game time before which Sweep does nothing.
        /// </summary>
        private static float nextSweep;

        [HarmonyPatch(typeof(RoundManager), "Update")]
        [HarmonyPostfix]
        private static void Sweep(RoundManager __instance)
        {
            if (!Plugin.OnlySeltetro.Value || Time.time < nextSweep || !__instance.IsServer) return;
            // Throttles the scan to once every two seconds of game time.
            nextSweep = Time.time + 2f;
            try
            {
                // Catches enemies that entered without going through SpawnEnemyGameObject.
                foreach (var e in Object.FindObjectsOfType<EnemyAI>())
                {
                    if (e == null || e is SeltetroAI) continue;
                    var no = e.NetworkObject;
                    if (no == null || !no.IsSpawned) continue;
                    Plugin.Log.LogInfo("[OnlySeltetro] despawned " + (e.enemyType?.enemyName ?? e.name) + ".");
                    // The enemy is removed from the round's list before despawning, so the list
                    // does not keep a despawned entry.
                    __instance.SpawnedEnemies.Remove(e);
                    no.Despawn();
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[OnlySeltetro] sweep: " + ex.Message); }
        }
    }
}
