using System;

namespace Conflux.Sim
{
    /// <summary>
    /// AbilityId to its form, as a flat table, so a lookup is an array index
    /// rather than a loop over the catalog. Ids outside the main catalog read None.
    /// </summary>
    public static class AbilityForms
    {
        /// <summary>
        /// Built once, on first use of the class. It reads AbilityCatalog.All, so that catalog must
        /// not depend back on this table during its own initialisation.
        /// </summary>
        private static readonly AbilityForm[] Table = Build();

        private static AbilityForm[] Build()
        {
            // The table is sized by the largest enum value. A negative or sparse enum value only
            // leaves gaps, which read as the default AbilityForm.
            var max = 0;
            foreach (AbilityId id in Enum.GetValues(typeof(AbilityId)))
            {
                if ((int)id > max)
                {
                    max = (int)id;
                }
            }

            var table = new AbilityForm[max + 1];
            foreach (var def in AbilityCatalog.All)
            {
                // A later entry with a duplicate id would overwrite an earlier one here, while
                // TryGet would return the earlier one.
                table[(int)def.Id] = def.Form;
            }

            return table;
        }

        /// <summary>None for an id that is not an ability at all.</summary>
        public static AbilityForm Of(AbilityId id)
        {
            var index = (int)id;
            // The bounds check covers values cast into AbilityId from outside the declared range.
            return index >= 0 && index < Table.Length ? Table[index] : AbilityForm.None;
        }
    }
}
