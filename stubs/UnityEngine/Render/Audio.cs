// Stand-in for the Unity engine: AudioClip and AudioSource. No sound is made; a source keeps its
// settings and its playing state, which ends when a clip that does not loop has run its length
// (audio time is real time, as in Unity).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>Length in seconds; the stand-in decodes no audio data.</summary>
        public float length => 0f;
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing;
        float _startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying =>
            _playing && clip != null && isActiveAndEnabled &&
            (loop || (Time.realtimeSinceStartup - _startedAt) * Mathf.Abs(pitch) < clip.length);

        public void Play()
        {
            _playing = true;
            _startedAt = Time.realtimeSinceStartup;
        }

        public void Stop() => _playing = false;

        /// <summary>Plays a clip over whatever the source plays; it does not change isPlaying.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
