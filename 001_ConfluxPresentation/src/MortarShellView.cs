/*
 * Build paints a 128×64 texture in code and wraps it in a new toon material assigned to the
 * object's Renderer, so a Renderer must be on the same object; OnDestroy frees both.
 */
using UnityEngine;

namespace Conflux.Presentation
{
    // Procedural shell look: metal plates with dark seams, a copper drive ring and hot edge bands.
    public sealed class MortarShellView : MonoBehaviour
    {
        private Material _material;
        private Texture2D _texture;

        public void Build()
        {
            _texture = new Texture2D(128, 64, TextureFormat.RGBA32, false)
            {
                name = "Mortar shell metal",
                wrapMode = TextureWrapMode.Repeat // wraps around the shell; clamping showed one side as a seam
            };
            var pixels = new Color32[128 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 128; x++)
                {
                    float v = y / 63f;
                    // Grain adds 0 to 15/255, about 0.06 at most, per channel from a fixed bit
                    // pattern of x and y.
                    float grain = ((x * 73 ^ y * 151) & 15) / 255f;
                    // Ring rows are y 29 to 34; hot bands take rows where |v−0.5| is within 0.018
                    // of 0.055, which is 27–29 and 34–36, and override the ring on 29 and 34.
                    bool ring = Mathf.Abs(v - 0.5f) < 0.055f;
                    bool hot = Mathf.Abs(Mathf.Abs(v - 0.5f) - 0.055f) < 0.018f;
                    // Seam columns 0–1, 32–33, 64–65 and 96–97 cut the plates and hot bands but
                    // never the ring; precedence is seam, hot, ring, plate.
                    bool seam = x % 32 < 2 && !ring;
                    var plate = new Color(0.62f + grain, 0.67f + grain, 0.72f + grain);
                    pixels[y * 128 + x] = (Color32)(seam ? new Color(0.16f, 0.19f, 0.23f)
                        : hot ? new Color(0.98f, 0.72f, 0.36f)
                        : ring ? new Color(0.82f + grain, 0.47f + grain, 0.20f)
                        : plate);
                }
            _texture.SetPixels32(pixels);
            // No mipmaps; the CPU copy is released, so the pixels can't be read or rewritten
            // afterwards.
            _texture.Apply(false, true);
            _material = new Material(Shader.Find("Conflux/Toon"));
            _material.SetTexture("_BaseMap", _texture);
            _material.SetColor("_BaseColor", Color.white);
            _material.SetColor("_ShadeColor", new Color(0.72f, 0.76f, 0.82f));
            _material.SetColor("_RimColor", new Color(2f, 0.32f, 0.17f));
            _material.SetFloat("_RimStrength", 1.2f);
            _material.SetFloat("_RimPower", 2.5f);
            GetComponent<Renderer>().sharedMaterial = _material;
        }

        private void OnDestroy()
        {
            if (_material != null) { if (Application.isPlaying) Destroy(_material); else DestroyImmediate(_material); }
            if (_texture != null) { if (Application.isPlaying) Destroy(_texture); else DestroyImmediate(_texture); }
        }
    }
}
