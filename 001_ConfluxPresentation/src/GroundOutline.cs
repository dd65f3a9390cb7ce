using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Paints the ring outline used for hazard areas on the ground.
    ///
    /// <para>Every outline property is written on each paint, because a block that never
    /// writes a property leaves the previous value cached and applied.</para>
    /// </summary>
    public static class GroundOutline
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SizeId = Shader.PropertyToID("_Size");
        private static readonly int RingId = Shader.PropertyToID("_Ring");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int SoftEdgeId = Shader.PropertyToID("_SoftEdge");
        private static readonly int BodyId = Shader.PropertyToID("_Body");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int IntersectId = Shader.PropertyToID("_Intersect");
        private static readonly int FillModeId = Shader.PropertyToID("_FillMode");

        /// <summary>Paint a display's area hint: a soft ring, no fill.</summary>
        public static void Paint(
            Renderer quad, MaterialPropertyBlock block, float radius, float ring, Color colour)
        {
            // The quad is scaled to the diameter. A radius of zero or below is floored at 0.01, so
            // the scale never reaches zero.
            float side = Mathf.Max(0.01f, radius * 2f);
            quad.transform.localScale = new Vector3(side, side, 1f);
            quad.GetPropertyBlock(block);
            // Size is set along with the scale, so the shader can keep the ring width in world
            // units.
            block.SetVector(SizeId, new Vector4(side, side, 0f, 0f));
            block.SetColor(ColorId, colour);
            block.SetFloat(RingId, ring);
            // Fill, body, flash and intersect are zeroed here even though they are unused, so
            // earlier paints of the same block cannot carry over.
            block.SetFloat(FillId, 0f);
            block.SetFloat(ProgressId, 1f);
            block.SetFloat(SoftEdgeId, 1f);
            block.SetFloat(BodyId, 0f);
            block.SetFloat(FlashId, 0f);
            block.SetFloat(IntersectId, 0f);
            block.SetFloat(FillModeId, 0f);
            quad.SetPropertyBlock(block);
        }
    }
}
