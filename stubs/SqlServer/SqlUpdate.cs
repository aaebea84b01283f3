// Stand-in for SQL Server's engine, as far as TFS's work item tracking tables go: runs
// UPDATE <table> SET [column] = expression, ... [WHERE condition] on the TFS stand-in's revisions.
// Tables: WorkItemsWere (every revision but the latest), WorkItemsAre and WorkItemsLatest (the
// latest), WorkItemLongTexts (the long-text values of a revision); columns are the fields' names.
// Expressions: 'text', numbers, @parameters, columns, CONVERT(datetime, x, 120), SUBSTRING(x, start,
// length); conditions: = joined by AND and parentheses. Anything else is a SQL error. The tables hold
// UTC, as TFS's do; the revisions keep local time, as TFS's client shows them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.SqlServer
{
    internal class SqlError : Exception
    {
        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; private set; }
    }

    internal class SqlUpdate
    {
        private static readonly Regex tokenPattern = new Regex(@"\s*(\[[^\]]*\]|'(?:[^']|'')*'|@\w+|\d+|[=(),;]|\w+)", RegexOptions.Compiled);

        private delegate object Expression(Row row);

        private readonly Dictionary<string, object> parameters;
        private readonly List<string> tokens = new List<string>();
        private int position;
        private readonly string table;
        private readonly List<KeyValuePair<string, Expression>> assignments = new List<KeyValuePair<string, Expression>>();
        private readonly Func<Row, bool> where = row => true;

        /// <summary>One row of a table: a revision, or a long-text value of a revision.</summary>
        private class Row
        {
            public WorkItemData Item;
            public int Revision;
            public string LongTextField;

            public Dictionary<string, object> Values
            {
                get { return Item.Revisions[Revision]; }
            }
        }

        public SqlUpdate(string statement, Dictionary<string, object> parameters)
        {
            this.parameters = parameters ?? new Dictionary<string, object>();
            int index = 0;
            statement = statement.Trim();
            while (index < statement.Length)
            {
                Match match = tokenPattern.Match(statement, index);
                if (!match.Success || match.Index != index)
                {
                    throw Syntax(statement.Substring(index));
                }
                tokens.Add(match.Groups[1].Value);
                index += match.Length;
            }
            Expect("UPDATE");
            table = Name(Next());
            Expect("SET");
            do
            {
                string column = Name(Next());
                Expect("=");
                assignments.Add(new KeyValuePair<string, Expression>(column, ParseExpression()));
            } while (Accept(","));
            if (Accept("WHERE"))
            {
                where = ParseAnd();
            }
            Accept(";");
            if (position < tokens.Count)
            {
                throw Syntax(tokens[position]);
            }
        }

        /// <summary>Runs the update and returns the number of rows it changed.</summary>
        public int Execute(WorkItemStore store)
        {
            List<Row> rows = Rows(store);
            int count = 0;
            foreach (Row row in rows)
            {
                if (!where(row)) continue;
                List<object> values = assignments.ConvertAll(a => a.Value(row));
                for (int i = 0; i < assignments.Count; i++)
                {
                    Set(row, assignments[i].Key, values[i]);
                }
                count++;
            }
            return count;
        }

        private List<Row> Rows(WorkItemStore store)
        {
            List<Row> rows = new List<Row>();
            foreach (WorkItemData item in store.Items.Values)
            {
                int latest = item.Revisions.Count - 1;
                switch (table.ToLowerInvariant())
                {
                    case "workitemswere":
                        for (int rev = 0; rev < latest; rev++) rows.Add(new Row { Item = item, Revision = rev });
                        break;
                    case "workitemsare":
                    case "workitemslatest":
                        rows.Add(new Row { Item = item, Revision = latest });
                        break;
                    case "workitemlongtexts":
                        for (int rev = 0; rev <= latest; rev++)
                        {
                            foreach (FieldDefinition def in item.Project.WorkItemTypes[item.TypeName].FieldDefinitions)
                            {
                                bool longText = def.FieldType == FieldType.PlainText || def.FieldType == FieldType.Html || def.FieldType == FieldType.History;
                                if (longText && item.Revisions[rev].ContainsKey(def.ReferenceName) && item.Revisions[rev][def.ReferenceName] != null)
                                {
                                    rows.Add(new Row { Item = item, Revision = rev, LongTextField = def.ReferenceName });
                                }
                            }
                        }
                        break;
                    default:
                        throw new SqlError(208, "Invalid object name '" + table + "'.");
                }
            }
            return rows;
        }

        private string Column(Row row, string column)
        {
            if (row.LongTextField != null)
            {
                switch (column.ToLowerInvariant())
                {
                    case "id": return "System.Id";
                    case "rev": return "System.Rev";
                    case "addeddate": return "AddedDate";
                }
            }
            else
            {
                FieldDefinitionCollection defs = row.Item.Project.WorkItemTypes[row.Item.TypeName].FieldDefinitions;
                foreach (FieldDefinition def in defs)
                {
                    if (string.Equals(def.Name, column, StringComparison.OrdinalIgnoreCase)) return def.ReferenceName;
                }
            }
            throw new SqlError(207, "Invalid column name '" + column + "'.");
        }

        private object Get(Row row, string column)
        {
            object value;
            return row.Values.TryGetValue(Column(row, column), out value) ? value : null;
        }

        private void Set(Row row, string column, object value)
        {
            string key = Column(row, column);
            // AddedDate takes only a DateTime value here, while SQL Server would convert a text
            // value to datetime on assignment.
            if (key == "AddedDate")
            {
                row.Item.LongTextAdded[row.Revision + "|" + row.LongTextField] = (DateTime)value;
            }
            else
            {
                // Values are stored as they come, with no conversion to the column's type as SQL
                // Server makes: a string parameter set on a numeric field stays a string here.
                row.Values[key] = value;
            }
        }

        private Func<Row, bool> ParseAnd()
        {
            Func<Row, bool> left = ParseComparison();
            while (Accept("AND"))
            {
                Func<Row, bool> l = left, right = ParseComparison();
                left = row => l(row) && right(row);
            }
            return left;
        }

        private Func<Row, bool> ParseComparison()
        {
            if (Accept("("))
            {
                Func<Row, bool> inner = ParseAnd();
                Expect(")");
                return inner;
            }
            Expression left = ParseExpression();
            Expect("=");
            Expression right = ParseExpression();
            return row => Compare(left(row), right(row)) == 0;
        }

        private Expression ParseExpression()
        {
            string token = Next();
            if (token.StartsWith("'"))
            {
                string text = token.Substring(1, token.Length - 2).Replace("''", "'");
                return row => text;
            }
            if (token.StartsWith("@"))
            {
                object value;
                if (!parameters.TryGetValue(token, out value))
                {
                    throw new SqlError(137, "Must declare the scalar variable \"" + token + "\".");
                }
                return row => value;
            }
            if (char.IsDigit(token[0]))
            {
                long number = long.Parse(token, CultureInfo.InvariantCulture);
                return row => number;
            }
            if (string.Equals(token, "CONVERT", StringComparison.OrdinalIgnoreCase))
            {
                Expect("(");
                Expect("datetime");
                Expect(",");
                Expression value = ParseExpression();
                Expect(",");
                Expect("120");
                Expect(")");
                return row => Convert(value(row));
            }
            if (string.Equals(token, "SUBSTRING", StringComparison.OrdinalIgnoreCase))
            {
                Expect("(");
                Expression value = ParseExpression();
                Expect(",");
                Expression start = ParseExpression();
                Expect(",");
                Expression length = ParseExpression();
                Expect(")");
                return row => Substring(value(row), start(row), length(row));
            }
            string column = Name(token);
            return row => Get(row, column);
        }

        private static object Substring(object value, object start, object length)
        {
            if (value == null) return null;
            string text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
            int from = System.Convert.ToInt32(start) - 1;
            int count = System.Convert.ToInt32(length);
            // A start below 1 gets the full length from the first character here, while SQL Server
            // counts the positions before 1 against the length: SUBSTRING('abc', 0, 2) gives 'ab'
            // here and 'a' in SQL Server.
            if (from >= text.Length) return "";
            return text.Substring(Math.Max(from, 0), Math.Min(count, text.Length - Math.Max(from, 0)));
        }

        /// <summary>CONVERT(datetime, text, 120): ODBC canonical, yyyy-mm-dd hh:mi:ss, in UTC; gives local time.</summary>
        private static object Convert(object value)
        {
            if (value == null) return null;
            DateTime date;
            // Only the full yyyy-MM-dd HH:mm:ss form parses here, and any year from 1 up passes;
            // SQL Server's style 120 also takes, for instance, a date with no time, and its
            // datetime starts at 1753.
            if (!DateTime.TryParseExact(System.Convert.ToString(value, CultureInfo.InvariantCulture).Trim(), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date))
            {
                throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
            }
            return date;
        }

        private static int? Compare(object left, object right)
        {
            if (left == null || right == null) return null;
            // A string on either side makes this a text comparison, while SQL Server converts the
            // text to the number's type: '010' = 10 is false here and true in SQL Server.
            if (left is string || right is string)
            {
                // Strings compare ordinally, ignoring case, and trailing spaces count; SQL Server
                // uses the column's collation and pads the shorter string, so 'a' = 'a ' is true
                // there but false here.
                return string.Compare(System.Convert.ToString(left, CultureInfo.InvariantCulture), System.Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            return System.Convert.ToDecimal(left).CompareTo(System.Convert.ToDecimal(right));
        }

        private static string Name(string token)
        {
            return token.Trim('[', ']');
        }

        private bool Accept(string token)
        {
            if (position < tokens.Count && string.Equals(tokens[position], token, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw Syntax(position < tokens.Count ? tokens[position] : token);
            }
        }

        private string Next()
        {
            if (position >= tokens.Count) throw Syntax("the end of the statement");
            return tokens[position++];
        }

        private static SqlError Syntax(string near)
        {
            return new SqlError(102, "Incorrect syntax near '" + near + "'.");
        }
    }
}
