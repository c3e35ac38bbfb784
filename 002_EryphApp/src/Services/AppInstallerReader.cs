/*
 * Reads the Version attribute from the root element of an app installer XML stream, and returns
 * null when the root or the attribute is missing.
 */
using System.IO;
using System.Xml.Linq;

namespace Eryph.App.Services;

internal static class AppInstallerReader
{
    public static string? GetVersionFromAppInstaller(Stream appInstallerStream)
    {
        if (appInstallerStream == null || !appInstallerStream.CanRead)
            throw new ArgumentException("Invalid or unreadable stream provided.", nameof(appInstallerStream));

        try
        {
            var xDocument = XDocument.Load(appInstallerStream);
            return xDocument.Root?.Attribute("Version")?.Value;
        }
        catch (Exception ex)
        {
            // Load and parse errors reach callers as InvalidOperationException, with the original
            // as the inner exception.
            throw new InvalidOperationException("Failed to read version from AppInstaller stream.", ex);
        }
    }
}
