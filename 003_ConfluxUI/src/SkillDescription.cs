using Conflux.Presentation;

namespace Conflux.UI
{
    /// <summary>
    /// A skill's one-sentence <i>description</i> — what the thing <i>is</i>.
    /// </summary>
    /// <remarks>
    /// A struct around a string deliberately — not a bare <c>string</c> — so the skill sheet cannot mistake
    /// what it is being handed for anything else.
    /// </remarks>
    public readonly struct SkillDescription
    {
        public readonly string Text;
        /// <summary>
        /// A null text becomes empty, so Text is never null.
        /// </summary>
        public SkillDescription(string text) { Text = text ?? string.Empty; }
    }
}
