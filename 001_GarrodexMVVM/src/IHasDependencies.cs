/*
 * Declares a hook for an object to pull its dependencies from an IServiceProvider.
 */
using System;

namespace Garrodex.MVVM;

public interface IHasDependencies
{
    void InitializeDependencies(IServiceProvider serviceProvider);
}
