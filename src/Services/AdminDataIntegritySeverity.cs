/*
 * Severity of an integrity issue, with Critical as zero and then Warning.
 */
namespace CharitySync.Services;

public enum AdminDataIntegritySeverity
{
    Critical = 0,
    Warning = 1,
}
