using System;
using System.Collections.Generic;

using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;

using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI;

/// <summary>Damage / heal numbers floating over the things they hit.
///
/// Built on <see cref="ReactionLabelLayer"/> (the fixed-size pool); everything that needs Unity (the document,
/// the camera, the wall clock) lives here.
///
/// What spawns is decided by <see cref="RunTally.OrbitOwner"/> and <see cref="FloatingTextRules.ShowsReaction"/>
/// read through <see cref="Preferences.Current"/>. Hits are read through <see cref="GameLoop.FrameEvents"/>.
/// </summary>
[DefaultExecutionOrder(200)]
[RequireComponent(typeof(UIDocument))]
public sealed class ReactionLabels : MonoBehaviour
{
    [SerializeField] private SimRunner _runner;

    /// <summary>Held as a field, rather than converted from the method group each call, so the delegate is
    /// allocated once rather than every frame.</summary>
    private Func<int, int> _orbitOwner;

    private int OrbitOwner(int id) => RunTally.OrbitOwner(_runner.Loop.World, id);

    private ReactionLabelLayer _labels;

    private VisualElement _layer;
    private Camera _camera;

    private void OnEnable()
    {
        // The null-coalescing assignment keeps the delegate from the first enable across later
        // disable/enable cycles, so it is allocated once per component.
        _orbitOwner ??= OrbitOwner;

        // Picking is ignored so the floating numbers never take pointer input from the widgets
        // beneath them.
        _layer = new VisualElement { name = "reaction-labels", pickingMode = PickingMode.Ignore };
        _layer.AddToClassList("reaction-layer");

        var document = GetComponent<UIDocument>();
        UiLayers.Add(document.rootVisualElement, _layer, UiLayer.ReactionLabels);

        _labels = new ReactionLabelLayer(_layer);
    }

    private void OnDisable()
    {
        // Null-conditional because OnDisable can run without a matching OnEnable having built the
        // layer; clearing both fields makes Update and LateUpdate return early until re-enabled.
        _layer?.RemoveFromHierarchy();
        _layer = null;
        _labels = null;
    }

    private void Update()
    {
        GameLoop loop = _runner != null ? _runner.Loop : null;
        if (loop == null || _labels == null)
        {
            return;
        }

        IReadOnlyList<SimEvent> frame = loop.FrameEvents;
        for (int i = 0; i < frame.Count; i++)
        {
            // Read inside the loop, so a preference change takes effect from the next event rather
            // than the next frame.
            FloatingTextVisibility visibility = Preferences.Current.reactionLabelVisibility;
            if (FloatingTextRules.ShowsReaction(visibility, frame[i], _runner.PlayerId, loop.EffectLookup, _orbitOwner))
            {
                _labels.Spawn(frame[i]);
            }
        }
    }

    /// <summary>Placement and position. Every other screen FX surface lands in <c>LateUpdate</c>,
    /// and placement must read a view position that has had this frame's camera work applied.</summary>
    private void LateUpdate()
    {
        if (_labels == null)
        {
            return;
        }

        // Camera.main is looked up only while the cached camera is missing or destroyed, which
        // Unity's null check reports as null.
        if (_camera == null)
        {
            _camera = Camera.main;
        }

        _labels.Update(Time.deltaTime, _camera, null);
    }
}
