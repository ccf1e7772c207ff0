// Stand-in for Unity's UI event system (UnityEngine.EventSystems, UnityEngine.UI): the host
// registers UI objects with their screen rect, and RaycastAll finds those under a pointer,
// the one registered last (drawn on top) first.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static EventSystem _current;
        private readonly List<(GameObject Target, Rect Rect)> _targets = new();

        /// <summary>Like Unity's, a disabled event system is not current.</summary>
        public static EventSystem current
        {
            get => _current != null && _current.enabled ? _current : null;
            set => _current = value;
        }

        /// <summary>The host's part: a UI object and where it is, in pixels up from the bottom left.</summary>
        public void Register(GameObject target, Rect screenRect) => _targets.Add((target, screenRect));

        public void RaycastAll(PointerEventData pointer, List<RaycastResult> results)
        {
            results.Clear();
            for (var i = _targets.Count - 1; i >= 0; i--)
                if (_targets[i].Target != null && _targets[i].Rect.Contains(pointer.position))
                    results.Add(new RaycastResult { gameObject = _targets[i].Target });
        }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        /// <summary>Pixels up from the bottom left of the screen.</summary>
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>The base of the game's clickable UI widgets.</summary>
    public class Selectable : MonoBehaviour
    {
    }
}
