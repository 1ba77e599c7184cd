/*
 * Computes agent and host descriptors once per process, since the static property initializers run
 * in declaration order on first use of the class. The version comes from assembly attributes. On
 * Windows the OS name is derived from the build number. On macOS both the OS name and the OS
 * version are parsed from the SystemVersion property list, which is read once for each of the two
 * properties. On other platforms the runtime descriptions are used.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using System.Security;

namespace Monitor.Telemetry;

/// <summary>
/// Agent metadata shared across payload types.
/// InformationalVersion (e.g. 0.0.63) is the release version.
/// The +Git.&lt;hash&gt; metadata suffix is stripped at startup.
/// </summary>
internal static class AgentIdentity
{
    private const string SystemVersionPlistPath = "/System/Library/CoreServices/SystemVersion.plist";

    public static string Version { get; } = ResolveVersion();
    public static string Os { get; } = ResolveOs();
    public static string OsVersion { get; } = ResolveOsVersion();
    public static string MachineName { get; } = Environment.MachineName;

    /// <summary>
    /// Builds at or above 22000 map to "Windows 11", and every lower build maps to "Windows 10".
    /// For example, 22631 gives "Windows 11" and 19045 gives "Windows 10".
    /// </summary>
    internal static string ClassifyWindowsVersion(int buildNumber) =>
        buildNumber >= 22000 ? "Windows 11" : "Windows 10";

    internal static string StripBuildMetadata(string informational)
    {
        // For example, "0.0.63+Git.abc" becomes "0.0.63". A '+' at index 0 is not treated as a
        // suffix, so "+x" is returned unchanged.
        var plusIdx = informational.IndexOf('+');
        return plusIdx > 0 ? informational[..plusIdx] : informational;
    }

    internal static bool TryParseSystemVersionPlist(string xmlContent, out string productName, out string productVersion)
    {
        ArgumentNullException.ThrowIfNull(xmlContent);

        productName = string.Empty;
        productVersion = string.Empty;

        try
        {
            var document = XDocument.Parse(xmlContent);
            var keys = document.Descendants("key").ToList();
            foreach (var key in keys)
            {
                // Only a key whose next sibling node is a <string> element counts, so keys
                // followed by another node type are skipped. A later duplicate key overwrites an
                // earlier value.
                if (key.NextNode is not XElement value || value.Name != "string")
                    continue;

                if (key.Value == "ProductName")
                    productName = value.Value;
                else if (key.Value == "ProductVersion")
                    productVersion = value.Value;
            }

            // Succeeds only when both values were found and are non-empty. Malformed XML returns
            // false, while other exceptions propagate to the caller.
            return !string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(productVersion);
        }
        catch (XmlException)
        {
            return false;
        }
    }

    private static string ResolveVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var informationalVersion = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
            return StripBuildMetadata(informationalVersion);

        return asm.GetName().Version?.ToString() ?? "unknown";
    }

    private static string ResolveOs()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return ClassifyWindowsVersion(Environment.OSVersion.Version.Build);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && TryReadPlistFile(out var productName, out _))
            return productName;

        // Covers non-Windows, non-macOS hosts and macOS hosts whose property list could not be
        // read or parsed.
        return RuntimeInformation.OSDescription.Trim();
    }

    private static string ResolveOsVersion()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && TryReadPlistFile(out _, out var productVersion))
            return productVersion;

        // Yields the four-part runtime OS version string.
        return Environment.OSVersion.Version.ToString();
    }

    private static bool TryReadPlistFile(out string productName, out string productVersion)
    {
        productName = string.Empty;
        productVersion = string.Empty;

        try
        {
            // Only I/O, access and security failures are turned into false with empty outputs; any
            // other exception propagates to the property initializer.
            var content = File.ReadAllText(SystemVersionPlistPath);
            return TryParseSystemVersionPlist(content, out productName, out productVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }
}
