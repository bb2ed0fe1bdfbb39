// Stand-in for Unity's UI (UnityEngine.UI), events (UnityEngine.Events), networking
// (UnityEngine.Networking) and TextMeshPro (TMPro): the components hold their state, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public struct ColorBlock
    {
        public Color normalColor;
    }

    public struct Navigation
    {
        public enum Mode { None }

        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors;
        public Graphic targetGraphic;
        public Navigation navigation;
    }

    /// <summary>
    /// A click here is only a call to onClick.Invoke; unlike Unity's Button, this stub handles no
    /// pointer or submit input of its own.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class GraphicRaycaster : MonoBehaviour { }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // Set by the host: true where this machine runs the server.
        public static bool active;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : Graphic
    {
        public string text;

        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
    }
}
