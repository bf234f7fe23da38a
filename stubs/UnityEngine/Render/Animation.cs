// Stand-in for the Unity engine: legacy Animation with its AnimationStates, AnimationClip and
// Animator. No curves are sampled (bones do not move), but the states keep Unity's bookkeeping:
// which clips play, their time advancing with the scaled game time while the component is
// enabled, wrap modes (a Once clip stops at its end), cross-fades and queued clips.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }

    public class AnimationClip : Object
    {
        public AnimationClip() { }

        /// <summary>Length in seconds of the clip's curves; the stand-in holds no curves.</summary>
        public float length => 0f;
        public WrapMode wrapMode { get; set; }
    }

    public sealed class AnimationState
    {
        internal Animation owner;
        internal float stopAt = -1f; // game time at which a cross-faded-out state stops

        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip != null ? clip.length : 0f;

        public float normalizedTime
        {
            get => length > 0f ? time / length : 0f;
            set => time = value * length;
        }

        internal AnimationState CopyFor(Animation a)
        {
            var s = (AnimationState)MemberwiseClone();
            s.owner = a;
            return s;
        }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> _states = new List<AnimationState>();
        List<(string name, float fade)> _queue = new List<(string, float)>();
        float _lastTime = -1f;

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public bool animatePhysics { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public WrapMode wrapMode { get; set; }

        /// <summary>The states, advanced to the current game time. A copy made by Instantiate gets its own states.</summary>
        List<AnimationState> States
        {
            get
            {
                if (_states.Count > 0 && _states[0].owner != this)
                {
                    _states = _states.ConvertAll(s => s.CopyFor(this));
                    _queue = new List<(string, float)>(_queue);
                }
                Advance();
                return _states;
            }
        }

        void Advance()
        {
            float now = Time.time;
            float dt = _lastTime < 0f ? 0f : now - _lastTime;
            _lastTime = now;
            if (dt <= 0f || !isActiveAndEnabled) return;
            foreach (var s in _states)
            {
                if (!s.enabled) continue;
                if (s.stopAt >= 0f && now >= s.stopAt) { StopState(s); continue; }
                s.time += dt * s.speed;
                WrapMode mode = s.wrapMode == WrapMode.Default ? wrapMode : s.wrapMode;
                bool once = mode == WrapMode.Default || mode == WrapMode.Once;
                if (once && (s.speed >= 0f ? s.time >= s.length : s.time <= 0f)) StopState(s);
            }
            if (_queue.Count > 0 && !_states.Exists(s => s.enabled))
            {
                var (name, fade) = _queue[0];
                _queue.RemoveAt(0);
                CrossFade(name, fade);
            }
        }

        static void StopState(AnimationState s)
        {
            s.enabled = false;
            s.time = 0f;
            s.weight = 0f;
            s.stopAt = -1f;
        }

        AnimationState Find(string name) => States.Find(s => s.name == name);

        public AnimationState this[string name] => Find(name);

        public IEnumerator GetEnumerator() => new List<AnimationState>(States).GetEnumerator();

        public void AddClip(AnimationClip clip, string newName)
        {
            var states = States;
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { owner = this, clip = clip, name = newName, wrapMode = clip.wrapMode });
        }

        public AnimationClip GetClip(string name) => Find(name)?.clip;

        public bool isPlaying => States.Exists(s => s.enabled);

        public bool IsPlaying(string name)
        {
            var s = Find(name);
            return s != null && s.enabled;
        }

        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);

        /// <summary>Stops the others and plays the state at once; a state already playing is not rewound.</summary>
        public bool Play(string animation, PlayMode mode)
        {
            var target = Find(animation);
            if (target == null) return false;
            foreach (var s in _states)
                if (s != target) StopState(s);
            target.enabled = true;
            target.weight = 1f;
            target.stopAt = -1f;
            return true;
        }

        public void CrossFade(string animation, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer)
        {
            var target = Find(animation);
            if (target == null) return;
            foreach (var s in _states)
                if (s != target && s.enabled) s.stopAt = Time.time + fadeLength;
            target.enabled = true;
            target.weight = 1f;
            target.stopAt = -1f;
        }

        /// <summary>Plays the state once the states playing now have finished.</summary>
        public AnimationState CrossFadeQueued(string animation, float fadeLength = 0.3f, QueueMode queue = QueueMode.CompleteOthers)
        {
            var target = Find(animation);
            if (target == null) return null;
            if (queue == QueueMode.PlayNow || !_states.Exists(s => s.enabled)) CrossFade(animation, fadeLength);
            else _queue.Add((animation, fadeLength));
            return target;
        }

        public void Stop(string name)
        {
            var s = Find(name);
            if (s != null) StopState(s);
        }

        /// <summary>Applies the current state of the clips to the bones; the stand-in has no curves to apply.</summary>
        public void Sample() => Advance();
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly HashSet<int> _triggers = new HashSet<int>();

        public float speed { get; set; } = 1f;

        /// <summary>The id of a parameter name: the same name always gives the same id.</summary>
        public static int StringToHash(string name) => Shader.PropertyToID(name);

        public void SetInteger(int id, int value) => _ints[id] = value;
        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));

        /// <summary>Evaluates the controller; the stand-in has none, so triggers are just consumed.</summary>
        public void Update(float deltaTime) => _triggers.Clear();
    }
}
