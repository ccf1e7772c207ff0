using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using QuestTracker.Example;
using UnityEngine;
using Xunit;

// The plug-in keeps its state in statics, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MegabonkArabic
{
    /// <summary>The flag L looks up in the Arabic mod.</summary>
    public class Plugin
    {
        public static bool ArabicOn { get; set; }
    }
}

namespace QuestTracker.Tests
{
    /// <summary>A fresh game, in the menus, with the plug-in loaded on a new BepInEx folder.</summary>
    internal static class Game
    {
        private static readonly StringWriter Output = new();
        public static readonly TextWriter Log = TextWriter.Synchronized(Output);

        static Game()
        {
            IL2CPPChainloader.Instance.Plugins["arabic.megabonk"] = new PluginInfo { Instance = new MegabonkArabic.Plugin() };
            Console.SetOut(Log);
        }

        public static string Root { get; private set; }
        public static string ConfigPath => Path.Combine(Root, "BepInEx", "config", QuestTracker.Plugin.Guid + ".cfg");

        /// <summary>
        /// Starts the plug-in; config lines, when given, are in the file before it loads. The update
        /// check asks this machine, where nothing listens on port 9.
        /// </summary>
        public static void Start(string config = null, string updateApi = "http://127.0.0.1:9/")
        {
            Environment.SetEnvironmentVariable("QUESTTRACKER_UPDATE_API", updateApi);
            if (QuestTracker.Plugin.Cfg != null)
            {
                if (Picker.Open) Picker.Toggle();
                if (Hud.LayoutMode) Hud.SetLayoutMode(false);
            }
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<UnityEngine.Object>()))
                UnityEngine.Object.Destroy(o);
            Tracker.ClearHovered();
            Application.OpenedUrls.Clear();
            MegabonkArabic.Plugin.ArabicOn = false;
            CharacterMenu.selectedCharacter = default;
            Time.timeScale = 1f;
            lock (Output) Output.GetStringBuilder().Clear();

            World.Build();
            Root = Path.Combine(Path.GetTempPath(), "qt-tests", Guid.NewGuid().ToString("N"));
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            Host.Start(Root);
            Host.Frame();
        }

        public static TrackedQuest Track(string id)
        {
            Tracker.TogglePin(World.Quests[id]);
            return Tracker.Pinned.Single(p => p.Id == id);
        }

        public static string LogText
        {
            get { lock (Output) return Output.ToString(); }
        }

        /// <summary>Waits, in real time, for the update check's thread to log.</summary>
        public static bool WaitForLog(string text)
        {
            for (var i = 0; i < 100 && !LogText.Contains(text); i++)
                Thread.Sleep(50);
            return LogText.Contains(text);
        }

        public static string Screen => string.Join("\n", Host.Texts.Select(d => d.Text));

        public static bool Shows(string text) => Host.Texts.Any(d => d.Text.Contains(text));

        public static bool Draws(string text) => Host.Texts.Any(d => d.Text == text);

        /// <summary>Where the last repaint drew a text; the one nearest to y when several match.</summary>
        public static Rect Find(string text, float nearY = 0f) =>
            Host.Texts.Where(d => d.Text == text).OrderBy(d => Math.Abs(d.Rect.y - nearY)).First().Rect;

        public static void ClickOn(string text, float nearY = 0f)
        {
            var r = Find(text, nearY);
            Host.Click(r.center.x, r.center.y);
        }
    }
}
