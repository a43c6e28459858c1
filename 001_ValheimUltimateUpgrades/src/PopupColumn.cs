/*
 * Lays out floating modifier callouts on screen so they do not overlap. Each callout is a Row with
 * an anchor, a size, a value and a kind. Kind and Amount read the kind and the number back from
 * the callout's rich text, and Tagged embeds a kind explicitly. Arrange starts with one column per
 * row and lets Place compute centres for every column. It then merges any two columns that are
 * near or overlapping, and repeats until no pair merges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValheimUltimateUpgrades;

        /// <summary>Collision-free ownership columns for native modifier callouts.</summary>
        internal static class PopupColumn
        {
                /// <summary>
                /// X and Y are the anchor a callout belongs to, and OutX and OutY are the centre
                /// Place assigns. Value sorts rows within a stack, largest first, and Order breaks
                /// ties.
                /// </summary>
                internal sealed class Row
                {
                        internal float X;
                        internal float Y;
                        internal float Width;
                        internal float Height;
                        internal double Value;
                        internal int Order;
                        internal string Kind = "Physical";
                        internal float OutX;
                        internal float OutY;
                }

                internal static string Kind(string text)
                {
                        // An explicit link tag written by Tagged wins over every check below.
                        Match tag = Regex.Match(text ?? "", @"<link=""vuu-kind:([A-Za-z]+)"">");
                        if (tag.Success) return tag.Groups[1].Value;
                        // Checks run in order. A leading plus after tags are stripped means
                        // Healing. Text with no digits, where Amount gives -1, means Notice.
                        // Colour codes are then searched case-insensitively by upper-casing, so
                        // "<color=#ff963f>12</color>" gives Fire.
                        string plain = Regex.Replace(text ?? "", "<[^>]*>", "").Trim();
                        if (plain.StartsWith("+")) return "Healing";
                        if (Amount(text) < 0.0) return "Notice";
                        string value = (text ?? "").ToUpperInvariant();
                        if (value.Contains("#FF963F")) return "Fire";
                        if (value.Contains("#80D8FF")) return "Frost";
                        if (value.Contains("#4EE4CC")) return "Spirit";
                        if (value.Contains("#73E560")) return "Poison";
                        return "Physical";
                }

                internal static string Tagged(string text, string kind)
                {
                        return "<link=\"vuu-kind:" + kind + "\">" + text + "</link>";
                }

                internal static double Amount(string text)
                {
                        string plain = Regex.Replace(text ?? "", "<[^>]*>", "");
                        // Only the first digit run is taken, with an optional dot or comma
                        // fraction. No sign is matched, so "-7" reads as 7, and "1,5" parses as
                        // 1.5 once the comma becomes a dot. Text without digits returns -1.
                        Match target = Regex.Match(plain, @"\d+(?:[.,]\d+)?");
                        double amount;
                        return target.Success && double.TryParse(target.Value.Replace(',', '.'),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out amount)
                                ? amount : -1.0;
                }

                /// <summary>Merges nearby callouts into shared columns and lays each
                /// column out left to right and bottom to top.</summary>
                internal static void Arrange(List<Row> rows, float screenWidth, float screenHeight)
                {
                        // Each row starts alone in its own column; with no rows, the loop runs
                        // once and does nothing.
                        List<List<Row>> columns = new List<List<Row>>();
                        foreach (Row row in rows) columns.Add(new List<Row> { row });
                        bool merged = true;
                        while (merged)
                        {
                                merged = false;
                                // Every column is placed before the pair checks. The overlap test
                                // therefore uses current output positions, and once a pass merges
                                // nothing, every row already holds its final OutX and OutY.
                                foreach (List<Row> group in columns) Place(group, screenWidth, screenHeight);
                                for (int i = 0; i < columns.Count && !merged; i++)
                                {
                                        for (int j = i + 1; j < columns.Count && !merged; j++)
                                        {
                                                bool close = false;
                                                // Anchors count as close when their horizontal gap
                                                // is below half the summed widths plus 12, but never
                                                // below 160, and their vertical gap is below 140.
                                                // For example, two 100-wide rows 150 apart in X and
                                                // 50 apart in Y merge.
                                                foreach (Row first in columns[i])
                                                foreach (Row second in columns[j])
                                                        if (Math.Abs(first.X - second.X)
                                                                < Math.Max((first.Width + second.Width) * 0.5f + 12f, 160f)
                                                                && Math.Abs(first.Y - second.Y) < 140f)
                                                                close = true;
                                                // Placed boxes also count as close when they come
                                                // within 12 px of each other horizontally and 8 px
                                                // vertically.
                                                foreach (Row first in columns[i])
                                                foreach (Row second in columns[j])
                                                        if (Math.Abs(first.OutX - second.OutX)
                                                                < (first.Width + second.Width) * 0.5f + 12f
                                                                && Math.Abs(first.OutY - second.OutY)
                                                                < (first.Height + second.Height) * 0.5f + 8f)
                                                                close = true;
                                                if (!close) continue;
                                                // Only one merge happens per pass, after which every
                                                // column is placed again. Each merge removes a
                                                // column, so there are at most rows.Count - 1
                                                // merges.
                                                columns[i].AddRange(columns[j]);
                                                columns.RemoveAt(j);
                                                merged = true;
                                        }
                                }
                        }
                }

                private static void Place(List<Row> group, float screenWidth, float screenHeight)
                {
                        // Each kind gets one stack, and stacks are ordered by kind name with
                        // ordinal comparison; a null Kind joins Physical.
                        List<List<Row>> stacks = group.GroupBy(r => r.Kind ?? "Physical")
                                .OrderBy(g => g.Key, System.StringComparer.Ordinal)
                                .Select(g => g.OrderByDescending(r => r.Value)
                                        .ThenBy(r => r.Order).ToList()).ToList();
                        float x = group.Average(r => r.X), y = group.Average(r => r.Y);
                        float total = stacks.Sum(c => c.Max(r => r.Width)) + 20 * (stacks.Count - 1);
                        float maxHeight = stacks.Max(c => c.Sum(r => r.Height) + 8 * (c.Count - 1));
                        // Kept 8 px inside both edges. When the block is wider than the screen,
                        // the left margin wins. With screenWidth 1920, total 200 and x 1900, startX is
                        // 1712.
                        float startX = Math.Max(8, Math.Min(screenWidth - total - 8, x - total * 0.5f));
                        // Keeps the tallest stack within 8 px margins. If it cannot fit, the screenHeight -
                        // 8 bound wins.
                        float startY = Math.Min(screenHeight - 8, Math.Max(maxHeight + 8, y + maxHeight * 0.5f));
                        foreach (List<Row> stack in stacks)
                        {
                                float width = stack.Max(r => r.Width);
                                // Each stack starts at startY, and each next row sits its height
                                // plus 8 lower. With startY 500 and two rows 30 high, OutY is 485
                                // and then 447.
                                float cy = startY;
                                foreach (Row row in stack)
                                {
                                        row.OutX = startX + width * 0.5f;
                                        row.OutY = cy - row.Height * 0.5f;
                                        cy -= row.Height + 8f;
                                }
                                startX += width + 20f;
                        }
                }
        }
