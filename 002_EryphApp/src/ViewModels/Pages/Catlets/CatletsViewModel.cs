/*
 * Backs the catlets page. View data is built on every call from the reader services' current
 * catlets and clients, with no caching here. The "new" and "edit" commands navigate to child
 * paths, and the edit navigation carries the command data as path state. GetChildView turns that
 * state into the catlet id of a newly created edit view model.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eryph.App.Messages;
using Eryph.App.Services;
using Eryph.App.ViewModels.Data;
using Garrodex.MVVM;

namespace Eryph.App.ViewModels.Pages.Catlets;

public record CatletsViewData(CatletData[] Catlets, ClientData[] Clients);

public class CatletsViewModel(
    IMessenger messenger,
    IViewModelFactory viewModelFactory,
    ICatletReaderService catletReaderService,
    IEryphConfigurationReaderService configurationReaderService)
    : PageViewModelBase(messenger, "catlets"), IViewDataProvider
{
    public object GetViewData() => new CatletsViewData(catletReaderService.Catlets, configurationReaderService.Clients);

    public void HandleCommand(string command, string? data)
    {
        switch (command)
        {
            case "new":
                Messenger.Send(new GotoPathMessage(["catlets", "new"]));
                break;
            case "edit":
                Messenger.Send(new GotoPathMessage(["catlets", "edit"], data));
                break;
        }
    }

    public override IPageViewModel? GetChildView(string tag, object? state)
    {
        switch (tag)
        {
            case "new":
                // Each navigation creates a new view model.
                return viewModelFactory.CreateViewModel<NewCatletViewModel>();
            case "edit":
                var edit = viewModelFactory.CreateViewModel<EditCatletViewModel>();
                // State that is not a string leaves CatletId null.
                edit.CatletId = state as string;
                return edit;
            default:
                return null;
        }
    }
}

/// <summary>
/// Pages with nothing but their path.
/// </summary>
public class NewCatletViewModel(IMessenger messenger) : PageViewModelBase(messenger, "catlets/new");

public class EditCatletViewModel(IMessenger messenger) : PageViewModelBase(messenger, "catlets/edit")
{
    public string? CatletId { get; set; }
}
