// Part of the stand-in table service (see TableServiceHost.cs): reads a $filter such as
// (Name eq 'a') or (Age gt 3) into a test of an entity's properties. Values of other types never
// compare, but for numbers; a missing property fails every comparison.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace TableService
{
    internal class Filter
    {
        private static readonly Regex Token = new Regex(
            @"\G\s*(?:(?<typed>datetime|guid)'(?<text>(?:[^']|'')*)'|'(?<string>(?:[^']|'')*)'|" +
            @"(?<number>-?\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)(?<suffix>[LlDd]?)|(?<word>[A-Za-z_][A-Za-z0-9_]*|[()]))");

        private static readonly string[] Comparisons = { "eq", "ne", "gt", "ge", "lt", "le" };

        private readonly List<object> tokens = new List<object>();
        private int position;

        /// <summary>A literal's value, told apart from a word.</summary>
        private class Literal
        {
            public object Value;
        }

        private Filter(string text)
        {
            Match match = Token.Match(text);
            int end = 0;
            for (; match.Success; match = match.NextMatch())
            {
                string word = match.Groups["word"].Value;
                bool isWord = match.Groups["word"].Success && word != "true" && word != "false";
                tokens.Add(isWord ? word : (object)new Literal { Value = LiteralValue(match) });
                end = match.Index + match.Length;
            }
            if (text.Substring(end).Trim().Length > 0)
            {
                throw new FormatException("Unreadable $filter at: " + text.Substring(end));
            }
        }

        public static Func<IDictionary<string, object>, bool> Parse(string text)
        {
            Filter filter = new Filter(text);
            Func<IDictionary<string, object>, bool> test = filter.Or();
            if (filter.position < filter.tokens.Count)
            {
                throw new FormatException("Unexpected '" + filter.tokens[filter.position] + "' in $filter.");
            }
            return test;
        }

        private static object LiteralValue(Match match)
        {
            if (match.Groups["word"].Success) return match.Groups["word"].Value == "true";
            if (match.Groups["string"].Success) return match.Groups["string"].Value.Replace("''", "'");
            if (match.Groups["typed"].Value == "guid") return new Guid(match.Groups["text"].Value);
            if (match.Groups["typed"].Success) return XmlConvert.ToDateTime(match.Groups["text"].Value, XmlDateTimeSerializationMode.Utc);
            string number = match.Groups["number"].Value;
            string suffix = match.Groups["suffix"].Value.ToUpperInvariant();
            if (suffix == "L") return long.Parse(number, CultureInfo.InvariantCulture);
            if (suffix == "D" || number.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0) return double.Parse(number, CultureInfo.InvariantCulture);
            return int.Parse(number, CultureInfo.InvariantCulture);
        }

        private bool Accept(string word)
        {
            if (position < tokens.Count && word.Equals(tokens[position]))
            {
                position++;
                return true;
            }
            return false;
        }

        private Func<IDictionary<string, object>, bool> Or()
        {
            Func<IDictionary<string, object>, bool> test = And();
            while (Accept("or"))
            {
                Func<IDictionary<string, object>, bool> left = test, right = And();
                test = e => left(e) || right(e);
            }
            return test;
        }

        private Func<IDictionary<string, object>, bool> And()
        {
            Func<IDictionary<string, object>, bool> test = Unary();
            while (Accept("and"))
            {
                Func<IDictionary<string, object>, bool> left = test, right = Unary();
                test = e => left(e) && right(e);
            }
            return test;
        }

        private Func<IDictionary<string, object>, bool> Unary()
        {
            if (Accept("not"))
            {
                Func<IDictionary<string, object>, bool> inner = Unary();
                return e => !inner(e);
            }
            if (Accept("("))
            {
                Func<IDictionary<string, object>, bool> inner = Or();
                if (!Accept(")")) throw new FormatException("Missing ')' in $filter.");
                return inner;
            }
            Func<IDictionary<string, object>, object> left = Operand();
            string comparison = position < tokens.Count ? Array.Find(Comparisons, c => c.Equals(tokens[position])) : null;
            if (comparison == null)
            {
                return e => true.Equals(left(e));
            }
            position++;
            Func<IDictionary<string, object>, object> right = Operand();
            return e => Holds(comparison, Compare(left(e), right(e)));
        }

        private Func<IDictionary<string, object>, object> Operand()
        {
            if (position >= tokens.Count) throw new FormatException("$filter ends too soon.");
            object token = tokens[position++];
            Literal literal = token as Literal;
            if (literal != null) return e => literal.Value;
            string name = (string)token;
            return e =>
            {
                object value;
                return e.TryGetValue(name, out value) ? value : null;
            };
        }

        private static int? Compare(object left, object right)
        {
            if (left == null || right == null) return null;
            if (IsNumber(left) && IsNumber(right))
            {
                return left is double || right is double
                    ? Convert.ToDouble(left).CompareTo(Convert.ToDouble(right))
                    : Convert.ToInt64(left).CompareTo(Convert.ToInt64(right));
            }
            if (left.GetType() != right.GetType()) return null;
            if (left is string) return string.CompareOrdinal((string)left, (string)right);
            return ((IComparable)left).CompareTo(right);
        }

        private static bool IsNumber(object value)
        {
            return value is int || value is long || value is double;
        }

        private static bool Holds(string comparison, int? order)
        {
            if (order == null) return false;
            switch (comparison)
            {
                case "eq": return order == 0;
                case "ne": return order != 0;
                case "gt": return order > 0;
                case "ge": return order >= 0;
                case "lt": return order < 0;
                default: return order <= 0;
            }
        }
    }
}
