// Stand-in for the Unity engine (UnityEngine, TMPro): plain objects and components, no engine behind them.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                SendMessage(component, "OnDestroy");
            }
        }

        // Calls a message method such as Awake or OnDestroy, whatever its access, as the engine does.
        internal static void SendMessage(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name = "") => this.name = name;

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType)!;
            component.gameObject = this;
            components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
    }

    public class MonoBehaviour : Component
    {
    }

    public enum KeyCode
    {
        None, Return, Escape, Space, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        // The keyboard of the current frame, set by the host: the keys held, and those that went down on it.
        public static readonly HashSet<KeyCode> HeldKeys = new();
        public static readonly HashSet<KeyCode> DownKeys = new();

        public static bool GetKey(KeyCode key) => HeldKeys.Contains(key);

        public static bool GetKeyDown(KeyCode key) => DownKeys.Contains(key);
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text = "";
        public float fontSizeMin;
        public float fontSizeMax;
    }
}
