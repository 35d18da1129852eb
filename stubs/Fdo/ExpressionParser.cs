// Stand-in for the data-access layer's expression and filter parser: reads the text that ToString writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Geometry;

namespace OSGeo.FDO.Expression
{
    // Grammar (keywords without case):
    //   filter     := and { OR and }
    //   and        := not { AND not }
    //   not        := NOT not | '(' filter ')' | condition
    //   condition  := expr ( cmp expr | [NOT] LIKE expr | [NOT] IN '(' expr {',' expr} ')'
    //                      | IS [NOT] NULL | spatial expr )
    //   expr       := term { ('+' | '-') term },  term := factor { ('*' | '/') factor }
    //   factor     := '-' factor | number | 'string' | NULL | TRUE | FALSE | TIMESTAMP 'text'
    //                 | DATE 'text' | name '(' [expr {',' expr}] ')' | name | "name" | '(' expr ')'
    // GeomFromText('wkt') gives a GeometryValue holding the WKB.
    internal class ExpressionParser
    {
        private static readonly string[] ComparisonSymbols = { "=", "<>", "<", "<=", ">", ">=", "LIKE" };

        private static readonly string[] SpatialWords =
        {
            "CONTAINS", "CROSSES", "DISJOINT", "EQUALS", "INTERSECTS", "OVERLAPS", "TOUCHES", "WITHIN",
            "COVEREDBY", "INSIDE", "ENVELOPEINTERSECTS",
        };

        private static readonly HashSet<string> ReservedWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AND", "OR", "NOT", "LIKE", "IN", "IS", "NULL", "TRUE", "FALSE",
        };

        private readonly string text;

        private readonly List<Token> tokens;

        private int position;

        private ExpressionParser(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new OSGeo.FDO.Common.Exception("The text to parse is empty.");
            }

            this.text = text;
            this.tokens = Tokenize(text);
        }

        private enum TokenKind
        {
            Name,
            QuotedName,
            Number,
            String,
            Symbol,
            End,
        }

        internal static Expression ParseExpression(string text)
        {
            ExpressionParser parser = new ExpressionParser(text);
            Expression expression = parser.ReadExpression();
            parser.ExpectEnd();
            return expression;
        }

        internal static OSGeo.FDO.Filter.Filter ParseFilter(string text)
        {
            ExpressionParser parser = new ExpressionParser(text);
            OSGeo.FDO.Filter.Filter filter = parser.ReadFilter();
            parser.ExpectEnd();
            return filter;
        }

        // True when the name can be written without quotes.
        internal static bool IsPlainName(string name)
        {
            if (string.IsNullOrEmpty(name) || !IsNameStart(name[0]) || ReservedWords.Contains(name)
                || Array.IndexOf(SpatialWords, name.ToUpperInvariant()) >= 0)
            {
                return false;
            }

            foreach (char c in name)
            {
                if (!IsNamePart(c))
                {
                    return false;
                }
            }

            return true;
        }

        internal static string ComparisonSymbol(ComparisonOperations operation)
        {
            return ComparisonSymbols[(int)operation];
        }

        internal static string SpatialWord(SpatialOperations operation)
        {
            return SpatialWords[(int)operation];
        }

        private static bool IsNameStart(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        private static bool IsNamePart(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == ':';
        }

        private static List<Token> Tokenize(string text)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (true)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                {
                    i++;
                }

                if (i >= text.Length)
                {
                    tokens.Add(new Token(TokenKind.End, null, i));
                    return tokens;
                }

                int start = i;
                char c = text[i];
                if (IsNameStart(c))
                {
                    while (i < text.Length && IsNamePart(text[i]))
                    {
                        i++;
                    }

                    tokens.Add(new Token(TokenKind.Name, text.Substring(start, i - start), start));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }

                    if (i < text.Length && (text[i] == 'e' || text[i] == 'E'))
                    {
                        i++;
                        if (i < text.Length && (text[i] == '+' || text[i] == '-'))
                        {
                            i++;
                        }

                        while (i < text.Length && char.IsDigit(text[i]))
                        {
                            i++;
                        }
                    }

                    tokens.Add(new Token(TokenKind.Number, text.Substring(start, i - start), start));
                }
                else if (c == '\'' || c == '"')
                {
                    StringBuilder value = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= text.Length)
                        {
                            throw Error("Unterminated quote", start);
                        }

                        if (text[i] == c)
                        {
                            if (i + 1 < text.Length && text[i + 1] == c)
                            {
                                value.Append(c);
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        value.Append(text[i++]);
                    }

                    tokens.Add(new Token(c == '\'' ? TokenKind.String : TokenKind.QuotedName, value.ToString(), start));
                }
                else
                {
                    string symbol = i + 1 < text.Length ? text.Substring(i, 2) : null;
                    if (symbol == "<>" || symbol == "<=" || symbol == ">=" || symbol == "!=")
                    {
                        i += 2;
                    }
                    else if ("()+-*/=<>,".IndexOf(c) >= 0)
                    {
                        symbol = c.ToString();
                        i++;
                    }
                    else
                    {
                        // A ':' that opens a parameter, as in :name, throws here, whereas the FDO
                        // parser reads it as a parameter expression.
                        throw Error("Unexpected character '" + c + "'", start);
                    }

                    tokens.Add(new Token(TokenKind.Symbol, symbol == "!=" ? "<>" : symbol, start));
                }
            }
        }

        private static OSGeo.FDO.Common.Exception Error(string message, int position)
        {
            return new OSGeo.FDO.Common.Exception(message + " at position " + position + ".");
        }

        private Token Current
        {
            get { return this.tokens[this.position]; }
        }

        private Token Next
        {
            get { return this.tokens[Math.Min(this.position + 1, this.tokens.Count - 1)]; }
        }

        private bool IsSymbol(string symbol)
        {
            return this.Current.Kind == TokenKind.Symbol && this.Current.Text == symbol;
        }

        private bool IsWord(string word)
        {
            return this.Current.Kind == TokenKind.Name && string.Equals(this.Current.Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string symbolOrWord)
        {
            if (this.IsSymbol(symbolOrWord) || this.IsWord(symbolOrWord))
            {
                this.position++;
                return true;
            }

            return false;
        }

        private void Expect(string symbolOrWord)
        {
            if (!this.Accept(symbolOrWord))
            {
                throw this.Unexpected("'" + symbolOrWord + "'");
            }
        }

        private void ExpectEnd()
        {
            if (this.Current.Kind != TokenKind.End)
            {
                throw this.Unexpected("the end");
            }
        }

        private OSGeo.FDO.Common.Exception Unexpected(string expected)
        {
            string found = this.Current.Kind == TokenKind.End ? "the end" : "'" + this.Current.Text + "'";
            return Error("Expected " + expected + " but found " + found + " in \"" + this.text + "\"", this.Current.Position);
        }

        private OSGeo.FDO.Filter.Filter ReadFilter()
        {
            OSGeo.FDO.Filter.Filter left = this.ReadAnd();
            while (this.Accept("OR"))
            {
                left = new BinaryLogicalOperator(left, BinaryLogicalOperations.Or, this.ReadAnd());
            }

            return left;
        }

        private OSGeo.FDO.Filter.Filter ReadAnd()
        {
            OSGeo.FDO.Filter.Filter left = this.ReadNot();
            while (this.Accept("AND"))
            {
                left = new BinaryLogicalOperator(left, BinaryLogicalOperations.And, this.ReadNot());
            }

            return left;
        }

        private OSGeo.FDO.Filter.Filter ReadNot()
        {
            if (this.Accept("NOT"))
            {
                return new UnaryLogicalOperator(this.ReadNot(), UnaryLogicalOperations.UnaryLogicalOperations_Not);
            }

            if (this.IsSymbol("("))
            {
                // Either a filter in parentheses or a condition whose expression starts with one.
                int start = this.position;
                try
                {
                    this.position++;
                    OSGeo.FDO.Filter.Filter inner = this.ReadFilter();
                    this.Expect(")");
                    return inner;
                }
                catch (OSGeo.FDO.Common.Exception)
                {
                    this.position = start;
                }
            }

            return this.ReadCondition();
        }

        private OSGeo.FDO.Filter.Filter ReadCondition()
        {
            Expression left = this.ReadExpression();
            for (int i = 0; i < ComparisonSymbols.Length - 1; i++)
            {
                if (this.Accept(ComparisonSymbols[i]))
                {
                    return new ComparisonCondition(left, (ComparisonOperations)i, this.ReadExpression());
                }
            }

            bool negated = this.Accept("NOT");
            OSGeo.FDO.Filter.Filter condition = null;
            if (this.Accept("LIKE"))
            {
                condition = new ComparisonCondition(left, ComparisonOperations.Like, this.ReadExpression());
            }
            else if (this.Accept("IN"))
            {
                condition = new InCondition(left, this.ReadList());
            }
            else if (!negated && this.Accept("IS"))
            {
                negated = this.Accept("NOT");
                this.Expect("NULL");
                condition = new NullCondition(this.AsIdentifier(left));
            }
            else if (!negated && this.Current.Kind == TokenKind.Name && Array.IndexOf(SpatialWords, this.Current.Text.ToUpperInvariant()) >= 0)
            {
                SpatialOperations operation = (SpatialOperations)Array.IndexOf(SpatialWords, this.Current.Text.ToUpperInvariant());
                this.position++;
                condition = new SpatialCondition(this.AsIdentifier(left), operation, this.ReadExpression());
            }
            else
            {
                throw this.Unexpected("a condition");
            }

            return negated ? new UnaryLogicalOperator(condition, UnaryLogicalOperations.UnaryLogicalOperations_Not) : condition;
        }

        private Identifier AsIdentifier(Expression expression)
        {
            Identifier identifier = expression as Identifier;
            if (identifier == null)
            {
                throw this.Unexpected("a property name before the condition");
            }

            return identifier;
        }

        private List<Expression> ReadList()
        {
            List<Expression> items = new List<Expression>();
            this.Expect("(");
            if (!this.Accept(")"))
            {
                do
                {
                    items.Add(this.ReadExpression());
                }
                while (this.Accept(","));
                this.Expect(")");
            }

            return items;
        }

        private Expression ReadExpression()
        {
            Expression left = this.ReadTerm();
            while (true)
            {
                if (this.Accept("+"))
                {
                    left = new BinaryExpression(left, BinaryOperations.BinaryOperations_Add, this.ReadTerm());
                }
                else if (this.Accept("-"))
                {
                    left = new BinaryExpression(left, BinaryOperations.BinaryOperations_Subtract, this.ReadTerm());
                }
                else
                {
                    return left;
                }
            }
        }

        private Expression ReadTerm()
        {
            Expression left = this.ReadFactor();
            while (true)
            {
                if (this.Accept("*"))
                {
                    left = new BinaryExpression(left, BinaryOperations.BinaryOperations_Multiply, this.ReadFactor());
                }
                else if (this.Accept("/"))
                {
                    left = new BinaryExpression(left, BinaryOperations.BinaryOperations_Divide, this.ReadFactor());
                }
                else
                {
                    return left;
                }
            }
        }

        private Expression ReadFactor()
        {
            if (this.Accept("-"))
            {
                Expression operand = this.ReadFactor();
                if (operand is Int32Value && !((Int32Value)operand).IsNull())
                {
                    return new Int32Value(-((Int32Value)operand).Int32);
                }

                if (operand is Int64Value && !((Int64Value)operand).IsNull())
                {
                    long negative = -((Int64Value)operand).Int64;
                    return negative >= int.MinValue ? (Expression)new Int32Value((int)negative) : new Int64Value(negative);
                }

                if (operand is DoubleValue && !((DoubleValue)operand).IsNull())
                {
                    return new DoubleValue(-((DoubleValue)operand).Double);
                }

                return new UnaryExpression(operand);
            }

            Token token = this.Current;
            switch (token.Kind)
            {
                case TokenKind.Number:
                    this.position++;
                    return ReadNumber(token);
                case TokenKind.String:
                    this.position++;
                    return new StringValue(token.Text);
                case TokenKind.QuotedName:
                    this.position++;
                    return new Identifier(token.Text);
                case TokenKind.Name:
                    return this.ReadName();
                default:
                    if (this.Accept("("))
                    {
                        Expression inner = this.ReadExpression();
                        this.Expect(")");
                        return inner;
                    }

                    throw this.Unexpected("a value or a property name");
            }
        }

        private Expression ReadName()
        {
            Token token = this.Current;
            string word = token.Text.ToUpperInvariant();
            if (word == "NULL")
            {
                this.position++;
                return new StringValue(null);
            }

            if (word == "TRUE" || word == "FALSE")
            {
                this.position++;
                return new BooleanValue(word == "TRUE");
            }

            // Only TIMESTAMP and DATE literals are read in this stub. The FDO parser also reads
            // TIME 'text'; here TIME becomes a property name and the string after it is left over,
            // so such text fails to parse.
            if ((word == "TIMESTAMP" || word == "DATE") && this.Next.Kind == TokenKind.String)
            {
                this.position += 2;
                DateTime value;
                string[] formats = { DateTimeValue.TextFormat, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };
                if (!DateTime.TryParseExact(this.tokens[this.position - 1].Text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                {
                    throw Error("Invalid date '" + this.tokens[this.position - 1].Text + "'", token.Position);
                }

                return new DateTimeValue(value);
            }

            if (ReservedWords.Contains(word))
            {
                throw this.Unexpected("a value or a property name");
            }

            this.position++;
            if (!this.IsSymbol("("))
            {
                return new Identifier(token.Text);
            }

            List<Expression> arguments = this.ReadList();

            StringValue wkt = arguments.Count == 1 ? arguments[0] as StringValue : null;
            if (word == "GEOMFROMTEXT" && wkt != null && !wkt.IsNull())
            {
                try
                {
                    return new GeometryValue(Wkb.FromText(wkt.String));
                }
                catch (Exception e) when (!(e is OSGeo.FDO.Common.Exception))
                {
                    throw new OSGeo.FDO.Common.Exception("Invalid geometry text '" + wkt.String + "': " + e.Message, e);
                }
            }

            return new Function(token.Text, arguments);
        }

        private static Expression ReadNumber(Token token)
        {
            string number = token.Text;
            if (number.IndexOfAny(new[] { '.', 'e', 'E' }) < 0)
            {
                int int32;
                if (int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int32))
                {
                    return new Int32Value(int32);
                }

                long int64;
                if (long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int64))
                {
                    return new Int64Value(int64);
                }
            }

            double real;
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out real))
            {
                throw Error("Invalid number '" + number + "'", token.Position);
            }

            return new DoubleValue(real);
        }

        private class Token
        {
            internal Token(TokenKind kind, string text, int position)
            {
                this.Kind = kind;
                this.Text = text;
                this.Position = position;
            }

            internal TokenKind Kind { get; }

            internal string Text { get; }

            internal int Position { get; }
        }
    }
}
