namespace Eryph.App.Services;

public static class FilePathHelper
{
    /// <summary>
    /// The full path of the file in the first PATH folder that holds it, or null.
    /// </summary>
    public static string? GetFullPathFromWindows(string fileName)
    {
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(folder => Path.Combine(folder, fileName))
            .FirstOrDefault(File.Exists);
    }
}
