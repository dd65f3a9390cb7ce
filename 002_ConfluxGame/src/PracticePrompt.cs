/*
 * Carries a practice prop together with a class as one immutable value; the class falls back to
 * the ClassId enum's default when omitted.
 */
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>Named options for the Sparring stone's only activation.</summary>
    public readonly struct PracticePrompt
    {
        public readonly PracticeProp Prop;
        public readonly ClassId Class;

        public PracticePrompt(PracticeProp prop, ClassId cls = default)
        {
            Prop = prop;
            Class = cls;
        }

        /// <summary>
        /// A property rather than a field, so each read builds a new value with PracticeProp.None
        /// and the default class.
        /// </summary>
        public static PracticePrompt None => new PracticePrompt(PracticeProp.None, default);
    }
}
