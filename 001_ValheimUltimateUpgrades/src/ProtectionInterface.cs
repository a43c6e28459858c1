/*
 * Lists the two protection interface choices, numbered from one.
 */
namespace ValheimUltimateUpgrades
{
    public enum ProtectionInterface
    {
        Vanilla = 1,
        SeneaLUI = 2
    }
}
