/*
 * Shows Garrodex.MVVM view model handling on a WeakReferenceMessenger. An accessor builds a view
 * model through the factory, and the program prints whether it was initialized and active. It then
 * sends one greeting before and one after deactivating the view model and prints what was
 * received. Finally it attaches a second accessor to an owner's Child and prints the name that
 * accessor sees after Child is replaced.
 */
using CommunityToolkit.Mvvm.Messaging;
using Garrodex.MVVM;

var messenger = new WeakReferenceMessenger();
var accessor = new ViewModelAccessor<GreetingViewModel>(new Factory(messenger));

var greeting = accessor.Current!;
Console.WriteLine($"Created: initialized={greeting.Initialized}, active={greeting.IsActive}");

messenger.Send(new Greeting("hello"));
((IViewModel)greeting).IsActive = false;
messenger.Send(new Greeting("not delivered"));
Console.WriteLine($"Received while active: {string.Join(", ", greeting.Received)}");

var owner = new OwnerViewModel(messenger);
var followed = new ViewModelAccessor<GreetingViewModel>(new Factory(messenger));
followed.AttachCurrent(() => owner.Child!);
owner.Child = new GreetingViewModel(messenger) { Name = "second" };
Console.WriteLine($"Attached accessor follows the owner: {followed.Current?.Name}");

record Greeting(string Text);

/// <summary>
/// Activator passes the messenger as the only constructor argument, so each view model made here
/// needs a constructor taking just an IMessenger.
/// </summary>
class Factory(IMessenger messenger) : IViewModelFactory
{
    public TVm CreateViewModel<TVm>() where TVm : class, IViewModel => (TVm)CreateViewModel(typeof(TVm));

    public IViewModel CreateViewModel(Type viewModelType) => (IViewModel)Activator.CreateInstance(viewModelType, messenger)!;
}

class GreetingViewModel(IMessenger messenger) : ViewModelBase(messenger), IHasInitialize, IRecipient<Greeting>
{
    /// <summary>
    /// The default "first" tells accessor-created instances apart from the "second" one set on the
    /// owner.
    /// </summary>
    public string Name { get; init; } = "first";
    public bool Initialized { get; private set; }
    public List<string> Received { get; } = [];

    public void Initialize() => Initialized = true;

    public void Receive(Greeting message) => Received.Add(message.Text);
}

class OwnerViewModel(IMessenger messenger) : ViewModelBase(messenger)
{
    private GreetingViewModel? _child;

    public GreetingViewModel? Child
    {
        get => _child;
        set => SetProperty(ref _child, value);
    }
}
