// Stand-in for the Unity engine: Component and Behaviour.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Pending;
        internal GameObject m_GameObject;

        protected Component()
        {
            m_GameObject = s_Pending;
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Adds the components this one cannot work without.
        internal virtual void OnAttached() { }

        /// <summary>
        /// Returns the first component of this type on the copy, so with two of the same type it
        /// can return the wrong one, unlike Unity, which returns the copy of this very component.
        /// </summary>
        internal override Object CloneObject() => ((GameObject)gameObject.CloneObject()).GetComponent(GetType());

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted.");
                return;
            }
            if (this is MonoBehaviour b) b.DestroyBehaviour();
            else m_Destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour b && !m_Destroyed) b.OnEnabledChanged(value);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy;
    }
}
