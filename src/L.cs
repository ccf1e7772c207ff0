using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace QuestTracker;

/// <summary>
/// The language this mod speaks.
///
/// Unless the Language setting picks one, it follows the flag of the main
/// Arabic mod.
/// </summary>
internal static class L
{
    private static bool _arabic;
    private static bool _looked;
    private static PropertyInfo _arabicMode;
    private static bool _alwaysArabic;
    private static int _checkedFrame = -1;

    /// <summary>
    /// Arabic or English as the Language setting says; otherwise whatever the
    /// Arabic mod has switched on.
    /// </summary>
    public static bool Arabic
    {
        get
        {
            // Only the exact values "Arabic" and "English" override; any other value follows the
            // Arabic mod.
            var chosen = Plugin.Cfg.Language.Value;
            if (chosen == "Arabic")  return true;
            if (chosen == "English") return false;

            // One check per frame: these windows ask several times while drawing.
            if (Time.frameCount == _checkedFrame) return _arabic;
            _checkedFrame = Time.frameCount;

            try
            {
                // The plugin lookup runs once; only the flag itself is read again on later frames.
                if (!_looked)
                {
                    _looked = true;
                    if (IL2CPPChainloader.Instance.Plugins.TryGetValue("arabic.megabonk", out PluginInfo info))
                    {
                        var pluginType = info.Instance?.GetType().Assembly.GetType("MegabonkArabic.Plugin");
                        _arabicMode = pluginType?.GetProperty("ArabicOn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                        // A version of the mod without the flag is taken as
                        // always on.
                        _alwaysArabic = _arabicMode == null;
                    }
                }
                // Without the Arabic mod, both stay unset and the result is English.
                _arabic = _alwaysArabic || _arabicMode != null && (bool)_arabicMode.GetValue(null);
            }
            catch
            {
                // A failed read means English for this frame only; the next frame reads the flag
                // again.
                _arabic = false;
            }
            return _arabic;
        }
    }

    /// <summary>The English text when Arabic is off, otherwise the Arabic.</summary>
    public static string T(string english, string arabic) => Arabic ? arabic : english;
}
