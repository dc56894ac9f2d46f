using System;
using System.ComponentModel;
using System.Reflection;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Helpers for enum values.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The text of the value's <see cref="DescriptionAttribute"/>, or its name if it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            string name = value.ToString();
            FieldInfo? field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
