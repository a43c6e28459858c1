// Stand-in for another plugin that restyles the inventory (assembly SeneaL-UI), not that plugin:
// the tab row it puts over the crafting panel, its upgrade comparison table and its item tips,
// built plainly from the values they are given. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI
{
    [BepInPlugin("SeneaL-UI", "SeneaL UI", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>Puts the tab row over the crafting panel whenever the inventory shows without one.</summary>
        void Update() { if (InventoryGui.IsVisible() && !Inv.TabRow.Current) Inv.TabRow.Build(InventoryGui.instance.m_crafting); }
    }

    namespace Core
    {
        public static class Loc { public static string Defense { get { return "Defense"; } } }
    }

    namespace Inv
    {
        /// <summary>Four tabs (tab0…tab3, each with its underline "u") and the line under them.</summary>
        public static class TabRow
        {
            public static RectTransform Current;
            public static void Build(RectTransform crafting)
            {
                Current = Rect("TabRow", crafting, new Vector2(0, 0), new Vector2(700, 80));
                for (int i = 0; i < 4; i++)
                {
                    RectTransform tab = Rect("tab" + i, Current, new Vector2(i * 150, 0), new Vector2(140, 36));
                    Text(tab, "$tab_" + i);
                    Rect("u", tab, new Vector2(0, -34), new Vector2(140, 2));
                }
                Rect("tabline", Current, new Vector2(0, -40), new Vector2(700, 2));
            }
            static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
            {
                var rect = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(Image)).transform;
                rect.SetParent(parent, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
                rect.anchoredPosition = position; rect.sizeDelta = size;
                return rect;
            }
            static TextMeshProUGUI Text(Transform parent, string text)
            {
                var go = new GameObject("Label", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
                label.font = TMP_Settings.defaultFontAsset; label.text = text;
                return label;
            }
        }

        /// <summary>Splits an item's tooltip into "label: value" rows.</summary>
        public static class CraftData
        {
            public struct Row { public string Label, Value; }
            static readonly Regex Line = new Regex("^([^:]+):\\s*(.+)$");

            public static List<Row> Rows(string tooltip)
            {
                return tooltip.Split('\n').Select(l => Line.Match(l.Trim())).Where(m => m.Success).Select(m => new Row { Label = m.Groups[1].Value.Trim(), Value = m.Groups[2].Value.Trim() }).ToList();
            }
            /// <summary>The rows of the item now and at the next quality.</summary>
            public static void Parse(ItemDrop.ItemData item, List<Row> now, List<Row> after)
            {
                now.AddRange(Rows(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0)));
                after.AddRange(Rows(ItemDrop.ItemData.GetTooltip(item, item.m_quality + 1, false, 0)));
            }
        }

        /// <summary>The upgrade comparison table: a header and one row per stat, in five equal columns.</summary>
        public sealed class CraftView
        {
            public sealed class CompareRow { public RectTransform Root; public TMP_Text Label, Cur, Arrow, Value, Delta; public Image Line; }
            public List<CompareRow> _cmp = new List<CompareRow>();
            public RectTransform _cmpHead, _cmpHeadLine;
            public TMP_Text _cmpStat, _cmpNow, _cmpAfter;
            public float _detailW = 400;
            readonly RectTransform root = (RectTransform)new GameObject("Compare", typeof(RectTransform)).transform;

            TMP_Text Cell(Transform parent, string text, int column)
            {
                var go = new GameObject("Cell", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                TMP_Text cell = go.AddComponent<TextMeshProUGUI>();
                cell.text = text; cell.fontSize = 18;
                cell.rectTransform.anchoredPosition = new Vector2(column * _detailW / 5, 0); cell.rectTransform.sizeDelta = new Vector2(_detailW / 5, 24);
                return cell;
            }

            /// <summary>Lays the table out from top down; returns its height.</summary>
            public float BuildCompare(List<CraftData.Row> now, List<CraftData.Row> after, float top)
            {
                _cmpHead = (RectTransform)new GameObject("Head", typeof(RectTransform)).transform; _cmpHead.SetParent(root, false);
                _cmpStat = Cell(_cmpHead, "$craft_stat", 0); _cmpNow = Cell(_cmpHead, "$craft_now", 1); _cmpAfter = Cell(_cmpHead, "$craft_after", 3);
                _cmpHeadLine = (RectTransform)new GameObject("HeadLine", typeof(RectTransform)).transform; _cmpHeadLine.SetParent(root, false);
                float y = top + 24;
                foreach (CraftData.Row row in after)
                {
                    string current = now.Where(r => r.Label == row.Label).Select(r => r.Value).FirstOrDefault() ?? "";
                    var rect = (RectTransform)new GameObject("Row", typeof(RectTransform)).transform; rect.SetParent(root, false);
                    rect.anchoredPosition = new Vector2(0, -y); rect.sizeDelta = new Vector2(_detailW, 24);
                    var line = new GameObject("Line", typeof(RectTransform), typeof(Image)); line.transform.SetParent(rect, false);
                    _cmp.Add(new CompareRow { Root = rect, Label = Cell(rect, row.Label, 0), Cur = Cell(rect, current, 1), Arrow = Cell(rect, "→", 2), Value = Cell(rect, row.Value, 3), Delta = Cell(rect, "", 4), Line = line.GetComponent<Image>() });
                    y += 24;
                }
                return y - top;
            }
        }

        public sealed class Tip
        {
            public sealed class Row { public string Label, Value; public bool Indent, Head, Muted; public Color LabelColor = Color.white, ValueColor = Color.white; public object Card; }
            public List<Row> Rows = new List<Row>();
            /// <summary>Rows from here on show in the right-hand column.</summary>
            public int Split;
        }

        /// <summary>Item tips: the tooltip's lines as rows under section heads, the defensive stats
        /// under a Defense head, other headings as heads of their own.</summary>
        public static class Tips
        {
            public static Tip ForItem(ItemDrop.ItemData item)
            {
                var tip = new Tip();
                bool defense = false;
                foreach (string raw in Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0)).Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    int colon = line.IndexOf(": ", System.StringComparison.Ordinal);
                    if (!defense && (line.StartsWith("$item_armor") || line.StartsWith("$item_blockarmor")))
                    { tip.Rows.Add(new Tip.Row { Label = Core.Loc.Defense, Head = true }); defense = true; }
                    tip.Rows.Add(colon < 0 ? new Tip.Row { Label = line, Head = !line.StartsWith(Localization.instance.Localize("$item_")) } : new Tip.Row { Label = line.Substring(0, colon + 1), Value = line.Substring(colon + 2) });
                }
                return tip;
            }
            /// <summary>The rows grouped into sections, a new one at each head.</summary>
            public static List<List<Tip.Row>> Sections(Tip tip)
            {
                var sections = new List<List<Tip.Row>>();
                foreach (Tip.Row row in tip.Rows)
                {
                    if (row.Head || sections.Count == 0) sections.Add(new List<Tip.Row>());
                    sections[sections.Count - 1].Add(row);
                }
                return sections;
            }
        }
    }
}
