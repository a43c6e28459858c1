/*
 * Holds the mod's fixed English–Russian text as two static tables and no logic. The first table
 * splits each bilingual display string into its English-only and Russian-only forms. The second
 * gives a Russian label for configuration setting and section names. Both are plain data that
 * other code reads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUltimateUpgrades
{
    /// <summary>
    /// A static class, so both tables are built once, when the type is first used. Both fields are
    /// readonly, which fixes only the references: code can still change array elements and
    /// dictionary entries at run time. An exception thrown while a table is being built surfaces as
    /// a TypeInitializationException on first access. After that, the type cannot be used for the
    /// rest of the process.
    /// </summary>
    internal static class LanguageCatalog
    {
        /// <summary>
        /// Each row has three strings. The first is the combined text, with English first and the
        /// Russian in parentheses, sometimes after a newline. The second is the English-only text
        /// and the third is the Russian-only text. Leading newlines, trailing spaces and colons,
        /// separators and color tags sit in both halves, so a half can replace the combined string
        /// in the same place. Rows such as "Black Forge" and "Black forge", or "Protection
        /// (Защита)" and "Protection\n(Защита)", differ only in case or a newline. An exact
        /// comparison on the first element treats each of them as its own text.
        /// </summary>
        internal static readonly string[][] Pairs = new string[][]
        {
            new string[] { "Black Forge (Чёрная кузница)", "Black Forge", "Чёрная кузница" },
            new string[] { "Galdr Table (Стол гальдра)", "Galdr Table", "Стол гальдра" },
            new string[] { "Artisan Table (Стол ремесленника)", "Artisan Table", "Стол ремесленника" },
            new string[] { "Enable permanent protection and battle idol effects, and recipes for all eight protection and eight battle idols. All players must use this mod for consistent effects. Restart after changes.\n(Включает постоянные эффекты идолов защиты и сражения, а также рецепты восьми идолов защиты и восьми идолов сражения. Для одинакового действия эффектов мод нужен всем игрокам. После изменения перезапустите игру.)", "Enable permanent protection and battle idol effects, and recipes for all eight protection and eight battle idols. All players must use this mod for consistent effects. Restart after changes.", "Включает постоянные эффекты идолов защиты и сражения, а также рецепты восьми идолов защиты и восьми идолов сражения. Для одинакового действия эффектов мод нужен всем игрокам. После изменения перезапустите игру." },
            new string[] { "Choose the idol interface: 1 — Vanilla, 2 — TalmeVik UI. Changes apply immediately and close the protection window. This setting does not enable or disable other UI mods.\n(Выберите интерфейс идолов: 1 — ванильная игра, 2 — TalmeVik UI. Изменение действует сразу и закрывает окно защиты. Эта настройка не включает и не отключает другие моды интерфейса.)", "Choose the idol interface: 1 — Vanilla, 2 — TalmeVik UI. Changes apply immediately and close the protection window. This setting does not enable or disable other UI mods.", "Выберите интерфейс идолов: 1 — ванильная игра, 2 — TalmeVik UI. Изменение действует сразу и закрывает окно защиты. Эта настройка не включает и не отключает другие моды интерфейса." },
            new string[] { "Choose another damage type: resistance is already equal or stronger. (Выберите другой тип урона: сопротивление уже такое же или сильнее.)", "Choose another damage type: resistance is already equal or stronger.", "Выберите другой тип урона: сопротивление уже такое же или сильнее." },
            new string[] { "Open a workbench, forge or black forge and stop crafting. (Откройте верстак, кузницу или Чёрную кузницу и завершите изготовление.)", "Open a workbench, forge or black forge and stop crafting.", "Откройте верстак, кузницу или Чёрную кузницу и завершите изготовление." },
            new string[] { "\n<color=orange>Protection mark unreadable; rebinding blocked. (Метка защиты не прочитана; повторное наложение запрещено.)</color>", "\n<color=orange>Protection mark unreadable; rebinding blocked.</color>", "\n<color=orange>Метка защиты не прочитана; повторное наложение запрещено.</color>" },
            new string[] { "Same type: 100%. Mixed: +10 points per extra idol, up to 90%.\n(Один тип: 100%. Смесь: +10 пунктов за перевес, до 90%.)", "Same type: 100%. Mixed: +10 points per extra idol, up to 90%.", "Один тип: 100%. Смесь: +10 пунктов за перевес, до 90%." },
            new string[] { "One bonus while equipped. Cannot combine with protection.\n(Один бонус при экипировке. Несовместим с идолом защиты.)", "One bonus while equipped. Cannot combine with protection.", "Один бонус при экипировке. Несовместим с идолом защиты." },
            new string[] { "Choose stronger resistance or another damage type. (Выберите более сильное сопротивление или другой тип урона.)", "Choose stronger resistance or another damage type.", "Выберите более сильное сопротивление или другой тип урона." },
            new string[] { "FAILED: item and idol destroyed. No refund.\n(НЕУДАЧА: предмет и идол уничтожены без возврата.)", "FAILED: item and idol destroyed. No refund.", "НЕУДАЧА: предмет и идол уничтожены без возврата." },
            new string[] { "Block armor growth per upgrade % (Прирост сопротивления урону за улучшение, %)", "Block armor growth per upgrade %", "Прирост сопротивления урону за улучшение, %" },
            new string[] { "Item or selection is no longer valid. (Предмет или выбор больше не подходит.)", "Item or selection is no longer valid.", "Предмет или выбор больше не подходит." },
            new string[] { "Not enough matching found idols (Недостаточно одинаковых найденных идолов)", "Not enough matching found idols", "Недостаточно одинаковых найденных идолов" },
            new string[] { "Minimum block armor growth % (Минимальный прирост сопротивления урону, %)", "Minimum block armor growth %", "Минимальный прирост сопротивления урону, %" },
            new string[] { "Choose a different damage type for each row (Выберите разные типы урона)", "Choose a different damage type for each row", "Выберите разные типы урона" },
            new string[] { "Fusion cancelled; idols restored (Объединение отменено, идолы сохранены)", "Fusion cancelled; idols restored", "Объединение отменено, идолы сохранены" },
            new string[] { "The selected protection idol is missing. (Выбранного идола защиты нет.)", "The selected protection idol is missing.", "Выбранного идола защиты нет." },
            new string[] { "Fallback block armor growth % (Запасной прирост сопротивления урону, %)", "Fallback block armor growth %", "Запасной прирост сопротивления урону, %" },
            new string[] { "Permanent protection already applied\n(Постоянная защита уже наложена)", "Permanent protection already applied", "Постоянная защита уже наложена" },
            new string[] { "Make room for either result (Освободите место для любого результата)", "Make room for either result", "Освободите место для любого результата" },
            new string[] { "\nOnly when this item blocks (Только при блокировании этим предметом)", "\nOnly when this item blocks", "\nТолько при блокировании этим предметом" },
            new string[] { "One idol forever. No replacement. (Один идол навсегда. Без замены.)", "One idol forever. No replacement.", "Один идол навсегда. Без замены." },
            new string[] { "Crafted idol unavailable (Результат объединения ещё не загружен)", "Crafted idol unavailable", "Результат объединения ещё не загружен" },
            new string[] { "Blood of the Fallen: 100% success.\n(Кровь Падшего: успех 100%.)", "Blood of the Fallen: 100% success.", "Кровь Падшего: успех 100%." },
            new string[] { "Requires quality 4 or higher\n(Требуется качество 4 или выше)", "Requires quality 4 or higher", "Требуется качество 4 или выше" },
            new string[] { "Open the Forge of Potential (Откройте Кузницу возможностей)", "Open the Forge of Potential", "Откройте Кузницу возможностей" },
            new string[] { "\n\n<color=orange>Permanent protection (Постоянная защита): ", "\n\n<color=orange>Permanent protection: ", "\n\n<color=orange>Постоянная защита: " },
            new string[] { "Cannot apply another idol (Нельзя наложить ещё один идол)", "Cannot apply another idol", "Нельзя наложить ещё один идол" },
            new string[] { "Select equipment on the left\n(Выберите снаряжение слева)", "Select equipment on the left", "Выберите снаряжение слева" },
            new string[] { "Confirm permanent choice (Подтвердите постоянный выбор)", "Confirm permanent choice", "Подтвердите постоянный выбор" },
            new string[] { "Quality 4+\nOne idol total\n(Уровень 4+\nВсего один идол)", "Quality 4+\nOne idol total", "Уровень 4+\nВсего один идол" },
            new string[] { "Could not consume idol (Не удалось использовать идол)", "Could not consume idol", "Не удалось использовать идол" },
            new string[] { "\nBattle mark unreadable (Метка сражения не прочитана)", "\nBattle mark unreadable", "\nМетка сражения не прочитана" },
            new string[] { "Maximum station level (Максимальный уровень станции)", "Maximum station level", "Максимальный уровень станции" },
            new string[] { "\n\n<color=orange>Battle idol (Идол сражения)</color>\n", "\n\n<color=orange>Battle idol</color>\n", "\n\n<color=orange>Идол сражения</color>\n" },
            new string[] { ": Blood of the Fallen — 100% (Кровь Падшего — 100%)", ": Blood of the Fallen — 100%", ": Кровь Падшего — 100%" },
            new string[] { "No matching equipment\n(Нет подходящего снаряжения)", "No matching equipment", "Нет подходящего снаряжения" },
            new string[] { "Could not remove item (Не удалось удалить предмет)", "Could not remove item", "Не удалось удалить предмет" },
            new string[] { "Apply battle idol (Наложить идол сражения)", "Apply battle idol", "Наложить идол сражения" },
            new string[] { "Blood of the Fallen — 100% (Кровь Падшего)", "Blood of the Fallen — 100%", "Кровь Падшего — 100%" },
            new string[] { "</color>\nWhile equipped (Пока экипировано)", "</color>\nWhile equipped", "</color>\nПока экипировано" },
            new string[] { "Battle idol missing (Нет идола сражения)", "Battle idol missing", "Нет идола сражения" },
            new string[] { "Station is not ready (Станция не готова)", "Station is not ready", "Станция не готова" },
            new string[] { "Not enough idols (Недостаточно идолов)", "Not enough idols", "Недостаточно идолов" },
            new string[] { " — Blood of the Fallen (Кровь Падшего)", " — Blood of the Fallen", " — Кровь Падшего" },
            new string[] { "Protection applied (Защита наложена)", "Protection applied", "Защита наложена" },
            new string[] { "Requires quality 4 (Нужен уровень 4)", "Requires quality 4", "Нужен уровень 4" },
            new string[] { "\nWhile equipped (Пока экипировано)", "\nWhile equipped", "\nПока экипировано" },
            new string[] { "Apply protection (Наложить защиту)", "Apply protection", "Наложить защиту" },
            new string[] { "IDOL FUSION (ОБЪЕДИНЕНИЕ ИДОЛОВ)", "IDOL FUSION", "ОБЪЕДИНЕНИЕ ИДОЛОВ" },
            new string[] { "Protection idols (Идолы защиты)", "Protection idols", "Идолы защиты" },
            new string[] { "Invalid idol (Неизвестный идол)", "Invalid idol", "Неизвестный идол" },
            new string[] { "No improvement (Без улучшения)", "No improvement", "Без улучшения" },
            new string[] { "Search item… (Поиск предмета…)", "Search item…", "Поиск предмета…" },
            new string[] { "Armor & shields\n(Броня и щиты)", "Armor & shields", "Броня и щиты" },
            new string[] { "Protection idol (Идол защиты)", "Protection idol", "Идол защиты" },
            new string[] { "Fuse idols (Объединить идолы)", "Fuse idols", "Объединить идолы" },
            new string[] { "No equipment (Нет снаряжения)", "No equipment", "Нет снаряжения" },
            new string[] { "Black forge (Чёрная кузница)", "Black forge", "Чёрная кузница" },
            new string[] { "Black marble (Чёрный мрамор)", "Black marble", "Чёрный мрамор" },
            new string[] { "Consumed (Будет потрачено): ", "Consumed: ", "Будет потрачено: " },
            new string[] { "Confirm fusion (Подтвердить)", "Confirm fusion", "Подтвердить" },
            new string[] { "Confirm — 100% (Подтвердить)", "Confirm — 100%", "Подтвердить — 100%" },
            new string[] { "Idol applied (Идол наложен)", "Idol applied", "Идол наложен" },
            new string[] { "Bloodgold (Кровавое золото)", "Bloodgold", "Кровавое золото" },
            new string[] { "Battle idol (Идол сражения)", "Battle idol", "Идол сражения" },
            new string[] { "Black metal (Чёрный металл)", "Black metal", "Чёрный металл" },
            new string[] { "\nWhile worn (Пока надето)", "\nWhile worn", "\nПока надето" },
            new string[] { "Equipment (Снаряжение) · ", "Equipment · ", "Снаряжение · " },
            new string[] { "Protection (Защита) [F8]", "Protection [F8]", "Защита [F8]" },
            new string[] { "Blocking (Блокирование)", "Blocking", "Блокирование" },
            new string[] { "Damage type (Тип урона)", "Damage type", "Тип урона" },
            new string[] { " protection (защита) + ", " protection + ", " защита + " },
            new string[] { "Please wait (Подождите)", "Please wait", "Подождите" },
            new string[] { "Available (В наличии): ", "Available: ", "В наличии: " },
            new string[] { "Requires (Требуется): ", "Requires: ", "Требуется: " },
            new string[] { "Flametal (Огнеметалл)", "Flametal", "Огнеметалл" },
            new string[] { "Interface (Интерфейс)", "Interface", "Интерфейс" },
            new string[] { "Protection (Защита) ⇄", "Protection ⇄", "Защита ⇄" },
            new string[] { " battle (сражение).\n", " battle.\n", " сражение.\n" },
            new string[] { "Quality (Качество): ", "Quality: ", "Качество: " },
            new string[] { "Resistant (Обычное)", "Resistant", "Обычное" },
            new string[] { " · Level (Уровень) ", " · Level ", " · Уровень " },
            new string[] { "Slash (Рассекающий)", "Slash", "Рассекающий" },
            new string[] { "Workbench (Верстак)", "Workbench", "Верстак" },
            new string[] { "Quality (Качество) ", "Quality ", "Качество " },
            new string[] { "Protection\n(Защита)", "Protection", "Защита" },
            new string[] { "Protection (Защита)", "Protection", "Защита" },
            new string[] { "Battle (Сражение) ⇄", "Battle ⇄", "Сражение ⇄" },
            new string[] { "Lightning (Молния)", "Lightning", "Молния" },
            new string[] { "Enabled (Включено)", "Enabled", "Включено" },
            new string[] { "Battle\n(Сражение)", "Battle", "Сражение" },
            new string[] { " points (пунктов)", " points", " пунктов" },
            new string[] { "Battle (Сражение)", "Battle", "Сражение" },
            new string[] { "Blunt (Дробящий)", "Blunt", "Дробящий" },
            new string[] { "Pierce (Колющий)", "Pierce", "Колющий" },
            new string[] { "Bonus (Усиление)", "Bonus", "Усиление" },
            new string[] { "Silver (Серебро)", "Silver", "Серебро" },
            new string[] { "Strong (Сильное)", "Strong", "Сильное" },
            new string[] { "Weapons (Оружие)", "Weapons", "Оружие" },
            new string[] { "Bronze (Бронза)", "Bronze", "Бронза" },
            new string[] { "Forge (Кузница)", "Forge", "Кузница" },
            new string[] { "Cancel (Отмена)", "Cancel", "Отмена" },
            new string[] { "Close (Закрыть)", "Close", "Закрыть" },
            new string[] { "Search (Поиск)…", "Search…", "Поиск…" },
            new string[] { "Slight (Лёгкое)", "Slight", "Лёгкое" },
            new string[] { "Gain (Прибавка)", "Gain", "Прибавка" },
            new string[] { "Slot (Ячейка): ", "Slot: ", "Ячейка: " },
            new string[] { "Armor (Броня)", "Armor", "Броня" },
            new string[] { "IDOLS\n(ИДОЛЫ)", "IDOLS", "ИДОЛЫ" },
            new string[] { "Wood (Дерево)", "Wood", "Дерево" },
            new string[] { "Iron (Железо)", "Iron", "Железо" },
            new string[] { "After (После)", "After", "После" },
            new string[] { "Now (Сейчас)", "Now", "Сейчас" },
            new string[] { "Back (Назад)", "Back", "Назад" },
            new string[] { "Spirit (Дух)", "Spirit", "Дух" },
            new string[] { "Fire (Огонь)", "Fire", "Огонь" },
            new string[] { "Poison (Яд)", "Poison", "Яд" },
            new string[] { "Frost (Лёд)", "Frost", "Лёд" },
            new string[] { "All (Все)", "All", "Все" }
        };

        /// <summary>
        /// Maps English setting and section names to Russian labels. The dictionary uses the
        /// default comparer, which is ordinal and case-sensitive, so a key matches only with the
        /// same spelling and spaces. The collection initializer calls Add for each pair, so a
        /// repeated key throws while the type is being initialized. Different keys may share a
        /// label: "BlockGrowthMultiplier", "BlockPerLevelMultiplier" and
        /// "ShieldBlockPerLevelMultiplier" all map to the same text. Keys can also be whole
        /// phrases, such as "Single-use keys" or a sentence ending in "%".
        /// </summary>
        internal static readonly Dictionary<string, string> Settings = new Dictionary<string, string>
        {
            { "ArmorGrowthMultiplier", "Множитель прироста брони" },
            { "BlockGrowthMultiplier", "Множитель прироста блокирования" },
            { "DamageGrowthMultiplier", "Множитель прироста урона" },
            { "MaximumItemLevel", "Максимальный уровень предмета" },
            { "MaxLevel", "Максимальный уровень" },
            { "OriginalMaterialsCostMultiplierPerLevel", "Множитель стоимости материалов за уровень" },
            { "Advanced", "Дополнительно" },
            { "BlockPerLevelMultiplier", "Множитель прироста блокирования" },
            { "MinimumStationLevel", "Минимальный уровень станции" },
            { "General", "Общие" },
            { "CreatePerItemOverrides", "Индивидуальные настройки предметов" },
            { "EnableUpgrades", "Разрешить улучшения" },
            { "ShieldBlockPerLevelMultiplier", "Множитель прироста блокирования" },
            { "Enabled", "Включено" },
            { "DamagePerLevelMultiplier", "Множитель прироста урона" },
            { "Growth", "Прирост характеристик" },
            { "MaxQuality", "Максимальное качество" },
            { "WeaponDamagePerLevelMultiplier", "Множитель прироста урона оружия" },
            { "StartingDurabilityPercent", "Начальная прочность, %" },
            { "ArmorPerLevelMultiplier", "Множитель прироста брони" },
            { "Single-use keys", "Одноразовые ключи" },
            { "Special weapon block armor growth per upgrade %", "Прирост сопротивления урону — луки, арбалеты, кирки, посохи и без оружия, %" }
        };
    }
}
