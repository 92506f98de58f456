/*
 * Reads a value bounded by a sentinel of the form ">word>", where the word may be empty. It
 * returns the text up to the next occurrence of the same sentinel as a String token. For example,
 * ">END>abc>END>" gives "abc", and ">>a b>>" gives "a b".
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class SentinelValueEvaluationRule : TokenEvaluationRule
    {
        private const int MaxSentinelLength = 5;
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            int start = reader.Read();
            if (start < 0)
                return null;

            var lineNumber = reader.LineNumber;
            // The first character is only peeked at; on success the sentinel is read again whole
            // below.
            reader.Unread((char)start);

            if (start != '>')
                return null;

            // The result cannot be null here, since at least the '>' is available. Only the first
            // eight characters are examined, so a sentinel longer than that is not recognized.
            var sentinelTest = reader.ReadStringWithMaximumLength(8);
            var match = Regex.Match(sentinelTest, @"^>[^\s>]*>");
            if (!match.Success)
            {
                reader.Unread(sentinelTest);
                return null;
            }

            var sentinel = match.Value;
            // Characters read past the sentinel are pushed back, last first, so the value starts
            // right after the sentinel.
            for (int i = (sentinelTest.Length - 1); i >= sentinel.Length; i--)
                reader.Unread(sentinelTest[i]);

            int ch;
            var buffer = new StringBuilder();
            ch = reader.Read();
            while (ch >= 0)
            {
                buffer.Append((char)ch);
                // If the input ends before the closing sentinel appears, everything up to the end
                // becomes the value.
                if (EndsWith(buffer, sentinel))
                {
                    buffer.Length -= sentinel.Length;
                    break;
                }

                ch = reader.Read();
            }

            return new TokenResultSet(
                new Token[]
                {
                    new Token(buffer.ToString(), TokenType.String, lineNumber)
                }
            );
        }

        private static bool EndsWith(StringBuilder buffer, string value)
        {
            if (buffer.Length < value.Length)
                return false;
            for (int i = 0; i < value.Length; i++)
            {
                if (buffer[buffer.Length - i - 1] != value[value.Length - i - 1])
                    return false;
            }
            return true;
        }
    }
}
