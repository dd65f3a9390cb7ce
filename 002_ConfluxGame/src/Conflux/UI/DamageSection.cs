/*
 * Three UI section values: skills, statuses, and a catch-all for everything else.
 */
namespace Conflux.UI
{
    public enum DamageSection
    {
        Skills,
        Statuses,
        Other,
    }
}
