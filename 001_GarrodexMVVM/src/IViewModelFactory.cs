/*
 * Creates view models, either from a generic type argument or a runtime Type.
 */
using System;

namespace Garrodex.MVVM;

public interface IViewModelFactory
{

    TVm CreateViewModel<TVm>() where TVm: class, IViewModel;
    IViewModel CreateViewModel(Type viewModelType);
}
