using System.Collections.Generic;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// Reaction-name callouts over their own UI Toolkit layer.
    ///
    /// Each callout has its own label, origin and clock: it starts small,
    /// pops and settles, rises from its contact point and fades, with its
    /// looks read from ReactionLabelLook. A callout always expires on its own
    /// after its lifetime. Callouts that start close together in space and
    /// time take successive slots, so they do not stack on one another.
    /// </summary>
    public sealed class ReactionLabelLayer
    {
        /// How far above its start point a callout has risen at the end of
        /// its life.
        const float RiseMetres = 1.2f;
        /// The height above the contact point at which a callout starts.
        const float StartHeight = 2.0f;

        readonly VisualElement _layer;
        readonly List<Floating> _live = new();
        int _serial;

        /// <summary>One callout: its own label, origin and clock.</summary>
        sealed class Floating
        {
            public Label Label;
            public ReactedState State;
            public Vector3 Origin;
            public Vector2 Slot;
            public float Tilt;
            public float Drift;
            public float Age;
            public float Lifetime;
            public int CycleStep;
        }

        public ReactionLabelLayer(VisualElement layer)
        {
            _layer = layer;
        }

        public int LiveCount => _live.Count;
        public int PeakLive { get; private set; }

        public void Clear()
        {
            foreach (var floating in _live) floating.Label.RemoveFromHierarchy();
            _live.Clear();
        }

        /// <summary>
        /// Start a callout for a settled reaction. The event's position is a
        /// fixed-point sim value; this is the only place it meets floats.
        /// </summary>
        public void Spawn(in SimEvent e)
        {
            if (e.Type != SimEventType.Reaction || e.Reaction == ReactedState.None) return;

            var worldPosition = SimSpace.ToWorld(e.Position, StartHeight);
            int slot = 0;
            foreach (var floating in _live)
            {
                // These literals match SlotWindowSeconds and SlotRadiusMetres. Only the horizontal
                // distance counts. Each recent, nearby callout pushes the new one one slot further
                // out.
                if (floating.Age > 0.3f) continue;
                var delta = floating.Origin - worldPosition;
                if (delta.x * delta.x + delta.z * delta.z > 3f * 3f) continue;
                slot++;
            }

            // The serial keeps two callouts with the same position and participants from getting
            // the same tilt and drift.
            int serial = _serial++;
            int salt = ReactionLabelLook.Hash(e.Position, e.Subject, e.Other, serial);
            var label = new Label(ReactionLabelLook.Markup(e.Reaction, 0f)) { pickingMode = PickingMode.Ignore };
            label.enableRichText = true;
            label.AddToClassList("reaction-label");
            label.AddToClassList("tier-reaction");
            label.AddToClassList("t-display");
            label.style.position = Position.Absolute;
            label.style.color = HudModel.ReactionLabelColour(e.Reaction);
            // Opacity starts at 0 so the label stays invisible until its first projected Update
            // places it.
            label.style.opacity = 0f;
            if (e.Reaction == ReactedState.Conflux)
            {
                var glow = Conflux.Presentation.UiPalette.Conflux.Glow;
                glow.a = 0.9f;
                label.style.textShadow = new TextShadow { offset = Vector2.zero, blurRadius = 10, color = glow };
            }
            _layer.Add(label);

            _live.Add(new Floating
            {
                Label = label,
                State = e.Reaction,
                Origin = worldPosition,
                Slot = ReactionLabelLook.SlotOffset(slot),
                Tilt = ReactionLabelLook.TiltDegrees(salt),
                Drift = ReactionLabelLook.DriftPixels(salt),
                Lifetime = ReactionLabelLook.LifetimeOf(e.Reaction),
            });
            if (_live.Count > PeakLive) PeakLive = _live.Count;
        }

        /// <summary>
        /// Project and expire. Projection needs the layer's panel and a
        /// camera; without them callouts still age and expire this pass.
        /// </summary>
        public void Update(float deltaTime, Camera camera,
                           System.Func<Vector3, Vector2> project = null)
        {
            bool canProject = _layer?.panel != null && camera != null;
            // The walk runs backwards so RemoveAt does not skip the next callout.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var floating = _live[i];
                floating.Age += deltaTime;
                if (floating.Age >= floating.Lifetime)
                {
                    floating.Label.RemoveFromHierarchy();
                    _live.RemoveAt(i);
                    continue;
                }
                // Without a panel and a camera, callouts still age and expire but keep their last
                // position.
                if (!canProject) continue;

                // Progress runs from 0 to 1 over the callout's life. It drives the rise, the
                // sideways drift and the fade.
                float progress = floating.Age / floating.Lifetime;
                var worldPoint = floating.Origin + Vector3.up * (RiseMetres * progress);
                var panelPoint = project != null ? project(worldPoint)
                    : RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, worldPoint, camera);

                var style = floating.Label.style;
                style.left = panelPoint.x + floating.Slot.x + floating.Drift * progress;
                style.top = panelPoint.y + floating.Slot.y;
                style.opacity = DamageNumberMerger.Alpha(progress);
                float scale = ReactionLabelLook.Pop(floating.Age) * ReactionLabelLook.SizeScaleOf(floating.State);
                style.scale = new Scale(Vector2.one * scale);
                style.rotate = new Rotate(new Angle(floating.Tilt));

                if (floating.State == ReactedState.Conflux)
                {
                    int step = Mathf.FloorToInt(floating.Age / ReactionLabelLook.CycleStepSeconds);
                    // CycleStep starts at 0, which matches the markup built at age 0. The rich
                    // text is rebuilt only when the 0.15s step advances, not every frame.
                    if (step != floating.CycleStep)
                    {
                        floating.CycleStep = step;
                        floating.Label.text = ReactionLabelLook.Markup(floating.State, floating.Age);
                    }
                }
            }
        }
    }
}
