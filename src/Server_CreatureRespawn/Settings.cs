/*
 * Reads the plugin's settings from a BepInEx config file and turns the free-text lists into lookup
 * structures. The constructor binds each entry under the "1 - General" or "2 - Creatures" section,
 * then calls Parse once. Parse rebuilds the two exclusion sets and a per-location cooldown table
 * from the current string values. CooldownTicks then turns a location name into a cooldown in
 * TimeSpan ticks, using that table or the global CooldownHours. Name matching is case-insensitive
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace Server_CreatureRespawn
{
    internal class Settings
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<int> ScanIntervalSeconds;
        public readonly ConfigEntry<int> LocationsPerFrame;
        public readonly ConfigEntry<float> PlayerSafeDistance;
        public readonly ConfigEntry<string> ExcludedLocations;
        public readonly ConfigEntry<bool> LogResets;
        public readonly ConfigEntry<bool> WriteReferenceFile;

        public readonly ConfigEntry<float> CooldownHours;
        public readonly ConfigEntry<bool> SkipBosses;
        public readonly ConfigEntry<bool> BlockInPlayerBase;
        public readonly ConfigEntry<bool> RepairStuckSpawners;
        public readonly ConfigEntry<string> ExcludedCreatures;
        public readonly ConfigEntry<string> LocationCooldowns;

        /// <summary>
        /// Parse replaces these sets wholesale, so anything held from before a Parse call goes
        /// stale.
        /// </summary>
        public HashSet<string> ExcludedLocationSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ExcludedCreatureSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Location name to hours, filled only by ParseCooldowns; names not in it fall back to
        /// CooldownHours.
        /// </summary>
        private Dictionary<string, float> _locCooldowns = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public Settings(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1 - General", "Enabled", true,
                "Master switch. When false nothing is tracked or reset.");
            ScanIntervalSeconds = cfg.Bind("1 - General", "ScanIntervalSeconds", 120,
                new ConfigDescription("Seconds to wait between full passes over all placed locations. Cooldowns are only checked once per pass, so this is also the timing precision.",
                    new AcceptableValueRange<int>(10, 3600)));
            LocationsPerFrame = cfg.Bind("1 - General", "LocationsPerFrame", 10,
                new ConfigDescription("How many locations are checked per server frame (also capped at ~4 ms per frame). Lower it if the server ever stutters during a pass.",
                    new AcceptableValueRange<int>(1, 200)));
            PlayerSafeDistance = cfg.Bind("1 - General", "PlayerSafeDistance", 150f,
                new ConfigDescription("A location is only reset while no player is within this many metres of it (horizontal distance, so it also covers players inside its dungeon). Dead creatures are still tracked while players are near.",
                    new AcceptableValueRange<float>(32f, 1000f)));
            ExcludedLocations = cfg.Bind("1 - General", "ExcludedLocations", "StartTemple",
                "Comma-separated location names that are never touched. StartTemple is always excluded. Names are listed in the reference file (see WriteReferenceFile).");
            LogResets = cfg.Bind("1 - General", "LogResets", true,
                "Log every location where a spawner was reset, plus a summary per pass.");
            WriteReferenceFile = cfg.Bind("1 - General", "WriteReferenceFile", false,
                "Write BepInEx/config/Server_CreatureRespawn.reference.txt after each pass: every placed location type with its creature spawners (inside/outside counts), using the exact names these settings expect. Off by default so the mod creates no extra files.");

            // No AcceptableValueRange is attached here, so the 0.1 to 8760 range in the
            // description is applied by ClampHours inside CooldownTicks, not by the config system.
            CooldownHours = cfg.Bind("2 - Creatures", "CooldownHours", 24f,
                "Real-world hours a spawner must stay empty (its creature dead) before it is reset. 24 = 1 day. Time counts while the server is running with nobody online and also while it is offline. Allowed range: from 0.1 to 8760 (use a dot for decimals).");
            SkipBosses = cfg.Bind("2 - Creatures", "SkipBosses", true,
                "Never reset spawners whose creature is flagged as a boss in the game data.");
            BlockInPlayerBase = cfg.Bind("2 - Creatures", "BlockInPlayerBase", true,
                "Don't reset a spawner while it is inside a player base area (workbench, fire, bed and other pieces that stop monster spawns). It resets once the area is gone and the cooldown has passed.");
            RepairStuckSpawners = cfg.Bind("2 - Creatures", "RepairStuckSpawners", true,
                "Detect one-shot spawners that never spawn even though a player stood within their trigger range for 2 passes in a row while their spawn rules allowed it, and replace them with a fresh copy once nobody is near.");
            ExcludedCreatures = cfg.Bind("2 - Creatures", "ExcludedCreatures", "Skeleton_Hildir, Fenring_Cultist_Hildir, GoblinBrute_Hildir, GoblinShaman_Hildir",
                "Comma-separated creature prefab names (or spawner prefab names) that never respawn. Defaults are Hildir's quest bosses, which drop her chests.");
            LocationCooldowns = cfg.Bind("2 - Creatures", "LocationCooldowns", "",
                "Per-location cooldown overrides in hours, e.g. \"TrollCave02=48, Crypt3=120\". Locations not listed use CooldownHours.");

            // Runs last so the derived sets and table match the values just loaded.
            Parse();
        }

        /// <summary>
        /// Must be called again whenever ExcludedLocations, ExcludedCreatures or LocationCooldowns
        /// change; nothing else refreshes the derived collections.
        /// </summary>
        public void Parse()
        {
            ExcludedLocationSet = ParseSet(ExcludedLocations.Value);
            // Added after parsing, so removing StartTemple from the entry has no effect.
            ExcludedLocationSet.Add("StartTemple");
            ExcludedCreatureSet = ParseSet(ExcludedCreatures.Value);
            _locCooldowns = ParseCooldowns(LocationCooldowns.Value, "Creatures.LocationCooldowns");
        }

        /// <summary>
        /// Example: with "TrollCave02=48", TrollCave02 gives 48 h × 36,000,000,000 ticks/h =
        /// 1,728,000,000,000 ticks. Unlisted locations use CooldownHours, whose default of 24 gives
        /// 864,000,000,000. A global value of 0.05 is raised to 0.1, giving 3,600,000,000.
        /// </summary>
        public long CooldownTicks(string location)
        {
            float hours;
            float value = _locCooldowns.TryGetValue(location, out hours) ? hours : CooldownHours.Value;
            return HoursToTicks(ClampHours(value));
        }

        private static float ClampHours(float hours)
        {
            return Math.Max(0.1f, Math.Min(8760f, hours));
        }

        /// <summary>
        /// The cast truncates toward zero, and the Max keeps a negative input from producing
        /// negative ticks.
        /// </summary>
        private static long HoursToTicks(float hours)
        {
            return (long)(Math.Max(0.0, hours) * TimeSpan.TicksPerHour);
        }

        /// <summary>
        /// A null value is treated as empty. Comma, semicolon and newline all separate items, and
        /// each item is trimmed, so "a, ;b\n" yields "a" and "b".
        /// </summary>
        private static IEnumerable<string> Split(string value)
        {
            return (value ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>
        /// Duplicates differing only in case collapse into one member.
        /// </summary>
        private static HashSet<string> ParseSet(string value)
        {
            return new HashSet<string>(Split(value), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each item is split at its first '=' or ':', so "Crypt3: 120" is read the same as
        /// "Crypt3=120". Malformed items are logged as warnings and skipped, never thrown, so one
        /// bad pair leaves the others in effect.
        /// </summary>
        private static Dictionary<string, float> ParseCooldowns(string value, string entryName)
        {
            var result = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in Split(value))
            {
                int sep = entry.IndexOfAny(new[] { '=', ':' });
                // Rejects items with no name before the separator (sep 0, as in "=48"), no
                // separator at all (sep -1), or nothing after it. Items are already trimmed by
                // Split, so "Crypt3 =" also lands here.
                if (sep <= 0 || sep == entry.Length - 1)
                {
                    Plugin.Log.LogWarning(entryName + ": ignoring \"" + entry + "\", expected Name=Hours.");
                    continue;
                }
                string name = entry.Substring(0, sep).Trim();
                float hours;
                // Invariant culture means a dot is the only decimal mark. Zero, negative and
                // non-numeric hours are all rejected.
                if (!float.TryParse(entry.Substring(sep + 1).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hours) || hours <= 0f)
                {
                    Plugin.Log.LogWarning(entryName + ": ignoring \"" + entry + "\", hours must be a positive number (use . for decimals).");
                    continue;
                }
                // A later duplicate name, compared case-insensitively, overwrites the earlier one.
                result[name] = hours;
            }
            return result;
        }
    }
}
