/*
 * Shows the opening intro of the Warden or a boss. Each frame, Step asks Find for an intro in an
 * opening stage, draws the Warden's rift or the boss's seat at the tell strength, and publishes
 * the camera zoom, focus and look point. When no intro is found, Step calls Clear, which resets
 * the camera values and destroys the drawn object, so the next intro builds a new one.
 */
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation;

/// <summary>Renders the Warden's or a boss's opening rift or seat and drives the intro camera.</summary>
public sealed class BossOpeningView
{
    private WardenRift _rift;
    private BossSeat _seat;
    public float Zoom { get; private set; } = 1f;
    public float Focus { get; private set; }
    public Vector3 Point { get; private set; }
    public bool Active { get; private set; }

    public static bool Find(SimWorld world, out EnemyKind kind, out AiState ai, out Vec2 rift, out int bodyId)
    {
        kind = default; ai = default; rift = Vec2.Zero; bodyId = 0;
        if (world == null) return false;
        WardenState warden = world.Warden;
        // The Warden is checked first, so it wins if both are in an opening.
        if (warden != null && warden.InOpening() && IsOpeningStage(warden.Ai.State.Stage))
        {
            kind = EnemyKind.Warden; ai = warden.Ai; rift = warden.Rift; bodyId = warden.EnemyId;
            return true;
        }
        BossState boss = world.Boss;
        if (boss is { OnAi: true, OpeningIntro: true } && BossSequence.Applies(boss.Kind)
            && IsOpeningStage(boss.Ai.State.Stage))
        {
            kind = boss.Kind; ai = boss.Ai; rift = boss.Seat; bodyId = boss.EnemyId;
            return true;
        }
        return false;
    }
    /// <summary>The stages of an opening intro.</summary>
    public static bool IsOpeningStage(AiStage stage) =>
        stage is AiStage.RiftOpening or AiStage.Emerging or AiStage.RiftClosing or AiStage.Intro;

    public void Step(SimWorld world, float renderTick, Renderer footprint)
    {
        if (!Find(world, out EnemyKind kind, out AiState ai, out Vec2 rift, out int bodyId)) { Clear(); return; }
        Active = true;
        AiStage stage = ai.State.Stage;
        float age = StateClock.Since(in ai, renderTick);
        float tell = WardenRift.Opening(stage, age, out float widen);
        // During RiftClosing the animation clock runs ahead by 1.2 × age², so the closing speeds
        // up; at age 1 the clock is 1.2 seconds ahead.
        float clock = renderTick * (float)Tuning.TickSeconds
            + (stage == AiStage.RiftClosing ? 1.2f * age * age : 0f);
        bool warden = kind == EnemyKind.Warden;
        if (footprint != null && tell > 0.002f)
        {
            if (warden)
            {
                // Built on first use and reused until Clear.
                _rift ??= WardenRift.Create(footprint, null, "WardenOpeningRift");
                _rift.Draw(rift, tell, clock, widen);
            }
            else
            {
                _seat ??= BossSeat.Create(footprint, null, "BossOpeningSeat", kind);
                _seat.Draw(rift, tell, clock, 1f, widen);
            }
        }
        else Hide();
        (float zoom, float focus) = FeedbackRules.BossIntroCamera(stage, age);
        Zoom = zoom; Focus = focus;
        EnemyState body = bodyId != 0 ? world.FindEnemy(bodyId) : null;
        // Looks at the body once it exists, and otherwise at the rift or seat centre, at ground
        // height.
        Point = SimSpace.ToWorld(body != null ? body.Position : rift, 0f);
    }

    public void Clear()
    {
        Active = false; Zoom = 1f; Focus = 0f;
        // Deactivated before it is destroyed, so it vanishes this frame even though Destroy waits
        // until the end of the frame in play mode.
        if (_rift != null) { _rift.gameObject.SetActive(false); if (Application.isPlaying) Object.Destroy(_rift.gameObject); else Object.DestroyImmediate(_rift.gameObject); }
        if (_seat != null) _seat.RemoveNow();
        _rift = null; _seat = null;
    }

    private void Hide()
    {
        // Draws at zero strength and keeps the objects for reuse when the tell rises again.
        if (_rift != null) _rift.Draw(Vec2.Zero, 0f, 0f, 0f);
        if (_seat != null) _seat.Draw(Vec2.Zero, 0f, 0f, 1f, 0f);
    }
}
