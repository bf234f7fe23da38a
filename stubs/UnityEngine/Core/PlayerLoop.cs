// Stand-in for the Unity engine: the player loop. Not a Unity API: the stand-in player and the tests
// call PlayerLoop.RunFrame to run one frame. Messages (Awake, Update, ...) are found by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        /// <summary>Runs at the start of each frame, before Start and Update (input devices begin their frame here).</summary>
        public static event Action BeforeUpdate;
        /// <summary>Runs at the very end of each frame, after deferred destruction.</summary>
        public static event Action AfterFrame;
        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested;

        internal static readonly HashSet<GameObject> s_Objects = new HashSet<GameObject>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Component> s_Behaviours = new List<Component>();
        static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();

        sealed class Messages
        {
            /// <summary>
            /// Only these eight messages are looked up, so methods such as FixedUpdate or OnGUI are
            /// never called in this stub, unlike Unity, which calls them every fixed step or GUI
            /// event.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
            public bool Any;
        }

        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();

        static Messages MessagesOf(Type type)
        {
            if (s_Messages.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"), OnApplicationQuit = Find(type, "OnApplicationQuit"),
            };
            m.Any = m.Awake != null || m.OnEnable != null || m.Start != null || m.Update != null || m.LateUpdate != null
                || m.OnDisable != null || m.OnDestroy != null || m.OnApplicationQuit != null;
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            m.Order = order?.order ?? 0;
            s_Messages[type] = m;
            return m;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                // A message that returns anything but void is skipped, so an IEnumerator Start
                // never runs in this stub, unlike Unity, which starts it as a coroutine.
                if (mi != null && mi.ReturnType == typeof(void)) return mi;
            }
            return null;
        }

        static void Send(Component c, MethodInfo mi)
        {
            if (mi == null) return;
            try { mi.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static bool IsEnabled(Component c) => !(c is Behaviour b) || b.enabled;

        /// <summary>A new component: listed for the loop, and woken if its GameObject is active.</summary>
        internal static void Added(Component c)
        {
            Messages m = MessagesOf(c.GetType());
            if (m.Any)
            {
                int i = s_Behaviours.Count;
                while (i > 0 && MessagesOf(s_Behaviours[i - 1].GetType()).Order > m.Order) i--;
                s_Behaviours.Insert(i, c);
            }
            if (c.m_GameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Send(c, MessagesOf(c.GetType()).Awake);
            }
            if (!c.m_Live && !c.m_Destroyed && IsEnabled(c) && c.m_GameObject.activeInHierarchy)
            {
                c.m_Live = true;
                Send(c, MessagesOf(c.GetType()).OnEnable);
            }
        }

        /// <summary>OnDisable if OnEnable was sent.</summary>
        internal static void Sleep(Component c)
        {
            if (!c.m_Live) return;
            c.m_Live = false;
            Send(c, MessagesOf(c.GetType()).OnDisable);
        }

        internal static void SendDestroy(Component c)
        {
            StopCoroutines(c);
            if (c.m_Awoken) Send(c, MessagesOf(c.GetType()).OnDestroy);
        }

        static void StopCoroutines(Component owner)
        {
            foreach (Coroutine co in s_Coroutines)
                if (ReferenceEquals(co.m_Owner, owner)) co.m_Done = true;
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.m_Awoken) return;
            if (b.enabled) Wake(b);
            else Sleep(b);
        }

        /// <summary>The GameObject's activeInHierarchy changed: wake or put to sleep it and its active children.</summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (active)
                {
                    if (!go.activeInHierarchy) return;
                    Wake(c);
                }
                else
                {
                    Sleep(c);
                    StopCoroutines(c);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) ActivationChanged(child.m_GameObject, active);
        }

        internal static void QueueDestroy(Object obj, float time) => s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, time));

        /// <summary>
        /// One frame: BeforeUpdate, Start for new behaviours, Update (by [DefaultExecutionOrder]), coroutines,
        /// LateUpdate, end-of-frame coroutines, deferred Destroy, AfterFrame.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            BeforeUpdate?.Invoke();
            bool started = true;
            while (started)
            {
                started = false;
                foreach (Component c in s_Behaviours.ToArray())
                    if (c.m_Live && !c.m_Started && !c.m_Destroyed)
                    {
                        c.m_Started = started = true;
                        Send(c, MessagesOf(c.GetType()).Start);
                    }
            }
            foreach (Component c in s_Behaviours.ToArray())
                if (c.m_Live && c.m_Started && !c.m_Destroyed) Send(c, MessagesOf(c.GetType()).Update);
            foreach (Coroutine co in s_Coroutines.ToArray())
                if (!co.m_Done && co.m_Frame != Time.frameCount && co.Ready) co.Step();
            foreach (Component c in s_Behaviours.ToArray())
                if (c.m_Live && c.m_Started && !c.m_Destroyed) Send(c, MessagesOf(c.GetType()).LateUpdate);
            foreach (Coroutine co in s_Coroutines.ToArray())
                if (!co.m_Done && co.m_Wait is WaitForEndOfFrame) co.Step();
            s_Coroutines.RemoveAll(co => co.m_Done);
            for (bool any = true; any;)
            {
                any = false;
                foreach (KeyValuePair<Object, float> p in s_PendingDestroy.ToArray())
                    if (p.Value <= Time.time)
                    {
                        s_PendingDestroy.Remove(p);
                        if (p.Key) p.Key.DestroyNow();
                        any = true;
                    }
            }
            s_Behaviours.RemoveAll(c => c.m_Destroyed);
            AfterFrame?.Invoke();
        }

        /// <summary>Application.Quit: OnApplicationQuit to every behaviour, then PlayerPrefs are saved.</summary>
        internal static void Quit()
        {
            QuitRequested = true;
            foreach (Component c in s_Behaviours.ToArray())
                if (!c.m_Destroyed && c.m_Awoken) Send(c, MessagesOf(c.GetType()).OnApplicationQuit);
            PlayerPrefs.Save();
        }

        /// <summary>Destroys every object and clears the stand-in's static state, as a fresh start of the program.</summary>
        public static void Reset()
        {
            foreach (GameObject go in new List<GameObject>(s_Objects))
                if (go.m_Transform.m_Parent == null) go.DestroyNow();
            s_Objects.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_PendingDestroy.Clear();
            QuitRequested = false;
            Time.Reset();
            PlayerPrefs.Reset();
            GUIUtility.systemCopyBuffer = "";
        }
    }
}
