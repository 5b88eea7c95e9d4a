namespace FenteVan.Core.Models;

/// <summary>What the service does when a task fails. The defaults match TaskEditForm's Errors tab.</summary>
public class ErrorConfig
{
    public bool             EnableRetry       { get; set; }
    public int              RetryDelayMinutes { get; set; } = 5;
    public int              MaxRetries        { get; set; } = 3;
    public bool             SendAlertEmail    { get; set; }
    public FailureThreshold FailureThreshold  { get; set; } = FailureThreshold.AllFilesFailed;
}
