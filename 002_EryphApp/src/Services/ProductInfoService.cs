/*
 * Builds ProductState snapshots for the eryph products and answers release lookups. The last
 * snapshot is cached in a field; a local update re-reads only the executables and keeps earlier
 * available versions, while an online update also fetches the releases index. A counter of online
 * updates in flight backs IsUpdatingProducts.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Eryph.App.Services;

public class ProductState
{
    public string Name { get; init; } = "";
    public string? InstalledVersion { get; init; }
    public string? AvailableVersion { get; init; }
}

public class ProductInfo
{
    public string Product { get; init; } = "";
    public string? Component { get; init; }
    public string Version { get; init; } = "";
    public string Url { get; init; } = "";
}

public interface IProductInfoService
{
    Task<ProductState[]> UpdateInstallState(bool localChange, CancellationToken cancellationToken);
    Task<ProductState[]> GetCachedInstallState(CancellationToken cancellationToken);
    Task<ProductInfo?> GetProductInfo(string product, string? component, string? version,
        CancellationToken cancellationToken);
    Task<bool> IsUpdatingProducts(CancellationToken cancellationToken);
}

/// <summary>
/// Installed versions come from the products' executables, available versions from the releases
/// index (a JSON array of ProductInfo at the configured releasesUrl).
/// </summary>
public class ProductInfoService(IConfiguration configuration, ILogger<ProductInfoService> logger)
    : IProductInfoService
{
    private static readonly string[] Products = ["eryph-zero", "eryph-packer"];
    /// <summary>
    /// Web defaults read camelCase JSON names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client for the service's lifetime; the service is registered as a singleton.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    private ProductState[]? _states;
    /// <summary>
    /// Counts online updates in flight, changed only with Interlocked.
    /// </summary>
    private int _onlineUpdates;

    public async Task<ProductState[]> UpdateInstallState(bool localChange, CancellationToken cancellationToken)
    {
        if (!localChange)
            Interlocked.Increment(ref _onlineUpdates);
        try
        {
            // A local change keeps the available versions read before.
            var releases = localChange ? null : await ReadReleases(cancellationToken);
            // Without releases, a product keeps the available version from the previous snapshot,
            // or null on the first local call; FileVersion may itself be null when the executable
            // carries no version resource.
            _states = Products.Select(product => new ProductState
            {
                Name = product,
                InstalledVersion = FindExecutable(product) is { } path
                    ? FileVersionInfo.GetVersionInfo(path).FileVersion
                    : null,
                AvailableVersion = releases is null
                    ? _states?.FirstOrDefault(x => x.Name == product)?.AvailableVersion
                    : Newest(releases, product, null, null)?.Version
            }).ToArray();
            logger.LogDebug("Product states updated: {@states}", _states);
            return _states;
        }
        finally
        {
            if (!localChange)
                Interlocked.Decrement(ref _onlineUpdates);
        }
    }

    public async Task<ProductState[]> GetCachedInstallState(CancellationToken cancellationToken)
    {
        // On a cold cache this runs a local update, so available versions stay null until an
        // online update.
        return _states ?? await UpdateInstallState(true, cancellationToken);
    }

    public async Task<ProductInfo?> GetProductInfo(string product, string? component, string? version,
        CancellationToken cancellationToken)
    {
        // Fetches the index on every call; with no component or version given, the newest release
        // of the product matches.
        return Newest(await ReadReleases(cancellationToken), product, component, version);
    }

    public Task<bool> IsUpdatingProducts(CancellationToken cancellationToken)
    {
        return Task.FromResult(_onlineUpdates > 0);
    }

    /// <summary>
    /// The executable on PATH, else in the default installation folder; null when neither exists.
    /// </summary>
    internal static string? FindExecutable(string product)
    {
        // PATH wins over the default folder; the final File.Exists matters only for the default
        // path.
        var path = FilePathHelper.GetFullPathFromWindows($"{product}.exe") ?? DefaultExecutablePath(product);
        return File.Exists(path) ? path : null;
    }

    internal static string DefaultExecutablePath(string product)
    {
        var root = product == "eryph-zero"
            ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Drops the "eryph-" prefix for the folder, e.g. eryph-zero gives
        // ProgramFiles\eryph\zero\bin\eryph-zero.exe and eryph-packer gives
        // LocalApplicationData\eryph\packer\bin\eryph-packer.exe.
        return Path.Combine(root, "eryph", product["eryph-".Length..], "bin", $"{product}.exe");
    }

    private static ProductInfo? Newest(IEnumerable<ProductInfo> releases, string product, string? component,
        string? version)
    {
        // Compares as System.Version, so 0.10.0 beats 0.9.1; unparsable versions count as 0.0, and
        // no match gives null.
        return releases
            .Where(x => x.Product == product && (component is null || x.Component == component) &&
                        (version is null || x.Version == version))
            .MaxBy(x => Version.TryParse(x.Version, out var parsed) ? parsed : new Version());
    }

    private async Task<ProductInfo[]> ReadReleases(CancellationToken cancellationToken)
    {
        // A missing key throws; a JSON null body gives an empty array, and HTTP or parse failures
        // propagate.
        var url = configuration["releasesUrl"] ?? throw new InvalidOperationException("releasesUrl is not configured");
        return await _httpClient.GetFromJsonAsync<ProductInfo[]>(url, JsonOptions, cancellationToken) ?? [];
    }
}
