namespace Garrodex.MVVM;

/// <summary>
/// Initializes a created view model instance.
/// </summary>
public interface IHasInitialize
{
    void Initialize();
}
