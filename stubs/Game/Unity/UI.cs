// Stand-in for Unity's UI: Text and Button (whose onClick listeners a click invokes), CanvasGroup.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public string text = "";
        public TextAnchor alignment;
        public int fontSize = 14;
        public Font font;
    }

    public class Button : MonoBehaviour
    {
        public sealed class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action call) => listeners.Add(call);
            /// <summary>
            /// Clears every listener, since these are plain Actions; Unity's RemoveAllListeners
            /// leaves the persistent, serialized listeners in place, and this stub has none.
            /// </summary>
            public void RemoveAllListeners() => listeners.Clear();

            public void Invoke()
            {
                foreach (var call in listeners.ToArray()) call();
            }
        }

        public bool interactable = true;
        [NonSerialized] public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}
