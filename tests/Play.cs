/*
 * Builds a fresh game for each test in one temporary folder, runs script lines against it, and
 * returns whatever they print. The static constructor wipes the folder and loads the plug-in once,
 * keeping its log in LoadOutput. Each instance resets the cycle key, language and the static
 * Improvised state before making a new Game. Console output, settings and that static state are
 * shared, so tests run one at a time.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using I2.Loc;
using ImprovisedAmmo.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImprovisedAmmo.Tests
{
    /// <summary>A fresh world of the stand-in game for each test; the plug-in loads once a run,
    /// after the other plug-in's stand-in.</summary>
    public sealed class Play
    {
        /// <summary>
        /// The process id keeps separate runs from sharing a folder.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "improvised-ammo-tests-" + Environment.ProcessId);
        public static readonly string LoadOutput;
        public readonly Game Game;
        public readonly string Output;

        static Play()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            LoadOutput = Capture(() => new Game(Folder, true).Load());
        }

        public Play(params string[] lines)
        {
            // A key left down by an earlier test is released and a frame passes before the new
            // game starts.
            Keyboard.current[Plugin.CycleKey.Value].Release();
            Time.Frame(Game.FrameTime);
            LocalizationManager.CurrentLanguage = "English";
            Game = new Game(Folder);
            // Improvised outlives a Game, so this clear is what lets a later Play show that state
            // came back from a save.
            Improvised.ClearAll();
            Output = Run(lines);
        }

        public string Run(params string[] lines) => Capture(() => { foreach (var l in lines) Game.Run(l); });

        public int InBag(string item) => Game.Ui.PlayerBackpackGrid.ItemCount(Row(item).Id);

        public static AmmoDef Row(string item) => Improvised.Table.Ammo.Find(a => a.Item == item);

        /// <summary>
        /// Console.Out is put back even when act throws.
        /// </summary>
        public static string Capture(Action act)
        {
            var old = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { act(); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }

        /// <summary>Sets a setting until the returned value is disposed.</summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            var old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }
    }
}
