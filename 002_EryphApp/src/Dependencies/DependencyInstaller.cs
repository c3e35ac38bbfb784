using System.Diagnostics;

namespace Eryph.App.Dependencies;

public static class DependencyInstaller
{
    /// <summary>
    /// Runs the WebView2 bootstrapper shipped beside the app; throws when it is missing or fails.
    /// </summary>
    public static async Task StartWebView2Installer()
    {
        var setupPath = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
        if (!File.Exists(setupPath))
            throw new FileNotFoundException("WebView2 installer not found", setupPath);

        using var process = Process.Start(setupPath, "/silent /install");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"WebView2 installer failed with exit code {process.ExitCode}");
    }
}
