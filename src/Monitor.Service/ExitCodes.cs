/*
 * Declares one named process exit code constant, RestartRequested, valued 78.
 */
namespace Monitor;

internal static class ExitCodes
{
    internal const int RestartRequested = 78;
}
