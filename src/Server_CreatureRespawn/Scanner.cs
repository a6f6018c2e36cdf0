/*
 * Resets one-shot creature spawners in placed world locations by replacing them with a fresh copy
 * once their creature has been gone for a cooldown, and repairs spawners that stay silent with a
 * player in range. Tick drives everything: it waits for a loaded server world, finds ZDOMan's
 * private object dictionary by reflection and classifies prefabs, then runs passes. Each pass
 * indexes spawners, player-base pieces and spawned creatures by 64 m zone and queues every placed,
 * non-excluded location. Each frame handles a few queued locations within a 4 ms budget; a death
 * timestamp kept on each spawner's ZDO carries state between passes, while stuck-suspect counts
 * live in memory. A pass ends by scheduling the next one and can rewrite a reference file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Server_CreatureRespawn
{
    internal class Scanner
    {
        private const float InteriorHeight = 3000f; // dungeons and mine caves are generated 3000 m above their surroundings

        /// <summary>
        /// Parse runs at the start of every pass in StartCycle, so a reloaded config takes effect
        /// from the next pass.
        /// </summary>
        private readonly Settings _settings;

        /// <summary>
        /// _ready turns true once TryInit has found a server world and resolved the game internals.
        /// _broken stays true for the session after that lookup fails, so TryInit stops retrying.
        /// </summary>
        private bool _ready;
        private bool _broken;

        /// <summary>
        /// Holds the locations of the running pass and is null between passes; _queueIndex is the
        /// next entry to process, which lets one pass span many frames.
        /// </summary>
        private List<LocEntry> _queue;
        private int _queueIndex;
        private float _nextCycle;
        /// <summary>
        /// UTC ticks taken once at pass start, so every spawner in a pass is timed against the same
        /// moment.
        /// </summary>
        private long _now;
        /// <summary>
        /// Per-pass totals, used only for the summary line in EndCycle.
        /// </summary>
        private int _cycleLocations;
        private int _cycleResets;

        /// <summary>
        /// Describes one spawner prefab as BuildPrefabInfo found it, keyed by prefab hash in
        /// _spawners. OneShot means a respawn time of zero or less.
        /// </summary>
        private class SpawnerInfo
        {
            public string Name;
            public string Creature;
            public int CreatureHash;
            public bool OneShot;
            public bool Boss;
            /// <summary>
            /// This is the prefab's component, not a live instance, and its trigger settings are
            /// read by CouldSpawnNow and CheckStuck.
            /// </summary>
            public CreatureSpawner Component;
        }

        private readonly Dictionary<int, SpawnerInfo> _spawners = new Dictionary<int, SpawnerInfo>();
        /// <summary>
        /// Maps each player-base piece's prefab hash to the radius it covers, which is its largest
        /// player-base effect area.
        /// </summary>
        private readonly Dictionary<int, float> _baseAreas = new Dictionary<int, float>();

        /// <summary>
        /// Scratch list reused by ProcessLocation so that each location does not allocate a new
        /// one.
        /// </summary>
        private readonly List<ZDO> _tmp = new List<ZDO>();
        /// <summary>
        /// Rebuilt at each pass start; the per-zone lists are cleared and reused rather than
        /// dropped.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<ZDO>> _spawnerIndex = new Dictionary<Vector2Int, List<ZDO>>();
        private readonly Dictionary<Vector2Int, List<ZDO>> _baseIndex = new Dictionary<Vector2Int, List<ZDO>>();
        // creatures that one-shot spawners produce, one bucket per zone
        private readonly Dictionary<Vector2Int, List<ZDO>> _creatureIndex = new Dictionary<Vector2Int, List<ZDO>>();
        /// <summary>
        /// Prefab hashes of the creatures that one-shot spawners produce; they decide which objects
        /// go into _creatureIndex.
        /// </summary>
        private readonly HashSet<int> _creatureHashes = new HashSet<int>();

        // Stuck spawners: a spawner without any spawn link that did not fire although a player
        // stood within its trigger range over several passes is replaced by a clean copy.
        private const float AliveCheckRadius = 40f;
        // passes in which a player stood within a link-less spawner's trigger range
        private readonly Dictionary<ZDOID, int> _stuckPasses = new Dictionary<ZDOID, int>();
        /// <summary>
        /// A silent spawner is repaired only after at least two counted passes with a player in its
        /// trigger range.
        /// </summary>
        private const int StuckPassesNeeded = 2;
        private int _cycleRepairs;

        // ZDOMan keeps its world object dictionary in a private field, found once at startup.
        private FieldInfo _objectsByIdField;
        private bool _loggedIndexTime;

        /// <summary>
        /// Text of the last successful write. An unchanged text skips the write, and Shutdown
        /// clears it so the next session writes again.
        /// </summary>
        private string _lastRefText;

        // keeps the reference file to one short line per combination and creature it knows about,
        // which is bounded by the world's size and the game's, not by how long the server runs
        private Dictionary<string, RefEntry> _ref = new Dictionary<string, RefEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept separate from _tmp because InsidePlayerBase runs while ProcessLocation is still
        /// enumerating _tmp.
        /// </summary>
        private readonly List<ZDO> _baseTmp = new List<ZDO>();

        /// <summary>
        /// ZDO key for the UTC ticks at which the spawner was first seen with its creature lost; 0
        /// means no timer is running. Because it lives on the ZDO rather than in memory, it
        /// outlasts a Shutdown.
        /// </summary>
        private static readonly int DeadSinceKey = "Server_CreatureRespawn_DeadSince".GetStableHashCode();

        /// <summary>
        /// Counts of one creature's spawners for one location name, split by height into interior
        /// and surface. The tag says why the spawner is left alone.
        /// </summary>
        private class RefCounts
        {
            public int Inside;
            public int Outside;
            public string Tag;
        }

        /// <summary>
        /// Holds one location name's entry in the reference file: the number of placed copies,
        /// whether the location is excluded, and its creatures sorted case-insensitively.
        /// </summary>
        private class RefEntry
        {
            public int Placed;
            public bool Excluded;
            public readonly SortedDictionary<string, RefCounts> Creatures =
                new SortedDictionary<string, RefCounts>(StringComparer.OrdinalIgnoreCase);
        }

        public Scanner(Settings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Runs every frame. Until ready it only calls TryInit, then it waits for _nextCycle to
        /// start a pass. It processes queued locations until the queue ends, the per-frame count is
        /// reached or 4 ms have passed. Time is checked before each location, so one slow location
        /// can overrun the budget. A LocationsPerFrame of 0 still yields 1 through Math.Max.
        /// </summary>
        public void Tick()
        {
            if (!_ready)
            {
                TryInit();
                return;
            }

            if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                // the world went away or we are no longer the host
                Shutdown();
                return;
            }

            if (!_settings.Enabled.Value)
                return;

            float now = Time.realtimeSinceStartup;
            // A null queue means no pass is running; StartCycle fills it.
            if (_queue == null)
            {
                if (now < _nextCycle)
                    return;
                StartCycle();
            }

            Stopwatch sw = Stopwatch.StartNew();
            const double budgetMs = 4.0;
            int perFrame = Math.Max(1, _settings.LocationsPerFrame.Value);
            int processed = 0;
            while (_queueIndex < _queue.Count && processed < perFrame && sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                ProcessLocation(_queue[_queueIndex++]);
                processed++;
            }

            // The now value was taken before processing, so the interval counts from the start of
            // this frame.
            if (_queueIndex >= _queue.Count)
                EndCycle(now);
        }

        /// <summary>
        /// Retried every frame until a server with placed location instances exists, so clients
        /// never pass the IsServer check. The first pass is scheduled 30 s after readiness.
        /// </summary>
        private void TryInit()
        {
            if (_broken)
                return;
            ZNet z = ZNet.instance;
            if (z == null || !z.IsServer())
                return;
            if (ZNetScene.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null)
                return;
            if (ZoneSystem.instance.m_locationInstances == null || ZoneSystem.instance.m_locationInstances.Count == 0)
                return; // no world loaded yet

            if (!ResolveGameInternals())
            {
                _broken = true;
                return;
            }
            BuildPrefabInfo();
            _queue = null;

            // Counted only for the startup log line.
            int oneShot = 0;
            foreach (SpawnerInfo si in _spawners.Values)
            {
                if (si.OneShot)
                    oneShot++;
            }
            _ready = true;
            const float firstCycleDelay = 30f;
            _nextCycle = Time.realtimeSinceStartup + firstCycleDelay;
            Plugin.Log.LogInfo("Watching " + oneShot + " one-shot spawner type(s); "
                + _baseAreas.Count + " player-base piece type(s) block resets. First pass in "
                + firstCycleDelay.ToString("0") + " s.");
        }

        /// <summary>
        /// Drops the running pass, every zone index and the suspect counts, and clears _ready so
        /// that the next Tick goes through TryInit and BuildPrefabInfo again. It is called from
        /// Tick when the world disappears and from the plugin on quit or destroy.
        /// </summary>
        public void Shutdown()
        {
            _ready = false;
            _queue = null;
            _lastRefText = null;
            _spawnerIndex.Clear();
            _baseIndex.Clear();
            _creatureIndex.Clear();
            _stuckPasses.Clear();
        }

        // An exception stopped this pass and the indexes no longer say how far it got,
        // so the rest has to be thrown away instead of resumed mid-way.
        public void AbortCycle()
        {
            _queue = null;
            // Matches the plugin's 60 s error pause, so a new pass with rebuilt indexes can start
            // right after it.
            _nextCycle = Time.realtimeSinceStartup + 60f;
        }

        /// <summary>
        /// Takes the first instance field of ZDOMan typed Dictionary&lt;ZDOID, ZDO&gt;, whatever
        /// its name, as the object dictionary that BuildIndexes reads each pass.
        /// </summary>
        private bool ResolveGameInternals()
        {
            _objectsByIdField = null;
            foreach (FieldInfo f in typeof(ZDOMan).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                if (!f.IsStatic && f.FieldType == typeof(Dictionary<ZDOID, ZDO>))
                {
                    _objectsByIdField = f;
                    break;
                }
            }
            if (_objectsByIdField == null)
            {
                Plugin.Log.LogError("Could not find ZDOMan's object dictionary in this game version. The mod is disabled for this session.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Classifies every registered prefab once. A prefab with a CreatureSpawner and a creature
        /// prefab becomes a spawner entry, while a spawner whose creature prefab is null is skipped
        /// and never checked for base areas. A prefab without a spawner counts as a base piece if
        /// it carries a player-base effect area.
        /// </summary>
        private void BuildPrefabInfo()
        {
            _spawners.Clear();
            _baseAreas.Clear();
            foreach (KeyValuePair<int, GameObject> e in ZNetScene.instance.m_namedPrefabs)
            {
                GameObject prefab = e.Value;
                if (prefab == null)
                    continue;

                CreatureSpawner comp = prefab.GetComponent<CreatureSpawner>();
                if (comp != null)
                {
                    GameObject creature = comp.m_creaturePrefab;
                    if (creature == null)
                        continue;
                    Character ch = creature.GetComponent<Character>();
                    _spawners[e.Key] = new SpawnerInfo
                    {
                        Name = prefab.name,
                        Creature = creature.name,
                        CreatureHash = creature.name.GetStableHashCode(),
                        OneShot = comp.m_respawnTimeMinuts <= 0f,
                        Boss = ch != null && ch.m_boss,
                        Component = comp
                    };
                    continue;
                }

                // a player base piece is recognised by carrying a player-base effect area;
                // the largest such area's radius is what it covers
                float largest = 0f;
                foreach (EffectArea ea in prefab.GetComponentsInChildren<EffectArea>(true))
                {
                    if ((ea.m_type & EffectArea.Type.PlayerBase) == 0)
                        continue;
                    // Default radius for an area that has no sphere collider.
                    float radius = 20f;
                    SphereCollider col = ea.GetComponent<SphereCollider>();
                    if (col != null)
                    {
                        Vector3 scale = ea.transform.lossyScale;
                        // Example: a collider radius of 10 under a lossy scale of (2, 1, 3) gives
                        // 10 × 3 = 30.
                        radius = col.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                    }
                    largest = Mathf.Max(largest, radius);
                }
                if (largest > 0f)
                    _baseAreas[e.Key] = largest;
            }
        }

        /// <summary>
        /// Re-parses the settings, fixes the pass time, starts a fresh reference table and rebuilds
        /// the indexes. It then queues each placed location that has a prefab name. Excluded
        /// locations are counted for the reference file but not queued.
        /// </summary>
        private void StartCycle()
        {
            _settings.Parse();
            _now = DateTime.UtcNow.Ticks;
            _queue = new List<LocEntry>();
            _queueIndex = 0;
            _cycleLocations = 0;
            _cycleResets = 0;
            _cycleRepairs = 0;
            // A new table every pass means locations or creatures no longer in the world drop out
            // of the reference file.
            _ref = new Dictionary<string, RefEntry>(StringComparer.OrdinalIgnoreCase);
            BuildIndexes();

            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in ZoneSystem.instance.m_locationInstances)
            {
                ZoneSystem.LocationInstance inst = kv.Value;
                if (!inst.m_placed || inst.m_location == null)
                    continue;
                string name = inst.m_location.m_prefabName;
                if (string.IsNullOrEmpty(name))
                    continue;

                RefEntry re = GetRef(name);
                re.Placed++;
                if (_settings.ExcludedLocationSet.Contains(name))
                {
                    re.Excluded = true;
                    continue;
                }

                LocEntry e = new LocEntry();
                e.Zone = ZoneOf(inst.m_position);
                e.Name = name;
                e.Pos = inst.m_position;
                // BelongsTo uses this radius to take in surface spawners from neighbouring zones.
                e.Radius = inst.m_location.m_exteriorRadius;
                _queue.Add(e);
            }
        }

        private void EndCycle(float now)
        {
            _queue = null;
            // The next pass starts at least 10 s after this one ends, whatever interval is
            // configured.
            _nextCycle = now + Math.Max(10, _settings.ScanIntervalSeconds.Value);
            if (_settings.LogResets.Value && (_cycleResets > 0 || _cycleRepairs > 0))
                Plugin.Log.LogInfo("Pass done: " + _cycleResets + " spawner(s) reset, " + _cycleRepairs
                    + " stuck spawner(s) repaired, in " + _cycleLocations + " location(s).");

            // forget suspects whose ZDO is gone, so the dictionary cannot grow over a long session
            List<ZDOID> gone = null;
            // Ids are collected first and removed afterwards, because removing keys while
            // enumerating them would throw.
            foreach (ZDOID id in _stuckPasses.Keys)
            {
                if (ZDOMan.instance.GetZDO(id) == null)
                    (gone = gone ?? new List<ZDOID>()).Add(id);
            }
            if (gone != null)
            {
                foreach (ZDOID id in gone)
                    _stuckPasses.Remove(id);
            }

            if (_settings.WriteReferenceFile.Value)
                WriteReference();
        }

        // One pass over every world object ZDOMan holds, grouped by zone, instead of one index
        // per location; the live dictionary is read in place rather than copied.
        private void BuildIndexes()
        {
            // Buckets are emptied rather than removed, so each zone keeps its list across passes.
            foreach (List<ZDO> l in _spawnerIndex.Values)
                l.Clear();
            foreach (List<ZDO> l in _baseIndex.Values)
                l.Clear();
            foreach (List<ZDO> l in _creatureIndex.Values)
                l.Clear();
            _creatureHashes.Clear();
            foreach (KeyValuePair<int, SpawnerInfo> kv in _spawners)
            {
                if (kv.Value.OneShot)
                    _creatureHashes.Add(kv.Value.CreatureHash);
            }

            // The live dictionary is enumerated in place, so nothing inside the loop below may add
            // or remove ZDOs.
            Dictionary<ZDOID, ZDO> objs = (Dictionary<ZDOID, ZDO>)_objectsByIdField.GetValue(ZDOMan.instance);
            if (objs == null)
                return;

            Stopwatch sw = Stopwatch.StartNew();
            int spawners = 0, bases = 0;
            foreach (ZDO z in objs.Values)
            {
                if (z == null)
                    continue;
                int prefab = z.GetPrefab();
                Dictionary<Vector2Int, List<ZDO>> index;
                // An object goes into at most one index, checked in this order; a hash that is
                // both a spawner and a creature is filed as a spawner.
                if (_spawners.ContainsKey(prefab))
                {
                    index = _spawnerIndex;
                    spawners++;
                }
                else if (_baseAreas.ContainsKey(prefab))
                {
                    index = _baseIndex;
                    bases++;
                }
                else if (_creatureHashes.Contains(prefab))
                    index = _creatureIndex;
                else
                    continue;

                Vector2Int zone = ZoneOf(z.GetPosition());
                List<ZDO> l;
                if (!index.TryGetValue(zone, out l))
                {
                    l = new List<ZDO>();
                    index[zone] = l;
                }
                l.Add(z);
            }

            if (!_loggedIndexTime)
            {
                _loggedIndexTime = true;
                Plugin.Log.LogInfo("Indexed " + spawners + " spawner(s) and " + bases + " player-base piece(s) out of " + objs.Count + " world objects in " + sw.Elapsed.TotalMilliseconds.ToString("0") + " ms.");
            }
        }

        /// <summary>
        /// Counts each spawner belonging to the location for the reference file, then lets
        /// HandleSpawner decide what to do with it. Players are checked once per location, at its
        /// centre. A spawner within reach of two locations is counted under both.
        /// </summary>
        private void ProcessLocation(LocEntry loc)
        {
            RefEntry re = GetRef(loc.Name);
            bool playersNear = PlayersNear(loc.Pos);

            _tmp.Clear();
            Gather(_spawnerIndex, loc.Zone, _tmp);

            int resets = 0;
            int repairs = 0;
            foreach (ZDO zdo in _tmp)
            {
                if (!_spawners.TryGetValue(zdo.GetPrefab(), out SpawnerInfo si))
                    continue;
                if (!BelongsTo(zdo, loc, out bool inside))
                    continue;

                RefCounts cnt = GetCounts(re, si);
                if (inside) cnt.Inside++; else cnt.Outside++;

                switch (HandleSpawner(zdo, si, loc, playersNear))
                {
                    case SpawnerAction.Reset: resets++; break;
                    case SpawnerAction.Repaired: repairs++; break;
                }
            }

            if (resets > 0 || repairs > 0)
            {
                _cycleLocations++;
                _cycleResets += resets;
                _cycleRepairs += repairs;
                if (_settings.LogResets.Value)
                    Plugin.Log.LogInfo(loc.Name + " at (" + loc.Pos.x.ToString("0") + ", " + loc.Pos.z.ToString("0") + "): "
                        + (resets > 0 ? resets + " spawner(s) reset" : "") + (resets > 0 && repairs > 0 ? ", " : "")
                        + (repairs > 0 ? repairs + " stuck spawner(s) repaired" : "") + ".");
            }
        }

        private enum SpawnerAction { None, Reset, Repaired }

        /// <summary>
        /// Decides what to do with one spawner per pass, using the timestamp stored on its ZDO.
        /// Example with a 30-minute cooldown: the first pass that finds the creature lost stores
        /// _now. Later passes return None until _now minus the stored value reaches the cooldown in
        /// ticks. Only then, with no player near and outside a player base if that gate is on, is
        /// the spawner replaced. A pass that finds the creature back clears the timestamp.
        /// </summary>
        private SpawnerAction HandleSpawner(ZDO zdo, SpawnerInfo si, LocEntry loc, bool playersNear)
        {
            if (!si.OneShot)
                return SpawnerAction.None; // vanilla respawns these on its own

            // Bookkeeping first, before the safety gates: the timer keeps counting while someone
            // stands nearby.
            long t = zdo.GetLong(DeadSinceKey, 0L);
            ZDOConnection conn = zdo.GetConnection();
            if (conn == null)
            {
                // never spawned anything: not a dead creature, but maybe a stuck spawner
                if (t != 0L) zdo.Set(DeadSinceKey, 0L);
                return CheckStuck(zdo, si, playersNear);
            }
            // A spawner with a link is not a stuck suspect, so any earlier count is dropped.
            _stuckPasses.Remove(zdo.m_uid);

            // Only the spawn link means something: its creature is gone when the target is none or unknown.
            bool dead = conn.m_type == ZDOExtraData.ConnectionType.Spawned
                && (conn.m_target.IsNone() || ZDOMan.instance.GetZDO(conn.m_target) == null);
            // A creature of the same type still nearby counts as the spawner's own.
            bool lostLink = dead && !SameCreatureAliveNear(zdo, si);
            // A link of any type other than Spawned never counts as dead, so its timer is cleared
            // here as well.
            if (!lostLink || CreatureExcluded(si))
            {
                if (t != 0L) zdo.Set(DeadSinceKey, 0L);
                return SpawnerAction.None; // still guarding its creature, or the creature is excluded
            }
            // The first pass that sees the loss only starts the timer, so a reset takes at least
            // two passes.
            if (t == 0L)
            {
                zdo.Set(DeadSinceKey, _now); // start counting
                return SpawnerAction.None;
            }
            if (_now - t < _settings.CooldownTicks(loc.Name))
                return SpawnerAction.None;

            // These gates come after the timer, so a waiting spawner keeps its timestamp and
            // resets on the first pass that finds the area clear.
            if (playersNear)
                return SpawnerAction.None; // no respawn while someone is standing there
            if (_settings.BlockInPlayerBase.Value && InsidePlayerBase(zdo.GetPosition()))
                return SpawnerAction.None;
            // On failure the timestamp stays, so the next pass tries again.
            if (!ReplaceSpawner(zdo))
                return SpawnerAction.None;
            return SpawnerAction.Reset;
        }

        // Whether a live creature of the spawner's type is within AliveCheckRadius of it,
        // in which case a broken spawn link does not mean the creature has died.
        private bool SameCreatureAliveNear(ZDO spawner, SpawnerInfo si)
        {
            Vector3 pos = spawner.GetPosition();
            const float r2 = AliveCheckRadius * AliveCheckRadius;
            // A zone is 64 m wide, so the 3x3 block of zones around the spawner covers the whole
            // 40 m radius.
            Vector2Int zone = ZoneOf(pos);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!_creatureIndex.TryGetValue(new Vector2Int(zone.x + dx, zone.y + dz), out List<ZDO> l))
                        continue;
                    foreach (ZDO c in l)
                    {
                        if (c == null || c.GetPrefab() != si.CreatureHash)
                            continue;
                        if ((c.GetPosition() - pos).sqrMagnitude > r2)
                            continue;
                        // The index dates from the start of the pass, so a creature destroyed
                        // since then is checked against the live objects.
                        if (ZDOMan.instance.GetZDO(c.m_uid) == null)
                            continue;
                        return true;
                    }
                }
            return false;
        }

        // ---------- stuck spawners: no spawn link although they could have fired ----------

        // One pass's verdict on a spawner without a spawn link: suspect,
        // confirmed stuck and repaired, or nothing to do.
        private SpawnerAction CheckStuck(ZDO zdo, SpawnerInfo si, bool playersNear)
        {
            // A pass where repair is off, the creature is excluded or the spawner cannot fire now
            // wipes the count.
            if (!_settings.RepairStuckSpawners.Value || CreatureExcluded(si) || !CouldSpawnNow(zdo, si))
            {
                _stuckPasses.Remove(zdo.m_uid);
                return SpawnerAction.None;
            }
            ZDOID key = zdo.m_uid;
            // a player within trigger range should make the spawner fire; count the pass
            // and leave it alone while that player is there
            if (PlayerWithin3D(zdo.GetPosition(), si.Component.m_triggerDistance))
            {
                _stuckPasses.TryGetValue(key, out int holds);
                _stuckPasses[key] = holds + 1;
                return SpawnerAction.None;
            }
            if (playersNear)
                return SpawnerAction.None;
            // Example: two passes with a player in trigger range raise the count to 2, and the
            // next pass with nobody in trigger range or nearby repairs the spawner. A clear pass
            // after only one such pass drops the count.
            if (!_stuckPasses.TryGetValue(key, out int passes) || passes < StuckPassesNeeded)
            {
                // it did not stay silent with a player in range often enough to count as stuck
                _stuckPasses.Remove(key);
                return SpawnerAction.None;
            }
            _stuckPasses.Remove(key);
            return ReplaceWithCleanSpawner(zdo) ? SpawnerAction.Repaired : SpawnerAction.None;
        }

        // Replaces a stuck spawner by a new ZDO that carries only its prefab, position and
        // rotation, and removes the old one.
        private static bool ReplaceWithCleanSpawner(ZDO old)
        {
            try
            {
                ZDO fresh = ZDOMan.instance.CreateNewZDO(old.GetPosition(), old.GetPrefab());
                if (fresh == null)
                    return false;
                // Only these flags and the rotation are carried over, so every other data entry,
                // spawn link included, is left behind, unlike in ReplaceSpawner.
                fresh.Persistent = old.Persistent;
                fresh.Distant = old.Distant;
                fresh.Type = old.Type;
                fresh.SetPrefab(old.GetPrefab());
                fresh.SetRotation(old.GetRotation());
                fresh.IncreaseDataRevision();
                fresh.SetOwner(0L);
                return RemoveSpawner(old);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not repair spawner at " + old.GetPosition() + ": " + e.Message);
                return false;
            }
        }

        // Everything about the spawner that decides whether it can fire right now.
        private bool CouldSpawnNow(ZDO zdo, SpawnerInfo si)
        {
            // Any condition this cannot judge counts as unable to fire, which keeps the spawner
            // out of stuck counting.
            CreatureSpawner comp = si.Component;
            if (comp == null)
                return false;
            // noise-triggered spawners are left alone
            if (comp.m_triggerNoise > 0f)
                return false;
            if (comp.m_spawnGroupRadius > 0f)
                return false; // group spawners are left alone
            if (!string.IsNullOrEmpty(comp.m_requiredGlobalKey) || !string.IsNullOrEmpty(comp.m_blockingGlobalKey))
                return false; // depends on global keys

            bool day;
            try
            {
                day = EnvMan.IsDay();
            }
            catch
            {
                return false; // time of day not available
            }
            // A spawner enabled for both day and night passes either way.
            if (day && !comp.m_spawnAtDay)
                return false;
            if (!day && !comp.m_spawnAtNight)
                return false;

            if (!comp.m_spawnInPlayerBase && InsidePlayerBase(zdo.GetPosition()))
                return false;
            return true;
        }

        /// <summary>
        /// Unlike PlayersNear, this includes height and counts a player at exactly the given range,
        /// so a surface player is not within trigger range of an interior spawner 3000 m up.
        /// </summary>
        private bool PlayerWithin3D(Vector3 pos, float range)
        {
            float r2 = range * range;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && (peer.m_refPos - pos).sqrMagnitude <= r2)
                    return true;
            }
            Player p = Player.m_localPlayer;
            return p != null && (p.transform.position - pos).sqrMagnitude <= r2;
        }

        private static bool RemoveSpawner(ZDO old)
        {
            try
            {
                old.SetOwner(ZDOMan.instance.m_sessionID); // claim it so the destroy is processed by this server
                ZDOMan.instance.DestroyZDO(old);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not remove spawner at " + old.GetPosition() + ": " + e.Message);
                return false;
            }
        }

        // A fresh ZDO with the old one's data replaces the spawner; its spawn link is released
        // and the dead timer cleared, so the spawner can fire again.
        private static bool ReplaceSpawner(ZDO old)
        {
            try
            {
                // Serialising the old ZDO and reading the package into the fresh one copies its
                // data, death timestamp included, which is why the timestamp is reset below.
                ZPackage pkg = new ZPackage();
                old.Serialize(pkg);
                // Rewinds the package so Deserialize reads from the start.
                pkg.SetPos(0);

                ZDO fresh = ZDOMan.instance.CreateNewZDO(old.GetPosition(), old.GetPrefab());
                if (fresh == null)
                    return false;
                fresh.Deserialize(pkg);
                // drop the copied spawn link through the game's own release
                ZDOExtraData.ReleaseConnection(fresh.m_uid);
                fresh.Set(DeadSinceKey, 0L);
                fresh.IncreaseDataRevision();
                fresh.SetOwner(0L);

                old.SetOwner(ZDOMan.instance.m_sessionID);
                ZDOMan.instance.DestroyZDO(old);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not replace spawner at " + old.GetPosition() + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// An exclusion can name either the creature prefab or the spawner prefab.
        /// </summary>
        private bool CreatureExcluded(SpawnerInfo si)
        {
            return (_settings.SkipBosses.Value && si.Boss) || _settings.ExcludedCreatureSet.Contains(si.Creature) || _settings.ExcludedCreatureSet.Contains(si.Name);
        }

        /// <summary>
        /// Gives the reason text for the reference file, checked in the same order as
        /// CreatureExcluded. It returns null for a one-shot spawner that can be reset.
        /// </summary>
        private string CreatureTag(SpawnerInfo si)
        {
            if (!si.OneShot)
                return "respawns in vanilla, not touched";
            if (_settings.SkipBosses.Value && si.Boss)
                return "boss, skipped";
            if (_settings.ExcludedCreatureSet.Contains(si.Creature) || _settings.ExcludedCreatureSet.Contains(si.Name))
                return "excluded";
            return null;
        }

        private static bool BelongsTo(ZDO zdo, LocEntry loc, out bool inside)
        {
            Vector3 p = zdo.GetPosition();
            // Any point above 3000 m is taken to be in an interior.
            inside = p.y > InteriorHeight;
            if (ZoneOf(p) == loc.Zone)
                return true;
            // Interior spawners only count in the location's own zone; a surface spawner
            // in a neighbouring zone counts when it lies within the location's radius.
            if (inside)
                return false;
            float dx = p.x - loc.Pos.x;
            float dz = p.z - loc.Pos.z;
            // The radius is at least 12 m, plus 4 m of slack: a location of radius 20 takes in
            // surface spawners within 24 m of its centre, and one of radius 5 within 16 m.
            float r = Mathf.Max(loc.Radius, 12f) + 4f;
            return dx * dx + dz * dz <= r * r;
        }

        /// <summary>
        /// Only pieces in the point's zone and the eight zones around it are checked, each against
        /// its own radius.
        /// </summary>
        private bool InsidePlayerBase(Vector3 pos)
        {
            _baseTmp.Clear();
            Gather(_baseIndex, ZoneOf(pos), _baseTmp);
            foreach (ZDO piece in _baseTmp)
            {
                if (_baseAreas.TryGetValue(piece.GetPrefab(), out float r) && (piece.GetPosition() - pos).sqrMagnitude <= r * r)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Appends to result without clearing it, so callers clear it first.
        /// </summary>
        private static void Gather(Dictionary<Vector2Int, List<ZDO>> index, Vector2Int zone, List<ZDO> result)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!index.TryGetValue(new Vector2Int(zone.x + dx, zone.y + dz), out List<ZDO> l))
                        continue;
                    foreach (ZDO z in l)
                    {
                        // skip objects destroyed since the index was built at cycle start
                        if (z != null && ZDOMan.instance.GetZDO(z.m_uid) != null)
                            result.Add(z);
                    }
                }
        }

        private static Vector2Int ZoneOf(Vector3 p)
        {
            // Zones are 64 m squares centred on multiples of 64. For example, x = 31 gives
            // floor(63/64) = 0, and x = 33 gives floor(65/64) = 1.
            return new Vector2Int(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
        }

        /// <summary>
        /// Uses horizontal distance only and must be strictly less than the configured player
        /// distance, so a player in an interior high above the location centre still counts.
        /// </summary>
        private bool PlayersNear(Vector3 pos)
        {
            float range = _settings.PlayerSafeDistance.Value;
            float r2 = range * range;

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && XZDist2(peer.m_refPos, pos) < r2)
                    return true;
            }
            // A hosting player's own character is not in the peer list.
            Player lp = Player.m_localPlayer;
            if (lp != null && XZDist2(lp.transform.position, pos) < r2)
                return true;
            return false;
        }

        private static float XZDist2(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Creates the entry on first use; keys compare case-insensitively.
        /// </summary>
        private RefEntry GetRef(string name)
        {
            if (!_ref.TryGetValue(name, out RefEntry re))
            {
                re = new RefEntry();
                _ref[name] = re;
            }
            return re;
        }

        /// <summary>
        /// The tag is rewritten on every call, so it follows the current settings.
        /// </summary>
        private RefCounts GetCounts(RefEntry re, SpawnerInfo si)
        {
            if (!re.Creatures.TryGetValue(si.Creature, out RefCounts c))
            {
                c = new RefCounts();
                re.Creatures[si.Creature] = c;
            }
            c.Tag = CreatureTag(si);
            return c;
        }

        /// <summary>
        /// Builds the whole text in memory, with locations sorted by name, and writes only when it
        /// differs from the last write. A failed write leaves _lastRefText unchanged, so the next
        /// pass tries again.
        /// </summary>
        private void WriteReference()
        {
            List<string> names = new List<string>(_ref.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Server_CreatureRespawn reference - rewritten after a pass whenever something changed.");
            sb.AppendLine("# Only locations already generated (visited) in this world are listed.");
            sb.AppendLine("# inside = in the dungeon/cave interior, outside = at ground level. Counts are spawners across all placed copies.");
            sb.AppendLine("# Location names -> ExcludedLocations / LocationCooldowns, creature names -> ExcludedCreatures.");
            sb.AppendLine();
            foreach (string n in names)
            {
                RefEntry re = _ref[n];
                sb.Append(n).Append("  (").Append(re.Placed).Append(" placed");
                if (re.Excluded) sb.Append(", location excluded");
                sb.AppendLine(")");
                // Excluded locations list no creatures, since they are never queued for
                // ProcessLocation.
                if (!re.Excluded)
                {
                    if (re.Creatures.Count == 0)
                        sb.AppendLine("    no creature spawners");
                    foreach (KeyValuePair<string, RefCounts> kv in re.Creatures)
                    {
                        RefCounts c = kv.Value;
                        sb.Append("    ").Append(kv.Key).Append("  (inside: ").Append(c.Inside).Append(", outside: ").Append(c.Outside);
                        if (c.Tag != null) sb.Append(", ").Append(c.Tag);
                        sb.AppendLine(")");
                    }
                }
                sb.AppendLine();
            }
            string text = sb.ToString();
            if (text == _lastRefText)
                return;
            try
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.ConfigPath, Plugin.ModGuid + ".reference.txt"), text);
                _lastRefText = text;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write the reference file: " + e.Message);
            }
        }

        /// <summary>
        /// Copied into the queue once for each placed location; Zone is worked out from Pos once,
        /// at pass start.
        /// </summary>
        private struct LocEntry
        {
            public Vector2Int Zone;
            public string Name;
            public Vector3 Pos;
            public float Radius;
        }
    }
}
