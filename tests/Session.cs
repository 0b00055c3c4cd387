using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HerdBellMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The tests share the engine's statics and Harmony's patches, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HerdBellTests
{
    /// <summary>One game session as the game runs it: BepInEx loads the plug-in, the game loads
    /// its prefabs and starts the world with the local player at (0, 0, -3), facing the origin.</summary>
    internal static class Session
    {
        internal static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "game");
        internal static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", HerdBellPlugin.Guid + ".cfg");
        internal static string LogPath => Path.Combine(Folder, "BepInEx", "LogOutput.log");
        internal static HerdBellPlugin Plugin;
        internal static Player Player;

        /// <summary>Ends the last session and starts a new one, with a new config file unless kept.</summary>
        internal static Player Start(bool keepConfig = false)
        {
            Application.Quit();
            if (!keepConfig && File.Exists(ConfigPath)) File.Delete(ConfigPath);
            YieldTable.ClearCache(); // the cache outlives a session, the settings it was built from do not
            Plugin = (HerdBellPlugin)Chainloader.Start(Folder, typeof(HerdBellPlugin).Assembly).Single();
            Player = GameHost.Start("Tester", new Vector3(0f, 0f, -3f));
            return Player;
        }

        /// <summary>Changes a setting during the session, as the settings menu does.</summary>
        internal static void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value).Value = value;

        internal static void Yields(string creature, string line) => Set("4 - Creature yields", creature, line);

        /// <summary>A new session with a bell at a spot and 5 minutes (300 s) a yield.</summary>
        internal static HerdBell Ranch(Vector3 bellAt)
        {
            Start();
            HerdBell bell = Bell(bellAt);
            Set("1 - Ranch", "Minutes per yield", 5f);
            return bell;
        }

        internal static HerdBell Bell(Vector3 at)
        {
            GameObject bell = Object.Instantiate(ZNetScene.instance.GetPrefab(HerdBellPlugin.BellPrefabName), at, Quaternion.identity);
            Engine.Step(0.1f);
            return bell.GetComponent<HerdBell>();
        }

        internal static HerdYield Animal(string prefab, Vector3 at, int level = 1, bool tamed = true)
        {
            GameObject animal = GameHost.Spawn(prefab, at);
            animal.GetComponent<Character>().SetTamed(tamed);
            animal.GetComponent<Character>().SetLevel(level);
            animal.GetComponent<Tameable>().Feed();
            return animal.GetComponent<HerdYield>();
        }

        internal static ItemDrop[] Items(string name) =>
            Object.FindObjectsOfType<ItemDrop>().Where(i => Utils.GetPrefabName(i.gameObject) == name).ToArray();

        internal static int Count(string name) => Items(name).Sum(i => i.m_itemData.m_stack);

        internal static long LogMark() => File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

        internal static string LogSince(long mark)
        {
            using var file = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            file.Seek(mark, SeekOrigin.Begin);
            return new StreamReader(file).ReadToEnd();
        }
    }
}
