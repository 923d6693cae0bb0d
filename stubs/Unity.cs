// Stand-in for the Unity engine (UnityEngine and UnityEngine.UI): the members the plugin calls, with
// the engine behaviour those calls rely on. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Detaches the object from its parent and sends OnDestroy to its components.</summary>
        public static void Destroy(GameObject gameObject)
        {
            // Runs at once, unlike Unity, which defers destruction to the end of the frame. Here
            // the object only leaves its parent and its components get OnDestroy. Its children get
            // nothing, and it stays usable and can be destroyed again.
            gameObject.transform.SetParent(null, false);
            foreach (Component component in gameObject.components.ToArray()) Send(component, "OnDestroy");
        }

        /// <summary>Calls a message method such as Awake or OnDestroy, as the engine does, whatever its access.</summary>
        internal static void Send(Component component, string message)
        {
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>A RectTransform among the types becomes the transform; the others are added as components.</summary>
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Attach(Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type type in types) if (type != typeof(RectTransform)) AddComponent(type);
        }

        public string name;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only sets the flag, unlike Unity, which also sends OnEnable or OnDisable to the
        /// components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type));
            Send(component, "Awake");
            return component;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.Find(c => c is T) as T;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, since this stub keeps no positions.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>Finds a direct child by name.</summary>
        public Transform Find(string name) => children.Find(child => child.gameObject.name == name);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Color(float r, float g, float b, float a)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public enum TextAnchor { MiddleCenter = 4 }

    public sealed class Font : Object { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic { }

    public sealed class Text : Graphic
    {
        public string text;
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor, selectedColor;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors;
    }

    public sealed class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>A click as the engine delivers it: only an active, interactable button passes it on.</summary>
        public void OnPointerClick()
        {
            // Tests only activeSelf, unlike Unity, which also needs the object to be active in the
            // hierarchy and the component to be enabled, and which passes pointer event data.
            if (gameObject.activeSelf && interactable) onClick.Invoke();
        }

        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action listener) => listeners.Add(listener);
            public void RemoveAllListeners() => listeners.Clear();
            public void Invoke() { foreach (Action listener in listeners.ToArray()) listener(); }
        }
    }
}
