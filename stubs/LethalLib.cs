// Stand-in for LethalLib (LethalLib.Modules): its plug-in entry, so hard dependencies on it resolve,
// network prefabs that are not in the scene, and enemy registration on every level asset.
// Called members only.
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>A prefab root with a NetworkObject; not live, so nothing on it wakes or updates.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { inScene = false, hideFlags = HideFlags.HideAndDontSave };
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Levels
    {
        [System.Flags]
        public enum LevelTypes { None = 0, All = -1 }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }

        /// <summary>Adds the enemy with its rarity to the inside (Default), outside or daytime list of every level asset.</summary>
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType,
            TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            foreach (var level in Resources.FindObjectsOfTypeAll<SelectableLevel>())
                (spawnType == SpawnType.Outside ? level.OutsideEnemies : spawnType == SpawnType.Daytime ? level.DaytimeEnemies : level.Enemies)
                    .Add(new SpawnableEnemyWithRarity { enemyType = enemy, rarity = rarity });
        }
    }
}
