/*
 * TryNormalize turns a path into a normalized string, or returns null when it cannot.
 */
using Monitor.Abstraction.Models;

namespace Monitor.Abstraction.Providers;

public interface IFilePathNormalizer
{
    string? TryNormalize(string path);
}
