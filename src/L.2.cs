/*
 * Decides whether the tracker's own labels are Arabic. A forced Arabic or English setting wins.
 * Otherwise it looks once for a loaded plugin with id "arabic.megabonk" and reads its static
 * ArabicOn property by reflection, caching the answer for the current frame. T returns whichever
 * of its two strings matches.
 */
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace QuestTracker;

// Language of the tracker's own labels. Auto follows the game's Megabonk Arabic mod when present.
static class L
{
    static bool _arabic, _looked;
    static PropertyInfo _arabicMode;
    static bool _alwaysArabic;           // Arabic mod installed without the Arabic/English toggle
    static int _checkedFrame = -1;

    public static bool Arabic
    {
        get
        {
            string mode = Plugin.Cfg.Language.Value;
            if (mode == "Arabic") return true;
            if (mode == "English") return false;
            // Auto results are reused within one frame, so many T calls per frame cost a single
            // reflection read.
            if (Time.frameCount == _checkedFrame) return _arabic;
            _checkedFrame = Time.frameCount;
            try
            {
                if (!_looked)
                {
                    _looked = true;
                    if (IL2CPPChainloader.Instance.Plugins.TryGetValue("arabic.megabonk", out var info))
                    {
                        var t = info.Instance?.GetType().Assembly.GetType("MegabonkArabic.Plugin");
                        _arabicMode = t?.GetProperty("ArabicOn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        // If the plugin is present but its type or property can't be found, Arabic
                        // stays on permanently.
                        _alwaysArabic = _arabicMode == null;
                    }
                }
                // Any exception makes the answer English. Since _looked is already set, the lookup
                // is never retried.
                _arabic = _alwaysArabic || (_arabicMode != null && (bool)_arabicMode.GetValue(null));
            }
            catch { _arabic = false; }
            return _arabic;
        }
    }

    public static string T(string english, string arabic) => Arabic ? arabic : english;
}
