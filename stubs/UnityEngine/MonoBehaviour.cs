// Stand-in for the Unity engine: MonoBehaviour and its messages, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private bool m_Awoken;
        private bool m_EnabledCalled;
        internal bool m_Started;
        internal Messages messages;

        internal void OnAdded()
        {
            messages = Messages.For(GetType());
            EngineHost.Register(this);
            if (gameObject.activeInHierarchy) OnHierarchyActivated(true);
        }

        // Awake once, the first time the object is active; then OnEnable if enabled.
        internal void OnHierarchyActivated(bool becameActive)
        {
            if (m_Destroyed) return;
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineHost.Call(this, messages.Awake);
                if (m_Destroyed) return;
            }
            if (becameActive && enabled && !m_EnabledCalled)
            {
                m_EnabledCalled = true;
                EngineHost.Call(this, messages.OnEnable);
            }
        }

        internal void OnHierarchyDeactivated()
        {
            EngineHost.StopCoroutines(this);
            if (m_EnabledCalled)
            {
                m_EnabledCalled = false;
                EngineHost.Call(this, messages.OnDisable);
            }
        }

        internal void OnEnabledChanged(bool value)
        {
            if (!gameObject.activeInHierarchy) return;
            if (value && !m_EnabledCalled)
            {
                m_EnabledCalled = true;
                EngineHost.Call(this, messages.OnEnable);
            }
            else if (!value && m_EnabledCalled)
            {
                m_EnabledCalled = false;
                EngineHost.Call(this, messages.OnDisable);
            }
        }

        internal void DestroyBehaviour()
        {
            if (m_Destroyed) return;
            EngineHost.StopCoroutines(this);
            EngineHost.CancelInvokes(this);
            if (m_EnabledCalled)
            {
                m_EnabledCalled = false;
                EngineHost.Call(this, messages.OnDisable);
            }
            if (m_Awoken) EngineHost.Call(this, messages.OnDestroy);
            m_Destroyed = true;
            EngineHost.Unregister(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }

        public void Invoke(string methodName, float time)
        {
            var method = Messages.Find(GetType(), methodName);
            if (method == null)
            {
                Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            EngineHost.AddInvoke(this, method, time);
        }

        // The message methods a behaviour type declares, found once per type.
        internal sealed class Messages
        {
            private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy,
                OnApplicationFocus, OnApplicationQuit;

            public static Messages For(Type type)
            {
                if (cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"),
                    OnEnable = Find(type, "OnEnable"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                    OnApplicationFocus = Find(type, "OnApplicationFocus", true),
                    OnApplicationQuit = Find(type, "OnApplicationQuit"),
                };
                cache[type] = m;
                return m;
            }

            // The message by name: without parameters, or with one bool for the focus message.
            public static MethodInfo Find(Type type, string name, bool takesFlag = false)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                        var ps = mi.GetParameters();
                        if (takesFlag ? ps.Length == 1 && ps[0].ParameterType == typeof(bool) : ps.Length == 0) return mi;
                    }
                }
                return null;
            }
        }
    }
}
