using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    internal static class HarvestMaster
    {
        internal static string ProcText(bool mining)
        {
            string headline = mining ? BattleElement.Local("Diamond Strike!", "Алмазное Попадание!", "Діамантове Влучання!") : BattleElement.Local("Precision Strike!", "Ювелирный Удар!", "Ювелірний Удар!");
            return "<size=275%><color=" + (mining ? "#B83B50" : "#73E560") + "><b>" + headline + "</b></color></size>";
        }

        /// <summary>
        /// Quality is clamped to 0..50 and doubled. Quality 3 gives 6%, 50 or more gives 100%, and
        /// 0 or below gives 0.
        /// </summary>
        internal static int Chance(int quality) => Math.Min(50, Math.Max(0, quality)) * 2;

        internal static bool Roll(int quality, float roll)
        {
            int chance = Chance(quality);
            // Expects roll in [0,1). A 100% chance succeeds whatever the roll.
            return chance == 100 || chance > 0 && roll < chance / 100f;
        }

        internal static bool Eligible(HitData hit, int tier, bool mining)
        {
            // Qualifies only a melee hit by the local player whose tool meets the tier, with the
            // matching skill, positive chop or pickaxe damage, and item level at least 1.
            if (StationLimits.Active && hit != null && hit.GetAttacker() != null && hit.GetAttacker() == Player.m_localPlayer && !hit.m_ranged && hit.m_toolTier >= tier && (mining ? hit.m_skill.ToString() == "Pickaxes" : hit.m_skill.ToString() == "Axes" || hit.m_skill.ToString() == "WoodCutting") && (mining ? hit.m_damage.m_pickaxe : hit.m_damage.m_chop) > 0f) return hit.m_itemLevel >= 1;
            return false;
        }

        internal static HitData Lethal(HitData hit, bool mining)
        {
            HitData lethal = hit.Clone();
            lethal.m_radius = 0f;
            // The marker rides in m_statusEffectHash. HarvestFeedback.Begin checks it during the
            // damage RPC to swap the damage number for proc text.
            lethal.m_statusEffectHash = mining ? HarvestFeedback.Mine : HarvestFeedback.Wood;
            // Marks are keyed by instance, so the clone needs its own copy of the source's mark.
            HarvestCompatibility.Copy(hit, lethal);
            // Only the damage type for this resource is raised. Other damage types keep their
            // cloned values.
            if (mining) lethal.m_damage.m_pickaxe = 1000000000f; else lethal.m_damage.m_chop = 1000000000f;
            return lethal;
        }

        private static int Tier(object obj) => (int)AccessTools.Field(obj.GetType(), "m_minToolTier").GetValue(obj);

        internal static void Tree(object obj, ref HitData hit)
        {
            if (!Eligible(hit, Tier(obj), false)) return;
            if (!HarvestCompatibility.Roll(hit, false)) return;
            hit = Lethal(hit, false);
        }

        internal static bool Vein(Component rock, HitData hit, bool modern)
        {
            if (!Eligible(hit, Tier(rock), true)) return true;
            ZNetView view = AccessTools.Field(rock.GetType(), "m_nview").GetValue(rock) as ZNetView;
            if (!view || !view.IsValid()) return true;
            // MineRock5 areas hold their collider in m_collider. For MineRock the entries
            // themselves are colliders.
            System.Collections.IEnumerable source = AccessTools.Field(rock.GetType(), "m_hitAreas").GetValue(rock) as System.Collections.IEnumerable;
            if (source == null) return true;
            List<Collider> colliders = new List<Collider>();
            int hitIndex = -1;
            foreach (object area in source)
            {
                Collider collider = modern ? area == null ? null : AccessTools.Field(area.GetType(), "m_collider").GetValue(area) as Collider : area as Collider;
                if (collider && collider == hit.m_hitCollider) hitIndex = colliders.Count;
                // Null or missing colliders are still added, so list positions keep matching the
                // area indices sent in the RPC.
                colliders.Add(collider);
            }
            if (hitIndex < 0 || !HarvestCompatibility.Roll(hit, true)) return true;
            bool first = false;
            for (int step = 0; step < colliders.Count; step++)
            {
                // Visits the struck area first, then the rest in their original order without it.
                // With hitIndex 2 and four areas, steps 0 to 3 map to indices 2, 0, 1, 3.
                int index = step == 0 ? hitIndex : step <= hitIndex ? step - 1 : step;
                Collider collider = colliders[index];
                if (!collider || !collider.gameObject.activeInHierarchy) continue;
                // Rechecked on each step because an earlier RPC in this loop can leave the view
                // invalid.
                if (!view || !view.IsValid()) break;
                HitData impact = Lethal(hit, true);
                // Only the first impact sent carries the Mine marker and the real hit point. Later
                // ones are Silent, so a vein shows one popup. "first" becomes true once one impact
                // has been sent.
                impact.m_statusEffectHash = first ? HarvestFeedback.Silent : HarvestFeedback.Mine;
                impact.m_hitCollider = collider;
                impact.m_point = first ? collider.bounds.center : hit.m_point;
                // The RPC gets the area's original index, not the step, so it addresses the same
                // area the collider came from.
                view.InvokeRPC(modern ? "RPC_Damage" : "Hit", impact, index);
                first = true;
            }
            // Returning false skips the original Damage even when every area was inactive and no
            // RPC went out.
            return false;
        }

        internal static string Description(ItemDrop.ItemData item, int quality)
        {
            // Text appears only on single-stack items that are not destroyed when broken, with the
            // Pickaxes or Axes skill.
            if (!StationLimits.Active || item == null || item.m_shared == null || item.m_shared.m_maxStackSize != 1 || item.m_shared.m_destroyBroken) return "";
            string skill = item.m_shared.m_skillType.ToString();
            bool mining = skill == "Pickaxes";
            if (!mining && skill != "Axes") return "";
            int chance = Chance(quality);
            if (chance == 0) return "";
            return "\n\n<color=orange>" + (mining ? BattleElement.Local("Master Miner", "Мастер Шахтёр", "Майстер Шахтар") : BattleElement.Local("Master Lumberjack", "Мастер Лесоруб", "Майстер Лісоруб")) + "</color>\n" + chance + "%" + (mining ? BattleElement.Local(" chance to break the entire struck vein.", " шанс разрушить всю поражённую жилу.", " шанс зруйнувати всю вражену жилу.") : BattleElement.Local(" chance to fell the struck tree or break the struck log.", " шанс срубить поражённое дерево или разрушить поражённое бревно.", " шанс зрубати вражене дерево або зруйнувати вражену колоду.")) + "\n" + BattleElement.Local("Adds to the matching PathOfValheiman one-hit chance, up to 100%.", "Складывается с соответствующим шансом мгновенной добычи PathOfValheiman, максимум 100%.", "Додається до відповідного шансу миттєвого добування PathOfValheiman, максимум 100%.") + "\n" + BattleElement.Local("Required tool tier still applies.", "Требуемый ранг инструмента сохраняется.", "Потрібний ранг інструмента зберігається.");
        }

        /// <summary>
        /// Priority 800 puts this prefix ahead of default-priority prefixes. Replacing the ref
        /// HitData means later prefixes and the original see the new hit.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        private static class StandingTree { [HarmonyPrefix, HarmonyPriority(800)] private static void Prefix(TreeBase __instance, ref HitData __0) => Tree(__instance, ref __0); }
        [HarmonyPatch(typeof(TreeLog), "Damage")]
        private static class Log { [HarmonyPriority(800), HarmonyPrefix] private static void Prefix(TreeLog __instance, ref HitData __0) => Tree(__instance, ref __0); }
        /// <summary>
        /// Vein returning false skips the original Damage, and true lets it run.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static class OldVein { [HarmonyPrefix, HarmonyPriority(800)] private static bool Prefix(MineRock __instance, HitData __0) => Vein(__instance, __0, false); }
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        private static class NewVein { [HarmonyPriority(800), HarmonyPrefix] private static bool Prefix(MineRock5 __instance, HitData __0) => Vein(__instance, __0, true); }
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class Tooltip { [HarmonyPostfix] private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result) { __result = __result + Description(__0, __1); } }
    }

    internal static class HarvestCompatibility
    {
        /// <summary>
        /// Weak keys let a mark vanish with its HitData instead of keeping hits alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, Mark> handled = new System.Runtime.CompilerServices.ConditionalWeakTable<HitData, Mark>();
        private static System.Reflection.MethodInfo stats, get, chance;
        private static object treeStat, oreStat;
        private static bool installed, failed;

        /// <summary>
        /// Quality 10 gives 0.20, and with extra 0.15 the total is 0.35. Quality 45 with extra 0.2
        /// is capped at 1. Negative, NaN or infinite extras count as 0.
        /// </summary>
        internal static float Combined(int quality, float extra) => Math.Min(1f, HarvestMaster.Chance(quality) / 100f + Math.Max(0f, float.IsNaN(extra) || float.IsInfinity(extra) ? 0f : extra));

        internal static void Install()
        {
            if (installed || failed) return;
            Type gathering = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Gathering");
            // Without the other mod this returns before setting failed, so the type lookup repeats
            // on every roll.
            if (gathering == null) return;
            try
            {
                Type stat = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Stat");
                Type statSet = OptionalTypes.Find("PathOfValheiman", "PassiveTree.StatSet");
                Type masteries = OptionalTypes.Find("PathOfValheiman", "PassiveTree.ResourceMasteries");
                stats = AccessTools.Method(gathering, "get_S", Type.EmptyTypes);
                get = AccessTools.Method(statSet, "Get", new Type[] { stat });
                chance = AccessTools.Method(masteries, "OneHitChance", new Type[] { typeof(float) });
                var method = AccessTools.Method(gathering, "TryOneHit", new Type[] { typeof(HitData), stat, typeof(bool), typeof(float) });
                treeStat = Enum.Parse(stat, "TreeOneHitChance");
                oreStat = Enum.Parse(stat, "OreBlockOneHitChance");
                // Enum.Parse above already throws on a missing stat name. Any failure here sets
                // failed, and installing is never tried again.
                if (stats == null || get == null || chance == null || method == null) throw new InvalidOperationException("Harvest API changed");
                new Harmony("local.valheim.ultimateupgrades.harvest.compat").Patch(method, new HarmonyMethod(typeof(HarvestCompatibility), "SkipHandled"));
                installed = true;
            }
            catch (Exception exception) { failed = true; Debug.LogWarning("[VUU] Harvest chance compatibility unavailable: " + exception.Message); }
        }

        internal static bool Roll(HitData hit, bool mining)
        {
            Install();
            float extra = 0f;
            if (installed)
            {
                try
                {
                    object values = stats.Invoke(null, null);
                    if (values != null) extra = (float)chance.Invoke(null, new object[] { (float)get.Invoke(values, new[] { mining ? oreStat : treeStat }) });
                    // ConditionalWeakTable.Add throws on an existing key, so any earlier mark is
                    // removed first. A mark is set only after the stat read succeeded.
                    handled.Remove(hit);
                    handled.Add(hit, new Mark { Mining = mining });
                }
                catch (Exception exception) { if (!failed) Debug.LogWarning("[VUU] Harvest chance read failed: " + exception.Message); failed = true; }
            }
            float final = Combined(hit.m_itemLevel, extra);
            return final >= 1f || final > 0f && UnityEngine.Random.value < final;
        }

        internal static void Copy(HitData source, HitData target) { if (handled.TryGetValue(source, out Mark mark)) { handled.Remove(target); handled.Add(target, new Mark { Mining = mark.Mining }); } }
        /// <summary>
        /// Returns false, skipping TryOneHit, only when three things hold: Roll marked this hit,
        /// the bool argument differs from mark.Mining, and the stat equals the marked one. Every
        /// other call runs unchanged.
        /// </summary>
        private static bool SkipHandled(HitData __0, object __1, bool __2) => !StationLimits.Active || __0 == null || (!handled.TryGetValue(__0, out Mark mark) || mark.Mining == __2) || !object.Equals(__1, mark.Mining ? oreStat : treeStat);

        private sealed class Mark { internal bool Mining; }
    }

    internal static class HarvestFeedback
    {
        internal const int Wood = -1942300101, Mine = -1942300102, Silent = -1942300103;
        [ThreadStatic] private static Context current;
        /// <summary>
        /// Any other hash, or a null hit, clears the context for this RPC. The previous context is
        /// returned, so nested RPCs get it back in End.
        /// </summary>
        internal static Context Begin(HitData hit) { Context previous = current; int mark = hit == null ? 0 : hit.m_statusEffectHash; current = mark == Wood || mark == Mine || mark == Silent ? new Context { Marker = mark } : null; return previous; }
        internal static void End(Context previous) => current = previous;
        /// <summary>
        /// Inside a marked RPC every positive damage number is suppressed. Only the first becomes
        /// proc text, and never under Silent. Zero or negative damage falls through to the normal
        /// display.
        /// </summary>
        internal static bool Replace(float damage, out string text) { text = null; if (current == null || damage <= 0f) return false; if (!current.Shown && current.Marker != Silent) text = HarvestMaster.ProcText(current.Marker == Mine); current.Shown = true; return true; }
        internal sealed class Context { internal int Marker; internal bool Shown; }
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class Tree { [HarmonyPrefix] private static void Prefix(HitData __1, out Context __state) => __state = Begin(__1); [HarmonyFinalizer] private static void Finalizer(Context __state) => End(__state); }
        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        private static class Log { [HarmonyPrefix] private static void Prefix(HitData __1, out Context __state) => __state = Begin(__1); [HarmonyFinalizer] private static void Finalizer(Context __state) => End(__state); }
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static class OldMine { [HarmonyPrefix] private static void Prefix(HitData __1, out Context __state) => __state = Begin(__1); [HarmonyFinalizer] private static void Finalizer(Context __state) => End(__state); }
        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        private static class NewMine { [HarmonyPrefix] private static void Prefix(HitData __1, out Context __state) => __state = Begin(__1); [HarmonyFinalizer] private static void Finalizer(Context __state) => End(__state); }
        [HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText), typeof(DamageText.TextType), typeof(Vector3), typeof(float), typeof(bool))]
        private static class Floating { [HarmonyPrefix] private static bool Prefix(DamageText __instance, DamageText.TextType __0, Vector3 __1, float __2, bool __3) { if (!Replace(__2, out string text)) return true; if (text != null) __instance.ShowText(__0, __1, text, __3); return false; } }
    }

    internal static class EffectPopups
    {
        private static readonly System.Reflection.FieldInfo Texts = AccessTools.Field(typeof(DamageText), "m_worldTexts");
        internal static string HailText() => "<size=275%><color=#4287FF><b>" + BattleElement.Local("Hail!", "Град!", "Град!") + "</b></color></size>";
        /// <summary>
        /// Recognizes text that is already large, such as proc and hail popups, by color tag or
        /// headline. That text skips the 1.2 size boost in Attach. If a headline or color changes
        /// in ProcText or HailText, it must change here too.
        /// </summary>
        internal static bool Extended(string text) => !string.IsNullOrEmpty(text) && (text.Contains("<size=120%><b>") || text.Contains("<color=#B83B50>") || text.Contains("<color=#4287FF>") && (text.Contains("Град!") || text.Contains("Hail!")) || text.Contains("Ювелирный Удар!") || text.Contains("Увелирный Удар!") || text.Contains("Ювелірний Удар!") || text.Contains("Precision Strike!") || text.Contains("Алмазное Попадание!") || text.Contains("Діамантове Влучання!") || text.Contains("Diamond Strike!"));

        [HarmonyPatch(typeof(DamageText), "AddInworldText")]
        private static class Lifetime
        {
            /// <summary>
            /// Records the list length before the call, so the postfix touches only entries this
            /// call added.
            /// </summary>
            [HarmonyPrefix] private static void Prefix(DamageText __instance, out int __state) => __state = Texts.GetValue(__instance) is System.Collections.IList current ? current.Count : 0;
            [HarmonyPriority(0)]
            [HarmonyPostfix] private static void Postfix(DamageText __instance, Vector3 __1, string __3, int __state)
            {
                if (!StationLimits.Active) return;
                System.Collections.IList list = Texts.GetValue(__instance) as System.Collections.IList;
                if (list == null) return;
                // Walks backwards so RemoveAt does not shift entries not yet visited.
                for (int index = list.Count - 1; index >= __state; index--)
                {
                    object entry = list[index];
                    if (entry == null) continue;
                    System.Reflection.FieldInfo guiField = AccessTools.Field(entry.GetType(), "m_gui");
                    GameObject go = guiField == null ? null : guiField.GetValue(entry) as GameObject;
                    if (!go) continue;
                    System.Reflection.FieldInfo duration = AccessTools.Field(entry.GetType(), "m_duration");
                    if (duration != null) duration.SetValue(entry, 3f);
                    bool extended = Extended(__3);
                    // An attached entry leaves DamageText's list, and its object is then destroyed
                    // by EffectNotice. If attaching fails, the entry stays with DamageText at a 3
                    // s duration.
                    if (EffectNotice.Attach(go, __1, extended)) list.RemoveAt(index);
                }
            }
        }
    }

    internal sealed class EffectNotice : MonoBehaviour
    {
        internal const float Duration = 3f;
        private static readonly List<EffectNotice> Active = new List<EffectNotice>();
        private static int nextOrder, layoutFrame = -1;
        private int order;
        private double amount;
        private string kind;
        private Vector3 placed;
        private bool visible;
        private TMPro.TMP_Text label;
        private TMPro.TMP_FontAsset font;
        private Vector3 origin;
        private float elapsed;
        private Material material;
        private bool ready;
        /// <summary>
        /// Fully opaque for the first two seconds, then a linear fade. At 2.5 s the opacity is 0.5.
        /// </summary>
        internal static float Opacity(float time) => Mathf.Clamp01(Duration - time);
        internal static bool Expired(float time) => time >= Duration;

        internal static bool Attach(GameObject go, Vector3 position, bool extended)
        {
            TMPro.TMP_Text label = go.GetComponent<TMPro.TMP_Text>();
            if (!label) return false;
            TMPro.TMP_FontAsset font = CombatFont.Get();
            if (!font) font = label.font;
            if (!font || !font.material) return false;
            EffectNotice notice = go.AddComponent<EffectNotice>();
            notice.label = label;
            notice.origin = position;
            notice.font = font;
            // Each notice styles its own material copy, leaving the font's shared material
            // unchanged. OnDestroy destroys the copy.
            notice.material = new Material(font.material);
            CombatFont.Style(notice.material);

            label.font = font;
            label.fontSharedMaterial = notice.material;
            label.richText = true;
            label.fontStyle = TMPro.FontStyles.Normal;
            label.raycastTarget = false;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.overflowMode = TMPro.TextOverflowModes.Overflow;
            label.rectTransform.sizeDelta = new Vector2(1000f, 220f);
            if (!extended) label.fontSize *= 1.2f;
            Color color = label.color;
            color.a = 1f;
            label.color = color;
            notice.order = nextOrder++;
            notice.amount = PopupColumn.Amount(label.text);
            notice.kind = PopupColumn.Kind(label.text);
            Active.Add(notice);
            // Lets a notice added after this frame's layout still be arranged in this frame.
            layoutFrame = -1;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            // Stays hidden until LateUpdate has arranged and positioned it.
            label.enabled = false;
            go.SetActive(true);
            return true;
        }

        private void RestoreStyle()
        {
            CombatFont.Isolate(label);
            // Reparenting happens every frame. Style is reapplied only if the font or material was
            // replaced since it was last set.
            if (ready && label.font == font && label.fontSharedMaterial == material) return;
            label.font = font;
            label.fontSharedMaterial = material;
            label.richText = true;
            label.fontStyle = TMPro.FontStyles.Normal;
            label.UpdateMeshPadding();
            label.SetMaterialDirty();
            label.SetVerticesDirty();
            ready = true;
        }

        private void LateUpdate()
        {
            elapsed += Time.deltaTime;
            if (Expired(elapsed) || !label) { Destroy(gameObject); return; }
            RestoreStyle();
            Camera camera = Utils.GetMainCamera();
            if (!camera) { label.enabled = false; return; }
            Arrange(camera);
            label.enabled = visible;
            transform.position = placed;
            Color color = label.color;
            color.a = Opacity(elapsed);
            label.color = color;
        }

        private static void Arrange(Camera camera)
        {
            // The first notice updated in a frame lays out all of them. The rest reuse that
            // result.
            if (layoutFrame == Time.frameCount) return;
            layoutFrame = Time.frameCount;
            List<PopupColumn.Row> rows = new List<PopupColumn.Row>();
            List<EffectNotice> visibleNotices = new List<EffectNotice>();
            foreach (EffectNotice notice in Active)
            {
                if (!notice || !notice.label || Expired(notice.elapsed)) continue;
                // Rises 0.12 world units per second above its origin.
                Vector3 screen = Utils.WorldToScreenPointScaled(camera, notice.origin + Vector3.up * (notice.elapsed * 0.12f));
                // Notices behind the camera or off screen are left out of layout and hidden.
                notice.visible = screen.z >= 0f && screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
                if (!notice.visible) continue;
                Vector2 preferred = notice.label.GetPreferredValues(notice.label.text);
                Vector3 scale = notice.label.rectTransform.lossyScale;
                rows.Add(new PopupColumn.Row
                {
                    X = screen.x,
                    Y = screen.y,
                    Width = Mathf.Max(20f, preferred.x * Mathf.Abs(scale.x)),
                    Height = Mathf.Max(20f, preferred.y * Mathf.Abs(scale.y)),
                    Value = notice.amount,
                    Order = notice.order,
                    Kind = notice.kind
                });
                visibleNotices.Add(notice);
                notice.placed = screen;
            }
            // rows and visibleNotices are parallel lists. Row i must still belong to
            // visibleNotices[i] when OutX and OutY are read back below.
            PopupColumn.Arrange(rows, Screen.width, Screen.height);
            for (int index = 0; index < rows.Count; index++)
            {
                Vector3 place = visibleNotices[index].placed;
                place.x = rows[index].OutX;
                place.y = rows[index].OutY;
                visibleNotices[index].placed = place;
            }
        }

        private void OnDestroy()
        {
            Active.Remove(this);
            layoutFrame = -1;
            if (material) Destroy(material);
        }
    }

    internal static class CombatFont
    {
        private static TMPro.TMP_FontAsset font;
        private static readonly System.Reflection.FieldInfo Prefab = AccessTools.Field(typeof(DamageText), "m_worldTextBase");
        private static RectTransform layer;

        internal static TMPro.TMP_FontAsset Get()
        {
            // Cached after the first success. Returns null while no DamageText exists.
            if (font) return font;
            if (!DamageText.instance) return null;
            GameObject prefab = Prefab.GetValue(DamageText.instance) as GameObject;
            TMPro.TMP_Text source = prefab ? prefab.GetComponent<TMPro.TMP_Text>() : null;
            if (source) font = source.font;
            return font;
        }

        internal static void Isolate(TMPro.TMP_Text text)
        {
            if (!DamageText.instance) return;
            // Created once under DamageText, stretched to its full size, and recreated if
            // destroyed.
            if (!layer)
            {
                GameObject go = new GameObject("VUU Floating Text", typeof(RectTransform));
                layer = (RectTransform)go.transform;
                layer.SetParent(DamageText.instance.transform, false);
                layer.anchorMin = Vector2.zero;
                layer.anchorMax = Vector2.one;
                layer.offsetMin = Vector2.zero;
                layer.offsetMax = Vector2.zero;
            }
            // worldPositionStays keeps the label in place while moving it under the layer.
            if (text.transform.parent != layer) text.transform.SetParent(layer, true);
        }

        internal static void Style(Material material)
        {
            material.EnableKeyword("OUTLINE_ON");
            material.EnableKeyword("UNDERLAY_ON");
            Set(material, "_FaceDilate", 0.28f);
            Set(material, "_OutlineWidth", 0.18f);
            Set(material, "_OutlineSoftness", 0f);
            if (material.HasProperty("_OutlineColor")) material.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 1f));
            if (material.HasProperty("_UnderlayColor")) material.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.85f));
            Set(material, "_UnderlayOffsetX", 0.3f);
            Set(material, "_UnderlayOffsetY", -0.3f);
            Set(material, "_UnderlayDilate", 0.15f);
            Set(material, "_UnderlaySoftness", 0.25f);
            TMPro.ShaderUtilities.UpdateShaderRatios(material);
        }

        /// <summary>
        /// Properties the shader lacks are skipped.
        /// </summary>
        private static void Set(Material material, string property, float value) { if (material.HasProperty(property)) material.SetFloat(property, value); }
    }
}
