/*
 * Minimal contract shared by view models: a readable and writable active flag.
 */
namespace Garrodex.MVVM;

public interface IViewModel
{
    bool IsActive { get; set; }
}
