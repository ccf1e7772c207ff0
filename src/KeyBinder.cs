using BepInEx.Configuration;
using UnityEngine;

namespace QuestTracker;

/// <summary>
/// The window that rebinds the tracker's keys: click a key's button, then press the new key.
/// While it is open it receives every key press, so no shortcut fires during rebinding.
/// </summary>
internal static class KeyBinder
{
    private static ConfigEntry<KeyCode> _waiting;

    public static bool Open { get; private set; }

    private static (string Name, ConfigEntry<KeyCode> Key)[] Keys => new[]
    {
        (L.T("Track hovered quest", "تتبع المهمة تحت المؤشر"), Plugin.Cfg.PinKey),
        (L.T("Quest list", "قائمة المهام"), Plugin.Cfg.PickerKey),
        (L.T("Show / hide tracker", "إظهار / إخفاء المتتبع"), Plugin.Cfg.HudKey),
        (L.T("Move / resize tracker", "تحريك / تحجيم المتتبع"), Plugin.Cfg.LayoutKey),
        (L.T("Export quest list", "تصدير قائمة المهام"), Plugin.Cfg.DumpKey),
        (L.T("Show / hide guide", "إظهار / إخفاء الدليل"), Plugin.Cfg.GuideKey),
    };

    public static void HandleKey(Event e)
    {
        // Esc cancels a rebind first, and closes the window when no key is waiting.
        if (e.keyCode == KeyCode.Escape)
        {
            if (_waiting != null) _waiting = null;
            else Open = false;
        }
        else if (_waiting != null)
        {
            _waiting.Value = e.keyCode;
            Plugin.Cfg.Save();
            _waiting = null;
        }
        e.Use();
    }

    public static void Draw(float sw, float sh, Vector2 mouse)
    {
        var keys = Keys;
        var panel = new Rect(sw / 2f - 210f, sh / 2f - (60f + keys.Length * 34f) / 2f, 420f, 60f + keys.Length * 34f);
        Hud.Fill(panel, new Color(0.04f, 0.04f, 0.07f, 0.96f));
        Hud.Fill(new Rect(panel.x, panel.y, panel.width, 4f), Hud.GoldColor);
        Hud.Label(new Rect(panel.x + 16f, panel.y + 12f, panel.width - 32f, 28f), L.T("Keys  ·  [Esc] close", "المفاتيح  ·  [Esc] إغلاق"), Hud.Header, Hud.GoldColor);

        for (var i = 0; i < keys.Length; i++)
        {
            var y = panel.y + 50f + i * 34f;
            Hud.Label(new Rect(panel.x + 16f, y, 240f, 28f), keys[i].Name, Hud.RowTitle, Color.white);
            var text = keys[i].Key == _waiting ? L.T("Press a key...", "اضغط مفتاحا...") : keys[i].Key.Value.ToString();
            if (Hud.Btn(new Rect(panel.xMax - 156f, y, 140f, 28f), text, Hud.Button))
                _waiting = keys[i].Key;
        }
    }
}
