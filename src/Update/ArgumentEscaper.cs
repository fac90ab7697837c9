/*
 * Joins arguments into one command line and quotes only those that need it.
 */
using System.Collections.Generic;
using System.Text;

namespace Obdalor.CobolCompiler.Update
{
    internal static class ArgumentEscaper
    {
        // One command line that the Windows rules split back into the same arguments.
        public static string Build(IEnumerable<string> arguments)
        {
            var line = new StringBuilder();
            foreach (string argument in arguments)
            {
                if (line.Length > 0)
                {
                    line.Append(' ');
                }

                // An empty argument fails this test and is written as a pair of quotes. Left
                // unquoted, it would vanish from the line.
                if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                {
                    line.Append(argument);
                    continue;
                }

                line.Append('"');
                int backslashes = 0;
                foreach (char c in argument)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }

                    // Backslashes are literal unless a quote follows them. A pending run is copied
                    // as is before ordinary characters, but doubled plus one before a quote, so
                    // a\"b becomes "a\\\"b".
                    line.Append('\\', c == '"' ? 2 * backslashes + 1 : backslashes).Append(c);
                    backslashes = 0;
                }

                // Trailing backslashes are doubled so that the closing quote still ends the
                // argument: C:\dir x\ becomes "C:\dir x\\".
                line.Append('\\', 2 * backslashes).Append('"');
            }

            return line.ToString();
        }
    }
}
