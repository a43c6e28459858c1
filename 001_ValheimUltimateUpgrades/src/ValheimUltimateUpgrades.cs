/*
 * Retunes equipment prefabs after the game's item database loads, and caps the crafting-station
 * level that upgrade recipes can require. Awake binds the global settings, initializes the helper
 * classes and applies the Harmony patches. Postfixes on ObjectDB.Awake and CopyOtherDB call Apply,
 * which turns off per-Bind saving, prepares the torch recipe, rewrites eligible items in
 * ApplyCore, lets StationLimits register station entries, and then saves once. ApplyCore records
 * each item's original values the first time it sees that shared data, so every later pass scales
 * from those originals instead of stacking on its own output. StationLimits keeps one config entry
 * per station and clamps the result of Recipe.GetRequiredStationLevel.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    // Equipment upgrade tuning, global station requirement limits, and the
    // torch recipe. ReforgedPotential's Forge of Potential mechanics are left intact.
    [BepInPlugin("local.valheim.ultimateupgrades", "Valheim Ultimate Upgrades", "1.0.10")]
    [BepInDependency("MidnightsFX.ValheimArmory", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; the static patch classes route into this instance and do nothing while it
        /// is null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Lets the reflection helpers read and write private as well as public instance fields.
        /// </summary>
        static readonly BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Keyed by object identity, so each shared-data instance keeps the values it had the first
        /// time any pass saw it.
        /// </summary>
        readonly Dictionary<object, Snapshot> original = new Dictionary<object, Snapshot>(new RefComparer());
        /// <summary>
        /// Prefab names already counted, so the discovery log reports only items new to this
        /// session.
        /// </summary>
        readonly HashSet<string> seen = new HashSet<string>();
        ConfigEntry<int> globalCap; ConfigEntry<float> materialCostGrowth, weaponsDamage, armorGrowth, shieldGrowth, durability; ConfigEntry<int> minimumStation;
        ConfigEntry<bool> perItemConfig, enabled;
        /// <summary>
        /// Unmodified per-item values that every pass uses as the base for its multipliers.
        /// </summary>
        class Snapshot { public int MaxQuality; public float Durability, DurabilityPerLevel, ArmorPerLevel, BlockPerLevel; public object DamagePerLevel; public int MinStation; }
        void Awake()
        {
            Instance = this;
            enabled = Config.Bind("General", "Enabled", true, "Enable equipment tuning and station requirement limits. Restart the game after changing this setting.\n(Включает изменение характеристик снаряжения и ограничение требований к станциям. После изменения перезапустите игру.)");
            globalCap = Config.Bind("General", "MaximumItemLevel", 50,
                new ConfigDescription("Maximum equipment quality, from 1 to 50. Separate station settings limit the required station level. Restart the game after changes.\n(Максимальное качество снаряжения: от 1 до 50. Требуемый уровень станции ограничивается отдельными настройками станций. После изменения перезапустите игру.)",
                    new AcceptableValueRange<int>(1, 50)));
            perItemConfig = Config.Bind("Advanced", "CreatePerItemOverrides", false,
                "Off by default: use global settings only. Enabling creates thousands of per-item settings and can severely slow the settings menu. Old per-item values stay on disk but apply only when enabled. Restart after changes.\n(По умолчанию выключено: используются общие настройки. Включение создаёт тысячи индивидуальных параметров и может сильно замедлить меню. Старые значения сохраняются в файле, но применяются только при включении. После изменения перезапустите игру.)");
            materialCostGrowth = Config.Bind("Costs", "OriginalMaterialsCostMultiplierPerLevel", 1.0f,
                "Reserved setting; currently has no effect on material costs. Forge of Potential idol costs remain controlled by ReforgedPotential.\n(Резервная настройка: сейчас не влияет на стоимость материалов. Стоимость идолов Кузницы потенциала по-прежнему регулируется ReforgedPotential.)");
            weaponsDamage = Config.Bind("Growth", "WeaponDamagePerLevelMultiplier", 1.0f, "Multiplier for the original weapon damage gain per quality level. 1 keeps the original gain; 2 doubles it. Restart the game after changes.\n(Множитель исходного прироста урона оружия за уровень качества. 1 сохраняет исходный прирост, 2 удваивает его. После изменения перезапустите игру.)");
            armorGrowth = Config.Bind("Growth", "ArmorPerLevelMultiplier", 1.0f, "Multiplier for the original armor gain per quality level. 1 keeps the original gain; 2 doubles it. Restart the game after changes.\n(Множитель исходного прироста брони за уровень качества. 1 сохраняет исходный прирост, 2 удваивает его. После изменения перезапустите игру.)");
            shieldGrowth = Config.Bind("Growth", "ShieldBlockPerLevelMultiplier", 1.0f,
                "Block armor (damage resistance while blocking) gain multiplier for eligible shields and weapons. Also scales the added gain when the original gain is missing. 1 means normal gain; 0 disables this gain. Restart after changes.\n(Множитель прироста сопротивления урону при блокировании для подходящих щитов и оружия. Также влияет на добавленный прирост, если исходного нет. 1 — обычный прирост, 0 — без этого прироста. После изменения перезапустите игру.)");
            durability = Config.Bind("Durability", "StartingDurabilityPercent", 100.0f, "Base durability as a percentage of the original value. 100 keeps the original durability; 200 doubles it. Durability gained per quality level is unchanged. Restart after changes.\n(Базовая прочность в процентах от исходной. 100 сохраняет исходную прочность, 200 удваивает её. Прирост прочности за уровень качества не меняется. После изменения перезапустите игру.)");
            minimumStation = Config.Bind("Stations", "MinimumStationLevel", 1,
                "Legacy minimum station level: only applies if the item data supports it. It does not cap recipe requirements. Use each station's Maximum station level setting to remove impossible upgrade requirements. Restart after changes.\n(Устаревшая настройка минимального уровня станции: действует только при поддержке в данных предмета. Она не ограничивает требования рецептов. Для устранения недостижимых требований используйте «Максимальный уровень станции» у каждой станции. После изменения перезапустите игру.)");
            // Runs after the General/Enabled bind above, so helpers that bind that same key get
            // the plugin's entry back.
            StationLimits.Initialize(Config); ProtectionIdols.Initialize(Config); ResistanceGrowth.Initialize(Config); DisposableKeys.Initialize(Config);
            Harmony h = new Harmony("local.valheim.ultimateupgrades");
            // Applies every HarmonyPatch-attributed class in this assembly, including the nested
            // ObjectDB and recipe patches.
            h.PatchAll();
            Logger.LogInfo("Valheim Ultimate Upgrades 1.0.10 started. ReforgedPotential Forge of Potential mechanics are left intact.");
        }
        /// <summary>
        /// Looks up the field on the runtime type, so the same helpers work on any object; a null
        /// object yields null.
        /// </summary>
        static FieldInfo Field(object o, string name) { return o == null ? null : o.GetType().GetField(name, Flags); }
        /// <summary>
        /// A missing field returns the fallback instead of throwing; present values are converted
        /// with invariant culture.
        /// </summary>
        static float Float(object o, string field, float fallback = 0) { var f=Field(o,field); return f==null?fallback:Convert.ToSingle(f.GetValue(o), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Bool fields convert to 1 or 0, which is how m_destroyBroken is tested below.
        /// </summary>
        static int Int(object o, string field, int fallback = 0) { var f=Field(o,field); return f==null?fallback:Convert.ToInt32(f.GetValue(o), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Converts the value to the field's own type before writing; a missing field is skipped
        /// without error.
        /// </summary>
        static void Set(object o, string field, object value) { var f=Field(o,field); if(f!=null)f.SetValue(o,Convert.ChangeType(value,f.FieldType,CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Replaces every character other than letters, digits, underscore and hyphen, so "Sword
        /// (Iron)" becomes "Sword__Iron_" for use in a config section name.
        /// </summary>
        static string Safe(string s) { var ch=s.ToCharArray(); for(int i=0;i<ch.Length;i++) if(!char.IsLetterOrDigit(ch[i]) && ch[i]!='_' && ch[i]!='-') ch[i]='_'; return new string(ch); }
        /// <summary>
        /// Returns a new damage object whose float fields are the source values times factor;
        /// factor 2 turns a field of 6 into 12. Value types are boxed as a copy first, so their
        /// non-float fields keep the source values.
        /// </summary>
        static object ScaleDamage(object dmg, float factor)
        {
            if (dmg == null) return null;
            object copy = dmg.GetType().IsValueType ? System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(dmg) : Activator.CreateInstance(dmg.GetType());
            foreach (FieldInfo f in dmg.GetType().GetFields(Flags)) if (f.FieldType == typeof(float)) f.SetValue(copy, (float)f.GetValue(dmg) * factor);
            return copy;
        }
        /// <summary>
        /// Any exception is logged rather than thrown, so a failure here does not propagate into
        /// the patched ObjectDB method.
        /// </summary>
        void Apply(ObjectDB db)
        {
            try
            {
                // ConfigFile saves after every Bind. Apply thousands of discovered
                // items with one save afterwards, then restore the user's setting.
                ConfigFile file = Config;
                // With SaveOnConfigSet off, the many Bind calls below stop writing the file one by
                // one.
                bool original = file.SaveOnConfigSet;
                try { file.SaveOnConfigSet = false; TorchRecipe.Prepare(db); ApplyCore(db); StationLimits.Discover(db); }
                finally { file.SaveOnConfigSet = original; }
                // The single deferred save happens only when the user had auto-save on.
                if (original) file.Save();
            }
            catch (Exception e) { Logger.LogError(e); }
        }
        void ApplyCore(ObjectDB db)
        {
            // When disabled, items are neither changed nor snapshotted.
            if (db == null || db.m_items == null || !enabled.Value) return; int discovered=0;
            foreach (GameObject go in db.m_items)
            {
                if (!go) continue;
                ItemDrop drop=go.GetComponent<ItemDrop>(); if (drop==null || drop.m_itemData==null || drop.m_itemData.m_shared==null) continue;
                // The item type is read as its enum name; if the field is missing or null, type
                // becomes an empty string and the item fails the next check.
                object sh=drop.m_itemData.m_shared; string type=(Field(sh,"m_itemType")==null?null:Field(sh,"m_itemType").GetValue(sh)==null?null:Field(sh,"m_itemType").GetValue(sh).ToString()) ?? "";
                // Stackable items and items destroyed on breaking are skipped; the fallback of 1
                // also skips items that lack m_destroyBroken.
                if (!IsEligibleEquipment(type, Int(sh, "m_maxStackSize"), Int(sh, "m_destroyBroken", 1))) continue;
                // Contains is used, so "TwoHandedWeaponLeft" also counts as a weapon.
                bool weapon=type.Contains("OneHandedWeapon") || type.Contains("TwoHandedWeapon") || type.Contains("Bow") || type.Contains("Ammo") || type.Contains("Torch");
                bool shield=type.Contains("Shield");
                bool armour=type.Contains("Chest") || type.Contains("Legs") || type.Contains("Helmet") || type.Contains("Shoulder");
                bool tool=type.Contains("Tool");
                if (!weapon && !shield && !armour && !tool) continue;
                // The first visit stores the originals. For example, an original armor step of 2
                // with multiplier 2 becomes 4 on every pass, never 8.
                Snapshot o; if(!original.TryGetValue(sh,out o)) { o=new Snapshot{MaxQuality=Int(sh,"m_maxQuality",1),Durability=Float(sh,"m_maxDurability"),DurabilityPerLevel=Float(sh,"m_durabilityPerLevel"),ArmorPerLevel=Float(sh,"m_armorPerLevel"),BlockPerLevel=Float(sh,"m_blockPowerPerLevel"),DamagePerLevel=Field(sh,"m_damagesPerLevel")==null?null:Field(sh,"m_damagesPerLevel").GetValue(sh),MinStation=Int(sh,"m_minStationLevel",1)}; original.Add(sh,o); }
                // This section name produces the "Item.Torch" and "Item.PickaxeAntler" keys that
                // StationLimits reads.
                string s="Item."+Safe(go.name);
                bool enable=true; int cap=globalCap.Value; float dmg=weaponsDamage.Value, arm=armorGrowth.Value, blk=shieldGrowth.Value, dur=durability.Value; int sta=minimumStation.Value;
                // Each per-item entry defaults to the current global value, so a newly created
                // entry behaves exactly like the global setting until the user edits it.
                if (perItemConfig.Value)
                {
                    enable=Config.Bind(s,"EnableUpgrades",true,"Use the custom maximum quality for this item. When disabled, its original quality cap is used; other per-item tuning still applies. Restart after changes.\n(Использовать заданный максимальный уровень качества этого предмета. При отключении действует исходный предел качества; остальные индивидуальные настройки продолжают применяться. После изменения перезапустите игру.)").Value;
                    cap=Config.Bind(s,"MaxLevel",globalCap.Value,new ConfigDescription("Maximum quality for this item, from 1 to 50. Requires EnableUpgrades for this item. Restart after changes.\n(Максимальное качество этого предмета: от 1 до 50. Требует включённого EnableUpgrades для этого предмета. После изменения перезапустите игру.)",new AcceptableValueRange<int>(1,50))).Value;
                    dmg=Config.Bind(s,"DamageGrowthMultiplier",weaponsDamage.Value,"Multiplier for this item's original damage gain per quality level. 1 keeps the original gain. Restart after changes.\n(Множитель исходного прироста урона этого предмета за уровень качества. 1 сохраняет исходный прирост. После изменения перезапустите игру.)").Value;
                    arm=Config.Bind(s,"ArmorGrowthMultiplier",armorGrowth.Value,"Multiplier for this item's original armor gain per quality level. 1 keeps the original gain. Restart after changes.\n(Множитель исходного прироста брони этого предмета за уровень качества. 1 сохраняет исходный прирост. После изменения перезапустите игру.)").Value;
                    blk=Config.Bind(s,"BlockGrowthMultiplier",shieldGrowth.Value,"Block armor gain multiplier for this item. Also scales the added gain when the original gain is missing. 1 means normal gain; 0 disables this gain. Restart after changes.\n(Множитель прироста сопротивления урону при блокировании для этого предмета. Также влияет на добавленный прирост, если исходного нет. 1 — обычный прирост, 0 — без этого прироста. После изменения перезапустите игру.)").Value;
                    dur=Config.Bind(s,"StartingDurabilityPercent",durability.Value,"Base durability for this item as a percentage of the original value. 100 keeps the original value. Durability gain per quality level is unchanged. Restart after changes.\n(Базовая прочность этого предмета в процентах от исходной. 100 сохраняет исходное значение. Прирост прочности за уровень качества не меняется. После изменения перезапустите игру.)").Value;
                    sta=Config.Bind(s,"MinimumStationLevel",minimumStation.Value,"Legacy minimum station level for this item, only where supported by item data. Use the separate station maximum settings to cap recipe requirements. Restart after changes.\n(Устаревшая настройка минимального уровня станции для этого предмета, действующая только при поддержке в его данных. Для ограничения требований рецептов используйте отдельные настройки максимального уровня станций. После изменения перезапустите игру.)").Value;
                }
                // The configured cap is clamped to 1–50; with upgrades disabled for the item, the
                // original maximum quality is restored.
                Set(sh,"m_maxQuality", enable ? Math.Max(1,Math.Min(50,cap)) : o.MaxQuality);
                // Only base durability scales: 200% turns an original 1000 into 2000, and the
                // per-level gain is put back to its original value.
                Set(sh,"m_maxDurability", o.Durability*Math.Max(0,dur)/100f); Set(sh,"m_durabilityPerLevel", o.DurabilityPerLevel);
                Set(sh,"m_armorPerLevel", o.ArmorPerLevel*Math.Max(0,arm));
                // Scaled block step first, so ResistanceGrowth.Apply below compares its computed
                // gain against this value and keeps the larger.
                Set(sh,"m_blockPowerPerLevel", o.BlockPerLevel*Math.Max(0,blk));
                ResistanceGrowth.Apply((ItemDrop.ItemData.SharedData)sh, blk);
                // Damage growth is scaled from the stored original copy; negative multipliers are
                // clamped to 0.
                FieldInfo damages=Field(sh,"m_damagesPerLevel"); if(damages!=null && o.DamagePerLevel!=null) damages.SetValue(sh,ScaleDamage(o.DamagePerLevel,Math.Max(0,dmg)));
                // The station minimum can be raised by the setting but never drops below the
                // item's original value.
                if(Field(sh,"m_minStationLevel")!=null) Set(sh,"m_minStationLevel",Math.Max(o.MinStation,sta));
                if(seen.Add(go.name)) discovered++;
            }
            if(discovered>0) Logger.LogInfo("Discovered "+discovered+" equipment prefabs. Global settings apply by default. Advanced per-item settings require an explicit opt-in; restart after changes.");
        }
        /// <summary>
        /// HarmonyAfter orders this postfix after that helper's, so items it registers during Awake
        /// are already in the database.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyAfter("org.bepinex.helpers.ItemManager")]
        static class PatchAwake { static void Postfix(ObjectDB __instance){ if(Instance!=null) Instance.Apply(__instance); } }
        /// <summary>
        /// The same pass runs when another database is copied in, and the snapshots keep it from
        /// compounding.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyAfter("org.bepinex.helpers.ItemManager")]
        static class PatchCopy { static void Postfix(ObjectDB __instance){ if(Instance!=null) Instance.Apply(__instance); } }
        /// <summary>
        /// Requires exact type names, a stack size of 1 and items that are not destroyed on
        /// breaking.
        /// </summary>
        static bool IsEligibleEquipment(string itemType, int maxStackSize, int destroyBroken) => maxStackSize == 1 && destroyBroken == 0 && (itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" || itemType == "TwoHandedWeaponLeft" || itemType == "Bow" || itemType == "Shield" || itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" || itemType == "Shoulder" || itemType == "Tool" || itemType == "Torch");
        /// <summary>
        /// Compares by reference and uses the identity hash, ignoring any Equals or GetHashCode the
        /// shared data might define.
        /// </summary>
        sealed class RefComparer : IEqualityComparer<object> { public new bool Equals(object x,object y){return ReferenceEquals(x,y);} public int GetHashCode(object x){return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(x);} }
    }

    // Allows a maximum required crafting-station level per station for equipment recipes.
    internal static class StationLimits
    {
        /// <summary>
        /// Null until Initialize runs; most methods here return early while it is null.
        /// </summary>
        static ConfigFile config;
        static ConfigEntry<bool> enabled;
        /// <summary>
        /// Caches one entry per station prefab id, so each station's keys are bound and migrated
        /// only once per session.
        /// </summary>
        static readonly Dictionary<string,ConfigEntry<int>> entries = new Dictionary<string,ConfigEntry<int>>(StringComparer.Ordinal);
        internal static bool Active { get { return enabled != null && enabled.Value; } }
        /// <summary>
        /// Keeps the plugin's config for the station entries and binds the shared General/Enabled
        /// switch. The plugin bound that definition already, so the loader hands back its entry.
        /// </summary>
        internal static void Initialize(ConfigFile file) { config = file; enabled = file.Bind("General", "Enabled", true, ""); }
        /// <summary>
        /// Returns the global damage-growth multiplier, or the Item.Torch override when per-item
        /// overrides are on and that entry exists. It returns 0 when inactive, and clamps NaN,
        /// infinity and negatives to 0.
        /// </summary>
        internal static float TorchDamageMultiplier()
        {
            if(!Active || config == null) return 0;
            ConfigEntry<float> global, item;
            float value = config.TryGetEntry("Growth", "WeaponDamagePerLevelMultiplier", out global) ? global.Value : 1;
            ConfigEntry<bool> advanced;
            if(config.TryGetEntry("Advanced", "CreatePerItemOverrides", out advanced) && advanced.Value && config.TryGetEntry("Item.Torch", "DamageGrowthMultiplier", out item)) value = item.Value;
            return float.IsNaN(value) || float.IsInfinity(value) ? 0 : Math.Max(0, value);
        }

        /// <summary>
        /// Multiplies the global value by the Item.PickaxeAntler entry whenever that entry exists,
        /// whatever the advanced switch says; for example, 2 × 1.5 gives 3. A missing global or
        /// item entry counts as 1.
        /// </summary>
        internal static float AntlerDamageMultiplier()
        {
            if(!Active || config == null) return 0;
            ConfigEntry<float> global, item;
            float value = config.TryGetEntry("Growth", "WeaponDamagePerLevelMultiplier", out global) ? global.Value : 1;
            float itemValue = config.TryGetEntry("Item.PickaxeAntler", "DamageGrowthMultiplier", out item) ? item.Value : 1;
            float multiplier = value * itemValue;
            return float.IsNaN(multiplier) || float.IsInfinity(multiplier) ? 0 : Math.Max(0, multiplier);
        }

        /// <summary>
        /// Applies the same item test as IsEligibleEquipment using typed fields; Unity's bool
        /// conversion also rejects destroyed recipe or prefab objects.
        /// </summary>
        static bool Eligible(Recipe recipe)
        {
            return recipe && recipe.m_item && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null &&
                recipe.m_item.m_itemData.m_shared.m_maxStackSize == 1 && !recipe.m_item.m_itemData.m_shared.m_destroyBroken &&
                (recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "OneHandedWeapon" ||
                 recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "TwoHandedWeapon" || recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "TwoHandedWeaponLeft" ||
                 recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "Bow" || recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "Shield" ||
                 recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "Helmet" || recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "Chest" ||
                 recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "Legs" || recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "Shoulder" || recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "Tool" || recipe.m_item.m_itemData.m_shared.m_itemType.ToString() == "Torch");
        }
        static ConfigEntry<int> Entry(CraftingStation station)
        {
            // Drops the "(Clone)" suffix so a placed station instance maps to its prefab id and
            // shares that id's entry.
            if(!station || config == null) return null; return Entry(station.gameObject.name.Replace("(Clone)", "").Trim());
        }
        /// <summary>
        /// Unlisted stations default to 0, which the clamp treats as no cap.
        /// </summary>
        static int DefaultCap(string id)
        {
            switch(id)
            {
                case "piece_workbench": return 4;
                case "forge": return 7;
                case "blackforge": return 2;
                case "piece_magetable": return 3;
                case "piece_artisanstation": return 2;
                default: return 0;
            }
        }
        static string LegacyLabel(string id)
        {
            switch(id)
            {
                case "piece_workbench": return "Верстак";
                case "forge": return "Кузница";
                case "blackforge": return "Чёрная кузница";
                case "piece_magetable": return "Стол гальдра";
                case "piece_artisanstation": return "Стол ремесленника";
                default: return id;
            }
        }
        static string Label(string id)
        {
            string en;
            switch(id)
            {
                case "piece_workbench": en = "Workbench"; break;
                case "forge": en = "Forge"; break;
                case "blackforge": en = "Black Forge"; break;
                case "piece_magetable": en = "Galdr Table"; break;
                case "piece_artisanstation": en = "Artisan Table"; break;
                default: return id;
            }
            // Visible names remain English-first, with the original Russian title preserved.
            return en + " (" + LegacyLabel(id) + ")";
        }
        static ConfigEntry<int> Entry(string id)
        {
            // These station ids never get an entry, so their recipes are never clamped.
            if (id == "piece_cauldron" || id == "piece_stonecutter" || id == "piece_preptable" || id == "piece_MeadCauldron") return null;
            ConfigEntry<int> entry; if (entries.TryGetValue(id, out entry)) return entry;
            // Brackets, equals signs and line breaks become underscores so the section name stays
            // valid in the config file.
            string label = Label(id).Replace("[", "_").Replace("]", "_").Replace("=", "_").Replace("\n", "_").Replace("\r", "_");
            int @default = DefaultCap(id);
            string section = "Станция: " + LegacyLabel(id).Replace("[", "_").Replace("]", "_").Replace("=", "_").Replace("\n", "_").Replace("\r", "_");
            // One-time migration from an earlier one-line localized key: preserve the user's value, then replace the legacy entry with bilingual UI metadata.
            ConfigEntry<int> legacy = config.Bind(section, "Максимальный уровень станции", @default, "");
            // Carries over whatever was stored under the older localized key; with nothing stored,
            // DefaultCap's value is used.
            @default = legacy.Value;
            // A carried-over value equal to one of these specific old numbers is reset to the new
            // default, so 5 for the workbench becomes 4; any other stored value is kept.
            if (id == "piece_workbench" && @default == 5) @default = 4;
            if (id == "blackforge" && @default == 6) @default = 2;
            if (id == "piece_magetable" && @default == 5) @default = 3;
            config.Remove(legacy.Definition);
            // Produces sections such as "Station: Workbench (Верстак)", with values limited to
            // 0–100.
            entry = config.Bind("Station: " + label, "Maximum station level (Максимальный уровень станции)", @default,
                new ConfigDescription("Maximum required station level for equipment upgrades. 0 disables the cap. For example, 6 allows quality 50 equipment upgrades at station level 6. The recipe's base station requirement is preserved. Changes apply immediately.\n(Максимальный требуемый уровень станции для улучшения снаряжения. 0 отключает ограничение. Например, 6 позволяет улучшать предмет до качества 50 на станции уровня 6. Базовое требование рецепта сохраняется. Изменения действуют сразу.)",
                    new AcceptableValueRange<int>(0, 100)));
            entries.Add(id, entry); return entry;
        }
        internal static void Discover(ObjectDB db)
        {
            // The antler recipe is handled before the guards, so it runs even when the station
            // entries cannot be created.
            AntlerRecipe.Apply(db);
            if (config == null || !db || db.m_recipes == null) return;
            // Creates each station's entry up front from its level-2 requirement, so the settings
            // appear before any recipe is queried in play.
            foreach (Recipe recipe in db.m_recipes) if (Eligible(recipe)) Entry(recipe.GetRequiredStation(2));
        }
        /// <summary>
        /// Example: required 8, minimum 3, cap 6 gives 6; with minimum 7 the limit becomes 7, so
        /// the recipe's own minimum always survives. A cap of 0 leaves the requirement as it is.
        /// </summary>
        internal static int ClampRequirement(int required, int minimum, int cap)
        {
            return cap <= 0 ? required : Math.Min(required, Math.Max(Math.Max(1, minimum), cap));
        }
        sealed class HiddenSetting { public bool Browsable; }

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel), new Type[] { typeof(int) })]
        static class RecipeStationPatch { [HarmonyPostfix] [HarmonyAfter("org.bepinex.helpers.ItemManager")] [HarmonyPriority(Priority.Last)]
            static void Postfix(Recipe __instance,int __0,ref int __result) { if (config == null || enabled == null || !enabled.Value || __0 <= 1 || !Eligible(__instance)) return; CraftingStation s=__instance.GetRequiredStation(__0); if(!s) return; var entry=Entry(s); if(entry!=null) __result=ClampRequirement(__result,__instance.m_minStationLevel,entry.Value); } }
    }
}
