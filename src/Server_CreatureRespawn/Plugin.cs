/*
 * Hosts the scanner within the plugin's lifecycle. Awake builds the settings and the scanner and
 * starts a watcher on the config file. Each Update first reloads the config if the watcher flagged
 * an edit, then advances the scanner one step unless an error pause is running. A scanner
 * exception aborts the current pass and holds off further ticks for 60 seconds of real time.
 * Quitting or destroying the plugin shuts the scanner down, and destroying it also releases the
 * watcher.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Server_CreatureRespawn
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "Server_CreatureRespawn";
        public const string ModName = "Server_CreatureRespawn";
        public const string ModVersion = "1.0.0";

        internal static ManualLogSource Log;

        private Settings _settings;
        private Scanner _scanner;
        private System.IO.FileSystemWatcher _watcher;
        /// <summary>
        /// Set on the watcher's thread and read and cleared on the main thread in Update, hence
        /// volatile. Several file events in a row collapse into one reload.
        /// </summary>
        private volatile bool _configChanged;
        /// <summary>
        /// Real time in seconds since startup before which Update skips the scanner. It starts at
        /// zero, so the scanner runs from the first frame.
        /// </summary>
        private float _errorPauseUntil;

        private void Awake()
        {
            Log = Logger;
            _settings = new Settings(Config);
            _scanner = new Scanner(_settings);
            SetupConfigWatcher();
            Log.LogInfo(ModName + " " + ModVersion + " loaded. It only does work on the server.");
        }

        // A file watcher flags config edits so they can be reloaded without a restart.
        private void SetupConfigWatcher()
        {
            try
            {
                _watcher = new System.IO.FileSystemWatcher(Paths.ConfigPath, System.IO.Path.GetFileName(Config.ConfigFilePath));
                _watcher.Changed += (_, __) => _configChanged = true;
                _watcher.Created += (_, __) => _configChanged = true;
                _watcher.Renamed += (_, __) => _configChanged = true;
                _watcher.IncludeSubdirectories = false;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Config file watcher could not start, config changes need a restart: " + e.Message);
            }
        }

        private void Update()
        {
            if (_configChanged)
            {
                _configChanged = false;
                try
                {
                    Config.Reload();
                    Log.LogInfo("Config reloaded, it applies from the next scan cycle.");
                }
                catch (Exception e)
                {
                    Log.LogWarning("Config reload failed: " + e.Message);
                }
            }

            if (Time.realtimeSinceStartup < _errorPauseUntil)
                return;

            try
            {
                _scanner.Tick();
            }
            catch (Exception e)
            {
                Log.LogError("Scan error, pausing for 60 seconds: " + e);
                _errorPauseUntil = Time.realtimeSinceStartup + 60f;
                // The pass in progress is thrown away as well, so after the pause the next pass
                // starts with a fresh queue and freshly built indexes.
                _scanner.AbortCycle();
            }
        }

        private void OnApplicationQuit()
        {
            if (_scanner != null)
                _scanner.Shutdown();
        }

        private void OnDestroy()
        {
            if (_scanner != null)
                _scanner.Shutdown();
            if (_watcher != null)
                _watcher.Dispose();
        }
    }
}
