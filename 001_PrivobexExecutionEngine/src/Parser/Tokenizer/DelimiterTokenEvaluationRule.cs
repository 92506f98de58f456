/*
 * Matches an optional symbol followed by a delimiter against a list of DelimiterRules. It reads
 * the symbol, skips whitespace, and reads a run of delimiter characters. It then takes the first
 * rule whose delimiter and symbol requirement both fit. It always emits a delimiter token, adds a
 * symbol token before it when the rule asks for one, and applies the rule's state change. If no
 * rule fits, all the text it read is pushed back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class DelimiterTokenEvaluationRule : TokenEvaluationRule
    {
        public DelimiterTokenEvaluationRule(params DelimiterRule[] rules)
        {
            this.Rules = rules;
        }

        public DelimiterRule[] Rules { get; }

        /// <summary>
        /// A character is accepted at position index when any rule's delimiter has that character
        /// there. Positions are checked across all rules independently, not against a single rule.
        /// </summary>
        private bool IsDelimiterCharacter(int index, char c)
        {
            if (index == 0)
            {
                foreach (var rule in this.Rules)
                {
                    var delim = rule.Delimiter;
                    if (delim.Length == 1 && delim.Value == c)
                        return true;
                    else if (delim.Length > 1 && delim.StringValue[0] == c)
                        return true;
                }
            }
            else
            {
                foreach (var rule in this.Rules)
                {
                    var delim = rule.Delimiter;
                    if (delim.Length > index && delim.StringValue[index] == c)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            var lineNumber = reader.LineNumber;
            int read = reader.Read();
            if (read < 0)
                return null;

            // Caps the delimiter read at the length of the longest delimiter any rule has.
            int maxDelimLength = Rules.Max(r => r.Delimiter.Length);

            var symbol = new StringBuilder();
            while (read > 0 && Token.IsValidTokenCharacter((char)read))
            {
                symbol.Append((char)read);
                read = reader.Read();
            }

            if (read > 0)
                reader.Unread((char)read);

            var whitespace = new StringBuilder();
            read = reader.Read();
            while (read > 0 && char.IsWhiteSpace((char)read))
            {
                whitespace.Append((char)read);
                read = reader.Read();
            }

            if (read > 0)
                reader.Unread((char)read);

            var delimiterBuffer = new StringBuilder();
            read = reader.Read();
            // The read is greedy. With rules for "=" and "=>", input "=>" is read whole, while
            // "=x" stops after "=". It never falls back to a shorter prefix: with rules "<=" and
            // ">>", input "<>" is read as "<>", which matches no rule.
            while (read > 0 && IsDelimiterCharacter(delimiterBuffer.Length, (char)read) && delimiterBuffer.Length < maxDelimLength)
            {
                delimiterBuffer.Append((char)read);
                read = reader.Read();
            }

            if (read > 0)
                reader.Unread((char)read);


            DelimiterRule rule = null;
            var symbolString = symbol.ToString();
            var delimiter = delimiterBuffer.ToString();
            // When several rules fit, rule order decides and the first match wins.
            foreach (var r in this.Rules)
            {
                if (IsMatch(r, symbolString, delimiter))
                {
                    rule = r;
                    break;
                }
            }

            if (rule == null)
            {
                // Text is pushed back in the reverse order of reading, so the stream returns
                // symbol, whitespace and delimiter exactly as before.
                reader.Unread(delimiter);
                reader.Unread(whitespace);
                reader.Unread(symbolString);
                return null;
            }

            var tokens = new List<Token>(2);
            if (rule.SymbolToken.HasValue)
                tokens.Add(new Token(symbolString, rule.SymbolToken.Value, lineNumber));

            tokens.Add(new Token(delimiter, rule.DelimiterToken, lineNumber));
            return new TokenResultSet(tokens, rule.TargetState, rule.ExitState);
        }
        private static bool IsMatch(DelimiterRule rule, string symbol, string delimiter)
        {
            // A rule with a SymbolToken needs a non-empty symbol; a rule without one needs none.
            if (rule.SymbolToken != null && string.IsNullOrEmpty(symbol))
                return false;
            else if (rule.SymbolToken == null && !string.IsNullOrEmpty(symbol))
                return false;

            // The string is compared through the implicit Delimiter conversion, so a one-character
            // string matches a char delimiter.
            if (rule.Delimiter != delimiter)
                return false;

            return true;
        }
    }
}
