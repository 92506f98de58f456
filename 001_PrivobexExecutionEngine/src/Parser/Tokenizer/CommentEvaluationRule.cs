using System.Text;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class CommentEvaluationRule : TokenEvaluationRule
    {
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            int ch = reader.Read();
            if (ch < 0)
                return null;

            var lineNumber = reader.LineNumber;

            if (ch == '#')
            {
                var buffer = new StringBuilder();
                buffer.Append('#');
                ch = reader.Read();

                // The newline that ends the comment is consumed but not put into the token text.
                while (ch >= 0 && ch != '\n')
                {
                    buffer.Append((char)ch);
                    ch = reader.Read();
                }

                return new TokenResultSet(
                    new Token[]
                    {
                        new Token(buffer.ToString(), TokenType.Comment, lineNumber)
                    }
                );
            }
            else if (ch == '/')
            {
                ch = reader.Read();
                if (ch == '*')
                {
                    var buffer = new StringBuilder();
                    buffer.Append("/*");
                    ch = reader.Read();

                    while (ch >= 0)
                    {
                        if (ch == '*')
                        {
                            int next = reader.Read();
                            if (next == '/')
                            {
                                buffer.Append("*/");
                                break;
                            }
                            else if (next >= 0)
                            {
                                reader.Unread((char)next);
                            }
                        }

                        buffer.Append((char)ch);
                        ch = reader.Read();
                    }

                    var token = new Token(buffer.ToString(), TokenType.Comment, lineNumber);
                    // An unterminated block comment still yields a token holding everything up to
                    // the end of input, with an Error attached.
                    if (ch < 0)
                        token.AddError(new ScriptErrorInfo(ScriptErrorLevel.Error, "Unterminated block comment.", lineNumber));

                    return new TokenResultSet(new Token[] { token });
                }
                else if (ch == '/')
                {
                    var buffer = new StringBuilder();
                    buffer.Append("//");
                    ch = reader.Read();

                    // Same as the '#' form: the ending newline is consumed but kept out of the
                    // text.
                    while (ch >= 0 && ch != '\n')
                    {
                        buffer.Append((char)ch);
                        ch = reader.Read();
                    }

                    return new TokenResultSet(
                        new Token[]
                        {
                            new Token(buffer.ToString(), TokenType.Comment, lineNumber)
                        }
                    );
                }
                else
                {
                    // Both characters go back, the later one first, so the stream reads the '/'
                    // and then the other character again; the end of input is not a character.
                    if (ch >= 0)
                        reader.Unread((char)ch);
                    reader.Unread('/');
                    return null;
                }
            }
            else
            {
                // Not the start of a comment, so the character is restored.
                reader.Unread((char)ch);
                return null;
            }
        }
    }
}
