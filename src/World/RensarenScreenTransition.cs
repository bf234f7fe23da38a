using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>Small UI transitions played on click.</summary>
    public static class RensarenScreenTransition
    {
        /// <summary>Scales the element up a little and eases it back to its own size.</summary>
        public static void PlayPop(Transform t)
        {
            if (t == null) return;
            var pop = t.GetComponent<PopTween>();
            if (pop == null) pop = t.gameObject.AddComponent<PopTween>();
            pop.Restart();
        }

        private sealed class PopTween : MonoBehaviour
        {
            private const float Duration = 0.15f;
            private Vector3 _baseScale;
            private float _elapsed = -1f;

            public void Restart()
            {
                if (_elapsed < 0f) _baseScale = transform.localScale;
                _elapsed = 0f;
            }

            private void Update()
            {
                if (_elapsed < 0f) return;
                _elapsed += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(_elapsed / Duration);
                transform.localScale = _baseScale * (1f + 0.08f * Mathf.Sin(k * Mathf.PI));
                if (k >= 1f) { transform.localScale = _baseScale; _elapsed = -1f; }
            }
        }
    }
}
