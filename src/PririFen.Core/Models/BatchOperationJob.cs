/*
 * Describes one batch job over a library, with its state, progress, timestamps and per-item report
 * entries; the members marked JsonIgnore are display text that is left out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace PririFen.Models;

public sealed class BatchOperationReportEntry
{
    public BatchOperationReportStatus Status { get; set; }
    public string SourcePath { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string MessageKey { get; set; } = "";
    public string Diagnostic { get; set; } = "";
}

public sealed class BatchOperationJob
{
    /// <summary>
    /// A new instance gets a fresh GUID string here, and an assigned value such as one set during
    /// deserialization replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string LibraryId { get; set; } = "";
    public string LibraryName { get; set; } = "";
    public string LibraryRoot { get; set; } = "";
    public string Category { get; set; } = "";
    public BatchOperationKind Kind { get; set; }
    public BatchOperationState State { get; set; }
    public int ProgressPercent { get; set; }
    public string CurrentItem { get; set; } = "";
    public string ResultMessage { get; set; } = "";
    public List<BatchOperationReportEntry> ReportEntries { get; set; } = [];
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }

    /// <summary>
    /// A Completed job shows "100 %" whatever ProgressPercent holds, a Running job at 42 shows "42
    /// %", and any other state shows "-".
    /// </summary>
    [JsonIgnore]
    public string ProgressText => State switch
    {
        BatchOperationState.Running => $"{ProgressPercent} %",
        BatchOperationState.Completed => "100 %",
        _ => "-"
    };

    /// <summary>
    /// Converts the UTC time to local time in the current culture's short date-and-time pattern.
    /// </summary>
    [JsonIgnore]
    public string CreatedText => CreatedUtc.ToLocalTime().ToString("g");

    [JsonIgnore]
    public string OperationText { get; set; } = "";

    [JsonIgnore]
    public string StateText { get; set; } = "";
}
