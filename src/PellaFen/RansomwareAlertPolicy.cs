/*
 * Elevation needs alerting on, the summary enabled, and state "warning" or "critical".
 */
namespace PellaFen;

internal static class RansomwareAlertPolicy
{
    public static bool CanElevate(RansomwareBetaSummary summary, bool alertingEnabled) =>
        alertingEnabled &&
        summary.Enabled &&
        summary.State is "warning" or "critical";
}
