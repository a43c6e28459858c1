/*
 * Gives a UI Image a shared rounded-panel look. It uses a white 32x32 rounded-rectangle sprite,
 * built once on first use and kept across scene loads, drawn nine-sliced and outlined in the given
 * border colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUltimateUpgrades
{
    internal static class IdolSkin
    {
        private static Sprite rounded;

        internal static void Frame(GameObject go, Color border)
        {
            Image image = go.GetComponent<Image>();
            if (!image) return;
            if (!rounded)
            {
                Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                texture.name = "VUU_RoundedPanel";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                Color[] pixels = new Color[1024];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++) {
                        // dx and dy are the distance outside the inner square 7..25 on each axis,
                        // and the alpha makes a radius-7 corner with a half-pixel soft edge.
                        // Example: corner pixel (0.5, 0.5) lies about 9.2 away and gets alpha 0;
                        // edge pixel (12.5, 0.5) has dy 6.5 and gets alpha 1.
                        float dx = Mathf.Max(7f - (x + .5f), (x + .5f) - 25f, 0f);
                        float dy = Mathf.Max(7f - (y + .5f), (y + .5f) - 25f, 0f);
                        pixels[y * 32 + x] = new Color(1, 1, 1,
                            Mathf.Clamp01(7f - Mathf.Sqrt(dx * dx + dy * dy) + .5f));
                    }
                texture.SetPixels(pixels);
                texture.Apply(false, true);
                UnityEngine.Object.DontDestroyOnLoad(texture);
                // The 8-pixel border keeps the corners fixed while Sliced stretches the middle,
                // and the white pixels let Image.color set the fill.
                rounded = Sprite.Create(texture, new Rect(0, 0, 32, 32),
                    new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect,
                    new Vector4(8, 8, 8, 8));
                UnityEngine.Object.DontDestroyOnLoad(rounded);
            }
            image.sprite = rounded;
            image.type = Image.Type.Sliced;
            Outline outline = go.GetComponent<Outline>() ?? go.AddComponent<Outline>();
            outline.effectColor = border;
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;
        }
    }
}
