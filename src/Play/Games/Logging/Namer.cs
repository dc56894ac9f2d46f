using System.Text;

namespace Google.Play.Games.Logging;

/// <summary>
/// Short, readable type names for log lines: the name without namespace or generic arity, with
/// generic arguments written out, for example <c>Dictionary&lt;String, Int32&gt;</c>.
/// </summary>
public static class Namer
{
    public static string Name<T>() => Name(typeof(T));

    public static string Name(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        var name = type.Name;
        var tick = name.IndexOf('`');
        if (tick >= 0)
        {
            name = name[..tick];
        }

        if (!type.IsGenericType)
        {
            return name;
        }

        var builder = new StringBuilder(name).Append('<');
        builder.AppendJoin(", ", type.GetGenericArguments().Select(Name));
        return builder.Append('>').ToString();
    }
}
