/*
 * Keeps one view model instance of TVm, created through the factory on the first read of Current
 * unless something assigned it first. Assignments and attached member expressions both go through
 * the Current setter, which raises PropertyChanged only when the reference changes. Attach
 * evaluates the expression's owner once, subscribes to its PropertyChanged and re-reads the member
 * when that member or all properties change.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Garrodex.MVVM;

/// <summary>
/// Holds the current view model of one type: created through the factory on first read, set by an
/// owner, or following a member of another object.
/// </summary>
public class ViewModelAccessor<TVm>(IViewModelFactory factory) : IViewModelAccessor<TVm>
    where TVm : class, IViewModel
{
    private TVm? _current;
    /// <summary>
    /// Separates never set from set to null, so an assigned null is kept and the factory is not
    /// called.
    /// </summary>
    private bool _assigned;

    public event PropertyChangedEventHandler? PropertyChanged;

    public TVm? Current
    {
        get
        {
            if (_assigned)
                return _current;

            // The flag is set before the factory runs, so if the factory throws, later reads
            // return null without trying again.
            _assigned = true;
            _current = factory.CreateViewModel<TVm>();
            if (_current is IHasInitialize initialize)
                initialize.Initialize();
            // The lazy path raises no PropertyChanged and activates the view model only after
            // Initialize.
            _current.IsActive = true;
            return _current;
        }
        set
        {
            // Set even for an unchanged value, so assigning null before the first read keeps
            // Current null.
            _assigned = true;
            if (ReferenceEquals(_current, value))
                return;

            _current = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
        }
    }

    IViewModel? IViewModelAccessor.Current => Current;

    public void AttachCurrent(Expression<Func<TVm>> accessorExpression)
    {
        var read = accessorExpression.Compile();
        Attach(accessorExpression, () => read());
    }

    void IViewModelAccessor.AttachCurrent(Expression<Func<IViewModel>> accessorExpression)
    {
        var read = accessorExpression.Compile();
        Attach(accessorExpression, () => (TVm?)read());
    }

    /// <summary>
    /// The expression must name a member, e.g. () => owner.Child; Current is re-read whenever the
    /// owner raises PropertyChanged for that member.
    /// </summary>
    private void Attach(LambdaExpression accessorExpression, Func<TVm?> read)
    {
        // Strips a Convert node, such as a cast to IViewModel, so that the member access beneath
        // it is found.
        var body = accessorExpression.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert
            ? convert.Operand
            : accessorExpression.Body;

        if (body is not MemberExpression member)
            throw new ArgumentException("Expression must access a member.", nameof(accessorExpression));

        // A static member has no owner expression, so nothing is subscribed and Current is read
        // only once.
        var owner = member.Expression == null
            ? null
            : Expression.Lambda<Func<object>>(Expression.Convert(member.Expression, typeof(object))).Compile()();

        if (owner is INotifyPropertyChanged notifyingOwner)
        {
            notifyingOwner.PropertyChanged += (_, e) =>
            {
                // A null or empty property name means every property changed.
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == member.Member.Name)
                    Current = read();
            };
        }

        Current = read();
    }
}
