/*
 * Immutable positional record for one line of a batch report.
 */
namespace PririFen.Models;

public sealed record BatchOperationReportRow(
    BatchOperationReportStatus Status,
    string StatusText,
    string SourcePath,
    string TargetPath,
    string Message);
