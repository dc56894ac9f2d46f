namespace Google.Hpe.Scoping;

/// <summary>
/// A value bound to the life of a scope: it can be used (through <c>WhenActive</c>) while the scope is active.
/// </summary>
/// <typeparam name="T">Type of the value.</typeparam>
/// <remarks>
/// A scoped value is its own <see cref="IAdopted{T}"/>: one a host built with <c>WhenActive(...)</c> already lives
/// and dies with that host, so its builder may keep it as the handle it invalidates early.
/// </remarks>
public abstract class Scoped<T> : Scope, IAdopted<Scoped<T>>
{
    private static readonly Scoped<T> _invalidated = BuiltScopedEntity<T>.CreateInvalidated();

    private readonly object _valueSync = new();
    private T _value = default!;
    private bool _hasValue;

    private protected Scoped(string? name)
        : base(name)
    {
    }

    /// <summary>An invalidated scoped value, standing for "no value".</summary>
    public static new Scoped<T> Invalidated => _invalidated;

    /// <inheritdoc />
    Scoped<T> IAdopted<Scoped<T>>.Scope => this;

    /// <summary>The value; throws <see cref="ScopeInvalidatedException"/> if the scope never got one.</summary>
    internal T GetValue()
    {
        lock (_valueSync)
        {
            return _hasValue ? _value : throw new ScopeInvalidatedException(this);
        }
    }

    /// <summary>The value if the scope got one.</summary>
    private protected bool TryGetValue(out T value)
    {
        lock (_valueSync)
        {
            value = _value;
            return _hasValue;
        }
    }

    /// <summary>Sets the value, before the scope activates.</summary>
    private protected void SetValue(T value)
    {
        lock (_valueSync)
        {
            _value = value;
            _hasValue = true;
        }
    }
}
