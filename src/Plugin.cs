/*
 * Sets up the enemy when BepInEx loads the plugin, in a fixed order. Awake binds every config
 * entry to a static field, loads the sprite frames from the "sprites" folder beside the plugin
 * DLL, builds and registers the enemy, then applies the Harmony patches in Patches.
 * BuildAndRegister assembles one network prefab: a NavMeshAgent, an eye point, a billboard quad, a
 * 3D voice source, the SeltetroAI component, a scan node and a trigger collider for hits. It then
 * wraps the prefab in an EnemyType and hands it to LethalLib. The static fields are the state
 * other classes share, and they are only valid once Awake has run.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TorreMex
{
    /// <summary>
    /// The hard dependency makes BepInEx load LethalLib before this plugin and refuse to load it
    /// without LethalLib, because BuildAndRegister calls NetworkPrefabs and Enemies.
    /// </summary>
    [BepInPlugin(Guid, "TorreMex", Version)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "obratra.torremex";
        public const string Version = "1.1.0";
        /// <summary>
        /// Used both as the ScriptableObject name and as enemyName of the registered EnemyType.
        /// </summary>
        public const string EnemyName = "Seltetro";

        /// <summary>
        /// Set at the start of Awake; SpriteBank logs through it, so nothing may log before Awake
        /// runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The EnemyType built in BuildAndRegister; it is the same instance assigned to
        /// ai.enemyType and passed to RegisterEnemy.
        /// </summary>
        internal static EnemyType Type;
        /// <summary>
        /// Folder holding the plugin DLL; SpriteBank.FindAsset falls back to it and to its
        /// subfolders when a sprite is not in the requested folder.
        /// </summary>
        internal static string PluginDir;

        // Config ---------------------------------------------------------------
        internal static ConfigEntry<string> TargetPlayer;   // Steam name / steamID64 / "yo"
        internal static ConfigEntry<string> Categories;
        internal static ConfigEntry<string> MirageFolder;
        internal static ConfigEntry<string> PanicCategories;
        internal static ConfigEntry<string> ScanName, ScanSubText;
        /// <summary>
        /// Rarity, WalkSpeed, HearingDistance, ScanName and ScanSubText are read only once, in
        /// BuildAndRegister, and their values are written into the prefab and registration, so
        /// later changes to them do not reach what was already built here.
        /// </summary>
        internal static ConfigEntry<int> Rarity;
        internal static ConfigEntry<bool> GuaranteedSpawn;
        internal static ConfigEntry<bool> SpawnNearEntrance;
        internal static ConfigEntry<bool> OnlySeltetro;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<bool> MatchPlayerEyes;
        internal static ConfigEntry<int> GuaranteedSpawnCount;
        internal static ConfigEntry<int> Health;
        internal static ConfigEntry<bool> PanicEnabled, DeathScream;
        internal static ConfigEntry<float> PanicSpeed;
        internal static ConfigEntry<float> PanicShoutMin, PanicShoutMax;
        internal static ConfigEntry<float> DoorTimeout;
        internal static ConfigEntry<float> LieOffset;
        internal static ConfigEntry<float> AloneMin, AloneMax;
        internal static ConfigEntry<float> StepTime;
        internal static ConfigEntry<float> CooldownMin, CooldownMax;
        internal static ConfigEntry<float> TalkRange;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<float> Height, WalkSpeed;
        internal static ConfigEntry<float> MouthThreshold;
        internal static ConfigEntry<float> HearingDistance;

        /// <summary>
        /// The order matters: Log and PluginDir are needed by SpriteBank, and BuildAndRegister
        /// reads config values, so the binds must come before it.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Config.Bind returns the value already stored in the config file when there is one;
            // the defaults below apply only to keys not yet in the file.
            TargetPlayer = Config.Bind("Voice", "TargetPlayer", "kestrel",
                "Whose voice Seltetro uses. Steam name exactly as in Mirage/Centralizado/jugadores.json (e.g. marlow), " +
                "or a SteamID64, or 'yo' for the host's own voice. Empty = silent. Host only.");
            Categories = Config.Bind("Voice", "Categories", "frase,afirmacion,risa,llamada,seguir,aviso,nave,botin,ayuda,nombre,respuesta",
                "MirageVoces clip categories he may say (prefix of the .wav name before '__'). Empty = all. 'grito' (screams) is left out by default.");
            MirageFolder = Config.Bind("Voice", "MirageFolder", "", "Mirage data folder. Empty = <game folder>/Mirage. Host only.");
            CooldownMin = Config.Bind("Voice", "CooldownMin", 20f, "Minimum seconds between lines.");
            CooldownMax = Config.Bind("Voice", "CooldownMax", 60f, "Maximum seconds between lines.");
            AloneMin = Config.Bind("Voice", "AloneMin", 90f, "When nobody is near, he still says a line to himself now and then: minimum seconds between such lines. 0 = never.");
            AloneMax = Config.Bind("Voice", "AloneMax", 240f, "Maximum seconds between lines said to nobody.");
            TalkRange = Config.Bind("Voice", "TalkRange", 12f, "He talks to a player in view within this many metres.");
            Volume = Config.Bind("Voice", "Volume", 1f, "0 to 1.");
            HearingDistance = Config.Bind("Voice", "HearingDistance", 28f, "Metres at which his voice fades out.");
            MouthThreshold = Config.Bind("Sprite", "MouthThreshold", 0.02f, "Audio loudness (RMS) above which the mouth opens.");
            Height = Config.Bind("Sprite", "Height", 2.6f, "Height of the sprite in game units (players are ~2.4 tall next to LC doors). Applies live, also from the in-game config menu.");
            MatchPlayerEyes = Config.Bind("Sprite", "MatchPlayerEyeHeight", true, "Size him so his eyes are level with a standing player's eyes (measured in game). If false, Height is used.");
            StepTime = Config.Bind("Sprite", "StepTime", 0.32f, "Seconds each walking frame is shown at normal speed (bigger = slower leg animation). Applies live.");
            WalkSpeed = Config.Bind("Movement", "WalkSpeed", 2.6f, "Walking speed (m/s).");
            Rarity = Config.Bind("Spawn", "Rarity", 25, "Indoor spawn weight on every moon (vanilla enemies are ~1-100). 0 = never by normal spawning.");
            GuaranteedSpawn = Config.Bind("Spawn", "GuaranteedSpawn", false, "Host spawns exactly one Seltetro inside the facility every landing (good for testing).");
            SpawnNearEntrance = Config.Bind("Spawn", "SpawnNearEntrance", false, "With GuaranteedSpawn: place the first one at the AI node closest to the inside of the main entrance (testing).");
            GuaranteedSpawnCount = Config.Bind("Spawn", "GuaranteedSpawnCount", 1, "With GuaranteedSpawn: how many to spawn on landing (the rest go to random inside nodes).");
            OnlySeltetro = Config.Bind("Testing", "OnlySeltetro", false, "TEST ONLY (host): every inside monster spawn becomes Seltetro, outside/daytime spawns are cancelled, and any other monster a mod creates is despawned. Turn OFF for real games.");
            DebugLog = Config.Bind("Testing", "DebugLog", false, "Log his position and state every 10 s (host).");
            PanicEnabled = Config.Bind("Meltdown", "Enabled", true, "When someone pulls the apparatus, he panics: shouts and runs out of the main entrance into the ship. Host only.");
            PanicCategories = Config.Bind("Meltdown", "PanicCategories", "grito,ayuda,aviso", "MirageVoces clip categories used as panic shouts (also when he gets hurt). Host only.");
            PanicSpeed = Config.Bind("Meltdown", "RunSpeed", 6.5f, "Running speed while panicking (m/s).");
            PanicShoutMin = Config.Bind("Meltdown", "ShoutPauseMin", 1.5f, "Seconds of quiet between panic shouts (min).");
            PanicShoutMax = Config.Bind("Meltdown", "ShoutPauseMax", 4f, "Seconds of quiet between panic shouts (max).");
            DoorTimeout = Config.Bind("Meltdown", "DoorTimeout", 40f, "If he can't reach the main entrance within this many seconds (blocked path), he goes through it anyway.");
            Health = Config.Bind("Health", "HP", 6, "Hits he survives: a shovel hit is 1, an Eyeless Dog bite 2, a close shotgun blast 5. A player dies to 5 shovel hits.");
            DeathScream = Config.Bind("Health", "DeathScream", true, "Scream (a 'grito' clip) when he dies. Host only.");
            LieOffset = Config.Bind("Health", "LieOffset", 0.12f, "When dead he lies face-down; this lifts the sprite above the floor so wires and clutter don't poke through.");
            ScanName = Config.Bind("Scan", "Name", "Dovi", "Name shown when he is scanned.");
            ScanSubText = Config.Bind("Scan", "SubText", "Classmate", "Second line shown when he is scanned.");

            // A missing or unreadable PNG is logged and skipped rather than thrown, so loading
            // continues and that frame's slot stays empty.
            SpriteBank.LoadTextures(Path.Combine(PluginDir, "sprites"));
            BuildAndRegister();
            // PatchAll with a type applies only the patch methods declared in Patches, not every
            // patch in the assembly.
            new Harmony(Guid).PatchAll(typeof(Patches));
            Log.LogInfo($"TorreMex {Version} loaded. TargetPlayer='{TargetPlayer.Value}'" + (OnlySeltetro.Value ? "  ** TEST MODE: OnlySeltetro is ON **" : ""));
        }

        /// <summary>
        /// Runs once from Awake. The prefab's collider and agent share one body size, radius 0.35
        /// and height 1.8, and the eye and voice sit at the same height of 1.6.
        /// </summary>
        private static void BuildAndRegister()
        {
            // Prefab -----------------------------------------------------------
            GameObject root = NetworkPrefabs.CreateNetworkPrefab("TorreMex");

            NavMeshAgent agent = root.AddComponent<NavMeshAgent>();
            // A copy of the config value taken at build time.
            agent.speed = WalkSpeed.Value;
            agent.angularSpeed = 360f;
            agent.acceleration = 8f;
            // Stopping 0.3 short of a destination.
            agent.stoppingDistance = 0.3f;
            agent.radius = 0.35f;
            agent.height = 1.8f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            // In Unity's 0 to 99 range, 99 is the least important avoidance priority, so other
            // agents do not steer around this one.
            agent.avoidancePriority = 99;

            Transform eye = new GameObject("Eye").transform;
            eye.SetParent(root.transform, false);
            // The AI's eye point at 1.6 above the root, the same height as the voice source.
            eye.localPosition = new Vector3(0f, 1.6f, 0f);

            GameObject billboard = new GameObject("Billboard");
            billboard.transform.SetParent(root.transform, false);
            // The quad is 1 unit tall and about 0.555 wide (SpriteBank's aspect). No material is
            // set here; SpriteBank.Get supplies materials later.
            billboard.AddComponent<MeshFilter>().sharedMesh = SpriteBank.BuildQuad(1f);
            MeshRenderer mr = billboard.AddComponent<MeshRenderer>();
            // The flat quad casts no shadow but still receives lighting shadows.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;

            GameObject voice = new GameObject("Voice");
            voice.transform.SetParent(root.transform, false);
            voice.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            AudioSource src = voice.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            // Fully 3D sound with linear rolloff: full volume up to 2 from the source, fading to
            // silence at HearingDistance (28 by default).
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = HearingDistance.Value;
            // A doppler level of 0 keeps the pitch steady while he walks or runs.
            src.dopplerLevel = 0f;
            voice.AddComponent<AudioLowPassFilter>();
            voice.AddComponent<OccludeAudio>();

            SeltetroAI ai = root.AddComponent<SeltetroAI>();
            ai.eye = eye;
            // Set to 999 here.
            ai.enemyHP = 999;
            ai.updatePositionThreshold = 0.25f;
            ai.syncMovementSpeed = 0.15f;
            ai.exitVentAnimationTime = 0.1f;

            // Scannable node ---------------------------------------------------
            GameObject node = new GameObject("ScanNode");
            node.transform.SetParent(root.transform, false);
            node.transform.localPosition = new Vector3(0f, 1.3f, 0f);
            // Layer 22 is the game's scan node layer, as the inline note says.
            node.layer = 22; // ScanNode
            BoxCollider nodeCol = node.AddComponent<BoxCollider>();
            nodeCol.isTrigger = true;
            // The trigger box is centred 1.3 above the root and is 2.2 tall, so it covers heights
            // 0.2 to 2.4.
            nodeCol.size = new Vector3(1f, 2.2f, 1f);
            ScanNodeProperties sn = node.AddComponent<ScanNodeProperties>();
            sn.headerText = ScanName.Value;
            sn.subText = ScanSubText.Value;
            sn.nodeType = 1;
            sn.minRange = 1;
            // Scannable from 1 to 25 away, and only with a clear line of sight.
            sn.maxRange = 25;
            sn.requiresLineOfSight = true;
            sn.creatureScanID = -1;

            // Hit / shovel target ---------------------------------------------
            GameObject col = new GameObject("Collision");
            col.transform.SetParent(root.transform, false);
            col.tag = "Enemy";
            // The "Enemy" tag and layer 19 put this child where the game looks for enemy hit
            // targets.
            col.layer = 19; // Enemies
            CapsuleCollider cc = col.AddComponent<CapsuleCollider>();
            cc.isTrigger = true;
            cc.radius = 0.35f;
            cc.height = 1.8f;
            // Centred at 0.9 with height 1.8, the capsule spans the root's floor level up to 1.8,
            // matching the agent's size.
            cc.center = new Vector3(0f, 0.9f, 0f);
            Rigidbody rb = col.AddComponent<Rigidbody>();
            // A kinematic, gravity-free rigidbody lets the trigger report contacts without physics
            // moving the enemy.
            rb.isKinematic = true;
            rb.useGravity = false;
            EnemyAICollisionDetect det = col.AddComponent<EnemyAICollisionDetect>();
            // Routes hits on this collider to the SeltetroAI component on the root.
            det.mainScript = ai;

            // EnemyType --------------------------------------------------------
            EnemyType et = ScriptableObject.CreateInstance<EnemyType>();
            et.name = EnemyName;
            et.enemyName = EnemyName;
            et.enemyPrefab = root;
            et.PowerLevel = 0f;
            // MaxCount 1 and power level 0.
            et.MaxCount = 1;
            et.DiversityPowerLevel = 0;
            et.isOutsideEnemy = false;
            et.isDaytimeEnemy = false;
            // Both curves are the constant 1 from 0 to 1, so neither varies over that range.
            et.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            et.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            et.canDie = true;
            et.canBeStunned = false;
            et.canBeDestroyed = true;
            et.destroyOnDeath = false;
            et.disableAnimatorWhenFar = false;
            et.canSeeThroughFog = false;
            et.pushPlayerForce = 0f;
            et.pushPlayerDistance = 0f;
            et.timeToPlayAudio = 15f;
            et.loudnessMultiplier = 0f;
            // Empty arrays rather than null are assigned to both arrays.
            et.audioClips = new AudioClip[0];
            et.miscAnimations = new MiscAnimation[0];
            ai.enemyType = et;
            Type = et;

            // Registers the type with the Rarity weight on every level type, using the default
            // spawn type and no terminal node or keyword, which is why the two last arguments are
            // null.
            Enemies.RegisterEnemy(et, Rarity.Value, Levels.LevelTypes.All, Enemies.SpawnType.Default, null, null);
        }
    }
}
