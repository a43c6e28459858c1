/*
 * Computes and installs a per-upgrade block armor step for weapon shared data. Initialize carries
 * a stored value through a chain of older config keys into the current key, binds the
 * special-weapon setting, and passes both settings and the shared General/Enabled switch to
 * BlockGrowth. Apply asks BlockGrowth for the setting that fits an item, then Compute combines
 * that item's base block armor, deflection values, current per-level step and a multiplier into a
 * new step that is never below the current one.
 */
using BepInEx.Configuration;
using System;

namespace ValheimUltimateUpgrades
{
    // Shared compound block-armor growth for weapons.
    internal static class ResistanceGrowth
    {
        static ConfigEntry<float> fallbackPercent;
        internal static void Initialize(ConfigFile config)
        {
            // Each older key is bound with the previous value as its default and then removed, so
            // a value stored under any older key flows down the chain into the current key, and
            // 1.5 is used when none was stored.
            var legacy = config.Bind("Growth", "Запасной прирост сопротивления урону (%)", 1.5f, "");
            float migrated = legacy.Value; config.Remove(legacy.Definition);
            var legacyFallback = config.Bind("Growth", "Fallback block armor growth % (Запасной прирост сопротивления урону, %)", migrated, "");
            migrated = legacyFallback.Value; config.Remove(legacyFallback.Definition);
            var legacyMinimum = config.Bind("Growth", "Minimum block armor growth % (Минимальный прирост сопротивления урону, %)", migrated, "");
            migrated = legacyMinimum.Value; config.Remove(legacyMinimum.Definition);
            fallbackPercent = config.Bind("Growth", "Block armor growth per upgrade % (Прирост сопротивления урону за улучшение, %)", migrated, new ConfigDescription(
                "Compound block armor growth per quality upgrade for one-handed and two-handed melee weapons, excluding Unarmed-skill weapons. Bows, crossbows, pickaxes and staves use the separate special-weapon setting. 30 means current block armor times 1.30 per level. All equipment, including existing upgraded items, is recalculated from level-one block armor using the current percentage. 0 uses linear growth. Skill and battle idol multipliers apply separately. Restart after changes. Fractional growth accumulates; only the final value is rounded to the nearest integer. Does not apply to shields.\n(Процентный прирост сопротивления урону при каждом следующем улучшении. Только одноручное и двуручное оружие ближнего боя, кроме оружия с навыком «Без оружия». Луки, арбалеты, кирки и посохи используют отдельную настройку. 30 означает умножение текущего значения на 1,30 за уровень. Все предметы, включая ранее улучшенные, пересчитываются от сопротивления урону первого уровня по текущему проценту. 0 включает линейный прирост. Навык и идол сражения учитываются отдельно. После изменения перезапустите игру. Дробный прирост накапливается; только итоговое значение округляется до ближайшего целого числа. Не применяется к щитам.)",
                new AcceptableValueRange<float>(0f,100f)));
            BlockGrowth.SpecialPercent = config.Bind("Growth", "Special weapon block armor growth per upgrade %", 1.5f, new ConfigDescription(
                "Block armor growth per upgrade for bows, crossbows, pickaxes, staves and Unarmed-skill weapons. Existing items recalculate from level one. Fractional growth accumulates; only the final value is rounded. 0 uses linear growth. Shields are excluded. Restart after changes.\n(Прирост сопротивления урону за улучшение для луков, арбалетов, кирок, посохов и оружия с навыком «Без оружия». Старые предметы пересчитываются от первого уровня. Дробный прирост накапливается; округляется только итог. 0 включает линейный прирост. Щиты исключены. После изменения перезапустите игру.)", new AcceptableValueRange<float>(0f,100f)));
            BlockGrowth.Percent = fallbackPercent;
            // The plugin binds this same General/Enabled definition before calling Initialize, so
            // the loader returns that existing entry.
            BlockGrowth.Enabled = config.Bind("General", "Enabled", true, "");
        }
        static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
        internal static float Compute(float block, float force, float forceStep, float currentStep, float multiplier, float fallback)
        {
            // Any NaN or infinite input leaves the existing step unchanged.
            if (!Finite(block) || !Finite(force) || !Finite(forceStep) || !Finite(currentStep) || !Finite(multiplier) || !Finite(fallback)) return currentStep;
            // A multiplier of 0 keeps the step that the caller has already scaled to zero, so a
            // block multiplier of 0 fully disables this growth.
            if (block <= 0 || multiplier <= 0) return currentStep;
            float percent=Math.Max(0,fallback)/100f;
            // Deflection only comes into play when the item has no per-level block step of its
            // own; for example, force 20 and forceStep 5 raise a 1.5% setting to 25%.
            if(currentStep<=0 && force>0 && forceStep>0) percent=Math.Max(percent,forceStep/force);
            // Example: block 50, 1.5% and multiplier 1 give 0.75 extra block armor per level.
            float gain=block*percent*multiplier;
            if(!Finite(gain) || gain<=0) return currentStep;
            // The existing step wins whenever it is larger, so this can only raise block growth.
            return Math.Max(currentStep,gain);
        }
        internal static void Apply(ItemDrop.ItemData.SharedData shared, float multiplier)
        {
            ConfigEntry<float> setting = BlockGrowth.Setting(shared);
            if (setting == null) return;
            // Reads level-one block armor and the step already written by the caller, then writes
            // back the larger of that step and the computed gain.
            shared.m_blockPowerPerLevel = Compute(shared.m_blockPower, shared.m_deflectionForce, shared.m_deflectionForcePerLevel, shared.m_blockPowerPerLevel, multiplier, setting.Value);
        }
    }
}
