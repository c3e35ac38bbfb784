/*
 * Maps a file's extension to its content type.
 */
namespace Eryph.App.Services;

/// <summary>
/// Content types of the bundled web assets.
/// </summary>
public static class MimeTypes
{
    public static string FindForFile(string path)
    {
        // Case is ignored, e.g. "App.JS" gives ".js" and text/javascript; unknown or missing
        // extensions fall back to application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html",
            ".js" => "text/javascript",
            ".css" => "text/css",
            ".json" => "application/json",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream"
        };
    }
}
