using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// A dash's look: a streak in the dash material from where the dash began to where the body
    /// is now, fading over <see cref="Seconds"/>, and a phantom of the body left at the start,
    /// drifting back against the dash.
    /// </summary>
    public sealed class DashLook
    {
        public const float Seconds = 0.25f;
        public const float StreakWidth = 0.45f;
        public const float StreakHeight = 0.9f;

        private readonly PhantomAfterimage _ghost;
        private LineRenderer _streak;
        private Vector3 _from;
        private Color _tint;
        private float _born = float.NegativeInfinity;
        private bool _ghostPending;

        public DashLook(Renderer[] body, Material shell, Material dash)
        {
            _ghost = new PhantomAfterimage(body, shell);
            if (dash == null) return;
            var streak = new GameObject("DashStreak") { hideFlags = HideFlags.DontSave };
            _streak = streak.AddComponent<LineRenderer>();
            _streak.sharedMaterial = dash;
            _streak.useWorldSpace = true;
            _streak.positionCount = 2;
            _streak.shadowCastingMode = ShadowCastingMode.Off;
            _streak.receiveShadows = false;
            _streak.enabled = false;
        }

        public void Play(Vector3 from, Color tint, float now)
        {
            _from = from;
            _tint = tint;
            _born = now;
            // The phantom waits for the first frame that shows which way the dash went.
            _ghostPending = true;
        }

        public void Update(float now, Vector3 at)
        {
            float age = now - _born;
            if (_ghostPending)
            {
                Vector3 way = at - _from;
                way.y = 0f;
                if (way.sqrMagnitude > 0.0001f || age >= Seconds)
                {
                    _ghostPending = false;
                    _ghost.Play(_from, way, _born, _tint);
                }
            }
            _ghost.Update(now);
            if (_streak == null) return;
            if (age < 0f || age >= Seconds)
            {
                if (_streak.enabled) _streak.enabled = false;
                return;
            }
            // The streak thins and fades together; its tail end is the dimmer one.
            float left = 1f - age / Seconds;
            _streak.enabled = true;
            _streak.SetPosition(0, _from + Vector3.up * StreakHeight);
            _streak.SetPosition(1, at + Vector3.up * StreakHeight);
            _streak.widthMultiplier = StreakWidth * left;
            Color head = _tint;
            head.a *= left;
            Color tail = head;
            tail.a *= 0.2f;
            _streak.startColor = tail;
            _streak.endColor = head;
        }

        public void Dispose()
        {
            _ghost.Dispose();
            if (_streak != null) Object.Destroy(_streak.gameObject);
            _streak = null;
        }
    }
}
