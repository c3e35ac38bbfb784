/*
 * The concrete install pages, each naming its page path and embedded script. The Hyper-V and
 * eryph-zero pages request elevation whenever the user is not a Windows administrator. Hyper-V
 * also marks a pending restart once its script succeeds. Product pages share install-product.ps1
 * and pass it the release URL from the product info service and the folder of the product's
 * default executable.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Core;
using Eryph.App.Services;
using Eryph.IdentityModel.Clients;

namespace Eryph.App.ViewModels.Pages.Apps;

public class InstallHyperVViewModel(
    IMessenger messenger,
    IPowershellScriptHost scriptHost,
    DefaultEnvironment environment,
    ISystemInfoService systemInfoService)
    : InstallViewModelBase(messenger, scriptHost, "apps/install-hyperv", "install-hyperv.ps1")
{
    /// <summary>
    /// Read again on every install command.
    /// </summary>
    protected override bool NeedsElevation => !environment.IsWindowsAdminUser;

    /// <summary>
    /// Runs only after the script finished without an exception.
    /// </summary>
    protected override void OnInstalled() => systemInfoService.PendingRestart = true;
}

/// <summary>
/// Needs no elevation and no parameters: the base defaults apply.
/// </summary>
public class InstallPowershellViewModel(IMessenger messenger, IPowershellScriptHost scriptHost)
    : InstallViewModelBase(messenger, scriptHost, "apps/install-powershell", "install-powershell.ps1");

/// <summary>
/// Downloads the newest release of the product and unpacks it where its executable is looked for.
/// </summary>
public abstract class InstallProductViewModel(
    IMessenger messenger,
    IPowershellScriptHost scriptHost,
    IProductInfoService productInfoService,
    string product,
    string path)
    : InstallViewModelBase(messenger, scriptHost, path, "install-product.ps1")
{
    protected override async Task<Dictionary<string, object>> GetScriptParameters()
    {
        // A null result throws inside Install, so it shows as the page's error.
        var productInfo = await productInfoService.GetProductInfo(product, null, null, CancellationToken.None)
                          ?? throw new InvalidOperationException($"No release of {product} found");
        return new Dictionary<string, object>
        {
            ["Url"] = productInfo.Url,
            ["Destination"] = System.IO.Path.GetDirectoryName(ProductInfoService.DefaultExecutablePath(product))!
        };
    }
}

public class InstallEryphZeroViewModel(
    IMessenger messenger,
    IPowershellScriptHost scriptHost,
    IProductInfoService productInfoService,
    DefaultEnvironment environment)
    : InstallProductViewModel(messenger, scriptHost, productInfoService, "eryph-zero", "apps/install-zero")
{
    protected override bool NeedsElevation => !environment.IsWindowsAdminUser;
}

public class InstallEryphPackerViewModel(
    IMessenger messenger,
    IPowershellScriptHost scriptHost,
    IProductInfoService productInfoService)
    : InstallProductViewModel(messenger, scriptHost, productInfoService, "eryph-packer", "apps/install-packer");
