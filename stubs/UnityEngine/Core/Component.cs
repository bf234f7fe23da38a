// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        // Lifecycle state kept by the player loop (not copied by Instantiate).
        internal bool m_Awoken;
        internal bool m_Live; // OnEnable sent and OnDisable not yet
        internal bool m_Started;

        /// <summary>
        /// Neither gameObject nor transform checks m_Destroyed, and neither do the GetComponent
        /// calls that go through them, so after DestroyNow they still reach the old GameObject;
        /// Unity throws MissingReferenceException when a destroyed component is used this way.
        /// </summary>
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.m_Transform;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform)
            {
                Debug.LogWarning("Can't destroy Transform component of '" + name + "'. Destroy the GameObject instead.");
                return;
            }
            PlayerLoop.Sleep(this);
            PlayerLoop.SendDestroy(this);
            m_GameObject.m_Components.Remove(this);
            m_Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool m_IsEnabled = true;

        public bool enabled
        {
            get => m_IsEnabled;
            set
            {
                if (m_IsEnabled == value) return;
                m_IsEnabled = value;
                PlayerLoop.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_IsEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now; the player loop resumes it later.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            PlayerLoop.s_Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.m_Done = true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs T's parameterless constructor, non-public ones included; Unity's
        /// CreateInstance also sends Awake and OnEnable to the new object, which this method does
        /// not.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
