using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using UnityEngine.UI;
using System.Text.RegularExpressions;
using TMPro;

namespace ValheimUltimateUpgrades
{
    internal static class ComparisonLayout
    {
        /// <summary>
        /// Set as soon as both types are found, so a missing method is not retried on later calls.
        /// </summary>
        private static bool installed;

        internal static void Install()
        {
            if (installed) return;
            var view = OptionalTypes.Find("SeneaL-UI", "SeneaLUI.Inv.CraftView");
            var data = OptionalTypes.Find("SeneaL-UI", "SeneaLUI.Inv.CraftData");
            // The comparison panel belongs to an optional mod; without its types nothing is
            // patched.
            if (view == null || data == null) return;
            installed = true;
            var layout = AccessTools.Method(view, "BuildCompare");
            var parse = AccessTools.Method(data, "Parse");
            if (layout == null || parse == null) return;
            var harmony = new Harmony("local.valheim.ultimateupgrades.comparison");
            harmony.Patch(layout,
                postfix: new HarmonyMethod(typeof(ComparisonLayout), nameof(Reflow)));
            harmony.Patch(parse,
                postfix: new HarmonyMethod(typeof(ComparisonLayout), nameof(Parsed)));
            installed = true;
        }

        static object Field(object instance, string name)
        {
            var field = AccessTools.Field(instance.GetType(), name);
            return field == null ? null : field.GetValue(instance);
        }

        static void Parsed(object __1, object __2)
        {
            // The second and third Parse arguments are treated as row lists; anything else becomes
            // null and is skipped.
            Normalize(__1 as System.Collections.IList);
            Normalize(__2 as System.Collections.IList);
        }

        static void Normalize(System.Collections.IList rows)
        {
            if (rows == null) return;
            // The label may be stored raw as the token or already localised, so both forms are
            // matched.
            string combined = Localization.instance.Localize("$inventory_dmgmod");
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i]; if (row == null) continue;
                var labelField = AccessTools.Field(row.GetType(), "Label");
                var valueField = AccessTools.Field(row.GetType(), "Value");
                if (labelField == null || valueField == null) continue;
                var label = labelField.GetValue(row) as string;
                var value = valueField.GetValue(row) as string;
                if (label != "$inventory_dmgmod" && label != combined) continue;
                if (string.IsNullOrEmpty(value)) continue;
                // Colour tags are stripped first so the " VS " search and the split texts see
                // plain words.
                value = Regex.Replace(value, "<[^>]*>", "");
                int split = value.IndexOf(" VS ", StringComparison.OrdinalIgnoreCase);
                // split < 1 also rejects a separator at the very start, which would leave the
                // equipped side empty.
                if (split < 1) continue;
                // The text after " VS " becomes the label and the text before it the value; 4 is
                // the length of " VS ".
                var upgraded = value.Substring(split + 4).Trim();
                var equipped = value.Substring(0, split).Trim();
                if (upgraded.Length == 0 || equipped.Length == 0) continue;
                labelField.SetValue(row, Localization.instance.Localize(upgraded));
                valueField.SetValue(row, Localization.instance.Localize(equipped));
                // Row may be a boxed struct; writing it back keeps the field changes.
                rows[i] = row;
            }
        }

        static TMP_Text Text(object row, string name) =>
            Field(row, name) as TMP_Text;

        static void Place(TMP_Text text, float x, float width, float height,
            TextAlignmentOptions align)
        {
            if (text == null) return;
            var rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, 0f);
            // Width is kept at least 1 so narrow panels never get a zero or negative size.
            rect.sizeDelta = new Vector2(Mathf.Max(1f, width), height);
            text.alignment = align;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
        }

        static float Height(TMP_Text text, float width)
        {
            // Inactive texts contribute no height, so hidden columns do not enlarge rows.
            if (text == null || !text.gameObject.activeSelf) return 0f;
            text.textWrappingMode = TextWrappingModes.Normal;
            return text.GetPreferredValues(text.text,
                Mathf.Max(1f, width), float.PositiveInfinity).y;
        }

        static void Reflow(object __instance, float __2, ref float __result)
        {
            var rows = Field(__instance, "_cmp") as System.Collections.IList;
            var header = Field(__instance, "_cmpHead") as RectTransform;
            var detail = Field(__instance, "_detailW");
            if (rows == null || header == null || !(detail is float)) return;
            float width = (float)detail;
            // Below 200 units the column fractions leave too little room, so the panel's own
            // layout stays.
            if (width < 200f) return;

            const float stat = .32f;
            const float cur = .25f;
            const float arrow = .04f;
            const float val = .29f;
            // Fractions sum to 1.00: on 500 units stat 160, current 125, arrow 20, value 145,
            // delta 50.
            const float delta = .10f;
            float cx = stat * width;
            float ax = (stat + cur) * width;
            float vx = ax + arrow * width;
            float dx = vx + val * width;

            var headerStat = Field(__instance, "_cmpStat") as TMP_Text;
            var headerNow = Field(__instance, "_cmpNow") as TMP_Text;
            var headerAfter = Field(__instance, "_cmpAfter") as TMP_Text;
            // The header is at least 28 high plus 6 padding; "after" spans value and delta columns
            // together.
            float headerH = Mathf.Max(28f, Mathf.Max(Height(headerStat, stat * width - 8f),
                Mathf.Max(Height(headerNow, cur * width - 8f),
                    Height(headerAfter, (val + delta) * width - 8f)))) + 6f;
            Place(headerStat, 0f, stat * width - 8f, headerH, TextAlignmentOptions.TopLeft);
            Place(headerNow, cx, cur * width - 8f, headerH, TextAlignmentOptions.TopRight);
            Place(headerAfter, vx, (val + delta) * width - 8f, headerH,
                TextAlignmentOptions.TopRight);
            header.sizeDelta = new Vector2(width, headerH);
            var headerLine = Field(__instance, "_cmpHeadLine") as RectTransform;
            if (headerLine != null)
            {
                headerLine.anchorMin = headerLine.anchorMax = headerLine.pivot = new Vector2(0f, 1f);
                // The divider sits 2 units above the header's bottom edge.
                headerLine.anchoredPosition = new Vector2(0f, -headerH + 2f);
                headerLine.sizeDelta = new Vector2(width, 1f);
            }
            // __2 is the vertical start; rows begin just below the header.
            float y = __2 + headerH;

            foreach (var item in rows)
            {
                var root = Field(item, "Root") as RectTransform;
                if (root == null || !root.gameObject.activeSelf) continue;
                var label = Text(item, "Label");
                var current = Text(item, "Cur");
                var marker = Text(item, "Arrow");
                var value = Text(item, "Value");
                var rowDelta = Text(item, "Delta");
                // Each row is at least 27 plus 10 padding tall, growing with the tallest wrapped
                // column; texts get 8 less.
                float h = Mathf.Max(27f, Mathf.Max(Height(label, stat * width - 8f),
                    Mathf.Max(Height(current, cur * width - 8f), Mathf.Max(
                        Height(value, val * width - 8f), Height(rowDelta, delta * width - 4f)))) + 10f);
                root.anchoredPosition = new Vector2(0f, -y);
                root.sizeDelta = new Vector2(width, h);
                Place(label, 0f, stat * width - 8f, h - 8f, TextAlignmentOptions.TopLeft);
                Place(current, cx, cur * width - 8f, h - 8f, TextAlignmentOptions.TopRight);
                Place(marker, ax, arrow * width, h - 8f, TextAlignmentOptions.Top);
                Place(value, vx, val * width - 8f, h - 8f, TextAlignmentOptions.TopRight);
                Place(rowDelta, dx, delta * width - 4f, h - 8f, TextAlignmentOptions.TopRight);
                var line = Field(item, "Line") as Image;
                if (line != null)
                {
                    var lineRect = line.rectTransform;
                    lineRect.anchorMin = lineRect.anchorMax = lineRect.pivot = new Vector2(0f, 1f);
                    lineRect.anchoredPosition = new Vector2(0f, -h + 2f);
                    lineRect.sizeDelta = new Vector2(width, 1f);
                }
                y += h;
            }

            // The returned height includes all visible rows plus a 4-unit bottom margin.
            __result = y + 4f;
        }
    }
}
