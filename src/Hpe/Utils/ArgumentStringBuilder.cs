using System.Collections.Generic;
using System.Text;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Builds a Windows command line from separate arguments. Each argument is quoted and escaped
    /// where needed (the CommandLineToArgvW / C runtime rules), so the started program receives
    /// exactly the strings that were appended, spaces and quotes included.
    /// </summary>
    public sealed class ArgumentStringBuilder
    {
        private readonly List<string> _arguments = new List<string>();

        /// <summary>
        /// Adds one argument. A null argument adds nothing; an empty one is passed as "".
        /// </summary>
        public ArgumentStringBuilder Append(string? argument)
        {
            if (argument != null)
            {
                _arguments.Add(Quote(argument));
            }

            return this;
        }

        /// <summary>
        /// The arguments joined by single spaces.
        /// </summary>
        public override string ToString() => string.Join(" ", _arguments);

        /// <summary>
        /// Leaves an argument without whitespace or quotes as is. Otherwise wraps it in double
        /// quotes, escapes each embedded quote with a backslash and doubles the backslashes that
        /// precede a quote (or the closing quote); other backslashes stay literal.
        /// </summary>
        internal static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return argument;
            }

            var quoted = new StringBuilder(argument.Length + 2);
            quoted.Append('"');
            int backslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // Backslashes before a quote are doubled, and the quote itself is escaped.
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', backslashes);
                }

                backslashes = 0;
                quoted.Append(c);
            }

            // Backslashes before the closing quote are doubled so they don't escape it.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
}
