/*
 * Typed accessor that narrows Current to TVm, makes it settable, and raises property-change
 * notifications.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Garrodex.MVVM;

public interface IViewModelAccessor<TVm> : IViewModelAccessor, INotifyPropertyChanged
    where TVm : IViewModel
{
    new TVm? Current { get; set; }

    void AttachCurrent(Expression<Func<TVm>> accessorExpression);
}
