/*
 * Drives the plugin end to end through Host, with one test for each job: writing the config,
 * waiting for the server world, respawning dead spawners, repairing stuck ones, writing the
 * reference file, reloading an edited config and recovering from faults. Each test builds a world,
 * loads the plugin, advances frames and then checks which ZDOs still exist and what the log holds.
 * MarkStoredValues and ReplacementOf work as a pair: the first leaves a stored value and a
 * rotation on a spawner, and the second checks that exactly one new spawner took its place with
 * the same prefab, position and rotation. A reset after a death keeps the marked value, while a
 * repair of a stuck spawner drops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Server_CreatureRespawn.Tests
{
    // One test for each of the seven jobs, driven through the plugin as its host runs it.
    public class JobTests
    {
        private static void MarkStoredValues(ZDO spawner)
        {
            // Key 42 and value 7 are arbitrary markers; they show whether a replacement copied the
            // stored longs.
            spawner.Set(42, 7L);
            spawner.SetRotation(new Quaternion(0f, 0.5f, 0f, 0.5f));
        }

        // The world's only ZDO must be a new spawner where the old one stood, turned as it was.
        private static ZDO ReplacementOf(ZDO old)
        {
            Assert.False(Host.Exists(old));
            ZDO fresh = Assert.Single(Host.AllZdos());
            Assert.Equal(old.GetPrefab(), fresh.GetPrefab());
            Assert.Equal(Host.CryptPos, fresh.GetPosition());
            Assert.Equal(0.5f, fresh.GetRotation().y);
            return fresh;
        }

        [Fact]
        public void LoadWritesConfigKeepingAndClampingFileValues()
        {
            // The file sets ScanIntervalSeconds to 5, which comes back as 10, so the entry's range
            // has 10 as its minimum; LocationsPerFrame 7 lies within its range and is kept.
            using (Host host = new Host("[1 - General]\nScanIntervalSeconds = 5\nLocationsPerFrame = 7\n"))
            {
                host.Load();

                string cfg = File.ReadAllText(host.ConfigFile);
                Assert.Contains("[1 - General]", cfg);
                Assert.Contains("[2 - Creatures]", cfg);
                // Save writes a "## description" line followed by a "key = value" line for each
                // bound entry, so 13 matches means 13 entries.
                Assert.Equal(13, Regex.Matches(cfg, @"^## .*\n\w+ = ", RegexOptions.Multiline).Count);
                Assert.Contains("LocationsPerFrame = 7", cfg);
                Assert.Contains("ScanIntervalSeconds = 10", cfg);
                Assert.Contains("loaded. It only does work on the server.", host.Output);
            }
        }

        [Fact]
        public void StartWaitsForServerWorldThenFirstPassAfter30Seconds()
        {
            using (Host host = new Host())
            {
                ZDO spawner = Host.DeadSpawner("Crypt3", Host.CryptPos, 25);
                var locations = ZoneSystem.instance.m_locationInstances;
                // The first 60 frames run on a client, and the next 60 run on a server with no
                // placed locations; neither starts the watch.
                ZNet.instance.m_isServer = false;
                host.Load();
                host.Frames(60);
                ZNet.instance.m_isServer = true;
                ZoneSystem.instance.m_locationInstances = new Dictionary<Vector2s, ZoneSystem.LocationInstance>();
                host.Frames(60);
                Assert.DoesNotContain("Watching", host.Output);
                Assert.True(Host.Exists(spawner));

                ZoneSystem.instance.m_locationInstances = locations;
                // After the locations return, 30 frames log the watch message but run no pass, and
                // the next frame removes the spawner.
                host.Frames(Host.FirstPass - 1);
                Assert.Contains("Watching 1 one-shot spawner type(s); 1 player-base piece type(s) block resets. First pass in 30 s.", host.Output);
                Assert.True(Host.Exists(spawner));
                host.Frames(1);
                Assert.False(Host.Exists(spawner));
            }
        }

        [Fact]
        public void RespawnStampsDeadSpawnerThenReplacesItAfterCooldown()
        {
            using (Host host = new Host())
            {
                // With hoursAgo 0 the first pass must stamp the spawner with a nonzero time but
                // keep it, since its cooldown has only just begun.
                ZDO old = Host.DeadSpawner("Crypt3", Host.CryptPos, 0);
                MarkStoredValues(old);
                host.Load();
                host.Frames(Host.FirstPass);
                long stamp = old.GetLong(Host.DeadSinceKey);
                Assert.NotEqual(0L, stamp);
                Assert.True(Host.Exists(old));

                // A day passes.
                old.Set(Host.DeadSinceKey, stamp - TimeSpan.FromHours(25).Ticks);
                host.Frames(Host.Interval);

                ZDO fresh = ReplacementOf(old);
                // The replacement keeps the other stored values but has neither the link to the
                // dead creature nor the dead-since stamp, so it starts over.
                Assert.Equal(7L, fresh.GetLong(42));
                Assert.Null(fresh.GetConnection());
                Assert.Equal(0L, fresh.GetLong(Host.DeadSinceKey));
                // Locations are logged by their x and z coordinates, rounded: (1200, -500) for the
                // crypt at 1200, 35, -500.
                Assert.Contains("Crypt3 at (1200, -500): 1 spawner(s) reset.", host.Output);
                Assert.Contains("Pass done: 1 spawner(s) reset, 0 stuck spawner(s) repaired, in 1 location(s).", host.Output);
            }
        }

        [Fact]
        public void StuckSpawnerIsReplacedByCleanCopyOnceNobodyIsNear()
        {
            using (Host host = new Host())
            {
                ZDO old = Host.Location("Crypt3", Host.CryptPos);
                MarkStoredValues(old);
                // A peer 10 units from the crypt keeps the stuck spawner in place through the
                // first pass and one interval.
                ZNet.instance.m_peers.Add(new ZNetPeer { m_refPos = new Vector3(Host.CryptPos.x + 10f, Host.CryptPos.y, Host.CryptPos.z) });
                host.Load();
                // This spawner has no link to any creature; the log calls such a spawner stuck.
                host.Frames(Host.FirstPass + Host.Interval);
                Assert.True(Host.Exists(old));

                ZNet.instance.m_peers.Clear();
                host.Frames(Host.Interval);

                ZDO fresh = ReplacementOf(old);
                // A value of 0 shows that the repaired copy is clean: the marked value was not
                // carried over.
                Assert.Equal(0L, fresh.GetLong(42));
                Assert.Contains("Crypt3 at (1200, -500): 1 stuck spawner(s) repaired.", host.Output);
            }
        }

        [Fact]
        public void ReferenceFileListsCreatureCountsTagsAndExcludedLocations()
        {
            using (Host host = new Host("[1 - General]\nWriteReferenceFile = true\n"))
            {
                Host.DeadSpawner("Crypt3", Host.CryptPos, 0);
                // This spawner has the crypt's x and z but stands 5000 units higher; the file
                // counts it as outside, so the distance check uses all three axes.
                Host.Zdo("Spawner_Draugr", new Vector3(Host.CryptPos.x, 5000f, Host.CryptPos.z));
                Host.Location("StartTemple", new Vector3(0f, 30f, 0f));
                // A boss creature is listed with the tags "boss, skipped".
                host.Draugr.m_creaturePrefab.GetComponent<Character>().m_boss = true;
                host.Load();
                host.Frames(Host.FirstPass);

                string text = File.ReadAllText(Path.Combine(Path.GetDirectoryName(host.ConfigFile), "Server_CreatureRespawn.reference.txt"));
                Assert.Contains("Crypt3  (1 placed)\n    Draugr  (inside: 1, outside: 1, boss, skipped)", text.Replace("\r", ""));
                Assert.Contains("StartTemple  (1 placed, location excluded)", text);
            }
        }

        [Fact]
        public void EditedConfigIsReloadedAndUsedByTheNextPass()
        {
            // A 48-hour cooldown for Crypt3 keeps a spawner that has been dead for 25 hours.
            using (Host host = new Host("[2 - Creatures]\nLocationCooldowns = Crypt3=48\n"))
            {
                ZDO spawner = Host.DeadSpawner("Crypt3", Host.CryptPos, 25);
                host.Load();
                host.Frames(Host.FirstPass);
                Assert.True(Host.Exists(spawner));

                // Lowering the cooldown to 24 hours puts 25 hours past it, so the next pass after
                // the reload replaces the spawner.
                File.WriteAllText(host.ConfigFile, File.ReadAllText(host.ConfigFile).Replace("LocationCooldowns = Crypt3=48", "LocationCooldowns = Crypt3=24"));
                // Waits up to 100 × 50 ms, about 5 s, for the plugin to notice the edit; frames
                // with a step of 0 let it log the reload without any scan time passing.
                for (int i = 0; i < 100 && !host.Output.Contains("Config reloaded"); i++)
                {
                    Thread.Sleep(50);
                    host.Frames(1, 0f);
                }
                Assert.Contains("Config reloaded, it applies from the next scan cycle.", host.Output);
                host.Frames(Host.Interval);
                Assert.False(Host.Exists(spawner));
            }
        }

        [Fact]
        public void FaultPausesScanningAndWorldLossStopsItUntilItReturns()
        {
            using (Host host = new Host())
            {
                ZDO spawner = Host.DeadSpawner("Crypt3", Host.CryptPos, 25);
                // Null peers make the first pass fail, which is logged as a scan error and starts
                // a pause.
                ZNet.instance.m_peers = null;
                host.Load();
                host.Frames(Host.FirstPass);
                Assert.Contains("Scan error, pausing for 60 seconds", host.Output);

                ZNet.instance.m_peers = new List<ZNetPeer>();
                // With peers back, 59 frames are not enough and the 60th resumes scanning, so the
                // pause lasts 60 one-second frames.
                host.Frames(59);
                Assert.True(Host.Exists(spawner));
                host.Frames(1);
                Assert.False(Host.Exists(spawner));

                ZNet net = ZNet.instance;
                // With no ZNet the plugin stops: 200 frames leave the new dead spawner in place,
                // even though it is past its cooldown.
                ZNet.instance = null;
                ZDO second = Host.DeadSpawner("TrollCave02", new Vector3(-900f, 40f, 700f), 25);
                host.Frames(200);
                Assert.True(Host.Exists(second));
                ZNet.instance = net;
                host.Frames(Host.FirstPass);
                // Two "Watching" lines show the watch restarting from the start once the world
                // returns, followed by a new first pass after FirstPass frames.
                Assert.Equal(2, Regex.Matches(host.Output, "Watching").Count);
                Assert.False(Host.Exists(second));
            }
        }
    }
}
