/*
 * Raises the per-level block armor gain of shared item data to at least a configured percentage of
 * its base block armor. Initialize carries a stored value through a chain of older config keys
 * into one current entry, then hands that entry and the General/Enabled entry to BlockGrowth.
 * Apply, called for each item from Plugin.ApplyCore, writes the result of Compute back to the
 * item, and does nothing until Initialize has run.
 */
using BepInEx.Configuration;
using System;

namespace ValheimUltimateUpgrades
{
    internal static class ResistanceGrowth
    {
        private static ConfigEntry<float> fallbackPercent;

        internal static void Initialize(ConfigFile config)
        {
            // Each older key is bound with the value carried so far as its default, then read and
            // removed, so the last of these keys present in the file wins; if none is present, the
            // carried value stays 10.
            ConfigEntry<float> oldLegacy = config.Bind("Growth", "Запасной прирост сопротивления урону (%)", 10f, "");
            float customFallback = oldLegacy.Value;
            config.Remove(oldLegacy.Definition);
            ConfigEntry<float> oldFallback = config.Bind("Growth", "Fallback block armor growth % (Запасной прирост сопротивления урону, %)", customFallback, "");
            customFallback = oldFallback.Value;
            config.Remove(oldFallback.Definition);
            ConfigEntry<float> oldMinimum = config.Bind("Growth", "Minimum block armor growth % (Минимальный прирост сопротивления урону, %)", customFallback, "");
            customFallback = oldMinimum.Value;
            config.Remove(oldMinimum.Definition);
            // The current key also defaults to the carried value, and its own stored value takes
            // precedence once it has been saved.
            fallbackPercent = config.Bind("Growth", "Block armor growth per upgrade % (Прирост сопротивления урону за улучшение, %)", customFallback,
                new ConfigDescription("Compound block armor growth per future quality upgrade. 30 means current block armor times 1.30 per level. Existing equipment is anchored at its current quality; prior upgrades are not recalculated. 0 uses linear growth. Skill and battle idol multipliers apply separately. Restart after changes. Each upgrade rounds to the nearest integer.\n(Процентный прирост сопротивления урону при каждом следующем улучшении. 30 означает умножение текущего значения на 1,30 за уровень. Для существующего предмета сохраняется база на его текущем качестве; прежние улучшения не пересчитываются. 0 включает линейный прирост. Навык и идол сражения учитываются отдельно. После изменения перезапустите игру. Каждый шаг округляется до ближайшего целого числа.)", new AcceptableValueRange<float>(0f, 100f)));
            BlockGrowth.Percent = fallbackPercent;
            // Uses the same section and key as Plugin's Enabled setting.
            BlockGrowth.Enabled = config.Bind("General", "Enabled", true, "");
        }

        private static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
        /// <summary>
        /// Returns the new per-level gain and never lowers currentStep; any non-finite input, no
        /// base block, or a multiplier of 0 keeps it as it is. The rate is the fallback percent,
        /// raised to the deflection force growth ratio when the item has no gain yet. With block
        /// 40, fallback 10, multiplier 1 and no gain, the result is 4. With force 50 growing by 10
        /// per level, the rate is 0.2 and the gain is 8. An existing gain of 5 against a computed 4
        /// stays 5.
        /// </summary>
        internal static float Compute(float block, float force, float forceStep, float currentStep, float multiplier, float fallback)
        {
            if (!Finite(block) || !Finite(force) || !Finite(forceStep) || !Finite(currentStep) || !Finite(multiplier) || !Finite(fallback)) return currentStep;
            if (block <= 0 || multiplier <= 0) return currentStep;
            float pct = Math.Max(0f, fallback) / 100f;
            if (currentStep <= 0 && force > 0 && forceStep > 0) pct = Math.Max(pct, forceStep / force);
            float growth = block * pct * multiplier;
            if (!Finite(growth) || growth <= 0) return currentStep;
            return Math.Max(currentStep, growth);
        }
        internal static void Apply(ItemDrop.ItemData.SharedData shared, float multiplier)
        {
            if (shared == null || fallbackPercent == null) return;
            // The value Plugin has just scaled is passed in as currentStep.
            shared.m_blockPowerPerLevel = Compute(shared.m_blockPower, shared.m_deflectionForce, shared.m_deflectionForcePerLevel, shared.m_blockPowerPerLevel, multiplier, fallbackPercent.Value);
        }
    }
}
