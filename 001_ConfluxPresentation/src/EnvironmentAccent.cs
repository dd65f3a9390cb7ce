using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Timed illumination for one existing authored accent mesh.
    /// It neither creates geometry nor recolours the material; it only switches the
    /// renderer on and off, and restores the authored state when disabled.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class EnvironmentAccent : MonoBehaviour
    {
        public MeshRenderer Target;
        public float Period = 5.6f;
        bool _remembered;
        bool _authoredEnabled;

        public void Sample(float seconds)
        {
            if (Target == null) return;
            // The authored enabled state is captured once, before the first blink, so that
            // OnDisable can put it back.
            if (!_remembered)
            {
                _authoredEnabled = Target.enabled;
                _remembered = true;
            }
            // Period is floored at 1 second so a zero or negative value cannot stall Mathf.Repeat.
            // With the default 5.6, the light is on for 0–0.12 s and 0.20–0.34 s of each cycle, a
            // double blink, and off for the rest.
            float phase = Mathf.Repeat(seconds, Mathf.Max(Period, 1f));
            Target.enabled = phase < 0.12f || (phase >= 0.20f && phase < 0.34f);
        }

        void Update() { if (Application.isPlaying) Sample(Time.time); }

        void OnEnable() { if (Application.isPlaying) Sample(Time.time); }

        void OnDisable()
        {
            // Restores the state only if Sample has actually run, so an accent disabled before any
            // sample keeps whatever state it has.
            if (_remembered && Target != null) Target.enabled = _authoredEnabled;
        }
    }
}
