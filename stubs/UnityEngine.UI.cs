// Stand-in for the engine's UI, event, scene and text API that the game's scripts call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();
        // The calls a scene file holds (target, method, argument); Invoke makes them after the listeners.
        internal readonly List<(Object target, string method, object argument)> persistentCalls = new List<(Object, string, object)>();

        public void RemoveAllListeners() => listeners.Clear();

        protected void InvokePersistentCalls()
        {
            foreach (var (target, method, argument) in persistentCalls.ToArray())
                target.GetType().GetMethod(method).Invoke(target, argument == null ? null : new[] { argument });
        }

        // A copy for Instantiate: listeners on objects inside the copied hierarchy point at the copies.
        internal UnityEventBase CopyFor(Func<object, object> remap)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            // Listeners added with AddListener are kept in the copy and pointed at the copied
            // targets; Unity copies only persistent calls, so a clone there starts with none of
            // them.
            foreach (var d in listeners)
            {
                object target = remap(d.Target);
                copy.listeners.Add(ReferenceEquals(target, d.Target) ? d : Delegate.CreateDelegate(d.GetType(), target, d.Method));
            }
            foreach (var (target, method, argument) in persistentCalls)
                copy.persistentCalls.Add(((Object)remap(target), method, argument));
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
            InvokePersistentCalls();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0);
            InvokePersistentCalls();
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool isOnValue;

        public ToggleGroup group { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        // A new value fires onValueChanged; turning one on turns the others of its group off.
        public bool isOn
        {
            get => isOnValue;
            set
            {
                if (isOnValue == value) return;
                isOnValue = value;
                if (value && group != null)
                {
                    // Every toggle in the group that is not destroyed is switched off here,
                    // including inactive ones; in Unity only the toggles registered with the group
                    // while enabled are.
                    foreach (var other in Engine.behaviours.OfType<Toggle>().ToArray())
                        if (!ReferenceEquals(other, this) && Object.Alive(other) && ReferenceEquals(other.group, group))
                            other.isOn = false;
                }
                onValueChanged.Invoke(value);
            }
        }
    }

    public class ToggleGroup : Behaviour { }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Outline : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) => this.name = name;
        public string name { get; }
    }

    public static class SceneManager
    {
        // Takes effect at the end of the frame.
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
        public static Scene GetActiveScene() => new Scene(Engine.activeScene);
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
    }
}
