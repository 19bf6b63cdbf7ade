/*
 * Outcome of one batch item; integrity checks only ever produce Failed.
 */
namespace PririFen.Models;

public enum BatchOperationReportStatus
{
    Converted,
    Skipped,
    Failed
}
