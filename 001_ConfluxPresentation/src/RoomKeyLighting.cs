using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Conflux.Presentation
{
    /// <summary>
    /// One owner for the relighting and atmosphere a room theme requests.
    ///
    ///   * The scene's authored Key Light is relit: a theme sets its colour,
    ///     intensity and shadow strength, and a global ambient fill. It is
    ///     relit by RECORDING colour/intensity/shadowStrength, rotation and
    ///     shadow biases at first claim and RESTORING them on release.
    ///     Exclusively: only one requester owns the light at a time, so no
    ///     requester restores a colour saved from another one's theme.
    ///   * The key only turns when the theme asks for it
    ///     (OverrideKeyDirection), and always restores on release.
    ///   * The theme's AtmosphereProfile is relayed into a global URP Volume
    ///     parented under this room, enabled while the light is owned and
    ///     disabled on release.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class RoomKeyLighting : MonoBehaviour
    {
        /// <summary>
        /// Maps each claimed light to the one component allowed to change it; a light already
        /// present here is never picked up by a second requester.
        /// </summary>
        private static readonly Dictionary<Light, RoomKeyLighting> Owners = new();
        /// <summary>
        /// Components waiting for the key light, in registration order; every release offers the
        /// light to each of them in turn.
        /// </summary>
        private static readonly List<RoomKeyLighting> Requests = new();
        private static readonly int FillId = Shader.PropertyToID("_RoomAmbientFill");
        private ThemeKit _kit;
        private Light _key;
        private Color _color;
        private float _intensity;
        private float _shadow;
        private Quaternion _rotation;
        private Volume _atmosphere;
        private UniversalAdditionalLightData _keyData;
        private bool _pipelineBias;
        private float _depthBias;
        private float _normalBias;
        /// <summary>
        /// The ambient fill is a single shader global, so it also has a single owner; while one is
        /// set, no other component acquires even a different scene's key light.
        /// </summary>
        private static RoomKeyLighting _fillOwner;
        private Vector4 _previousFill;

        public void Apply(ThemeKit kit)
        {
            // Releasing first means a re-apply restores the authored values before recording
            // again, so a theme's colours are never saved as the originals.
            Release();
            _kit = kit;
            // A theme that does not override the key light requests nothing.
            if (!isActiveAndEnabled || kit == null || !kit.OverrideKeyLight)
            {
                return;
            }
            // Register as a requester; only one requester owns the light at
            // a time, the others wait until it is released.
            Requests.Add(this);
            Acquire();
        }

        private void Acquire()
        {
            // Already holding a light, or no longer wanting one: calling again must not record the
            // themed values over the saved authored ones.
            if (_key != null || !isActiveAndEnabled || _kit == null || !_kit.OverrideKeyLight)
            {
                return;
            }
            // Only an active directional named "Key Light" in this scene.
            Light found = null;
            foreach (Light candidate in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (candidate.gameObject.scene != gameObject.scene || candidate.name != "Key Light"
                    || candidate.type != LightType.Directional || !candidate.isActiveAndEnabled)
                {
                    continue;
                }
                // A second match abandons the search, so a scene with two active "Key Light"
                // directionals gets no relighting at all.
                if (found != null)
                {
                    return; // two Key Lights is a level bug, not a choice to guess at
                }
                found = candidate;
            }
            // Stays registered in Requests, so a later release from the current owner retries this
            // acquire.
            if (found == null || Owners.ContainsKey(found) || _fillOwner != null)
            {
                return;
            }
            _key = found;
            _color = _key.color;
            _intensity = _key.intensity;
            _shadow = _key.shadowStrength;
            _rotation = _key.transform.rotation;
            _keyData = _key.GetComponent<UniversalAdditionalLightData>();
            if (_keyData == null)
            {
                _keyData = _key.gameObject.AddComponent<UniversalAdditionalLightData>();
                // The added light data is not saved with the scene, so edit-mode relighting leaves
                // no new component in the scene file.
                _keyData.hideFlags = HideFlags.DontSave;
            }
            // Recorded before the override below sets it to false, so release can restore the
            // authored choice.
            _pipelineBias = _keyData.usePipelineSettings;
            // The authored shadow biases are recorded so release can restore them.
            _depthBias = _key.shadowBias;
            _normalBias = _key.shadowNormalBias;
            Owners.Add(_key, this);
            _fillOwner = this;
            // Saves whatever the fill was before this claim, so release puts back that value
            // rather than zero.
            _previousFill = Shader.GetGlobalVector(FillId);
            Shader.SetGlobalVector(FillId, _kit.AmbientFill);
            _key.color = _kit.KeyLightColor;
            _key.intensity = _kit.KeyLightIntensity;
            _key.shadowStrength = _kit.KeyShadowStrength;
            // The fixed biases below only take effect when the light stops using the pipeline's
            // settings.
            _keyData.usePipelineSettings = false;
            _key.shadowBias = 0.8f;
            _key.shadowNormalBias = 0.5f;
            if (_kit.OverrideKeyDirection)
            {
                // Rotation is recorded at claim even when the theme does not turn the key; release
                // always writes it back, which is harmless when unchanged.
                _key.transform.rotation = Quaternion.Euler(_kit.KeyLightEuler);
            }

            if (_kit.AtmosphereProfile != null)
            {
                if (_atmosphere == null)
                {
                    // Not saved with the scene, so edit-mode previews leave no volume in the scene
                    // file.
                    var volumeObject = new GameObject("Room Atmosphere") { hideFlags = HideFlags.DontSave };
                    volumeObject.transform.SetParent(transform, false);
                    _atmosphere = volumeObject.AddComponent<Volume>();
                    _atmosphere.isGlobal = true;
                    _atmosphere.priority = 100f;
                }
                _atmosphere.sharedProfile = _kit.AtmosphereProfile;
                _atmosphere.enabled = true;
            }
        }

        /// <summary>
        /// Re-applies the last kit so re-enabling restores the relighting; with no kit yet, it only
        /// releases.
        /// </summary>
        private void OnEnable() => Apply(_kit);

        private void OnDisable() => Release();

        private void OnDestroy()
        {
            Release();
            if (_atmosphere != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_atmosphere.gameObject);
                }
                else
                {
                    // Destroy is deferred and only for play mode; in the editor the object must go
                    // immediately.
                    DestroyImmediate(_atmosphere.gameObject);
                }
            }
        }

        private void Release()
        {
            if (_atmosphere != null)
            {
                _atmosphere.enabled = false;
            }
            Requests.Remove(this);
            // Reference test, not Unity's null check: a destroyed light still needs its owner
            // entry removed.
            if (_key is null)
            {
                return;
            }
            if (Owners.TryGetValue(_key, out RoomKeyLighting owner) && owner == this)
            {
                // Unity's null check: values are only written back to a light that still exists.
                if (_key != null)
                {
                    _key.color = _color;
                    _key.intensity = _intensity;
                    _key.shadowStrength = _shadow;
                    _key.transform.rotation = _rotation;
                    _key.shadowBias = _depthBias;
                    _key.shadowNormalBias = _normalBias;
                    if (_keyData != null)
                    {
                        _keyData.usePipelineSettings = _pipelineBias;
                    }
                }
                Owners.Remove(_key);
                if (_fillOwner == this)
                {
                    Shader.SetGlobalVector(FillId, _previousFill);
                    _fillOwner = null;
                }
            }
            // Cleared before the loop so this component, if still registered by a later Apply, can
            // reacquire.
            _key = null;
            // The remaining requesters try to pick the light up (exclusive:
            // one owner at a time).
            foreach (RoomKeyLighting pending in Requests)
            {
                if (pending != null)
                {
                    pending.Acquire();
                }
            }
        }
    }
}
