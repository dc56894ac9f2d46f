using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Preconditions on arguments. A failed requirement is the caller's fault, so it throws an
    /// <see cref="ArgumentException"/> (or <see cref="ArgumentNullException"/> for a null value)
    /// naming the argument or carrying the given message.
    /// </summary>
    public static class Require
    {
        /// <summary>
        /// Returns <paramref name="value"/> if it is not null; otherwise throws
        /// <see cref="ArgumentNullException"/> for <paramref name="paramName"/>, which defaults to
        /// the expression passed as the value. Also an extension: <c>_x = x.NotNull();</c>.
        /// </summary>
        public static T NotNull<T>(
            [NotNull] this T? value,
            [CallerArgumentExpression("value")] string? paramName = null)
        {
            if (value is null)
            {
                throw new ArgumentNullException(paramName);
            }

            return value;
        }

        /// <summary>
        /// Returns <paramref name="value"/> if it is neither null nor empty; otherwise throws
        /// <see cref="ArgumentException"/> with <paramref name="message"/>.
        /// </summary>
        public static string NotEmpty(
            [NotNull] string? value,
            string? message = null,
            [CallerArgumentExpression("value")] string? paramName = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(message ?? "Value must not be null or empty.", paramName);
            }

            return value;
        }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> with <paramref name="message"/> if
        /// <paramref name="condition"/> is false.
        /// </summary>
        public static void True(
            [DoesNotReturnIf(false)] bool condition,
            string? message = null,
            [CallerArgumentExpression("condition")] string? conditionText = null)
        {
            if (!condition)
            {
                throw new ArgumentException(message ?? $"Requirement failed: {conditionText}");
            }
        }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> with <paramref name="message"/> if
        /// <paramref name="condition"/> is true.
        /// </summary>
        public static void False(
            [DoesNotReturnIf(true)] bool condition,
            string? message = null,
            [CallerArgumentExpression("condition")] string? conditionText = null)
        {
            if (condition)
            {
                throw new ArgumentException(message ?? $"Requirement failed: !({conditionText})");
            }
        }

        /// <summary>
        /// Extension form of <see cref="NotNull{T}"/>: <c>_x = x.RequireNotNull();</c>.
        /// </summary>
        public static T RequireNotNull<T>(
            [NotNull] this T? value,
            [CallerArgumentExpression("value")] string? paramName = null) =>
            NotNull(value, paramName);

        /// <summary>
        /// Extension form of <see cref="NotEmpty"/>.
        /// </summary>
        public static string RequireNotEmpty(
            [NotNull] this string? value,
            [CallerArgumentExpression("value")] string? paramName = null) =>
            NotEmpty(value, null, paramName);
    }
}
