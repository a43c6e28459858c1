/*
 * Exercises this program's hooks into another UI plugin. Its types are reached by reflection from
 * that plugin's loaded assembly and driven through dynamic calls, because the test project has no
 * compile-time reference to them. It checks the comparison-table layout, the grouping of tooltip
 * rows, where the idol and dismantle tabs dock, and how custom skill names read in item tooltips.
 * Dispose leaves the station and clears status effects as well as the player.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs I2–I3 with the SeneaL-UI and Warrior_Glory stand-ins loaded beside the plugins.</summary>
    public class InterfaceTests : IDisposable
    {
        public InterfaceTests() { Game.Boot(); Game.ClearPlayer(); }
        public void Dispose() { Game.LeaveStation(); Game.ClearPlayer(); Game.Player.GetSEMan().GetStatusEffects().Clear(); }

        /// <summary>
        /// Resolves a nested type such as "Inv.CraftData+Row" inside the plugin's "SeneaLUI"
        /// namespace. A missing type throws, so a renamed class fails the test at once.
        /// </summary>
        static Type Senea(string name) { return Chainloader.PluginInfos["SeneaL-UI"].Instance.GetType().Assembly.GetType("SeneaLUI." + name, true); }
        /// <summary>
        /// Builds a List&lt;T&gt; for a type known only at run time; it is returned as dynamic so
        /// it can be passed to reflected methods.
        /// </summary>
        static dynamic List(Type element) { return Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(element)); }

        [Fact]
        public void ComparisonTableIsReflowedAndModifierRowsRead()
        {
            Type row = Senea("Inv.CraftData+Row");
            dynamic now = List(row), after = List(row);
            // Parse fills the current and upgraded rows for the wolf chest; the current rows are
            // expected to include its Frost modifier as "Resistant".
            Senea("Inv.CraftData").GetMethod("Parse").Invoke(null, new object[] { Game.Shared("ArmorWolfChest"), now, after });
            Assert.Contains(((IEnumerable)now).Cast<dynamic>(), r => r.Label == "Frost" && r.Value == "Resistant");
            dynamic view = Activator.CreateInstance(Senea("Inv.CraftView"));
            view._detailW = 500f;
            // Laying out at a 500-wide detail panel puts the first row's cells at x 160, 285, 305
            // and 450. Each row is at least 37 high, and the returned height covers all rows.
            float height = view.BuildCompare(now, after, 10f);
            dynamic first = view._cmp[0];
            Assert.Equal(new[] { 160f, 285f, 305f, 450f }, new float[] { first.Cur.rectTransform.anchoredPosition.x, first.Arrow.rectTransform.anchoredPosition.x, first.Value.rectTransform.anchoredPosition.x, first.Delta.rectTransform.anchoredPosition.x });
            Assert.True(first.Root.sizeDelta.y >= 37f);
            Assert.True(height >= view._cmp.Count * 37f);
        }

        [Fact]
        public void TipsGroupTotalsUnderDefense()
        {
            ItemDrop.ItemData chest = Game.Give("ArmorWolfChest", 4);
            Game.Player.EquipItem(chest);
            dynamic tip = Senea("Inv.Tips").GetMethod("ForItem").Invoke(null, new object[] { chest });
            var rows = ((IEnumerable)tip.Rows).Cast<dynamic>().ToList();
            int total = rows.FindIndex(r => r.Label == "Total Resistances");
            // The eight rows right after "Total Resistances" must all be indented, and the nearest
            // heading above that row must be "Defense".
            Assert.All(rows.GetRange(total + 1, 8), r => Assert.True(r.Indent));
            Assert.Equal("Defense", rows.Take(total).Last(r => r.Head).Label);
            dynamic degree = Activator.CreateInstance(Senea("Inv.Tip"));
            Type tipRow = Senea("Inv.Tip+Row");
            dynamic heading = Activator.CreateInstance(tipRow), claim = Activator.CreateInstance(tipRow);
            heading.Label = "Resistant VS Fire"; heading.Value = ""; claim.Label = "Fire:"; claim.Value = "+50%";
            degree.Rows.Add(heading); degree.Rows.Add(claim);
            // Sections rewrites a modifier heading: its label becomes "Damage modifier", the old
            // label moves into its value, and the row below it is indented.
            Senea("Inv.Tips").GetMethod("Sections").Invoke(null, new object[] { degree });
            Assert.Equal("Damage modifier", heading.Label);
            Assert.Equal("Resistant VS Fire", heading.Value);
            Assert.True(claim.Indent);
        }

        [Fact]
        public void IdolAndDismantleTabsDockInTheTabRowOrFallBack()
        {
            Game.AtStation("forge");
            RectTransform row = (RectTransform)Senea("Inv.TabRow").GetField("Current").GetValue(null);
            var idols = (RectTransform)row.Find("VUU_ProtectionTab");
            // The idol tab sits at x = 3*150 + 140 + 8 = 598 in the tab row.
            Assert.Equal(new Vector2(3 * 150 + 140 + 8, 0), idols.anchoredPosition);
            Assert.NotNull(row.Find("VUU_SalvageTab"));
            // Hiding the tab row makes the fallback "VUU_VanillaProtection" show up within 60
            // frames. The row is reactivated afterwards so later tests find it visible.
            row.gameObject.SetActive(false);
            Game.Frames(60);
            Assert.Contains(Resources.FindObjectsOfTypeAll<RectTransform>(), r => r.name == "VUU_VanillaProtection" && r.gameObject.activeInHierarchy);
            row.gameObject.SetActive(true);
        }

        [Fact]
        public void CustomSkillsAreNamedAsWarriorGloryNamesThem()
        {
            ItemDrop.ItemData scythe = Game.Shared("SwordIron").Clone();
            // Skill type 1001 is not a base-game enum member. Its name must come from the other
            // plugin's naming, in English and in Russian.
            scythe.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon, m_skillType = (Skills.SkillType)1001 };
            Assert.Contains("Scythes: <color=orange>+10</color>", ItemDrop.ItemData.GetTooltip(scythe, 10, false, 0));
            using (Game.Language("Russian")) Assert.Contains("Косы: <color=orange>+10</color>", ItemDrop.ItemData.GetTooltip(scythe, 10, false, 0));
        }
    }
}
