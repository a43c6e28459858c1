/*
 * Reworks the game's floating combat and gathering numbers through Harmony patches. For gathering
 * hits, HarvestCompatibility rolls the one-hit chance from the tool chance plus an optional add-on
 * bonus read by reflection, and marks each rolled hit so the add-on's own roll can be skipped.
 * HarvestFeedback swaps the numeric popup raised during a marked hit's RPC for a harvest label.
 * CombatFeedback captures damage text raised inside Character.ApplyDamage and reissues it with
 * tint, kill and critical markup once the new health is known; health spent through UseHealth gets
 * its own popup. EffectPopups hands each new world text to EffectNotice, which owns its lifetime,
 * restyles it through CombatFont, and lays out all live notices together through PopupColumn once
 * per frame. Per-call state lives in thread-static contexts that prefixes set and finalizers
 * restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    // Combines the tool's harvest chance with an optional passive-tree bonus and marks the
    // hits rolled here so the other mod's own one-hit roll can be skipped for them.
    internal static class HarvestCompatibility
    {
        /// <summary>
        /// Reflected handles into the optional add-on, resolved once by Install: stats returns a
        /// stat set, get reads one stat from it, and chance turns that stat into an extra fraction.
        /// </summary>
        private static MethodInfo stats, get, chance;
        private static object treeStat, oreStat;
        /// <summary>
        /// Once failed is set, Install never retries. ReadChance also sets failed, but that leaves
        /// installed true, so later reads are still attempted and only the first warning is logged.
        /// </summary>
        private static bool installed, failed;

        /// <summary>
        /// Adds the tool chance, divided by 100, to a non-negative, finite extra fraction and caps
        /// the sum at 1. For example, a tool chance of 30 and an extra of 0.25 give 0.55, while 90
        /// and 0.2 give 1.
        /// </summary>
        internal static float Combined(int quality, float extra)
        {
            if (float.IsNaN(extra) || float.IsInfinity(extra)) { extra = 0f; }
            return Math.Min(1f, HarvestMaster.Chance(quality) / 100f + Math.Max(0f, extra));
        }

        /// <summary>
        /// Idempotent. When the add-on type is absent it returns without setting either flag, so
        /// later calls look for it again.
        /// </summary>
        internal static void Install()
        {
            if (installed || failed) { return; }
            Type owner = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Gathering");
            if (owner == null) { return; }
            try
            {
                Type stat = OptionalTypes.Find("PathOfValheiman", "PassiveTree.Stat");
                Type set = OptionalTypes.Find("PathOfValheiman", "PassiveTree.StatSet");
                Type masteries = OptionalTypes.Find("PathOfValheiman", "PassiveTree.ResourceMasteries");
                stats = AccessTools.Method(owner, "get_S", Type.EmptyTypes);
                get = AccessTools.Method(set, "Get", new Type[] { stat });
                chance = AccessTools.Method(masteries, "OneHitChance", new Type[] { typeof(float) });
                MethodInfo roll = AccessTools.Method(owner, "TryOneHit",
                    new Type[] { typeof(HitData), stat, typeof(bool), typeof(float) });
                // Enum.Parse throws if the stat names are missing. Any member that resolves to
                // null is turned into an exception just below, so every mismatch ends in the
                // single catch.
                treeStat = Enum.Parse(stat, "TreeOneHitChance");
                oreStat = Enum.Parse(stat, "OreBlockOneHitChance");
                if (stats == null || get == null || chance == null || roll == null)
                {
                    throw new InvalidOperationException("Harvest API changed");
                }
                // SkipHandled becomes a prefix on the add-on's TryOneHit, so a false return there
                // skips the add-on's own roll.
                new Harmony("local.valheim.ultimateupgrades.harvest.compat").Patch(roll,
                    new HarmonyMethod(typeof(HarvestCompatibility), "SkipHandled"));
                installed = true;
            }
            catch (Exception error)
            {
                failed = true;
                Debug.LogWarning("[VUU] Harvest chance compatibility unavailable: " + error.Message);
            }
        }

        /// <summary>
        /// Returns true whenever the add-on was reached, even if its stat set is null, in which
        /// case extra stays 0. The chain is stats() to a set, get(set, ore or tree stat) to a
        /// float, and chance(float) to the extra fraction.
        /// </summary>
        private static bool ReadChance(bool mining, out float extra)
        {
            Install();
            extra = 0f;
            if (!installed) { return false; }
            try
            {
                object calculated = stats.Invoke(null, null);
                if (calculated != null)
                {
                    extra = (float)chance.Invoke(null,
                        new object[] { (float)get.Invoke(calculated, new object[] { mining ? oreStat : treeStat }) });
                }
                return true;
            }
            catch (Exception error)
            {
                if (!failed) { Debug.LogWarning("[VUU] Harvest chance read failed: " + error.Message); }
                failed = true;
                return false;
            }
        }

        /// <summary>
        /// Returns the merged chance as a percentage for display. A failed read simply contributes
        /// no extra.
        /// </summary>
        internal static float DisplayChance(int quality, bool mining)
        {
            float extra;
            ReadChance(mining, out extra);
            return Combined(quality, extra) * 100f;
        }

        /// <summary>
        /// Any old mark on this HitData is dropped first, so a reused hit object cannot keep a
        /// stale mark. A new mark is added only when the bonus was actually read, so the add-on's
        /// roll is suppressed only when its chance has been merged here. A chance of 1 or more
        /// always succeeds without drawing a random number, and 0 never does. With 0.55, a
        /// Random.value of 0.4 succeeds.
        /// </summary>
        internal static bool Roll(HitData hit, bool mining)
        {
            handled.Remove(hit);
            float extra;
            if (ReadChance(mining, out extra)) { handled.Add(hit, new Mark { Mining = mining }); }
            float tool = Combined(hit.m_itemLevel, extra);
            return tool >= 1f || (tool > 0f && UnityEngine.Random.value < tool);
        }

        /// <summary>
        /// Carries a mark from one hit object to another. ConditionalWeakTable.Add throws on a
        /// duplicate key, so any existing entry for the target is removed first.
        /// </summary>
        internal static void Copy(HitData source, HitData target)
        {
            Mark mark;
            if (!handled.TryGetValue(source, out mark)) { return; }
            handled.Remove(target);
            handled.Add(target, new Mark { Mining = mark.Mining });
        }

        /// <summary>
        /// Keys are held weakly, so a mark disappears with its HitData and the table needs no
        /// cleanup.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, Mark> handled
            = new System.Runtime.CompilerServices.ConditionalWeakTable<HitData, Mark>();

        /// <summary>
        /// Parameters bind by position to TryOneHit's hit, stat, bool and float. The add-on's roll
        /// is skipped only when the hit is marked, the mark's Mining differs from the bool
        /// argument, and the stat argument equals oreStat for a mining mark or treeStat otherwise.
        /// For example, a mining mark, a false bool and oreStat return false.
        /// </summary>
        private static bool SkipHandled(HitData __0, object __1, bool __2)
        {
            if (!StationLimits.Active || __0 == null) { return true; }
            Mark mark;
            return handled.TryGetValue(__0, out mark) && mark.Mining != __2
                ? !object.Equals(__1, mark.Mining ? oreStat : treeStat) : true;
        }

        private sealed class Mark { internal bool Mining; }
    }

    // While a marked gathering hit's RPC runs, replace Valheim's own floating number
    // with the harvest label.
    internal static class HarvestFeedback
    {
        /// <summary>
        /// A hit whose m_statusEffectHash holds one of these values counts as marked for the
        /// feedback below. Silent suppresses the number without showing a label.
        /// </summary>
        internal const int Wood = -1942300101, Mine = -1942300102, Silent = -1942300103;
        /// <summary>
        /// Per-thread context for the gathering RPC currently running. Begin and End nest it like a
        /// stack.
        /// </summary>
        [ThreadStatic] private static Context current;

        /// <summary>
        /// Returns the previous context so End can restore it. An unmarked hit sets current to
        /// null, so a nested unmarked RPC turns replacement off until it ends.
        /// </summary>
        internal static Context Begin(HitData hit)
        {
            Context previous = current;
            int marker = hit == null ? 0 : hit.m_statusEffectHash;
            current = marker == Wood || marker == Mine || marker == Silent ? new Context { Marker = marker } : null;
            return previous;
        }

        internal static void End(Context previous) { current = previous; }

        /// <summary>
        /// Returns true when the numeric popup must be suppressed. Only the first positive amount
        /// in a context receives the label (none for Silent), and later ones are swallowed with a
        /// null text. Non-positive amounts pass through untouched.
        /// </summary>
        internal static bool Replace(float damage, out string text)
        {
            text = null;
            if (current == null || damage <= 0f) { return false; }
            if (!current.Shown && current.Marker != Silent) { text = HarvestMaster.ProcText(current.Marker == Mine); }
            current.Shown = true;
            return true;
        }

        internal sealed class Context { internal int Marker; internal bool Shown; }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class Tree
        {
            /// <summary>
            /// The finalizer runs even if the RPC throws, so the thread-static context is always
            /// restored.
            /// </summary>
            [HarmonyPrefix] private static void Prefix(HitData __1, out Context __state) { __state = Begin(__1); }
            [HarmonyFinalizer] private static void Finalizer(Context __state) { End(__state); }
        }

        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        private static class Log
        {
            [HarmonyPrefix] private static void Prefix(HitData __1, out Context __state) { __state = Begin(__1); }
            [HarmonyFinalizer] private static void Finalizer(Context __state) { End(__state); }
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static class OldMine
        {
            [HarmonyPrefix] private static void Prefix(HitData __1, out Context __state) { __state = Begin(__1); }
            [HarmonyFinalizer] private static void Finalizer(Context __state) { End(__state); }
        }

        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        private static class NewMine
        {
            [HarmonyPrefix] private static void Prefix(HitData __1, out Context __state) { __state = Begin(__1); }
            [HarmonyFinalizer] private static void Finalizer(Context __state) { End(__state); }
        }

        [HarmonyPatch(typeof(DamageText), "ShowText",
            new Type[] { typeof(DamageText.TextType), typeof(Vector3), typeof(float), typeof(bool) })]
        private static class Floating
        {
            // The replacement goes through the string overload of ShowText, which this
            // float-overload patch does not intercept, so it cannot recurse.
            [HarmonyPrefix]
            private static bool Prefix(DamageText __instance, DamageText.TextType __0, Vector3 __1, float __2, bool __3)
            {
                string text;
                if (!Replace(__2, out text)) { return true; }
                if (text != null) { __instance.ShowText(__0, __1, text, __3); }
                return false;
            }
        }
    }

    // New damage texts get the notice lifetime, are handed to EffectNotice for layout,
    // and show their decimal numbers rounded.
    internal static class EffectPopups
    {
        /// <summary>
        /// The game's private list of live world texts, read by reflection.
        /// </summary>
        private static readonly FieldInfo Texts = AccessTools.Field(typeof(DamageText), "m_worldTexts");

        /// <summary>
        /// Healing text is left as is. The regex matches markup tags first so that digits inside
        /// tags are kept, then rounds decimals half away from zero: "12.5" becomes "13", "7,5"
        /// becomes "8", while "+3.5" is not matched because of the lookbehind.
        /// </summary>
        private static string RoundDamage(string text)
        {
            return string.IsNullOrEmpty(text) || PopupColumn.Kind(text) == "Healing"
                ? text : DisplayNumbers.Replace(text, match =>
            {
                double value;
                return match.Value[0] == '<' || !double.TryParse(match.Value.Replace(',', '.'),
                    NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
                    ? match.Value : Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture); });
        }

        /// <summary>
        /// The first alternative swallows whole tags. The second matches digits with a dot or comma
        /// decimal that are not attached to a word character or a plus sign.
        /// </summary>
        private static readonly Regex DisplayNumbers = new Regex(
            @"<[^>]*>|(?<![\w+])[0-9]+[.,][0-9]+(?!\w)");

        internal static string HailText()
        {
            return "<size=275%><color=#4287FF><b>" + BattleElement.Local("Hail!", "Град!", "Град!") + "</b></color></size>";
        }
        /// <summary>
        /// Recognizes text that already carries its own emphasis: CombatFeedback's kill markup, the
        /// hail text, or one of the strike labels. Attach does not enlarge such text further.
        /// </summary>
        internal static bool Extended(string text)
        {
            return !string.IsNullOrEmpty(text) && (text.Contains("<size=120%><b>")
                || text.Contains("<color=#B83B50>")
                || text.Contains("<color=#4287FF>") && (text.Contains("Град!") || text.Contains("Hail!"))
                || text.Contains("Ювелирный Удар!") || text.Contains("Увелирный Удар!") || text.Contains("Ювелірний Удар!") || text.Contains("Precision Strike!")
                || text.Contains("Алмазное Попадание!") || text.Contains("Діамантове Влучання!") || text.Contains("Diamond Strike!"));
        }

        [HarmonyPatch(typeof(DamageText), "AddInworldText")]
        private static class Lifetime
        {
            /// <summary>
            /// Records the list length before the call, so the postfix touches only the entries
            /// this call appended.
            /// </summary>
            [HarmonyPrefix] private static void Prefix(DamageText __instance, out int __state)
            {
                IList list = Texts.GetValue(__instance) as IList;
                __state = list == null ? 0 : list.Count;
            }

            /// <summary>
            /// Runs after other postfixes. The loop walks backwards so that RemoveAt cannot shift
            /// entries it has not visited yet.
            /// </summary>
            [HarmonyPriority(Priority.Last), HarmonyPostfix]
            private static void Postfix(DamageText __instance, Vector3 __1, string __3, int __state)
            {
                if (!StationLimits.Active) { return; }
                IList list = Texts.GetValue(__instance) as IList;
                if (list == null) { return; }
                for (int i = list.Count - 1; i >= __state; i--)
                {
                    object text = list[i];
                    if (text == null) { continue; }
                    FieldInfo guiField = AccessTools.Field(text.GetType(), "m_gui");
                    GameObject gui = guiField == null ? null : guiField.GetValue(text) as GameObject;
                    if (!gui) { continue; }
                    FieldInfo duration = AccessTools.Field(text.GetType(), "m_duration");
                    // Sets the game's own expiry to match EffectNotice.Duration, so an entry that
                    // stays in the list expires in step with attached notices.
                    if (duration != null) { duration.SetValue(text, EffectNotice.Duration); }
                    bool extended = Extended(__3);
                    // Extended is judged from the string argument of the call, while Attach reads
                    // amount and kind from the label before rounding is applied below.
                    bool attached = EffectNotice.Attach(gui, __1, extended);
                    TMP_Text label = gui.GetComponent<TMP_Text>();
                    if (label) { label.text = RoundDamage(label.text); }
                    // Attached entries leave the game's list, so from here on only their
                    // EffectNotice updates and destroys them.
                    if (attached) { list.RemoveAt(i); }
                }
            }
        }
    }

    // Valheim's floating numbers do not know their sibling popups, so highlighted or
    // widened battle text can overlap. Lay all live notices out together once per frame.
    internal sealed class EffectNotice : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds. Opacity stays 1 until the last second, then fades linearly: 2.5 s
        /// gives 0.5.
        /// </summary>
        internal const float Duration = 3f;
        internal static float Opacity(float time) { return Mathf.Clamp01(Duration - time); }
        internal static bool Expired(float time) { return time >= Duration; }
        /// <summary>
        /// Returns false, leaving the text with the game, when there is no TMP_Text or no usable
        /// font material. The combat font is preferred, with the label's own font as a fallback.
        /// </summary>
        internal static bool Attach(GameObject go, Vector3 position, bool extended)
        {
            TMP_Text label = go.GetComponent<TMP_Text>();
            if (!label) { return false; }
            TMP_FontAsset font = CombatFont.Get();
            if (!font) { font = label.font; }
            if (!font || !font.material) { return false; }
            EffectNotice notice = go.AddComponent<EffectNotice>();
            notice.label = label;
            notice.origin = position;
            notice.font = font;
            // Each notice styles its own copy of the material, so the shared font material is
            // never changed. OnDestroy frees the copy.
            notice.material = new Material(font.material);
            CombatFont.Style(notice.material);
            label.font = font;
            label.fontSharedMaterial = notice.material;
            label.richText = true;
            label.fontStyle = FontStyles.Normal;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            // A wide box with no wrapping and overflow allowed keeps long, marked-up lines on one
            // row.
            label.rectTransform.sizeDelta = new Vector2(1000f, 220f);
            if (!extended) { label.fontSize *= 1.2f; }
            // Alpha starts at 1 because LateUpdate alone drives the fade.
            Color color = label.color; color.a = 1f; label.color = color;
            // Later notices get a higher order. This and the parsed amount and kind are the inputs
            // PopupColumn sorts by.
            notice.order = nextOrder++;
            notice.amount = PopupColumn.Amount(label.text);
            notice.kind = PopupColumn.Kind(label.text);
            Active.Add(notice);
            // Forces a new layout this frame so the new notice is placed at once.
            layoutFrame = -1;
            label.alignment = TextAlignmentOptions.Center;
            // Kept hidden until its first LateUpdate has both arranged it and decided whether it
            // is on screen.
            label.enabled = false;
            go.SetActive(true);
            return true;
        }

        /// <summary>
        /// Every live notice, shared by all instances. layoutFrame records the frame last laid out,
        /// and -1 means a layout is due.
        /// </summary>
        private static readonly List<EffectNotice> Active = new List<EffectNotice>();
        private static int nextOrder, layoutFrame = -1;
        private int order;
        private double amount;
        private string kind;
        private Vector3 placed;
        private bool visible;
        private TMP_Text label;
        private TMP_FontAsset font;
        private Vector3 origin;
        private float elapsed;
        private Material material;
        private bool ready;

        /// <summary>
        /// Keeps the label in the combat-font layer each frame and reapplies font and material only
        /// if something replaced them. ready forces this on the first pass.
        /// </summary>
        private void RestoreStyle()
        {
            CombatFont.Isolate(label);
            if (ready && label.font == font && label.fontSharedMaterial == material) { return; }
            label.font = font; label.fontSharedMaterial = material; label.richText = true;
            label.fontStyle = FontStyles.Normal; label.UpdateMeshPadding(); label.SetMaterialDirty(); label.SetVerticesDirty();
            ready = true;
        }
        /// <summary>
        /// No camera hides the label for the frame. Arrange is static, so the first notice to
        /// update in a frame lays out all of them, and the rest reuse the result.
        /// </summary>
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
            Color color = label.color; color.a = Opacity(elapsed); label.color = color;
        }

        /// <summary>
        /// Each origin rises 0.12 world units per second, so it sits 0.24 above its start after 2
        /// s. Only notices in front of the camera and inside the screen take part. rows and visible
        /// are filled in the same order, so index i in one matches index i in the other after
        /// PopupColumn writes OutX and OutY.
        /// </summary>
        private static void Arrange(Camera camera)
        {
            if (layoutFrame == Time.frameCount) { return; }
            layoutFrame = Time.frameCount;
            List<PopupColumn.Row> rows = new List<PopupColumn.Row>();
            List<EffectNotice> visible = new List<EffectNotice>();
            foreach (EffectNotice notice in Active)
            {
                if (!notice || !notice.label || Expired(notice.elapsed)) { continue; }
                Vector3 screen = Utils.WorldToScreenPointScaled(camera,
                    notice.origin + Vector3.up * (notice.elapsed * 0.12f));
                notice.visible = screen.z >= 0f
                    && screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
                if (!notice.visible) { continue; }
                Vector2 size = notice.label.GetPreferredValues(notice.label.text);
                Vector3 scale = notice.label.rectTransform.lossyScale;
                rows.Add(new PopupColumn.Row
                {
                    X = screen.x, Y = screen.y,
                    Width = Mathf.Max(20f, size.x * Mathf.Abs(scale.x)),
                    Height = Mathf.Max(20f, size.y * Mathf.Abs(scale.y)), Value = notice.amount, Order = notice.order,
                    Kind = notice.kind
                });
                visible.Add(notice);
                notice.placed = screen;
            }
            PopupColumn.Arrange(rows, Screen.width, Screen.height);
            for (int i = 0; i < rows.Count; i++)
            {
                // The projected depth is kept, and only x and y take the arranged values.
                Vector3 screen = visible[i].placed;
                screen.x = rows[i].OutX; screen.y = rows[i].OutY;
                visible[i].placed = screen;
            }
        }
        /// <summary>
        /// Leaving the list and resetting layoutFrame lets the remaining notices be laid out again
        /// without this one.
        /// </summary>
        private void OnDestroy()
        {
            Active.Remove(this);
            layoutFrame = -1;
            if (material) { Destroy(material); }
        }
    }

    // Combat text uses the damage prefab's font with its own outlined material and lives
    // in a separate layer under the damage text root.
    internal static class CombatFont
    {
        /// <summary>
        /// The font is cached on first success and never read again. The layer is created lazily.
        /// </summary>
        private static TMP_FontAsset font;
        private static RectTransform layer;
        private static readonly FieldInfo Prefab = AccessTools.Field(typeof(DamageText), "m_worldTextBase");

        /// <summary>
        /// Returns null until DamageText.instance exists and its prefab has a TMP_Text. After that
        /// it returns the cached font.
        /// </summary>
        internal static TMP_FontAsset Get()
        {
            if (font) { return font; }
            if (!DamageText.instance) { return null; }
            GameObject prefab = Prefab.GetValue(DamageText.instance) as GameObject;
            TMP_Text text = prefab ? prefab.GetComponent<TMP_Text>() : null;
            if (text) { font = text.font; }
            return font;
        }

        /// <summary>
        /// Creates, under the damage text root, a child that stretches over the whole parent.
        /// Labels are moved into it with their world position kept.
        /// </summary>
        internal static void Isolate(TMP_Text text)
        {
            if (!DamageText.instance) { return; }
            if (!layer)
            {
                layer = new GameObject("VUU Floating Text", typeof(RectTransform)).transform as RectTransform;
                layer.SetParent(DamageText.instance.transform, false);
                layer.anchorMin = Vector2.zero; layer.anchorMax = Vector2.one;
                layer.offsetMin = Vector2.zero; layer.offsetMax = Vector2.zero;
            }
            if (text.transform.parent != layer) { text.transform.SetParent(layer, true); }
        }

        /// <summary>
        /// Turns on outline and underlay and sets only the properties the shader exposes.
        /// UpdateShaderRatios recomputes TextMeshPro's padding ratios after the dilate and outline
        /// changes.
        /// </summary>
        internal static void Style(Material material)
        {
            material.EnableKeyword("OUTLINE_ON"); material.EnableKeyword("UNDERLAY_ON");
            Set(material, "_FaceDilate", 0.28f); Set(material, "_OutlineWidth", 0.18f);
            Set(material, "_OutlineSoftness", 0f);
            if (material.HasProperty("_OutlineColor")) { material.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 1f)); }
            if (material.HasProperty("_UnderlayColor")) { material.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.85f)); }
            Set(material, "_UnderlayOffsetX", 0.3f); Set(material, "_UnderlayOffsetY", -0.3f);
            Set(material, "_UnderlayDilate", 0.15f); Set(material, "_UnderlaySoftness", 0.25f);
            TMPro.ShaderUtilities.UpdateShaderRatios(material);
        }
        private static void Set(Material material, string property, float value)
        { if (material.HasProperty(property)) { material.SetFloat(property, value); } }
    }
}
