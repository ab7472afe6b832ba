/*
 * Names the maintenance states, from unlicensed through active to lapsed.
 */
namespace Signage.Core.Licensing;

public enum MaintenanceStatus
{
    Unlicensed,
    Active,
    EndingSoon,
    Lapsed,
}
