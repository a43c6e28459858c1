using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUltimateUpgrades
{
    internal static class IdolSkin
    {
        private static Sprite rounded;

        /// <summary>
        /// Does nothing without an Image. Repeat calls reuse an existing Outline instead of
        /// stacking another.
        /// </summary>
        internal static void Frame(GameObject go, Color border)
        {
            var image = go.GetComponent<Image>();
            if (!image)
            {
                return;
            }

            if (!rounded)
            {
                var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                {
                    name = "VUU_RoundedPanel",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                var pixels = new Color[32 * 32];
                for (var y = 0; y < 32; y++)
                {
                    for (var x = 0; x < 32; x++)
                    {
                        // Distance outside the inner square 7..25. Alpha fades over one pixel at
                        // radius 7, so pixel (0,0), about 9.2 away, is transparent.
                        var dx = Mathf.Max(7f - (x + .5f), Mathf.Max(x + .5f - 25f, 0f));
                        var dy = Mathf.Max(7f - (y + .5f), Mathf.Max(y + .5f - 25f, 0f));
                        pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(7f - Mathf.Sqrt(dx * dx + dy * dy) + .5f));
                    }
                }

                texture.SetPixels(pixels);
                // Drops the CPU copy; the sprite is built once and kept across scene loads.
                texture.Apply(false, true);
                Object.DontDestroyOnLoad(texture);
                // 8-pixel slice borders contain the 7-pixel corner curve, so Sliced scaling
                // stretches only the straight parts.
                rounded = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f),
                    100f, 0, SpriteMeshType.FullRect, new Vector4(8f, 8f, 8f, 8f));
                Object.DontDestroyOnLoad(rounded);
            }

            image.sprite = rounded;
            image.type = Image.Type.Sliced;
            var outline = go.GetComponent<Outline>() ?? go.AddComponent<Outline>();
            outline.effectColor = border;
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;
        }
    }
}
