/*
 * Lists the process names to include. The list defaults to empty, never null.
 */
namespace Monitor.Windows.Configuration;

internal sealed class ProcessFilterOptions
{
    public string[] IncludedProcessNames { get; init; } = Array.Empty<string>();
}
