/*
 * View model base built on ObservableRecipient, using the injected messenger.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace Garrodex.MVVM;
#pragma warning disable IL2026,IL3050
public abstract class ViewModelBase : ObservableRecipient, IViewModel
{
    protected ViewModelBase(IMessenger messenger) : base(messenger)
    {
    }

    /// <summary>
    /// Routes IViewModel.IsActive to the recipient's own activation flag.
    /// </summary>
    bool IViewModel.IsActive { get => base.IsActive; set => base.IsActive = value; }
}
#pragma warning restore IL2026,IL3050
