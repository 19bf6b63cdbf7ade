/*
 * Carries scan progress: files processed, total files and the current path.
 */
namespace PririFen.Services;

public sealed record MediaScanProgress(int ProcessedFiles, int TotalFiles, string FilePath);
