// Stand-in for the Unity engine: GameObject, the holder of components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool m_Active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            EngineHost.Register(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted, unlike Unity, which throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && !m_Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (was != activeInHierarchy) OnHierarchyActiveChanged(!was);
        }

        internal void OnHierarchyActiveChanged(bool becameActive)
        {
            var behaviours = new List<MonoBehaviour>();
            CollectBehaviours(behaviours);
            foreach (var b in behaviours)
            {
                if (!becameActive) b.OnHierarchyDeactivated();
                else if (b.gameObject.activeInHierarchy) b.OnHierarchyActivated(true);
            }
        }

        private void CollectBehaviours(List<MonoBehaviour> into)
        {
            foreach (var c in components.ToArray())
            {
                if (c is MonoBehaviour b && !b.m_Destroyed) into.Add(b);
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.CollectBehaviours(into);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            Component component;
            Component.s_Pending = this;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            finally
            {
                Component.s_Pending = null;
            }
            component.m_GameObject = this;
            components.Add(component);
            component.OnAttached();
            if (component is MonoBehaviour behaviour) behaviour.OnAdded();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        internal override Object CloneObject()
        {
            var copy = new GameObject(name + "(Clone)");
            copy.tag = tag;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            // The copy shares the original's parent, whereas a copy from Unity's Instantiate has
            // no parent unless one is given.
            copy.transform.SetParent(transform.parent, false);
            foreach (var c in components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                // Each component is added fresh, so no field values are copied, unlike Unity's
                // Instantiate, which copies serialized fields.
                copy.AddComponent(c.GetType());
            }
            foreach (var child in transform.children.ToArray())
            {
                var childCopy = (GameObject)child.gameObject.CloneObject();
                childCopy.name = child.gameObject.name;
                childCopy.transform.SetParent(copy.transform, false);
            }
            copy.SetActive(m_Active);
            return copy;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            for (int i = components.Count - 1; i >= 0; i--)
            {
                var c = components[i];
                if (c is Transform) continue;
                if (c is MonoBehaviour b) b.DestroyBehaviour();
                else c.m_Destroyed = true;
            }
            transform.SetParent(null, false);
            transform.m_Destroyed = true;
            m_Destroyed = true;
            EngineHost.Unregister(this);
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
