/*
 * Switches the game language and checks that the protection line in an armour tooltip and the
 * "$vuu_fallenblood" word come out in that language. German has no text of its own in these cases
 * and expects the English strings.
 */
using Xunit;

namespace Tests
{
    /// <summary>Jobs B2–B3: tooltips and the custom word follow the game's language.</summary>
    public class LanguageTests
    {
        public LanguageTests() { Game.Boot(); }

        static string Tooltip()
        {
            // The protection stamp is written into the custom data of the clone returned by
            // Clone().
            ItemDrop.ItemData chest = Game.Shared("ArmorIronChest").Clone();
            chest.m_customData["local.valheim.ultimateupgrades.protection.v1"] = "3|0|Blunt,Slash";
            return ItemDrop.ItemData.GetTooltip(chest, 4, false, 0);
        }

        [Theory]
        [InlineData("English", "Permanent protection: ", "Blood of the Fallen")]
        [InlineData("Russian", "Постоянная защита: ", "Кровь Падшего")]
        [InlineData("Ukrainian", "Постійний захист: ", "Кров Полеглого")]
        [InlineData("German", "Permanent protection: ", "Blood of the Fallen")]
        public void TooltipsAndWordsFollowTheLanguage(string language, string protection, string word)
        {
            using (Game.Language(language))
            {
                string tooltip = Tooltip();
                Assert.Contains(protection, tooltip);
                // The tooltip must not carry this bilingual config-style wording in any language.
                Assert.DoesNotContain("(Постоянная защита)", tooltip);
                Assert.Equal(word, Localization.instance.Localize("$vuu_fallenblood"));
            }
        }
    }
}
