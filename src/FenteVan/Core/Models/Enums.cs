namespace FenteVan.Core.Models;

public enum FileOperation { Copy, Move }

public enum ConflictRule { Skip, Overwrite, RenameWithSuffix }

/// <summary>
/// Stored and shown by name: Repository keys the success cutoff on "Success", and MainForm colours
/// rows by these names.
/// </summary>
public enum RunStatus { Never, Success, PartialSuccess, Failed }

public enum SkipReason { ServiceStopping }

public enum ScheduleType { EverySeconds, EveryMinutes, EveryHours, DailyAt, Weekly }

public enum FailureThreshold { AllFilesFailed, AnyFailed }
