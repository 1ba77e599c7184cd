namespace Monitor.Logging;

/// <summary>
/// Options for <see cref="LogRetentionService"/> (<c>DeviceTwin:LogRetention</c>).
/// </summary>
internal sealed class LogRetentionOptions
{
    /// <summary>Folder holding the monitor-*.log files.</summary>
    public string LogDirectory { get; set; } = string.Empty;

    /// <summary>Days a log file is kept after its last write.</summary>
    public int RetentionDays { get; set; } = 7;
}
