using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Server_CreatureRespawn;
using UnityEngine;
using Xunit;

// The stand-ins keep their world in static fields, so the tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server_CreatureRespawn.Tests
{
    /// <summary>
    /// Plays the host's part for one test: a fresh server world with a Draugr spawner prefab and a
    /// workbench, its own config folder, the plugin loaded as the chainloader does, and frames of
    /// one second each. The plugin's log lines are collected from standard output.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Frames after Load by which the first pass has run: one frame finds the world, then 30
        /// one-second frames pass before the first pass.
        /// </summary>
        public const int FirstPass = 31;
        /// <summary>
        /// Frames a test advances to be sure that the next pass after the current one has run.
        /// </summary>
        public const int Interval = 120;
        /// <summary>
        /// Same position the example host uses for the crypt; ReplacementOf checks that a new
        /// spawner sits exactly here.
        /// </summary>
        public static readonly Vector3 CryptPos = new Vector3(1200f, 35f, -500f);
        /// <summary>
        /// Key under which a spawner's dead-since time is stored, as DateTime ticks in UTC.
        /// </summary>
        public static readonly int DeadSinceKey = "Server_CreatureRespawn_DeadSince".GetStableHashCode();

        public readonly string ConfigFile;
        public readonly CreatureSpawner Draugr;
        /// <summary>
        /// A new folder per Host, so no test reads a config file left by another; Dispose deletes
        /// it.
        /// </summary>
        private readonly string _configDir = Path.Combine(Path.GetTempPath(), "creature-respawn-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before Console.SetOut so that Dispose can put the real console back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private GameObject _manager;

        public Host(string config = null)
        {
            ConfigFile = Path.Combine(_configDir, Plugin.ModGuid + ".cfg");
            Directory.CreateDirectory(_configDir);
            // A file written here exists before Load, so its values replace the defaults as the
            // entries are bound.
            if (config != null)
                File.WriteAllText(ConfigFile, config);
            Paths.ConfigPath = _configDir;
            // Time is static, so the clock is reset to 0 to undo the frames of the test before.
            Time.realtimeSinceStartup = 0f;
            Console.SetOut(_log);

            ZNet.instance = new ZNet { m_isServer = true };
            ZDOMan.instance = new ZDOMan();
            ZNetScene.instance = new ZNetScene();
            ZoneSystem.instance = new ZoneSystem();
            EnvMan.instance = new EnvMan { m_isDay = true };
            Draugr = Prefab("Spawner_Draugr").AddComponent<CreatureSpawner>();
            Draugr.m_creaturePrefab = Prefab("Draugr");
            Draugr.m_creaturePrefab.AddComponent<Character>();
            GameObject workbench = Prefab("piece_workbench");
            workbench.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            workbench.AddComponent<SphereCollider>().radius = 20f;
        }

        public string Output { get { return _log.ToString(); } }

        public static ZDO Zdo(string prefab, Vector3 position)
        {
            return ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        }

        // Places a location with one Draugr spawner that has never fired.
        public static ZDO Location(string name, Vector3 position)
        {
            // Keys are (0,0), (1,0) and so on by insertion count, so several locations never
            // overwrite each other, whatever their positions.
            ZoneSystem.instance.m_locationInstances[new Vector2s(ZoneSystem.instance.m_locationInstances.Count, 0)] = new ZoneSystem.LocationInstance
            {
                m_location = new ZoneSystem.Location { m_prefabName = name, m_exteriorRadius = 20f },
                m_position = position,
                m_placed = true
            };
            return Zdo("Spawner_Draugr", position);
        }

        // Places a location whose spawner's creature was killed; hoursAgo above 0 stamps it dead that long ago.
        public static ZDO DeadSpawner(string location, Vector3 position, double hoursAgo)
        {
            ZDO spawner = Location(location, position);
            ZDO creature = Zdo("Draugr", position);
            // The link is made before the creature is destroyed, so the spawner points at a ZDO
            // that no longer exists, which the plugin reads as a killed creature.
            spawner.SetConnection(ZDOExtraData.ConnectionType.Spawned, creature.m_uid);
            ZDOMan.instance.DestroyZDO(creature);
            // With hoursAgo 0 no stamp is written, which leaves the plugin to stamp the spawner
            // itself on its first pass.
            if (hoursAgo > 0)
                spawner.Set(DeadSinceKey, DateTime.UtcNow.AddHours(-hoursAgo).Ticks);
            return spawner;
        }

        public static bool Exists(ZDO zdo)
        {
            return ZDOMan.instance.GetZDO(zdo.m_uid) != null;
        }

        public static IEnumerable<ZDO> AllZdos()
        {
            // ZDOMan offers no way to list its objects, so the private dictionary is read by
            // reflection; the values are live, not a copy.
            FieldInfo field = typeof(ZDOMan).GetField("_objectsByID", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((Dictionary<ZDOID, ZDO>)field.GetValue(ZDOMan.instance)).Values;
        }

        public void Load()
        {
            _manager = new GameObject("BepInEx_Manager");
            // Awake runs inside AddComponent, so the plugin has started by the time Load returns.
            _manager.AddComponent<Plugin>();
        }

        public void Frames(int count, float step = 1f)
        {
            for (int i = 0; i < count; i++)
            {
                // A step of 0 runs Update without any time passing; the reload test polls this
                // way.
                Time.realtimeSinceStartup += step;
                _manager.SendMessage("Update");
            }
        }

        public void Dispose()
        {
            // Stays null when Load was never called, and then there is no plugin to stop.
            if (_manager != null)
            {
                _manager.SendMessage("OnApplicationQuit");
                _manager.SendMessage("OnDestroy");
            }
            Console.SetOut(_console);
            Directory.Delete(_configDir, true);
        }

        private static GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = prefab;
            return prefab;
        }
    }
}
