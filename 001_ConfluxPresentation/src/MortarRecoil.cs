/*
 * Kicks a barrel back along its local down axis after each new delivery and eases it home, copying
 * the pose onto an optional outline. Configure must run first; it captures the rest position that
 * every frame starts from. The kick plays only while the owner is found alive in the loop's world,
 * and its clock pauses while BodyPose reports Freeze.
 */
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // Local-only barrel recoil. It observes a Sim-delivered mortar and never delays,
    // mutates, or chooses damage.
    [DefaultExecutionOrder(150)]
    public sealed class MortarRecoil : MonoBehaviour
    {
        private Game.GameLoop _loop;
        private int _owner;
        private Transform _barrel, _outline;
        private Vector3 _rest;
        private int _delivery = -1;
        private float _age = float.PositiveInfinity;

        public void Configure(Game.GameLoop loop, int owner, Transform barrel, Transform outline)
        {
            _loop = loop;
            _owner = owner;
            _barrel = barrel;
            _outline = outline;
            _rest = barrel.localPosition;
        }

        public void Fire(int delivery)
        {
            // A repeated delivery id doesn't restart the kick.
            if (_delivery == delivery) return;
            _delivery = delivery;
            _age = 0f;
        }

        private void Restore()
        {
            if (_barrel == null) return;
            _barrel.localPosition = _rest;
            SyncOutline();
        }

        private void SyncOutline() { if (_outline != null) _outline.SetPositionAndRotation(_barrel.position, _barrel.rotation); }
        private void Update() { Restore(); }
        private void OnDisable() { Restore(); }
        private void LateUpdate()
        {
            if (_barrel == null) return;
            // Starting each frame from rest keeps the push below from accumulating.
            Restore();
            var world = _loop?.World; var caster = world?.FindEnemy(_owner);
            if (caster == null || !caster.Alive) { _age = float.PositiveInfinity; return; }
            // Rises to 1 over 0.055 s, then eases back over 0.4 s: age 0.255 gives t 0.5, a push
            // of 0.065 at scale 1; infinite age gives 0.
            float t = _age <= 0.055f
                ? Mathf.SmoothStep(0f, 1f, _age / 0.055f)
                : 1f - Mathf.SmoothStep(0f, 1f, (_age - 0.055f) / 0.4f);
            _barrel.position -= _barrel.up * (0.13f * Mathf.Abs(transform.lossyScale.x) * t);
            SyncOutline();
            // Pause only the local punch under the Sim's own freeze; Sim still resolves.
            if (EnemyLook.BodyPose(caster, world.Tick, false) != ControlEffect.Freeze) _age += Time.deltaTime;
        }
    }
}
