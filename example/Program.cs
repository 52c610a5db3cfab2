// The host's part: boots the stand-in game, loads the plug-in through the stand-in Chainloader,
// starts the host, then acts as the local player by the commands read from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TorreMex;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Invariant culture makes "0.5" parse as one half on any locale and keeps printed distances using
/// a dot.
/// </summary>
public static class Host
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static GameNetcodeStuff.PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "stubs");
        for (string line; (line = Console.ReadLine()) != null;) Do(line);
    }

    /// <summary>
    /// GameRootPath is set first because each plug-in's constructor builds its .cfg path from it
    /// during Chainloader.Load; Boot creates the NetworkManager object before StartHost runs on it.
    /// </summary>
    public static void Start(string gameFolder)
    {
        Paths.GameRootPath = Path.GetFullPath(gameFolder);
        Game.Boot();
        Chainloader.Load(typeof(LethalLib.Plugin).Assembly, typeof(TorreMex.Plugin).Assembly);
        NetworkManager.Singleton.StartHost();
    }

    public static void Do(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing argument gives the fallback, so "wait" runs 1 s and "wait 0.5" runs half that;
        // a non-numeric token makes float.Parse throw.
        float Arg(int i, float fallback) => a.Length > i ? float.Parse(a[i], Inv) : fallback;
        // Any exception a command raises is printed with the command name, so one bad line never
        // ends the input loop.
        try
        {
            switch (a.FirstOrDefault())
            {
                case null: break;
                case "land": Game.Land(); break;
                case "wait": Engine.Run(Arg(1, 1f)); break;
                // This case is listed before the plain "go" case so that "go seltetro" isn't read
                // as coordinates; there, missing coordinates count as 0.
                case "go" when a.Length == 2 && a[1] == "seltetro":
                    var s = Nearest();
                    // An enemy at (0,-100,10) facing +z puts the player at (0,-100,13), 3 m along
                    // its forward axis.
                    Me.transform.position = s.transform.position + s.transform.forward * 3f;
                    break;
                case "go": Me.transform.position = new Vector3(Arg(1, 0f), Arg(2, 0f), Arg(3, 0f)); break;
                case "hit":
                    // The force is truncated to int, so "hit 2.7" hits with 2 and a bare "hit"
                    // hits with 1.
                    Nearest().transform.Find("Collision").GetComponent<EnemyAICollisionDetect>().Hit((int)Arg(1, 1f), Vector3.forward, Me, true);
                    break;
                case "pull": UnityEngine.Object.FindObjectsOfType<LungProp>().First().EquipItem(); break;
                case "spawn":
                    var nodes = GameObject.FindGameObjectsWithTag("AINode");
                    // The argument goes in as the enemy number, -1 when it is absent; before any
                    // AINode exists, indexing the empty array throws.
                    RoundManager.Instance.SpawnEnemyGameObject(nodes[UnityEngine.Random.Range(0, nodes.Length)].transform.position, 0f, (int)Arg(1, -1f));
                    break;
                case "outside":
                    RoundManager.Instance.SpawnEnemiesOutside();
                    RoundManager.Instance.SpawnDaytimeEnemiesOutside();
                    break;
                case "scan": Scan(); break;
                case "look": Look(); break;
                case "set":
                    // The key is split at its first dot, so "General.TargetPlayer" becomes section
                    // and key. The value is the rest of the raw line, so "set General.TargetPlayer
                    // Some Name" keeps the space. With no dot, Substring(0, -1) throws.
                    int dot = a[1].IndexOf('.');
                    string value = line.Substring(line.IndexOf(a[1], StringComparison.Ordinal) + a[1].Length).Trim();
                    Chainloader.PluginInfos[TorreMex.Plugin.Guid].Instance.Config[a[1].Substring(0, dot), a[1].Substring(dot + 1)].SetSerializedValue(value);
                    break;
                default: Console.WriteLine("Commands: land, wait S, go X Y Z, go seltetro, hit [N], pull, spawn N, outside, scan, look, set Section.Key value"); break;
            }
        }
        catch (Exception e) { Console.WriteLine($"{a[0]} failed: {e.Message}"); }
    }

    private static SeltetroAI Nearest() =>
        UnityEngine.Object.FindObjectsOfType<SeltetroAI>().OrderBy(s => Vector3.Distance(s.transform.position, Me.transform.position)).First();

    /// <summary>The local player's scanner: nodes within their range, with a clear line when they need one.</summary>
    private static void Scan()
    {
        Vector3 eye = Me.gameplayCamera.transform.position;
        foreach (var n in UnityEngine.Object.FindObjectsOfType<ScanNodeProperties>())
        {
            float d = Vector3.Distance(eye, n.transform.position);
            // Both range ends are inclusive.
            if (d < n.minRange || d > n.maxRange) continue;
            // Sight is tested only where a node requires it: any collider on the mask between the
            // eye and the node hides it, and triggers are ignored.
            if (n.requiresLineOfSight && Physics.Linecast(eye, n.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            Console.WriteLine($"scan: {n.headerText} / {n.subText} ({d.ToString("0.0", Inv)} m)");
        }
    }

    private static void Look()
    {
        foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
        {
            string text = $"{e.enemyType.enemyName} {e.transform.position} {(e.isOutside ? "outside" : "inside")} hp={e.enemyHP} dead={e.isEnemyDead}";
            // Only enemies with a "Billboard" child get the extra fields: height is its local y
            // scale, lift is its world height above the enemy, and pitch is its x rotation in
            // degrees.
            var board = e.transform.Find("Billboard");
            var mat = board?.GetComponent<MeshRenderer>().sharedMaterial;
            if (board != null)
                text += string.Format(Inv, " sprite={0} texture={1} height={2:0.00} lift={3:0.00} pitch={4:0}", mat?.name, mat?.GetTexture("_BaseColorMap")?.name,
                    board.localScale.y, board.position.y - e.transform.position.y, board.rotation.eulerAngles.x);
            Console.WriteLine("look: " + text);
        }
        Console.WriteLine($"look: you {Me.transform.position} {(Me.isInsideFactory ? "inside" : "outside")}");
    }
}
