/*
 * Declares an empty Unity component that can be attached to a GameObject but adds no behaviour.
 */
using UnityEngine;

namespace Conflux.Presentation
{
    public sealed class EmberArcView : MonoBehaviour
    {
    }
}
