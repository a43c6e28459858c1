using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
namespace ValheimUltimateUpgrades;
internal static class L10n
{
    static bool settingsPatched;
    internal static string Language { get { try { return Localization.instance == null ? "English" : Localization.instance.GetSelectedLanguage(); } catch { return "English"; } } }
    internal static bool Ukrainian => Language == "Ukrainian";
    internal static bool Russian { get { try { return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian"; } catch { return false; } } }
    /// <summary>
    /// The Ukrainian text is derived from the Russian string through the Ukrainian catalog, so
    /// Ukrainian takes precedence over Russian.
    /// </summary>
    internal static string Choose(string en, string ru) => Ukrainian ? UkrainianCatalog.Text(ru) : Russian ? ru : en;
    internal static string Text(string value) => Ukrainian ? UkrainianCatalog.Text(Translate(value, true)) : Translate(value, Russian);
    internal static string Translate(string value, bool ru)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // Replacements run in catalog order, so an earlier pair can change text that a later pair
        // would have matched.
        foreach (var pair in LanguageCatalog.Pairs) value = value.Replace(pair[0], ru ? pair[2] : pair[1]);
        return value;
    }
    internal static void Words()
    {
        if (Localization.instance != null)
            AccessTools.Method(typeof(Localization), "AddWord", null, null).Invoke(Localization.instance,
                new object[] { "vuu_fallenblood", Choose("Blood of the Fallen", "Кровь Падшего") });
    }
    internal static void PatchSettings()
    {
        ComparisonLayout.Install();
        // The layout install runs on every call, but the Harmony patches are applied only once,
        // and only when the drawer type is present.
        if (settingsPatched) return;
        var type = OptionalTypes.Find("BepInEx.ConfigDrawers", "BepInEx.ConfigDrawers.Models.SettingEntry");
        if (type == null) return;
        settingsPatched = true;
        var harmony = new Harmony("local.valheim.ultimateupgrades.language");
        foreach (var name in new[] { "get_DispName", "get_Category", "get_Description", "get_Section" })
        {
            var method = AccessTools.Method(type, name);
            if (method != null)
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(L10n), nameof(SettingText)));
        }
    }
    static void SettingText(object __instance, MethodBase __originalMethod, ref string __result)
    {
        var entry = AccessTools.Property(__instance.GetType(), "ConfigEntry").GetValue(__instance, null) as ConfigEntryBase;
        // Only entries from this mod's config file are rewritten; other mods' settings pass
        // through untouched.
        if (entry == null || !entry.ConfigFile.ConfigFilePath.EndsWith("local.valheim.ultimateupgrades.cfg", System.StringComparison.OrdinalIgnoreCase)) return;
        if (string.IsNullOrEmpty(__result)) return;
        if (__originalMethod.Name == "get_Description")
        {
            // Descriptions of the form "English\n(Russian)" are split here: the English part
            // precedes the marker and the Russian part lies between the parenthesis after the
            // newline and the final closing parenthesis.
            var marker = __result.IndexOf("\n(", System.StringComparison.Ordinal);
            if (marker >= 0 && __result.EndsWith(")", System.StringComparison.Ordinal))
            {
                __result = Choose(__result.Substring(0, marker), __result.Substring(marker + 2, __result.Length - marker - 3));
                return;
            }
        }
        __result = Text(__result);
        if (Russian || Ukrainian)
        {
            // Nine characters is the length of "Station: ", the prefix replaced before the
            // exact-match lookup in the settings table.
            if (__result.StartsWith("Station: ")) __result = Choose("Station: ", "Станция: ") + __result.Substring(9);
            if (LanguageCatalog.Settings.TryGetValue(__result, out var settingText))
                __result = Ukrainian ? UkrainianCatalog.Text(settingText) : settingText;
        }
    }
    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    private static class LanguageChanged
    {
        /// <summary>
        /// The custom word is re-registered after every language setup so the item name follows
        /// language changes.
        /// </summary>
        [HarmonyPostfix] private static void Postfix() => Words();
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static class TooltipLanguage
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(ref string __result) => __result = Text(__result);
    }
}
