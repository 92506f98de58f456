/*
 * Wraps a TextReader with a pushback stack and a line counter, so tokenizer rules can read ahead
 * and return characters they don't use. Read serves pushed-back characters first. Unread keeps
 * LineNumber in step by taking back the count for each newline it returns. Carriage returns never
 * reach callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

#nullable disable

namespace Privobex.ExecutionEngine.Parser
{
    public sealed class RewindableReader
    {
        private TextReader source;
        private bool endOfStream;
        /// <summary>
        /// Holds pushed-back characters; the top of the stack is the next one Read returns.
        /// </summary>
        private Stack<char> unread = new Stack<char>();

        public RewindableReader(TextReader source)
        {
            this.source = source;
            this.LineNumber = 1;
        }

        /// <summary>
        /// True only after the source has reached its end and every pushed-back character has been
        /// consumed again.
        /// </summary>
        public bool EndOfStream => this.endOfStream && this.unread.Count == 0;
        public int LineNumber { get; private set; }

        public int Read()
        {
            if (this.unread.Count > 0)
            {
                var ch = this.unread.Pop();
                // A newline that is read, unread and read again is counted once in net, because
                // Unread decremented the count.
                if (ch == '\n')
                    this.LineNumber++;
                return ch;
            }

            var next = this.source.Read();
            // Carriage returns are dropped, so "\r\n" and a lone "\n" both yield a single newline.
            while (next == '\r')
                next = this.source.Read();

            if (next == '\n')
                this.LineNumber++;
            // At the end, Read keeps returning the source's negative value; the flag only records
            // that the end was reached.
            if (next < 0)
                this.endOfStream = true;

            return next;
        }
        public string ReadStringWithExactLength(int length)
        {
            if (length < 1)
                throw new ArgumentException();

            int count = 0;
            var buffer = new StringBuilder(length);
            int next;
            do
            {
                next = this.Read();
                if (next >= 0)
                {
                    count++;
                    buffer.Append((char)next);
                }
            } while (count < length && next >= 0);

            // On a short read, the characters are pushed back in order, which leaves the reader as
            // it was. For example, asking for 5 characters when only "ab" remains pushes back "ab"
            // and returns null.
            if (count < length)
            {
                this.Unread(buffer.ToString());
                return null;
            }

            return buffer.ToString();
        }
        public string ReadStringWithMaximumLength(int maximumLength)
        {
            if (maximumLength < 1)
                throw new ArgumentException();

            int count = 0;
            var buffer = new StringBuilder(maximumLength);
            int next;
            do
            {
                next = this.Read();
                if (next >= 0)
                {
                    count++;
                    buffer.Append((char)next);
                }
            } while (count < maximumLength && next >= 0);

            // Unlike the exact-length version, nothing is pushed back here; null means no
            // characters were left.
            if (buffer.Length == 0)
                return null;

            return buffer.ToString();
        }

        public void Unread(char c)
        {
            this.unread.Push(c);
            if (c == '\n')
                this.LineNumber--;
        }
        public void Unread(string s)
        {
            // Pushing in reverse makes the next Read return s[0], so the string comes back in its
            // original order.
            for (int i = s.Length - 1; i >= 0; i--)
                this.Unread(s[i]);
        }
        public void Unread(StringBuilder s)
        {
            for (int i = s.Length - 1; i >= 0; i--)
                this.Unread(s[i]);
        }

        public void SkipWhiteSpace()
        {
            var next = this.Read();
            // Stops at the first non-whitespace character and pushes it back, so that character is
            // the next one read.
            while (next > 0 && char.IsWhiteSpace((char)next))
                next = this.Read();

            if (next > 0)
                this.Unread((char)next);
        }
    }
}
