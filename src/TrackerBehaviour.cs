using System;
using UnityEngine;

namespace QuestTracker;

/// <summary>
/// The runtime half of the tracker: it polls the game a few times a second
/// and draws the overlay.
/// </summary>
public class TrackerBehaviour : MonoBehaviour
{
    private float _nextTick;

    // IL2CPP types need the (IntPtr) constructor.
    public TrackerBehaviour(IntPtr ptr) : base(ptr)
    {
    }

    public void Update()
    {
        // Unscaled time keeps the five-times-a-second poll running even when the game slows or
        // pauses time through Time.timeScale.
        if (Time.unscaledTime < _nextTick)
            return;

        _nextTick = Time.unscaledTime + 0.2f;
        Tracker.Tick();
        Guide.Tick();
    }

    /// <summary>
    /// Draws the overlay, then the update window, which is only active
    /// outside a run.
    /// </summary>
    public void OnGUI()
    {
        Hud.Draw();

        try
        {
            Plugin.Updates?.OnGUI(!Tracker.InRun);
        }
        catch
        {
        }
    }
}
