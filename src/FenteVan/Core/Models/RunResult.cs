namespace FenteVan.Core.Models;

/// <summary>
/// The outcome of one ExecuteAsync call. Cancelled marks a run stopped by the service shutting
/// down, which is recorded as a skip rather than a run.
/// </summary>
public record RunResult(RunStatus Status, int FilesCopied, string Summary, bool Cancelled = false);
