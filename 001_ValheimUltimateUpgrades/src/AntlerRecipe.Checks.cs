/*
 * Recipe and requirement helpers: test a recipe for a station, fetch that station, match it to
 * piece_workbench by name, and read a requirement's upgrader flag.
 */
namespace ValheimUltimateUpgrades
{
    internal static partial class AntlerRecipe
    {
        private static bool Workbench(Recipe r)
        {
            return r && r.m_craftingStation;
        }

        private static CraftingStation Station(Recipe r)
        {
            return r.m_craftingStation;
        }

        private static bool RequestedWorkbench(CraftingStation s)
        {
            // Spawned copies carry a "(Clone)" suffix, so it is stripped first; a null name
            // compares as empty.
            return (s.name ?? "").Replace("(Clone)", "").Trim() == "piece_workbench";
        }

        private static bool UpgraderResource(Piece.Requirement x)
        {
            return x.m_upgraderResource;
        }
    }
}
