/*
 * Creates view models by resolving them from a Simple Injector container; the untyped overload
 * returns null when the resolved instance is not an IViewModel.
 */
using System;
using Garrodex.MVVM;
using SimpleInjector;

namespace Eryph.App.Framework;

internal class SimpleInjectorViewModelFactory(Container container) : IViewModelFactory
{
    public TVm CreateViewModel<TVm>() where TVm : class, IViewModel
    {
        return container.GetInstance<TVm>();
    }

    public IViewModel CreateViewModel(Type viewModelType)
    {
        return container.GetInstance(viewModelType) as IViewModel;
    }
}
