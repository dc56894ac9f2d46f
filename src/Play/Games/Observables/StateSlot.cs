using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace Google.Play.Games.Observables;

/// <summary>
/// The place of a part of a parent state, taken from a selector such as <c>s =&gt; s.Field</c>,
/// <c>s =&gt; s.Map[key]</c> or <c>s =&gt; s.Outer.Field</c>: it reads, writes and removes that part
/// of a given parent message. Map keys are evaluated once, when the slot is made.
/// </summary>
internal sealed class StateSlot<TParent, TChild>
    where TChild : class
{
    private readonly Func<TParent, object?> _container;
    private readonly PropertyInfo? _property;
    private readonly object? _key;

    private StateSlot(Func<TParent, object?> container, PropertyInfo? property, object? key)
    {
        _container = container;
        _property = property;
        _key = key;
    }

    public static StateSlot<TParent, TChild> Create(Expression<Func<TParent, TChild>> selector)
    {
        var parameter = selector.Parameters[0];
        switch (selector.Body)
        {
            case MemberExpression { Member: PropertyInfo property, Expression: { } owner }:
                return new StateSlot<TParent, TChild>(Compile(owner, parameter), property, null);
            case MethodCallExpression { Method.Name: "get_Item", Object: { } map, Arguments.Count: 1 } call:
                var key = Expression.Lambda(call.Arguments[0]).Compile().DynamicInvoke();
                return new StateSlot<TParent, TChild>(Compile(map, parameter), null, key);
            case IndexExpression { Object: { } map, Arguments.Count: 1 } index:
                var indexKey = Expression.Lambda(index.Arguments[0]).Compile().DynamicInvoke();
                return new StateSlot<TParent, TChild>(Compile(map, parameter), null, indexKey);
            default:
                throw new ArgumentException(
                    $"The selector must name a property or a map entry of the state: {selector}", nameof(selector));
        }
    }

    /// <summary>The part in <paramref name="parent"/>, or null when it is not there.</summary>
    public TChild? Read(TParent parent)
    {
        var container = parent is null ? null : _container(parent);
        if (container is null)
        {
            return null;
        }

        if (_property is not null)
        {
            return (TChild?)_property.GetValue(container);
        }

        var map = (IDictionary)container;
        return map.Contains(_key!) ? (TChild?)map[_key!] : null;
    }

    /// <summary>Puts <paramref name="child"/> into <paramref name="parent"/>; null removes the part.</summary>
    public void Write(TParent parent, TChild? child)
    {
        var container = _container(parent) ??
            throw new InvalidOperationException("The state holding this part is not set.");
        if (_property is not null)
        {
            _property.SetValue(container, child);
            return;
        }

        var map = (IDictionary)container;
        if (child is null)
        {
            map.Remove(_key!);
        }
        else
        {
            map[_key!] = child;
        }
    }

    private static Func<TParent, object?> Compile(Expression body, ParameterExpression parameter) =>
        Expression.Lambda<Func<TParent, object?>>(Expression.Convert(body, typeof(object)), parameter).Compile();
}
