/*
 * Sets up and tears down one separate game start for a test. Each Game makes a new temporary
 * folder and makes it the current directory. If config text is given, it writes the plugin's
 * config file there. It then redirects standard output, subscribes to the loader's log, creates a
 * Host and plays a screen-size line. Tests drive it through Play, PlayLevel (the fixed Level lines
 * followed by their own steps) and Start, which replaces the Host while the folder stays. Dispose
 * undoes the setup, and Check holds the tolerance asserts the tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("RepoMapFix.Tests.ModsLast", "RepoMapFix.Tests")]

namespace RepoMapFix.Tests
{
    /// <summary>Runs the collection that loads the other mods last: a loaded assembly stays for the whole run.</summary>
    public sealed class ModsLast : ITestCollectionOrderer
    {
        /// <summary>
        /// OrderBy is stable, so every other collection keeps its given order under key 0, and the
        /// one named Mods, with key 1, comes after them all.
        /// </summary>
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
            => testCollections.OrderBy(c => c.DisplayName == "Mods" ? 1 : 0);
    }

    /// <summary>
    /// One start of the game in a fresh game folder (the current directory): the example's host starts the plugin
    /// and plays scenario lines; the loader's log and standard output are recorded.
    /// </summary>
    internal sealed class Game : IDisposable, ILogListener
    {
        internal static readonly string[] Level =
        {
            "layer 0", "layer 1",
            "module Lobby 0 0 0 found", "module Cellar 20 5 10 hidden",
            "player 2 0 1 90 Lobby",
            "teammate Alice 6 0 -4 FF4080", "teammate Bob -5 0 3 40C0FF down",
            "extraction 4 0 4 Idle Lobby", "extraction -4 0 -2 Active Lobby", "extraction 22 5 12 Complete Cellar",
            "wall DoorwayWood 8 0 0 90", "wall Window 0 0 8 0", "wall Wall -8 0 0 90",
        };

        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _out = new StringWriter();
        private readonly bool _mods;

        internal Game(bool mods = false, string configText = null)
        {
            _mods = mods;
            // A new GUID for each Game gives each start its own folder, so no config or file
            // carries over between tests.
            Folder = Path.Combine(Path.GetTempPath(), "repomapfix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            if (configText != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigPath, configText);
            }

            // Output and the log listener are hooked before Start, so whatever is written while
            // the plugin starts is recorded too.
            Console.SetOut(_out);
            BepInEx.Logging.Logger.Listeners.Add(this);
            Start();
        }

        internal string Folder { get; }

        internal Host Host { get; private set; }

        internal List<string> Log { get; } = new List<string>();

        internal string Output => _out.ToString();

        internal static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

        public LogLevel LogLevelFilter => LogLevel.All;

        /// <summary>Starts the game (again) in the same folder, as the loader does at launch.</summary>
        internal void Start()
        {
            // The old Host is disposed before the new one is made; the folder, and any config
            // written in it, stay for the new start.
            Host?.Dispose();
            Host = new Host(_mods);
            Host.Play("screen 1920 1080");
        }

        internal void Play(params string[] lines) => Host.Play(lines);

        internal void PlayLevel(params string[] steps) => Host.Play(Level.Concat(steps).ToArray());

        internal ConfigEntryBase Entry(string section, string key)
            => Host.Plugin.Config.First(e => e.Key.Section == section && e.Key.Key == key).Value;

        /// <summary>The live components of that type on GameObjects of that name, inactive ones too.</summary>
        internal static T[] Named<T>(string name) where T : Component
            => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(c => c.name == name).ToArray();

        /// <summary>The line of the printed screen that holds the text.</summary>
        internal string ScreenLine(string text) => Host.Screenshot().Split('\n').First(l => l.Contains(text));

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Level + ": " + eventArgs.Data);

        /// <summary>
        /// Teardown reverses the setup: the Host goes first, then the listener and output. The
        /// folder is deleted only once it is no longer the current directory.
        /// </summary>
        public void Dispose()
        {
            Host.Dispose();
            BepInEx.Logging.Logger.Listeners.Remove(this);
            Console.SetOut(_previousOut);
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(Folder, true);
        }
    }

    internal static class Check
    {
        internal static void Near(Vector3 expected, Vector3 actual)
        {
            // A squared distance under 1e-6 means the two vectors lie within 0.001 of each other.
            Assert.True((expected - actual).sqrMagnitude < 1e-6f, $"expected {expected}, was {actual}");
        }

        internal static void Near(Color expected, Color actual)
        {
            // Exact equality passes at once. Otherwise the summed absolute differences of the four
            // channels must stay under 0.001; for example, red off by 0.0004 and alpha off by
            // 0.0004 sum to 0.0008 and pass.
            Assert.True(expected == actual || Math.Abs(expected.r - actual.r) + Math.Abs(expected.g - actual.g) + Math.Abs(expected.b - actual.b) + Math.Abs(expected.a - actual.a) < 1e-3f, $"expected {expected}, was {actual}");
        }
    }
}
