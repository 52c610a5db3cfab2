// Stand-in for the game's own classes (global namespace and GameNetcodeStuff) and for the game
// itself: Game.Boot makes the level asset, the ship, the network manager and two players;
// Game.Land builds the stand-in moon and lands on it. Called members only; every method that the
// plug-in patches is NoInlining.
//
// Layout (metres; y up; a player is inside the factory when below y -50):
//   ship: landing position (0,0,0), middle node (0,0,-3), inside positions (-1.5,0,-2) (1.5,0,-2)
//         (0,0,-4), inner room box centre (0,1.5,-3) size (6,3,6)
//   players: kestrel (local host, SteamID 76561198000000001) at (-1,0,-2) and marlow
//         (76561198000000002) at (1,0,-2); gameplay camera 1.6 above the feet
//   main entrance (entranceId 0): outside door (0,0,40), players come out at (0,0,37);
//         inside exit (0,-100,0), players come in at (0,-100,2); each plays a 1 s door clip
//   inside AI nodes (y -100), x,z: 0,10  15,10  -15,10  0,30  20,30  -20,30  10,50  -10,50
//   outside AI nodes (y 0), x,z: 20,20  -20,20  20,-20  -20,-20  0,60
//   wall: box centre (5,-99,10) size (0.5,4,6), layer 8 (Room)
//   apparatus docked at (0,-100,60)
//   level asset: Lurker inside (rarity 50), Prowler outside (rarity 50), Drifter daytime (rarity 50)
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class AISearchRoutine { }
public class MiscAnimation { }
public class TerminalNode : ScriptableObject { }
public class TerminalKeyword : ScriptableObject { }
public class OccludeAudio : MonoBehaviour { }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel, pushPlayerForce, pushPlayerDistance, timeToPlayAudio, loudnessMultiplier;
    public int MaxCount, DiversityPowerLevel;
    public bool isOutsideEnemy, isDaytimeEnemy, canDie, canBeStunned, canBeDestroyed, destroyOnDeath, disableAnimatorWhenFar, canSeeThroughFog;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public AudioClip[] audioClips;
    public MiscAnimation[] miscAnimations;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public GameObject[] allAINodes;
    public AISearchRoutine currentSearch;
    public int enemyHP = 3;
    public bool isOutside, isEnemyDead, moveTowardsDestination, movingTowardsTargetPlayer, isInsidePlayerShip;
    public Vector3 destination, serverPosition;
    public float updatePositionThreshold = 1f, syncMovementSpeed = 0.22f, exitVentAnimationTime = 1f, AIIntervalTime = 0.2f;
    private float nextAIAt;

    public virtual void Awake() { }

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        serverPosition = transform.position;
        SetEnemyOutside(transform.position.y > -50f);
    }

    /// <summary>The owner runs DoAIInterval every AIIntervalTime seconds.</summary>
    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner || Time.time < nextAIAt) return;
        nextAIAt = Time.time + AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.isOnNavMesh) agent.SetDestination(destination);
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        // With checkForPath set, the game's version calculates a navmesh path and returns false
        // when the spot can't be reached; this stub ignores checkForPath and always accepts the
        // position.
        destination = position;
        return true;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    /// <summary>Kills on every side; here that is the host.</summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);

    public virtual void KillEnemy(bool destroy = false)
    {
        if (enemyType == null || !enemyType.canDie) return;
        isEnemyDead = true;
        if (agent != null) { agent.ResetPath(); agent.enabled = false; }
    }

    public virtual void OnCollideWithPlayer(Collider other) { }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public AudioSource entrancePointAudio;
    public AudioClip[] doorAudios;
}

public class LungProp : MonoBehaviour
{
    /// <summary>
    /// EquipItem below only clears this flag; in the game, taking the apparatus also shuts off the
    /// facility's power.
    /// </summary>
    public bool isLungDocked = true;

    /// <summary>A player takes the apparatus: it leaves the dock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipItem() => isLungDocked = false;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    public Camera activeCamera;
    public Transform[] insideShipPositions;
    public Transform middleOfShipNode, shipLandingPosition;
    public Collider shipInnerRoomBounds;
    public bool shipIsLeaving, inShipPhase = true, hangarDoorsClosed;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    /// <summary>With no type: enemyNumber >= 0 is the level's Enemies[enemyNumber]; -1 a random
    /// inside enemy by rarity, -2 outside, -3 daytime.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null)
        {
            var list = enemyNumber == -2 ? currentLevel.OutsideEnemies : enemyNumber == -3 ? currentLevel.DaytimeEnemies : currentLevel.Enemies;
            enemyType = enemyNumber >= 0 ? list[enemyNumber].enemyType : ByRarity(list);
            if (enemyType == null) return default;
        }
        return new NetworkObjectReference(Spawn(enemyType, spawnPosition, yRot));
    }

    /// <summary>
    /// The game's outside spawn passes weigh time of day and power levels and can spawn several
    /// enemies; this stub spawns at most one per call, chosen by rarity alone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemiesOutside() => SpawnAtOutsideNode(currentLevel.OutsideEnemies);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDaytimeEnemiesOutside() => SpawnAtOutsideNode(currentLevel.DaytimeEnemies);

    private void SpawnAtOutsideNode(List<SpawnableEnemyWithRarity> list)
    {
        var nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        var type = ByRarity(list);
        if (type != null && nodes.Length > 0)
            Spawn(type, nodes[Random.Range(0, nodes.Length)].transform.position, Random.Range(0f, 360f));
    }

    private NetworkObject Spawn(EnemyType type, Vector3 position, float yRot)
    {
        var go = Object.Instantiate(type.enemyPrefab, position, Quaternion.Euler(0f, yRot, 0f));
        var no = go.GetComponent<NetworkObject>();
        no.Spawn(true);
        SpawnedEnemies.Add(go.GetComponent<EnemyAI>());
        return no;
    }

    /// <summary>A random entry weighted by rarity; a rarity of 0 is never picked.</summary>
    private static EnemyType ByRarity(List<SpawnableEnemyWithRarity> list)
    {
        int roll = Random.Range(0, list.Sum(e => System.Math.Max(0, e.rarity)));
        foreach (var e in list)
            if ((roll -= System.Math.Max(0, e.rarity)) < 0) return e.enemyType;
        return null;
    }

    /// <summary>The level is all navmesh, so every position is on it.</summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1) => pos;

    /// <summary>
    /// PlayAudibleNoise has an empty body here, whereas the game alerts listeners within range.
    /// GetNavMeshPosition above likewise returns pos unchanged, whereas the game samples the
    /// nearest navmesh point within sampleRadius.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) { }

    /// <summary>The main entrance (entranceId 0) on the side asked, or null.</summary>
    public static EntranceTeleport FindMainEntranceScript(bool getOutsideScript = false) =>
        Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == 0 && e.isEntranceToBuilding == getOutsideScript);

    /// <summary>The main entrance's position, or where it lets players out; Vector3.zero when there is none.</summary>
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsidePosition = false)
    {
        var e = FindMainEntranceScript(getOutsidePosition);
        if (e == null) return Vector3.zero;
        return getTeleportPosition && e.entrancePoint != null ? e.entrancePoint.position : e.transform.position;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public ulong playerSteamId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isCrouching, isClimbingLadder, inSpecialInteractAnimation, isInHangarShipRoom;
        public Camera gameplayCamera;
        public CharacterController thisController;

        private void Update()
        {
            // The game sets isInsideFactory when a player passes through an entrance. This stub
            // derives it each frame from height alone, so moving a player below y -50 counts as
            // being inside.
            isInsideFactory = transform.position.y < -50f;
            var room = StartOfRound.Instance.shipInnerRoomBounds;
            isInHangarShipRoom = room != null && room.bounds.Contains(transform.position);
        }
    }
}

/// <summary>The stand-in game: what exists before plug-ins load, and the landing.</summary>
public static class Game
{
    private static GameObject moon;

    public static void Boot()
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = "StandInMoon";
        level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = PlainEnemy("Lurker", false, false), rarity = 50 });
        level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = PlainEnemy("Prowler", true, false), rarity = 50 });
        level.DaytimeEnemies.Add(new SpawnableEnemyWithRarity { enemyType = PlainEnemy("Drifter", false, true), rarity = 50 });

        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var systems = new GameObject("Systems");
        var sr = systems.AddComponent<StartOfRound>();
        systems.AddComponent<RoundManager>().currentLevel = level;
        var ship = new GameObject("Ship");
        sr.shipLandingPosition = ship.transform;
        sr.middleOfShipNode = Place(ship, "MiddleOfShip", new Vector3(0f, 0f, -3f)).transform;
        sr.insideShipPositions = new[] { new Vector3(-1.5f, 0f, -2f), new Vector3(1.5f, 0f, -2f), new Vector3(0f, 0f, -4f) }
            .Select(p => Place(ship, "InsideShipPosition", p).transform).ToArray();
        var room = Place(ship, "ShipInnerRoom", new Vector3(0f, 1.5f, -3f)).AddComponent<BoxCollider>();
        room.isTrigger = true;
        room.size = new Vector3(6f, 3f, 6f);
        sr.shipInnerRoomBounds = room;
        sr.allPlayerScripts = new[] { Player("kestrel", 76561198000000001, new Vector3(-1f, 0f, -2f)), Player("marlow", 76561198000000002, new Vector3(1f, 0f, -2f)) };
        systems.AddComponent<GameNetworkManager>().localPlayerController = sr.allPlayerScripts[0];
        sr.activeCamera = sr.allPlayerScripts[0].gameplayCamera;
    }

    /// <summary>Clears the last moon (its enemies despawned), builds the moon, then lands.</summary>
    public static void Land()
    {
        foreach (var e in Object.FindObjectsOfType<EnemyAI>()) e.NetworkObject.Despawn();
        RoundManager.Instance.SpawnedEnemies.Clear();
        Object.Destroy(moon);
        moon = new GameObject("Moon");
        foreach (var (x, z) in new[] { (0, 10), (15, 10), (-15, 10), (0, 30), (20, 30), (-20, 30), (10, 50), (-10, 50) })
            Place(moon, "AINode", new Vector3(x, -100f, z)).tag = "AINode";
        foreach (var (x, z) in new[] { (20, 20), (-20, 20), (20, -20), (-20, -20), (0, 60) })
            Place(moon, "OutsideAINode", new Vector3(x, 0f, z)).tag = "OutsideAINode";
        Entrance(true, new Vector3(0f, 0f, 40f), new Vector3(0f, 0f, 37f));
        Entrance(false, new Vector3(0f, -100f, 0f), new Vector3(0f, -100f, 2f));
        var wall = Place(moon, "Wall", new Vector3(5f, -99f, 10f));
        wall.layer = 8;
        wall.AddComponent<BoxCollider>().size = new Vector3(0.5f, 4f, 6f);
        Place(moon, "Apparatus", new Vector3(0f, -100f, 60f)).AddComponent<LungProp>();
        var sr = StartOfRound.Instance;
        sr.inShipPhase = sr.shipIsLeaving = false;
        sr.OnShipLandedMiscEvents();
    }

    private static void Entrance(bool outsideDoor, Vector3 at, Vector3 letsOutAt)
    {
        var go = Place(moon, outsideDoor ? "MainEntrance" : "MainExit", at);
        var e = go.AddComponent<EntranceTeleport>();
        e.isEntranceToBuilding = outsideDoor;
        e.entrancePoint = Place(go, "EntrancePoint", letsOutAt).transform;
        e.entrancePointAudio = go.AddComponent<AudioSource>();
        e.doorAudios = new[] { AudioClip.Create("DoorOpen", 8000, 1, 8000, false) };
    }

    private static GameObject Place(GameObject parent, string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.position = position;
        return go;
    }

    private static PlayerControllerB Player(string name, ulong steamId, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var p = go.AddComponent<PlayerControllerB>();
        p.playerUsername = name;
        p.playerSteamId = steamId;
        p.isPlayerControlled = true;
        p.thisController = go.AddComponent<CharacterController>();
        p.gameplayCamera = Place(go, "Camera", position + new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        return p;
    }

    private static EnemyType PlainEnemy(string name, bool outside, bool daytime)
    {
        var prefab = NetworkPrefabs.CreateNetworkPrefab(name);
        prefab.AddComponent<NavMeshAgent>();
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = type.enemyName = name;
        type.enemyPrefab = prefab;
        type.isOutsideEnemy = outside;
        type.isDaytimeEnemy = daytime;
        type.canDie = true;
        prefab.AddComponent<EnemyAI>().enemyType = type;
        return type;
    }
}
