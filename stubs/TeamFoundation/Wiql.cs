// Stand-in for the server's WIQL engine: the subset the library sends. SELECT list (ignored),
// FROM WorkItems, WHERE [field] = 'literal', number or @context value, joined by AND/OR and
// parentheses; ORDER BY [fields], ascending.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// Parses a WIQL string into a filter delegate and a list of sort fields, and Run then keeps
    /// the items whose latest revision matches and sorts them, with System.Id as the last key.
    /// Unlike the server's WIQL, this stub ignores the SELECT list and accepts only = conditions.
    /// It also throws when ASC or DESC follows an ORDER BY field.
    /// </summary>
    internal class Wiql
    {
        private static readonly Regex tokenPattern = new Regex(@"\s*(\[[^\]]*\]|'(?:[^']|'')*'|@\w+|-?\d+(?:\.\d+)?|[=(),]|[\w.]+)", RegexOptions.Compiled);

        private readonly List<string> tokens = new List<string>();
        private readonly IDictionary context;
        private int position;
        private readonly Func<WorkItemData, bool> where = d => true;
        private readonly List<string> orderBy = new List<string>();

        public Wiql(string wiql, IDictionary context)
        {
            this.context = context;
            int index = 0;
            wiql = wiql.TrimEnd();
            while (index < wiql.Length)
            {
                Match match = tokenPattern.Match(wiql, index);
                if (!match.Success || match.Index != index)
                {
                    throw Error("unexpected text at " + index);
                }
                tokens.Add(match.Groups[1].Value);
                index += match.Length;
            }
            while (position < tokens.Count && !Is("from")) position++;
            Expect("from");
            Expect("workitems");
            if (Is("where"))
            {
                position++;
                where = ParseOr();
            }
            if (Is("order"))
            {
                position++;
                Expect("by");
                do
                {
                    orderBy.Add(FieldName(Next()));
                } while (Accept(","));
            }
            if (position < tokens.Count)
            {
                throw Error("unexpected " + tokens[position]);
            }
        }

        public List<WorkItemData> Run(IEnumerable<WorkItemData> items)
        {
            List<WorkItemData> result = new List<WorkItemData>();
            foreach (WorkItemData item in items)
            {
                if (where(item)) result.Add(item);
            }
            List<string> keys = new List<string>(orderBy);
            keys.Add("System.Id");
            result.Sort((a, b) =>
            {
                foreach (string key in keys)
                {
                    int order = Compare(Value(a, key), Value(b, key));
                    if (order != 0) return order;
                }
                return 0;
            });
            return result;
        }

        private Func<WorkItemData, bool> ParseOr()
        {
            Func<WorkItemData, bool> left = ParseAnd();
            while (Accept("or"))
            {
                Func<WorkItemData, bool> l = left, right = ParseAnd();
                left = d => l(d) || right(d);
            }
            return left;
        }

        private Func<WorkItemData, bool> ParseAnd()
        {
            Func<WorkItemData, bool> left = ParseCondition();
            while (Accept("and"))
            {
                Func<WorkItemData, bool> l = left, right = ParseCondition();
                left = d => l(d) && right(d);
            }
            return left;
        }

        private Func<WorkItemData, bool> ParseCondition()
        {
            if (Accept("("))
            {
                Func<WorkItemData, bool> inner = ParseOr();
                Expect(")");
                return inner;
            }
            string field = FieldName(Next());
            Expect("=");
            object literal = Literal(Next());
            return d => Compare(Value(d, field), literal) == 0;
        }

        private object Literal(string token)
        {
            if (token.StartsWith("'"))
            {
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            }
            if (token.StartsWith("@"))
            {
                string name = token.Substring(1);
                if (context == null || !context.Contains(name))
                {
                    throw Error("no value for " + token);
                }
                return context[name];
            }
            double number;
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            throw Error("value expected, found " + token);
        }

        private static string FieldName(string token)
        {
            return token.Trim('[', ']');
        }

        private static object Value(WorkItemData item, string field)
        {
            Dictionary<string, object> latest = item.Revisions[item.Revisions.Count - 1];
            foreach (KeyValuePair<string, object> pair in latest)
            {
                if (string.Equals(pair.Key, field, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            }
            return null;
        }

        private static int Compare(object value, object literal)
        {
            if (value == null || literal == null)
            {
                return (value == null ? 0 : 1) - (literal == null ? 0 : 1);
            }
            if (value is int || value is double)
            {
                double number;
                if (double.TryParse(Convert.ToString(literal, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    return Convert.ToDouble(value).CompareTo(number);
                }
            }
            if (value is DateTime)
            {
                return ((DateTime)value).CompareTo(Convert.ToDateTime(literal, CultureInfo.InvariantCulture));
            }
            return string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(literal, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        private bool Is(string keyword)
        {
            return position < tokens.Count && string.Equals(tokens[position], keyword, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string token)
        {
            if (!Is(token)) return false;
            position++;
            return true;
        }

        private void Expect(string token)
        {
            if (!Accept(token)) throw Error("expected " + token);
        }

        private string Next()
        {
            if (position >= tokens.Count) throw Error("unexpected end of query");
            return tokens[position++];
        }

        private Exception Error(string detail)
        {
            return new ValidationException("TF51005: The query references a field or syntax that is not supported: " + detail + ".");
        }
    }
}
