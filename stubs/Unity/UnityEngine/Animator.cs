// Stands in for the Unity engine: the Animator without a controller, so it plays no states and keeps no parameters.
using System;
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

    /// No state ever plays here, so every state reads as the empty one.
    public struct AnimatorStateInfo
    {
        public int shortNameHash => 0;
        public float normalizedTime => 0f;
        public float length => 0f;
        public bool IsName(string name) => false;
    }

    public class Animator : Behaviour
    {
        static readonly uint[] Crc = MakeCrc();

        /// No controller is ever set, so the rig has no states to play and keeps no parameters.
        public RuntimeAnimatorController runtimeAnimatorController => null;
        public float speed { get; set; } = 1f;

        /// Parameters and layers come from a controller; this stand-in holds none, so there are none.
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();
        public int layerCount => 0;
        public string GetLayerName(int layerIndex) => "";
        public float GetLayerWeight(int layerIndex) => 0f;
        public void SetLayerWeight(int layerIndex, float weight) { }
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

        public void SetFloat(int id, float value, float dampTime, float deltaTime) { }
        public void SetBool(int id, bool value) { }
        public void SetTrigger(int id) { }
        public void ResetTrigger(int id) { }
        public void Play(int stateNameHash, int layer, float normalizedTime) { }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f) { }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
    }
}
