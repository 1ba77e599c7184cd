namespace Monitor.Abstraction;

/// <summary>
/// Folder names used to locate the monitor's per-machine data directories.
/// </summary>
public static class VendorInfo
{
    /// <summary>Vendor folder under <c>%ProgramData%</c> on Windows.</summary>
    public const string WindowsFolderName = "DalvoTra Technologies";

    /// <summary>Vendor folder name on macOS.</summary>
    public const string MacFolderName = "DalvoTra";

    /// <summary>Product sub-folder beneath the vendor folder.</summary>
    public const string MonitorFolderName = "monitor";
}
