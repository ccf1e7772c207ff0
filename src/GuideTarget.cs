/*
 * Plain data holder pairing a tracked quest with a scene transform and display values.
 */
using UnityEngine;

namespace QuestTracker;

internal class GuideTarget
{
    public TrackedQuest Quest;
    public Transform Transform;
    public string Label;
    public Color Color;
    public float Height;
    public bool Find;
}
