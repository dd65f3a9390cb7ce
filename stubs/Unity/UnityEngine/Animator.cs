// Stands in for the Unity engine: the Animator as a store of parameters, layers and the states it was told to play.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        internal int Hash;
        internal float Time;
        internal float Length;

        public int shortNameHash => Hash;
        public float normalizedTime => Time;
        public float length => Length;
        public bool IsName(string name) => Animator.StringToHash(name) == Hash;
    }

    public class Animator : Behaviour
    {
        static readonly uint[] Crc = MakeCrc();

        readonly Dictionary<int, object> _values = new();
        readonly Dictionary<int, float> _weights = new();
        readonly Dictionary<int, AnimatorStateInfo> _states = new();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        /// Parameters and layers come from a controller; this stand-in holds none, so there are none.
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();
        public int layerCount => 0;
        public string GetLayerName(int layerIndex) => "";
        public float GetLayerWeight(int layerIndex) => _weights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => _weights[layerIndex] = weight;
        public bool HasState(int layerIndex, int stateID) => false;

        /// CRC-32 of the name, as the engine hashes state and parameter names.
        public static int StringToHash(string name)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in Encoding.UTF8.GetBytes(name ?? "")) crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)~crc;
        }

        static uint[] MakeCrc()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var c = i;
                for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// Moves the stored value toward value over dampTime, one frame's step.
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            var current = GetFloat(id);
            var velocity = 0f;
            _values[id] = dampTime > 0f ? Mathf.SmoothDamp(current, value, ref velocity, dampTime, float.PositiveInfinity, deltaTime) : value;
        }

        public float GetFloat(int id) => _values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetBool(int id, bool value) => _values[id] = value;
        public void SetTrigger(int id) => _values[id] = true;
        public void ResetTrigger(int id) => _values[id] = false;

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            _states[Math.Max(0, layer)] = new AnimatorStateInfo { Hash = stateNameHash, Time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime };

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f) =>
            Play(stateHashName, layer, 0f);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _states.TryGetValue(layerIndex, out var s) ? s : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
    }
}
