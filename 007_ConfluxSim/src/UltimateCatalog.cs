/*
 * Describes the three ultimate abilities. Each has its own theme weights and two facet options,
 * numbered 1 and 2, with their own weights and names. An unknown ability or option number falls
 * through to all-zero weights and an empty name, and TryFacet turns a facet name back into its
 * option number.
 */
namespace Conflux.Sim
{
    public static class UltimateCatalog
    {
        /// <summary>
        /// Lists the same three abilities that IsUltimate accepts.
        /// </summary>
        public static readonly AbilityId[] All = { AbilityId.Inferno, AbilityId.Whiteout, AbilityId.Tempest };
        public static bool IsUltimate(AbilityId ability) => ability == AbilityId.Inferno || ability == AbilityId.Whiteout || ability == AbilityId.Tempest;
        public static ThemeWeights Themes(AbilityId ultimate) => ultimate switch {
            AbilityId.Inferno => new ThemeWeights(1,3,0,0), AbilityId.Whiteout => new ThemeWeights(0,1,3,2), AbilityId.Tempest => new ThemeWeights(3,1,0,0), _ => new ThemeWeights(0,0,0,0) };
        public static ThemeWeights FacetThemes(AbilityId ultimate, int option) => ultimate switch {
            AbilityId.Inferno when option == 1 => new ThemeWeights(0,3,0,0), AbilityId.Inferno when option == 2 => new ThemeWeights(0,0,3,1),
            AbilityId.Whiteout when option == 1 => new ThemeWeights(1,2,0,0), AbilityId.Whiteout when option == 2 => new ThemeWeights(0,0,3,2),
            AbilityId.Tempest when option == 1 => new ThemeWeights(3,0,0,0), AbilityId.Tempest when option == 2 => new ThemeWeights(0,3,0,0), _ => new ThemeWeights(0,0,0,0) };
        public static string FacetName(AbilityId ultimate, int option) => ultimate switch {
            AbilityId.Inferno => option == 1 ? "Firestorm" : option == 2 ? "HeatShock" : "", AbilityId.Whiteout => option == 1 ? "Icebreak" : option == 2 ? "GlacialDraw" : "",
            AbilityId.Tempest => option == 1 ? "LightningRod" : option == 2 ? "Stormline" : "", _ => "" };
        /// <summary>
        /// Tries options 1 and 2 in order using ordinal, case-sensitive comparison. An empty facet
        /// name never matches, and on failure option is set to 0.
        /// </summary>
        public static bool TryFacet(AbilityId ultimate, string name, out int option)
        {
            for (option = 1; option <= 2; option++) { var n = FacetName(ultimate, option); if (n.Length > 0 && n == name) return true; }
            option = 0; return false;
        }
    }
}
