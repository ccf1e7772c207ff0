/*
 * BepInEx IL2CPP entry point that wires up the tracker. Load sets Logger and Cfg first, since
 * other classes read them through Plugin, then loads saved pins and adds the behaviour that runs
 * the tracker each frame. An update check runs only when enabled in settings.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;


namespace QuestTracker
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid    = "questtracker.megabonk";
        public const string Name    = "Quest Tracker";
        public const string Version = "1.2.0";

        internal static ManualLogSource Logger;
        internal static Settings Cfg;
        internal static UpdateChecker Updates;

        public override void Load()
        {
            Logger = Log;
            Cfg    = new Settings(Config);
            Tracker.LoadPins();

            AddComponent<TrackerBehaviour>();



            // Update check: the notice must be visible in-game, not only in the log.
            if (Cfg.CheckForUpdates.Value)
            {
                // Given callbacks for the current language and right-to-left shaping so its
                // in-game notice matches the chosen language.
                Updates = new UpdateChecker(Name, 192, Version, 0, () => L.Arabic, s => Rtl.Visual(s, GUI.skin.label, 0f));
                Updates.Start(msg => Log.LogInfo(msg));
            }

            Log.LogInfo($"{Name} {Version} loaded. Hover a quest and press {Cfg.PinKey.Value} to track it, or press {Cfg.PickerKey.Value} to open the quest list.");
        }
    }
}
