using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace QuestTracker.Example;

/// <summary>
/// Plays BepInEx and the engine: starts the plug-in as the chainloader does, then steps frames as
/// Unity does (Update, each input event through OnGUI, then a Repaint).
/// </summary>
public static class Host
{
    public const float FrameSeconds = 1f / 60f;

    private static TrackerBehaviour _behaviour;
    private static Vector2 _mouse;

    /// <summary>Lays out BepInEx under root, then creates the plug-in and calls Load.</summary>
    public static void Start(string root)
    {
        Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
        Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "plugins"));
        new Plugin().Load();
        _behaviour = BasePlugin.Components.OfType<TrackerBehaviour>().Last();
    }

    /// <summary>One frame with these input events.</summary>
    public static void Frame(params Event[] input)
    {
        Step(FrameSeconds);
        foreach (var e in input)
            Gui(e);
        Gui(new Event { type = EventType.Repaint });
    }

    /// <summary>Time passes in steps short enough for every tick, then one frame is drawn.</summary>
    public static void Wait(float seconds)
    {
        for (; seconds > 0f; seconds -= 0.1f)
            Step(Math.Min(0.1f, seconds));
        Frame();
    }

    public static void Key(KeyCode key) => Frame(new Event { type = EventType.KeyDown, keyCode = key });

    /// <summary>Typed characters come as key events with no key code, as Unity sends them.</summary>
    public static void Type(string text) =>
        Frame(text.Select(c => new Event { type = EventType.KeyDown, character = c }).ToArray());

    public static void Mouse(float x, float y)
    {
        _mouse = new Vector2(x, y);
        Frame();
    }

    public static void Click(float x, float y)
    {
        _mouse = new Vector2(x, y);
        Frame(new Event { type = EventType.MouseDown }, new Event { type = EventType.MouseUp });
    }

    public static void Drag(float x1, float y1, float x2, float y2)
    {
        _mouse = new Vector2(x1, y1);
        Frame(new Event { type = EventType.MouseDown });
        _mouse = new Vector2(x2, y2);
        Frame(new Event { type = EventType.MouseDrag, delta = new Vector2(x2 - x1, y2 - y1) });
        Frame(new Event { type = EventType.MouseUp });
    }

    public static void Scroll(float dy) => Frame(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, dy) });

    /// <summary>The texts the last repaint drew.</summary>
    public static IEnumerable<GUI.Drawing> Texts => GUI.Drawn.Where(d => !string.IsNullOrEmpty(d.Text));

    private static void Step(float seconds)
    {
        Time.frameCount++;
        Time.unscaledTime += seconds;
        Time.time += seconds * Time.timeScale;
        _behaviour.Update();
    }

    private static void Gui(Event e)
    {
        // Unity hands OnGUI an identity matrix and the mouse in screen pixels.
        GUI.matrix = Matrix4x4.identity;
        e.mousePosition = _mouse;
        Event.current = e;
        _behaviour.OnGUI();
    }
}
