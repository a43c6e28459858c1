/*
 * Scales the active item tooltip down each frame when its on-screen size is larger than the
 * screen, keeping its native position. A per-transform State records the tooltip's unscaled scale
 * and position. Each frame a scale applied last frame is undone first, so the layout is measured
 * at natural size before a new factor is computed. When StationLimits is inactive the tooltip is
 * only restored, not scaled.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUltimateUpgrades
{
    // Scale an item tooltip down when it does not fit on screen, keeping its native position.
    static class VanillaTooltipFit
    {
        /// <summary>
        /// Holds the unscaled scale and position of one tooltip visual, and whether a reduced scale
        /// is applied right now.
        /// </summary>
        sealed class State { internal Vector3 Scale; internal Vector2 Position; internal bool Applied; }

        /// <summary>
        /// Leaves a 24-pixel margin and never scales up; a non-positive size gives 1. For example,
        /// a 2000x800 tooltip on a 1920x1080 screen gets min(1896/2000, 1056/800) = 0.948.
        /// </summary>
        internal static float Factor(float width, float height, float screenWidth, float screenHeight)
        {
            if (width <= 0f || height <= 0f || screenWidth <= 0f || screenHeight <= 0f) return 1f;
            return Math.Min(1f, Math.Min(Math.Max(1f, screenWidth - 24f) / width, Math.Max(1f, screenHeight - 24f) / height));
        }

        /// <summary>
        /// A weak table keyed by the transform, so a destroyed tooltip's state does not keep it in
        /// memory.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RectTransform, State> states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<RectTransform, State>();
        static readonly FieldInfo Current = AccessTools.Field(typeof(UITooltip), "m_current");
        static readonly FieldInfo Tooltip = AccessTools.Field(typeof(UITooltip), "m_tooltip");

        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        static class Fit
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyPrefix]
            static void Prefix(UITooltip __instance)
            {
                // Only the tooltip instance that is currently showing is processed.
                if (!ReferenceEquals(Current.GetValue(null), __instance)) return;
                GameObject active = Tooltip.GetValue(null) as GameObject;
                if (!active || active.transform.childCount == 0) return;
                RectTransform visual = active.transform.GetChild(0) as RectTransform;
                if (!visual) return;
                if (!states.TryGetValue(visual, out State original))
                    states.Add(visual, original = new State { Scale = visual.localScale, Position = visual.anchoredPosition });
                // Undoes last frame's scaling; otherwise the current values are recorded as the
                // natural ones, picking up changes made since.
                if (original.Applied)
                {
                    visual.localScale = original.Scale;
                    visual.anchoredPosition = original.Position;
                    original.Applied = false;
                }
                else
                {
                    original.Scale = visual.localScale;
                    original.Position = visual.anchoredPosition;
                }
                if (!StationLimits.Active) return;
                // Rebuilding the layout immediately makes the measured corners match this frame's
                // content.
                LayoutRebuilder.ForceRebuildLayoutImmediate(visual);
                Canvas canvas = visual.GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera for the screen-point conversion.
                Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Vector3[] corners = new Vector3[4];
                visual.GetWorldCorners(corners);
                // Corners 0 and 2 are bottom-left and top-right, so their difference is the
                // on-screen size.
                Vector2 bottom = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
                Vector2 top = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
                float factor = Factor(Mathf.Abs(top.x - bottom.x), Mathf.Abs(top.y - bottom.y),
                    Screen.width, Screen.height);
                // Factors at or above 0.999 count as fitting, and the tooltip keeps its natural
                // size.
                if (factor >= 0.999f) return;
                visual.localScale = original.Scale * factor;
                // The position is reset to the recorded one, so scaling does not move the tooltip.
                visual.anchoredPosition = original.Position;
                original.Applied = true;
            }
        }
    }
}
