/*
 * Tests the view model base and ViewModelAccessor with a strong-reference messenger and a factory
 * that counts creations. SampleViewModel counts initializations and Ping deliveries.
 * OwnerViewModel exposes a child through SetProperty, so change notices can drive an attached
 * accessor. The tests cover message delivery switched by IsActive, creation on the first read of
 * Current, direct assignment, and Current following another view model's member.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Garrodex.MVVM;

namespace Program.Tests;

public class ViewModelAccessorTests
{
    public record Ping;

    public class SampleViewModel(IMessenger messenger) : ViewModelBase(messenger), IHasInitialize, IRecipient<Ping>
    {
        public int Initialized { get; private set; }
        public int Pings { get; private set; }
        public void Initialize() => Initialized++;
        public void Receive(Ping message) => Pings++;
    }

    public class OwnerViewModel(IMessenger messenger) : ViewModelBase(messenger)
    {
        private SampleViewModel? _child;

        public SampleViewModel? Child
        {
            get => _child;
            set => SetProperty(ref _child, value);
        }
    }

    public class Factory(IMessenger messenger) : IViewModelFactory
    {
        public int Created { get; private set; }

        public TVm CreateViewModel<TVm>() where TVm : class, IViewModel => (TVm)CreateViewModel(typeof(TVm));

        public IViewModel CreateViewModel(Type viewModelType)
        {
            Created++;
            // Passes the messenger as the only constructor argument, so every view model this
            // factory makes needs a constructor taking one IMessenger.
            return (IViewModel)Activator.CreateInstance(viewModelType, messenger)!;
        }
    }

    /// <summary>
    /// A strong-reference messenger keeps recipients registered without the test holding them.
    /// </summary>
    private readonly IMessenger _messenger = new StrongReferenceMessenger();

    [Fact]
    public void IsActive_switches_message_delivery()
    {
        IViewModel viewModel = new SampleViewModel(_messenger);

        // Of the three pings, only the one sent while IsActive is true is received, so
        // registration follows the flag.
        _messenger.Send(new Ping());
        viewModel.IsActive = true;
        _messenger.Send(new Ping());
        viewModel.IsActive = false;
        _messenger.Send(new Ping());

        Assert.Equal(1, ((SampleViewModel)viewModel).Pings);
    }

    [Fact]
    public void Current_is_created_once_initialized_and_active()
    {
        var factory = new Factory(_messenger);
        var accessor = new ViewModelAccessor<SampleViewModel>(factory);

        // The first read creates, initializes and activates the view model; later reads, typed or
        // untyped, return the same instance.
        var current = accessor.Current!;

        Assert.Same(current, accessor.Current);
        Assert.Same(current, ((IViewModelAccessor)accessor).Current);
        Assert.Equal(1, factory.Created);
        Assert.Equal(1, current.Initialized);
        Assert.True(((IViewModel)current).IsActive);
    }

    [Fact]
    public void Setting_current_raises_PropertyChanged_and_skips_creation()
    {
        var factory = new Factory(_messenger);
        var accessor = new ViewModelAccessor<SampleViewModel>(factory);
        var changed = new List<string?>();
        accessor.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        var viewModel = new SampleViewModel(_messenger);
        // Assigning Current raises one PropertyChanged for Current and leaves the factory unused.
        accessor.Current = viewModel;

        Assert.Same(viewModel, accessor.Current);
        Assert.Equal([nameof(accessor.Current)], changed);
        Assert.Equal(0, factory.Created);
    }

    [Fact]
    public void Attached_current_follows_the_owner_member()
    {
        var owner = new OwnerViewModel(_messenger) { Child = new SampleViewModel(_messenger) };
        var accessor = new ViewModelAccessor<SampleViewModel>(new Factory(_messenger));

        // Once attached, Current reads from the owner's Child, including values assigned to it
        // later.
        accessor.AttachCurrent(() => owner.Child!);
        Assert.Same(owner.Child, accessor.Current);

        var next = new SampleViewModel(_messenger);
        owner.Child = next;
        Assert.Same(next, accessor.Current);

        IViewModelAccessor untyped = new ViewModelAccessor<SampleViewModel>(new Factory(_messenger));
        untyped.AttachCurrent(() => owner.Child!);
        // The untyped interface behaves the same, and a null child gives a null Current rather
        // than a newly created one.
        owner.Child = null;
        Assert.Null(untyped.Current);
    }
}
