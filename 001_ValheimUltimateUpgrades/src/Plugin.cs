/*
 * Tunes each eligible equipment item in the game's ObjectDB after the database is built or copied.
 * It sets the quality cap, base durability, per-level armor, block and damage gains, and a minimum
 * station level. Two Harmony postfixes call Apply, which turns off config auto-save, runs
 * ApplyCore and then StationLimits.Discover, and saves once at the end. ApplyCore reads and writes
 * item data through reflection helpers. It records each shared item's first-seen values in a
 * snapshot, so later passes scale from those values and not from values already tuned. Awake must
 * bind the config entries and set Instance before the patches can do anything.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace ValheimUltimateUpgrades
{
    [BepInPlugin("local.valheim.ultimateupgrades", "Valheim Ultimate Upgrades", "0.9.1")]
    [BepInDependency("MidnightsFX.ValheimArmory", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; the static patch classes reach the plugin through it and skip their work
        /// while it is null.
        /// </summary>
        internal static Plugin Instance;
        private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// First-seen values for each shared item data object, keyed by reference, so repeated
        /// ObjectDB passes never take a snapshot of an item that is already tuned.
        /// </summary>
        private readonly Dictionary<object, Snapshot> original = new Dictionary<object, Snapshot>(new RefComparer());
        /// <summary>
        /// Prefab names already counted, so the discovery log reports only items that are new to
        /// this pass.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>();
        private ConfigEntry<int> globalCap;
        private ConfigEntry<float> materialCostGrowth;
        private ConfigEntry<bool> perItemConfig;
        private ConfigEntry<bool> enabled;
        private ConfigEntry<float> weaponsDamage, armorGrowth, shieldGrowth, durability;
        private ConfigEntry<int> minimumStation;
        /// <summary>
        /// Original values captured once per shared item data; DamagePerLevel holds whatever the
        /// damages-per-level field returned, which is a boxed copy if that field is a value type.
        /// </summary>
        private sealed class Snapshot { public int MaxQuality; public float Durability,DurabilityPerLevel,ArmorPerLevel,BlockPerLevel; public object DamagePerLevel; public int MinStation; }
        /// <summary>
        /// Compares by identity and hashes with the runtime identity hash, so the item data's own
        /// Equals and GetHashCode play no part.
        /// </summary>
        private sealed class RefComparer : IEqualityComparer<object> { public new bool Equals(object x,object y){return ReferenceEquals(x,y);} public int GetHashCode(object x){return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(x);} }
        private void Awake()
        {
            Instance = this;
            enabled = Config.Bind("General", "Enabled", true, "Enable equipment tuning and station requirement limits. Restart the game after changing this setting.\n(Включает изменение характеристик снаряжения и ограничение требований к станциям. После изменения перезапустите игру.)");
            globalCap = Config.Bind("General", "MaximumItemLevel", 100, new ConfigDescription("Maximum equipment quality, from 1 to 100. Separate station settings limit the required station level. Restart the game after changes.\n(Максимальное качество снаряжения: от 1 до 100. Требуемый уровень станции ограничивается отдельными настройками станций. После изменения перезапустите игру.)", new AcceptableValueRange<int>(1,100)));
            perItemConfig = Config.Bind("Advanced", "CreatePerItemOverrides", false, "Off by default: use global settings only. Enabling creates thousands of per-item settings and can severely slow the settings menu. Old per-item values stay on disk but apply only when enabled. Restart after changes.\n(По умолчанию выключено: используются общие настройки. Включение создаёт тысячи индивидуальных параметров и может сильно замедлить меню. Старые значения сохраняются в файле, но применяются только при включении. После изменения перезапустите игру.)");
            materialCostGrowth = Config.Bind("Costs", "OriginalMaterialsCostMultiplierPerLevel", 1f, "Reserved setting; currently has no effect on material costs. Forge of Potential idol costs remain controlled by ReforgedPotential.\n(Резервная настройка: сейчас не влияет на стоимость материалов. Стоимость идолов Кузницы потенциала по-прежнему регулируется ReforgedPotential.)");
            weaponsDamage = Config.Bind("Growth", "WeaponDamagePerLevelMultiplier", 1f, "Multiplier for the original weapon damage gain per quality level. 1 keeps the original gain; 2 doubles it. Restart the game after changes.\n(Множитель исходного прироста урона оружия за уровень качества. 1 сохраняет исходный прирост, 2 удваивает его. После изменения перезапустите игру.)");
            armorGrowth = Config.Bind("Growth", "ArmorPerLevelMultiplier", 1f, "Multiplier for the original armor gain per quality level. 1 keeps the original gain; 2 doubles it. Restart the game after changes.\n(Множитель исходного прироста брони за уровень качества. 1 сохраняет исходный прирост, 2 удваивает его. После изменения перезапустите игру.)");
            shieldGrowth = Config.Bind("Growth", "ShieldBlockPerLevelMultiplier", 1f, "Block armor (damage resistance while blocking) gain multiplier for eligible shields and weapons. Also scales the added gain when the original gain is missing. 1 means normal gain; 0 disables this gain. Restart after changes.\n(Множитель прироста сопротивления урону при блокировании для подходящих щитов и оружия. Также влияет на добавленный прирост, если исходного нет. 1 — обычный прирост, 0 — без этого прироста. После изменения перезапустите игру.)");
            durability = Config.Bind("Durability", "StartingDurabilityPercent", 100f, "Base durability as a percentage of the original value. 100 keeps the original durability; 200 doubles it. Durability gained per quality level is unchanged. Restart after changes.\n(Базовая прочность в процентах от исходной. 100 сохраняет исходную прочность, 200 удваивает её. Прирост прочности за уровень качества не меняется. После изменения перезапустите игру.)");
            minimumStation = Config.Bind("Stations", "MinimumStationLevel", 1, "Legacy minimum station level: only applies if the item data supports it. It does not cap recipe requirements. Use each station's Maximum station level setting to remove impossible upgrade requirements. Restart after changes.\n(Устаревшая настройка минимального уровня станции: действует только при поддержке в данных предмета. Она не ограничивает требования рецептов. Для устранения недостижимых требований используйте «Максимальный уровень станции» у каждой станции. После изменения перезапустите игру.)");
            StationLimits.Initialize(Config);
            // Patching comes after every entry is bound, because the patched ObjectDB passes read
            // those entries.
            Harmony h=new Harmony("local.valheim.ultimateupgrades"); h.PatchAll();
            Logger.LogInfo("Valheim Ultimate Upgrades 0.9.1 started. ReforgedPotential Forge of Potential mechanics are left intact.");
        }
        /// <summary>
        /// HarmonyAfter makes this postfix run after any patches registered under that ItemManager
        /// id; both ObjectDB postfixes lead to the same Apply pass.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB),"Awake"), HarmonyAfter("org.bepinex.helpers.ItemManager")] private static class PatchAwake { private static void Postfix(ObjectDB __instance){ if(Instance!=null) Instance.Apply(__instance); } }
        [HarmonyPatch(typeof(ObjectDB),"CopyOtherDB"), HarmonyAfter("org.bepinex.helpers.ItemManager")] private static class PatchCopy { private static void Postfix(ObjectDB __instance){ if(Instance!=null) Instance.Apply(__instance); } }
        private void Apply(ObjectDB db)
        {
            // Errors are logged and swallowed, so a failure here does not propagate out of the
            // patched ObjectDB method.
            try
            {
                var config = Config;
                bool oldSave = config.SaveOnConfigSet;
                try
                {
                    // Binding per-item and station entries would otherwise write the file for each
                    // new entry; a single save after the pass replaces those writes.
                    config.SaveOnConfigSet = false;
                    ApplyCore(db);
                    StationLimits.Discover(db);
                }
                finally { config.SaveOnConfigSet = oldSave; }
                // Saves only if auto-save was on before, which keeps the user's own setting.
                if (oldSave) config.Save();
            }
            catch (Exception ex) { Logger.LogError(ex); }
        }
        /// <summary>
        /// Reflection helpers: a null object or a missing field gives null here, so Float and Int
        /// return their fallback and Set does nothing.
        /// </summary>
        private static FieldInfo Field(object o,string name){return o?.GetType().GetField(name,Flags);} 
        private static float Float(object o,string field,float fallback=0){var f=Field(o,field);return f!=null?Convert.ToSingle(f.GetValue(o),CultureInfo.InvariantCulture):fallback;}
        /// <summary>
        /// Bool fields convert to 0 or 1, which is how ApplyCore reads m_destroyBroken.
        /// </summary>
        private static int Int(object o,string field,int fallback=0){var f=Field(o,field);return f!=null?Convert.ToInt32(f.GetValue(o),CultureInfo.InvariantCulture):fallback;}
        /// <summary>
        /// The value is first converted to the field's own type, so an int or a float can be
        /// written to a field of another numeric type.
        /// </summary>
        private static void Set(object o,string field,object value){var f=Field(o,field); if(f!=null)f.SetValue(o,Convert.ChangeType(value,f.FieldType,CultureInfo.InvariantCulture));}
        /// <summary>
        /// Turns a prefab name into a config section name by replacing every character other than
        /// letters, digits, underscore and hyphen; for example "Axe Bronze" becomes "Axe_Bronze".
        /// </summary>
        private static string Safe(string s){var c=s.ToCharArray();for(int i=0;i<c.Length;i++)if(!char.IsLetterOrDigit(c[i])&&c[i]!='_'&&c[i]!='-')c[i]='_';return new string(c);}
        /// <summary>
        /// Returns a new damage object with every float field multiplied by factor and leaves the
        /// snapshot untouched. A value type starts as a boxed copy of the source, and a reference
        /// type starts as a fresh instance. For example, 12 per level with a factor of 1.5 becomes
        /// 18.
        /// </summary>
        private static object ScaleDamage(object dmg,float factor){if(dmg==null)return null; object n=dmg.GetType().IsValueType?System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(dmg):Activator.CreateInstance(dmg.GetType()); foreach(var f in dmg.GetType().GetFields(Flags)) if(f.FieldType==typeof(float)) f.SetValue(n,(float)f.GetValue(dmg)*factor); return n;}
        /// <summary>
        /// Only single-stack items that are not destroyed when broken, and whose type name is in
        /// the list, qualify; StationLimits.Eligible applies the same rule to recipes.
        /// </summary>
        private static bool IsEligibleEquipment(string itemType,int maxStackSize,int destroyBroken){
            return maxStackSize==1 && destroyBroken==0 && (
                itemType == "OneHandedWeapon" || itemType == "TwoHandedWeapon" ||
                itemType == "TwoHandedWeaponLeft" || itemType == "Bow" || itemType == "Shield" ||
                itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" ||
                itemType == "Shoulder" || itemType == "Tool" || itemType == "Torch");
        }
        private void ApplyCore(ObjectDB db)
        {
            // Does nothing when the plugin is disabled; n counts the prefabs first seen in this
            // pass.
            if(db==null||db.m_items==null||!enabled.Value)return; int n=0;
            // The item type enum is compared by its name; if the m_destroyBroken field is missing,
            // it falls back to 1, which makes the item ineligible.
            foreach(var go in db.m_items){ if(!go)continue; var drop=go.GetComponent<ItemDrop>(); if(drop==null||drop.m_itemData==null||drop.m_itemData.m_shared==null)continue; var sh=drop.m_itemData.m_shared; string type=Field(sh,"m_itemType")?.GetValue(sh)?.ToString()??""; if(!IsEligibleEquipment(type,Int(sh,"m_maxStackSize"),Int(sh,"m_destroyBroken",1)))continue;
                // Contains("TwoHandedWeapon") also matches TwoHandedWeaponLeft.
                bool isWeapon=type.Contains("OneHandedWeapon")||type.Contains("TwoHandedWeapon")||type.Contains("Bow")||type.Contains("Ammo")||type.Contains("Torch");
                bool isShield=type.Contains("Shield");
                bool isArmor=type.Contains("Chest")||type.Contains("Legs")||type.Contains("Helmet")||type.Contains("Shoulder");
                bool isTool=type.Contains("Tool");
                if(!isWeapon&&!isShield&&!isArmor&&!isTool)continue;
                // The snapshot is taken only on the first pass for this shared data, and later
                // passes such as the CopyOtherDB postfix reuse it, so a multiplier of 2 stays 2
                // and does not become 4.
                Snapshot snap; if(!original.TryGetValue(sh,out snap)){snap=new Snapshot{MaxQuality=Int(sh,"m_maxQuality",1),Durability=Float(sh,"m_maxDurability",0),DurabilityPerLevel=Float(sh,"m_durabilityPerLevel",0),ArmorPerLevel=Float(sh,"m_armorPerLevel",0),BlockPerLevel=Float(sh,"m_blockPowerPerLevel",0),DamagePerLevel=Field(sh,"m_damagesPerLevel")?.GetValue(sh),MinStation=Int(sh,"m_minStationLevel",1)};original.Add(sh,snap);} 
                // Global settings are the defaults; the per-item branch below may replace them.
                string section="Item."+Safe(go.name); bool enableUp=true; int cap=globalCap.Value; float dmg=weaponsDamage.Value,armor=armorGrowth.Value,shield=shieldGrowth.Value,dur=durability.Value; int station=minimumStation.Value;
                // Per-item entries are bound only when the user opts in, and each defaults to the
                // current global value. A stored per-item value wins over that default, and stored
                // values are ignored while the option is off.
                if(perItemConfig.Value) {enableUp=Config.Bind(section,"EnableUpgrades",true,"Use the custom maximum quality for this item. When disabled, its original quality cap is used; other per-item tuning still applies. Restart after changes.\n(Использовать заданный максимальный уровень качества этого предмета. При отключении действует исходный предел качества; остальные индивидуальные настройки продолжают применяться. После изменения перезапустите игру.)").Value; cap=Config.Bind(section,"MaxLevel",globalCap.Value,new ConfigDescription("Maximum quality for this item, from 1 to 100. Requires EnableUpgrades for this item. Restart after changes.\n(Максимальное качество этого предмета: от 1 до 100. Требует включённого EnableUpgrades для этого предмета. После изменения перезапустите игру.)",new AcceptableValueRange<int>(1,100))).Value; dmg=Config.Bind(section,"DamageGrowthMultiplier",weaponsDamage.Value,"Multiplier for this item's original damage gain per quality level. 1 keeps the original gain. Restart after changes.\n(Множитель исходного прироста урона этого предмета за уровень качества. 1 сохраняет исходный прирост. После изменения перезапустите игру.)").Value; armor=Config.Bind(section,"ArmorGrowthMultiplier",armorGrowth.Value,"Multiplier for this item's original armor gain per quality level. 1 keeps the original gain. Restart after changes.\n(Множитель исходного прироста брони этого предмета за уровень качества. 1 сохраняет исходный прирост. После изменения перезапустите игру.)").Value; shield=Config.Bind(section,"BlockGrowthMultiplier",shieldGrowth.Value,"Block armor gain multiplier for this item. Also scales the added gain when the original gain is missing. 1 means normal gain; 0 disables this gain. Restart after changes.\n(Множитель прироста сопротивления урону при блокировании для этого предмета. Также влияет на добавленный прирост, если исходного нет. 1 — обычный прирост, 0 — без этого прироста. После изменения перезапустите игру.)").Value; dur=Config.Bind(section,"StartingDurabilityPercent",durability.Value,"Base durability for this item as a percentage of the original value. 100 keeps the original value. Durability gain per quality level is unchanged. Restart after changes.\n(Базовая прочность этого предмета в процентах от исходной. 100 сохраняет исходное значение. Прирост прочности за уровень качества не меняется. После изменения перезапустите игру.)").Value; station=Config.Bind(section,"MinimumStationLevel",minimumStation.Value,"Legacy minimum station level for this item, only where supported by item data. Use the separate station maximum settings to cap recipe requirements. Restart after changes.\n(Устаревшая настройка минимального уровня станции для этого предмета, действующая только при поддержке в его данных. Для ограничения требований рецептов используйте отдельные настройки максимального уровня станций. После изменения перезапустите игру.)").Value; }
                // With upgrades off for the item, its original quality cap is restored; otherwise
                // the cap is clamped to 1..100.
                Set(sh,"m_maxQuality",enableUp?Math.Max(1,Math.Min(100,cap)):snap.MaxQuality);
                // Base durability is a percentage of the original, with negatives treated as 0; an
                // original of 200 at 150 percent gives 300.
                Set(sh,"m_maxDurability",snap.Durability*Math.Max(0f,dur)/100f);
                // Always written back from the snapshot, so per-level durability keeps its
                // original value.
                Set(sh,"m_durabilityPerLevel",snap.DurabilityPerLevel);
                // Negative multipliers are treated as 0 here and for the block and damage gains
                // below.
                Set(sh,"m_armorPerLevel",snap.ArmorPerLevel*Math.Max(0f,armor));
                // Must run before ResistanceGrowth.Apply, which reads this scaled value as the
                // current step and can only raise it.
                Set(sh, "m_blockPowerPerLevel", snap.BlockPerLevel * Math.Max(0f, shield));
                ResistanceGrowth.Apply(sh, Math.Max(0f, shield));
                // Damage growth is rebuilt from the snapshot on each pass; the station level is
                // written only if the field exists, and it is never set below the original.
                var dfield=Field(sh,"m_damagesPerLevel"); if(dfield!=null&&snap.DamagePerLevel!=null)dfield.SetValue(sh,ScaleDamage(snap.DamagePerLevel,Math.Max(0f,dmg))); if(Field(sh,"m_minStationLevel")!=null)Set(sh,"m_minStationLevel",Math.Max(snap.MinStation,station));
                // n grows only for names not counted in any earlier pass.
                if(seen.Add(go.name))n++; }
            if(n>0)Logger.LogInfo("Discovered "+n+" equipment prefabs. Global settings apply by default. Advanced per-item settings require an explicit opt-in; restart after changes.");
        }
    }
}
