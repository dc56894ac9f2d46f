using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// State and invariant checks. Unlike <see cref="Require"/>, a failure here means the object
    /// is not in the state the call needs, so it throws <see cref="CheckException"/>.
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// Throws <see cref="CheckException"/> with <paramref name="message"/> if
        /// <paramref name="condition"/> is false.
        /// </summary>
        public static void True(
            [DoesNotReturnIf(false)] bool condition,
            string? message = null,
            [CallerArgumentExpression("condition")] string? conditionText = null)
        {
            if (!condition)
            {
                throw new CheckException(message ?? $"Check failed: {conditionText}");
            }
        }

        /// <summary>
        /// Returns <paramref name="value"/> if it is not null; otherwise throws
        /// <see cref="CheckException"/> with <paramref name="message"/>.
        /// </summary>
        public static T NotNull<T>(
            [NotNull] T? value,
            string? message = null,
            [CallerArgumentExpression("value")] string? valueText = null)
        {
            if (value is null)
            {
                throw new CheckException(message ?? $"Check failed: {valueText} is null");
            }

            return value;
        }

        /// <summary>
        /// Returns <paramref name="value"/> if it is neither null nor empty; otherwise throws
        /// <see cref="CheckException"/> with <paramref name="message"/>.
        /// </summary>
        public static string NotEmpty(
            [NotNull] string? value,
            string? message = null,
            [CallerArgumentExpression("value")] string? valueText = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new CheckException(message ?? $"Check failed: {valueText} is null or empty");
            }

            return value;
        }
    }
}
