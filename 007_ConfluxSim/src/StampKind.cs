namespace Conflux.Sim;

public enum StampKind {
    Pillar,
    PillarPair,
    LowWall,
    Rubble,
    Dais,
    Prop,
    PropLine,
    /// <summary>Danger scale's own cover units: a 72×72 diamond pillar and a 160 long wall.
    /// They ride a parallel variety branch after the small stamps' draws, so the five small kinds'
    /// sequence is untouched; placement charges a uniform allowance — the widest visual's circumscribed
    /// radius — so the two sizes cannot overlap or press the walls.</summary>
    Large,
    LargeLong,
    /// <summary>A wall progression kit's shelf: a long low block laid along a wall a few units
    /// inside the play area, sealed across a 2–5 slice birth tied gap AFTER every other stamp lands
    /// (so the ordinary 34/+4 clamp sizing is untouched); the gap is sized so the whole form-boss
    /// body passes (≥ 46 × 3). Presentation embellishes through this kind routinely (the forge's
    /// standing shelf rides it too, the cracks/seams atlas); the catacomb kit alone draws it owned to
    /// drop:1, staying 0.9–1.0 elevated for its visuals' 0.35–0.45 whole band — a wall progression blink
    /// from the low-cover floor requires the climb anyway, and the cap is the atlas's
    /// standing arrangement (the presentation's statement).</summary>
    WallShelf,
}
