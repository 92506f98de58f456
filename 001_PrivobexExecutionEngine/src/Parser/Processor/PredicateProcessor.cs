/*
 * Reads the tokens of an if condition and builds a Predicate tree with an operator stack and a
 * result stack. String tokens become TruePredicate leaves; operators and '(' go on the operator
 * stack and are reduced by precedence, with ')' reducing back to its '('. Reading stops at the
 * first other token, which must be BeginBlock and is pushed back for the caller. Any other stop
 * token, an unmatched ')' or leftover operands throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using Privobex.ExecutionEngine.Parser.Tokenizer;

namespace Privobex.ExecutionEngine.Parser.Processor
{
    internal sealed class PredicateProcessor
    {
        /// <summary>
        /// A fresh instance per call means the stacks start empty.
        /// </summary>
        public static Predicate ReadPredicate(TokenReader reader) => new PredicateProcessor(reader).ReadPredicate();

        private TokenReader reader;
        private Stack<Token> operatorStack = new Stack<Token>();
        private Stack<Predicate> resultStack = new Stack<Predicate>();

        private PredicateProcessor(TokenReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// Applies the top operator to the result stack. Binary operators pop the right operand
        /// first, so operand2 is the left side. Equality and inequality accept only plain values,
        /// so 'a == (b &amp;&amp; c)' throws. A '(' popped here matches no branch and is dropped.
        /// </summary>
        private void EvaluateStack()
        {
            if (this.operatorStack.Count == 0)
                return;

            var op = this.operatorStack.Pop();

            if (op.Text == "!")
            {
                var operand = this.resultStack.Pop();
                this.resultStack.Push(new NotPredicate(operand));
            }
            else if ((op.Text == "==") || (op.Text == "=") || (op.Text == "!=") || (op.Text == "&&") || (op.Text == "||"))
            {
                var rightOperand = this.resultStack.Pop();
                var leftOperand = this.resultStack.Pop();

                if ((op.Text == "==") || (op.Text == "="))
                {
                    var left = leftOperand as TruePredicate;
                    var right = rightOperand as TruePredicate;

                    if ((left == null) || (right == null))
                        throw new InvalidOperationException();

                    this.resultStack.Push(new EqualityPredicate(left.Value, right.Value));
                }
                else if (op.Text == "!=")
                {
                    var left = leftOperand as TruePredicate;
                    var right = rightOperand as TruePredicate;

                    if ((left == null) || (right == null))
                        throw new InvalidOperationException();

                    this.resultStack.Push(new InequalityPredicate(left.Value, right.Value));
                }
                else if (op.Text == "&&")
                {
                    this.resultStack.Push(new AndPredicate(leftOperand, rightOperand));
                }
                else
                {
                    this.resultStack.Push(new OrPredicate(leftOperand, rightOperand));
                }
            }
        }

        private Predicate ReadPredicate()
        {
            Token token;

            while (true)
            {
                token = this.reader.Read();
                if (token == null)
                    throw new InvalidOperationException();

                if (token.Type == TokenType.BeginPredicate)
                {
                    operatorStack.Push(token);
                }
                else if (token.Type == TokenType.PredicateOperator)
                {
                    // Only strictly higher precedence is reduced first, so operators of equal
                    // level group to the right. Example: 'a && b || c' ends as And(a, Or(b, c)),
                    // and '!a == b' ends as Not(Equality(a, b)).
                    while ((this.operatorStack.Count > 0) && (GetPrecedence(operatorStack.Peek().Text) > GetPrecedence(token.Text)))
                        this.EvaluateStack();

                    this.operatorStack.Push(token);
                }
                else if (token.Type == TokenType.EndPredicate)
                {
                    // Without a matching '(' the stack empties and Peek throws
                    // InvalidOperationException.
                    while (this.operatorStack.Peek().Type != TokenType.BeginPredicate)
                        this.EvaluateStack();

                    this.operatorStack.Pop();
                }
                else if (token.Type == TokenType.String)
                {
                    this.resultStack.Push(new TruePredicate(token.Text));
                }
                else
                {
                    break;
                }
            }

            if (token.Type == TokenType.BeginBlock)
            {
                this.reader.Unread(token);

                // The remaining operators are reduced, and any unclosed '(' is dropped.
                while (this.operatorStack.Count > 0)
                    this.EvaluateStack();
            }
            else
            {
                throw new InvalidOperationException();
            }

            // Two values with no operator between them leave two results and throw here; an empty
            // condition makes Pop throw instead.
            if (this.resultStack.Count > 1)
                throw new InvalidOperationException();

            return this.resultStack.Pop();
        }

        /// <summary>
        /// Comparisons bind tightest at 1000, then '!' at 900. '&amp;&amp;', '||' and '(' share
        /// 100, so a stacked '(' is never reduced by an incoming operator.
        /// </summary>
        private static int GetPrecedence(string op)
        {
            if ((op == "==") || (op == "=") || (op == "!="))
                return 1000;
            else if (op == "!")
                return 900;
            else
                return 100;
        }

        /// <summary>
        /// A node holding either a plain Value or an operator with one or two child nodes. The
        /// one-child constructor copies a plain child's Value instead of nesting it.
        /// </summary>
        private sealed class PredicateValue
        {
            public PredicateValue(string operatorText, PredicateValue value)
            {
                this.Operator = operatorText;

                if (value.Operator == null)
                    this.Value = value.Value;
                else
                    this.Value1 = value;
            }
            public PredicateValue(string operatorText, PredicateValue value1, PredicateValue value2)
            {
                this.Operator = operatorText;
                this.Value1 = value1;
                this.Value2 = value2;
            }
            public PredicateValue(string value)
            {
                this.Value = value;
            }

            public string Operator { get; }
            public string Value { get; }
            public PredicateValue Value1 { get; }
            public PredicateValue Value2 { get; }
        }
    }
}
