// Stand-in for the Unity engine's UI components (UnityEngine.UI) and UnityEvent (UnityEngine.Events).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>A list of listeners invoked in order.</summary>
    public class UnityEvent
    {
        private List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }

        /// <summary>A copy with the same listeners, for Instantiate.</summary>
        internal UnityEvent Copy()
        {
            var e = (UnityEvent)MemberwiseClone();
            e._listeners = new List<UnityAction>(_listeners);
            return e;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>A clickable button; the host clicks it by invoking onClick.</summary>
    public class Button : EventSystems.UIBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>A text label.</summary>
    public class Text : EventSystems.UIBehaviour
    {
        public string text { get; set; } = "";
    }

    /// <summary>Arranges its children; here only its presence counts.</summary>
    public abstract class LayoutGroup : EventSystems.UIBehaviour { }
}
