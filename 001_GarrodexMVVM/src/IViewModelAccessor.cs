using System;
using System.Linq.Expressions;

namespace Garrodex.MVVM;

/// <summary>
/// Non generic view model accessor to allow injection of accessors.
/// </summary>
public interface IViewModelAccessor
{
    /// <summary>
    /// Null when no view model is current.
    /// </summary>
    IViewModel? Current { get; }

    void AttachCurrent(Expression<Func<IViewModel>> accessorExpression);
}
